/*
 * Checks the detection data providers against a live test database, one scenario per test. Each
 * test makes a fresh mark and puts it into the URLs, subjects and criteria it inserts, so searches
 * and filters only match that test's rows even though the database is shared. Rows are seeded
 * through DdmRows and TestDb, the provider under test is called, and the result is read back from
 * the filled JObject or by querying the tables directly. The tests share the LogTagging
 * collection, so xUnit runs them one after another and they never touch the same tables at the
 * same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlmeZo.MileTia.RestfulServiceUtility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.LogTagging
{
    /// <summary>
    /// The database jobs of the 006 data providers, through the SQL Server stand-in: the tagging
    /// loop, the web and mail views, comments and resolve state, ignore rules, smart-search
    /// criteria, column settings and product info, and the SQL error mapping.
    /// </summary>
    [Collection("LogTagging")]
    public class DetectionDataTests
    {
        /// <summary>
        /// Acts as the creator and owner id for comments, ignore rules and searches, and ReadAll
        /// only returns rules filed under it.
        /// </summary>
        private const string User = "0f8fad5b-d9cb-469f-a165-70867728950e";
        private static readonly string Conn = TestDb.ConnectionString;
        private readonly WebDetectionViewDataProvider web = new WebDetectionViewDataProvider(Conn);
        private readonly EmailDetectionViewDataProvider mail = new EmailDetectionViewDataProvider(Conn);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own mark; the "N"
        /// format is 32 hex digits with no hyphens.
        /// </summary>
        private readonly string mark = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Returns 0 both when no state row exists and when the stored state is 0, so an assert of
        /// 0 cannot tell the two apart.
        /// </summary>
        private static int State(int category, long id)
        {
            object state = TestDb.Scalar("SELECT State FROM tb_DDM_DetectionState WHERE Category = @c AND LogID = @id", "@c", category, "@id", id);
            return state == null ? 0 : Convert.ToInt32(state);
        }

        [Fact]
        public void TaggingLoopWritesTagsMovesTheWatermarkAndAppliesIgnoreRules()
        {
            web.InitialTaggingWatermark();
            long kept = DdmRows.WebLog("10.1.2.3", "198.51.100.7", "http://www.example.com/" + mark, 4);
            long ignored = DdmRows.WebLog("10.1.2.4", "198.51.100.8", "http://ignored.example.net/" + mark, 2);
            long mailID = DdmRows.MailLog("i-" + mark, mark, "203.0.113.25", 3);
            TestDb.Execute("INSERT INTO tb_MessageDetectionAttachment (LogID, SLF_FileName, SLF_AttachmentSHA1, SLF_SBXRiskLevel) VALUES (@id, 'a.exe', @sha1, 3)",
                "@id", mailID, "@sha1", mark.Substring(0, 32));
            TestDb.Execute("INSERT INTO tb_MessageDetectionURL (LogID, SLF_URL, URLDetectionType, SLF_SBXRiskLevel) VALUES (@id, @url, 2, 1)",
                "@id", mailID, "@url", "http://www.example.com/" + mark);

            // A batch of up to 1000 is read, and Single picks out this test's row, so other
            // untagged rows in the batch do no harm.
            List<DDILog> batch = web.getUntaggedDDILogByBatch(1000);
            DDILog log = batch.Single(l => l.SID == kept);
            Assert.Equal(new object[] { "10.1.2.3", "198.51.100.7", "http://www.example.com/" + mark, 4 },
                new object[] { log.QueryInternalIP, log.QueryExternalIP, log.QueryURL, log.ECESeverityCode });
            new DDIServiceManager(false, "", 1).query(batch);
            log.ReverseDNS = "web7.example.net";
            Assert.True(web.updateTaggedInformation(batch));
            web.updateDDILogWatermark(batch.Max(l => l.SID));

            Assert.DoesNotContain(web.getUntaggedDDILogByBatch(1000), l => l.SID == kept);
            Assert.Equal("web7.example.net", TestDb.Scalar("SELECT ReverseDNS FROM tb_DDM_3rdPartyTagging WHERE Category = 0 AND SID = @id", "@id", kept));
            Assert.Equal(4, Convert.ToInt32(TestDb.Scalar("SELECT OverallScore FROM tb_DDM_3rdPartyTagging WHERE Category = 0 AND SID = @id", "@id", kept)));

            long maxMailID = mail.GetMaximumID();
            Assert.Equal(mailID, maxMailID);
            // The same maximum ID is passed to the log, file and URL batch reads, and each one
            // returns the part of the message it covers.
            DDEILog mailLog = web.getUntaggedDDEILogByBatch(1000, maxMailID).Single(l => l.SID == mailID);
            Assert.Equal(new object[] { "203.0.113.25", 3 }, new object[] { mailLog.QueryExternalIP, mailLog.Severity });
            Assert.Equal(3, web.getUntaggedDDEIFileLogByBatch(1000, maxMailID).Single(l => l.FileSHA1 == mark.Substring(0, 32)).RiskLevel);
            Assert.Single(web.getUntaggedDDEIURLLogByBatch(1000, maxMailID), l => l.QueryURL == "http://www.example.com/" + mark);

            string created;
            // An enabled category 0 rule whose criteria match only the ignored row's host; its
            // creation time is not used here.
            new IgnoreRuleDataProvider().Create(Conn, 0, true, "ignored.example.net/" + mark, 2, User, "test", 0, out created);
            web.ApplyIgnoreRuleOnDDI();
            // The ignored row takes state 2, the same value given as the rule's fifth argument,
            // while the row the rule does not match stays at 0.
            Assert.Equal(2, State(0, ignored));
            Assert.Equal(0, State(0, kept));

            // A watermark past the Int32 range is stored as it is.
            long watermark = Convert.ToInt64(TestDb.Scalar("SELECT Watermark FROM tb_DDM_TaggingWatermark WHERE Category = 1"));
            web.updateDDEILogWatermark(3000000000L);
            Assert.Equal(3000000000L, Convert.ToInt64(TestDb.Scalar("SELECT Watermark FROM tb_DDM_TaggingWatermark WHERE Category = 1")));
            web.updateDDEILogWatermark(watermark);
        }

        [Fact]
        public void WebViewsFilterSearchPageInChunksAndExport()
        {
            // All three URLs carry the mark, so the smart searches below find exactly these rows,
            // with the newest first.
            long[] ids = { DdmRows.WebLog("10.1.2.3", "198.51.100.7", "http://a.example.com/" + mark, 4),
                           DdmRows.WebLog("10.1.2.5", "198.51.100.8", "http://b.example.com/" + mark, 3),
                           DdmRows.WebLog("10.1.2.6", "198.51.100.9", "http://c.example.com/" + mark, 3) };
            TestDb.Execute("INSERT INTO tb_DDM_3rdPartyTagging (SID, Category, InterestedHost, OverallScore) VALUES (@id, 0, @host, 3)", "@id", ids[1], "@host", "pc-" + mark);
            string start = string.Empty, end = string.Empty;

            JObject json = new JObject();
            // Covers 24 hours, page 1, page size 10, with "pc-" + mark in the host filter slot and
            // -1 in the integer filters.
            web.GetWebDetectionView(Conn, 24, 1, 10, ref start, ref end, true, true, true, true, "", "", "pc-" + mark, "", "", "", "", "",
                "", "", "", "", "", "", "", "", "", "", "", "", "", -1, -1, -1, "", ref json);
            Assert.Equal(ids[1].ToString(), (string)json["data"].Single()["ID"]);
            // The counts come back as strings, not numbers.
            Assert.Equal(new[] { "1", "1", "10" }, new[] { (string)json["totalCount"], (string)json["pageIndex"], (string)json["pageSize"] });
            Assert.Equal(start, (string)json["startDate"]);
            Assert.NotEqual(string.Empty, start);

            json = new JObject();
            start = end = string.Empty;
            // With a page size of 2 over three matches, totalCount is 3, the page holds 2 rows,
            // and the newest row comes first.
            web.GetWebDetectionViewBySmartSearch(Conn, 24, 1, 2, ref start, ref end, true, true, true, true, mark, 0, 0, ref json);
            Assert.Equal("3", (string)json["totalCount"]);
            Assert.Equal(2, ((JArray)json["data"]).Count);
            Assert.Equal(ids[2].ToString(), (string)json["data"][0]["ID"]);
            json = new JObject();
            // start and end are not reset, so this call reuses the range from the previous one.
            // The 7 passed in is echoed back as totalCount instead of being recounted, and page 2
            // of size 2 over three rows leaves only ids[0].
            web.GetWebDetectionViewBySmartSearch(Conn, 24, 2, 2, ref start, ref end, true, true, true, true, mark, 7, 1, ref json);
            Assert.Equal("7", (string)json["totalCount"]);
            Assert.Equal(ids[0].ToString(), (string)json["data"].Single()["ID"]);

            json = new JObject();
            web.GetWebDetectionViewByChunkSmartSearch(Conn, 24, 2, ref start, ref end, true, true, true, true, mark, 0, 0, 0, ref json, User);
            // The highest ID of the first chunk is kept so that later chunks are capped at it.
            int maxID = (int)json["maxID"];
            Assert.True(maxID >= ids[2]);
            List<string> seen = json["data"].Select(r => (string)r["ID"]).ToList();
            DdmRows.WebLog("10.1.2.7", "198.51.100.10", "http://d.example.com/" + mark, 1);
            json = new JObject();
            web.GetWebDetectionViewByChunkSmartSearch(Conn, 0, 2, ref start, ref end, true, true, true, true, mark, maxID, 2, 1, ref json, User);
            seen.AddRange(json["data"].Select(r => (string)r["ID"]));
            // Taken together, the two chunks give all three seeded rows once each, from newest to
            // oldest.
            Assert.Equal(ids.Reverse().Select(i => i.ToString()), seen);

            json = new JObject();
            // An export with maxID returns all three rows at once and has no totalCount field.
            web.Export(Conn, ref start, ref end, true, true, true, true, mark, maxID, ref json, User);
            Assert.Equal(3, ((JArray)json["data"]).Count);
            Assert.Null(json["totalCount"]);
        }

        [Fact]
        public void MailViewsCarryTheCustomisedColumnsAndDetails()
        {
            long first = DdmRows.MailLog("i1-" + mark, "Invoice " + mark, "203.0.113.66", 4);
            long second = DdmRows.MailLog("i2-" + mark, "News " + mark, "203.0.113.25", 1);
            // Only the first mail gets a tagging row and an attachment, so the customized data and
            // the detail below can be traced to it.
            TestDb.Execute("INSERT INTO tb_DDM_3rdPartyTagging (SID, Category, ReverseDNS, IPRating, OverallScore) VALUES (@id, 1, 'mx66.example.net', 2, 4)", "@id", first);
            TestDb.Execute("INSERT INTO tb_MessageDetectionAttachment (LogID, SLF_FileName, SLF_AttachmentSHA1, SLF_SBXRiskLevel) VALUES (@id, 'invoice.exe', 'ab12', 3)", "@id", first);
            string start = string.Empty, end = string.Empty;

            JObject json = new JObject();
            // The filter on the "Invoice " + mark subject matches the first mail and not the
            // second.
            mail.GetEmailDetectionView(Conn, 24, 1, 10, ref start, ref end, true, true, true, true, "", "", "", "", "", "", "Invoice " + mark,
                "", "", "", -1, "", "", "", -1, ref json);
            Assert.Equal(first.ToString(), (string)json["data"].Single()["ID"]);
            Assert.Equal("1", (string)json["totalCount"]);
            // The ReverseDNS from the tagging row is returned in customizedData, keyed by the log
            // ID.
            Assert.Contains(json["customizedData"], r => (string)r["ID"] == first.ToString() && (string)r["ReverseDNS"] == "mx66.example.net");
            Assert.IsType<JArray>(json["customizedUpdateTime"]);

            json = new JObject();
            // The chunk lists the newer mail first, and for this 24-hour range the granularity row
            // reads "hour".
            mail.GetEmailDetectionViewByChunkSmartSearch(Conn, 24, 10, ref start, ref end, true, true, true, true, mark, 0, 0, 0, ref json, User);
            Assert.Equal(new[] { second.ToString(), first.ToString() }, json["data"].Select(r => (string)r["ID"]));
            Assert.Equal("hour", (string)json["granularity"].Single()["Granularity"]);
            Assert.True((int)json["maxID"] >= second);

            json = new JObject();
            // With maxID 0, both of the test's mails are exported.
            mail.Export(Conn, ref start, ref end, true, true, true, true, mark, 0, ref json, User);
            Assert.Equal(2, ((JArray)json["data"]).Count);

            JArray detail = new JArray();
            mail.GetEmailDetectionViewDetail(Conn, "i1-" + mark, 2, ref detail);
            Assert.Equal("invoice.exe", (string)detail.Single()["FileName"]);
            Assert.True(mail.GetMaximumID() >= second);
        }

        [Fact]
        public void CommentsAndResolveStateAreKeptPerCategory()
        {
            long webID = DdmRows.WebLog("10.1.2.3", "198.51.100.7", "http://www.example.com/" + mark, 2);
            long mailID = DdmRows.MailLog("i-" + mark, "Resolve " + mark, "203.0.113.25", 1);

            // AddComment takes the log ID as a string, while GetComments below takes a category (0
            // for web, 1 for mail) and an int ID.
            web.AddComment(Conn, webID.ToString(), "web " + mark, User);
            mail.AddComment(Conn, mailID.ToString(), "mail " + mark, User);
            JObject json = new JObject();
            web.GetComments(Conn, 0, (int)webID, ref json);
            Assert.Equal("web " + mark, (string)json["data"].Single()["Comment"]);
            json = new JObject();
            web.GetComments(Conn, 1, (int)mailID, ref json);
            Assert.Equal(new[] { "mail " + mark, User }, new[] { (string)json["data"].Single()["Comment"], (string)json["data"].Single()["Creator"] });

            // An empty ID list changes nothing, and the call returns 0.
            Assert.Equal(0, web.UpdateResolveState(Conn, string.Empty, 0, 1, User));
            web.UpdateResolveState(Conn, webID.ToString(), 0, 1, User);
            Assert.Equal(1, State(0, webID));

            // ResolveAll returns 0 even though it sets the matching mail to state 3, so its return
            // value is a status code and not a row count.
            Assert.Equal(0, web.ResolveAll(Conn, 1, 3, "", "", true, true, true, true, "Resolve " + mark, User));
            Assert.Equal(3, State(1, mailID));
        }

        [Fact]
        public void IgnoreRulesAreCreatedReadUpdatedDeletedAndApplied()
        {
            IgnoreRuleDataProvider rules = new IgnoreRuleDataProvider();
            string created;
            // Create returns the new rule ID and gives back the creation time as a string, which
            // must fall within the last hour.
            int id = rules.Create(Conn, 0, true, "rule-" + mark, 2, User, "comment " + mark, 1, out created);
            Assert.True(DateTime.Parse(created) > DateTime.Now.AddHours(-1));
            int other = rules.Create(Conn, 0, false, "other-" + mark, 2, "6fa459ea-ee8a-3ca4-894e-db77e160355e", "", 0, out created);

            JObject json = new JObject();
            rules.ReadAll(Conn, 0, User, ref json);
            JToken rule = json["data"].Single(r => (string)r["ID"] == id.ToString());
            Assert.Equal(new[] { "rule-" + mark, "comment " + mark, "1" }, new[] { (string)rule["Criteria"], (string)rule["Comment"], (string)rule["ApplyMode"] });
            // Only the rules of the category and the user are read.
            Assert.DoesNotContain(json["data"], r => (string)r["ID"] == other.ToString());

            // After this update the asserts read Category 1, ApplyMode 0 and Enabled false, which
            // is why the rule is now read under category 1.
            rules.Update(Conn, id.ToString(), false, 1, 0);
            json = new JObject();
            rules.ReadAll(Conn, 1, User, ref json);
            rule = json["data"].Single(r => (string)r["ID"] == id.ToString());
            Assert.Equal(new[] { "1", "0" }, new[] { (string)rule["Category"], (string)rule["ApplyMode"] });
            // Enabled may come back as "0" or as "False", so either form is accepted.
            Assert.Contains((string)rule["Enabled"], new[] { "0", "False" });

            // A rule without criteria would ignore every log: applying it reports a failure.
            int empty = rules.Create(Conn, 0, true, "", 2, User, "", 0, out created);
            Assert.Equal(-1, web.ApplyIgnoreRule(Conn, 0, 0, User));
            // Delete takes the IDs as one comma-separated string, such as "12,13,14".
            rules.Delete(Conn, id + "," + empty + "," + other);
            Assert.Equal(0, web.ApplyIgnoreRule(Conn, 0, 0, User));
            json = new JObject();
            rules.ReadAll(Conn, 0, User, ref json);
            Assert.DoesNotContain(json["data"], r => (string)r["ID"] == id.ToString() || (string)r["ID"] == empty.ToString());
        }

        [Fact]
        public void SmartSearchCriteriaAreCreatedReadUpdatedAndDeleted()
        {
            SmartSearchDataProvider searches = new SmartSearchDataProvider(Conn);
            int id = searches.CreateQuery(Conn, 1, "name " + mark, "criteria " + mark, User);

            // The update returns 1 for the existing query and 0 for int.MaxValue, an ID that
            // matches no row.
            Assert.Equal(1, searches.UpdateQuery(Conn, id, "renamed " + mark, "shop " + mark, User));
            Assert.Equal(0, searches.UpdateQuery(Conn, int.MaxValue, "none", "none", User));
            JObject json = new JObject();
            searches.ReadAllQueries(Conn, 1, ref json);
            JToken row = json["data"].Single(r => (string)r["ID"] == id.ToString());
            Assert.Equal(new[] { "renamed " + mark, "shop " + mark, User }, new[] { (string)row["Name"], (string)row["Criteria"], (string)row["UpdateBy"] });
            json = new JObject();
            // The query was saved under category 1, so the category 0 list must not include it.
            searches.ReadAllQueries(Conn, 0, ref json);
            Assert.DoesNotContain(json["data"], r => (string)r["ID"] == id.ToString());

            searches.DeleteQueries(Conn, id);
            json = new JObject();
            searches.ReadAllQueries(Conn, 1, ref json);
            Assert.DoesNotContain(json["data"], r => (string)r["ID"] == id.ToString());
        }

        [Fact]
        public void ColumnSettingsArePerUserAndViewAndProductInfoFollowsTheLog()
        {
            // A new user has no saved settings, so the default is an empty hiddenColumns array.
            string user = Guid.NewGuid().ToString();
            Assert.Equal(new JArray(), web.GetCustomizeColumnSetting(Conn, user)["hiddenColumns"]);
            // The settings are passed as a JSON string, and a successful save returns 0.
            Assert.Equal(0, web.SetCustomizeColumnSetting(Conn, user, "{\"hiddenColumns\":[\"MACAddress\"]}"));
            Assert.Equal("MACAddress", (string)web.GetCustomizeColumnSetting(Conn, user)["hiddenColumns"][0]);
            // The hidden column saved for the web view does not show up in the mail view's
            // settings for the same user.
            Assert.Equal(new JArray(), mail.GetCustomizeColumnSetting(Conn, user)["hiddenColumns"]);

            // Deleting first keeps a rerun from leaving duplicate product rows behind.
            TestDb.Execute("DELETE FROM tb_DDM_ProductInfo WHERE LoggedBy IN ('ddi-test', 'ddei-test')");
            TestDb.Execute("INSERT INTO tb_DDM_ProductInfo (LoggedBy, ProductName, ProductVersion, ServerAddress) VALUES ('ddi-test', 'Inspector', '5.8', '10.1.0.10')");
            long webID = DdmRows.WebLog("10.1.2.3", "198.51.100.7", "http://www.example.com/" + mark, 2);
            Dictionary<string, string> product = web.getProductInformation(Conn, webID, user);
            Assert.Equal(new[] { "Inspector", "5.8" }, new[] { product["ProductName"], product["ProductVersion"] });
            Assert.Empty(mail.getProductInformation(Conn, DdmRows.MailLog("p-" + mark, mark, "203.0.113.25", 1), user));
        }

        [Fact]
        public void DateConversionErrorsBecomeOperationFailures()
        {
            // "yesterday" cannot be converted to a date, which makes both smart searches fail.
            string start = "yesterday", end = string.Empty;
            JObject json = new JObject();

            RestfulServiceException webError = Assert.Throws<RestfulServiceException>(() =>
                web.GetWebDetectionViewBySmartSearch(Conn, 0, 1, 10, ref start, ref end, true, true, true, true, "", 0, 0, ref json));
            RestfulServiceException mailError = Assert.Throws<RestfulServiceException>(() =>
                mail.GetEmailDetectionViewBySmartSearch(Conn, 0, 1, 10, ref start, ref end, true, true, true, true, "", 0, 0, ref json));

            // Both failures carry response code -3, but the web provider reports EDB_UNAVAILABLE
            // while the mail provider reports DB_ERROR along with a message that is not empty.
            Assert.Equal(new[] { -3, -3 }, new[] { webError.ResponseCode, mailError.ResponseCode });
            JObject webBody = JObject.Parse(webError.Message), mailBody = JObject.Parse(mailError.Message);
            Assert.Equal(new[] { "1", "EDB_UNAVAILABLE" }, new[] { (string)webBody["Result"], (string)webBody["ErrorCode"] });
            Assert.Equal(new[] { "1", "DB_ERROR" }, new[] { (string)mailBody["Result"], (string)mailBody["ErrorCode"] });
            Assert.NotEqual(string.Empty, (string)mailBody["ErrorMsg"]);
        }
    }
}
