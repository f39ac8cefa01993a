/*
 * Runs provider-independent queries described by a QueryCommand and times them. Each public method
 * resolves a DbProviderFactory from the command's provider name, builds a connection from its
 * connection string, and gets a command carrying the command's parameters from
 * getCmdWithParamters. GetRecordCount multiplies the results of several count queries,
 * DoDirectQuery fills a DataTable through a data adapter, and the other two hand an open data
 * reader to a serializer or an XLS template renderer. Each query method returns elapsed wall-clock
 * seconds, and each connection is disposed when its using block ends.
 */
using System;
using System.Data;
using System.Data.Common;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class QueryCommandExecutor
    {
        public QueryCommandExecutor()
        {
        }

        #region Public Methods
        /// <summary>
        /// Runs every count statement in SelectCountCmdText on one command that keeps the same
        /// parameters, and returns the product of their results. Any zero result ends the loop and
        /// returns 0, and an empty list also returns 0. For example, results 3 and 4 give 12, while
        /// 3, 0, 5 stop at the zero and give 0.
        /// </summary>
        public int GetRecordCount( QueryCommand qCmd )
        {
            int count = 0;

            // api
            // http://msdn.microsoft.com/en-us/library/system.data.common.dbproviderfactories.aspx
            DbProviderFactory fact = DbProviderFactories.GetFactory( qCmd.ProviderName );

            // use using statement, connection will auto close when leave using scope
            using( DbConnection conn = fact.CreateConnection() )
            {
                conn.ConnectionString = qCmd.ConnString;
                conn.Open();

                DbCommand comm = getCmdWithParamters( qCmd.Params, conn, fact );
                foreach( string str in qCmd.SelectCountCmdText )
                {
                    comm.CommandText = str;
                    // A timeout of 0 lets each count statement run without a time limit.
                    comm.CommandTimeout = 0;
                    // The scalar is unboxed straight to int, so each count statement must return
                    // an int value.
                    int i = (int)comm.ExecuteScalar();
                    if( i == 0 )
                    {
                        count = 0;
                        break;
                    }

                    // Any zero has already broken out of the loop, so count is 0 here only on the
                    // first statement, which seeds the product.
                    if( count == 0 )
                    {
                        count = i;
                    }
                    else
                    {
                        count = count * i;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Creates a command on the given connection and adds one provider parameter per list
        /// entry, copying its DbType, name and value. A null list gives a command with no
        /// parameters.
        /// </summary>
        DbCommand getCmdWithParamters( QueryParameterList queryParameterList, DbConnection conn, DbProviderFactory fact )
        {
            DbCommand comm = conn.CreateCommand();

            if( queryParameterList != null )
            {
                for( int i = 0; i < queryParameterList.Count; ++i )
                {
                    DbParameter oDbParameter = fact.CreateParameter();
                    oDbParameter.DbType = queryParameterList[ i ].ParamType;
                    oDbParameter.ParameterName = queryParameterList[ i ].ParamName;
                    oDbParameter.Value = queryParameterList[ i ].ParamValue;
                    comm.Parameters.Add( oDbParameter );
                }
            }

            return comm;
        }

        /// <summary>
        /// The connection is not opened here because Fill opens a closed connection itself and
        /// closes it again afterwards.
        /// </summary>
        public double DoDirectQuery( QueryCommand qCmd, out DataTable table )
        {
            table = new DataTable();
            double consumeTime = 0.00;

            DbProviderFactory fact = DbProviderFactories.GetFactory( qCmd.ProviderName );

            using( DbConnection conn = fact.CreateConnection() )
            {
                conn.ConnectionString = qCmd.ConnString;

                DbCommand comm = getCmdWithParamters( qCmd.Params, conn, fact );
                // The caller's text runs in the same batch, after a statement that turns on
                // ARITHABORT and a carriage return.
                comm.CommandText = "SET ARITHABORT ON " + '\r' + qCmd.CommandText;
                // This method allows 600 seconds, while the reader-based methods set 0 for no
                // limit.
                comm.CommandTimeout = 600;

                DbDataAdapter da = fact.CreateDataAdapter();
                da.SelectCommand = comm;

                // The measured time covers only Fill, that is, running the query and loading all
                // rows into the table.
                DateTime beginTime = DateTime.Now;
                da.Fill( table );
                TimeSpan consume = DateTime.Now.Subtract( beginTime );
                consumeTime = consume.TotalSeconds;
            }

            return consumeTime;
        }

        /// <summary>
        /// Opens the connection, executes a reader and hands it to the serializer, so the elapsed
        /// seconds include both the query and the writing. The reader is closed in finally even
        /// when serialize throws, and this happens before the connection is disposed.
        /// </summary>
        public double DoSerializedQuery( QueryCommand qCmd, QueryResultSerializer serializer )
        {
            double consumeTime = 0.00;
            DbProviderFactory fact = DbProviderFactories.GetFactory( qCmd.ProviderName );

            using( DbConnection conn = fact.CreateConnection() )
            {
                conn.ConnectionString = qCmd.ConnString;
                conn.Open();

                DbCommand comm = getCmdWithParamters( qCmd.Params, conn, fact );
                comm.CommandText = "SET ARITHABORT ON " + '\r' + qCmd.CommandText;
                comm.CommandTimeout = 0;

                DbDataReader reader = null;
                try
                {
                    DateTime beginTime = DateTime.Now;
                    reader = comm.ExecuteReader();
                    serializer.serialize( reader );
                    TimeSpan consume = DateTime.Now.Subtract( beginTime );
                    consumeTime = consume.TotalSeconds;
                }
                finally
                {
                    if( reader != null ) reader.Close();
                }
            }

            return consumeTime;
        }

        /// <summary>
        /// Follows the same flow as DoSerializedQuery, but the renderer consumes the reader and the
        /// time includes rendering.
        /// </summary>
        public double DoTemplateRenderQuery( QueryCommand qCmd, XlsTemplateRenderer renderer )
        {
            double consumeTime = 0.00;
            DbProviderFactory fact = DbProviderFactories.GetFactory( qCmd.ProviderName );

            using( DbConnection conn = fact.CreateConnection() )
            {
                conn.ConnectionString = qCmd.ConnString;
                conn.Open();

                DbCommand comm = getCmdWithParamters( qCmd.Params, conn, fact );
                comm.CommandText = "SET ARITHABORT ON " + '\r' + qCmd.CommandText;
                comm.CommandTimeout = 0;

                DbDataReader reader = null;

                try
                {
                    DateTime beginTime = DateTime.Now;

                    reader = comm.ExecuteReader();
                    renderer.render( reader );

                    TimeSpan consume = DateTime.Now.Subtract( beginTime );
                    consumeTime = consume.TotalSeconds;
                }
                finally
                {
                    if( reader != null ) reader.Close();
                }
            }

            return consumeTime;
        }
        #endregion
    }
}
