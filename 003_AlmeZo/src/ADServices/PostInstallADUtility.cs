/*
 * Decides whether a post-install status that failed at the AD sync step should be reported as
 * done, because a manual sync has since finished. ChangeStatusIfADSyncDone passes every status
 * through unchanged except the two failure codes. For those, GetManualADSyncStatus has
 * GetManualADSyncStatusFromDatabase read one query over the database. It then returns "3" only
 * when the OU/machine sync, the user sync and the user-tree build all report success. No exception
 * handling exists here, so a connection or query failure reaches the caller.
 */
using System.Linq;
using System.Text;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using System.Data.SqlClient;
using System.Data;
using log4net;
using System.Web.Services;

namespace ADServices
{
	public class PostInstallADUtility
	{
		/// <summary>
		/// "-2" and "-3" are the only incoming statuses that trigger the database check; "3" is
		/// returned in their place once every step has succeeded.
		/// </summary>
		private const string TRIGGER_AD_SYNC_FAILED = "-2";
		private const string AD_SYNC_FAILED = "-3";
		private const string AD_SYNC_DONE = "3";

		/// <summary>
		/// Matched as strings against the ServerType column; 5 never comes from a settings row, it
		/// is the constant the query gives the system configuration row.
		/// </summary>
		private const string TYPE_SYNC_OU_AND_MACHINE = "1";
		private const string TYPE_SYNC_AD_USERS = "4";
		private const string TYPE_BUILD_USER_TREE = "5";

		/// <summary>
		/// The success values differ per step: both syncs report "0", while the user-tree build
		/// must report "8".
		/// </summary>
		private const string SYNC_OU_AND_MACHINE_SUCCEEDED = "0";
		private const string SYNC_USER_SUCCEEDED = "0";
		private const string BUILD_USER_TREE_SUCCEEDED = "8";

		private static readonly ILog m_logger = LogManager.GetLogger(typeof(PostInstallADUtility));

		/// <summary>
		/// A fresh connection is opened from this string on each database check and closed by its
		/// using block.
		/// </summary>
		private string m_connString = string.Empty;

		public PostInstallADUtility(string connString)
		{
			m_connString = connString;
		}

		/// <summary>
		/// Returns either the input status unchanged or "3"; no other value can come out.
		/// </summary>
		public string ChangeStatusIfADSyncDone(string status)
		{
			if (IsNeedToChange(status))
			{
				m_logger.Debug("Post-installation process failed due to AD Sync, check if manual AD sync started");
				return this.GetManualADSyncStatus(status);
			}
			else
			{
				m_logger.Debug("Post-installation process succeeded at AD Sync step, do nothing");
				return status;
			}
		}

		private bool IsNeedToChange(string status)
		{
			if (status == TRIGGER_AD_SYNC_FAILED || status == AD_SYNC_FAILED)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Defaults are chosen so that a missing row counts as not done: the flags start true and
		/// the fail types empty, so any step with no row leaves the status unchanged.
		/// </summary>
		private string GetManualADSyncStatus(string status)
		{
			bool isSyncOuLUTNull = true;
			bool isSyncUserLUTNull = true;
			string syncOuFailType = string.Empty;
			string syncUserFailType = string.Empty;
			string buildUserTreeFailType = string.Empty;

			GetManualADSyncStatusFromDatabase(
				ref isSyncOuLUTNull, ref isSyncUserLUTNull,
				ref syncOuFailType, ref syncUserFailType, ref buildUserTreeFailType);

			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("syncOuFailType = {0} \n", syncOuFailType);
			sb.AppendFormat("syncUserFailType = {0} \n", syncUserFailType);
			sb.AppendFormat("buildUserTreeFailType = {0} \n", buildUserTreeFailType);
			sb.AppendFormat("isSyncOuLUTNull = {0} \n", isSyncOuLUTNull);
			sb.AppendFormat("isSyncUserLUTNull = {0} ", isSyncUserLUTNull);
			m_logger.Debug(sb.ToString());

			// All five conditions must hold. For example, OU "0" with a time, users "0" with a
			// time and tree "8" gives "3". If the users row has a NULL LastUpdateTime, the
			// original "-3" is returned.
			if (syncOuFailType == SYNC_OU_AND_MACHINE_SUCCEEDED && isSyncOuLUTNull == false &&
				syncUserFailType == SYNC_USER_SUCCEEDED && isSyncUserLUTNull == false &&
				buildUserTreeFailType == BUILD_USER_TREE_SUCCEEDED)
			{
				return AD_SYNC_DONE;
			}

			return status;
		}

		/// <summary>
		/// Writes its results through the ref parameters; a type with no row leaves the caller's
		/// defaults untouched.
		/// </summary>
		private void GetManualADSyncStatusFromDatabase(
			ref bool isSyncOuLUTNull,
			ref bool isSyncUserLUTNull,
			ref string syncOuFailType,
			ref string syncUserFailType,
			ref string buildUserTreeFailType)
		{
			using (SqlConnection conn = new SqlConnection(m_connString))
			{
				conn.Open();

				StringBuilder sb = new StringBuilder();
				sb.Append("SELECT ServerType, LastUpdateTime, IsEnable, FailType ");
				sb.Append("FROM tb_ADServiceSetting WITH (NOLOCK) ");
				// Only enabled settings rows count. UNION ALL appends the m_AdUserSyncState value
				// as type 5 with a NULL time, so both parts share the same column order.
				sb.Append("WHERE ServerType IN (1,4) AND IsEnable = 1 ");
				sb.Append("UNION ALL ");
				sb.Append("SELECT 5 AS ServerType, NULL AS LastUpdateTime, IsEnable = 1, Value AS FailType ");
				sb.Append("FROM tb_SystemConfiguration WHERE Name = 'm_AdUserSyncState' ");

				using (SqlCommand command = new SqlCommand(sb.ToString(), conn))
				{
					using (SqlDataReader reader = command.ExecuteReader())
					{
						// If several enabled rows share a ServerType, the last one read overwrites
						// the earlier values.
						while (reader.Read())
						{
							if (IsSyncOuAndMachine(reader["ServerType"].ToString()))
							{
								syncOuFailType = reader["FailType"].ToString();
								// Ordinal 1 is LastUpdateTime, which relies on the column order of
								// the SELECT above.
								isSyncOuLUTNull = reader.IsDBNull(1);
							}
							else if (IsSyncADUsers(reader["ServerType"].ToString()))
							{
								syncUserFailType = reader["FailType"].ToString();
								isSyncUserLUTNull = reader.IsDBNull(1);
							}
							else if (IsBuildUserTree(reader["ServerType"].ToString()))
								buildUserTreeFailType = reader["FailType"].ToString();
						}
					}
				}
			}
		}

		private bool IsSyncOuAndMachine(string serverType)
		{
			return serverType == TYPE_SYNC_OU_AND_MACHINE;
		}

		private bool IsSyncADUsers(string serverType)
		{
			return serverType == TYPE_SYNC_AD_USERS;
		}

		private bool IsBuildUserTree(string serverType)
		{
			return serverType == TYPE_BUILD_USER_TREE;
		}
	}
}
