/*
 * Reads the GUID attribute of the entry assembly, returning the first attribute's value or an
 * empty string when none is declared.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace LogForwarder.Utilities
{
    public static class ProgramInfo
    {
        public static string AssemblyGuid
        {
            get
            {
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
                if (attributes.Length == 0)
                    return string.Empty;

                return ((GuidAttribute)attributes[0]).Value;
            }
        }
    }
}
