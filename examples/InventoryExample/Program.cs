// Does the caller's part for the endpoint inventory (003), the scan engine (004) and the DB helpers,
// menu list and favourites (005). Run from its folder (MenuList.xml is read from the working folder):
//   mono InventoryExample.exe [endpoint server host:port] [connection string]
// Defaults: 127.0.0.1:$ENDPOINTSERVER_PORT (25500), the SQL Server stand-in on $SQLSTANDIN_PORT.
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ADServices;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using ICSharpCode.SharpZipLib.Zip;
using Examples;

namespace InventoryExample
{
    static class Program
    {
        const string UserGuid = "9e0e7a10-0000-4000-8000-00000000b001";
        /// <summary>
        /// This is written by the native callback and stays empty if the engine reports no SHA-1
        /// block.
        /// </summary>
        static string s_sha1 = string.Empty;

        static int Main(string[] args)
        {
            string endpoint = args.Length > 0 ? args[0] : "127.0.0.1:" + (Environment.GetEnvironmentVariable("ENDPOINTSERVER_PORT") ?? "25500");
            string connStr = args.Length > 1 ? args[1] : string.Format("Server=127.0.0.1,{0};Database=db_ControlManager;User ID=sa;Password={1}",
                Environment.GetEnvironmentVariable("SQLSTANDIN_PORT") ?? "14330", Environment.GetEnvironmentVariable("SQLSTANDIN_PASSWORD") ?? "CmSa_2026");
            HostConnectionString conn = new HostConnectionString(connStr);
            TmConnectionPool pool = new TmConnectionPool(10, 1, 1, conn);

            // 003: log on to the endpoint server, read its domains and clients, write the inventory.
            // The wrapper leaves its answers open; a web application has ASP.NET's raised connection limit.
            System.Net.ServicePointManager.DefaultConnectionLimit = 12 * Environment.ProcessorCount;
            // endpoint must be host:port with a single colon; a missing or non-numeric port throws
            // here. The connection limit is raised above first because it applies only to service
            // points created afterwards; with 4 processors it is 48.
            OSCEServerWrapper osce = new OSCEServerWrapper("root", "Endpoint#2026", false, endpoint.Split(':')[0], int.Parse(endpoint.Split(':')[1]));
            Console.WriteLine("logon: {0}, logged in: {1}", osce.Login(true), osce.LoggedIn);
            // GetDomain fills DomainEntities, which GetClients then reads domain by domain.
            osce.GetDomain();
            foreach (string domain in osce.DomainEntities) osce.GetClients(domain);
            Console.WriteLine("server version {0}, {1} clients", osce.Version, osce.ClientRecords.Count);
            using (IAutoConn c = pool.GetConnection()) OSCEServerDataWrapper.UpdateDatabase(c, 1, osce);
            // UpdateDatabase wrote under setting 1, the SETTINGID this query reads.
            ExampleDb.Print("tb_ADComputerOfOSCE", ExampleDb.Query(connStr, "SELECT GUID, ENGINE, PATTERN, PATTERNLUT, PROGRAMVERSION, VDI FROM tb_ADComputerOfOSCE WHERE SETTINGID = @p0", 1));

            // 003: post-install status after a manual AD sync that succeeded.
            ExampleDb.Exec(connStr, "DELETE FROM tb_ADServiceSetting");
            // Two rows, for server types 1 and 4, share @p1 and @p2: IsEnable 1 and FailType 0.
            ExampleDb.Exec(connStr, "INSERT INTO tb_ADServiceSetting (ServerType, IsEnable, FailType, LastUpdateTime) VALUES (@p0, @p1, @p2, GETDATE()), (@p3, @p1, @p2, GETDATE())", 1, 1, 0, 4);
            ExampleDb.Exec(connStr, "DELETE FROM tb_SystemConfiguration WHERE Name = @p0", "m_AdUserSyncState");
            ExampleDb.Exec(connStr, "INSERT INTO tb_SystemConfiguration (Name, Value) VALUES (@p0, @p1)", "m_AdUserSyncState", "8");
            Console.WriteLine("post-install status -2 becomes {0}\n", new PostInstallADUtility(connStr).ChangeStatusIfADSyncDone("-2"));

            // 004: scan a zipped file with the engine and get its SHA-1 back.
            string zip = Path.GetFullPath("sample.zip");
            // Disposing the stream finishes the archive and closes the file before the engine
            // reads it. The path is made absolute above for the native engine.
            using (ZipOutputStream z = new ZipOutputStream(File.Create(zip)))
            {
                z.PutNextEntry(new ZipEntry("sample.txt"));
                byte[] content = Encoding.ASCII.GetBytes("suspicious object sample");
                z.Write(content, 0, content.Length);
            }
            int vsc = 0;
            // InitVS fills vsc, and UninitATSE releases it after the scan. The callback is set
            // before ScanFile so that it is in place for the scan.
            ATSEWrapper.InitVS(ref vsc);
            ATSEWrapper.SetAFIConfig(vsc, OnFileInfo);
            int rc = ATSEWrapper.ScanFile(vsc, zip);
            ATSEWrapper.UninitATSE(vsc);
            Console.WriteLine("scan rc {0}, SHA-1 {1}\n", rc, s_sha1);

            // 005: selected tree nodes, UI language code, process info.
            string key = "example!!nodes";
            // The selection is cleared first so a rerun starts empty, and cleared again below so
            // the second read shows an empty list.
            StoreProcedures.sp_DeleteSelectedTreeNodesByRefKey(key, conn);
            StoreProcedures.sp_InsertSelectedTreeNodes("9e0e7a10-0000-4000-8000-0000000000f1", key, conn);
            StoreProcedures.sp_InsertSelectedTreeNodes("9e0e7a10-0000-4000-8000-0000000000e3", key, conn);
            Console.WriteLine("selected nodes: {0}", StoreProcedures.sp_getSelectTreeNodeGuidListByReferenceKey(key, conn));
            StoreProcedures.sp_DeleteSelectedTreeNodesByRefKey(key, conn);
            Console.WriteLine("after delete: '{0}'", StoreProcedures.sp_getSelectTreeNodeGuidListByReferenceKey(key, conn));
            Console.WriteLine("UI language of JPN: {0}", StoreProcedures.sp_getUILangCodeBySrvCode("JPN", conn));

            ExampleDb.Exec(connStr, "DELETE FROM tb_ProcessInfo WHERE PI_Name = @p0", "ExampleService");
            ExampleDb.Exec(connStr, "INSERT INTO tb_ProcessInfo (PI_Name, PI_State, PI_FileName, PI_ListenPort, PI_HostName) VALUES (@p0, @p1, @p2, @p3, @p4)",
                "ExampleService", 1, "ExampleService.exe", 20001, "localhost");
            // The port is read from ProcessesInfo before the row is changed in ProcessesInfoTable.
            // Update then writes that change back.
            ProcessInfoTable processes = ProcessInfoTable.GetProcessInfoTable(conn);
            Console.WriteLine("ExampleService listens on {0}", processes.ProcessesInfo["ExampleService"].Port);
            foreach (DataRow row in processes.ProcessesInfoTable.Rows)
                if ((string)row["PI_Name"] == "ExampleService") row["PI_ListenPort"] = 20002;
            processes.Update();
            Console.WriteLine("written back: port {0}\n", ExampleDb.Query(connStr, "SELECT PI_ListenPort FROM tb_ProcessInfo WHERE PI_Name = @p0", "ExampleService").Rows[0][0]);

            // 005: rebuild the menu list from MenuList.xml and a plug-in file; favourite links.
            using (IAutoConn c = pool.GetConnection()) MenuListBuilder.SyncMenuList(c, "PlugInMenu.xml");
            ExampleDb.Print("tb_MenuList", ExampleDb.Query(connStr, "SELECT MenuId, ParentMenuId, Title, LeftIndex, RightIndex, IsPlugIn FROM tb_MenuList ORDER BY LeftIndex"));
            // Both links are removed first so the adds start from none. The third add repeats 2100
            // to show the duplicate result, since arguments are evaluated left to right.
            MenuFavriteWrapper.DeleteLinkFromFavorite(connStr, UserGuid, "2100");
            MenuFavriteWrapper.DeleteLinkFromFavorite(connStr, UserGuid, "6100");
            Console.WriteLine("add 2100: {0}, add 6100: {1}, add 2100 again: {2}",
                MenuFavriteWrapper.AddLinkToFavorite(connStr, UserGuid, "2100"),
                MenuFavriteWrapper.AddLinkToFavorite(connStr, UserGuid, "6100"),
                MenuFavriteWrapper.AddLinkToFavorite(connStr, UserGuid, "2100"));
            ExampleDb.Print("favourites", MenuFavriteWrapper.GetUserFavoriteMenu(connStr, UserGuid));
            Console.WriteLine("delete 2100: {0}", MenuFavriteWrapper.DeleteLinkFromFavorite(connStr, UserGuid, "2100"));
            ExampleDb.Print("favourites", MenuFavriteWrapper.GetUserFavoriteMenu(connStr, UserGuid));
            return 0;
        }

        // The engine's file information: the SHA-1 block of the scanned file.
        static int OnFileInfo(int vsc, IntPtr pVSAFIH, IntPtr pPara)
        {
            // Walks the engine's linked list through pNext. Each block is read as VSAFIH for its
            // ID, and only the SHA-1 block is read again in full; if several match, the last one
            // wins. For example, bytes AB 01 give "AB01" once BitConverter's dashes are removed.
            for (IntPtr p = pVSAFIH; p != IntPtr.Zero; p = ((ATSEWrapper.VSAFIH)Marshal.PtrToStructure(p, typeof(ATSEWrapper.VSAFIH))).pNext)
            {
                if (((ATSEWrapper.VSAFIH)Marshal.PtrToStructure(p, typeof(ATSEWrapper.VSAFIH))).uiID == (uint)ATSEWrapper.AFI_FRAG_ID.VSAFI_CDM_SHA1)
                    s_sha1 = BitConverter.ToString(((ATSEWrapper.VSAFI_CDMD_V1)Marshal.PtrToStructure(p, typeof(ATSEWrapper.VSAFI_CDMD_V1))).sha1).Replace("-", "");
            }
            return 0;
        }
    }
}
