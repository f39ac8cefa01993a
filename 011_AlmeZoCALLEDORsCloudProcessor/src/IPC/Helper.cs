using Microsoft.Win32;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// The secret the console's processes salt their IPC requests with (StreamBuffer.AddSalt): the
    /// IPCSecret value under HKLM\SOFTWARE\AlmeZo\TVCS, empty when unset.
    /// </summary>
    public static class Helper
    {
        public static string Secret
        {
            get
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS", "IPCSecret", null) as string ?? string.Empty;
            }
        }
    }
}
