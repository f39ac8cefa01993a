using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Backend.Tests.sCloudProcessor;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Backend.Tests.sCloudProcessorBatch
{
    /// <summary>One test per offline-batch job of sCloudProcessor, each run as the job engine runs it.</summary>
    [Collection("sCloudProcessor")]
    public partial class BatchTests : IClassFixture<BatchStandIns>
    {
        private readonly BatchStandIns s_;

        public BatchTests(BatchStandIns standIns)
        {
            s_ = standIns;
            // The class fixture is shared, so each test resets query IDs, sync state, the SO
            // tables and the hub file.
            s_.ResetSync();
        }

        private static void Zip(string zipPath, params Tuple<string, byte[]>[] entries)
        {
            // Disposing the stream closes the file before the job opens or moves it.
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipPath)))
            {
                foreach (Tuple<string, byte[]> e in entries)
                {
                    zip.PutNextEntry(new ZipEntry(e.Item1));
                    zip.Write(e.Item2, 0, e.Item2.Length);
                    zip.CloseEntry();
                }
            }
        }

        private static Tuple<string, byte[]> Entry(string name, string text)
        {
            return Tuple.Create(name, Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void PullBringsTheBlacklistThroughTheCgiDelegateAndTheWhitelistIntoStaging()
        {
            // Page size 2 spreads the three blacklist reports over two pages. Whitelist version
            // "5" must be recorded once staged.
            s_.SetHub(new[] { BatchStandIns.Report(1, 2, "http://a.example.test/"), BatchStandIns.Report(2, 3, "b.example.test"), BatchStandIns.Report(3, 3, "c.example.test") },
                new[] { BatchStandIns.Report(1, 3, "ok1.example.test", 0), BatchStandIns.Report(2, 3, "ok2.example.test", 0) }, "5", 2);

            Assert.Equal(true, s_.RunJob("SyncSo_Pull"));

            DataTable so = TestDb.Table("SELECT SLF_Data, SLF_Type, SO_SourceType FROM tb_SuspiciousObjects ORDER BY SLF_Data");
            Assert.Equal(new[] { "b.example.test", "c.example.test", "http://a.example.test/" }, so.Rows.Cast<DataRow>().Select(r => (string)r["SLF_Data"]));
            Assert.All(so.Rows.Cast<DataRow>(), r => Assert.Equal(3, Convert.ToInt32(r["SO_SourceType"])));
            // The last query ID is the highest report ID pulled, 3.
            Assert.Equal("3", BatchStandIns.Config("m_iCalledorSoDist_edgeLastQueryId"));
            Assert.Equal(new[] { "ok1.example.test", "ok2.example.test" },
                TestDb.Table("SELECT SLF_Data FROM v_WhitelistForSoDist_New ORDER BY SLF_Data").Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // The whitelist stays in staging, marked unhandled, until the console acts on it.
            Assert.Equal("unhandled", BatchStandIns.SyncState);
            Assert.Equal("5", BatchStandIns.Config("m_iCalledorSoDist_edgeWhitelistLastReceivedVersion"));
        }

        [Fact]
        public void PushSendsTheBlacklistJournalToTheHubOnce()
        {
            TestDb.Execute("INSERT INTO tb_BlacklistRestJournal (JR_Action, SLF_Type, SLF_Data, ScanAction, UserDefinedNotes) VALUES ('add', 4, @D, 0, 'N/A')",
                "@D", "AB12CD");
            string pushed = Path.Combine(s_.Dir, "pushed_black_lists.xml");
            // Dir outlives the test, so reports pushed by earlier tests are counted and skipped.
            int before = File.Exists(pushed) ? XElement.Load(pushed).Elements("REPORT").Count() : 0;

            Assert.Equal(true, s_.RunJob("SyncSo_Push"));
            // The second push must send nothing, because a journal row is pushed only once.
            Assert.Equal(true, s_.RunJob("SyncSo_Push"));

            XElement[] reports = XElement.Load(pushed).Elements("REPORT").Skip(before).ToArray();
            Assert.Single(reports);
            Assert.Equal("AB12CD", (string)reports[0].Element("Data"));
            // The from attribute is compared without regard to case.
            Assert.Equal(SCloudFixture.SystemGuid, (string)reports[0].Attribute("from"), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void ScanEngineImportStoresTheFileHashAndRemovesTheFile()
        {
            byte[] sample = Encoding.ASCII.GetBytes("suspicious sample " + Guid.NewGuid());
            string file = Path.Combine(s_.AtseDir, "sample.zip");
            Zip(file, Tuple.Create("sample.bin", sample));
            // Uppercase hex SHA-1 of the unzipped content with no dashes, the form expected in
            // SLF_Data.
            string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(sample)).Replace("-", "");

            Assert.Equal(true, s_.RunJob("SyncSo_ImportATSEFile"));

            DataRow row = TestDb.Table("SELECT SLF_Type, SO_FilterCRC, SO_SourceType FROM tb_SuspiciousObjects WHERE SLF_Data = @D", "@D", sha1).Rows[0];
            Assert.Equal(4, Convert.ToInt32(row["SLF_Type"]));
            // The CRC is stored as "0x" plus eight uppercase hex digits.
            Assert.Matches("^0x[0-9A-F]{8}$", (string)row["SO_FilterCRC"]);
            Assert.Equal(2, Convert.ToInt32(row["SO_SourceType"]));
            Assert.False(File.Exists(file));
            // The import must leave exactly one unpushed journal row, so a later push sends the
            // new hash.
            Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM tb_BlacklistRestJournal WHERE SLF_Data = @D AND JR_Pushed = 0", "@D", sha1)));
        }

        private static string ProductInfo(string type, string target, string menu, string lang)
        {
            return string.Format("<ProductInfos><ProductInfo Type=\"{0}\"><ProductVersionInfo TargetVersion=\"{1}\" MenuVersion=\"{2}\" Language=\"{3}\" /></ProductInfo></ProductInfos>",
                type, target, menu, lang);
        }

        private static Tuple<string, byte[]>[] Profile(string type, string target, string menu, string lang, int id, string displayName)
        {
            return new[]
            {
                Entry("ProductInfo.xml", ProductInfo(type, target, menu, lang)),
                Entry("StringTable.xml", string.Format("<StringTables><Language Type=\"{0}\"><Category Type=\"SLF_PRODUCT_TVCS\"><StringTable Name=\"ProductID\">" +
                    "<String ID=\"{1}\" DisplayName=\"{2}\" /></StringTable></Category></Language></StringTables>", lang, type, displayName)),
                Entry("IDMapping.xml", string.Format("<IDMapping><Category Type=\"SLF_PRODUCT_TVCS\"><IDMappingTable Name=\"ProductTypeCategory\">" +
                    "<MapItem Name=\"{0}\" ID=\"{1}\" /></IDMappingTable></Category></IDMapping>", type, id)),
                Tuple.Create("icons/" + type + ".gif", new byte[] { 0x47, 0x49, 0x46, 0x38 }),
            };
        }

        [Fact]
        public void ProfileMergeFilesTheProfileAndWritesItsNames()
        {
            // A random type keeps this profile apart from those of other tests in the shared
            // install folder.
            string type = "PROD" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Zip(Path.Combine(s_.Install, "TempProfiles", type + ".zip"), Profile(type, "3.0", "1", "en_US", 9001, "Product Three"));

            Assert.Equal(true, s_.RunJob("ProfileMerge"));

            // The folder is named P{target}_M{menu}_L{lang}: 3.0, 1 and en_US give P3.0_M1_Len_US.
            Assert.True(File.Exists(Path.Combine(s_.Install, "ProductClass", type, "P3.0_M1_Len_US", "ProductInfo.xml")));
            Assert.True(File.Exists(Path.Combine(s_.Install, "WebUI", "WebApp", "TreeIcons", "Icons", type + ".gif")));
            Assert.True(File.Exists(Path.Combine(s_.Install, "TempProfileBackup", type + ".zip")));
            // The zip is moved to TempProfileBackup, leaving TempProfiles empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(s_.Install, "TempProfiles")));
            // Category 84 must hold two name rows for the type, both with the IDMapping ID and
            // display name. The one sorted second is en_US.
            DataTable l10n = TestDb.Table("SELECT idmap, displayname, lang FROM L10nCALLEDOR WHERE category = 84 AND symbolic = @S ORDER BY lang", "@S", type);
            Assert.Equal(2, l10n.Rows.Count);
            Assert.All(l10n.Rows.Cast<DataRow>(), r => Assert.Equal(9001, Convert.ToInt32(r["idmap"])));
            Assert.All(l10n.Rows.Cast<DataRow>(), r => Assert.Equal("Product Three", r["displayname"]));
            Assert.Equal("en_US", l10n.Rows[1]["lang"]);
        }

        [Fact]
        public void GlobalRetroScanRequestWaitsForAServerAndCreatesTheUserOnce()
        {
            // ResetSync leaves these tables alone, so the test clears them itself.
            foreach (string table in new[] { "tb_GlobalRetroScanTask", "tb_GlobalRetroScanUser", "tb_GlobalRetroScanServer" })
                TestDb.Execute("DELETE FROM " + table);

            // With no server, the request still succeeds but must create no user.
            Assert.Equal(true, s_.RunJob("GlobalRetroScanRequest"));
            Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM tb_GlobalRetroScanUser")));

            TestDb.Execute("INSERT INTO tb_GlobalRetroScanServer (ServerGuid) VALUES (@G)", "@G", "DDI-1");
            Assert.Equal(true, s_.RunJob("GlobalRetroScanRequest"));
            Assert.Equal(true, s_.RunJob("GlobalRetroScanReport"));
            // A request after the report must not create a second user. The two task rows end with
            // statuses 1 and 2.
            Assert.Equal(true, s_.RunJob("GlobalRetroScanRequest"));

            Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM tb_GlobalRetroScanUser")));
            Assert.Equal(new[] { 1, 2 }, TestDb.Table("SELECT Status FROM tb_GlobalRetroScanTask ORDER BY Status").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])));
        }
    }
}
