using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.DB;
using Xunit;

namespace Backend.Tests.Inventory
{
    /// <summary>005 menu list rebuild (MenuList.xml from the working folder) and favourite links.</summary>
    public class MenuListTests
    {
        /// <summary>
        /// Wraps the fragment in a CALLEDOR root element and returns a temporary file path.
        /// </summary>
        static string Write(string xml)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<?xml version=\"1.0\"?><CALLEDOR>" + xml + "</CALLEDOR>");
            return path;
        }

        static string Numbering(ArrayList menu)
        {
            // Renders each menu as MenuId:ParentMenuId:Left-Right. A top-level menu has an empty
            // parent, as in "2::9-10".
            return string.Join(" ", menu.Cast<Dictionary<string, string>>().Select(d => d["MenuId"] + ":" + d["ParentMenuId"] + ":" + d["LeftIndex"] + "-" + d["RightIndex"]));
        }

        [Fact]
        public void MenusAreNumberedAsNestedSetsAndPlugInsContinueTheNumbering()
        {
            MenuListXmlConverter main = new MenuListXmlConverter(Write(
                "<Root id='1' name='A' url='a'><M id='11' name='A1' url='a1'><M id='111' name='A11' url='a11'/></M><M id='12' name='A2' url='a2'/></Root>" +
                "<Root id='2' name='B' url='b'/>"));
            ArrayList menu = main.XmlToDictionary();
            MenuListXmlConverter plugIn = new MenuListXmlConverter(Write("<Root id='9' name='P' url='p'><M id='91' name='P1' url='p1'/></Root>"));
            // Called before XmlToDictionary so the plug-in numbering starts after the main list.
            // The main list ends at 10, so P starts at 11.
            plugIn.PlugIn(main.menuSeqIndex);
            ArrayList plugInMenu = plugIn.XmlToDictionary();

            // Nested sets: each right index is left + 2 × descendants + 1. A has three
            // descendants, so 1 + 7 = 8; A11 has none, so 3-4.
            Assert.Equal("1::1-8 11:1:2-5 111:11:3-4 12:1:6-7 2::9-10", Numbering(menu));
            Assert.Equal("9::11-14 91:9:12-13", Numbering(plugInMenu));
            Assert.Equal("1", ((Dictionary<string, string>)plugInMenu[0])["IsPlugIn"]);
        }

        [Fact]
        public void TheLeftOutMenuTakesItsItemsWithItAndCommentsAreSkipped()
        {
            ArrayList menu = new MenuListXmlConverter(Write(
                "<Root id='1' name='A' url='a'><!-- note --><M id='8000' name='X' url='x'><M id='81' name='X1' url='x1'/></M><M id='12' name='A2' url='a2'/></Root>" +
                "<Root id='8000' name='Y' url='y'><M id='82' name='Y1' url='y1'/></Root><Root id='2' name='B' url='b'/>")).XmlToDictionary();

            // Menu 8000 is dropped in both places together with its children 81 and 82. The
            // comment node is skipped, and the numbering closes the gap, so A spans only 1-4.
            Assert.Equal("1::1-4 12:1:2-3 2::5-6", Numbering(menu));
        }

        [Fact]
        public void MenuListIsRebuiltFromMenuListXmlAndPlugInsAndLinksAreKeptPerUser()
        {
            // The link is written with &amp; in the XML, and the Link column is expected to hold
            // that same text.
            string plugIn = Write("<Root id='6000' name='Plug-in' url='p.aspx'><M id='6100' name='Plug-in page' url='p1.aspx?a=1&amp;b=2'/></Root>");
            string user = Guid.NewGuid().ToString();
            string connStr = TestDb.ConnectionString;

            using (IAutoConn conn = new TmConnectionPool(5, 1, 1, TestDb.WebApp).GetConnection())
                MenuListBuilder.SyncMenuList(conn, plugIn);
            DataTable menu = TestDb.Table("SELECT MenuId, LeftIndex, RightIndex, IsPlugIn, Link FROM tb_MenuList WHERE MenuId IN ('3200', '3210', '6000', '6100') ORDER BY LeftIndex");
            int add = MenuFavriteWrapper.AddLinkToFavorite(connStr, user, "6100");
            int again = MenuFavriteWrapper.AddLinkToFavorite(connStr, user, "6100");
            int unknown = MenuFavriteWrapper.AddLinkToFavorite(connStr, user, "9999");
            MenuFavriteWrapper.AddLinkToFavorite(connStr, user, "2100");
            DataTable favourites = MenuFavriteWrapper.GetUserFavoriteMenu(connStr, user);
            int deleted = MenuFavriteWrapper.DeleteLinkFromFavorite(connStr, user, "6100");

            // These indexes follow from the repository's MenuList.xml, with the plug-in appended
            // at 25-28.
            Assert.Equal(new object[] { "3200", 14, 17, 0 }, menu.Rows[0].ItemArray.Take(4).ToArray());
            Assert.Equal(new object[] { "3210", 15, 16, 0 }, menu.Rows[1].ItemArray.Take(4).ToArray());
            Assert.Equal(new object[] { "6000", 25, 28, 1 }, menu.Rows[2].ItemArray.Take(4).ToArray());
            Assert.Equal("p1.aspx?a=1&amp;b=2", menu.Rows[3]["Link"]);
            // Return codes as expected here: 0 added or deleted, -2 already a favourite, -3
            // unknown menu.
            Assert.Equal(new[] { 0, -2, -3, 0 }, new[] { add, again, unknown, deleted });
            // Favourites come back in the order they were added, not in MenuId order.
            Assert.Equal(new[] { "6100", "2100" }, favourites.Rows.Cast<DataRow>().Select(r => (string)r["MenuId"]).ToArray());
            Assert.Equal("2100", (string)Assert.Single(MenuFavriteWrapper.GetUserFavoriteMenu(connStr, user).Rows.Cast<DataRow>())["MenuId"]);
        }

        [Fact]
        public void AUserKeepsAtMostTenLinks()
        {
            string user = Guid.NewGuid().ToString();
            // The ten links point at menu IDs that do not exist, and they still count toward the
            // limit.
            for (int i = 0; i < 10; i++) TestDb.Execute("INSERT INTO tb_UserFavoriteLink (UF_UserID, UF_MenuId) VALUES (@u, @m)", "@u", user, "@m", "x" + i);
            // Inserted only if absent, so reruns do not duplicate it. Because 'lim' is a known
            // menu, the -1 comes from the limit and not from the -3 of an unknown menu.
            TestDb.Execute("INSERT INTO tb_MenuList (MenuId, LeftIndex, RightIndex) SELECT 'lim', 900, 901 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM tb_MenuList WHERE MenuId = 'lim')");

            Assert.Equal(-1, MenuFavriteWrapper.AddLinkToFavorite(TestDb.ConnectionString, user, "lim"));
        }
    }
}
