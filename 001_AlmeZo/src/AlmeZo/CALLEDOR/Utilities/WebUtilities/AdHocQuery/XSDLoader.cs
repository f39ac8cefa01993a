/*
 * Reads an XML Schema file that describes views and fields, and answers lookups of their physical
 * names and types through XPath. The schema is loaded once into an XPathDocument with the xs and
 * sql prefixes registered. Each lookup builds an expression that finds an xs:element by view name
 * and, for fields, an xs:attribute nested under it. LoadXml hands out one shared instance, so
 * every later caller sees the schema from the first path used.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public sealed class XSDLoader
    {
        #region Construcotr
        /// <summary>
        /// An empty path selects the default schema file; a null path is passed on unchanged.
        /// </summary>
        public XSDLoader( string filePath )
        {
            Trace.WriteLine( "XSDLoader Constructor" );

            if( filePath == String.Empty )
            {
                filePath = sDefaultXsdFilePath;
            }

            xPathDoc = new XPathDocument( filePath );
            xNavigator = xPathDoc.CreateNavigator();

            xNSManager = new XmlNamespaceManager( xNavigator.NameTable );
            xNSManager.AddNamespace( xsPrefix, xsNameSpaceURI );
            xNSManager.AddNamespace( sqlPrefix, sqlNameSpaceURI );
        }
        #endregion

        #region Property
        XPathDocument xPathDoc;
        XPathNavigator xNavigator;
        XmlNamespaceManager xNSManager;

        string XPATH_SELECT_ELEMENT_BY_NAME = "//xs:?tag[@name='?value']";
        string sqlNameSpaceURI = @"urn:schemas-microsoft-com:mapping-schema";
        string xsNameSpaceURI = @"http://www.w3.org/2001/XMLSchema";
        string sqlPrefix = @"sql";
        string xsPrefix = @"xs";
        #endregion

        #region Destructor
        ~XSDLoader()
        {
        }
        #endregion

        #region "public method"
        /// <summary>
        /// Returns the sql:relation attribute of the first xs:element named view. It returns an
        /// empty string when no such element exists or the query throws.
        /// </summary>
        public string GetViewPhysicalName( string view )
        {
            return getAttributeFromView( view, @"relation", xNSManager.LookupNamespace( sqlPrefix ) );
        }

        string getAttributeFromView( string view, string attribute, string ns )
        {
            string result = "";

            string path = XPATH_SELECT_ELEMENT_BY_NAME.Replace( "?tag", "element" );
            path = path.Replace( "?value", view );

            try
            {
                XPathNavigator node = xNavigator.SelectSingleNode( path, xNSManager );
                // Name is the prefixed name as written in the file, so this check passes only when
                // the schema itself uses the xs prefix.
                if( node != null && node.Name == "xs:element" )
                {
                    result = node.GetAttribute( attribute, ns );
                }
            }
            catch( ArgumentException e ) { Console.WriteLine( e.Message ); }
            catch( System.Xml.XPath.XPathException e ) { Console.WriteLine( e.Message ); }

            return result;
        }

        /// <summary>
        /// Returns the sql:field attribute of the named field under the named view.
        /// </summary>
        public string GetFieldPhysicalName( string view, string field )
        {
            return getAttributeFromField( view, field, @"field", xNSManager.LookupNamespace( sqlPrefix ) );
        }

        public string GetFieldType( string view, string field )
        {
            // DefaultNamespace is empty unless set, so this reads the unprefixed type attribute.
            return getAttributeFromField( view, field, @"type", xNSManager.DefaultNamespace );
        }

        /// <summary>
        /// When the lookup finds nothing, the field name comes back unchanged. For example,
        /// GetFieldType on a field with no type attribute returns the field's own name, not a type.
        /// </summary>
        string getAttributeFromField( string view, string field, string attribute, string ns )
        {
            string result = "";
            string path = "";
            string viewpath = "";
            string fieldpath = "";

            viewpath = XPATH_SELECT_ELEMENT_BY_NAME.Replace( "?tag", "element" );
            viewpath = viewpath.Replace( "?value", view );

            fieldpath = XPATH_SELECT_ELEMENT_BY_NAME.Replace( "?tag", "attribute" );
            fieldpath = fieldpath.Replace( "?value", field );

            // Joining the two expressions searches for xs:attribute nodes anywhere below the
            // view's element. For example, view Orders and field Id give
            // //xs:element[@name='Orders']//xs:attribute[@name='Id'].
            path = viewpath + fieldpath;

            try
            {
                XPathNavigator node = xNavigator.SelectSingleNode( path, xNSManager );
                if( node != null && node.Name == "xs:attribute" )
                {
                    result = node.GetAttribute( attribute, ns );
                }
            }
            catch( ArgumentException e ) { Console.WriteLine( e.Message ); }
            catch( System.Xml.XPath.XPathException e ) { Console.WriteLine( e.Message ); }

            // result is null except success, return inputed string
            if( result == "" ) return field;

            return result;
        }
        #endregion

        #region "static & singleton pattern"
        static string sDefaultXsdFilePath = "AdHocQueryXSD.xsd";
        static object oLockMe = new Object();
        static XSDLoader xsdLoader = null;

        public static XSDLoader LoadXml()
        {
            return LoadXml( sDefaultXsdFilePath );
        }
        /// <summary>
        /// Double-checked locking creates the instance at most once. After that, filePath is
        /// ignored and the existing instance is returned.
        /// </summary>
        public static XSDLoader LoadXml( string filePath )
        {
            if( xsdLoader == null )
            {
                lock( oLockMe )
                {
                    if( xsdLoader == null )
                    {
                        xsdLoader = new XSDLoader( filePath );
                    }
                }
            }
            return xsdLoader;
        }
        #endregion
    }
}
