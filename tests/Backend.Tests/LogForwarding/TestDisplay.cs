using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Backend.Tests.LogForwarding
{
    /// <summary>
    /// An X display for the tests that build LogForwarder's window: DISPLAY when an X server answers
    /// there, else an Xvfb on a display it finds free, ended with this test run.
    /// </summary>
    public static class TestDisplay
    {
        private static readonly object s_lock = new object();

        public static void Ensure()
        {
            lock (s_lock)
            {
                if (Opens())
                    return;
                // Xvfb prints its display number once ready; a watcher shell ends it with this process.
                string log = Path.Combine(Path.GetTempPath(), "backend-tests-xvfb-" + Process.GetCurrentProcess().Id + ".log");
                ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", string.Format(
                    "-c \"Xvfb -displayfd 1 -noreset -screen 0 1024x768x24 -nolisten tcp </dev/null 2>'{0}' & x=$!; exec >/dev/null 2>&1 </dev/null; while kill -0 {1} && kill -0 $x; do sleep 1; done; kill $x\"",
                    log, Process.GetCurrentProcess().Id));
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                string number = Process.Start(psi).StandardOutput.ReadLine();
                Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
                if (number == null || !Opens())
                    throw new InvalidOperationException("Xvfb gave no display: " + File.ReadAllText(log));
                File.Delete(log);
            }
        }

        private static bool Opens()
        {
            IntPtr display = XOpenDisplay(null);
            if (display == IntPtr.Zero)
                return false;
            XCloseDisplay(display);
            return true;
        }

        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11")]
        private static extern int XCloseDisplay(IntPtr display);
    }
}
