/*
 * Static helpers that read registry values at a key path, then at the same path with a Wow6432Node
 * segment inserted after the main key if the first read yields nothing. They return empty results
 * instead of throwing. Two process-wide static properties are shared: RootDaShareTmp, when set,
 * overrides the SharePath and SharePathFull values in a GetRegKeys read, and a successful
 * multi-value read clears it and sets IsStandalone to false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace RENVITIX.Common.Utils
{
    public static class MyRegistry
    {
        public static bool IsStandalone { get; set; }

        public static string RootDaShareTmp { get; set; }

        public static string GetRegKey(RegistryKey regBranch, string inKeyNameMain, string inKeyName, string inPropertyName)
        {
            // With main key X and key name Y, this reads X\Y first, then X\Wow6432Node\Y if the
            // first value is null or empty.
            string strPropertyVal = GetRegKey1(regBranch, inKeyNameMain + @"\" + inKeyName, inPropertyName);

            // 32bit su 64bit
            if (string.IsNullOrEmpty(strPropertyVal))
            {
                strPropertyVal = GetRegKey1(regBranch, inKeyNameMain + @"\Wow6432Node\" + inKeyName, inPropertyName);
            }

            if (string.IsNullOrEmpty(strPropertyVal))
            {
                strPropertyVal = string.Empty;
            }

            return strPropertyVal;
        }

        private static string GetRegKey1(RegistryKey regBranch, string inKeyName, string inPropertyName)
        {
            string strPropertyVal = string.Empty;
            try
            {
                using (RegistryKey regKey = regBranch.OpenSubKey(inKeyName))
                {
                    // OpenSubKey returns null for a missing subkey, and the exception that follows
                    // is swallowed. A missing key, a missing value and an empty value therefore
                    // all return the empty string.
                    strPropertyVal = Convert.ToString(regKey.GetValue(inPropertyName, string.Empty));
                }
            }
            catch (Exception e)
            {

            }
            return strPropertyVal;
        }


        public static List<string> GetRegKeys(RegistryKey regBranch, string inKeyNameMain, string inKeyName, List<string> inPropertyNames)
        {
            List<string> listStrPropertyVal = new List<string>();
            listStrPropertyVal = GetRegKey1s(regBranch, inKeyNameMain + @"\" + inKeyName, inPropertyNames);

            // 32bit su 64bit
            if (listStrPropertyVal.Count == 0)
            {
                listStrPropertyVal = GetRegKey1s(regBranch, inKeyNameMain + @"\Wow6432Node\" + inKeyName, inPropertyNames);
            }

            if (listStrPropertyVal.Count == 0)
            {
                listStrPropertyVal = new List<string>();
            }

            return listStrPropertyVal;
        }

        private static List<string> GetRegKey1s(RegistryKey regBranch, string inKeyName, List<string> inPropertyNames)
        {
            List<string> listStrPropertyVal = new List<string>();
            object propertyValue = null;
            RegistryKey regKey = null;
            try
            {
                regKey = regBranch.OpenSubKey(inKeyName);
                foreach (string inPropertyName in inPropertyNames)
                {
                    // The override applies only while RootDaShareTmp is non-empty, and the name
                    // comparison ignores case.
                    if (string.Compare(inPropertyName, "SharePath", true) == 0 || string.Compare(inPropertyName, "SharePathFull", true) == 0)
                    {
                        if (!string.IsNullOrEmpty(RootDaShareTmp))
                        {
                            listStrPropertyVal.Add(RootDaShareTmp);
                        }
                        else
                        {
                            propertyValue = regKey.GetValue(inPropertyName, string.Empty);
                            listStrPropertyVal.Add(Convert.ToString(propertyValue));
                        }
                    }
                    else
                    {
                        propertyValue = regKey.GetValue(inPropertyName, string.Empty);
                        listStrPropertyVal.Add(Convert.ToString(propertyValue));
                    }
                    
                }

                // This is reached only when every value was read. IsStandalone is reset and the
                // override cleared here, so RootDaShareTmp must be set again before each read that
                // should use it. After an exception, both properties stay unchanged.
                IsStandalone = false;

                RootDaShareTmp = string.Empty;
            }
            catch
            {
                listStrPropertyVal = new List<string>();
            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
            return listStrPropertyVal;
        }
    }
}
