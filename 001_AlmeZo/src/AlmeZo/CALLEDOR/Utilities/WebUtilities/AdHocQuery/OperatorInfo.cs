namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// A criterion operator (UIMeta.xml, Operator). In OperatorString, @MATCH stands for the match
    /// condition, @FIELD for the field, @1..@n for the operands and @1... for a variable operand list.
    /// </summary>
    public class OperatorInfo
    {
        public const string VARIABLE_OPERAND = "@1...";
        public const string CAST_VALUE = "@VALUE";

        /// <summary>
        /// The escape character an AutoQuote operator names in its LIKE ... ESCAPE '!' clause.
        /// </summary>
        public const char LIKE_ESCAPE = '!';

        public string OperatorID = string.Empty;

        public string OperatorString = string.Empty;

        /// <summary>
        /// The operand is matched with LIKE ... ESCAPE '!': the wildcards a user types in it are
        /// quoted (QuoteLikeWildcards) so they match literally.
        /// </summary>
        public bool AutoQuote = false;

        public int ParameterNum = 1;

        /// <summary>
        /// Takes any number of operands in place of @1...
        /// </summary>
        public bool VaraibleParam = false;

        /// <summary>
        /// A pattern around each operand, @VALUE standing for it, e.g. %@VALUE% for "contains".
        /// </summary>
        public string CastValueString = string.Empty;

        public string Delimiter = ", ";

        /// <summary>
        /// a%b_[c!d becomes a!%b!_![c!!d.
        /// </summary>
        public static string QuoteLikeWildcards( string value )
        {
            System.Text.StringBuilder quoted = new System.Text.StringBuilder( value.Length );
            foreach( char c in value )
            {
                if( c == LIKE_ESCAPE || c == '%' || c == '_' || c == '[' )
                {
                    quoted.Append( LIKE_ESCAPE );
                }
                quoted.Append( c );
            }
            return quoted.ToString();
        }

        public string GetCastValue( string value )
        {
            return CastValueString.Replace( CAST_VALUE, value );
        }

        public string GetReplacedVariableOpString( string operatorString, string operands )
        {
            return operatorString.Replace( VARIABLE_OPERAND, operands );
        }

        public string GetDilemeterOfVariableOperand()
        {
            return Delimiter;
        }
    }
}
