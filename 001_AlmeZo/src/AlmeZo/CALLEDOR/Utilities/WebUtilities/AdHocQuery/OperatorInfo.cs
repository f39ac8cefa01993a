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

        public string OperatorID = string.Empty;

        public string OperatorString = string.Empty;

        /// <summary>
        /// The operand is matched with LIKE: the wildcards a user types in it are quoted so they match literally.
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
