// Stands in for System.ServiceProcess.ServiceController (the Windows service manager) with the
// members the programs call. Each service is kept in files under the state folder (environment
// SERVICE_STATE_DIR, else appSetting "ServiceStateDir", else "services" beside the program):
//   <name>.state  the service's status (Running, Stopped, ...); a service without it is not installed
//   <name>.start  optional command line (run by /bin/sh; end it with exec) that Start launches; its pid goes to <name>.pid
// Stop sends SIGTERM to the started process and waits for it to end.
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        string _name;

        public ServiceController(string name)
        {
            _name = name;
            MachineName = ".";
        }

        public string MachineName { get; set; }

        public static string StateDirectory
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("SERVICE_STATE_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = ConfigurationManager.AppSettings["ServiceStateDir"];
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services");
                return dir;
            }
        }

        string FilePath(string ext)
        {
            return Path.Combine(StateDirectory, _name.ToLowerInvariant() + ext);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                string state = FilePath(".state");
                if (!File.Exists(state))
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '{1}'.", _name, MachineName));
                ServiceControllerStatus status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(state).Trim(), true);
                // A started process that has ended leaves the service stopped.
                if (status == ServiceControllerStatus.Running && File.Exists(FilePath(".pid")) && !ProcessAlive(ReadPid()))
                {
                    File.Delete(FilePath(".pid"));
                    SetStatus(ServiceControllerStatus.Stopped);
                    status = ServiceControllerStatus.Stopped;
                }
                return status;
            }
        }

        /// <summary>
        /// Does nothing, unlike .NET's Refresh, which rereads a cached status; here Status reads
        /// the state file on every access, so there is nothing to reread.
        /// </summary>
        public void Refresh()
        {
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}'.", _name, MachineName));
            string cmd = FilePath(".start");
            if (File.Exists(cmd))
            {
                ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", "-c \"" + File.ReadAllText(cmd).Trim().Replace("\"", "\\\"") + "\"");
                psi.UseShellExecute = false;
                Process p = Process.Start(psi);
                File.WriteAllText(FilePath(".pid"), p.Id.ToString());
            }
            // The state goes straight to Running, whereas .NET's Start returns while the service
            // is usually still StartPending.
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException(string.Format("Cannot stop service {0} on computer '{1}'.", _name, MachineName));
            SetStatus(ServiceControllerStatus.StopPending);
            if (File.Exists(FilePath(".pid")))
            {
                int pid = ReadPid();
                if (ProcessAlive(pid))
                {
                    kill(pid, SIGTERM);
                    // Unlike .NET's Stop, which returns once the stop request is sent, this one
                    // waits up to 300 × 100 ms = 30 s for the process to end, and then marks the
                    // service Stopped whether or not it has ended.
                    for (int i = 0; i < 300 && ProcessAlive(pid); i++)
                        Thread.Sleep(100);
                }
                File.Delete(FilePath(".pid"));
            }
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        void SetStatus(ServiceControllerStatus status)
        {
            File.WriteAllText(FilePath(".state"), status.ToString());
        }

        int ReadPid()
        {
            int pid;
            int.TryParse(File.ReadAllText(FilePath(".pid")).Trim(), out pid);
            return pid;
        }

        const int SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int sig);

        static bool ProcessAlive(int pid)
        {
            // A process that has exited but not been reaped is a zombie: count it as ended.
            string stat = "/proc/" + pid + "/stat";
            if (pid <= 0 || !File.Exists(stat))
                return false;
            string text = File.ReadAllText(stat);
            int close = text.LastIndexOf(')');
            return close < 0 || close + 2 >= text.Length || text[close + 2] != 'Z';
        }
    }
}
