/*
 * Declares a callback carrying an identifier name, language and display name.
 */
using System.Data.SqlClient;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch
{
	internal delegate void StringItemHandler(string idName, string lang, string displayName);
}
