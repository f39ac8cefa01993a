using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Mono.Unix;

namespace Backend.Tests.Part008
{
    /// <summary>
    /// An X display for the tests that build LogForwarder's window: DISPLAY when it is set and up,
    /// else an Xvfb (package xvfb) on the first free display from :95, ended with this test run.
    /// </summary>
    public static class TestDisplay
    {
        private static readonly object s_lock = new object();

        public static void Ensure()
        {
            lock (s_lock)
            {
                string display = Environment.GetEnvironmentVariable("DISPLAY");
                if (!string.IsNullOrEmpty(display) && File.Exists("/tmp/.X11-unix/X" + display.TrimStart(':').Split('.')[0]))
                    return;
                int n = 95;
                while (File.Exists("/tmp/.X11-unix/X" + n) || File.Exists("/tmp/.X" + n + "-lock"))
                    n++;
                // A watcher shell ends the Xvfb when this process has ended.
                ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", string.Format(
                    "-c \"exec >/dev/null 2>&1 </dev/null; Xvfb :{0} -screen 0 1024x768x24 -nolisten tcp & x=$!; while kill -0 {1} && kill -0 $x; do sleep 1; done; kill $x\"",
                    n, Process.GetCurrentProcess().Id));
                psi.UseShellExecute = false;
                Process.Start(psi);
                for (int i = 0; i < 100 && !Accepts("/tmp/.X11-unix/X" + n); i++)
                    Thread.Sleep(100);
                Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
            }
        }

        private static bool Accepts(string socketPath)
        {
            using (Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                try
                {
                    socket.Connect(new UnixEndPoint(socketPath));
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
    }
}
