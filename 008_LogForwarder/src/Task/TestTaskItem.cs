/*
 * Test task that replays a script file as syslog traffic. Each line of Script_file becomes one
 * Message with the task's Facility and Severity, sent to the destination address and port in
 * LogServInfo. Each send is followed by a 30 ms pause and a stop check. The status becomes Stopped
 * only when stopFunc asks to stop; when the file simply runs out, it stays Running.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using LogForwarder.Network;
using LogForwarder.Config;
using LogForwarder.DataProvider;

namespace LogForwarder.Task
{
    class TestTaskItem : TaskItem
    {
        public override void Do(WorkerFunc stopFunc)
        {
            Status = TaskStatus.Running;
            int messageCount = 0;
            StreamReader streamForScript = new StreamReader(Script_file);
            string messageLine;

            while ((messageLine = streamForScript.ReadLine()) != null)
            {
                Debug.WriteLine("sending log from [" + LogServInfo.StrBindIp + "] to [" + LogServInfo.StrDestIp + "], port = " + LogServInfo.Port + ", severity = " + Severity + ", facility = " + Facility);
                // This parse sits outside the try, so a malformed bind address ends Do with an
                // exception instead of being logged.
                IPAddress ipAddress = IPAddress.Parse(LogServInfo.StrBindIp);
                Client clientForSendObj = new Client();
                clientForSendObj.SysLogServerIp = LogServInfo.StrDestIp;
                clientForSendObj.Port = LogServInfo.Port;
                // Send failures are only written to the debug output, and the loop moves on to the
                // next line.
                try
                {
                    clientForSendObj.Send(new Message(Facility, Severity, messageLine), 1);
                }
                catch (Exception e)
                {
                    Debug.WriteLine("[ERR]: " + e.ToString());
                }

                Thread.Sleep(30);

                messageCount++;
                // The stop check runs after each send, so at least one line is sent before a stop
                // request is seen.
                if (stopFunc != null)
                {
                    if (stopFunc())
                    {
                        Debug.WriteLine("   Job Stopping");
                        Status = TaskStatus.Stopped;
                        break;
                    }
                }
            }
            streamForScript.Close();
        }
        public TestTaskItem(EventInfoItem info, EventSettingItem setting) : base(info, setting) { }
    }
}
