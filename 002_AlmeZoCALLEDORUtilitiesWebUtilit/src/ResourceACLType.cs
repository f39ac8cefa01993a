namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// Kind of a resource registered for access control (tb_ACL_Resource.Type).
    /// </summary>
    public enum ResourceACLType
    {
        AdHocQueryResource = 1
    }

    /// <summary>
    /// Permission bits of an account on a resource (tb_ACL_ResourcePermission.Permission).
    /// </summary>
    public enum ResourceACLPermissionType
    {
        Read = 1,

        Write = 2,

        Delete = 4,

        All = Read | Write | Delete
    }
}
