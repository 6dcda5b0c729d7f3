/*
 * Drives native PCL libraries through P/Invoke to bring up a link to a companion device.
 * OpenPCLConnection starts the service. GetFirstPairedPCLCompanion reads the first device entry,
 * and ActivatePCLCompanion activates a device by its address. WaitForPCLConnection polls the
 * service until it reports a connection and then adds a bridge, and ClosePCLConnection stops the
 * service. bPCLStarted is the only state kept between calls, and it lets Close skip stopping a
 * service this instance did not start. Native failures are logged and returned as false;
 * activation failures also show a message box.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace FENSAREX.BAXI
{
    class PclIO
    {
        [DllImport("PCLService.dll")]
        static extern bool startPclService();

        [DllImport("PCLService.dll")]
        internal static extern bool stopPclService();

        [DllImport("PCLService.dll")]
        static extern bool serverStatus(byte[] result);

        [DllImport("PCLService.dll")]
        static extern int addDynamicBridge(int port, int direction);

        [DllImport("PclUtilities.dll")]
        static extern UInt32 getPairedDevices(byte[] pCompanions, byte[] pdwSize, byte[] pdwEntries);

        [DllImport("PclUtilities.dll")]
        static extern UInt32 getUSBDevices(byte[] pCompanions, byte[] pdwSize, byte[] pdwEntries);

        [DllImport("PclUtilities.dll")]
        static extern bool activateBTCompanion(byte[] pAddr);

        [DllImport("PclUtilities.dll")]
        static extern bool activateUSBDevice(byte[] pAddr);

        [DllImport("kernel32.dll")]
        internal static extern int GetLastError();

        /// <summary>
        /// Set only by a successful OpenPCLConnection and cleared by ClosePCLConnection.
        /// </summary>
        bool bPCLStarted = false;

        public bool OpenPCLConnection()
        {
            bool bResult = false;

            try
            {
                Console.WriteLine("Starting PCL service...");

                bResult = startPclService();

                if(bResult)
                {
                    bPCLStarted = true;

                    Console.WriteLine("PCL Service started");
                }
                else
                {
                    Console.WriteLine("PCL Service not started");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            return bResult;
        }

        /// <summary>
        /// Returns false without calling native code when the service was not started here.
        /// Otherwise the flag is cleared even if stopping failed or threw.
        /// </summary>
        public bool ClosePCLConnection()
        {
            bool bResult = false;

            try
            {
                if (!bPCLStarted)
                {
                    return bResult;
                }

                Console.WriteLine("Closing PCL service...");

                bResult = stopPclService();

                if (bResult)
                {
                    Console.WriteLine("PCL service closed");
                }
                else
                {
                    Console.WriteLine("Closing PCL service failed");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            bPCLStarted = false;
            return bResult;
        }

        /// <summary>
        /// The entry is read through getUSBDevices. The first call uses a 256-byte buffer with
        /// zeroed size and count. Only when that call returns 8 is the required size read from
        /// pcbNeeded and a buffer of that size fetched. Any other result, or any exception, sets
        /// address and name to empty and activated to false.
        /// </summary>
        public bool GetFirstPairedPCLCompanion(ref string name, ref string address, ref bool activated)
        {
            int iDeviceSize = 0;
            int i = 0;
            int j = 0;
            byte[] usbDevicesData = null;
            byte[] pcbNeeded = new byte[4];
            byte[] pcReturned = new byte[4];
            byte[] deviceData = new byte[256];

            try
            {
                Array.Clear(pcbNeeded, 0, 4);
                Array.Clear(pcReturned, 0, 4);
                if (getUSBDevices(deviceData, pcbNeeded, pcReturned) == 8)
                {
                    // BitConverter reads pcbNeeded in the machine's byte order.
                    iDeviceSize = BitConverter.ToInt32(pcbNeeded, 0);
                    usbDevicesData = new byte[iDeviceSize];
                    getUSBDevices(usbDevicesData, pcbNeeded, pcReturned);
                    iDeviceSize = BitConverter.ToInt32(pcbNeeded, 0);

                    // Moves the byte at each even offset down to half that offset. A buffer
                    // holding two bytes per character with zero high bytes becomes one byte per
                    // character in its first half; for example, with iDeviceSize 528, bytes 0, 2,
                    // …, 526 end up at 0…263.
                    for (i = 0, j = 0; i < iDeviceSize / 2; ++i, j += 2)
                    {
                        usbDevicesData[i] = usbDevicesData[j];
                    }

                    Array.Clear(deviceData, 0, 256);
                    // After compaction the first entry is read as follows: bytes 0–12 are the
                    // address, byte 14 is the activated flag (non-zero means true), and bytes
                    // 16–263 are the name, with trailing NULs trimmed. A buffer shorter than 264
                    // bytes makes the name copy throw, which lands in the catch.
                    Buffer.BlockCopy(usbDevicesData, 0, deviceData, 0, 13);
                    address = Encoding.ASCII.GetString(deviceData).TrimEnd('\0');
                    activated = Convert.ToBoolean(usbDevicesData[14]);

                    Array.Clear(deviceData, 0, 256);
                    Buffer.BlockCopy(usbDevicesData, 16, deviceData, 0, 248);
                    name = Encoding.ASCII.GetString(deviceData).TrimEnd('\0');
                }
                else
                {
                    address = "";
                    name = "";
                    activated = false;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                address = "";
                name = "";
                activated = false;
                return false;
            }
        }

        public bool ActivatePCLCompanion(string address)
        {
            int i = 0;
            int j = 0;
            int lastError = 0;
            // Each character takes two bytes in the native address buffer.
            int deviceAddrSize = address.Length * 2;

            try
            {
                byte[] deviceAddr = new byte[deviceAddrSize];
                Array.Clear(deviceAddr, 0, deviceAddrSize);

                // The reverse of the compaction above: each character goes to an even offset with
                // a zero byte after it, so "AB" becomes 41 00 42 00. A character above 255 makes
                // Convert.ToByte throw OverflowException, which is caught and returned as false.
                for (i = 0, j=0; i < deviceAddrSize; i += 2, ++j)
                {
                    deviceAddr[i] = Convert.ToByte(address[j]);
                }

                Console.WriteLine("ActivatePCLCompanion started: " + DateTime.Now.ToString());
                bool status = activateUSBDevice(deviceAddr);
                Console.WriteLine("Result from ActivatePCLCompanion: " + DateTime.Now.ToString());

                if (!status)
                {
                    // GetLastError is read right after the failing call. Code 5 gets the
                    // administrator-rights text, and any other code is shown as a number.
                    // MessageBox.Show is modal, so this thread waits until the user closes the
                    // box.
                    lastError = PclIO.GetLastError();
                    Console.WriteLine("Error " + lastError + " in function ActivatePCLCompanion()");
                    if (lastError == 5)
                    {
                        System.Windows.Forms.MessageBox.Show("This functionality requires administrator rights.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Error " + lastError.ToString() + " in function ActivatePCLCompanion().", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    }
                    return false;
                }
                else
                {
                    Console.WriteLine("ActivatePCLCompanion Succeeded");
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Waits 500 ms, then polls serverStatus up to 60 times with 500 ms after each failed poll,
        /// about 30.5 seconds at most. A non-zero first byte in result counts as connected. The
        /// logged time leaves out the initial wait; for example, the fourth poll logs 1500 ms.
        /// </summary>
        public bool WaitForPCLConnection()
        {
            byte[] result = new byte[1];

            Console.WriteLine("Waiting for Bluetooth connection between a Windows PC and the Companion.");

            Thread.Sleep(500);
            for (int i = 0; i < 60; ++i)
            {
                try
                {
                    if (serverStatus(result) && result[0] != 0)
                    {
                        Console.WriteLine("Bluetooth connection between a Windows PC and the Companion established.");
                        // The bridge step is accepted when addDynamicBridge returns 0, or when a
                        // further call made after a non-zero result returns -2. Anything else
                        // returns false at once without more polling.
                        if (addDynamicBridge(6001, 1) == 0 || addDynamicBridge(6001, 1) == -2)
                        {
                            return true;
                        }
                        else
                        {
                            Console.WriteLine("Add dynamic bridge failed.");
                            return false;
                        }
                    }
                    else
                    {
                        Console.WriteLine("WaiForPCLConnection: " + (i * 500) + " ms");
                        Thread.Sleep(500);
                    }
                }
                catch(Exception Exc)
                {
                    // An exception skips the sleep, so that attempt counts toward the 60 without
                    // waiting.
                    Console.WriteLine(Exc.ToString());
                }
            }

            Console.WriteLine("Bluetooth connection between a Windows PC and the Companion failed.");
            return false;
        }
    }
}
