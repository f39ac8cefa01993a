namespace AlmeZo.CALLEDOR.Utilities.CommonUtility
{
    /// <summary>
    /// Actions of the URL-filter engine, stored as ScanAction beside each suspicious object.
    /// </summary>
    public static class TMUFE
    {
        public enum ScanAction
        {
            Pass = 0,
        }
    }
}
