/*
 * Handles two IIS keep-alive jobs driven by system configuration. SyncIISKeepAliveSetting reads
 * the enable flag and interval and writes them to the database through the
 * sp_SyncIISKeepAliveSetting stored procedure. KeepAlive sends a GET to the web console's
 * Login.aspx page. The configuration wrapper is a static field loaded by the first constructor
 * call and reused by every later instance, so both methods rely on an instance having been
 * constructed. SyncIISKeepAliveSetting catches and logs all exceptions; KeepAlive catches none, so
 * its network errors reach the caller.
 */
using log4net;
using System;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor.InternalTask
{
    public class IISKeepAliveScheduleTask
    {
        private static readonly ILog m_log = log4net.LogManager.GetLogger(typeof(IISKeepAliveScheduleTask));
        /// <summary>
        /// Stays null until the first constructor call loads it; the file is not reread afterwards.
        /// </summary>
        private static SystemConfigurationXmlWrapper m_sSysCfg = null;

        #region Public interfaces
        public IISKeepAliveScheduleTask()
        {
            if(null == m_sSysCfg)
            {
                m_sSysCfg = new SystemConfigurationXmlWrapper();
                m_sSysCfg.LoadFromFile();
            }
        }
        
        //Sync IISKeepAlive Setting to DB
        public void SyncIISKeepAliveSetting(string strConn)
        {
            m_log.DebugFormat("__SyncIISKeepAliveSetting__: Enter SyncIISKeepAliveSetting >>>");
            // Defaults used when a configuration value is empty: enabled (1) with a 300-second
            // interval.
            int isEnable     = 1;
            int timeInterval = 300;           
            
            try
            {
                string strEnable       = m_sSysCfg.GetValueByParameterName("m_IIS_KeepAlive_Enabled");
                string strTimeInterval = m_sSysCfg.GetValueByParameterName("m_IIS_KeepAlive_TimeoutInSec"); 
                
                m_log.DebugFormat("__SyncIISKeepAliveSetting__: strEnable={0}, strTimeInterval={1}", strEnable, strTimeInterval);
                // A non-numeric value makes int.Parse throw. That is caught below, so the stored
                // procedure is not run at all.
                if (!string.IsNullOrEmpty(strEnable)) { isEnable = int.Parse(strEnable); }
                if (!string.IsNullOrEmpty(strTimeInterval)) { timeInterval = int.Parse(strTimeInterval); }

                m_log.DebugFormat("__SyncIISKeepAliveSetting__: Ready to exectue sp_SyncIISKeepAliveSetting");                
                // The connection is disposed at the end of the using block, closing it after the
                // single procedure call.
                using (SqlConnection conn = new SqlConnection(strConn))
                {
                    m_log.DebugFormat("__SyncIISKeepAliveSetting__: IsEnable={0}, TimeInterval={1}", isEnable, timeInterval);

                    SqlCommand cmd = new SqlCommand("sp_SyncIISKeepAliveSetting", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@IsEnable", SqlDbType.Int).Value = isEnable;
                    cmd.Parameters.Add("@TimeInterval", SqlDbType.Int).Value = timeInterval;

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException SqlEx)
            {
                m_log.ErrorFormat("__SyncIISKeepAliveSetting__: SQL Exception={0}", SqlEx.Message);
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("__SyncIISKeepAliveSetting__: Exception={0}", ex.Message);
            }
            m_log.DebugFormat("__SyncIISKeepAliveSetting__: Leave SyncIISKeepAliveSetting <<<");
        }
        
        //KeepAlive requests the login page to keep the web console alive.
        public bool KeepAlive()
        {
            m_log.InfoFormat("IISKeepAliveScheduleTask: Enter function 'KeepAlive' >>>");
            string strHost               = string.Empty;
            string strPort               = "443";
            string strProtocol           = "https";
            // Host, protocol and port are all overwritten from configuration below; only the
            // 600-second timeout keeps its initial value.
            int    uiTimeout             = 600;
            StringBuilder strResult      = new StringBuilder("");

            strHost = m_sSysCfg.GetValueByParameterName("m_strLoopBackIP");
            strProtocol = m_sSysCfg.GetValueByParameterName("m_strProtocol");
            // Only the exact lowercase "https" selects the HTTPS port setting; any other protocol
            // text uses the plain web server port.
            if (strProtocol == "https")
                strPort = m_sSysCfg.GetValueByParameterName("m_uiWebServer_Https_Port"); 
            else
                strPort = m_sSysCfg.GetValueByParameterName("m_uiWebServer_Port");
            m_log.InfoFormat("IISKeepAliveScheduleTask: strCMHost = {0}, strCMProtocol = {1}, strCMPort = {2}", strHost, strProtocol, strPort);

            // The URL is the configured protocol, host and port followed by the fixed path
            // /WebApp/Login.aspx.
            string strUrl = string.Format("{0}://{1}:{2}/WebApp/Login.aspx", strProtocol, strHost, strPort);

            m_log.InfoFormat("IISKeepAliveScheduleTask: strUrl = {0}", strUrl);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strUrl);            

            Uri u = new Uri(strUrl);
            request.Method = "GET";
            // Converts seconds to milliseconds, so 600 seconds becomes 600000.
            request.Timeout = uiTimeout*1000;
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = 0;

            // GetResponse throws a WebException for error status codes, so the else branch sees
            // only non-error codes other than 200.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                m_log.InfoFormat("IISKeepAliveScheduleTask: StatusCode = {0} from server {1}.", response.StatusCode, response.Server);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    //Get the stream associated with the response.
                    m_log.DebugFormat("IISKeepAliveScheduleTask: Start to retrieve page content.");
                    using (Stream receiveStream = response.GetResponseStream())
                    {
                        using (System.IO.StreamReader readStream = new System.IO.StreamReader(receiveStream))
                        {
                            // The page body is read only so it can be logged; nothing returns it.
                            strResult.Append(readStream.ReadToEnd());
                            m_log.DebugFormat("IISKeepAliveScheduleTask: strResult = \n{0}", strResult.ToString());
                        }
                    }
                }
                else
                {
                    m_log.InfoFormat("IISKeepAliveScheduleTask: Cannot get response from server {0} - status code {1}", strUrl, response.StatusCode);
                }
            }
            m_log.InfoFormat("IISKeepAliveScheduleTask: Leave function 'KeepAlive' <<<");
            // Returns true whenever no exception occurs, whatever status code came back.
            return true;
        }
        #endregion
    }
}
