/*
 * Starts an IPC server on a port obtained from IPCProcessInfo, writes that port to a text file,
 * and answers two kinds of request. A stop notice sets the shared exit event and replies with a
 * completion code. An info request replies with the process ID and two version fields. The
 * constructor resets the event only when a port was obtained; otherwise no server is created and
 * the event is left as it was.
 */
using System;
using System.Threading;

using AlmeZo.CALLEDOR.Utilities.IPC;
using System.Diagnostics;
using System.IO;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    public class IPCMessageHandler
    {
        const string SCLOUD_PROCESSOR_PORT_FILE = "sCloudProcessorPort.txt";

        private IPCServer m_ipcServer = null;
        ManualResetEvent m_exitEvent = null;

        public IPCMessageHandler(ManualResetEvent exitEvent)
        {
            int port = 0;
            m_exitEvent = exitEvent;
            
            if (GetListenPort(out port))
            {
                m_ipcServer = new IPCServer(port);
                m_ipcServer.IPCResponseHandler += new IPCResponseHandler(OnIPCMessage);
                exitEvent.Reset();
            }
        }        

        protected void OnIPCMessage(IPCBufferReader request, ref StreamBuffer response)
        {
            // The first 16-bit value selects the request; any type other than the two handled here
            // leaves the response empty.
            IPCSvrInfoMessage reqType = (IPCSvrInfoMessage)request.PopInt16();

            switch (reqType)
            {
                case IPCSvrInfoMessage.SVR_STOP_NOTIFY:
                    this.m_exitEvent.Set();
                    response.AddInt16((Int16)IPCSvrInfoMessage.SVR_STOP_COMPLETE);
                    break;
                case IPCSvrInfoMessage.SVR_GET_REQUEST:
                    UInt32 majorVersion = 0;
                    UInt32 minorVersion = 0;
                    uint pid = 0;
                    pid = (uint)Process.GetCurrentProcess().Id;
                    // Reply layout: a 16-bit response code, then the process ID, major version and
                    // minor version as 32-bit values, with both versions sent as 0.
                    response.AddUInt16((UInt16)IPCSvrInfoMessage.SVR_GET_RESPONSE);
                    response.AddUInt32(pid);
                    response.AddUInt32(majorVersion);
                    response.AddUInt32(minorVersion);
                    break;
            }
        }

        private bool GetListenPort(out int port)
        {
            bool ret = false;
            bool portGet = false;
            port = 0;

            IPCProcessInfo process = new IPCProcessInfo();
            portGet = process.CreatebyFindingValidPort("ID_SCLOUD_PROCESSOR_NET", 21002);
            if (portGet == true && process.GetListenPort(ref port))
            {
                savePortToFile(port);
                ret = true;
            }

            return ret;
        }

        private void savePortToFile(int port)
        {
            // The path is relative, so the file is written in the process's current directory;
            // passing false overwrites any earlier port.
            TextWriter tw = new StreamWriter(SCLOUD_PROCESSOR_PORT_FILE,false);
            tw.WriteLine(port);
            tw.Close();
        }               
    }
}
