using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using AlmeZo.MileTia.RestfulServiceUtility;
using Newtonsoft.Json.Linq;

namespace TaggingExample
{
    /// <summary>
    /// Does the caller's part of the 006 library once: makes detection logs, runs the tagging loop
    /// (DDI, DDEI mail, DDEI URL and file batches) and then the detection-view, comment, ignore-rule,
    /// smart-search and column-setting jobs. Run it in the folder that scripts/start-006-standins.sh
    /// lays out (Orange.txt, whoisServer.txt, dnsServer.txt, Certificate/), with the connection
    /// string as its argument.
    /// </summary>
    class Program
    {
        const string TaggingServices = "whois:c1000t1440,orange:c500t30,ers:t5,rdns:t60";
        /// <summary>
        /// Account GUID used as the acting user in every call below.
        /// </summary>
        const string User = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

        static int Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            // Only warnings and errors are printed, so library logging does not bury the example's
            // output.
            log4net.LogManager.GetRepository().Threshold = log4net.Core.Level.Warn;
            // The first argument wins over DDM_CONNECTION_STRING.
            string connStr = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("DDM_CONNECTION_STRING");
            // Written before any tagging, since the lookup stubs read this file on each request.
            WriteLookups();
            // Rows are inserted on every run with no cleanup, so running again adds the same rows
            // again.
            MakeLogs(connStr);

            // The tagging loop: watermark, untagged batch, lookups, tagged rows, watermark, ignore rules.
            WebDetectionViewDataProvider dao = new WebDetectionViewDataProvider(connStr);
            dao.InitialTaggingWatermark();
            // Read once, before the mail batches, so all three DDEI batch reads get the same
            // value.
            long maxMailID = new EmailDetectionViewDataProvider(connStr).GetMaximumID();

            List<DDILog> ddi = dao.getUntaggedDDILogByBatch(100);
            DDIServiceManager ddiManager = new DDIServiceManager(true, TaggingServices, 1);
            ddiManager.setConnectionString(connStr);
            Report("DDI batch", ddiManager.query(ddi));
            dao.updateTaggedInformation(ddi);
            // Max throws on an empty list, so this run needs at least one untagged DDI log. The
            // watermark moves only after the tagged rows are stored.
            dao.updateDDILogWatermark(ddi.Max(l => l.SID));
            foreach (DDILog log in ddi)
                Console.WriteLine("  {0} {1}: host={2} owner={3} rdns={4} dest={5} registrar={6} registrant={7} created={8:yyyy-MM-dd}",
                    log.SID, log.URL, log.InterestedHost, log.HostOwner, log.ReverseDNS, log.Destination, log.Registrar, log.Registrant, log.CreatedDate);

            List<DDEILog> mail = dao.getUntaggedDDEILogByBatch(100, maxMailID);
            DDEIServiceManager mailManager = new DDEIServiceManager(TaggingServices, 1);
            mailManager.setConnectionString(connStr);
            Report("DDEI mail batch", mailManager.query(mail));
            dao.updateTaggedInformation(mail);
            // Same as above: the mail batch must not be empty.
            dao.updateDDEILogWatermark(mail.Max(l => l.SID));
            foreach (DDEILog log in mail)
                Console.WriteLine("  {0} relay {1}: ipRating={2} rdns={3} dest={4}", log.SID, log.RelayServerIP, log.IPRating, log.ReverseDNS, log.Destination);

            // The URL and file batches move no watermark.
            List<DDEIURLLog> urls = dao.getUntaggedDDEIURLLogByBatch(100, maxMailID);
            Report("DDEI URL batch", new DDEIURLServiceManager(TaggingServices, 1).query(urls));
            dao.updateTaggedInformation(urls);
            foreach (DDEIURLLog log in urls)
                Console.WriteLine("  {0} {1}: registrar={2} score={3}", log.SID, log.URL, log.Registrar, log.OverallScore);

            List<DDEIFileLog> files = dao.getUntaggedDDEIFileLogByBatch(100, maxMailID);
            Report("DDEI file batch", new DDEIFileServiceManager(1).query(files));
            dao.updateTaggedInformation(files);

            // The rule exists before the ignore rules are applied below. created is reused for the
            // second rule.
            int ruleID = new IgnoreRuleDataProvider().Create(connStr, 0, true, "shop.example.org", 2, User, "known shop", 0, out string created);
            dao.ApplyIgnoreRuleOnDDI();
            dao.ApplyIgnoreRuleOnDDEI();
            Console.WriteLine("Untagged DDI logs left: {0}", dao.getUntaggedDDILogByBatch(100).Count);

            // Web detection views.
            string start = string.Empty, end = string.Empty;
            JObject json = new JObject();
            dao.GetWebDetectionView(connStr, 24, 1, 10, ref start, ref end, true, true, true, true, "", "", "", "", "", "", "", "",
                "", "", "", "", "", "", "", "", "", "", "", "", "", -1, -1, -1, "", ref json);
            Show("Web view, all", json);
            // Each full view starts from a fresh JObject and an empty range.
            json = new JObject(); start = end = string.Empty;
            dao.GetWebDetectionView(connStr, 24, 1, 10, ref start, ref end, true, true, false, true, "", "", "", "", "", "", "", "",
                "", "", "Netherlands", "", "", "", "", "", "", "", "", "", "", -1, -1, -1, "", ref json);
            Show("Web view, destination Netherlands, ignored left out", json);
            json = new JObject(); start = end = string.Empty;
            dao.GetWebDetectionViewBySmartSearch(connStr, 24, 1, 10, ref start, ref end, true, true, true, true, "example.com", 0, 0, ref json);
            Show("Web smart search 'example.com'", json);
            // start and end keep what the previous call left in them, so the chunk, next-page and
            // export calls share that range.
            json = new JObject();
            dao.GetWebDetectionViewByChunkSmartSearch(connStr, 24, 2, ref start, ref end, true, true, true, true, "", 0, 0, 0, ref json, User);
            Show("Web chunk, first 2", json);
            // The first chunk's maxID anchors the next page and the export. The cast throws if the
            // key is absent.
            int maxID = (int)json["maxID"];
            json = new JObject();
            // The skip of 2 matches the chunk size of 2, giving the rows after the first chunk.
            dao.GetWebDetectionViewByChunkSmartSearch(connStr, 24, 2, ref start, ref end, true, true, true, true, "", maxID, 2,
                (int)DataProvider.QueryMode.PlaybackNextPage, ref json, User);
            Show("Web chunk, next 2", json);
            json = new JObject();
            dao.Export(connStr, ref start, ref end, true, true, true, true, "", maxID, ref json, User);
            Show("Web export", json);

            // Mail detection views.
            EmailDetectionViewDataProvider mailDao = new EmailDetectionViewDataProvider(connStr);
            json = new JObject(); start = end = string.Empty;
            mailDao.GetEmailDetectionView(connStr, 24, 1, 10, ref start, ref end, true, true, true, true, "", "", "", "", "", "", "",
                "", "", "", -1, "", "", "", -1, ref json);
            Show("Mail view, all", json);
            json = new JObject();
            mailDao.GetEmailDetectionViewByChunkSmartSearch(connStr, 24, 10, ref start, ref end, true, true, true, true, "billing", 0, 0, 0, ref json, User);
            Show("Mail chunk smart search 'billing'", json);
            json = new JObject(); start = end = string.Empty;
            mailDao.GetEmailDetectionViewBySmartSearch(connStr, 24, 1, 10, ref start, ref end, true, true, true, true, "", 0, 0, ref json);
            Show("Mail smart search", json);
            json = new JObject();
            mailDao.Export(connStr, ref start, ref end, true, true, true, true, "", 0, ref json, User);
            Show("Mail export", json);
            JArray detail = new JArray();
            // "mail-0001" is the instance ID inserted by MakeLogs.
            mailDao.GetEmailDetectionViewDetail(connStr, "mail-0001", 2, ref detail);
            Console.WriteLine("Mail detail (attachments): {0}", detail.ToString(Newtonsoft.Json.Formatting.None));
            Console.WriteLine("Mail maximum ID: {0}", maxMailID);

            // Comments and resolve state.
            long firstWeb = ddi[0].SID;
            dao.AddComment(connStr, firstWeb.ToString(), "Checked with the owner.", User);
            mailDao.AddComment(connStr, mail[0].SID.ToString(), "Relay is known.", User);
            json = new JObject();
            // The SID is narrowed to int for this call.
            dao.GetComments(connStr, 0, (int)firstWeb, ref json);
            Show("Comments of web log " + firstWeb, json);
            dao.UpdateResolveState(connStr, firstWeb.ToString(), 0, 1, User);
            Console.WriteLine("Resolve all mail logs: {0}", dao.ResolveAll(connStr, 1, 1, start, end, true, true, true, true, "", User));

            // Ignore rules.
            IgnoreRuleDataProvider rules = new IgnoreRuleDataProvider();
            // The empty-pattern rule is deleted again at the end of this block, so it does not
            // stay behind for later runs.
            int emptyRule = rules.Create(connStr, 0, true, "", 2, User, "matches everything", 0, out created);
            Console.WriteLine("Rule {0} created {1}; apply on demand: {2}", emptyRule, created, dao.ApplyIgnoreRule(connStr, 0, 0, User));
            rules.Update(connStr, ruleID.ToString(), false, 0, 1);
            json = new JObject();
            rules.ReadAll(connStr, 0, User, ref json);
            Show("Ignore rules", json);
            rules.Delete(connStr, emptyRule.ToString());

            // Smart-search criteria.
            SmartSearchDataProvider searches = new SmartSearchDataProvider(connStr);
            // The criterion is deleted again below, so runs leave none behind.
            int searchID = searches.CreateQuery(connStr, 0, "Shops", "shop", User);
            searches.UpdateQuery(connStr, searchID, "Shops (all)", "shop.", User);
            json = new JObject();
            searches.ReadAllQueries(connStr, 0, ref json);
            Show("Smart-search criteria", json);
            searches.DeleteQueries(connStr, searchID);

            // Column settings and product information.
            Console.WriteLine("Web columns: {0}", dao.GetCustomizeColumnSetting(connStr, User).ToString(Newtonsoft.Json.Formatting.None));
            mailDao.SetCustomizeColumnSetting(connStr, User, "{\"hiddenColumns\":[\"HeaderTo\"]}");
            Console.WriteLine("Mail columns: {0}", mailDao.GetCustomizeColumnSetting(connStr, User).ToString(Newtonsoft.Json.Formatting.None));
            Console.WriteLine("Product of web log {0}: {1}", firstWeb,
                string.Join(", ", dao.getProductInformation(connStr, firstWeb, User).Select(kv => kv.Key + "=" + kv.Value)));
            return 0;
        }

        static void Report(string name, QueryResult result)
        {
            Console.WriteLine("{0}: processed {1}, success {2}, fail {3}", name, result.ProcessedCount, result.ProcessedSuccess, result.ProcessedFail);
        }

        static void Show(string name, JObject json)
        {
            // Every view call must leave a "data" array in json; otherwise data is null and Count
            // throws.
            JArray data = (JArray)json["data"];
            // Removing data leaves only the remaining properties for the one-line summary.
            json.Remove("data");
            Console.WriteLine("{0}: {1} rows {2}", name, data.Count, json.ToString(Newtonsoft.Json.Formatting.None));
            foreach (JToken row in data)
                Console.WriteLine("  " + string.Join(" ", ((JObject)row).Properties().Where(p => (string)p.Value != string.Empty).Take(12).Select(p => p.Name + "=" + p.Value)));
        }

        /// <summary>
        /// The answers of the outside services (read by stubs/LookupStandIns on each request).
        /// </summary>
        static void WriteLookups()
        {
            // Json.NET accepts the single quotes here; ToString writes ordinary double-quoted
            // JSON.
            JObject lookups = JObject.Parse(@"{
  'whois': {
    'www.example.com': {'Registrar': 'Example Registrar, Inc.', 'Creation Date': '1995-08-14T04:00:00Z',
                        'Registrant Organization': 'Example Org', 'Registrant Country': 'US'},
    'shop.example.org': {'Registrar': 'Shop Names Ltd.', 'Creation Date': '2012-03-01T10:00:00Z',
                         'Registrant Organization': 'Shop Example', 'Registrant Country': 'DE'}},
  'ptr': {'198.51.100.7': ['web7.example.net'], '203.0.113.25': ['mx25.example.net', 'mail.example.net']},
  'ers': {'203.0.113.25': '127.0.0.2', '203.0.113.66': '127.1.0.2'},
  'orange': {'10.1.2.3': {'hostname': 'pc-0042', 'owner': 'A. Jones', 'unit': 'Finance',
                          'deviceType': 'Laptop', 'macAddress': '00:11:22:33:44:55'}}}");
            // Written to the working directory, replacing the previous file.
            File.WriteAllText("lookups.json", lookups.ToString());
        }

        /// <summary>
        /// Web logs, mail logs with an attachment and a URL, IP geography and product rows.
        /// </summary>
        static void MakeLogs(string connStr)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                Execute(conn, "INSERT INTO tb_DDM_IPCountry (IPFrom, IPTo, CountryName) VALUES (@a, @b, @c)", 3325256704L, 3325256959L, "Netherlands");
                Execute(conn, "INSERT INTO tb_DDM_IPCountry (IPFrom, IPTo, CountryName) VALUES (@a, @b, @c)", 3405803776L, 3405804031L, "Japan");
                Execute(conn, "INSERT INTO tb_DDM_ProductInfo (LoggedBy, ProductName, ProductVersion, ServerAddress) VALUES (@a, @b, @c, @d)",
                    "ddi-appliance-1", "Web inspection appliance", "5.8", "10.1.0.10");
                // Each row binds to @a..@e in order.
                object[][] web = {
                    new object[] { "10.1.2.3", "198.51.100.7", "http://www.example.com/login", "www.example.com", 4 },
                    new object[] { "10.1.2.3", "198.51.100.7", "http://www.example.com/pay", "www.example.com", 3 },
                    new object[] { "10.1.2.9", "198.51.100.99", "http://shop.example.org/cart", "shop.example.org", 2 } };
                foreach (object[] w in web)
                    Execute(conn, "INSERT INTO tb_WebDetectionLog (LoggedBy, SLF_InterestedIP, SLF_PeerIP, URL, DomainName, ECE_SeverityCode, ThreatName, URLDetectionType) " +
                        "VALUES ('ddi-appliance-1', @a, @b, @c, @d, @e, 'Phishing', 1)", w);
                Execute(conn, "INSERT INTO tb_MessageDetectionlog (LoggedBy, SLF_InstanceID, SLF_Sender, SLF_Recipient, SLF_Subject, SLF_RelayServerIP, SLF_SeverityLevel) " +
                    "VALUES ('ddei-1', @a, 'billing@example.net', 'ap@example.com', 'Invoice 42', @b, 3)", "mail-0001", "203.0.113.66");
                Execute(conn, "INSERT INTO tb_MessageDetectionlog (LoggedBy, SLF_InstanceID, SLF_Sender, SLF_Recipient, SLF_Subject, SLF_RelayServerIP, SLF_SeverityLevel) " +
                    "VALUES ('ddei-1', @a, 'news@example.org', 'all@example.com', 'News', @b, 1)", "mail-0002", "203.0.113.25");
                // Attached to the lowest-ID mail log in the table, which is mail-0001 only when
                // the table started empty. The URL below uses the same rule.
                Execute(conn, "INSERT INTO tb_MessageDetectionAttachment (LogID, SLF_FileName, SLF_AttachmentSHA1, SLF_SBXRiskLevel) " +
                    "SELECT MIN(ID), @a, @b, 3 FROM tb_MessageDetectionlog", "invoice.pdf.exe", "3395856ce81f2b7382dee72602f798b642f14140");
                Execute(conn, "INSERT INTO tb_MessageDetectionURL (LogID, SLF_URL, URLDetectionType, SLF_SBXRiskLevel) " +
                    "SELECT MIN(ID), @a, 2, 2 FROM tb_MessageDetectionlog", "http://shop.example.org/pay?invoice=42");
            }
        }

        static void Execute(SqlConnection conn, string sql, params object[] values)
        {
            using (SqlCommand command = new SqlCommand(sql, conn))
            {
                // Value i binds to @a + i, so the SQL must name @a, @b, ... in the order the
                // values are passed.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@" + (char)('a' + i), values[i]);
                command.ExecuteNonQuery();
            }
        }
    }
}
