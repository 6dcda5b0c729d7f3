/*
 * Builds a multi-line text report of the machine, where every line starts with the given threadId
 * and the time of day at which that line was written. GetSystemInformation adds the operating
 * system, system directory, processor count, user domain, user name and runtime version from
 * Environment, then appends the block DeviceInformation builds for the Win32_Processor WMI class.
 * Errors are written to the console rather than thrown, and whatever text was built before an
 * error is still returned.
 */
using System;
using System.Text;
using System.Management;

namespace FENSAREX.BAXI
{
    class SystemInfo
    {
        public static string GetSystemInformation(string threadId)
        {
            StringBuilder sb = new StringBuilder(String.Empty);

            try
            {
                // The first line carries only the prefix and no value.
                sb.AppendFormat("{0} - {1}  :  {2}", threadId, DateTime.Now.TimeOfDay.ToString(), Environment.NewLine);

                sb.AppendFormat("{0} - {1}  :  Operation System: {2}{3}", threadId, DateTime.Now.TimeOfDay.ToString(), Environment.OSVersion, Environment.NewLine);
                sb.AppendFormat("{0} - {1}  :  SystemDirectory := {2}{3}", threadId, DateTime.Now.TimeOfDay.ToString(), Environment.SystemDirectory, Environment.NewLine);
                sb.AppendFormat("{0} - {1}  :  ProcessorCount := {2}{3}", threadId, DateTime.Now.TimeOfDay.ToString(), Environment.ProcessorCount, Environment.NewLine);
                sb.AppendFormat("{0} - {1}  :  UserDomainName := {2}{3}", threadId, DateTime.Now.TimeOfDay.ToString(), Environment.UserDomainName, Environment.NewLine);
                sb.AppendFormat("{0} - {1}  :  UserName := {2}{3}", threadId, DateTime.Now.TimeOfDay.ToString(), Environment.UserName, Environment.NewLine);
                sb.AppendFormat("{0} - {1}  :  Version := {2}{3}", threadId, DateTime.Now.TimeOfDay.ToString(), Environment.Version, Environment.NewLine);

                // An exception from the WMI query lands in the catch below, so the report then
                // keeps the Environment lines and lacks the processor block.
                sb.AppendFormat("{0}{1}", DeviceInformation("Win32_Processor", threadId), Environment.NewLine);
    
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + " " + ex.StackTrace);
            }

            return sb.ToString();
        }

        /// <summary>
        /// wmiClassName is a WMI class name. Every instance is listed with all of its class properties,
        /// and a blank line separates instances.
        /// </summary>
        private static string DeviceInformation(String wmiClassName, string threadId)
        {
            StringBuilder sb = new StringBuilder(String.Empty);

            ManagementClass managementClass = new ManagementClass(wmiClassName);

            ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();

            // Property names come from the class definition and are looked up on each instance; a
            // lookup that yields null is skipped, one that throws is written to the console, and
            // either way the loop goes on with the next property.
            PropertyDataCollection infoCollection = managementClass.Properties;

            foreach (ManagementObject managementObject in managementObjectCollection)
            {
                foreach (PropertyData propertyData in infoCollection)
                {
                    try
                    {
                        if (propertyData != null && managementObject.Properties != null && managementObject.Properties[propertyData.Name] != null)
                        {
                            // A property whose Value is null is still written, with empty text
                            // after :=.
                            sb.AppendFormat("{0} - {1}  :  {2} := {3}{4}", threadId, DateTime.Now.TimeOfDay.ToString(), propertyData.Name, managementObject.Properties[propertyData.Name].Value, Environment.NewLine);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message + " " + ex.StackTrace);
                    }
                }

                sb.AppendLine();
                managementObject.Dispose();
            }

            managementObjectCollection.Dispose();
            managementClass.Dispose();
            return sb.ToString();
        }
    }
}
