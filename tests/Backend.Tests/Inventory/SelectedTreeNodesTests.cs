using System;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.DB;
using Xunit;

namespace Backend.Tests.Inventory
{
    /// <summary>
    /// 005 StoreProcedures' selected-tree-node calls through the web app's connection string, SqlClient
    /// and the SQL Server stand-in (db/schema/001.sql, 005.sql).
    /// </summary>
    public class SelectedTreeNodesTests
    {
        [Fact]
        public void NodesOfAReferenceKeyAreInsertedListedAndDeleted()
        {
            IConnectionString connStr = TestDb.WebApp;
            // Fresh keys per run keep rows from other runs out of the lists.
            string key = "test-" + Guid.NewGuid().ToString("N");
            string other = "test-" + Guid.NewGuid().ToString("N");
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();

            StoreProcedures.sp_InsertSelectedTreeNodes(first, key, connStr);
            StoreProcedures.sp_InsertSelectedTreeNodes(second, key, connStr);
            // The same node under a second key shows that deleting by key removes only that key's
            // rows.
            StoreProcedures.sp_InsertSelectedTreeNodes(first, other, connStr);
            // Node GUIDs are joined with commas in insertion order.
            Assert.Equal(first + "," + second, StoreProcedures.sp_getSelectTreeNodeGuidListByReferenceKey(key, connStr));

            StoreProcedures.sp_DeleteSelectedTreeNodesByRefKey(key, connStr);
            // A key without rows yields null, not an empty string.
            Assert.Null(StoreProcedures.sp_getSelectTreeNodeGuidListByReferenceKey(key, connStr));
            Assert.Equal(first, StoreProcedures.sp_getSelectTreeNodeGuidListByReferenceKey(other, connStr));
            // Removes the remaining rows so the table does not grow across runs.
            StoreProcedures.sp_DeleteSelectedTreeNodesByRefKey(other, connStr);
        }
    }
}
