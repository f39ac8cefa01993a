/*
 * Reads the install path from the system configuration once, caches it in a static field, and
 * builds from it the Web.Config path that logging uses. It also converts hex text to bytes.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership
{
    public class MemberShipProviderUtility
    {
        private const string INSTALL_PATH = "m_strTMS_InstallPath";
        private const string WEB_CONFIGURE_PATH =@"WebUI\WebApp\Web.Config";
        private static string m_InstallPath = string.Empty;
        private static string m_LoggerLocation = string.Empty;

        public static string GetInstallPath()
        {
            // An empty string marks "not yet loaded", so a lookup that returns empty is retried on
            // every call.
            if (m_InstallPath == string.Empty)
            {
                AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.SystemConfigurationXmlWrapper sysWrapper = new AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.SystemConfigurationXmlWrapper();
                sysWrapper.LoadFromFile("");
                m_InstallPath = sysWrapper.GetValueByParameterName(INSTALL_PATH);
            }
            return m_InstallPath;
           
        }

        public static string GetLoggerLocation()
        {
            
            if (m_LoggerLocation == string.Empty)
            {
                // Plain concatenation adds no separator, so the install path must already end with
                // one.
                m_LoggerLocation = GetInstallPath() + WEB_CONFIGURE_PATH;
            }
            return m_LoggerLocation;
        }

        public static byte[] ConvertHexStringToByteArray(string strHex)
        {
            // Each byte takes two characters, so an odd last character is ignored: "0A1F" gives {
            // 0x0A, 0x1F }.
            int bIndex = strHex.Length / 2;
            byte[] bArr = new byte[bIndex];
            for (int i = 0; i < bIndex; i++)
            {
                bArr[i] = byte.Parse(strHex.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return bArr;
        }
    }
}
