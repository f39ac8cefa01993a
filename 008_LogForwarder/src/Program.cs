/*
 * Entry point that opens the main form only after three checks pass in order. The machine must be
 * a CM server, the program must run from the CM home folder, and the service named by
 * LocalStringTable.LOGFORWARDER_CMService must be running. Each failed check shows a warning and
 * ends the process.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using LogForwarder.Config;

namespace LogForwarder
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string message;
            if (!CMConfiguration.IsCMServer())
            {
                message = Properties.Resources.LOGFORWARDER_RunningLimitted;
                MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Environment.Exit(0);
            }

            // The comparison ignores case, so "C:\CM" and "c:\cm" match, but a trailing backslash
            // on only one side does not.
            if (string.Compare(CMConfiguration.GetCMHomePath(), Application.StartupPath, true) != 0)
            {
                message = Properties.Resources.LOGFORWARDER_RunningPath;
                MessageBox.Show(string.Format(message, CMConfiguration.GetCMHomePath()), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Environment.Exit(0);
            }

            ServiceController service = new ServiceController(LocalStringTable.LOGFORWARDER_CMService);
            if (!(service.Status == ServiceControllerStatus.Running))
            {
                message = Properties.Resources.LOGFORWARDER_RunningStatus;
                MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Environment.Exit(0);
            }

            // Visual styles must be enabled before any form is created, which means before Form1
            // is constructed.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
