/*
 * Collects form fields, URL-encodes their values, and POSTs them as a form-urlencoded body to a
 * controller page on a cloud server. It returns the response text, or "-1" on failure. Callers
 * chain AddOrUpdate to set fields, call Send, and may Reset to start a new set on the same
 * instance. The request timeout is read from system configuration once, through the static
 * constructor, and cached statically with a 480-second fallback. The last error message is static
 * as well, so all instances share it. Password and ProxyPassword pairs are removed before field
 * lists are logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

using log4net;

namespace AlmeZo.CALLEDOR.sCloudProcessor.CommonSender
{
    class TaskDispatcher
    {
        const string SYSCONFIG_m_TaskModuleIssueTimeoutInSecs = "m_TaskModuleIssueTimeoutInSecs";
        const int DEFAULT_TaskModuleIssueTimeoutInSecs = 480;

        private static readonly ILog Logger = LogManager.GetLogger(typeof(TaskDispatcher));

        private static int TaskModuleIssueTimeoutInSecs=0;

        /// <summary>
        /// Set only by the general exception path of Send. Because it is static, one instance's
        /// failure is visible through every other instance.
        /// </summary>
        private static string lastErrorMsg = string.Empty;

        public string getLastErrorMsg()
        {
            return lastErrorMsg;
        }

        private void setLastErrorMsg(string errMsg)
        {
            lastErrorMsg = errMsg;
            return;
        }

        private static int GetTaskModuleIssueTimeoutInSecs()
        {

            if (0 == TaskModuleIssueTimeoutInSecs)
            {
                try
                {
                    SystemConfigurationXmlWrapper sys_cfg = new SystemConfigurationXmlWrapper();
                    sys_cfg.LoadFromFile();
                    // int.Parse throws when the value is missing or not numeric, and the catch
                    // then falls back to 480 seconds.
                    TaskModuleIssueTimeoutInSecs = int.Parse(sys_cfg.GetValueByParameterName(SYSCONFIG_m_TaskModuleIssueTimeoutInSecs));

                }
                catch (Exception exp)
                {
                    Logger.Error(exp.Message);
                    TaskModuleIssueTimeoutInSecs = DEFAULT_TaskModuleIssueTimeoutInSecs;
                }

                Logger.DebugFormat("{0}: m_TaskModuleIssueTimeoutInSecs({1})", System.Reflection.MethodBase.GetCurrentMethod().Name, TaskModuleIssueTimeoutInSecs);

            }
            return TaskModuleIssueTimeoutInSecs;

        }

        /// <summary>
        /// Keyed by field name, with each value holding the finished key=encodedValue pair, so Send
        /// only has to join them.
        /// </summary>
        private Dictionary<string, string> kvs_ = new Dictionary<string, string>();

        public TaskDispatcher()
        {
        }

        public TaskDispatcher AddOrUpdate(string key, string value)
        {
            // Setting an existing key replaces its pair. Only the value is encoded:
            // AddOrUpdate("Name", "a b") stores "Name=a+b".
            kvs_[key] = String.Format("{0}={1}", key, HttpUtility.UrlEncode(value));
            return this;
        }

        public void Reset()
        {
            kvs_ = new Dictionary<string, string>();
        }

        static TaskDispatcher()
        {
            GetTaskModuleIssueTimeoutInSecs();
        }

        /// <summary>
        /// Returns true only when the chain check reported no SSL policy errors, so a certificate
        /// with any error is not accepted.
        /// </summary>
        public static bool TrustAllCertificatesCallback(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        public string Send(string sCloudProtocol, string sCloudServer, string sCloudPort, int iServerType)
        {
            try
            {
                List<string> lls = new List<string>(kvs_.Values);
                // Pairs are joined with & in the dictionary's enumeration order, e.g. "A=1&B=2".
                // An empty dictionary sends an empty body.
                string ls_Data = String.Join("&", lls.ToArray());
                byte[] load_data = System.Text.Encoding.ASCII.GetBytes(ls_Data);

                string sUri = "";
                // SaaS servers get sco_controller.php; any other server type gets
                // task_controller.php on the same protocol, host and port.
                if (iServerType == (int)AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility.ProdoctServerType.ProductSaas)
                    sUri = String.Format("{0}://{1}:{2}/WebApp/widget/sco_controller.php", sCloudProtocol, sCloudServer, sCloudPort);
                else
                    sUri = String.Format("{0}://{1}:{2}/WebApp/widget/task_controller.php", sCloudProtocol, sCloudServer, sCloudPort);

                if (Logger.IsInfoEnabled)
                {
                    System.Collections.Specialized.NameValueCollection nvc = HttpUtility.ParseQueryString(ls_Data);
                    if (!String.IsNullOrEmpty(nvc.Get("Parameters")))
                    {
                        // Parameters carries a nested query string. It is decoded again and its
                        // pairs are added as top-level entries, so each is logged on its own.
                        nvc.Add(HttpUtility.ParseQueryString(HttpUtility.UrlDecode(nvc.Get("Parameters"))));
                        nvc.Remove("Parameters");
                    }
                    // Removal runs after the expansion, so password pairs that came from inside
                    // Parameters are dropped too.
                    nvc.Remove("ProxyPassword");
                    nvc.Remove("Password");
                    Logger.InfoFormat("[{0}]: TaskURI({1}) : TaskParams({2})", System.Reflection.MethodBase.GetCurrentMethod().Name, sUri, nvc.ToString());
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUri);

                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                request.ContentLength = load_data.Length;

                // Converts seconds to milliseconds, so the 480-second default gives 480000.
                request.Timeout = GetTaskModuleIssueTimeoutInSecs() * 1000;

                using (Stream receiveStream = request.GetRequestStream())
                {
                    receiveStream.Write(load_data, 0, load_data.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream receiveStream = response.GetResponseStream())
                    {
                        using (StreamReader readStream = new StreamReader(receiveStream))
                        {
                            string strResult = readStream.ReadToEnd();
                            Logger.DebugFormat("{0}, To({1}), Result({2})", System.Reflection.MethodBase.GetCurrentMethod().Name, sUri, strResult);
                            return strResult;
                        }
                    }
                }
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                // A SqlException is logged on its own and does not update the last error message.
                Logger.ErrorFormat("[{0}] : DB Exception {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, sqlEx.Message);
            }
            catch (Exception ex)
            {
                string strParameters;
                kvs_.TryGetValue("Parameters", out strParameters);
                // Only the Parameters field is logged on failure, decoded and stripped of password
                // pairs. If it was never set, the null-coalescing yields an empty collection.
                System.Collections.Specialized.NameValueCollection nvc = HttpUtility.ParseQueryString(HttpUtility.UrlDecode(strParameters ?? string.Empty));
                nvc.Remove("ProxyPassword");
                nvc.Remove("Password");
                Logger.ErrorFormat("[{0}] TaskDispatcher SendRequest Exception: {1}, source: {2},\nstack trace: {3} \nParameter: {4}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace, nvc.ToString());

                setLastErrorMsg(ex.Message);
            }
            // Reached only after a caught exception; callers get the sentinel "-1" in place of a
            // response body.
            return "-1";
        }

    }
}
