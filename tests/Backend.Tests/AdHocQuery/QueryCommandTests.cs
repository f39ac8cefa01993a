using System.Data;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using Xunit;

namespace Backend.Tests.AdHocQuery
{
    public class QueryCommandTests
    {
        [Fact]
        public void BuildsCountsAndRunsAViewWithCriteriaAndOrdering()
        {
            string[] ids;
            // Seeding leaves status 0 on prefix-0 and prefix-2 only, so both criteria match two
            // rows, and DESC gives prefix-2 before prefix-0.
            string prefix = AdHocData.SeedEntities(out ids);
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName", "Entity_Status");
            doc.AddCriterion(AdHocData.Criterion("Entity_HostName", "OP_BEGIN_WITH", "AND", prefix));
            doc.AddCriterion(AdHocData.Criterion("Entity_Status", "OP_EQUAL", "AND", "0"));
            doc.OrderByClause = "Entity_HostName DESC";

            QueryCommand cmd = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);
            QueryCommandExecutor executor = new QueryCommandExecutor();
            DataTable table;
            executor.DoDirectQuery(cmd, out table);

            Assert.Equal(2, executor.GetRecordCount(cmd));
            Assert.Equal(new[] { prefix + "-2", prefix + "-0" }, table.Rows.Cast<DataRow>().Select(r => (string)r["Entity_HostName"]).ToArray());
        }

        [Fact]
        public void OperatorsTakeTheirOperandsAsParametersJoinedByTheMatchCondition()
        {
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName");
            doc.AddCriterion(AdHocData.Criterion("Entity_Status", "OP_BETWEEN", "AND", "1", "2"));
            doc.AddCriterion(AdHocData.Criterion("Entity_IPAddress", "OP_IN", "OR", "10.0.0.1", "10.0.0.2", "10.0.0.3"));

            QueryCommand cmd = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);

            // Parameters are numbered across criteria in order: BETWEEN takes @QP0 and @QP1, and
            // IN takes @QP2 to @QP4. The first criterion's AND is not written, and the second's OR
            // joins it to the first.
            Assert.EndsWith("WHERE   [ConnectionStatus] BETWEEN @QP0 AND @QP1 OR [IPAddress] IN (@QP2, @QP3, @QP4)", cmd.CommandText);
            Assert.Equal(new object[] { "1", "2", "10.0.0.1", "10.0.0.2", "10.0.0.3" }, Enumerable.Range(0, cmd.Params.Count).Select(i => cmd.Params[i].ParamValue).ToArray());
            // The parameter type follows the field, so ConnectionStatus gives Int32 even though
            // the value is the string "1".
            Assert.Equal(DbType.Int32, cmd.Params[0].ParamType);
        }

        [Fact]
        public void LikeOperandsMatchWhatTheUserTypedLiterally()
        {
            string[] ids;
            string prefix = AdHocData.SeedEntities(out ids);
            // Row 1's host name now holds the LIKE wildcards _ and %. It must match literally, and
            // it is the only row returned.
            TestDb.Execute("UPDATE tb_EntityInfo SET HostName = @name WHERE EntityID = @id", "@name", prefix + "_50%", "@id", ids[1]);
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName");
            doc.AddCriterion(AdHocData.Criterion("Entity_HostName", "OP_CONTAIN", "AND", prefix + "_50%"));

            QueryCommand cmd = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);
            DataTable table;
            new QueryCommandExecutor().DoDirectQuery(cmd, out table);

            // OP_CONTAIN wraps the operand in % and escapes _ and % with '!': prefix_50% becomes
            // %prefix!_50!%%.
            Assert.Equal("%" + prefix + "!_50!%%", cmd.Params[0].ParamValue);
            Assert.Equal(prefix + "_50%", Assert.Single(table.Rows.Cast<DataRow>()).ItemArray[0]);
        }

        [Fact]
        public void BracesAreParenthesisedAndJoinedByTheirMatch()
        {
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName");
            // Inside a brace the first criterion's match is not written. Between braces the second
            // brace's Match (OR) joins them, and the first brace's Match is not written.
            Brace first = new Brace();
            first.CriteriaList.Add(AdHocData.Criterion("Entity_Status", "OP_EQUAL", "AND", "1"));
            first.CriteriaList.Add(AdHocData.Criterion("Entity_HostName", "OP_EQUAL", "OR", "a"));
            Brace second = new Brace();
            second.Match = CriteriaMatchCondition.OR;
            second.CriteriaList.Add(AdHocData.Criterion("Entity_IPAddress", "OP_EQUAL", "AND", "b"));
            doc.BraceList.Add(first);
            doc.BraceList.Add(second);

            QueryCommand cmd = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);

            Assert.EndsWith("WHERE  (  [ConnectionStatus] = @QP0 OR [HostName] = @QP1)OR (  [IPAddress] = @QP2)", cmd.CommandText);
        }

        [Fact]
        public void CountQueriesStartAtTheViewsFromAndDropTheOrdering()
        {
            QueryDocWrapper doc = AdHocData.Doc();
            doc.SelectClause.Add(new SelectField { FieldID = "Entity_HostName", AliasName = "Sent_From" });
            doc.SelectClause.Add(new SelectField { FieldID = "Entity_Status", FunctorID = "FN_COUNT", AliasName = "Count" });
            doc.AddCriterion(AdHocData.Criterion("Entity_Status", "OP_EQUAL", "AND", "1"));
            doc.OrderByClause = "Entity_HostName ASC";
            // Built before GroupByClause is set. The same document is then reused for the grouped
            // command.
            QueryCommand plain = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);
            doc.GroupByClause = "Entity_HostName, Entity_IPAddress";
            QueryCommand grouped = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);

            Assert.StartsWith("SELECT [HostName] AS [Sent_From], COUNT([ConnectionStatus]) AS [Count] FROM", plain.CommandText);
            // The count text starts at the view's FROM and drops the select list and ORDER BY.
            // Without GROUP BY it is a single COUNT(*).
            Assert.Equal("SELECT COUNT(*) FROM [tb_EntityInfo] [Entity] WHERE   [ConnectionStatus] = @QP0 ", Assert.Single(plain.SelectCountCmdText));
            // With GROUP BY there is one COUNT(DISTINCT column) per grouped field, in the order
            // listed.
            Assert.Equal(new[] { "SELECT COUNT(DISTINCT [HostName]) FROM [tb_EntityInfo] [Entity] WHERE   [ConnectionStatus] = @QP0 ",
                                 "SELECT COUNT(DISTINCT [IPAddress]) FROM [tb_EntityInfo] [Entity] WHERE   [ConnectionStatus] = @QP0 " }, grouped.SelectCountCmdText);
        }

        [Fact]
        public void DynamicValuesAreResolvedByTheFieldsValueSet()
        {
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName");
            // %NOW% is resolved when the command is built, into a "yyyy-MM-dd HH:mm:ss" string
            // typed DateTime.
            doc.AddCriterion(AdHocData.Criterion("Entity_LastSeen", "OP_LESS_EQUAL", "AND", "%NOW%"));

            QueryCommand cmd = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);

            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)cmd.Params[0].ParamValue);
            Assert.Equal(DbType.DateTime, cmd.Params[0].ParamType);
        }

        [Fact]
        public void SelectedNodeScopeJoinsTheAccessibleNodesUnlessTheRootIsSelected()
        {
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName");
            // A unique key per run, so tb_SelectedTreeNodes rows left by other runs never match
            // this scope.
            doc.ReferenceKey = "test!!" + System.Guid.NewGuid();
            Criterion scope = AdHocData.Criterion("Entity_EntityID", "OP_IN_SELECTED_NODES", "AND", doc.ReferenceKey);
            scope.FieldType = FieldType.FIELD_MULSEL.ToString();
            doc.AddCriterion(AdHocData.Criterion("Entity_Status", "OP_EQUAL", "AND", "1"));
            doc.AddCriterion(scope);

            // No node is selected under the key yet, so the scope becomes a join on the accessible
            // nodes.
            string joined = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString).CommandText;
            string root = System.Guid.NewGuid().ToString();
            // Once a Type 0 root is selected under the key, the scope reduces to 1=1. The root is
            // removed right after the command is built.
            TestDb.Execute("INSERT INTO tb_TreeNode (Guid, Type, Name) VALUES (@g, 0, 'root')", "@g", root);
            TestDb.Execute("INSERT INTO tb_SelectedTreeNodes (STN_NodeGuid, STN_ReferenceKey) VALUES (@g, @k)", "@g", root, "@k", doc.ReferenceKey);
            QueryCommand all = AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString);
            TestDb.Execute("DELETE FROM tb_TreeNode WHERE Guid = @g", "@g", root);

            Assert.Contains(") AS acl ON acl.ACL_Guid = [EntityID] WHERE", joined);
            Assert.EndsWith("[ConnectionStatus] = @QP0 AND 1=1", all.CommandText);
            DataTable table;
            // Running the 1=1 command shows it is valid SQL. The rows it returns are not checked.
            new QueryCommandExecutor().DoDirectQuery(all, out table);
        }

        /// <summary>
        /// An empty or "0" count leaves the operand unchanged. Any other count is appended after
        /// ';'.
        /// </summary>
        [Theory]
        [InlineData("", "summary")]
        [InlineData("0", "summary")]
        [InlineData("25", "summary;25")]
        public void ExportedSummaryParametersCarryTheQueryCountOnlyWhenOneIsSet(string count, string expected)
        {
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName");
            doc.ViewID = "SummaryToExport";
            doc.ResultType = "WFExport";
            doc.WFQueryCount = count;
            doc.AddCriterion(AdHocData.Criterion("Parameters", "OP_EQUAL", "AND", "summary"));

            Assert.Equal(expected, AdHocData.Creator().GetQueryCommand(doc, TestDb.ConnectionString).Params[0].ParamValue);
        }

        [Fact]
        public void CriteriaWithTooFewValuesOrNoOperatorAreRejected()
        {
            // BETWEEN with one value, and a criterion with an empty operator id. Both are rejected
            // when the command is built.
            QueryDocWrapper few = AdHocData.Doc("Entity_HostName");
            few.AddCriterion(AdHocData.Criterion("Entity_Status", "OP_BETWEEN", "AND", "1"));
            QueryDocWrapper noOperator = AdHocData.Doc("Entity_HostName");
            noOperator.AddCriterion(AdHocData.Criterion("Entity_Status", "", "AND", "1"));

            Assert.Throws<AdHocQueryException>(() => AdHocData.Creator().GetQueryCommand(few, TestDb.ConnectionString));
            Assert.Throws<AdHocQueryException>(() => AdHocData.Creator().GetQueryCommand(noOperator, TestDb.ConnectionString));
        }
    }
}
