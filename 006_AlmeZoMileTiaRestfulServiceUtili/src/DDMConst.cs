/*
 * Holds database stored procedure names and a small set of integer category codes as static
 * read-only fields for use within the assembly. Neither struct has instance state, so both are
 * read only through their static members.
 */
namespace AlmeZo.MileTia.RestfulServiceUtility
{
    #region struct SPs
    /// <summary>
    /// Each field's value is exactly its own field name, so renaming a field does not change the
    /// string it holds; to point a field at a different procedure, its value must be edited too.
    /// Blank lines separate the entries into groups.
    /// </summary>
    internal struct SPs
    {
        internal static readonly string sp_ddm_webdetectionview = "sp_ddm_webdetectionview";
        internal static readonly string sp_DDM_AddComment = "sp_DDM_AddComment";
        internal static readonly string sp_DDM_QueryCommentList = "sp_DDM_QueryCommentList";
        internal static readonly string sp_DDM_MailDetectionView = "sp_DDM_MailDetectionView";
        internal static readonly string sp_DDM_MailDetectionViewDetail = "sp_DDM_MailDetectionViewDetail";
        internal static readonly string sp_DDM_UpdateResolvedState = "sp_DDM_UpdateResolvedState";

        internal static readonly string sp_DDM_QueryUntaggedLogByBatch = "sp_DDM_QueryUntaggedLogByBatch";
        internal static readonly string sp_DDM_UpdateTaggedLogWatermark = "sp_DDM_UpdateTaggedLogWatermark";

        internal static readonly string sp_DDM_ApplyIgnoreRule = "sp_DDM_ApplyIgnoreRule";
        internal static readonly string sp_DDM_QueryIgnoreRule = "sp_DDM_QueryIgnoreRule";
        internal static readonly string sp_DDM_CreateIgnoreRule = "sp_DDM_CreateIgnoreRule";
        internal static readonly string sp_DDM_DeleteIgnoreRule = "sp_DDM_DeleteIgnoreRule";
        internal static readonly string sp_DDM_UpdateIgnoreRule = "sp_DDM_UpdateIgnoreRule";
        /// <summary>
        /// The plain and V2 smart-search names are separate entries that exist side by side, so
        /// each caller chooses which procedure to use.
        /// </summary>
        internal static readonly string sp_DDM_WebDetectionView_SmartSearch = "sp_DDM_WebDetectionView_SmartSearch";
        internal static readonly string sp_DDM_WebDetectionView_SmartSearchV2 = "sp_DDM_WebDetectionView_SmartSearchV2";
        internal static readonly string sp_DDM_MailDetectionView_SmartSearch = "sp_DDM_MailDetectionView_SmartSearch";
        internal static readonly string sp_DDM_MailDetectionView_SmartSearchV2 = "sp_DDM_MailDetectionView_SmartSearchV2";

        internal static readonly string sp_DDM_CreateSmartSearchCriteria = "sp_DDM_CreateSmartSearchCriteria";
        internal static readonly string sp_DDM_QuerySmartSearchCriteria = "sp_DDM_QuerySmartSearchCriteria";
        internal static readonly string sp_DDM_UpdateSmartSearchCriteria = "sp_DDM_UpdateSmartSearchCriteria";
        internal static readonly string sp_DDM_DeleteSmartSearchCriteria = "sp_DDM_DeleteSmartSearchCriteria";
        internal static readonly string sp_DDM_InitialTaggingWatermark = "sp_DDM_InitialTaggingWatermark";
        internal static readonly string sp_DDM_DisableFailedIgnoreRule = "sp_DDM_DisableFailedIgnoreRule";

        internal static readonly string sp_DDM_QueryIPCountries = "sp_DDM_QueryIPCountries";

        internal static readonly string sp_DDM_QueryProductInfo = "sp_DDM_QueryProductInfo";

        internal static readonly string sp_DDM_SetCustomColumnSetting = "sp_DDM_SetCustomColumnSetting";
        internal static readonly string sp_DDM_QueryCustomizeColumnsSetting = "sp_DDM_QueryCustomizeColumnsSetting";
    }
    #endregion

    #region struct Category
    /// <summary>
    /// Without an access modifier this struct is internal, like SPs. The codes run from 0 to 3 with
    /// no gaps. Because the fields are static readonly rather than const, they are read at run time
    /// and cannot serve as case labels in a switch or as attribute arguments.
    /// </summary>
    struct Category
    {
        internal static readonly int DDI = 0;
        internal static readonly int DDEI = 1;
        internal static readonly int DDEI_FILE = 2;
        internal static readonly int DDEI_URL = 3;
    }
    #endregion
}
