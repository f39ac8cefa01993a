/*
 * Builds syslog datagrams and sends them over UDP. A Message combines facility and level into a
 * priority prefix. Client encodes the prefixed text in one of several character sets and sends it
 * through a UdpClientEx. Each send returns a syslogResultMsg holding the bytes sent and the text
 * before encoding. Client connects lazily on the first Send, so the server IP and port must be set
 * before then; once connected, later Port changes do not affect the open socket.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace LogForwarder.Network {
    /// <summary>
    /// Syslog message.
    /// </summary>
    public class syslogResultMsg
    {
        /// <summary>
        /// Byte count returned by the UDP send; it stays 0 when nothing was sent.
        /// </summary>
        int _sentByte;
        string _msg;

        public int SentByte {
            get { return _sentByte; }
            set { _sentByte = value; }
        }

        public string Msg
        {
            get { return _msg; }
            set { _msg = value; }
        }
        public syslogResultMsg()
        {

        }
        public syslogResultMsg(int sentByte, string msg) {
            _msg = msg;
            _sentByte = sentByte;
        }
      
    }

    public class Message {
        
        int _facility;
        int _level;
        string _text;

        /// <summary>
        /// Facility
        /// </summary>
        public int Facility
        {
            get { return _facility; }
            set { _facility = value; }
        }
        /// <summary>
        /// Level
        /// </summary>
        public int Level
        {
            get { return _level; }
            set { _level = value; }
        }
        /// <summary>
        /// Text
        /// </summary>
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        /// <summary>
        /// Get Priority value of the message.
        /// </summary>
        /// <returns>Priority value</returns>
        public int GetPRI()
        {
            // Facility sits above the three level bits: facility 4 and level 6 give 4 * 8 + 6 =
            // 38, sent as "<38>". Neither value is range-checked, so a level of 8 or more spills
            // into the next facility's range.
            return Facility * 8 + Level;
        }

        public Message()
        {

        }

        public Message(int facility, int level, string text)
        {
            _facility = facility;
            _level = level;
            _text = text;
        }
    }

    /// <summary>
    /// UdpClient subclass that exposes the protected Active flag, which becomes true once Connect
    /// has set a default remote host.
    /// </summary>
    public class UdpClientEx:UdpClient
    {
        public UdpClientEx(): base(){

        }
        public UdpClientEx(IPEndPoint ipe): base(ipe){
        
        }
        ~UdpClientEx()
        {
            // The finalizer closes the socket if it is still connected when the object is
            // collected.
            if (Active) Close();
        }

        public bool IsActive
        {
            get { return Active; }
        }
    }

    /// <summary>
    /// Syslog transport using UDP protocol.
    /// </summary>
    public class Client
    {
        private IPEndPoint ipLocalEndPoint;
        private UdpClientEx udpClient;
        private string _sysLogServerIp = null;
        /// <summary>
        /// Standard syslog UDP port, used unless Port is changed before the first Send.
        /// </summary>
        private int _port = 514;

        public Client()
        {
            
            udpClient = new UdpClientEx();
        }

        /// <summary>
        /// Create with IPAddress.
        /// </summary>
        /// <param name="ipAddress">IP V4 Address</param>
        public Client(IPAddress ipAddress)
        {
            // Port 0 lets the OS choose an ephemeral local port while the outgoing interface
            // address is fixed.
            ipLocalEndPoint = new IPEndPoint(ipAddress, 0);
            udpClient = new UdpClientEx(ipLocalEndPoint);
        }

        public bool IsActive
        {
            get { return udpClient.IsActive; }
        }
        /// <summary>
        /// Close connection.
        /// </summary>
        public void Close()
        {
            if (udpClient.IsActive) udpClient.Close();
        }

        public int Port {
            get { return _port; }
            set { _port = value; }
        }
        public string SysLogServerIp
        {
            get { return _sysLogServerIp; }
            set {
                // Accepts only the first non-null assignment made while unconnected; later sets
                // are silently ignored, so the destination cannot be changed once set.
                if (_sysLogServerIp == null && !IsActive) {
                    _sysLogServerIp = value;
                }
            }
        }
        /// <summary>
        /// Send a syslog message.
        /// </summary>
        /// <param name="message">A syslog message</param>
        public syslogResultMsg Send(Message message
            // 1 for GBK 2 for UTF8 to GB2312
            , int encodeMethod
            )
        {
            int sendlen = 0;
            Form1.DebugLog.DebugFormat("Syslog server connection status: {0} - encode : {1}", udpClient.IsActive.ToString(), encodeMethod);
            // The text gets only the priority prefix, e.g. "<38>disk full"; no syslog timestamp or
            // host header is added here.
            string msg = string.Format("<{0}>{1}", message.GetPRI(), message.Text);
            byte[] data;
            try
            {
                if (!udpClient.IsActive){
                    // The first Send connects the socket to its default remote; if no server IP
                    // was set, Connect throws, and the catch below logs and rethrows.
                    udpClient.Connect(_sysLogServerIp, _port);
                }
                Form1.DebugLog.DebugFormat("Syslog server connection status(again): {0}", udpClient.IsActive.ToString());
                // If the client is still not active, nothing is sent and the result reports 0
                // bytes.
                if (udpClient.IsActive) {
                    if (encodeMethod == 1)
                    {
                        data = System.Text.Encoding.GetEncoding("GBK").GetBytes(msg);
                        sendlen = udpClient.Send(data, data.Length);
                    }
                    else if (encodeMethod == 2)
                    {
                        System.Text.Encoding utf8 = System.Text.Encoding.UTF8;//默认源编码  
                        System.Text.Encoding big5 = System.Text.Encoding.GetEncoding("GB2312");//默认目标编码  
                        byte[] utf8Bytes = utf8.GetBytes(msg);
                        // The UTF-8 bytes are converted to GB2312, so the datagram carries GB2312
                        // bytes, not UTF-8.
                        data = System.Text.Encoding.Convert(utf8, big5, utf8Bytes);
                        sendlen = udpClient.Send(data, data.Length);
                    }
                    else if (encodeMethod == 3)
                    {
                        data = System.Text.Encoding.UTF8.GetBytes(msg);
                        Form1.DebugLog.DebugFormat("Sending Message Length : {0}", data.Length);
                        sendlen = udpClient.Send(data, data.Length);
                    }
                    else
                    {
                        // Any other method value falls back to ASCII, where non-ASCII characters
                        // are replaced with '?'.
                        data = System.Text.Encoding.ASCII.GetBytes(msg);
                        sendlen = udpClient.Send(data, data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Form1.DebugLog.DebugFormat("Syslog client Socket is not connected: {0}", ex.Message);
                throw ex;
            }
            Form1.DebugLog.DebugFormat("Return Sending Message Length : {0}", sendlen);

            // The result carries the unencoded text, so its length can differ from SentByte for
            // multibyte encodings.
            syslogResultMsg result = new syslogResultMsg(sendlen, msg);
            return result;
        }
    }
}
