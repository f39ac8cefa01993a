/*
 * Queries the VirusTotal v2 REST API for an IP report, one file report, or four file reports at
 * once, using request state inherited from HttpRequestAgent. Each query calls reset(), sets the
 * method, URL and parameters, sends, and checks the status. A status other than 200 becomes an
 * HttpConnectionException carrying getErrorMessage(). A 200 body goes to a private parse helper,
 * which logs mapping failures instead of rethrowing, so callers may receive wrappers that are only
 * partly filled.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class VirusTotalAgent : HttpRequestAgent
    {
        /// <summary>
        /// Timeout in milliseconds, applied only by queryIP; queryFile and queryFiles do not set
        /// TimeoutInMilliSecond.
        /// </summary>
        const int TIMEOUT = 5000;

        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(VirusTotalAgent));

        /// <summary>
        /// Sent as the apikey parameter with every query.
        /// </summary>
        private String APIKey = string.Empty;

        public VirusTotalAgent()
        {

        }
        
        /// <summary>
        /// Sends a GET for one IP and maps the JSON body into a VirusTotalIPWrapper; any non-200
        /// status throws HttpConnectionException before the body is read.
        /// </summary>
        public VirusTotalIPWrapper queryIP(String IP)
        {
            m_log.DebugFormat("[DDM]Query VirusTotal service. IP:{0}", IP);

            reset();
            TimeoutInMilliSecond = TIMEOUT;
            Method = HttpMethod.Get;
            URL = "https://www.virustotal.com/vtapi/v2/ip-address/report";
            addParameter("ip", IP);
            addParameter("apikey", APIKey);

            int httpStatusCode = sendHttpRequest();

            if (httpStatusCode != 200)
            {
                string errorMessage = getErrorMessage();
                throw new HttpConnectionException(httpStatusCode, errorMessage);
            }

            string messageBody = MessageBody;
            return parseIPContent(messageBody);
        }

        /// <summary>
        /// Same flow as queryIP, but sent as a POST with the hash in the resource parameter, and
        /// parsed into one VirusTotalFileWrapper.
        /// </summary>
        public VirusTotalFileWrapper queryFile(String hash)
        {
            m_log.DebugFormat("[DDM]Query VirusTotal service. File hash:{0}", hash);

            reset();
            Method = HttpMethod.Post;
            URL = "https://www.virustotal.com/vtapi/v2/file/report";
            addParameter("resource", hash);
            addParameter("apikey", APIKey);

            int httpStatusCode = sendHttpRequest();

            if (httpStatusCode != 200)
            {
                string errorMessage = getErrorMessage();
                throw new HttpConnectionException(httpStatusCode, errorMessage);
            }

            string messageBody = MessageBody;
            return parseFileContent(messageBody);
        }

        /// <summary>
        /// Asks for four reports in one POST; the response body must be a JSON array with one
        /// report object per element.
        /// </summary>
        public List<VirusTotalFileWrapper> queryFiles(String hashA, String hashB, String hashC, String hashD)
        {
            m_log.DebugFormat("[DDM]Query VirusTotal service. File hash list:{0}, {1}, {2}, {3}", hashA, hashB, hashC, hashD);

            reset();
            Method = HttpMethod.Post;
            URL = "https://www.virustotal.com/vtapi/v2/file/report";

            String resource = "";
            // The hashes are joined with ", " into one resource value, e.g. a, b, c and d become
            // "a, b, c, d".
            resource = String.Format("{0}, {1}, {2}, {3}", hashA, hashB, hashC, hashD);

            addParameter("resource", resource);
            addParameter("apikey", APIKey);

            int httpStatusCode = sendHttpRequest();

            if (httpStatusCode != 200)
            {
                string errorMessage = getErrorMessage();
                throw new HttpConnectionException(httpStatusCode, errorMessage);
            }

            string messageBody = MessageBody;
            return parseFileListContent(messageBody);
        }
        
        /// <summary>
        /// Parse failures are logged and swallowed; the wrapper is returned in whatever state parse
        /// left it.
        /// </summary>
        private VirusTotalIPWrapper parseIPContent(String content)
        {
            VirusTotalIPWrapper ret = new VirusTotalIPWrapper();
            try
            {
                ret.parse(content);
            }
            catch(Exception e) 
            {
                m_log.ErrorFormat("[DDM]VirusTotal parsing content failed. Error Msg:{0}", e.Message);
            }
            return ret;
        }

        /// <summary>
        /// As in parseIPContent, a failed parse is logged and the partly set wrapper is still
        /// returned.
        /// </summary>
        private VirusTotalFileWrapper parseFileContent(String content)
        {
            VirusTotalFileWrapper ret = new VirusTotalFileWrapper();
            try
            {
                ret.parse(content);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[DDM]VirusTotal parsing content failed. Error Msg:{0}", e.Message);
            }
            return ret;
        }

        private List<VirusTotalFileWrapper> parseFileListContent(String content)
        {
            List<VirusTotalFileWrapper> ret = new List<VirusTotalFileWrapper>();
            // Deserialization sits outside the try, so a body that is not a JSON array throws to
            // the caller of queryFiles.
            JArray jsonObj = JsonConvert.DeserializeObject<JArray>(content);
            foreach (JObject o in jsonObj)
            {
                VirusTotalFileWrapper tmpObj = new VirusTotalFileWrapper();
                try
                {
                    // A failing element is logged and its wrapper is still added, so the list
                    // keeps one entry per array element, in response order.
                    tmpObj.parse(o);
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[DDM]VirusTotal parsing content failed. Error Msg:{0}", e.Message);
                }
                ret.Add(tmpObj);
            }
            return ret;
        }


    }
}
