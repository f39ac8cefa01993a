using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DnDns.Enums;
using DnDns.Query;
using DnDns.Records;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    /// <summary>
    /// Host lookups for the ERS service. With a name server set in ./dnsServer.txt (the setting
    /// the rDNS lookups read) the A query goes to that server; without it the system resolver
    /// answers, through System.Net.Dns.
    /// </summary>
    internal static class ERSDns
    {
        private const string SettingFile = "./dnsServer.txt";

        public static IAsyncResult BeginGetHostEntry(string hostName, AsyncCallback requestCallback, object stateObject)
        {
            if (!File.Exists(SettingFile))
                return Dns.BeginGetHostEntry(hostName, requestCallback, stateObject);
            Task<IPHostEntry> task = new Task<IPHostEntry>(delegate (object state) { return Resolve(hostName); }, stateObject);
            if (requestCallback != null)
                task.ContinueWith(delegate (Task<IPHostEntry> t) { requestCallback(t); });
            task.Start();
            return task;
        }

        public static IPHostEntry EndGetHostEntry(IAsyncResult asyncResult)
        {
            Task<IPHostEntry> task = asyncResult as Task<IPHostEntry>;
            if (task == null)
                return Dns.EndGetHostEntry(asyncResult);
            return task.GetAwaiter().GetResult();
        }

        private static IPHostEntry Resolve(string hostName)
        {
            DnsQueryResponse response = new DnsQueryRequest().Resolve(hostName, NsType.A, NsClass.INET, ProtocolType.Udp);
            List<IPAddress> addresses = new List<IPAddress>();
            foreach (IDnsRecord record in response.Answers)
            {
                IPAddress address;
                if (IPAddress.TryParse(record.Answer, out address))
                    addresses.Add(address);
            }
            // Like System.Net.Dns, a name without addresses is an error.
            if (addresses.Count == 0)
                throw new SocketException((int)SocketError.HostNotFound);
            IPHostEntry entry = new IPHostEntry();
            entry.HostName = hostName;
            entry.AddressList = addresses.ToArray();
            entry.Aliases = new string[0];
            return entry;
        }
    }
}
