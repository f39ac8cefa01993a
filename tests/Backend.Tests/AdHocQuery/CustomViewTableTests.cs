using System;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using Xunit;

namespace Backend.Tests.AdHocQuery
{
    public class CustomViewTableTests
    {
        static readonly TestConnectionString Conn = new TestConnectionString();
        const ResourceACLType AdHoc = ResourceACLType.AdHocQueryResource;

        /// <summary>
        /// The value "a,b" holds a comma, so loading it back as two values shows values are stored
        /// as a list and not split on commas.
        /// </summary>
        static QueryDocWrapper ViewDoc()
        {
            QueryDocWrapper doc = AdHocData.Doc("Entity_HostName", "Entity_Status");
            doc.Name = "view " + Guid.NewGuid();
            doc.AddCriterion(AdHocData.Criterion("Entity_HostName", "OP_IN", "OR", "a,b", "c"));
            return doc;
        }

        [Fact]
        public void ViewIsInsertedLoadedUpdatedSharedAndDeleted()
        {
            QueryDocWrapper doc = ViewDoc();
            // A second user who never owns the view. Loading or deleting as this user must fail
            // unless the view is shared.
            string other = Guid.NewGuid().ToString();

            // true stores the view as saved. OnlyUnsavedViewsAreDeletedAsUnsaved passes false for
            // the other case.
            string guid = CustomViewTable.InsertCustomView(doc, true, AdHoc, Conn);
            QueryDocWrapper loaded = CustomViewTable.GetUIUsedCustomViewByID(doc.UserGuid, guid, Conn);
            // Read before RemoveAt, because RemoveAt changes loaded.SelectClause in place.
            string[] fields = loaded.SelectClause.Select(f => f.FieldID).ToArray();
            loaded.Name = "renamed";
            loaded.SelectClause.RemoveAt(1);
            bool updated = CustomViewTable.UpdateCustomView(loaded, Conn);
            QueryDocWrapper reloaded = CustomViewTable.GetUIUsedCustomViewByID(doc.UserGuid, guid, Conn);

            Assert.Equal(new[] { "Entity_HostName", "Entity_Status" }, fields);
            Criterion list = loaded.WhereClause.CriterionCollection[0];
            Assert.Equal(new[] { "a,b", "c" }, list.GetValues());
            Assert.Equal("OR", list.MatchCondition);
            Assert.True(updated);
            Assert.Equal("renamed", CustomViewTable.GetProfileNameByID(guid, Conn));
            Assert.Single(reloaded.SelectClause);
            Assert.Equal(new[] { "a,b", "c" }, reloaded.WhereClause.CriterionCollection[0].GetValues());

            // A non-owner is refused until ShareCustomViewByGuid and again after
            // UnShareCustomViewByGuid.
            Assert.Throws<AdHocQueryException>(() => CustomViewTable.GetUIUsedCustomViewByID(other, guid, Conn));
            Assert.True(CustomViewTable.ShareCustomViewByGuid(doc.UserGuid, guid, AdHoc, Conn));
            Assert.Equal("renamed", CustomViewTable.GetUIUsedCustomViewByID(other, guid, Conn).Name);
            Assert.True(CustomViewTable.UnShareCustomViewByGuid(doc.UserGuid, guid, AdHoc, Conn));
            Assert.Throws<AdHocQueryException>(() => CustomViewTable.GetUIUsedCustomViewByID(other, guid, Conn));

            // Only the owner may delete. The non-owner's attempt throws and leaves the view for
            // the owner's delete below.
            Assert.Throws<AdHocQueryException>(() => CustomViewTable.DeleteCustomViewByGuid(other, guid, AdHoc, Conn));
            Assert.True(CustomViewTable.DeleteCustomViewByGuid(doc.UserGuid, guid, AdHoc, Conn));
            Assert.Null(CustomViewTable.GetProfileNameByID(guid, Conn));
        }

        [Fact]
        public void MachineWizardNodesAreKeptUnderTheCriterionAndGoWithTheView()
        {
            QueryDocWrapper doc = ViewDoc();
            // The node guids are random and stored nowhere else, so a count of zero at the end
            // shows the view's delete removed the tb_SelectedTreeNodes rows it added.
            string[] nodes = { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
            Criterion wizard = AdHocData.Criterion("Entity_EntityID", "OP_IN", "AND", nodes);
            wizard.FieldType = FieldType.Machine_Wizard.ToString();
            doc.AddCriterion(wizard);

            string guid = CustomViewTable.InsertCustomView(doc, true, AdHoc, Conn);
            Criterion loaded = CustomViewTable.GetUIUsedCustomViewByID(doc.UserGuid, guid, Conn).WhereClause
                .Single(c => c.FieldType == FieldType.Machine_Wizard.ToString());
            // The view is deleted before the asserts so the final row count reflects that delete.
            CustomViewTable.DeleteCustomViewByGuid(doc.UserGuid, guid, AdHoc, Conn);

            Assert.Equal(nodes, loaded.GetValues());
            Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM tb_SelectedTreeNodes WHERE STN_NodeGuid = @n", "@n", nodes[0])));
        }

        [Fact]
        public void OnlyUnsavedViewsAreDeletedAsUnsaved()
        {
            string saved = CustomViewTable.InsertCustomView(ViewDoc(), true, AdHoc, Conn);
            string unsaved = CustomViewTable.InsertCustomView(ViewDoc(), false, AdHoc, Conn);

            // Both views are passed. Only the one inserted with saved = false may disappear.
            CustomViewTable.DeleteUnsavedCustomViewByGuid(saved, Conn);
            CustomViewTable.DeleteUnsavedCustomViewByGuid(unsaved, Conn);

            Assert.NotNull(CustomViewTable.GetProfileNameByID(saved, Conn));
            Assert.Null(CustomViewTable.GetProfileNameByID(unsaved, Conn));
        }
    }
}
