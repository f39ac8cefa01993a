// Does the web host's part for the ad-hoc query engine and the saved custom views: a signed-in user
// in the session, the connection string, and the sample rows the query reads. Run:
//   mono AdHocQueryExample.exe [connection string]   (default: the SQL Server stand-in, SQLSTANDIN_PORT)
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using Examples;

namespace AdHocQueryExample
{
    static class Program
    {
        const string UserGuid = "9e0e7a10-0000-4000-8000-00000000a001";
        const string RootGuid = "9e0e7a10-0000-4000-8000-0000000000a0";
        const string FolderGuid = "9e0e7a10-0000-4000-8000-0000000000f1";
        const string ReferenceKey = "example!!adhoc";
        static readonly string[] Endpoints = { "9e0e7a10-0000-4000-8000-0000000000e1", "9e0e7a10-0000-4000-8000-0000000000e2", "9e0e7a10-0000-4000-8000-0000000000e3" };

        static int Main(string[] args)
        {
            // The port defaults to 14330 when SQLSTANDIN_PORT is unset. A first argument replaces
            // the whole connection string, port and password included.
            string port = Environment.GetEnvironmentVariable("SQLSTANDIN_PORT") ?? "14330";
            string connStr = args.Length > 0 ? args[0] : string.Format(
                "Server=127.0.0.1,{0};Database=db_ControlManager;User ID=sa;Password={1}", port,
                Environment.GetEnvironmentVariable("SQLSTANDIN_PASSWORD") ?? "CmSa_2026");
            HostConnectionString conn = new HostConnectionString(connStr);
            string dir = AppDomain.CurrentDomain.BaseDirectory;

            // The signed-in user, as the web application keeps it (the program's folder as the application's).
            AppDomain.CurrentDomain.SetData(".appPath", dir);
            // Both keys are set before the HttpContext below is built, since no ASP.NET host
            // supplies the application's paths here.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            // The arguments give a 20-minute timeout, a new session, cookie mode, in-process state
            // and not read-only, so the user can be stored on the next line.
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("example",
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // The user must be in the session before any query is built below.
            HttpContext.Current.Session["UserInfo"] = new CALLEDOR_MembershipUser(UserGuid, "example", true, "", "", "");

            // The rows are seeded before the query runs, so the count and the files below reflect
            // them.
            SeedRows(connStr);

            // A view with selected fields, criteria (one limiting it to the user's selected nodes) and ordering.
            QueryDocWrapper doc = new QueryDocWrapper();
            doc.Name = "Online endpoints";
            doc.UserGuid = UserGuid;
            doc.ViewID = "Entity";
            doc.ReferenceKey = ReferenceKey;
            foreach (string f in new[] { "Entity_HostName", "Entity_IPAddress", "Entity_Status", "Entity_LastSeen" }) doc.AddSelectField(f);
            // The seeded ConnectionStatus values are 1, 0 and 1 for PC-ALPHA, PC-BETA and
            // SRV-GAMMA.
            doc.AddCriterion(NewCriterion("Entity_Status", "OP_IN", "AND", "1", "2"));
            doc.AddCriterion(NewCriterion("Entity_HostName", "OP_CONTAIN", "AND", "PC"));
            // The value is the reference key, whose only selected node (seeded in SeedRows) is the
            // Office folder. This criterion needs the FIELD_MULSEL type.
            Criterion scope = NewCriterion("Entity_EntityID", "OP_IN_SELECTED_NODES", "AND", ReferenceKey);
            scope.FieldType = FieldType.FIELD_MULSEL.ToString();
            doc.AddCriterion(scope);
            doc.OrderByClause = "Entity_HostName ASC";

            // UIMeta.xml and AdHocQueryXSD.xsd are read from the program's folder, not the working
            // folder.
            QueryCommand qCmd = new TSQLQueryCommandCreator(Path.Combine(dir, "UIMeta.xml"), Path.Combine(dir, "AdHocQueryXSD.xsd")).GetQueryCommand(doc, connStr);
            Console.WriteLine("SQL:   {0}", qCmd.CommandText);
            // SelectCountCmdText is a collection of texts, joined with " | " for printing.
            Console.WriteLine("count: {0}", string.Join(" | ", qCmd.SelectCountCmdText));

            QueryCommandExecutor executor = new QueryCommandExecutor();
            Console.WriteLine("rows:  {0}", executor.GetRecordCount(qCmd));

            UITranslator translator = new UITranslator(Path.Combine(dir, "UIMeta.xml"), Path.Combine(dir, "StringTable.xml"), Path.Combine(dir, "IDMapping.xml"));
            translator.SetXmlEncode(false);
            string csv = Path.Combine(dir, "entities.csv"), xml = Path.Combine(dir, "entities.xml");
            executor.DoSerializedQuery(qCmd, new ResultCSVSerializer(csv, doc.ViewID, translator));
            executor.DoSerializedQuery(qCmd, new ResultXMLSerializer(xml, doc.ViewID, translator));
            Console.WriteLine("CSV {0}:\n{1}", csv, File.ReadAllText(csv));
            Console.WriteLine("XML {0}:\n{1}\n", xml, File.ReadAllText(xml));

            // Saved custom views: insert, load, update, share and unshare, delete. The view also keeps two
            // endpoints picked in the machine wizard (their nodes are bulk-copied under the criterion).
            Criterion picked = NewCriterion("Entity_EntityID", "OP_IN", "AND", Endpoints[0], Endpoints[2]);
            // This criterion is added after qCmd was built, so it appears only in the saved view,
            // not in the query run above.
            picked.FieldType = FieldType.Machine_Wizard.ToString();
            doc.AddCriterion(picked);
            string viewGuid = CustomViewTable.InsertCustomView(doc, true, ResourceACLType.AdHocQueryResource, conn);
            QueryDocWrapper loaded = CustomViewTable.GetUIUsedCustomViewByID(UserGuid, viewGuid, conn);
            Console.WriteLine("saved view {0} '{1}': {2} fields, {3} criteria", viewGuid, loaded.Name, loaded.SelectClause.Count, loaded.WhereClause.CriterionCollection.Count);
            loaded.Name = "Online PCs";
            Console.WriteLine("updated: {0}, name now '{1}'", CustomViewTable.UpdateCustomView(loaded, conn), CustomViewTable.GetProfileNameByID(viewGuid, conn));
            // Arguments are evaluated left to right, so the view is shared before it is unshared.
            Console.WriteLine("shared: {0}, unshared: {1}",
                CustomViewTable.ShareCustomViewByGuid(UserGuid, viewGuid, ResourceACLType.AdHocQueryResource, conn),
                CustomViewTable.UnShareCustomViewByGuid(UserGuid, viewGuid, ResourceACLType.AdHocQueryResource, conn));
            // The delete runs before the name is read again, so the second value shows what is
            // left after deletion.
            Console.WriteLine("deleted: {0}, name after delete: '{1}'",
                CustomViewTable.DeleteCustomViewByGuid(UserGuid, viewGuid, ResourceACLType.AdHocQueryResource, conn),
                CustomViewTable.GetProfileNameByID(viewGuid, conn));
            return 0;
        }

        /// <summary>
        /// Each criterion gets a fresh Guid. The values array may hold one value or several, as
        /// with OP_IN.
        /// </summary>
        static Criterion NewCriterion(string field, string op, string match, params string[] values)
        {
            Criterion c = new Criterion();
            c.Guid = Guid.NewGuid().ToString();
            c.FieldId = field;
            c.OperatorID = op;
            c.MatchCondition = match;
            c.SetValue(values);
            return c;
        }

        // The product tree (root > folder > three endpoints), the endpoints' inventory, the user's
        // access to the folder and the user's node selection.
        static void SeedRows(string connStr)
        {
            // All example GUIDs share the 9e0e7a10- prefix, so a rerun first clears the rows an
            // earlier run left.
            ExampleDb.Exec(connStr, "DELETE FROM tb_TreeNode WHERE Guid LIKE @p0", "9e0e7a10-%");
            ExampleDb.Exec(connStr, "DELETE FROM tb_Tree WHERE Guid LIKE @p0", "9e0e7a10-%");
            ExampleDb.Exec(connStr, "DELETE FROM tb_EntityInfo WHERE EntityID LIKE @p0", "9e0e7a10-%");
            ExampleDb.Exec(connStr, "DELETE FROM tb_AccountResourceRelation WHERE AccountGuid = @p0", UserGuid);
            // Nested-set indexes: the root at 1..10 holds the folder at 2..9, which holds the
            // endpoints at 3..4, 5..6 and 7..8.
            Node(connStr, RootGuid, null, 0, "Root", 1, 10);
            Node(connStr, FolderGuid, RootGuid, 1, "Office", 2, 9);
            string[] names = { "PC-ALPHA", "PC-BETA", "SRV-GAMMA" };
            for (int i = 0; i < Endpoints.Length; i++)
            {
                Node(connStr, Endpoints[i], FolderGuid, 2, names[i], 3 + 2 * i, 4 + 2 * i);
                ExampleDb.Exec(connStr, "INSERT INTO tb_EntityInfo (EntityID, HostName, IPAddress, ConnectionStatus, LastSeen) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    Endpoints[i], names[i], "10.0.0." + (11 + i), i == 1 ? 0 : 1, new DateTime(2026, 12, 1, 14, 5, 9).AddDays(i));
            }
            ExampleDb.Exec(connStr, "INSERT INTO tb_AccountResourceRelation (AccountGuid, ResourceGuid, Permission) VALUES (@p0, @p1, @p2)", UserGuid, FolderGuid, 1);
            // The reference key's selection is reset to the Office folder alone, which is the
            // value the scope criterion points at.
            ExampleDb.Exec(connStr, "DELETE FROM tb_SelectedTreeNodes WHERE STN_ReferenceKey = @p0", ReferenceKey);
            ExampleDb.Exec(connStr, "INSERT INTO tb_SelectedTreeNodes (STN_NodeGuid, STN_ReferenceKey) VALUES (@p0, @p1)", FolderGuid, ReferenceKey);
        }

        /// <summary>
        /// Writes the node's row and its nested-set indexes to two tables. A null parent is sent as
        /// DBNull.Value, since ADO.NET parameters take DBNull for SQL NULL.
        /// </summary>
        static void Node(string connStr, string guid, string parent, int type, string name, int left, int right)
        {
            ExampleDb.Exec(connStr, "INSERT INTO tb_TreeNode (Guid, ParentGuid, Type, Name) VALUES (@p0, @p1, @p2, @p3)", guid, (object)parent ?? DBNull.Value, type, name);
            ExampleDb.Exec(connStr, "INSERT INTO tb_Tree (Guid, LeftIndex, RightIndex) VALUES (@p0, @p1, @p2)", guid, left, right);
        }
    }
}
