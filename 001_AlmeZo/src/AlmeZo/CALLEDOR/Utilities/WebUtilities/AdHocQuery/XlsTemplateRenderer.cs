/*
 * Loads the spreadsheet template, finds its worksheet table and appends one row per record of the
 * reader, with one typed cell per column, then saves the whole document to FilePath. The template
 * file is only read, never written. Callers build the renderer with both paths and then call
 * render with a reader that has not yet been read, because render reads it to its end.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Fills a spreadsheet template (an XML Spreadsheet 2003 workbook, which Excel opens) with a
    /// query result: one row per record appended to the first worksheet's table, below the rows the
    /// template already holds (e.g. a title and the column headings), written to FilePath.
    /// </summary>
    public class XlsTemplateRenderer
    {
        public const string SS_NAMESPACE = "urn:schemas-microsoft-com:office:spreadsheet";

        public XlsTemplateRenderer( string templateFilePath, string filePath )
        {
            TemplateFilePath = templateFilePath;
            FilePath = filePath;
        }

        public string TemplateFilePath { get; private set; }

        public string FilePath { get; private set; }

        public bool render( DbDataReader reader )
        {
            XmlDocument doc = new XmlDocument();
            doc.Load( TemplateFilePath );

            XmlNamespaceManager ns = new XmlNamespaceManager( doc.NameTable );
            ns.AddNamespace( "ss", SS_NAMESPACE );
            // SelectSingleNode returns the first match in document order, so only the first
            // worksheet gets rows; the namespace manager matches the spreadsheet namespace
            // whatever prefix the template uses.
            XmlElement table = doc.SelectSingleNode( "/ss:Workbook/ss:Worksheet/ss:Table", ns ) as XmlElement;
            if( table == null )
            {
                throw new AdHocQueryException( string.Format( "No worksheet table in template {0}", TemplateFilePath ) );
            }
            // The row count the template states would no longer hold.
            table.RemoveAttribute( "ExpandedRowCount", SS_NAMESPACE );

            // An empty result still saves a copy of the template's rows.
            while( reader.Read() )
            {
                XmlElement row = doc.CreateElement( "ss", "Row", SS_NAMESPACE );
                for( int i = 0; i < reader.FieldCount; i++ )
                {
                    XmlElement cell = doc.CreateElement( "ss", "Cell", SS_NAMESPACE );
                    XmlElement data = doc.CreateElement( "ss", "Data", SS_NAMESPACE );
                    object value = reader.GetValue( i );
                    string type = "String";
                    // A DBNull column converts to an empty string and so becomes an empty String
                    // cell.
                    string text = Convert.ToString( value, CultureInfo.InvariantCulture );
                    if( value is DateTime )
                    {
                        type = "DateTime";
                        text = ( (DateTime)value ).ToString( "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture );
                    }
                    else if( value is int || value is long || value is short || value is byte || value is decimal || value is double || value is float )
                    {
                        // The invariant culture keeps a '.' decimal point, so 1.5 is written as
                        // "1.5" in every locale.
                        type = "Number";
                    }
                    data.SetAttribute( "Type", SS_NAMESPACE, type );
                    data.InnerText = text;
                    cell.AppendChild( data );
                    row.AppendChild( cell );
                }
                table.AppendChild( row );
            }

            doc.Save( FilePath );
            // render returns true whenever it completes; a failure to load, find the table or save
            // surfaces as an exception instead.
            return true;
        }
    }
}
