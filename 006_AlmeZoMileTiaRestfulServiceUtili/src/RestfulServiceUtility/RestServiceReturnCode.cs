using AlmeZo.CALLEDOR.Utilities.WebUtilities.RestfulServiceUtility;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    /// <summary>
    /// Response codes carried by RestfulServiceException: -6 for a command timeout, -3 for a
    /// failed database operation (the same numbers WebDetectionViewDataProvider uses).
    /// </summary>
    public enum RestServiceErrorCodeAdapter
    {
        CommandTimeoutError = -6,
        SQLReturnCodeError = -3
    }

    /// <summary>
    /// Return codes of the REST services whose JSON error body is built by
    /// ConvertReturnCodeToJson.
    /// </summary>
    public enum RestServiceReturnCode
    {
        DataBaseError
    }

    public static class RestServiceReturnCodeExtensions
    {
        public static string ConvertReturnCodeToJson(this RestServiceReturnCode code)
        {
            return ReturnCodeFormatter.ConvertReturnCodeToJson(InventoryGenericError.DB_ERROR);
        }
    }

    /// <summary>
    /// Query modes of the detection-view search procedures (@queryMode).
    /// </summary>
    public class DataProvider
    {
        public enum QueryMode
        {
            FirstPage = 0,
            PlaybackNextPage = 1,
            Export = 2
        }
    }
}
