// Stands in for the console's CGI delegate that receives suspicious-object reports as an MCP blob
// (McpBlackListUtility.SendToCgiDelegate) and stores each as a suspicious object from the hub
// through sp_AddNewSODefinition. Replies with the return code as the body: 0 when all were stored.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;

namespace CmStandIns
{
    internal class CgiDelegate
    {
        private const int SourceHub = 3;
        private const int StatusReported = 1;

        private readonly int m_port;
        private readonly string m_connStr;

        public CgiDelegate(int port, string connStr)
        {
            m_port = port;
            m_connStr = connStr;
        }

        public void Run()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", m_port));
            listener.Start();
            Console.WriteLine("cgidelegate listening on {0}", m_port);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                int code;
                try
                {
                    code = ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath.EndsWith("/cgiDelegate")
                        ? Store(ReadBlob(ctx.Request.InputStream)) : 404;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("cgidelegate: " + e.Message);
                    code = 1;
                }
                byte[] body = Encoding.ASCII.GetBytes(code.ToString());
                ctx.Response.StatusCode = code == 404 ? 404 : 200;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Reads "MCP" 1, the sender GUID and the messages (see AlmeZo.CALLEDOR.MCP.Message).
        /// </summary>
        private static List<Dictionary<int, object>> ReadBlob(Stream input)
        {
            MemoryStream copy = new MemoryStream();
            input.CopyTo(copy);
            copy.Position = 0;
            BinaryReader reader = new BinaryReader(copy);
            byte[] magic = reader.ReadBytes(4);
            if (magic.Length != 4 || magic[0] != 'M' || magic[1] != 'C' || magic[2] != 'P' || magic[3] != 1)
                throw new InvalidDataException("not an MCP blob");
            reader.ReadBytes((int)reader.ReadUInt32());
            uint count = reader.ReadUInt32();
            List<Dictionary<int, object>> messages = new List<Dictionary<int, object>>();
            for (uint i = 0; i < count; i++)
            {
                Dictionary<int, object> msg = new Dictionary<int, object>();
                uint items = reader.ReadUInt32();
                for (uint j = 0; j < items; j++)
                {
                    int key = reader.ReadUInt16();
                    switch (reader.ReadByte())
                    {
                        case 1: msg[key] = Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt32())); break;
                        case 2: msg[key] = reader.ReadUInt32(); break;
                        case 3: msg[key] = (uint)reader.ReadUInt16(); break;
                        default: throw new InvalidDataException("unknown value type");
                    }
                }
                messages.Add(msg);
            }
            return messages;
        }

        private int Store(List<Dictionary<int, object>> messages)
        {
            int failed = 0;
            using (SqlConnection conn = new SqlConnection(m_connStr))
            {
                conn.Open();
                foreach (Dictionary<int, object> msg in messages)
                {
                    using (SqlCommand cmd = new SqlCommand("sp_AddNewSODefinition", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@Data", SqlDbType.NVarChar).Value = Get(msg, 2, "");
                        cmd.Parameters.Add("@FilterCRC", SqlDbType.VarChar, 10).Value = DBNull.Value;
                        cmd.Parameters.Add("@Type", SqlDbType.Int).Value = Convert.ToInt32(Get(msg, 1, 0u));
                        cmd.Parameters.Add("@Status", SqlDbType.Int).Value = StatusReported;
                        cmd.Parameters.Add("@SourceType", SqlDbType.Int).Value = SourceHub;
                        cmd.Parameters.Add("@ScanAction", SqlDbType.Int).Value = Convert.ToInt32(Get(msg, 5, 0u));
                        cmd.Parameters.Add("@Notes", SqlDbType.NVarChar).Value = Get(msg, 6, "");
                        cmd.Parameters.Add("@URLCorrelationKey", SqlDbType.VarChar, 64).Value = Get(msg, 7, "");
                        SqlParameter rc = cmd.Parameters.Add("@ReturnCode", SqlDbType.Int);
                        rc.Direction = ParameterDirection.Output;
                        cmd.ExecuteNonQuery();
                        if (rc.Value == DBNull.Value || (int)rc.Value != 0)
                            failed++;
                    }
                }
            }
            return failed == 0 ? 0 : 1;
        }

        private static object Get(Dictionary<int, object> msg, int key, object dflt)
        {
            object value;
            return msg.TryGetValue(key, out value) ? value : dflt;
        }
    }
}
