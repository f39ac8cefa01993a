namespace AlmeZo.CALLEDOR.Utilities.Web
{
    /// <summary>
    /// tb_Account.Type: a console user, or a role (the Type = 2 rows the role provider reads).
    /// </summary>
    public enum AccountType
    {
        User = 1,
        Role = 2
    }

    /// <summary>
    /// tb_Account.Category of a role: one the product ships, or one an administrator made.
    /// </summary>
    public enum AccountCategoryType
    {
        BuiltIn = 0,
        Custom = 1
    }
}
