/*
 * Base class for HTTP clients that build a request from protected settings, send it synchronously
 * and keep the status code and body in fields for a subclass to read. A subclass calls reset, sets
 * URL, Method, the timeout and any parameters, then calls sendHttpRequest. The result is either a
 * real HTTP status or a ReturnCode value for a failure where no response was read, and
 * getErrorMessage turns that code and the last exception message into text. An instance holds the
 * state of one request at a time, and every call on it shares these fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class HttpRequestAgent
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(HttpRequestAgent));

        private const string EXCEPT_TIMEOUT = "Timeout";
        private const string EXCEPT_NAME_RESOLUTION_FAILURE = "NameResolutionFailure";

        private string url;
        private HttpMethod method;
        /// <summary>
        /// A value of zero or less leaves HttpWebRequest's own default timeout in place.
        /// </summary>
        private int timeout;   //milli-second
        private Dictionary<string, string> param;
        /// <summary>
        /// Holds either the status of the response that was read or a ReturnCode value set in
        /// sendHttpRequest.
        /// </summary>
        private int statusCode;
        private string messageBody;
        /// <summary>
        /// Set only when sendHttpRequest catches an exception; getErrorMessage builds its text from
        /// it.
        /// </summary>
        private string errorMsg;

        /// <summary>
        /// Apart from SUCCESS, these are four-digit codes, so they never collide with the
        /// three-digit statuses a server returns.
        /// </summary>
        public enum ReturnCode : int
        {
            SUCCESS = 200,
            TIMEOUT = 1408,
            INTERNAL_ERROR = 1500,
            RESOLUTION_FAILURE = 1998,
            UNKNOWN = 1999
        }

        protected enum HttpMethod : int
        {
            Get,
            Post
        }

        /// <summary>
        /// The constructor calls the virtual reset, so any override runs before the subclass
        /// constructor body.
        /// </summary>
        protected HttpRequestAgent()
        {
            reset();
        }

        protected string URL
        {
            get
            {
                return url;
            }
            set
            {
                url = value;
            }
        }

        protected HttpMethod Method
        {
            get
            {
                return method;
            }
            set
            {
                method = value;
            }
        }

        protected int TimeoutInMilliSecond
        {
            get
            {
                return timeout;
            }
            set
            {
                timeout = value;
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key, so each parameter name can
        /// be added only once between resets.
        /// </summary>
        protected void addParameter(String key, String value)
        {
            param.Add(key, value);
        }
        protected Dictionary<string, string> Params
        {
            get
            {
                return param;
            }
            set
            {
                param = value;
            }
        }

        protected int StatusCode { get { return statusCode; } }

        protected string MessageBody { get { return messageBody; } }


        /// <summary>
        /// For example, a timeout gives "TIMEOUT", while a 404 falls to the default and returns the
        /// WebException message unchanged.
        /// </summary>
        protected string getErrorMessage()
        {
            string errStr = null;
            switch (statusCode)
            {
                case (int)ReturnCode.TIMEOUT:
                    errStr = "TIMEOUT";
                    break;
                case (int)ReturnCode.INTERNAL_ERROR:
                    errStr = string.Format("INTERNAL_ERROR: {0}", errorMsg);
                    break;
                case (int)ReturnCode.RESOLUTION_FAILURE:
                    errStr = string.Format("RESOLUTION_FAILURE: {0}", errorMsg);
                    break;
                case (int)ReturnCode.UNKNOWN:
                    errStr = string.Format("UNKNOWN: {0}", errorMsg);
                    break;
                default:
                    errStr = errorMsg;
                    break;
            }
            return errStr;
        }

        /// <summary>
        /// As default, the HTTP request method is GET and no request timeout is set
        /// </summary>
        protected virtual void reset()
        {
            // A new dictionary is created rather than the old one being cleared, so a dictionary
            // assigned earlier through Params is left as it was.
            param = new Dictionary<string, string>();
            url = null;
            method = HttpMethod.Get;
            timeout = 0;
            statusCode = 0;
            messageBody = null;
            statusCode = 0;
        }

        /// <summary>
        /// Send http request and get the response
        /// 
        /// </summary>
        /// <returns>the status code of http response, or an internal return code if the response cannot be retrieved.</returns>
        protected int sendHttpRequest()
        {
            try
            {
                // For POST, connect already writes the body, so a connection failure can occur
                // here and is handled by the catch blocks below.
                HttpWebRequest request = MethodOperation.connect(this.Method, this.URL, this.Params);

                //Set timeout
                if (this.TimeoutInMilliSecond > 0)
                {
                    request.Timeout = this.TimeoutInMilliSecond;
                }

                // GetResponse throws WebException for error statuses such as 404; those cases are
                // handled below by reading the response attached to the exception.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    SetMessageBody(response);
                    SetReturnCode(response);
                }
            }
            catch (WebException ex)
            {
                // The comparison is by enum member name: WebExceptionStatus.Timeout and
                // NameResolutionFailure become internal codes without any response body being
                // read.
                string status = ex.Status.ToString();
                errorMsg = ex.Message;
                if (status.Equals(EXCEPT_TIMEOUT))
                {
                    statusCode = (int)ReturnCode.TIMEOUT;
                }
                else if (status.Equals(EXCEPT_NAME_RESOLUTION_FAILURE))
                {
                    statusCode = (int)ReturnCode.RESOLUTION_FAILURE;
                }
                else
                {
                    //get the response
                    HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
                    // With no attached response, for example when the connection is refused, the
                    // code is UNKNOWN.
                    if (errorResponse == null)
                    {
                        statusCode = (int)ReturnCode.UNKNOWN;
                    }
                    else
                    {
                        // An error response is kept the same way as a success, so a 404 returns
                        // 404 and MessageBody holds the server's error body.
                        using (errorResponse)
                        {
                            SetMessageBody(errorResponse);
                            SetReturnCode(errorResponse);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[DDM]Failed to send http request. Error Msg:{0}, URL: {1}", ex.Message, this.URL);
                // Any other exception becomes INTERNAL_ERROR, for example a UriFormatException
                // from HttpWebRequest.Create when URL is malformed.
                statusCode = (int)ReturnCode.INTERNAL_ERROR;
                errorMsg = ex.Message;
            }

            return statusCode;
        }

        private void SetMessageBody(HttpWebResponse response)
        {
            StreamReader sReader = new StreamReader(response.GetResponseStream());
            StringBuilder sb = new StringBuilder();

            string readLine;
            // Lines are appended with no separator, so a body of "a\nb" is stored as "ab".
            while ((readLine = sReader.ReadLine()) != null)
            {
                sb.Append(readLine);
            }

            this.messageBody = sb.ToString();
        }

        private void SetReturnCode(HttpWebResponse response)
        {
            this.statusCode = (int)response.StatusCode;
        }

        protected static class MethodOperation
        {
            /// <summary>
            /// Returns null for a method value other than Get or Post.
            /// </summary>
            public static HttpWebRequest connect(HttpMethod method, string URL, Dictionary<string, string> param)
            {
                string paramStr = null;
                HttpWebRequest request = null;
                switch (method)
                {
                    case HttpMethod.Get:
                        paramStr = generateParamString(param);
                        // Keys and values are URL-encoded. With no parameters, the URL still ends
                        // with "?".
                        URL = URL + "?" + paramStr;
                        request = (HttpWebRequest)HttpWebRequest.Create(URL);
                        request.Method = "GET";
                        break;
                    case HttpMethod.Post:
                        paramStr = generateParamString(param);
                        request = (HttpWebRequest)HttpWebRequest.Create(URL);
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";

                        // The parameters are sent as UTF-8 bytes.
                        byte[] byte1 = System.Text.Encoding.UTF8.GetBytes(paramStr);
                        // For POST, the body is written and the stream is closed here, inside
                        // connect, before the caller calls GetResponse.
                        Stream stream = request.GetRequestStream();

                        try
                        {
                            stream.Write(byte1, 0, byte1.Length);
                        }
                        finally
                        {
                            if (stream != null)
                                stream.Dispose();
                        }
                        break;
                    default:
                        break;
                }
                return request;
            }


            /// <summary>
            /// Example: {"q": "a b", "k": null} gives "q=a%20b&amp;k=". Pairs follow the
            /// dictionary's enumeration order, and a null dictionary gives an empty string.
            /// </summary>
            private static string generateParamString(Dictionary<string, string> param)
            {
                StringBuilder sb = new StringBuilder();
                if (param != null)
                {
                    foreach (KeyValuePair<string, string> item in param)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append("&");
                        }
                        sb.Append(String.Format("{0}={1}", Uri.EscapeDataString(item.Key), Uri.EscapeDataString(item.Value ?? String.Empty)));
                    }
                }
                return sb.ToString();
            }
        }
    }
}
