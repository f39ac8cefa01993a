namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    /// <summary>
    /// Column names of tb_ADComputerOfOSCE, the endpoint server's client inventory.
    /// </summary>
    public static class OSCEComputerDBField
    {
        public static string FIELD_GUID = "GUID";
        public static string FIELD_ENGINE = "ENGINE";
        public static string FIELD_PATTERN = "PATTERN";
        public static string FIELD_PATTERNLUT = "PATTERNLUT";
        public static string FIELD_PROGRAMVERSION = "PROGRAMVERSION";
        public static string FIELD_VDI = "VDI";

        // Rows are replaced per endpoint server setting.
        public static string FIELD_SETTINGID = "SETTINGID";
    }
}
