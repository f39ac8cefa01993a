// Stands in for the Common.NET web-service invoker library (SOAP client for the console's own
// web services). sCloudServiceToucher only constructs one, so only the constructor is here.
using System;

namespace Common.NET
{
    public class WebServiceInvoker
    {
        public WebServiceInvoker(Uri serviceUri)
        {
        }
    }
}
