/*
 * Writes query results to a Unicode XML file at FilePath as a QueryResults root holding one VIEW
 * element, one ITEM per row and one FIELD per column. The VIEW and each FIELD carry a DisplayName
 * attribute from the translator, and each FIELD's text is the translator's display value for that
 * column. The reader path formats booleans as 1 or 0 and dates with a resource format before
 * translating, and it translates column names once from the first row. The DataTable path
 * translates a column's name again for every cell and writes values as plain text. The writer and
 * stream are closed in finally whether or not writing succeeds.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class ResultXMLSerializer : QueryResultSerializer
    {
        /// <summary>
        /// These names fix the output shape QueryResults &gt; VIEW &gt; ITEM &gt; FIELD, with
        /// DisplayName as the attribute on VIEW and FIELD.
        /// </summary>
        public const string ROOT_ELEMENT_NAME = "QueryResults";
        public const string VIEW_ELEMENT_NAME = "VIEW";
        public const string ITEM_ELEMENT_NAME = "ITEM";
        public const string FIELD_ELEMENT_NAME = "FIELD";
        public const string DISPLAY_NAME_ATTR_NAME = "DisplayName";

        public ResultXMLSerializer( string filePath, string tableName, IResultTranslator translator ) : base( ResultSerializeType.RST_XML, filePath, tableName, translator )
        {
        }

        #region public methods
        /// <summary>
        /// Only a DbDataReader is written; any other argument logs an error, creates no file and
        /// returns true. The reader is read forward to its end.
        /// </summary>
        public override bool serialize( object reader )
        {
            m_logger.DebugFormat( "[XML Serializer] serialize(object reader)" );

            bool result = true;

            XmlWriter xWriter = null;
            FileStream fStream = null;

            DbDataReader dbReader = reader as DbDataReader;
            // Collects the translated column names while the first row is written, so later rows
            // reuse them by index instead of calling the translator again.
            ArrayList header = new ArrayList();

            try
            {
                if( dbReader != null )
                {
                    fStream = new FileStream( FilePath, FileMode.Create );
                    xWriter = new XmlTextWriter( fStream, System.Text.Encoding.Unicode );

                    xWriter.WriteStartElement( ROOT_ELEMENT_NAME );
                    xWriter.WriteStartElement( VIEW_ELEMENT_NAME );

                    // The view's display name comes from the TableName given to the constructor,
                    // not from the reader.
                    xWriter.WriteAttributeString( DISPLAY_NAME_ATTR_NAME, Translator.GetViewDisplayNameById( TableName ) );

                    // write first row and get header field string from first row
                    if( dbReader.Read() )
                    {
                        // The first row is written separately because it also fills header. With
                        // no rows, header stays empty and the VIEW element is closed with no ITEM
                        // children.
                        xWriter.WriteStartElement( ITEM_ELEMENT_NAME );     // start write XML first row

                        for( int i = 0; i < dbReader.FieldCount; ++i )
                        {
                            xWriter.WriteStartElement( FIELD_ELEMENT_NAME );

                            string headerValue = Translator.GetFieldDisplayNameById( dbReader.GetName( i ) );
                            header.Add( headerValue );

                            xWriter.WriteAttributeString( DISPLAY_NAME_ATTR_NAME, headerValue );

                            string val = string.Empty;
                            // A value whose text is empty, such as DBNull, leaves val empty and
                            // skips the type-specific formatting, so GetBoolean or GetDateTime is
                            // never called on a null.
                            if( dbReader.GetValue( i ).ToString().Length > 0 )
                            {
                                if( dbReader.GetFieldType( i ) == Type.GetType( "System.Boolean" ) )
                                {
                                    // True becomes "1" and false becomes "0", the same as in the
                                    // CSV output.
                                    val = Convert.ToInt32( dbReader.GetBoolean( i ) ).ToString();
                                }
                                else if( dbReader.GetFieldType( i ) == Type.GetType( "System.DateTime" ) )
                                {
                                    // Dates use the 24-hour resource format for every view.
                                    val = dbReader.GetDateTime( i ).ToString( AdHocQueryEngine.NET.Resources.ResultSerializer_DateTimeFormat_24Hour );
                                }
                                else
                                {
                                    val = dbReader[ i ].ToString();
                                }
                            }

                            // The translator receives the column name and the formatted text, and
                            // its result becomes the element text.
                            xWriter.WriteValue( Translator.GetValueDisplayNameByValue( dbReader.GetName( i ), val ) );

                            xWriter.WriteEndElement();
                        }

                        xWriter.WriteEndElement();                         // end write XML first row
                    }

                    while( dbReader.Read() )
                    {
                        xWriter.WriteStartElement( ITEM_ELEMENT_NAME );     // start write XML row

                        for( int i = 0; i < dbReader.FieldCount; ++i )
                        {
                            xWriter.WriteStartElement( FIELD_ELEMENT_NAME );

                            // header[i] relies on every row having the same FieldCount as the
                            // first row, which holds for rows of a single result set.
                            xWriter.WriteAttributeString( DISPLAY_NAME_ATTR_NAME, header[ i ].ToString() );

                            string val = string.Empty;
                            if( dbReader.GetValue( i ).ToString().Length > 0 )
                            {
                                if( dbReader.GetFieldType( i ) == Type.GetType( "System.Boolean" ) )
                                {
                                    val = Convert.ToInt32( dbReader.GetBoolean( i ) ).ToString();
                                }
                                else if( dbReader.GetFieldType( i ) == Type.GetType( "System.DateTime" ) )
                                {
                                    val = dbReader.GetDateTime( i ).ToString( AdHocQueryEngine.NET.Resources.ResultSerializer_DateTimeFormat_24Hour );
                                }
                                else
                                {
                                    val = dbReader[ i ].ToString();
                                }
                            }

                            xWriter.WriteValue( Translator.GetValueDisplayNameByValue( dbReader.GetName( i ), val ) );

                            xWriter.WriteEndElement();
                        }

                        xWriter.WriteEndElement();                                                 // end write XML row
                    }

                    // These two calls close VIEW and then QueryResults.
                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();
                }
                else
                {
                    m_logger.ErrorFormat( "[XML Serializer] serialize(object reader is null)" );
                }

            }
            catch( Exception ex )
            {
                // As in the CSV serializer, result becomes false only on the rethrow path, so a
                // normal return gives true.
                result = false;
                Console.WriteLine( ex.Message );
                throw ex;
            }
            finally
            {
                if( xWriter != null ) xWriter.Close();
                if( fStream != null ) fStream.Close();
            }

            return result;
        }

        /// <summary>
        /// Writes a DataTable and takes the view display name from the table's own TableName. There
        /// is no first-row special case, so each cell's DisplayName is translated from the column
        /// Caption.
        /// </summary>
        public override bool serialize( DataTable table )
        {
            m_logger.DebugFormat( "[XML Serializer] serialize(DataTable table)" );

            bool result = true;

            XmlWriter xWriter = null;
            FileStream fStream = null;

            try
            {
                fStream = new FileStream( FilePath, FileMode.Create );
                xWriter = new XmlTextWriter( fStream, System.Text.Encoding.Unicode );

                xWriter.WriteStartElement( ROOT_ELEMENT_NAME );
                xWriter.WriteStartElement( VIEW_ELEMENT_NAME );

                xWriter.WriteAttributeString( DISPLAY_NAME_ATTR_NAME, Translator.GetViewDisplayNameById( table.TableName ) );

                foreach( DataRow row in table.Rows )
                {
                    xWriter.WriteStartElement( ITEM_ELEMENT_NAME );     // start write XML row

                    for( int i = 0; i < table.Columns.Count; ++i )
                    {
                        xWriter.WriteStartElement( FIELD_ELEMENT_NAME );

                        xWriter.WriteAttributeString( DISPLAY_NAME_ATTR_NAME, Translator.GetFieldDisplayNameById( table.Columns[ i ].Caption ) );
                        // Values are row[i].ToString() with no boolean or date formatting, so they
                        // follow the column type's default text, and DBNull gives an empty string.
                        xWriter.WriteValue( Translator.GetValueDisplayNameByValue( table.Columns[ i ].ColumnName, row[ i ].ToString() ) );

                        xWriter.WriteEndElement();
                    }

                    xWriter.WriteEndElement();                             // end write XML row
                }

                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
            }
            catch( Exception ex )
            {
                result = false;
                Console.WriteLine( ex.Message );
                throw ex;
            }
            finally
            {
                if( xWriter != null ) xWriter.Close();
                if( fStream != null ) fStream.Close();
            }

            return result;
        }

        #endregion
    }
}
