// Stands in for the console's command processor (ID_CMD_PROCESSOR) as far as the profile merge
// needs it: it registers its IPC port in tb_ProcessInfo and answers the AP_FILE_RECEIVED_NOTIFY
// request (351: salt, TempProfiles folder path, SC_MERGE_UPLOAD_FILE_PRODUCT_UI_REQUEST message):
// it merges the ID mapping and string tables of the product profiles filed under ProductClass into
// the console's IDMapping.xml and StringTable.xml in its working directory, and replies Int32 0, or
// 1 when the salt does not match the IPCSecret, the request is another one or the merge fails.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.IPC;
using Microsoft.Win32;

namespace CmStandIns
{
    internal class CmdProcessor
    {
        private const uint ApFileReceivedNotify = 351;

        private readonly int m_port;
        private readonly string m_connStr;

        public CmdProcessor(int port, string connStr)
        {
            m_port = port;
            m_connStr = connStr;
        }

        public void Run()
        {
            IPCServer server = new IPCServer(m_port);
            server.IPCResponseHandler += OnRequest;
            Register();
            Console.WriteLine("cmdprocessor listening on {0}", m_port);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Register()
        {
            using (SqlConnection conn = new SqlConnection(m_connStr))
            {
                conn.Open();
                SqlCommand del = new SqlCommand("DELETE FROM tb_ProcessInfo WHERE PI_Name = @name", conn);
                del.Parameters.AddWithValue("@name", "ID_CMD_PROCESSOR");
                del.ExecuteNonQuery();
                SqlCommand ins = new SqlCommand("INSERT INTO tb_ProcessInfo (PI_Name, PI_ListenPort) VALUES (@name, @port)", conn);
                ins.Parameters.AddWithValue("@name", "ID_CMD_PROCESSOR");
                ins.Parameters.AddWithValue("@port", m_port);
                ins.ExecuteNonQuery();
            }
        }

        /// <summary>The IPCSecret value under HKLM\SOFTWARE\AlmeZo\TVCS, as the console's processes read it.</summary>
        private static string Secret
        {
            get { return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS", "IPCSecret", null) as string ?? string.Empty; }
        }

        private static void OnRequest(IPCBufferReader request, ref StreamBuffer response)
        {
            int result = 1;
            if (request.PopSalt(Secret) && request.PopUInt32() == ApFileReceivedNotify)
            {
                string path = request.PopAnsiStr();
                string msg = request.PopAnsiStr();
                Console.WriteLine("cmdprocessor: merge request for {0}", path);
                if (msg.Contains("SC_MERGE_UPLOAD_FILE_PRODUCT_UI_REQUEST"))
                    result = MergeProfiles(path);
            }
            response.AddInt32(result);
        }
    
        private static int MergeProfiles(string tempProfilesPath)
        {
            try
            {
                string install = Path.GetDirectoryName(tempProfilesPath.Replace('\\', '/').TrimEnd('/'));
                string productClass = Path.Combine(string.IsNullOrEmpty(install) ? "." : install, "ProductClass");
                XmlDocument idMap = Load("IDMapping.xml", "IDMapping");
                XmlDocument strTbl = Load("StringTable.xml", "StringTables");
                if (Directory.Exists(productClass))
                {
                    foreach (string profile in Directory.GetDirectories(productClass, "*", SearchOption.AllDirectories))
                    {
                        string map = Path.Combine(profile, "IDMapping.xml");
                        string str = Path.Combine(profile, "StringTable.xml");
                        if (File.Exists(map))
                            Merge(idMap, LoadFile(map), "/IDMapping/Category/IDMappingTable/MapItem", "Name");
                        if (File.Exists(str))
                            Merge(strTbl, LoadFile(str), "/StringTables/Language/Category/StringTable/String", "ID");
                    }
                }
                idMap.Save("IDMapping.xml");
                strTbl.Save("StringTable.xml");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("cmdprocessor: merge failed: " + e.Message);
                return 1;
            }
        }

        private static XmlDocument LoadFile(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        private static XmlDocument Load(string path, string root)
        {
            if (File.Exists(path))
                return LoadFile(path);
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement(root));
            return doc;
        }

        /// <summary>
        /// Copies each item (MapItem or String) of the profile into the console's document under
        /// the same chain of Type/Name-keyed parents, unless an item with the same key is there.
        /// </summary>
        private static void Merge(XmlDocument console, XmlDocument profile, string itemPath, string keyAttr)
        {
            foreach (XmlElement item in profile.SelectNodes(itemPath))
            {
                XmlElement target = console.DocumentElement;
                foreach (XmlElement level in Ancestors(item))
                {
                    string attr = level.HasAttribute("Type") ? "Type" : "Name";
                    XmlElement next = null;
                    foreach (XmlNode child in target.ChildNodes)
                    {
                        XmlElement e = child as XmlElement;
                        if (e != null && e.Name == level.Name && e.GetAttribute(attr) == level.GetAttribute(attr))
                            next = e;
                    }
                    if (next == null)
                    {
                        next = console.CreateElement(level.Name);
                        next.SetAttribute(attr, level.GetAttribute(attr));
                        target.AppendChild(next);
                    }
                    target = next;
                }
                bool present = false;
                foreach (XmlNode child in target.ChildNodes)
                {
                    XmlElement e = child as XmlElement;
                    if (e != null && e.Name == item.Name && e.GetAttribute(keyAttr) == item.GetAttribute(keyAttr))
                        present = true;
                }
                if (!present)
                    target.AppendChild(console.ImportNode(item, true));
            }
        }

        /// <summary>The item's parents below the document element, outermost first.</summary>
        private static System.Collections.Generic.List<XmlElement> Ancestors(XmlElement item)
        {
            System.Collections.Generic.List<XmlElement> chain = new System.Collections.Generic.List<XmlElement>();
            for (XmlNode n = item.ParentNode; n != null && n != item.OwnerDocument.DocumentElement; n = n.ParentNode)
                chain.Insert(0, (XmlElement)n);
            return chain;
        }
    }
}
