using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace Backend.Tests.RoleProvider
{
    /// <summary>
    /// The role provider's web application running in ASP.NET (scripts/start-rolemanager-web.sh) on
    /// a folder of its own, port ROLEWEB_PORT (25410 here); stopped when the tests are done.
    /// </summary>
    public sealed class RoleHost : IDisposable
    {
        readonly Process m_process;
        public readonly string BaseUrl;

        public RoleHost()
        {
            string port = Environment.GetEnvironmentVariable("ROLEWEB_PORT");
            BaseUrl = "http://127.0.0.1:" + (string.IsNullOrEmpty(port) ? "25410" : port) + "/";
            // Each host gets a run folder of its own, and NO_DB=1 is passed to the script.
            ProcessStartInfo psi = new ProcessStartInfo("bash", "\"" + Path.Combine(TestDb.RepoRoot, "scripts", "start-rolemanager-web.sh") + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["NO_DB"] = "1";
            // The port comes from BaseUrl, so the script and the calls always use the same one.
            psi.EnvironmentVariables["ROLEWEB_PORT"] = new Uri(BaseUrl).Port.ToString();
            psi.EnvironmentVariables["ROLEWEB_RUN"] = Path.Combine(Path.GetTempPath(), "roleweb-" + Guid.NewGuid().ToString("N"));
            m_process = Process.Start(psi);
            // Output and error are read and thrown away, so the child never blocks on a full pipe.
            m_process.OutputDataReceived += delegate { };
            m_process.ErrorDataReceived += delegate { };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
            // 120 tries 500 ms apart is about 60 s. Any WebException, including an error status,
            // counts as not ready yet.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    Call("RoleExists", "", "");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(500);
                }
            }
            throw new InvalidOperationException("The role provider's web application did not answer at " + BaseUrl);
        }

        /// <summary>One call of ASP.NET's Roles API through Roles.ashx; its answer.</summary>
        public string Call(string op, string user, string role)
        {
            using (WebClient client = new WebClient())
            {
                // Only user and role are escaped, so op must be a plain method name.
                return client.DownloadString(BaseUrl + "Roles.ashx?op=" + op + "&user=" + Uri.EscapeDataString(user) + "&role=" + Uri.EscapeDataString(role));
            }
        }

        public void Dispose()
        {
            if (!m_process.HasExited)
            {
                m_process.Kill();
                // Waits up to 10 s so the port is released before the next host starts.
                m_process.WaitForExit(10000);
            }
        }
    }
}
