// Stands in for xsp4, the web server of Debian's mono-xsp4: that package (4.2) does not start on
// Mono 6.8, because its Server and XSPWebSource classes need TLS types that Mono.Security no longer
// has (mono/mono#18500). This host serves one ASP.NET application through Mono's own ASP.NET runtime
// (System.Web.Hosting): HttpListener takes each GET request and hands it to HttpRuntime in the
// application's domain, which reads the application's Web.Config, compiles its pages and handlers
// and runs them. AspNetHost.exe must be in the application's bin folder.
// Usage: mono AspNetHost.exe --root <folder> [--address 127.0.0.1] [--port 8090]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AspNetHost
{
    public class Program
    {
        static int Main(string[] args)
        {
            string root = null, address = "127.0.0.1", port = "8090";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--root") root = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--address") address = args[i + 1];
                else if (args[i] == "--port") port = args[i + 1];
            }
            if (root == null)
            {
                Console.Error.WriteLine("usage: AspNetHost.exe --root <folder> [--address a] [--port p]");
                return 2;
            }

            Application app = (Application)ApplicationHost.CreateApplicationHost(typeof(Application), "/", root);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + ":" + port + "/");
            listener.Start();
            Console.WriteLine("Serving {0} on http://{1}:{2}/", root, address, port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(app, context); });
            }
        }

        static void Serve(Application app, HttpListenerContext context)
        {
            try
            {
                int status;
                string contentType;
                string page = context.Request.Url.AbsolutePath.TrimStart('/');
                string body = app.Process(page, context.Request.Url.Query.TrimStart('?'), out status, out contentType);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    /// <summary>
    /// Lives in the application's domain; runs one request there.
    /// </summary>
    public class Application : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string Process(string page, string query, out int status, out string contentType)
        {
            StringWriter output = new StringWriter();
            Request request = new Request(page, query, output);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne(60000);
            status = request.Status;
            contentType = request.ContentType;
            return output.ToString();
        }
    }

    class Request : SimpleWorkerRequest
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public int Status = 200;
        public string ContentType = "text/html";

        public Request(string page, string query, TextWriter output) : base(page, query, output)
        {
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Status = statusCode;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderContentType)
                ContentType = value;
        }

        public override void EndOfRequest()
        {
            Done.Set();
        }
    }
}
