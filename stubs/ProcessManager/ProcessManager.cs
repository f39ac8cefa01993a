// Stands in for the product's process manager, which the CALLEDOR service runs. It starts each
// <Process Filename=…> of ProcessManager.xml (working folder: its own, the product home) under
// mono, in Order, waiting WaitingTime ms after each. On SIGTERM/SIGINT (the service stopping) it
// asks each one for its pid (CMD_PID) and to shut down (CMD_SHUTDOWN) over IPC on 127.0.0.1, at
// the port the process wrote to <name>Port.txt, and waits for it to end.
// "ProcessManager.exe send <pid|shutdown> <name>" sends one command and prints the reply.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.IPC;
using Mono.Unix;
using Mono.Unix.Native;

namespace ProcessManager
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "send")
            {
                Console.WriteLine(Send(args[2], args[1] == "shutdown" ? SystemInternalMessage.CMD_SHUTDOWN : SystemInternalMessage.CMD_PID));
                return 0;
            }

            List<KeyValuePair<string, Process>> started = new List<KeyValuePair<string, Process>>();
            XmlDocument doc = new XmlDocument();
            doc.Load("ProcessManager.xml");
            foreach (XmlElement e in doc.SelectNodes("/ProcessManager/Process").Cast<XmlElement>().OrderBy(x => int.Parse(x.GetAttribute("Order"))))
            {
                string file = e.GetAttribute("Filename");
                ProcessStartInfo psi = new ProcessStartInfo("mono", file);
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Environment.CurrentDirectory;
                Console.WriteLine("start {0} ({1})", file, e.GetAttribute("ID"));
                started.Add(new KeyValuePair<string, Process>(Path.GetFileNameWithoutExtension(file), Process.Start(psi)));
                int wait;
                if (int.TryParse(e.GetAttribute("WaitingTime"), out wait) && wait > 0)
                    Thread.Sleep(wait);
            }

            UnixSignal[] signals = { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
            UnixSignal.WaitAny(signals);

            foreach (KeyValuePair<string, Process> p in started)
            {
                if (p.Value.HasExited)
                    continue;
                try
                {
                    Console.WriteLine("{0}: {1}", p.Key, Send(p.Key, SystemInternalMessage.CMD_PID));
                    Console.WriteLine("{0}: {1}", p.Key, Send(p.Key, SystemInternalMessage.CMD_SHUTDOWN));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0}: {1}", p.Key, ex.Message);
                }
                if (!p.Value.WaitForExit(20000))
                    p.Value.Kill();
            }
            return 0;
        }

        static string Send(string name, SystemInternalMessage msg)
        {
            int port = int.Parse(File.ReadAllText(name + "Port.txt").Trim());
            IPCClient client = new IPCClient("127.0.0.1", name, port);
            using (StreamBuffer request = new StreamBuffer())
            {
                request.AddInt16((short)msg);
                IPCBufferReader reply = new IPCBufferReader(client.Send(request));
                SystemInternalMessage answer = (SystemInternalMessage)reply.PopInt16();
                return answer == SystemInternalMessage.RESPONSE_PID
                    ? string.Format("{0} pid={1} sharedmem={2}", answer, reply.PopUInt32(), reply.PopUInt32())
                    : answer.ToString();
            }
        }
    }
}
