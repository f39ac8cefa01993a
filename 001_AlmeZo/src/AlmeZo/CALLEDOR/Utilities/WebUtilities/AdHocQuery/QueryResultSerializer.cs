using System.Data;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Output format a serializer writes.
    /// </summary>
    public enum ResultSerializeType
    {
        RST_CSV,

        RST_XML
    }

    /// <summary>
    /// Writes a query result (a DbDataReader or a DataTable) to FilePath, names translated by Translator.
    /// </summary>
    public abstract class QueryResultSerializer
    {
        protected static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger( typeof( QueryResultSerializer ) );

        /// <summary>
        /// All four members are fixed here; the setters are private.
        /// </summary>
        public QueryResultSerializer( ResultSerializeType type, string filePath, string tableName, IResultTranslator translator )
        {
            SerializeType = type;
            FilePath = filePath;
            TableName = tableName;
            Translator = translator;
        }

        public ResultSerializeType SerializeType { get; private set; }

        public string FilePath { get; private set; }

        public string TableName { get; private set; }

        public IResultTranslator Translator { get; private set; }

        /// <summary>
        /// The reader comes in as object, so its type is checked by the implementation, not at
        /// compile time.
        /// </summary>
        public abstract bool serialize( object reader );

        public abstract bool serialize( DataTable table );
    }
}
