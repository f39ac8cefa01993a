using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// Builds the reply to one request; the handler adds to response (left empty, the reply is an
    /// empty frame).
    /// </summary>
    public delegate void IPCResponseHandler(IPCBufferReader request, ref StreamBuffer response);

    /// <summary>
    /// The wire format of both ends: over TCP on 127.0.0.1 the client sends one frame (Int32
    /// little-endian body length, then the body) and the server answers with one frame, then the
    /// connection is closed.
    /// </summary>
    internal static class IPCFrame
    {
        public static void Write(Stream stream, byte[] body)
        {
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        public static byte[] Read(Stream stream)
        {
            int length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            return ReadExactly(stream, length);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException("IPC connection closed before the whole frame arrived.");
                }
                offset += read;
            }
            return buffer;
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1:port from construction on; each request is handed to the
    /// IPCResponseHandler event and what it adds to the response is sent back.
    /// </summary>
    public class IPCServer
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(IPCServer));

        private TcpListener m_listener;

        public event IPCResponseHandler IPCResponseHandler;

        public IPCServer(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();

            Thread thread = new Thread(AcceptLoop);
            thread.IsBackground = true;
            thread.Name = "IPCServer:" + port;
            thread.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception e)
                {
                    m_log.Error("IPC server stopped accepting", e);
                    return;
                }
                ThreadPool.QueueUserWorkItem(Serve, client);
            }
        }

        private void Serve(object state)
        {
            using (TcpClient client = (TcpClient)state)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    IPCBufferReader request = new IPCBufferReader(IPCFrame.Read(stream));
                    StreamBuffer response = new StreamBuffer();
                    IPCResponseHandler handler = IPCResponseHandler;
                    if (handler != null)
                    {
                        handler(request, ref response);
                    }
                    using (response)
                    {
                        IPCFrame.Write(stream, response.ToArray());
                    }
                }
                catch (Exception e)
                {
                    m_log.Error("IPC request failed", e);
                }
            }
        }
    }

    /// <summary>
    /// Sends one request to the IPC server of process id on host:port and returns its reply body.
    /// </summary>
    public class IPCClient
    {
        private string m_host;
        private string m_id;
        private int m_port;

        public IPCClient(string host, string id, int port)
        {
            m_host = host;
            m_id = id;
            m_port = port;
        }

        public byte[] Send(StreamBuffer buffer)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(m_host, m_port);
                NetworkStream stream = client.GetStream();
                IPCFrame.Write(stream, buffer.ToArray());
                return IPCFrame.Read(stream);
            }
        }
    }

    /// <summary>
    /// Picks the listen port of a process's IPC server: the first port from the given one upward
    /// that is free on 127.0.0.1.
    /// </summary>
    public class IPCProcessInfo
    {
        public const int PortSearchCount = 100;

        private string m_id;
        private int m_port;

        public bool CreatebyFindingValidPort(string id, int firstPort)
        {
            m_id = id;
            for (int port = firstPort; port < firstPort + PortSearchCount && port <= IPEndPoint.MaxPort; port++)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    probe.Start();
                    m_port = port;
                    return true;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    probe.Stop();
                }
            }
            return false;
        }

        public bool GetListenPort(ref int port)
        {
            if (m_port == 0)
            {
                return false;
            }
            port = m_port;
            return true;
        }
    }
}
