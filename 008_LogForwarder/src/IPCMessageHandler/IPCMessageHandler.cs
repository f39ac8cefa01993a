using System;
using System.IO;

using log4net;
using log4net.Config;

using AlmeZo.CALLEDOR.Utilities.IPC;

namespace LogForwarder.IPCMessageHandler
{
    /// <summary>
    /// Hosts the IPC server that answers process-ID requests and shutdown commands. Shutdown is
    /// signalled only through the exit event handed to the constructor.
    /// </summary>
    public class IPCMessageHandler
    {
        const string LOG_FORWARDER_PORT_FILE = "LogForwarderPort.txt";
        public const string PROCESS_LOGFORWARDER = "ID_LOG_FORWARDER";

        static ILog _log;

        private IPCServer m_ipcServer;

        private System.Threading.ManualResetEvent m_exitEvent;

        void createLog() {
            XmlConfigurator.Configure();
            _log = LogManager.GetLogger(typeof(IPCMessageHandler));
        }

        /// <summary>
        /// Starting port passed to CreatebyFindingValidPort. The port written to
        /// LogForwarderPort.txt is the one read back from GetListenPort, which need not equal this
        /// value.
        /// </summary>
        int nport = 21101;

        public IPCMessageHandler(System.Threading.ManualResetEvent exitEvent) 			
        {
            createLog();
            _log.Debug("Enter IPCMessageHandler() >>>");

			try
			{
				int port = 0;
				
				// save off the exit event
				m_exitEvent = exitEvent;
				
				// get the port number on which our IPC server listens upon (#21101)
				if(GetListenPort(out port))
				{
					// Reached only when a port was found. Otherwise no server exists and the exit
					// event keeps whatever state the caller gave it.
					m_ipcServer = new AlmeZo.CALLEDOR.Utilities.IPC.IPCServer(port);
					m_ipcServer.IPCResponseHandler +=new IPCResponseHandler(OnIPCMessage); // read the request in byte array

					// reset the exit event, so that the process remains running
					exitEvent.Reset();
                    _log.Debug("exitEvent.Reset();");
				}


			}
			catch (Exception e)
			{
                _log.Error(e.Message);
                // The failure is rethrown after logging, so the caller gets no handler at all.
                throw (e);
			}
            _log.Debug("Leave IPCMessageHandler() <<<");
        }

        protected void OnIPCMessage( IPCBufferReader request, ref StreamBuffer response)
		{
            _log.Debug("OnIPCMessage() >>>");

			// The first Int16 of the request is the message type. Casting an unknown value to the
			// enum does not throw; it matches no case and the response is left empty.
			SystemInternalMessage msg = (SystemInternalMessage)request.PopInt16();

            _log.Debug(string.Format("msg = {0}", msg.ToString()));

			switch(msg)
			{
				case SystemInternalMessage.CMD_SHUTDOWN:
					// if somebody else signals the event, then trigger it (and subsequently end the process)
					m_exitEvent.Set();

					// append result code
					response.AddInt16((short)SystemInternalMessage.RESPONSE_SHUTDOWN);

					break;

				case SystemInternalMessage.CMD_PID:
                    {
					/* IPC message format of the response messge: (msg, pid, usesharedmem)
					* -----  -----  -----   -----  -----  -----
					* | 2-bytes  |   4-bytes  |    4-bytes      |
					* | msg type | process ID | use shared mem  |
					* -----  -----  -----   -----  -----  -----
					*/
						// with CALLEDOR2 the parameter - SHARED MEMORY LOG DATA - is no longed used.
						// so always put 0, which means do not use shared memory for real-time logs
						uint sharedMem = 0;
						uint processID = 0;

						processID = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

						// append result code
						response.AddUInt16((UInt16)SystemInternalMessage.RESPONSE_PID);
						
						// append the process Id
						response.AddUInt32(processID);

						// append the shared memory buffer usage flag
						response.AddUInt32(sharedMem);
					}
					break;
			}
            _log.Debug("OnIPCMessage() <<<");
        }

        private bool GetListenPort(out int port)
        {
            _log.Debug("GetListenPort() >>>");

            bool ret = false;
            bool bSupportSharedMemory = false;

            port = 0;


            IPCProcessInfo ipcprocessinfo;

            try
            {
                ipcprocessinfo = new IPCProcessInfo();
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Error GetListenPort() E.Message={0}", ex.Message);
                _log.ErrorFormat("Error GetListenPort() E.StackTrace={0}", ex.StackTrace);

                throw ex;
            }

            
            // Both calls must succeed before the port file is written, so a failed lookup leaves
            // any earlier port file untouched.
            if (ipcprocessinfo.CreatebyFindingValidPort(PROCESS_LOGFORWARDER, nport) && ipcprocessinfo.GetListenPort(ref port))
            {
                savePortToFile(port);
                ret = true;
            }

            _log.Debug("GetListenPort() <<<");

            return ret;
        }

        void savePortToFile(int port) {
            _log.Debug("savePortToFile() >>>");

            // Relative name, so the file lands in the current directory. Passing false overwrites
            // any earlier content instead of appending.
            TextWriter tw = new StreamWriter(LOG_FORWARDER_PORT_FILE, false);
            tw.WriteLine(port);
            tw.Close();

            _log.Debug("savePortToFile() <<<");
        }
    }
}
