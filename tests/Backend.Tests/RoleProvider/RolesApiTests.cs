using System;
using System.Data;
using System.Net;
using Xunit;

namespace Backend.Tests.RoleProvider
{
    /// <summary>CALLEDOR_RoleProvider answering ASP.NET's Roles API in its host, on accounts and roles made here.</summary>
    public class RolesApiTests : IClassFixture<RoleHost>
    {
        readonly RoleHost m_host;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own suffix and its own
        /// accounts.
        /// </summary>
        readonly string m_suffix = Guid.NewGuid().ToString("N").Substring(0, 8);

        public RolesApiTests(RoleHost host)
        {
            m_host = host;
        }

        string Name(string prefix) { return prefix + "_" + m_suffix; }

        /// <summary>Roles Ra and Rb, user ua in Ra, user ub in no role.</summary>
        void Accounts()
        {
            string ra = TestDb.Account(Name("Ra"), 2);
            TestDb.Account(Name("Rb"), 2);
            TestDb.InRole(TestDb.Account(Name("ua"), 1), ra);
            TestDb.Account(Name("ub"), 1);
        }

        string[] Lines(string op, string user, string role)
        {
            // The answer lists one name per line. Empty lines are dropped, so an empty answer
            // gives an empty array.
            return m_host.Call(op, user, role).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void GetAllRoles_ListsRoles()
        {
            Accounts();
            string[] roles = Lines("GetAllRoles", "", "");
            Assert.Contains(Name("Ra"), roles);
            Assert.Contains(Name("Rb"), roles);
            Assert.DoesNotContain(Name("ua"), roles);
        }

        [Fact]
        public void GetRolesForUser_And_GetUsersInRole_FollowMembership()
        {
            Accounts();
            Assert.Equal(new[] { Name("Ra") }, Lines("GetRolesForUser", Name("ua"), ""));
            Assert.Empty(Lines("GetRolesForUser", Name("ub"), ""));
            Assert.Equal(new[] { Name("ua") }, Lines("GetUsersInRole", "", Name("Ra")));
        }

        [Fact]
        public void IsUserInRole_FindUsersInRole_RoleExists()
        {
            Accounts();
            Assert.Equal("True", m_host.Call("IsUserInRole", Name("ua"), Name("Ra")));
            Assert.Equal("False", m_host.Call("IsUserInRole", Name("ub"), Name("Ra")));
            Assert.Equal(new[] { Name("ua") }, Lines("FindUsersInRole", Name("ua"), Name("Ra")));
            Assert.Empty(Lines("FindUsersInRole", Name("ub"), Name("Ra")));
            Assert.Equal("True", m_host.Call("RoleExists", "", Name("Rb")));
            Assert.Equal("False", m_host.Call("RoleExists", "", Name("ua")));
        }

        [Fact]
        public void AddUsersToRoles_ThenRemoveUsersFromRoles_AreKept()
        {
            Accounts();
            // Several roles go in the one role parameter, separated by commas.
            m_host.Call("AddUsersToRoles", Name("ub"), Name("Ra") + "," + Name("Rb"));
            Assert.Equal(2, Memberships(Name("ub")).Rows.Count);

            m_host.Call("RemoveUsersFromRoles", Name("ub"), Name("Ra"));
            DataTable left = Memberships(Name("ub"));
            Assert.Equal(1, left.Rows.Count);
            Assert.Equal(Name("Rb"), left.Rows[0]["RoleName"]);
        }

        [Fact]
        public void AddUsersToRoles_UnknownRoleFailsAndAddsNothing()
        {
            Accounts();
            // An unknown role makes the call return an error status. Rb, listed first, must not be
            // added either.
            Assert.Throws<WebException>(() => m_host.Call("AddUsersToRoles", Name("ub"), Name("Rb") + "," + Name("nope")));
            Assert.Equal(0, Memberships(Name("ub")).Rows.Count);
        }

        static DataTable Memberships(string user)
        {
            // Reads the memberships straight from the database rather than through the host.
            return TestDb.Table("SELECT RoleName FROM v_UsersInRoles WHERE UserName = @U", "@U", user);
        }
    }
}
