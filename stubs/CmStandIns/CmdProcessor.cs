// Stands in for the console's command processor (ID_CMD_PROCESSOR) as far as the profile merge
// needs it: it registers its IPC port in tb_ProcessInfo and answers the AP_FILE_RECEIVED_NOTIFY
// request (351: salt, folder path, SC_MERGE_UPLOAD_FILE_PRODUCT_UI_REQUEST message) with Int32 0
// when the salt matches the IPCSecret and the message is a merge request, else with 1.
using System;
using System.Data.SqlClient;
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
                    result = 0;
            }
            response.AddInt32(result);
        }
    }
}
