using System;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// The stored form of a criterion's values (tb_CustomCriterions.CC_Value): each value
    /// percent-encoded, the values joined by commas, e.g. {"a,b", "c"} is stored as "a%2Cb,c".
    /// </summary>
    public static class QueryCriteriaValueCodec
    {
        public const char VALUE_SEPARATOR = ',';

        public static string Encode( string value )
        {
            return Uri.EscapeDataString( value ?? string.Empty );
        }

        public static string Encode( string[] values )
        {
            return string.Join( VALUE_SEPARATOR.ToString(), Array.ConvertAll( values, Encode ) );
        }

        public static string[] Decode( string encodedValue )
        {
            return Array.ConvertAll( ( encodedValue ?? string.Empty ).Split( VALUE_SEPARATOR ), Uri.UnescapeDataString );
        }
    }
}
