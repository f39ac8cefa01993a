/*
 * Reads settings from the local machine registry and holds one lazily created database connection
 * pool. CALLEDORRegistry.GetValue resolves a subkey under a fixed HKEY_LOCAL_MACHINE root and
 * falls back to a caller-supplied default when the key is missing, the value is missing or the
 * read fails. ConnectionPoolSingleton uses it to read the pool's minimum, maximum and
 * critical-minimum sizes and builds a TmConnectionPool from them. Instance() creates that object
 * on its first call and returns the cached one afterwards.
 */
using System;

using Microsoft.Win32;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    #region Class
    //------------------------------------------------------------------------------------------------
    // Interface for CALLEDOR Registry Entry
    //------------------------------------------------------------------------------------------------
    internal class CALLEDORRegistry
	{
		#region Public static method
		//------------------------------------------------------------------------------------------------
		// Name
		//    GetValue
		// 
		//------------------------------------------------------------------------------------------------
		// Function
		//    Get the specified registry value with default value.
		//------------------------------------------------------------------------------------------------
		// Arguments
		//    subKey           : Sub Key
		//    valueName        : Specify the registry name to get
		//    defaultValue     : The default value to return when any errors occurred
		//------------------------------------------------------------------------------------------------
		// Return value
		//    The value of registry or default value 
		//------------------------------------------------------------------------------------------------
		public static object GetValue(string subKey, string valueName, object defaultValue)
		{
			// Every lookup is rooted here and subKey is appended, so callers pass only the path
			// below this key. subKey must not be null, because StartsWith runs before the try
			// block.
			string fullKeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\AlmeZo\\TVCS";

			// Avoids a doubled separator: \Package\CALLEDOR\LogProcessor and
			// Package\CALLEDOR\LogProcessor both yield
			// HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS\Package\CALLEDOR\LogProcessor.
			if (subKey.StartsWith("\\"))
				fullKeyName += subKey;
			else
				fullKeyName += "\\" + subKey;

			try
			{
				object rtnValue = Microsoft.Win32.Registry.GetValue(
										fullKeyName, valueName, 
										defaultValue);

				// Registry.GetValue returns null when the key itself is absent and defaultValue
				// when only the value is absent, so both cases end with defaultValue.
				return (rtnValue == null) ? defaultValue : rtnValue;
			}
			catch(Exception exc)
			{
                // Any exception, such as denied access, is logged with the resolved key and
                // swallowed, so a call that passes the StartsWith step always returns a value.
                Logger.Instance.WarnFormat("Unable to get registry value of key: {0}, value: {1}. Default value is used: {2}",
                    fullKeyName, valueName, (defaultValue == null) ? "null": defaultValue);
                Logger.Instance.WarnFormat("Reason: {0}", exc);

				return defaultValue;
			}
		}
		#endregion
	}

    internal class ConnectionPoolSingleton
    {
        /// <summary>
        /// Cached instance, null until Instance() first runs.
        /// </summary>
        private static ConnectionPoolSingleton s_connPool = null;

        private AlmeZo.CALLEDOR.Utilities.DB.TmConnectionPool connPool_ = null;

        //The secure string has already been saved in the web application config file.
        //here to get the connection information for the connection.
        public ConnectionPoolSingleton()
        {
        	//Get the connection pool min, max with default values...
            int pool_min = (int)CALLEDORRegistry.GetValue(
                                @"\Package\CALLEDOR\LogProcessor",
                                "DbPoolMin",
                                10);

            // These unboxing casts need each registry value to be a DWORD or absent. A value
            // stored as text would make the cast throw InvalidCastException, and the constructor
            // would fail.
            int pool_max = (int)CALLEDORRegistry.GetValue(
                                @"\Package\CALLEDOR\LogProcessor",
                                "DbPoolMax",
                                200);

            int pool_critical_min = (int)CALLEDORRegistry.GetValue(
                                @"\Package\CALLEDOR\LogProcessor",
                                "DbPoolCriticalMin",
                                50);

            Logger.Instance.Debug(String.Format("WEB_APP_VIRTUAL_PATH : [{0}], SYSTEM_DATABASE_CONNECTION_STRING : [{1}]", 
                "/WebApp", 
                "db_CMConnectionString"));

            AlmeZo.CALLEDOR.Utilities.Configuration.IConnectionString s_conn = new AlmeZo.CALLEDOR.Utilities.Configuration.SystemConnectionStrings("/WebApp", 
                                                                                                                                             "db_CMConnectionString");
            Logger.Instance.Debug(String.Format("ConnectionString : [{0}]", s_conn));
            // Arguments are given in max, min, critical-min order. With no registry values, the
            // pool gets 200, 10 and 50.
            connPool_ = new AlmeZo.CALLEDOR.Utilities.DB.TmConnectionPool(pool_max, pool_min, pool_critical_min, s_conn);
        }

        public AlmeZo.CALLEDOR.Utilities.DB.TmConnectionPool ConnPool
        {
            get
            {
                return connPool_;
            }
        }

        /// <summary>
        /// Creates the instance on the first call and returns the same object on later calls, so
        /// the registry reads and pool construction happen only once per cached instance.
        /// </summary>
        public static ConnectionPoolSingleton Instance()
        {
            if (s_connPool == null)
            {
                Logger.Instance.Info("connection pool is empty, ready to re-create one");

                s_connPool = new ConnectionPoolSingleton();
                if (s_connPool == null)
                {
                    Logger.Instance.Warn("connection pool is null -- Exception!");
                }
            }
            else
            {
                Logger.Instance.Info("connection pool is not empty!");
            }

            return s_connPool;
        }

    }
	#endregion
}
