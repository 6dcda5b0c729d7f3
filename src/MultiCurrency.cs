/*
 * Loads MultiCurrency.xml into two in-memory tables and answers lookups against them. Each
 * Terminal element maps its OperID to a CurrencyCode and may name a file of numeric prefixes, each
 * mapped to that OperID. A Terminal without a CurrencyFile attribute becomes the fallback entry
 * under key -1. FindPAN resolves a number to an OperID, falling back to that default, and
 * FindCurrency turns an OperID into its code. Loading returns 1 on success or a MethodReject code
 * for the first problem met, leaving whatever was added before that point in the tables.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;


namespace FENSAREX.BAXI
{
    class MultiCurrency : IDisposable
    {
        private Dictionary<int, string> MultiCurrencyBINTable = new Dictionary<int, string>();
        private Dictionary<string, string> OperIDCurrencyCodeTable = new Dictionary<string, string>();

        /// <summary>
        /// Clears both tables first, so a reload replaces rather than merges. The path is prepended
        /// directly, so it must end with a directory separator; for example, "conf/" gives
        /// "conf/MultiCurrency.xml".
        /// </summary>
        public int ReadMultiCurrencyToMemory(string path)
        {
            MultiCurrencyBINTable.Clear();
            OperIDCurrencyCodeTable.Clear();
            return readMultiCurrencyFromFile(path);
        }

        private int readMultiCurrencyFromFile(string path)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external entities or DTDs referenced from the file are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(path + "MultiCurrency.xml");
                // If the root element is not named MultiCurrency this is null, and the loop below
                // throws NullReferenceException. The general catch reports that as
                // MULTI_CURRENCY_LOAD_FAILED.
                XmlNode MultiCurrencyNode = xmlDoc.SelectSingleNode("MultiCurrency");

                foreach (XmlNode TerminalNode in MultiCurrencyNode.ChildNodes)
                {
                    string OperId = "";
                    string CurrencyFile = "";
                    string CurrencyCode = "";
                    // Child nodes with other names, including comments and text, are skipped
                    // without error.
                    if (TerminalNode.Name == "Terminal")
                    {
                        if (TerminalNode.Attributes["OperID"] != null)
                        {
                            OperId = TerminalNode.Attributes["OperID"].Value;
                        }
                        else
                        {
                            return MethodReject.MULTI_CURRENCY_OPERID_MISSING;
                        }

                        if (TerminalNode.Attributes["CurrencyCode"] != null)
                        {
                            CurrencyCode = TerminalNode.Attributes["CurrencyCode"].Value;
                        }
                        else
                        {
                            return MethodReject.MULTI_CURRENCY_CURRENCYCODE_MISSING;
                        }

                        // A second Terminal with the same OperID makes Add throw
                        // ArgumentException, which ends the load with MULTI_CURRENCY_LOAD_FAILED.
                        OperIDCurrencyCodeTable.Add(OperId, CurrencyCode);

                        if (TerminalNode.Attributes["CurrencyFile"] != null)
                        {
                            CurrencyFile = TerminalNode.Attributes["CurrencyFile"].Value;
                            if (CurrencyFile != "")
                            {
                                // Only when this check is true is the file name taken relative to
                                // path. Otherwise it is used as given, so a relative name resolves
                                // against the process working directory.
                                if (Conversions.IsRunningLinux())
                                {
                                    CurrencyFile = path + CurrencyFile;
                                }
                                if (!System.IO.File.Exists(CurrencyFile))
                                {
                                    return MethodReject.MULTI_CURRENCY_FILE_NOT_EXISTING;
                                }
                            }
                            else
                            {
                                // An attribute that is present but empty is rejected here. An
                                // absent attribute leaves CurrencyFile empty and selects the
                                // default branch in AddPansToDictionary.
                                return MethodReject.MULTI_CURRENCY_FILE_NOT_EXISTING;
                            }
                        }
                        if (!AddPansToDictionary(OperId, CurrencyFile))
                        {
                            return MethodReject.MULTI_CURRENCY_LOAD_FAILED;
                        }
                    }
                }
                return 1;
            }
            catch (FileNotFoundException e)
            {
                System.Console.WriteLine(e);
                return MethodReject.MULTI_CURRENCY_FILE_ERROR;
            }
            catch (XmlException e)
            {
                System.Console.WriteLine(e);
                return MethodReject.MULTI_CURRENCY_XML_ERROR;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                return MethodReject.MULTI_CURRENCY_LOAD_FAILED;
            }
        }

        /// <summary>
        /// An empty CurrencyFile registers OperID under -1 as the fallback, and a second such
        /// Terminal makes Add throw so the method returns false. Otherwise each line that parses as
        /// an int becomes a key. Lines that do not parse, such as "45A" or a value above
        /// int.MaxValue, are skipped.
        /// </summary>
        private Boolean AddPansToDictionary(string OperID, string CurrencyFile)
        {
            try
            {
                if (CurrencyFile == "")
                {
                    MultiCurrencyBINTable.Add(-1, OperID);
                }
                else
                {
                    using (StreamReader sr = new StreamReader(CurrencyFile))
                    {
                        String PAN;
                        //read lines until EOF
                        while ((PAN = sr.ReadLine()) != null)
                        {
                            if (IsNumeric(PAN))
                            {
                                try
                                {
                                    // A prefix that is already present keeps its first OperID. The
                                    // duplicate's exception is logged and reading continues.
                                    MultiCurrencyBINTable.Add(int.Parse(PAN), OperID);
                                }
                                catch (Exception e)
                                {
                                    System.Console.WriteLine(e);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                return false;
            }
        }

        private Boolean IsNumeric(string s)
        {
            int parsedValue;
            return int.TryParse(s, out parsedValue);
        }

        /// <summary>
        /// Looks for an exact key first, then the -1 default, then returns an empty string. For
        /// example, with 4571→"A" and -1→"B", 4571 gives "A" and 1234 gives "B".
        /// </summary>
        public String FindPAN(int pan)
        {
            foreach (KeyValuePair<int, string> entry in MultiCurrencyBINTable)
            {
                if (entry.Key == pan)
                {
                    return entry.Value;
                }
            }
            foreach (KeyValuePair<int, string> entry in MultiCurrencyBINTable)
            {
                if (entry.Key == -1)
                {
                    return entry.Value;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns an empty string for an OperID that was not loaded. The == comparison is ordinal
        /// and case-sensitive.
        /// </summary>
        public String FindCurrency(string operid)
        {
            foreach (KeyValuePair<string, string> entry in OperIDCurrencyCodeTable)
            {
                if (entry.Key == operid)
                {
                    return entry.Value;
                }
            }
            return "";
        }

        /// <summary>
        /// Only empties the tables; another ReadMultiCurrencyToMemory call can fill them again.
        /// </summary>
        public void Dispose()
        {
            MultiCurrencyBINTable.Clear();
            OperIDCurrencyCodeTable.Clear();
        }
    }
}
