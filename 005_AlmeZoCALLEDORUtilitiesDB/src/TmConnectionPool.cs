using System;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// An open connection lent by a pool; Dispose hands it back.
    /// </summary>
    public interface IAutoConn : IDisposable
    {
        SqlConnection SqlConn { get; }
    }

    public interface IConnectionPool
    {
        IAutoConn GetConnection();
    }

    /// <summary>
    /// Connection pool over the SQL Server connection string read through an IConnectionString.
    /// The pooling is SqlClient's own: EffectiveConnectionString is the stored string with
    /// Max Pool Size = max and Min Pool Size = min, and every connection opened on it shares that
    /// pool. GetConnection opens one; disposing the IAutoConn closes it, which returns it to the pool.
    /// </summary>
    public class TmConnectionPool : IConnectionPool
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(TmConnectionPool));

        private string m_effectiveConnectionString;
        private int m_criticalMin;

        public TmConnectionPool(int max, int min, int criticalMin, IConnectionString connStrReader)
        {
            string providerName;
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connStrReader.GetConnectionString(out providerName));
            builder.MaxPoolSize = max;
            builder.MinPoolSize = min;
            m_criticalMin = criticalMin;
            m_effectiveConnectionString = builder.ConnectionString;
            m_log.DebugFormat("Connection pool for {0}: max {1}, min {2}, critical min {3}", connStrReader.ConnStrKey, max, min, criticalMin);
        }

        public string EffectiveConnectionString
        {
            get { return m_effectiveConnectionString; }
        }

        public IAutoConn GetConnection()
        {
            SqlConnection conn = new SqlConnection(m_effectiveConnectionString);
            try
            {
                conn.Open();
            }
            catch (Exception)
            {
                conn.Dispose();
                throw;
            }
            return new AutoConn(conn);
        }

        private class AutoConn : IAutoConn
        {
            private SqlConnection m_conn;

            public AutoConn(SqlConnection conn)
            {
                m_conn = conn;
            }

            public SqlConnection SqlConn
            {
                get { return m_conn; }
            }

            public void Dispose()
            {
                if (m_conn != null)
                {
                    m_conn.Dispose();
                    m_conn = null;
                }
            }
        }
    }
}
