using System;
using Microsoft.Win32;

namespace AlmeZo.CALLEDOR.Utilities.Configuration
{
    /// <summary>
    /// The product's install folder: the HomeDirectory value under HKLM\SOFTWARE\AlmeZo\TVCS (or its
    /// Wow6432Node twin, both forms the programs read), else the folder of the running program.
    /// </summary>
    public static class ProductHome
    {
        private static readonly string[] s_keys = { @"SOFTWARE\AlmeZo\TVCS", @"SOFTWARE\Wow6432Node\AlmeZo\TVCS" };

        public static string Directory
        {
            get
            {
                // Mono's registry loses values when several threads read a key at once.
                lock (s_keys)
                {
                    foreach (string key in s_keys)
                    {
                        try
                        {
                            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key))
                            {
                                string home = (rk == null) ? null : rk.GetValue("HomeDirectory") as string;
                                if (!string.IsNullOrEmpty(home))
                                {
                                    return home.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
    }
}
