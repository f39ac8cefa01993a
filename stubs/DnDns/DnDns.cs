// Stands in for the DnDns library (not served as a package): only the members the 006 tagging
// services call (DnsQueryRequest.Resolve, DnsQueryResponse.Answers, IDnsRecord.Answer, NsType,
// NsClass). The query itself is handed on to the DnsClient package. The name server is read from
// ./dnsServer.txt ("host" or "host:port", port 53 by default); without that file the system's
// name servers are used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DnsClient;
using DnsClient.Protocol;
using DnDns.Enums;
using DnDns.Records;

namespace DnDns.Enums
{
    public enum NsType
    {
        A = 1,
        PTR = 12
    }

    public enum NsClass
    {
        INET = 1
    }
}

namespace DnDns.Records
{
    public interface IDnsRecord
    {
        string Answer { get; }
    }

    public class DnsRecord : IDnsRecord
    {
        public DnsRecord(string answer)
        {
            Answer = answer;
        }

        public string Answer { get; private set; }
    }
}

namespace DnDns.Query
{
    public class DnsQueryResponse
    {
        public IDnsRecord[] Answers { get; internal set; }
    }

    public class DnsQueryRequest
    {
        private const string SettingFile = "./dnsServer.txt";

        public DnsQueryResponse Resolve(string host, NsType queryType, NsClass queryClass, ProtocolType protocol)
        {
            LookupClientOptions options = NameServer() == null ? new LookupClientOptions() : new LookupClientOptions(NameServer());
            options.UseTcpOnly = protocol == ProtocolType.Tcp;
            options.UseCache = false;
            options.Timeout = TimeSpan.FromSeconds(5);
            options.Retries = 1;
            LookupClient client = new LookupClient(options);
            IDnsQueryResponse response = client.Query(host, (QueryType)(int)queryType, (QueryClass)(int)queryClass);
            List<IDnsRecord> answers = new List<IDnsRecord>();
            foreach (DnsResourceRecord record in response.Answers)
            {
                answers.Add(new DnsRecord(AnswerText(record)));
            }
            return new DnsQueryResponse { Answers = answers.ToArray() };
        }

        private static string AnswerText(DnsResourceRecord record)
        {
            if (record is PtrRecord) return ((PtrRecord)record).PtrDomainName.Value;
            if (record is ARecord) return ((ARecord)record).Address.ToString();
            return record.ToString();
        }

        /// <summary>
        /// The name server from ./dnsServer.txt, or null for the system's.
        /// </summary>
        internal static IPEndPoint NameServer()
        {
            if (!File.Exists(SettingFile))
                return null;
            string text = File.ReadAllText(SettingFile).Trim();
            if (text == string.Empty)
                return null;
            int port = 53;
            int colon = text.LastIndexOf(':');
            if (colon > 0 && text.IndexOf(':') == colon)
            {
                port = int.Parse(text.Substring(colon + 1));
                text = text.Substring(0, colon);
            }
            return new IPEndPoint(IPAddress.Parse(text), port);
        }
    }
}
