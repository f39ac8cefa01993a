using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public enum FieldSelectType
    {
        On,

        Off
    }

    /// <summary>
    /// One field of a view in the UI metadata (UIMeta.xml, View/Field).
    /// </summary>
    public class FieldMeta
    {
        public string FieldID = string.Empty;

        /// <summary>
        /// Off keeps the field out of a "select all" query.
        /// </summary>
        public FieldSelectType SelectType = FieldSelectType.On;

        /// <summary>
        /// Names the ControlType whose value set resolves the field's dynamic values.
        /// </summary>
        public string ControlType = string.Empty;

        /// <summary>
        /// The id mapping and string table a value of the field is translated by; the field id when empty.
        /// </summary>
        public string Category = string.Empty;
    }

    /// <summary>
    /// The fields of one view in document order.
    /// </summary>
    public class FieldSet
    {
        private List<FieldMeta> m_fields = new List<FieldMeta>();

        public int Count
        {
            get { return m_fields.Count; }
        }

        public FieldMeta this[ int index ]
        {
            get { return m_fields[ index ]; }
        }

        internal void Add( FieldMeta field )
        {
            m_fields.Add( field );
        }

        internal FieldMeta Find( string fieldId )
        {
            return m_fields.Find( f => f.FieldID == fieldId );
        }
    }
}
