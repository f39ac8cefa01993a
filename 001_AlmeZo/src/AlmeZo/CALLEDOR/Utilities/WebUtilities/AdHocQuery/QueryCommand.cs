using System.Collections.Generic;
using System.Data;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// A built query: its SQL, the count queries whose results multiply to the row count, and the
    /// parameters both use.
    /// </summary>
    public class QueryCommand
    {
        public string ConnString = string.Empty;

        public string ProviderName = string.Empty;

        public string CommandText = string.Empty;

        public string[] SelectCountCmdText = new string[ 0 ];

        public QueryParameterList Params = new QueryParameterList();
    }

    public class QueryParameter
    {
        public DbType ParamType = DbType.String;

        public string ParamName = string.Empty;

        public object ParamValue = null;
    }

    public class QueryParameterList
    {
        public const string PARAM_NAME_PREFIX = "@QP";

        private List<QueryParameter> m_params = new List<QueryParameter>();

        public int Count
        {
            get { return m_params.Count; }
        }

        public QueryParameter this[ int index ]
        {
            get { return m_params[ index ]; }
        }

        /// <summary>
        /// Names the parameter by its position (@QP0, @QP1, ...) and returns it.
        /// </summary>
        public QueryParameter Add( QueryParameter param )
        {
            param.ParamName = PARAM_NAME_PREFIX + m_params.Count.ToString();
            m_params.Add( param );
            return param;
        }
    }
}
