/*
 * Exception for a failed HTTP exchange, built from a status code and error text that are formatted
 * into the base message as "Error Code: {0}, Message: {1}".
 */
using System;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class HttpConnectionException:  Exception
    {
        int code;
        string message;

        public HttpConnectionException(int code, string message) : base(string.Format("Error Code: {0}, Message: {1}", code, message))
        {

        }

        protected int Code
        {
            get { return code; }
            set { code = value; }
        }

        protected string Message
        {
            get { return message; }
            set { message = value; }
        }
    }
}
