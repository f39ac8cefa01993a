using System;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

namespace AlmeZo.CALLEDOR.Utilities.WFUtility
{
    public class WFXMLUtilty
    {
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger( typeof( WFXMLUtilty ) );

        public const string CONNECTION_STRING_NAME = "db_CMConnectionString";

        /// <summary>
        /// The account's DLP role from tb_Account, read through the web application's connection
        /// string; an unknown account has none.
        /// </summary>
        public WFUserRole Validate_User_RoleByUserGuid( CALLEDOR_MembershipUser user )
        {
            // The role is returned as constructed, with Authorization unset, when the account has
            // no row or the column is NULL.
            WFUserRole role = new WFUserRole();

            using( SqlConnection conn = new SqlConnection( new WebConnectionStrings( CONNECTION_STRING_NAME ).GetConnectionString() ) )
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT IsDLPComplianceOfficer FROM tb_Account WHERE Guid = @guid";
                // A null UserGuid is bound as an empty string rather than leaving the parameter
                // without a value.
                cmd.Parameters.AddWithValue( "@guid", (object)user.UserGuid ?? string.Empty );
                object result = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the column is NULL;
                // both leave the role unchanged.
                if( result != null && result != DBNull.Value )
                {
                    // The stored number becomes plain decimal text, e.g. 1 gives "1".
                    role.Authorization = Convert.ToInt32( result ).ToString( "d" );
                }
            }

            m_logger.DebugFormat( "Validate_User_RoleByUserGuid: {0} = {1}", user.UserGuid, role.Authorization );
            return role;
        }
    }
}
