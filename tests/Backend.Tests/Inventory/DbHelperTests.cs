using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ADServices;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.DB;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Backend.Tests.Inventory
{
    /// <summary>003 post-install AD status, 004 scan engine, 005 UI language and process info.</summary>
    public class DbHelperTests
    {
        /// <summary>
        /// Replaces every setting row with one ServerType 1 row, using the given fail type and
        /// update time, and two ServerType 4 rows. The disabled 4 row has a failure and no time,
        /// yet does not hold the status back.
        /// </summary>
        static void SetSyncState(int ouFail, bool ouUpdated, string userTreeState)
        {
            TestDb.Execute("DELETE FROM tb_ADServiceSetting");
            TestDb.Execute("INSERT INTO tb_ADServiceSetting (ServerType, IsEnable, FailType, LastUpdateTime) VALUES (1, 1, @f, @t), (4, 1, 0, GETDATE()), (4, 0, 5, NULL)",
                "@f", ouFail, "@t", ouUpdated ? (object)DateTime.Now : DBNull.Value);
            TestDb.Execute("DELETE FROM tb_SystemConfiguration WHERE Name = 'm_AdUserSyncState'");
            TestDb.Execute("INSERT INTO tb_SystemConfiguration (Name, Value) VALUES ('m_AdUserSyncState', @v)", "@v", userTreeState);
        }

        [Fact]
        public void FailedPostInstallSyncCountsAsDoneOnlyAfterEveryManualStepSucceeded()
        {
            PostInstallADUtility utility = new PostInstallADUtility(TestDb.ConnectionString);

            // "-2" and "-3" become "3" only when the type 1 row has FailType 0 and an update time
            // and the user tree state is "8". Other statuses, such as "1", pass through unchanged.
            SetSyncState(0, true, "8");
            Assert.Equal("3", utility.ChangeStatusIfADSyncDone("-2"));
            Assert.Equal("3", utility.ChangeStatusIfADSyncDone("-3"));
            Assert.Equal("1", utility.ChangeStatusIfADSyncDone("1"));
            SetSyncState(0, false, "8");
            Assert.Equal("-2", utility.ChangeStatusIfADSyncDone("-2"));
            SetSyncState(2, true, "8");
            Assert.Equal("-2", utility.ChangeStatusIfADSyncDone("-2"));
            SetSyncState(0, true, "7");
            Assert.Equal("-3", utility.ChangeStatusIfADSyncDone("-3"));
        }

        /// <summary>
        /// Static because the native callback is a static method. Cleared before each scan.
        /// </summary>
        static string s_sha1;

        static int OnFileInfo(int vsc, IntPtr p, IntPtr para)
        {
            // Walks the fragment list through pNext and keeps the SHA1 fragment as uppercase hex
            // with no dashes, as the expected value is formatted.
            for (; p != IntPtr.Zero; p = ((ATSEWrapper.VSAFIH)Marshal.PtrToStructure(p, typeof(ATSEWrapper.VSAFIH))).pNext)
                if (((ATSEWrapper.VSAFIH)Marshal.PtrToStructure(p, typeof(ATSEWrapper.VSAFIH))).uiID == (uint)ATSEWrapper.AFI_FRAG_ID.VSAFI_CDM_SHA1)
                    s_sha1 = BitConverter.ToString(((ATSEWrapper.VSAFI_CDMD_V1)Marshal.PtrToStructure(p, typeof(ATSEWrapper.VSAFI_CDMD_V1))).sha1).Replace("-", "");
            return 0;
        }

        [Fact]
        public void ScanningAZippedFileGivesTheSha1OfItsFirstEntry()
        {
            // Random content, so a match cannot come from an earlier run.
            byte[] content = Encoding.ASCII.GetBytes("sample " + Guid.NewGuid());
            string zip = Path.GetTempFileName(), notZip = Path.GetTempFileName();
            // Disposing the stream completes the archive before it is scanned.
            using (ZipOutputStream z = new ZipOutputStream(File.Create(zip)))
            {
                z.PutNextEntry(new ZipEntry("first.bin"));
                z.Write(content, 0, content.Length);
            }
            File.WriteAllText(notZip, "not an archive");
            s_sha1 = null;

            int vsc = 0;
            ATSEWrapper.InitVS(ref vsc);
            ATSEWrapper.SetAFIConfig(vsc, OnFileInfo);
            int rc = ATSEWrapper.ScanFile(vsc, zip);
            int notZipRc = ATSEWrapper.ScanFile(vsc, notZip);
            ATSEWrapper.UninitATSE(vsc);

            Assert.Equal(0, rc);
            Assert.Equal(BitConverter.ToString(SHA1.Create().ComputeHash(content)).Replace("-", ""), s_sha1);
            // A file that is not an archive gives -1.
            Assert.Equal(-1, notZipRc);
        }

        [Fact]
        public void UILanguageCodeComesFromTheServerCode()
        {
            Assert.Equal("ja-JP", StoreProcedures.sp_getUILangCodeBySrvCode("JPN", TestDb.WebApp));
            // An unknown server code gives null.
            Assert.Null(StoreProcedures.sp_getUILangCodeBySrvCode("XXX", TestDb.WebApp));
        }

        [Fact]
        public void SuperUserGuidIsReadFromTheUserView()
        {
            string role = Guid.NewGuid().ToString(), user = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
            // A role named _SuperUsers (Type 2) and two users (Type 1). Only one user is linked to
            // the role, so the lookup must go through the relation.
            TestDb.Execute("INSERT INTO tb_Account (Guid, ID, Type) VALUES (@r, @Name, @Role), (@u, @u, @User), (@o, @o, @User)",
                "@r", role, "@Name", "_SuperUsers", "@Role", 2, "@u", user, "@User", 1, "@o", other);
            TestDb.Execute("INSERT INTO tb_AccountRoleRelation (AccountGuid, RoleGuid) VALUES (@u, @r)", "@u", user, "@r", role);
            // The finally removes the rows so no later test sees an extra super user.
            try
            {
                Assert.Equal(user, StoreProcedures.sp_GetSuperUserGuid(TestDb.WebApp));
            }
            finally
            {
                TestDb.Execute("DELETE FROM tb_AccountRoleRelation WHERE RoleGuid = @r", "@r", role);
                TestDb.Execute("DELETE FROM tb_Account WHERE Guid IN (@r, @u, @o)", "@r", role, "@u", user, "@o", other);
            }
        }

        [Fact]
        public void ProcessInfoIsReadAndWrittenBack()
        {
            // A unique name and connection key per run, since tables are cached per ConnStrKey.
            string name = "svc" + Guid.NewGuid().ToString("N").Substring(0, 10);
            TestDb.Execute("INSERT INTO tb_ProcessInfo (PI_Name, PI_State, PI_FileName, PI_ListenPort, PI_HostName) VALUES (@n, 1, 'svc.exe', 20001, 'localhost')", "@n", name);
            TestConnection conn = new TestConnection("processinfo-" + name);

            ProcessInfoTable table = ProcessInfoTable.GetProcessInfoTable(conn);
            int port = table.ProcessesInfo[name].Port;
            // The edit is made in the DataTable. Update writes it to the database and Reload reads
            // it back through the same key.
            table.ProcessesInfoTable.Rows.Cast<DataRow>().Single(r => (string)r["PI_Name"] == name)["PI_ListenPort"] = 20002;
            table.Update();
            table.Reload(conn);

            Assert.Equal(20001, port);
            Assert.Single(table.ProcessesInfoTable.Rows.Cast<DataRow>(), r => (string)r["PI_Name"] == name);
            Assert.Equal(20002, Convert.ToInt32(TestDb.Scalar("SELECT PI_ListenPort FROM tb_ProcessInfo WHERE PI_Name = @n", "@n", name)));
            // The same key returns the cached instance.
            Assert.Same(table, ProcessInfoTable.GetProcessInfoTable(conn));
        }
    }

    /// <summary>The caller's connection string under a key of its own (ProcessInfoTable caches one table per key).</summary>
    class TestConnection : AlmeZo.CALLEDOR.Utilities.Configuration.IConnectionString
    {
        private readonly string m_key;
        public TestConnection(string key) { m_key = key; }
        public string ConnStrKey { get { return m_key; } }
        public string GetConnectionString(string key, out string providerName) { providerName = "System.Data.SqlClient"; return TestDb.ConnectionString; }
        public string GetConnectionString(out string providerName) { return GetConnectionString(m_key, out providerName); }
    }
}
