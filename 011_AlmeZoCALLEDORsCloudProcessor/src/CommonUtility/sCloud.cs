namespace AlmeZo.CALLEDOR.Utilities.CommonUtility
{
    /// <summary>
    /// Codes of the suspicious-object tables (db/schema/011batch.sql) that SyncSo_Push passes to
    /// sp_AddNewSODefinition.
    /// </summary>
    public static class sCloud
    {
        /// <summary>SLF_Type: what SLF_Data holds.</summary>
        public enum SourceType
        {
            CLIENT_SHA1 = 4,
        }

        /// <summary>SO_Status: how the object was reported.</summary>
        public enum SOStatus
        {
            REPORTED_CLEAN = 2,
        }

        /// <summary>SO_SourceType: where the definition came from.</summary>
        public enum ReportSourceType
        {
            LOCAL_DIST = 2,
        }
    }
}
