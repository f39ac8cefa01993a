/*
 * Reads string values from HKEY_LOCAL_MACHINE under a base path chosen from
 * PROCESSOR_ARCHITECTURE, with \TVCS appended to it. Every public getter goes through the
 * protected GetRegistryValue overload, which trims the result. A missing subkey or value comes
 * back as an empty string, and IsCMServer builds on that.
 */
using System;

namespace LogForwarder.Config
{
    public class CMConfiguration
    {
        static string AlmeZo_Home_Registry
        {
            get
            {
                string strProcArch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                // Only the exact value "x86" selects the path without Wow6432Node. Any other
                // value, including an unset variable (null), selects the Wow6432Node path.
                if (strProcArch == "x86")
                    return @"SOFTWARE\AlmeZo";
                else
                    return @"SOFTWARE\Wow6432Node\AlmeZo";
            }
        }

        public static string CM_Home_Registry
        {
            get
            {
                return AlmeZo_Home_Registry + @"\TVCS";
            }
        }

        public static string GetRegistryValue(string strHomeDirectory, string key)
        {
            string keyValue = string.Empty;

            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strHomeDirectory);
            if (rk != null)
            {
                // A missing value yields the empty-string default; a value stored with a
                // non-string registry type makes the cast throw.
                keyValue = (string)rk.GetValue(key, string.Empty);
                rk.Close();
            }
            return keyValue;
        }

        protected static string GetRegistryValue(string key)
        {
            return GetRegistryValue(CM_Home_Registry, key).Trim();
        }

        public static string GetCMVersion()
        {
            return GetRegistryValue("MenuVersion");
        }

        public static string GetCMServicePackVersion()
        {
            return GetRegistryValue("ServicePackVersion");
        }

        public static bool IsCMServer()
        {
            // True only when MenuVersion is non-empty after trimming, so a value of only
            // whitespace gives false.
            return GetCMVersion() != string.Empty;
        }

        public static string GetCMHomePath()
        {
            return GetRegistryValue("HomeDirectory");
        }

        public static string GetCMWebAddress()
        {
            return GetRegistryValue("WebAddress");
        }
    }
}
