using System.Net.NetworkInformation;

namespace LogForwarder.Network
{
    class Network
    {

        /// <summary>
        /// check network connection to <c>ip</c> by pinging it 
        /// </summary>
        /// <param name="ip">check IP or Domain - no port number - no "http://www." or "https://www.</param>
        /// <returns></returns>
        public static bool IsConnectedToInternet(string ip)
        {
            // Returns true only for a Success reply with the default timeout. Any exception, such
            // as a null or unresolvable host, is swallowed and yields false. ICMP reachability
            // says nothing about the syslog UDP port.
            bool connectStatus = false;
            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();     //创建 Ping 对象
            try
            {
                PingReply reply = pingSender.Send(ip);     //向指定IP发送 Ping包，并返回设备的响应。 
                if (reply.Status == IPStatus.Success) return true;
            }
            catch
            {
            }

            return connectStatus;
        }
    }
}
