/*
 * Tests the offline-batch rules in a partial test class: the pull and push header checksums, how
 * the SyncSo_Pull job moves the whitelist sync state and staging rows, how blacklist paging stops,
 * and how ProfileMerge files profile zips. Each test sets up staged rows, sync state, hub content
 * or zip files, runs a job by name, and then checks views, config values, table counts or folders.
 * The sync-state and staging setup must be done before the job runs, because the job reads them
 * when it starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch;
using Backend.Tests.sCloudProcessor;
using Xunit;

namespace Backend.Tests.sCloudProcessorBatch
{
    /// <summary>
    /// The rules the offline-batch jobs rest on: the hub header checksum, the whitelist sync state
    /// machine and blacklist paging, and how profile folders are named and filed.
    /// </summary>
    public partial class BatchTests
    {
        /// <summary>
        /// Gives a lowercase hex SHA-1 of the UTF-8 bytes with the hyphens from BitConverter
        /// removed, which is the form the expected checksum values are compared in.
        /// </summary>
        private static string Sha1(string s)
        {
            return BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Yields one name per implementation, so the theory runs once against the pull side and
        /// once against the push side.
        /// </summary>
        public static IEnumerable<object[]> ChecksumImplementations()
        {
            yield return new object[] { "pull" };
            yield return new object[] { "push" };
        }

        [Theory]
        [MemberData(nameof(ChecksumImplementations))]
        public void HeaderChecksumCoversTheKeyAndTheDtasValuesInOrder(string side)
        {
            // The cast gives the conditional operator a delegate type, because two method groups
            // alone have no common type.
            Func<string, Dictionary<string, string>, string> checksum = side == "pull"
                ? (Func<string, Dictionary<string, string>, string>)SyncSo_Pull.GenerateHeaderChecksum : SyncSo_Push.GenerateHeaderChecksum;
            // LastQueryID is empty, so it adds no characters and the expected strings cannot show
            // whether it is hashed.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "X-DTAS-Challenge", "C" }, { "X-DTAS-Time", "100" }, { "X-DTAS-LastQueryID", "" },
                { "X-DTAS-ClientUUID", "U" }, { "X-DTAS-ProtocolVersion", "1.3" }, { "X-DTAS-Checksum", "old" },
            };

            // Default order, whatever the dictionary order; the checksum header itself is left out.
            Assert.Equal(Sha1("k1.3U100C"), checksum("k", headers));

            // A ChecksumCalculatingOrder header sets the order; absent, foreign and checksum names are skipped.
            headers["X-DTAS-ChecksumCalculatingOrder"] = "X-DTAS-Time, X-DTAS-Checksum,Foo, X-DTAS-ProtocolVersion,X-DTAS-SourceID";
            // Traced: key "k", then Time "100"; Checksum, Foo and SourceID add nothing; then
            // ProtocolVersion "1.3", giving "k1001.3".
            Assert.Equal(Sha1("k1001.3"), checksum("k", headers));
        }

        /// <summary>
        /// Sorting by SLF_Data makes the list comparisons independent of storage order.
        /// </summary>
        private static List<string> Rows(string view)
        {
            return TestDb.Table("SELECT SLF_Data FROM " + view + " ORDER BY SLF_Data").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
        }

        private static void Stage(string data)
        {
            // Writes a type-3 row straight into staging, as if an earlier pull had already filled
            // it.
            TestDb.Execute("INSERT INTO tb_WhitelistForSoDist_New (SLF_Type, SLF_Data, ScanAction) VALUES (3, @D, 0)", "@D", data);
        }

        [Fact]
        public void UnhandledWhitelistWaitsForTheConsole()
        {
            Stage("staged.example.test");
            BatchStandIns.SyncState = "unhandled";
            // The hub offers whitelist version "9", but while the state is unhandled, neither
            // staging nor the received version may change.
            s_.SetHub(new XElement[0], new[] { BatchStandIns.Report(1, 3, "newer.example.test", 0) }, "9", 100);

            Assert.Equal(true, s_.RunJob("SyncSo_Pull"));

            Assert.Equal("unhandled", BatchStandIns.SyncState);
            Assert.Equal(new[] { "staged.example.test" }, Rows("v_WhitelistForSoDist_New"));
            Assert.Equal("0", BatchStandIns.Config("m_iCalledorSoDist_edgeWhitelistLastReceivedVersion"));
        }

        [Fact]
        public void PerformedWhitelistIsSwitchedInAndStagingCleared()
        {
            Stage("handled.example.test");
            BatchStandIns.SyncState = "performed";

            // With the state performed, the staged rows become the live whitelist, staging empties
            // and the state returns to unfilled.
            Assert.Equal(true, s_.RunJob("SyncSo_Pull"));

            Assert.Equal(new[] { "handled.example.test" }, Rows("v_WhitelistForSoDist"));
            Assert.Empty(Rows("v_WhitelistForSoDist_New"));
            Assert.Equal("unfilled", BatchStandIns.SyncState);
        }

        [Fact]
        public void UnknownSyncStateStartsOver()
        {
            Stage("leftover.example.test");
            // A state the job does not recognise makes it clear the staged rows and reset to
            // unfilled.
            BatchStandIns.SyncState = "half-done";

            Assert.Equal(true, s_.RunJob("SyncSo_Pull"));

            Assert.Empty(Rows("v_WhitelistForSoDist_New"));
            Assert.Equal("unfilled", BatchStandIns.SyncState);
        }

        [Fact]
        public void FailedWhitelistPullIsRetriedOnTheNextRun()
        {
            XElement broken = BatchStandIns.Report(1, 3, "ok.example.test", 0);
            // Without its Type element the report fails mid-pull, so the job returns false, the
            // state stays syncing and version "7" is not recorded.
            broken.Element("Type").Remove();
            s_.SetHub(new XElement[0], new[] { broken }, "7", 100);

            Assert.Equal(false, s_.RunJob("SyncSo_Pull"));
            Assert.Equal("syncing", BatchStandIns.SyncState);
            Assert.Equal("0", BatchStandIns.Config("m_iCalledorSoDist_edgeWhitelistLastReceivedVersion"));
            // A page the interrupted pull had already stored is not kept beside the new pull.
            Stage("ok.example.test");

            // The retry must leave exactly one staged row and not duplicate the one the failed run
            // left behind.
            s_.SetHub(new XElement[0], new[] { BatchStandIns.Report(1, 3, "ok.example.test", 0) }, "7", 100);
            Assert.Equal(true, s_.RunJob("SyncSo_Pull"));
            Assert.Equal("unhandled", BatchStandIns.SyncState);
            Assert.Equal(new[] { "ok.example.test" }, Rows("v_WhitelistForSoDist_New"));
            Assert.Equal("7", BatchStandIns.Config("m_iCalledorSoDist_edgeWhitelistLastReceivedVersion"));
        }

        [Fact]
        public void BlacklistPagingStopsAtAPageTheConsoleRejects()
        {
            // The console's delegate rejects a report without data; the hub still has more pages.
            s_.SetHub(new[] { BatchStandIns.Report(1, 3, ""), BatchStandIns.Report(2, 3, "later.example.test") }, new XElement[0], "0", 1);

            // Runs on a task so that endless paging fails at the 60-second wait instead of hanging
            // the test run.
            Task<object> run = Task.Run(() => s_.RunJob("SyncSo_Pull"));

            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "pull kept paging");
            // An unchanged query ID and an empty tb_SuspiciousObjects show that the second page
            // was never fetched or stored.
            Assert.Equal("0", BatchStandIns.Config("m_iCalledorSoDist_edgeLastQueryId"));
            Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM tb_SuspiciousObjects")));
        }

        [Fact]
        public void ProfileNamedOutsideProductClassIsDropped()
        {
            string zip = Path.Combine(s_.Install, "TempProfiles", "escape.zip");
            // The product class "../../Escaped" contains parent-directory segments.
            Zip(zip, Entry("ProductInfo.xml", ProductInfo("../../Escaped", "1.0", "1", "en_US")));

            Assert.Equal(true, s_.RunJob("ProfileMerge"));

            // No folder may appear above or inside the install, and the zip still leaves
            // TempProfiles for TempProfileBackup.
            Assert.False(Directory.Exists(Path.Combine(s_.Install, "..", "Escaped")));
            Assert.False(Directory.Exists(Path.Combine(s_.Install, "Escaped")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(s_.Install, "TempProfiles")));
            Assert.True(File.Exists(Path.Combine(s_.Install, "TempProfileBackup", "escape.zip")));
        }

        [Fact]
        public void ProfileInAnotherLanguageIsFiledWithoutNames()
        {
            // A random suffix keeps the folder and L10n rows unique per run, so leftovers from
            // earlier runs cannot match.
            string type = "LANG" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Zip(Path.Combine(s_.Install, "TempProfiles", type + ".zip"), Profile(type, "2.0", "4", "de_DE", 9002, "Produkt"));

            Assert.Equal(true, s_.RunJob("ProfileMerge"));

            // The folder name is built from the inputs: "2.0", "4" and "de_DE" become
            // P2.0_M4_Lde_DE.
            Assert.True(File.Exists(Path.Combine(s_.Install, "ProductClass", type, "P2.0_M4_Lde_DE", "ProductInfo.xml")));
            // For this de_DE profile, no category-84 row with a null lang may be written for the
            // type.
            Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM L10nCALLEDOR WHERE category = 84 AND symbolic = @S AND lang IS NULL", "@S", type)));
        }
    }
}
