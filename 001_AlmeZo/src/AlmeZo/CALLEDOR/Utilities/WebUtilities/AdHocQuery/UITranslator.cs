using System.Security;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Translates query results with the UI metadata, the string table and the id mapping: a view
    /// id by string table "AdHocView", a field id by "AdHocField", and a value through the id
    /// mapping and string table of its field's category (UIMeta Field/@Category, else the field
    /// id). Names that have no translation come back as given. Output is XML-encoded unless
    /// SetXmlEncode(false) is called.
    /// </summary>
    public class UITranslator : IResultTranslator
    {
        public const string VIEW_STRING_TABLE = "AdHocView";
        public const string FIELD_STRING_TABLE = "AdHocField";

        private UIMetaQuery m_uiMeta;
        private StringTableXmlWrapper m_stringTable = new StringTableXmlWrapper();
        private IDMappingWrapper m_idMapping = new IDMappingWrapper();
        private bool m_xmlEncode = true;

        public UITranslator( string uiMetaFilePath, string stringTableFilePath, string idMappingFilePath )
        {
            m_uiMeta = UIMetaQuery.LoadXml( uiMetaFilePath );
            m_stringTable.LoadFromFile( stringTableFilePath );
            m_idMapping.LoadFromFile( idMappingFilePath );
        }

        public void SetXmlEncode( bool xmlEncode )
        {
            m_xmlEncode = xmlEncode;
        }

        public string GetViewDisplayNameById( string viewId )
        {
            return encode( lookup( viewId, VIEW_STRING_TABLE ) ?? viewId );
        }

        public string GetFieldDisplayNameById( string fieldId )
        {
            return encode( lookup( fieldId, FIELD_STRING_TABLE ) ?? fieldId );
        }

        public string GetValueDisplayNameByValue( string fieldId, string value )
        {
            string category = m_uiMeta.GetValueCategoryByFieldID( fieldId );

            string stringId = ( value == null || value.IndexOf( '\'' ) >= 0 ) ? null : m_idMapping.GetNamebyStringIDFromIDMappingTable( value, m_uiMeta.Product, category );
            if( string.IsNullOrEmpty( stringId ) )
            {
                stringId = value;
            }

            return encode( lookup( stringId, category ) ?? value );
        }

        private string lookup( string id, string table )
        {
            // An apostrophe cannot stand in the wrappers' XPath literals: such a name has no entry.
            if( id == null || id.IndexOf( '\'' ) >= 0 ) return null;

            string name = m_stringTable.GetDisplayNameByID( id, m_uiMeta.Product, table );
            return string.IsNullOrEmpty( name ) ? null : name;
        }

        private string encode( string text )
        {
            return ( m_xmlEncode && text != null ) ? SecurityElement.Escape( text ) : text;
        }
    }
}
