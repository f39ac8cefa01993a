/*
 * Shared AD string values: the LDAP and GC path prefixes, the DC, OU and CN name-component
 * prefixes, four schema class names and two type labels.
 */
using System;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.DB;
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    public static class AdStringDefinition
    {
        // LDAP
        public static string STR_LDAP_PREFIX = "LDAP://";
        // GC
        public static string STR_GC_PREFIX = "GC://";
        // ADS
        public static string STR_DC_PREFIX = "DC=";
        public static string STR_OU_PREFIX = "OU=";
        public static string STR_CN_PREFIX = "CN=";

        // Schema
        public static string STR_CON_SCHEMANAME = "container";
        public static string STR_OU_SCHEMANAME = "organizationalUnit";
        public static string STR_BUILTIN_SCHEMANAME = "builtinDomain";
        public static string STR_COMPUTER_SCHEMANAME = "computer"; 


        /// <summary>
        /// Lower-case type labels, kept separate from the schema class names above; "ou" is not
        /// "organizationalUnit".
        /// </summary>
        public static string STR_TYPE_DOMAIN = "domain";
        public static string STR_TYPE_OU = "ou";
    }



}
