/*
 * Reads an install path once from the system configuration XML and caches it, then caches a second
 * path built by appending a fixed relative web configuration path to it.
 */
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

using log4net;


namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager
{
    public class RoleProviderUtility
    {
        #region Private attributes

        private const string INSTALL_PATH = "m_strTMS_InstallPath";
        private const string WEB_CONFIGURE_PATH = "WebUI\\WebApp\\Web.Config";

        private static string m_InstallPath = string.Empty;
        private static string m_LoggerLocation = string.Empty;

        #endregion

        public static string GetInstallPath()
        {
            // Empty marks "not loaded", so an empty configured value makes every call reread the
            // XML.
            if (m_InstallPath == string.Empty)
            {
                SystemConfigurationXmlWrapper systemConfigurationXmlWrapper = new SystemConfigurationXmlWrapper();

                ((XmlWrapper)systemConfigurationXmlWrapper).LoadFromFile("");

                m_InstallPath = systemConfigurationXmlWrapper.GetValueByParameterName(INSTALL_PATH);
            }

            return m_InstallPath;
        }

        public static string GetLoggerLocation()
        {
            if (m_LoggerLocation == string.Empty)
            {
                // Joined with no separator, so the install path must already end in a backslash.
                m_LoggerLocation = GetInstallPath() + WEB_CONFIGURE_PATH;
            }

            return m_LoggerLocation;
        }
        
    }
}
