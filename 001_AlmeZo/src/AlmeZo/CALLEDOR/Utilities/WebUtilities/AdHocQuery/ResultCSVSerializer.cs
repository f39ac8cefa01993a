/*
 * Writes query results to a tab-separated text file at FilePath, from either an open data reader
 * or a filled DataTable. Both paths write a header line that starts with "#" and continues with
 * translated column display names. Each row then gets one line that starts with a running row
 * number from 1 and holds each value passed through the translator. Int columns are written bare;
 * other values are wrapped in double quotes. The file is created or overwritten with Unicode
 * encoding, and the writer and stream are closed even when writing fails.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Data.Common;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class ResultCSVSerializer : QueryResultSerializer
    {
        /// <summary>
        /// This separator goes between every column, including after the row number, and it is a
        /// tab character.
        /// </summary>
        private const string DILEMETER_COMMA = "\t";
        public ResultCSVSerializer( string filePath, string tableName, IResultTranslator translator ) : base( ResultSerializeType.RST_CSV, filePath, tableName, translator )
        {
        }

        #region "private methods"
        /// <summary>
        /// Doubles each double quote so a value can sit inside quotes, e.g. say "x" becomes say
        /// ""x"". A null value is returned unchanged.
        /// </summary>
        private string RefineContent( string strContent )
        {
            if( strContent == null ) return strContent;

            if( strContent.Contains( "\"" ) )
            {
                return strContent.Replace( "\"", "\"\"" );
            }
            return strContent;
        }
        #endregion

        #region "public methods"
        /// <summary>
        /// Only a DbDataReader argument is written; any other argument leaves the file untouched
        /// and returns true. Rows are read forward until Read returns false, so this call consumes
        /// the reader.
        /// </summary>
        public override bool serialize( object reader )
        {
            m_logger.DebugFormat( "[CSV Serializer] serialize(object reader)" );

            bool result = true;

            StreamWriter sWriter = null;
            FileStream fStream = null;

            DbDataReader dbReader = reader as DbDataReader;
            if( dbReader != null )
            {
                try
                {
                    fStream = new FileStream( FilePath, FileMode.Create );
                    sWriter = new StreamWriter( fStream, System.Text.Encoding.Unicode );

                    // The first header cell is "#" to line up with the row-number column written
                    // before each data row.
                    sWriter.Write( "#" + DILEMETER_COMMA );
                    // column header
                    for( int i = 0; i < dbReader.FieldCount; i++ )
                    {
                        sWriter.Write( Translator.GetFieldDisplayNameById( dbReader.GetName( i ) ) );
                        if( i < dbReader.FieldCount - 1 ) sWriter.Write( DILEMETER_COMMA );
                    }
                    sWriter.Write( "\r\n" );

                    // column value
                    long ctr = 1;
                    while( dbReader.Read() )
                    {
                        sWriter.Write( ctr.ToString() + DILEMETER_COMMA );
                        ctr++;

                        for( int i = 0; i < dbReader.FieldCount; i++ )
                        {
                            Type type = dbReader.GetFieldType( i );

                            // Int fields go through the translator but are neither quoted nor
                            // escaped.
                            if( typeof( int ) == type )
                            {
                                sWriter.Write( Translator.GetValueDisplayNameByValue( dbReader.GetName( i ), dbReader[ i ].ToString() ) );
                            }
                            else
                            {
                                // treat any things as string
                                if( Type.GetType( "System.Boolean" ) == type && !dbReader.IsDBNull( i ) )
                                {
                                    // A non-null boolean becomes "1" or "0" before translation and
                                    // is quoted. A null boolean does not match this branch or the
                                    // date branch, so it reaches the general string branch as an
                                    // empty value.
                                    sWriter.Write( "\"" + Translator.GetValueDisplayNameByValue( dbReader.GetName( i ), Convert.ToInt32( dbReader.GetBoolean( i ) ).ToString() ) + "\"" );
                                }
                                else if( Type.GetType( "System.DateTime" ) == type )
                                {
                                    // The translated raw text is kept only when the value does not
                                    // parse as a date, such as a null cell whose text is empty. A
                                    // value that parses is reformatted: the ExportBlacklistInfo
                                    // table uses the resource format, and every other table uses
                                    // month/day/year with 24-hour time.
                                    string dateFormat = "MM/dd/yyyy HH:mm:ss";

                                    string dateStr = Translator.GetValueDisplayNameByValue( dbReader.GetName( i ), dbReader[ i ].ToString() );
                                    DateTime value = new DateTime();
                                    if( DateTime.TryParse( dbReader[ i ].ToString(), out value ) )
                                    {
                                        if( TableName == "ExportBlacklistInfo" )
                                        {
                                            dateStr = value.ToString( AdHocQueryEngine.NET.Resources.ResultSerializer_DateTimeFormat_24Hour );
                                        }
                                        else
                                        {
                                            dateStr = value.ToString( dateFormat );
                                        }
                                    }

                                    // Date text is quoted but not passed through RefineContent.
                                    sWriter.Write( "\"" + dateStr + "\"" );
                                }
                                else
                                {
                                    string strContent = Translator.GetValueDisplayNameByValue( dbReader.GetName( i ), dbReader[ i ].ToString() );

                                    strContent = RefineContent( strContent );

                                    sWriter.Write( "\"" + strContent + "\"" );
                                }
                            }

                            // No separator follows the last column, so each line has FieldCount +
                            // 1 cells, counting the row number.
                            if( i < dbReader.FieldCount - 1 ) sWriter.Write( DILEMETER_COMMA );
                        }

                        // one line end
                        sWriter.Write( "\r\n" );
                    }
                }
                catch( Exception ex )
                {
                    // The flag is set only before rethrowing, so a normal return always reports
                    // true.
                    result = false;
                    Console.WriteLine( ex.Message );
                    throw ex;
                }
                finally
                {
                    // Closing the writer first flushes its buffered text before the stream is
                    // closed.
                    if( sWriter != null ) sWriter.Close();
                    if( fStream != null ) fStream.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the same layout from a DataTable. Headers use each column's Caption, while value
        /// lookups use ColumnName. Booleans and dates get no special formatting; they are written
        /// as their ToString text inside quotes.
        /// </summary>
        public override bool serialize( DataTable table )
        {
            m_logger.DebugFormat( "[CSV Serializer] serialize(DataTable table)" );

            bool result = true;

            StreamWriter sWriter = null;
            FileStream fStream = null;
            try
            {
                fStream = new FileStream( FilePath, FileMode.Create );
                sWriter = new StreamWriter( fStream, System.Text.Encoding.Unicode );

                sWriter.Write( "#" + DILEMETER_COMMA );
                // column header
                for( int i = 0; i < table.Columns.Count; i++ )
                {
                    sWriter.Write( Translator.GetFieldDisplayNameById( table.Columns[ i ].Caption ) );
                    if( i < table.Columns.Count - 1 ) sWriter.Write( DILEMETER_COMMA );
                }
                sWriter.Write( "\r\n" );

                // column value
                long ctr = 1;
                foreach( DataRow row in table.Rows )
                {
                    sWriter.Write( ctr.ToString() + DILEMETER_COMMA );
                    ctr++;

                    for( int i = 0; i < table.Columns.Count; i++ )
                    {
                        Type type = table.Columns[ i ].DataType;

                        if( typeof( int ) == type )
                        {
                            sWriter.Write( Translator.GetValueDisplayNameByValue( table.Columns[ i ].ColumnName, row[ i ].ToString() ) );
                        }
                        else
                        {
                            // treat any things as string
                            string strContent = Translator.GetValueDisplayNameByValue( table.Columns[ i ].ColumnName, row[ i ].ToString() );
                            strContent = RefineContent( strContent );

                            sWriter.Write( "\"" + strContent + "\"" );
                        }

                        if( i < table.Columns.Count - 1 ) sWriter.Write( DILEMETER_COMMA );
                    }

                    // one line end
                    sWriter.Write( "\r\n" );
                }
            }
            catch( Exception ex )
            {
                result = false;
                Console.WriteLine( ex.Message );
                throw ex;
            }
            finally
            {
                if( sWriter != null ) sWriter.Close();
                if( fStream != null ) fStream.Close();
            }

            return result;
        }
        #endregion
    }
}
