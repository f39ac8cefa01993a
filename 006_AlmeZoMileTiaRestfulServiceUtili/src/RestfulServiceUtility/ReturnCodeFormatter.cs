using Newtonsoft.Json.Linq;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.RestfulServiceUtility
{
    /// <summary>
    /// Generic error ids of the REST services, sent as ErrorCode in the error body.
    /// </summary>
    public enum InventoryGenericError
    {
        DB_ERROR,
        EDB_UNAVAILABLE
    }

    /// <summary>
    /// Database error ids. Undefined means no error detail is known.
    /// </summary>
    public enum InventoryDBError
    {
        Undefined
    }

    /// <summary>
    /// Turns error ids into the JSON error body of the REST services, the same shape as
    /// Helper.CreateErrorJson: {"Result":"1","ErrorCode":"...","ErrorMsg":"..."}.
    /// </summary>
    public static class ReturnCodeFormatter
    {
        public static string ConvertReturnCodeToJson(InventoryGenericError error)
        {
            return CreateJson(error.ToString(), GetErrorMsg(error));
        }

        public static string GetDBErrorMsg(InventoryDBError error)
        {
            return (error == InventoryDBError.Undefined) ? string.Empty : error.ToString();
        }

        internal static string GetErrorMsg(InventoryGenericError error)
        {
            switch (error)
            {
                case InventoryGenericError.EDB_UNAVAILABLE:
                    return "The database is unavailable or did not answer in time.";
                default:
                    return "The database operation failed.";
            }
        }

        internal static string CreateJson(string errorCode, string errorMsg)
        {
            JObject result = new JObject();
            result.Add("Result", "1");
            result.Add("ErrorCode", errorCode);
            result.Add("ErrorMsg", errorMsg);
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
