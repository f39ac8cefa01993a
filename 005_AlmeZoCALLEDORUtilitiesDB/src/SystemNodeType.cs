namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// Type of a node of the product tree (tb_TreeNode.Type).
    /// </summary>
    public enum SystemNodeType
    {
        Root = 0,

        Folder = 1,

        Endpoint = 2,

        ManagedServer = 3,

        Product = 4
    }
}
