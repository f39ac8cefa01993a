using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using log4net;

using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.SuspiciousObjectsModule
{
    /// <summary>
    /// Turns one page of the hub's blacklist XML (Return/MoreReport, Return/REPORTS/REPORT) into MCP
    /// messages, one per report, and sends them as one blob to the console's CGI delegate, which
    /// stores them as suspicious objects.
    /// </summary>
    public class McpBlackListUtility
    {
        /// <summary>Path of the CGI delegate on the console's web server.</summary>
        public const string CgiDelegatePath = "/WebApp/cgi/cgiDelegate";

        /// <summary>First bytes of a blob: "MCP" and the blob version.</summary>
        private static readonly byte[] BlobMagic = { (byte)'M', (byte)'C', (byte)'P', 1 };

        private static readonly ILog m_log = LogManager.GetLogger(typeof(McpBlackListUtility));

        private readonly Dictionary<string, McpKeyTypeInfo> m_mapping = new Dictionary<string, McpKeyTypeInfo>();
        private readonly List<string> m_skipKeys = new List<string>();
        private List<Message> m_reports = new List<Message>();

        public string LatestQueryId { get; set; }

        public bool HasMoreReport { get; private set; }

        public McpBlackListUtility()
        {
            LatestQueryId = string.Empty;
        }

        /// <summary>
        /// Maps the report elements to MCP keys and value types.
        /// </summary>
        public void InitialMappingTable()
        {
            m_mapping.Clear();
            m_mapping["Type"] = new McpKeyTypeInfo(McpKeySet.SO_TYPE, DataType.TYPE_UINT16);
            m_mapping["Data"] = new McpKeyTypeInfo(McpKeySet.SO_DATA, DataType.TYPE_STRING);
            m_mapping["SLF_Key"] = new McpKeyTypeInfo(McpKeySet.SO_KEY, DataType.TYPE_STRING);
            m_mapping["SLF_Risklevel"] = new McpKeyTypeInfo(McpKeySet.SO_RISK_LEVEL, DataType.TYPE_UINT16);
            m_mapping["ScanAction"] = new McpKeyTypeInfo(McpKeySet.SO_SCAN_ACTION, DataType.TYPE_UINT16);
            m_mapping["Note"] = new McpKeyTypeInfo(McpKeySet.SO_NOTES, DataType.TYPE_STRING);
            m_mapping["SLF_URLCorrelationKey"] = new McpKeyTypeInfo(McpKeySet.SO_URL_CORRELATION_KEY, DataType.TYPE_STRING);
            m_mapping["ExpiredDate"] = new McpKeyTypeInfo(McpKeySet.SO_EXPIRED_DATE, DataType.TYPE_UINT32);
        }

        /// <summary>
        /// Report elements with this name are left out of the blob.
        /// </summary>
        public void AddSkipKey(string key)
        {
            if (!m_skipKeys.Contains(key))
                m_skipKeys.Add(key);
        }

        /// <summary>
        /// Parses one page. Sets HasMoreReport from Return/MoreReport ("1" means more) and
        /// LatestQueryId from the ID of the last report, and returns the number of reports that
        /// became messages. Malformed XML throws.
        /// </summary>
        public int ParseXmlToBlob(string strXml)
        {
            HasMoreReport = false;
            m_reports = new List<Message>();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strXml);

            XmlNode more = doc.SelectSingleNode("Return/MoreReport");
            HasMoreReport = more != null && more.InnerText.Trim() == "1";

            foreach (XmlNode report in doc.SelectNodes("Return/REPORTS/REPORT"))
            {
                Message msg = new Message();
                foreach (XmlNode field in report.ChildNodes)
                {
                    if (field.NodeType != XmlNodeType.Element)
                        continue;
                    if (field.Name == "ID")
                        LatestQueryId = field.InnerText.Trim();
                    if (m_skipKeys.Contains(field.Name))
                        continue;

                    McpKeyTypeInfo info;
                    if (!m_mapping.TryGetValue(field.Name, out info))
                    {
                        m_log.WarnFormat("[McpBlackListUtility]: An unknown key: [{0}], its value: [{1}]", field.Name, field.InnerText);
                        continue;
                    }
                    AddValue(msg, info, field.InnerText.Trim());
                }
                if (msg.Count > 0)
                    m_reports.Add(msg);
            }

            m_log.DebugFormat("[McpBlackListUtility]: {0} reports parsed, more reports: {1}", m_reports.Count, HasMoreReport);
            return m_reports.Count;
        }

        private static void AddValue(Message msg, McpKeyTypeInfo info, string value)
        {
            switch (info.McpDataType)
            {
                case DataType.TYPE_STRING:
                    if (value.Length > 0)
                        msg.Add((int)info.McpKey, value);
                    break;
                case DataType.TYPE_UINT32:
                    uint uintVal;
                    DateTime date;
                    if (uint.TryParse(value, out uintVal))
                        msg.Add((int)info.McpKey, uintVal);
                    else if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                        msg.Add((int)info.McpKey, (uint)(date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
                    break;
                case DataType.TYPE_UINT16:
                    ushort ushortVal;
                    if (ushort.TryParse(value, out ushortVal))
                        msg.Add((int)info.McpKey, ushortVal);
                    break;
            }
        }

        /// <summary>
        /// The blob: magic, UInt32 length and UTF-8 bytes of the sender GUID, UInt32 message count,
        /// then the messages.
        /// </summary>
        private byte[] ComposeBlob(string strSenderGuid)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                byte[] guid = Encoding.UTF8.GetBytes(strSenderGuid ?? string.Empty);
                writer.Write(BlobMagic);
                writer.Write((uint)guid.Length);
                writer.Write(guid);
                writer.Write((uint)m_reports.Count);
                foreach (Message msg in m_reports)
                    msg.WriteTo(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Posts the parsed reports to the CGI delegate and returns its return code (the response
        /// body, 0 on success), or -1 when the request fails.
        /// </summary>
        public int SendToCgiDelegate(string strSenderGuid, string strIP, int iPort, string strProtocol, int iTimeoutSecs)
        {
            string url = string.Format("{0}://{1}:{2}{3}", strProtocol, strIP, iPort, CgiDelegatePath);
            byte[] blob = ComposeBlob(strSenderGuid);
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/octet-stream";
                req.Timeout = iTimeoutSecs * 1000;
                req.ReadWriteTimeout = iTimeoutSecs * 1000;
                req.ContentLength = blob.Length;
                using (Stream reqStream = req.GetRequestStream())
                    reqStream.Write(blob, 0, blob.Length);

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    int code;
                    string body = reader.ReadToEnd().Trim();
                    if (int.TryParse(body, out code))
                        return code;
                    m_log.ErrorFormat("[McpBlackListUtility]: Unexpected reply from {0}: {1}", url, body);
                    return -1;
                }
            }
            catch (WebException e)
            {
                m_log.ErrorFormat("[McpBlackListUtility]: Failed to send to {0}: {1}", url, e.Message);
                return -1;
            }
        }
    }
}
