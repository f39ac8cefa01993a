namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// A function applied to a selected field (UIMeta.xml, Functor); @FIELD in FunctorString stands for the field.
    /// </summary>
    public class FunctorInfo
    {
        public string FunctorID = string.Empty;

        public string FunctorString = "@FIELD";
    }
}
