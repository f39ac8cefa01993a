namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Turns the view, field and value ids of a query result into the names shown to the user.
    /// </summary>
    public interface IResultTranslator
    {
        string GetViewDisplayNameById( string viewId );

        string GetFieldDisplayNameById( string fieldId );

        string GetValueDisplayNameByValue( string fieldId, string value );
    }
}
