using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// The tree nodes selected under a reference key (tb_SelectedTreeNodes).
    /// </summary>
    public class SelectedTreeNodeTable
    {
        /// <summary>
        /// The node guids as a comma-separated list; empty when none are selected.
        /// </summary>
        public static string GetSelectedTreeNodeListByReferenceKey( string referenceKey, IConnectionString connStrReader )
        {
            return StoreProcedures.sp_getSelectTreeNodeGuidListByReferenceKey( referenceKey, connStrReader ) ?? string.Empty;
        }
    }
}
