// Stands in for the product's suspicious-object exception list wrapper: keeps the list the
// product servers report in tb_SOExceptionList.
using System;
using System.Data;

using Newtonsoft.Json.Linq;

using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace AlmeZo.CALLEDOR.Utilities.SOExceptionListWrapper
{
    public static class SOExceptionList
    {
        /// <summary>
        /// Replaces the stored list with the entries of a reply whose "settings" is a JSON array
        /// of {"Type": …, "Data": …, "Notes": …}; returns the number stored.
        /// </summary>
        public static int Save(string connStr, ProductServerResult reply)
        {
            if (reply.errCode != "0")
                return -1;
            JArray entries = string.IsNullOrEmpty(reply.settings) ? new JArray() : JArray.Parse(reply.settings);
            SqlHelper.Execute(connStr, "DELETE FROM tb_SOExceptionList");
            foreach (JToken entry in entries)
            {
                SqlHelper.Execute(connStr, "INSERT INTO tb_SOExceptionList (SOType, SOData, Notes, UpdateUTCTime) VALUES (@Type, @Data, @Notes, @Now)",
                    "@Type", (string)entry["Type"] ?? string.Empty, "@Data", (string)entry["Data"] ?? string.Empty,
                    "@Notes", (string)entry["Notes"] ?? string.Empty, "@Now", DateTime.UtcNow);
            }
            return entries.Count;
        }
    }
}
