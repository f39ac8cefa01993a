/*
 * HTTP client for a whois service reached at a host and port. queryURL and queryIP each build a
 * GET URL whose path holds the target followed by "whois", send it with a 5 second timeout through
 * the inherited request code, and parse the body into a wrapper. The server comes from the
 * constructor argument or, for the parameterless constructor, from a value read from a file and
 * cached in a static field shared by every instance. A non-200 result or an invalid IP is thrown
 * as HttpConnectionException, while a body that fails to parse is only logged.
 */
using System;
using System.IO;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class WhoisAgent : HttpRequestAgent
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(WhoisAgent));

        private const int TIMEOUT = 5000;
        /// <summary>
        /// Because this is static, the first parameterless construction that reads a non-blank
        /// value fixes the server for all later instances.
        /// </summary>
        private static string DEFAULT_IP;

        private string IP;

        public WhoisAgent()
        {
            //read configuration
            generateDefaultIP();

            IP = DEFAULT_IP;
        }

        public WhoisAgent(string IP)
        {
            this.IP = IP;
        }

        internal struct ErrorMessage
        {
            internal static readonly string INVALID_IP = "The IP format is invalid.";
        }

        /// <summary>
        /// The path is relative to the process's current directory, and only the first line is
        /// read. If the file is missing, a built-in local default is used. If the file has no first
        /// line, ReadLine gives null, and the next parameterless construction reads the file again.
        /// </summary>
        private void generateDefaultIP()
        {
            if (DEFAULT_IP == null || DEFAULT_IP.Trim().Equals(""))
            {
                String SERVER_PATH = "./whoisServer.txt";
                if (!File.Exists(SERVER_PATH))
                {
                    DEFAULT_IP = "127.0.0.1:8080";
                    return;
                }

                using (StreamReader sr = File.OpenText(SERVER_PATH))
                {
                    String addr = sr.ReadLine();
                    DEFAULT_IP = addr;
                }
            }
        }

        /// <summary>
        /// Query the Whois URL result. Throw an exception if the http communication encounter any problem
        /// </summary>
        /// <param name="url">The detected URL</param>
        /// <returns>The wrapper of QueryURLResult</returns>
        public WhoisURLWrapper queryURL(String url)
        {
            // reset clears the state left by the previous query, because one agent can be reused
            // for several calls.
            reset();

            this.TimeoutInMilliSecond = TIMEOUT;
            this.Method = HttpMethod.Get;


            System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(url, "(https?://)?([^/]+)");
            string domain;
            if (mc.Count > 0)
            {
                domain = mc[0].Groups[2].Value;
            }
            else
            {
                domain = url;
            }

            this.URL = String.Format("http://{0}/v1/{1}/whois", this.IP, domain);
            m_log.DebugFormat("[DDM]Query Whois service. URL:{0}", this.URL);

            int statusCode = this.sendHttpRequest();

            // Any code other than 200, including ReturnCode values from transport failures,
            // becomes an exception carrying that code and getErrorMessage's text.
            if (statusCode != (int)ReturnCode.SUCCESS)
            {
                string errorMsg = this.getErrorMessage();
                throw new HttpConnectionException(statusCode, errorMsg);
            }

            string content = this.MessageBody;
            return this.parseURLContent(content);
        }

        /// <summary>
        /// Parse errors are logged and the wrapper is returned anyway, so a parse failure does not
        /// reach the caller as an exception.
        /// </summary>
        private WhoisURLWrapper parseURLContent(string content)
        {
            WhoisURLWrapper wrapper = new WhoisURLWrapper();

            try
            {
                wrapper.parse(content);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[DDM]Whois parsing content failed. Error Msg:{0}", e.Message);
            }

            return wrapper;
        }

        /// <summary>
        /// Query the Whois IP result. Throw an exception if the http communication encounter any problem
        /// </summary>
        /// <param name="queryIP">The detected IP</param>
        /// <returns>The wrapper of the Whois IP result</returns>
        public WhoisIPWrapper queryIP(String queryIP)
        {
            reset();

            this.TimeoutInMilliSecond = TIMEOUT;
            this.Method = HttpMethod.Get;

            // The check runs before any request, so an invalid IP throws with INTERNAL_ERROR and
            // makes no network call.
            bool isValidIP = this.verifyIPFormat(queryIP);
            if (!isValidIP)
            {
                m_log.ErrorFormat("[DDM]The IP format is invalid in querying Whois service. IP:{0}", queryIP);
                throw new HttpConnectionException((int)ReturnCode.INTERNAL_ERROR, ErrorMessage.INVALID_IP);
            }

            this.URL = String.Format("http://{0}/v1/{1}/whois", this.IP, queryIP);
            m_log.DebugFormat("[DDM]Query Whois service. URL:{0}", this.URL);

            int statusCode = this.sendHttpRequest();

            if (statusCode != (int)ReturnCode.SUCCESS)
            {
                string errorMsg = this.getErrorMessage();
                throw new HttpConnectionException(statusCode, errorMsg);
            }

            string content = this.MessageBody;
            return this.parseIPContent(content);
        }

        private bool verifyIPFormat(string ip)
        {
            System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(ip,
                "((25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9][0-9]|[0-9])\\.){3}(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9][0-9]|[0-9])");
            if (mc.Count > 0)
            {
                return true;
            }
            return false;
        }

        private WhoisIPWrapper parseIPContent(string content)
        {
            WhoisIPWrapper wrapper = new WhoisIPWrapper();

            try
            {
                wrapper.parse(content);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[DDM]Whois parsing content failed. Error Msg:{0}", e.Message);
            }

            return wrapper;
        }
    }
}
