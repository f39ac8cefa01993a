// Does the caller's part for 003's Active Directory jobs against the directory stand-in:
//   mono DirectoryExample.exe [directory host:port] [connection string]
// Defaults: 127.0.0.1:$DIRECTORY_PORT (3899), the domains' Administrator with
// $DIRECTORY_ADMIN_PASSWORD (Adm1n_2026), the SQL Server stand-in on $SQLSTANDIN_PORT.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using Examples;

namespace DirectoryExample
{
    static class Program
    {
        const string User = "CORP\\Administrator";

        static int Main(string[] args)
        {
            // The directory defaults to port 3899. A connection string can only be given after a
            // directory address.
            string server = args.Length > 0 ? args[0] : "127.0.0.1:" + (Environment.GetEnvironmentVariable("DIRECTORY_PORT") ?? "3899");
            string connStr = args.Length > 1 ? args[1] : string.Format("Server=127.0.0.1,{0};Database=db_ControlManager;User ID=sa;Password={1}",
                Environment.GetEnvironmentVariable("SQLSTANDIN_PORT") ?? "14330", Environment.GetEnvironmentVariable("SQLSTANDIN_PASSWORD") ?? "CmSa_2026");
            string password = Environment.GetEnvironmentVariable("DIRECTORY_ADMIN_PASSWORD") ?? "Adm1n_2026";
            string root = "LDAP://" + server + "/DC=corp,DC=example";

            // 1. Logon check: a real bind.
            Console.WriteLine("1. IsAuthenticated({0}, {1}): {2}", root, User, ADServerWrapper.IsAuthenticated(root, User, password));
            try
            {
                // A failed bind is expected to throw. Only DirectoryServicesCOMException is
                // caught, so any other error ends the program.
                ADServerWrapper.IsAuthenticated(root, User, "wrong-password");
            }
            catch (DirectoryServicesCOMException e)
            {
                Console.WriteLine("   with a wrong password: {0} (0x{1:X8})", e.Message, e.ErrorCode);
            }

            // 2. The OU and computer tree, from the domain root and from an OU, into the database.
            ADServerWrapper domain = new ADServerWrapper(root, User, password);
            // index is passed by reference and advanced during enumeration. It is reset to 0 so
            // that each tree numbers from the start.
            int index = 0;
            domain.EnumerateOUAndMachineByADPath(ref index);
            PrintTree("\n2. OU and computer tree of " + root, domain);
            ADServerWrapper ou = new ADServerWrapper("LDAP://" + server + "/OU=Sales,DC=corp,DC=example", User, password);
            index = 0;
            ou.EnumerateOUAndMachineByADPath(ref index);
            PrintTree("   from OU=Sales", ou);
            // Both tables are emptied first, so the printout holds only this run's rows.
            ExampleDb.Exec(connStr, "DELETE FROM tb_AD_OuComputerRelation_1");
            ExampleDb.Exec(connStr, "DELETE FROM tb_AD_OuTree_1");
            TmConnectionPool pool = new TmConnectionPool(10, 1, 1, new HostConnectionString(connStr));
            using (IAutoConn c = pool.GetConnection())
                ADServerDataWrapper.UpdateDatabases(c, 1, "1", domain.OuComputerList, domain.OuTree);
            ExampleDb.Print("   tb_AD_OuComputerRelation_1 (domain root)", ExampleDb.Query(connStr, "SELECT Name, Type, DN, DomainName FROM tb_AD_OuComputerRelation_1 ORDER BY Type, Name"));
            ExampleDb.Print("   tb_AD_OuTree_1", ExampleDb.Query(connStr, "SELECT LeftIndex, RightIndex, Guid FROM tb_AD_OuTree_1 ORDER BY LeftIndex"));
            ADServerWrapper gc = new ADServerWrapper(root, User, password, ADServiceConnectType.AD_CONNECT_TYPE_FORCE_GC);
            Console.WriteLine("   global catalog, computers of the forest: {0}", string.Join(", ",
                gc.QueryADUserObj("(objectClass=computer)", new string[] { "cn" }, 3).Cast<SearchResult>().Select(r => r.Properties["cn"][0]).OrderBy(n => n)));

            // 3. Users of the domain, two to a page, and the domains' NetBIOS names.
            SearchResultCollection users = domain.QueryADUserObj("(&(objectClass=user)(!(objectClass=computer)))", new string[] { "sAMAccountName", "userPrincipalName" }, 2);
            Console.WriteLine("\n3. users of corp.example (page size 2): {0}", string.Join(", ",
                users.Cast<SearchResult>().Select(r => r.Properties["sAMAccountName"][0] + " <" + r.Properties["userPrincipalName"][0] + ">")));
            // Arguments are evaluated left to right, so the collect call fills
            // DomainNetBIOSNameMap before the map is printed.
            Console.WriteLine("   CollectDomainName2NetBiosName: {0}; {1}", domain.CollectDomainName2NetBiosName(),
                string.Join(", ", domain.DomainNetBIOSNameMap.Select(p => p.Key + " = " + p.Value)));

            // 4. The forest's domains and trusted domains, one setting each; an unknown domain keeps its own.
            foreach (string path in new string[] { "corp.example", "nowhere.example" })
            {
                // Each domain gets its own adapter with the same credentials.
                ADForestAdapter forest = new ADForestAdapter(new Dictionary<string, string> { { "SERVERURL", path }, { "USERNAME", User }, { "PASSWORD", password } });
                Console.WriteLine("\n4. GetAllServersInForest({0}): {1}", path, string.Join(", ", forest.GetAllServersInForest().Select(r => r["SERVERURL"])));
            }
            return 0;
        }

        static void PrintTree(string title, ADServerWrapper wrapper)
        {
            Console.WriteLine("{0}: {1} entries", title, wrapper.OuComputerList.Count);
            Dictionary<string, ADOuComputerRecord> records = wrapper.OuComputerList;
            foreach (ADOuTreeRecord ou in wrapper.OuTree.Values.OrderBy(t => t.leftIndex))
            {
                // Each OU's GUID must be a key of OuComputerList, or the lookup throws. Only type
                // "2" entries directly under the OU are listed.
                Console.WriteLine("   [{0,2},{1,2}] {2}: {3}", ou.leftIndex, ou.rightIndex, records[ou.guid].name, string.Join(", ",
                    records.Values.Where(r => r.parentGuid == ou.guid && r.type == "2").Select(r => r.name + " (" + r.domainName + ")")));
            }
        }
    }
}
