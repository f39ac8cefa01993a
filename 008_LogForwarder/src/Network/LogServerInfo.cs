/*
 * Plain holder for a log server's host, bind IP, destination IP and port. Its setters store values
 * without checks, so empty or invalid entries pass through unchanged.
 */
namespace LogForwarder.Network
{
    public class LogServerInfo
    {
        private string _host;
        private string _strBindIp;
        private string _strDestIp;
        private int _port;

        public string Host
        {
            get { return _host; }
            set { _host = value; }
        }
        public string StrBindIp
        {
            get { return _strBindIp; }
            set { _strBindIp = value; }
        }

        public string StrDestIp
        {
            get { return _strDestIp; }
            set { _strDestIp = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
