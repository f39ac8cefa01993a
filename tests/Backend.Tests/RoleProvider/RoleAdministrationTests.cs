using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager;
using Xunit;

namespace Backend.Tests.RoleProvider
{
    /// <summary>The role-administration methods of CALLEDOR_RoleProvider that the web console calls.</summary>
    public class RoleAdministrationTests
    {
        /// <summary>
        /// A new provider per call, pointed at the test database.
        /// </summary>
        static CALLEDOR_RoleProvider Provider()
        {
            CALLEDOR_RoleProvider provider = new CALLEDOR_RoleProvider();
            provider.ConnectionString = TestDb.ConnectionString;
            return provider;
        }

        /// <summary>
        /// The random 8-character suffix keeps role names apart across runs on the same database.
        /// GUIDs are stored upper-case, and menus are passed as (menu, permission) pairs.
        /// </summary>
        static string NewRole(CALLEDOR_RoleProvider provider, params KeyValuePair<string, int>[] menus)
        {
            string name = "Role_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            provider.CreateRole(name, "Role to test", Guid.NewGuid().ToString().ToUpper(), Guid.NewGuid().ToString().ToUpper(),
                                AccountCategoryType.Custom, AccountType.Role, new List<KeyValuePair<string, int>>(menus), 0);
            return name;
        }

        [Fact]
        public void CreateRole_StoresRoleWithMenuPermissionsFoundByIdAndGuid()
        {
            CALLEDOR_RoleProvider provider = Provider();
            string name = NewRole(provider, new KeyValuePair<string, int>("M1", 1), new KeyValuePair<string, int>("M2", 255));

            CALLEDOR_Role byId = provider.GetRoleInfoByID(name);
            Assert.NotNull(byId);
            Assert.Equal("Role to test", byId.Description);
            Assert.Equal((int)AccountCategoryType.Custom, byId.RoleCategory);
            string guid = (string)byId.AccountGuid;
            Assert.Equal(name, provider.GetRoleInfoByGuid(guid).RoleName);
            Assert.True(provider.RoleExistsByGuid(guid));
            Assert.Equal(1, provider.GetMenuPermissionByGuid(guid, "M1"));
            Assert.Equal(255, provider.GetMenuPermissionByGuid(guid, "M2"));
            // A menu the role was never given reads as 0.
            Assert.Equal(0, provider.GetMenuPermissionByGuid(guid, "M3"));
            // Creating the same name again throws ProviderException, even with empty GUIDs and no
            // menu list.
            Assert.Throws<ProviderException>(() => NewRoleNamed(provider, name));
        }

        static void NewRoleNamed(CALLEDOR_RoleProvider provider, string name)
        {
            provider.CreateRole(name, "again", "", "", AccountCategoryType.Custom, AccountType.Role, null, 0);
        }

        [Fact]
        public void UpdateRoleInfo_ChangesDescriptionAndReplacesMenuPermissions()
        {
            CALLEDOR_RoleProvider provider = Provider();
            string name = NewRole(provider, new KeyValuePair<string, int>("M1", 1), new KeyValuePair<string, int>("M2", 255));
            CALLEDOR_Role role = provider.GetRoleInfoByID(name);
            role.Description = "Changed";
            // The update replaces the whole menu list, so M2, which is left out, must read 0
            // afterwards.
            role.AclMenuList = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("M1", 8) };

            Assert.True(provider.UpdateRoleInfo(role));

            string guid = (string)role.AccountGuid;
            Assert.Equal("Changed", provider.GetRoleInfoByGuid(guid).Description);
            Assert.Equal(8, provider.GetMenuPermissionByGuid(guid, "M1"));
            Assert.Equal(0, provider.GetMenuPermissionByGuid(guid, "M2"));
        }

        [Fact]
        public void DeleteRole_RemovesRoleAndItsMembers_UnknownRoleThrows()
        {
            CALLEDOR_RoleProvider provider = Provider();
            string name = NewRole(provider, new KeyValuePair<string, int>("M1", 1));
            string guid = (string)provider.GetRoleInfoByID(name).AccountGuid;
            string user = "User_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A user account (Type 1) inserted directly, since the provider has no create-user
            // call here.
            TestDb.Execute("INSERT INTO tb_Account (Guid, [ID], Type, DisplayName) VALUES (@G, @ID, 1, @ID)", "@G", Guid.NewGuid().ToString().ToUpper(), "@ID", user);
            provider.AddUserToRole(user, name);
            Assert.Equal(guid, provider.GetRoleGuidForUser(user));

            Assert.True(provider.DeleteRole(guid));

            Assert.False(provider.RoleExistsByGuid(guid));
            Assert.Null(provider.GetRoleInfoByID(name));
            // Deleting the role also drops the membership. A user with no role gives "", not null.
            Assert.Equal("", provider.GetRoleGuidForUser(user));
            Assert.Equal(0, provider.GetMenuPermissionByGuid(guid, "M1"));
            // Deleting a role that no longer exists throws.
            Assert.Throws<ProviderException>(() => provider.DeleteRole(guid));
        }
    }
}
