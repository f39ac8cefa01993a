using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using Xunit;

namespace Backend.Tests.AdHocQuery
{
    public class ResultSerializerTests
    {
        /// <summary>
        /// Row 1 holds a quote, an ampersand and angle brackets. The rows also cover a null date
        /// and a bool that is true, false and null. Status 2 and 1 are translated to display text.
        /// </summary>
        static DataTable Result()
        {
            DataTable table = new DataTable("Entity");
            table.Columns.Add("Entity_HostName", typeof(string));
            table.Columns.Add("Entity_Status", typeof(int));
            table.Columns.Add("Entity_LastSeen", typeof(DateTime));
            table.Columns.Add("Entity_Managed", typeof(bool));
            table.Rows.Add("say \"hi\" & <bye>", 2, new DateTime(2026, 3, 7, 14, 5, 9), true);
            table.Rows.Add("PC-2", 1, DBNull.Value, false);
            table.Rows.Add("PC-3", 1, DBNull.Value, DBNull.Value);
            return table;
        }

        [Fact]
        public void QueryResultIsWrittenAsCsvAndXmlFiles()
        {
            string[] ids;
            string prefix = AdHocData.SeedEntities(out ids);
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName", "Entity_Status");
            doc.AddCriterion(AdHocData.Criterion("Entity_HostName", "OP_EQUAL", "AND", prefix + "-1"));
            QueryCommand cmd = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);
            UITranslator translator = AdHocData.Translator();
            // With encoding off the translator returns raw text, so the XML writer must escape it
            // exactly once.
            translator.SetXmlEncode(false);
            string csv = Path.GetTempFileName(), xml = Path.GetTempFileName();

            new QueryCommandExecutor().DoSerializedQuery(cmd, new ResultCSVSerializer(csv, "Entity", translator));
            new QueryCommandExecutor().DoSerializedQuery(cmd, new ResultXMLSerializer(xml, "Entity", translator));

            // The CSV file is UTF-16, tab-separated, with CRLF rows and a leading row number
            // column "#". Text is quoted and the status is translated.
            Assert.Equal("#\tHost Name\tStatus\r\n1\t\"" + prefix + "-1\"\tOnline\r\n", File.ReadAllText(csv, Encoding.Unicode));
            XmlDocument x = new XmlDocument();
            x.Load(xml);
            Assert.Equal("Endpoints", x.SelectSingleNode("/QueryResults/VIEW/@DisplayName").Value);
            Assert.Equal("Online", x.SelectSingleNode("/QueryResults/VIEW/ITEM/FIELD[@DisplayName='Status']").InnerText);
        }

        [Fact]
        public void CsvQuotesTextDoublesQuotesAndFormatsDatesAndBooleans()
        {
            string csv = Path.GetTempFileName(), blacklist = Path.GetTempFileName();
            UITranslator translator = AdHocData.Translator();
            translator.SetXmlEncode(false);

            new ResultCSVSerializer(csv, "Entity", translator).serialize(Result().CreateDataReader());
            // ExportBlacklistInfo is another view, and its dates must come out in the same format.
            new ResultCSVSerializer(blacklist, "ExportBlacklistInfo", translator).serialize(Result().CreateDataReader());

            string[] lines = File.ReadAllText(csv, Encoding.Unicode).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Entity_Managed has no display name, so its column id is written unchanged.
            Assert.Equal("#\tHost Name\tStatus\tLast Seen\tEntity_Managed", lines[0]);
            // Embedded quotes are doubled. The translated status is unquoted, while dates and
            // bools are quoted. Bools are written as 1 or 0, and null as "".
            Assert.Equal("1\t\"say \"\"hi\"\" & <bye>\"\tUnknown & unreachable\t\"03/07/2026 14:05:09\"\t\"1\"", lines[1]);
            Assert.Equal("2\t\"PC-2\"\tOnline\t\"\"\t\"0\"", lines[2]);
            Assert.Equal("3\t\"PC-3\"\tOnline\t\"\"\t\"\"", lines[3]);
            Assert.Contains("\"03/07/2026 14:05:09\"", File.ReadAllText(blacklist, Encoding.Unicode));
        }

        [Fact]
        public void XmlEscapesTextOnceAndFormatsDatesWithTheResourceFormat()
        {
            string xml = Path.GetTempFileName();
            UITranslator translator = AdHocData.Translator();
            translator.SetXmlEncode(false);

            new ResultXMLSerializer(xml, "Entity", translator).serialize(Result().CreateDataReader());

            XmlDocument x = new XmlDocument();
            x.Load(xml);
            XmlNodeList first = x.SelectNodes("/QueryResults/VIEW/ITEM[1]/FIELD");
            Assert.Equal("say \"hi\" & <bye>", first[0].InnerText);
            Assert.Equal("Unknown & unreachable", first[1].InnerText);
            // The date format comes from the resource: month/day/year with a 24-hour time.
            Assert.Equal("03/07/2026 14:05:09", first[2].InnerText);
            Assert.Equal("1", first[3].InnerText);
            // A null date gives an empty element, not a missing one.
            Assert.Equal("", x.SelectNodes("/QueryResults/VIEW/ITEM[2]/FIELD")[2].InnerText);
        }
    }
}
