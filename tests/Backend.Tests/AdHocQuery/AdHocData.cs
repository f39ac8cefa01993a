using System;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;

namespace Backend.Tests.AdHocQuery
{
    /// <summary>The sample UI metadata, mapping schema and string files of 001, and query documents on its Entity view.</summary>
    static class AdHocData
    {
        /// <summary>
        /// Paths resolve under the repository root, so the tests need the 001 sample data folder
        /// and do not depend on the working directory.
        /// </summary>
        public static string File(string name)
        {
            return Path.Combine(TestDb.RepoRoot, "001_AlmeZo", "data", name);
        }

        public static TSQLQueryCommandCreator Creator()
        {
            return new TSQLQueryCommandCreator(File("UIMeta.xml"), File("AdHocQueryXSD.xsd"));
        }

        public static UITranslator Translator()
        {
            return new UITranslator(File("UIMeta.xml"), File("StringTable.xml"), File("IDMapping.xml"));
        }

        /// <summary>
        /// Each document gets a fresh user guid, so a view saved by one test has an owner no other
        /// test shares. Select fields are added in the order given.
        /// </summary>
        public static QueryDocWrapper Doc(params string[] fields)
        {
            QueryDocWrapper doc = new QueryDocWrapper();
            doc.ViewID = "Entity";
            doc.UserGuid = Guid.NewGuid().ToString();
            foreach (string f in fields) doc.AddSelectField(f);
            return doc;
        }

        public static Criterion Criterion(string field, string op, string match, params string[] values)
        {
            Criterion c = new Criterion();
            c.Guid = Guid.NewGuid().ToString();
            c.FieldId = field;
            c.OperatorID = op;
            c.MatchCondition = match;
            c.SetValue(values);
            return c;
        }

        /// <summary>Three endpoints whose host names start with a fresh prefix; returns the prefix.</summary>
        public static string SeedEntities(out string[] ids)
        {
            // Eight hex digits of a new guid make the prefix unique per call, so begin-with and
            // equality criteria on it match only the rows this call inserts. No rows are removed
            // here.
            string prefix = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ids = new string[3];
            for (int i = 0; i < 3; i++)
            {
                ids[i] = Guid.NewGuid().ToString();
                // Status is i % 2, so prefix-0 and prefix-2 have status 0 and prefix-1 has status
                // 1. The query and serializer tests rely on this.
                TestDb.Execute("INSERT INTO tb_EntityInfo (EntityID, HostName, IPAddress, ConnectionStatus, LastSeen) VALUES (@id, @name, @ip, @status, @seen)",
                    "@id", ids[i], "@name", prefix + "-" + i, "@ip", "10.9.0." + i, "@status", i % 2, "@seen", new DateTime(2026, 3, 7, 14, 5, 9));
            }
            return prefix;
        }
    }

    /// <summary>
    /// The host's connection string, as the web application hands it to CustomViewTable.
    /// </summary>
    class TestConnectionString : IConnectionString
    {
        public string ConnStrKey { get { return "db_CMConnectionString"; } }

        public string GetConnectionString(string key, out string providerName)
        {
            // The key is ignored, so every key gives the test database with the same provider.
            providerName = "System.Data.SqlClient";
            return TestDb.ConnectionString;
        }

        public string GetConnectionString(out string providerName)
        {
            return GetConnectionString(ConnStrKey, out providerName);
        }
    }
}
