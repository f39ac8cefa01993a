using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Reads the UI metadata file (UIMeta.xml): per view its fields, the functors and operators a
    /// query uses, control types and the value sets their dynamic values come from.
    /// <code>
    /// &lt;UIMeta Product="SLF_PRODUCT_TVCS"&gt;
    ///   &lt;View ID="v"&gt;&lt;Field ID="f" Select="On|Off" ControlType="c" Category="k"/&gt;&lt;/View&gt;
    ///   &lt;Functor ID="FN_X" String="UPPER(@FIELD)"/&gt;
    ///   &lt;Operator ID="OP_X" String="@MATCH @FIELD = @1" ParameterNum="1" AutoQuote="false"
    ///             VariableParam="false" Cast="%@VALUE%" Delimiter=", "/&gt;
    ///   &lt;ControlType ID="c" ValueSet="s"/&gt;
    ///   &lt;ValueSet ID="s"&gt;&lt;Value Name="%NOW%" Sql="SELECT GETUTCDATE()"/&gt;&lt;/ValueSet&gt;
    /// &lt;/UIMeta&gt;
    /// </code>
    /// One instance is kept per file.
    /// </summary>
    public sealed class UIMetaQuery
    {
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger( typeof( UIMetaQuery ) );

        private const string DEFAULT_PRODUCT = "SLF_PRODUCT_TVCS";

        private Dictionary<string, FieldSet> m_views = new Dictionary<string, FieldSet>();
        private Dictionary<string, FunctorInfo> m_functors = new Dictionary<string, FunctorInfo>();
        private Dictionary<string, OperatorInfo> m_operators = new Dictionary<string, OperatorInfo>();
        private Dictionary<string, string> m_controlTypes = new Dictionary<string, string>();
        private Dictionary<string, Dictionary<string, string>> m_valueSets = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The product code the string table and id mapping of the results are looked up under.
        /// </summary>
        public string Product { get; private set; }

        #region Constructor
        public UIMetaQuery( string filePath )
        {
            XmlDocument doc = new XmlDocument();
            doc.Load( filePath );

            XmlElement root = doc.DocumentElement;
            Product = root.HasAttribute( "Product" ) ? root.GetAttribute( "Product" ) : DEFAULT_PRODUCT;

            foreach( XmlElement view in root.SelectNodes( "View" ) )
            {
                FieldSet fieldSet = new FieldSet();
                foreach( XmlElement field in view.SelectNodes( "Field" ) )
                {
                    FieldMeta meta = new FieldMeta();
                    meta.FieldID = field.GetAttribute( "ID" );
                    meta.SelectType = field.GetAttribute( "Select" ) == "Off" ? FieldSelectType.Off : FieldSelectType.On;
                    meta.ControlType = field.GetAttribute( "ControlType" );
                    meta.Category = field.GetAttribute( "Category" );
                    fieldSet.Add( meta );
                }
                m_views[ view.GetAttribute( "ID" ) ] = fieldSet;
            }

            foreach( XmlElement functor in root.SelectNodes( "Functor" ) )
            {
                FunctorInfo info = new FunctorInfo();
                info.FunctorID = functor.GetAttribute( "ID" );
                info.FunctorString = functor.GetAttribute( "String" );
                m_functors[ info.FunctorID ] = info;
            }

            foreach( XmlElement op in root.SelectNodes( "Operator" ) )
            {
                OperatorInfo info = new OperatorInfo();
                info.OperatorID = op.GetAttribute( "ID" );
                info.OperatorString = op.GetAttribute( "String" );
                if( op.HasAttribute( "ParameterNum" ) ) info.ParameterNum = int.Parse( op.GetAttribute( "ParameterNum" ), CultureInfo.InvariantCulture );
                info.AutoQuote = op.GetAttribute( "AutoQuote" ) == "true";
                info.VaraibleParam = op.GetAttribute( "VariableParam" ) == "true";
                info.CastValueString = op.GetAttribute( "Cast" );
                if( op.HasAttribute( "Delimiter" ) ) info.Delimiter = op.GetAttribute( "Delimiter" );
                m_operators[ info.OperatorID ] = info;
            }

            foreach( XmlElement control in root.SelectNodes( "ControlType" ) )
            {
                m_controlTypes[ control.GetAttribute( "ID" ) ] = control.GetAttribute( "ValueSet" );
            }

            foreach( XmlElement valueSet in root.SelectNodes( "ValueSet" ) )
            {
                Dictionary<string, string> values = new Dictionary<string, string>();
                foreach( XmlElement value in valueSet.SelectNodes( "Value" ) )
                {
                    values[ value.GetAttribute( "Name" ) ] = value.GetAttribute( "Sql" );
                }
                m_valueSets[ valueSet.GetAttribute( "ID" ) ] = values;
            }
        }
        #endregion

        #region "public method"
        /// <summary>
        /// An unknown view gives an empty field set and false.
        /// </summary>
        public bool GetLogicFieldSetByViewID( string viewID, out FieldSet fieldSet )
        {
            if( viewID != null && m_views.TryGetValue( viewID, out fieldSet ) )
            {
                return true;
            }
            fieldSet = new FieldSet();
            return false;
        }

        public void GetFunctorInfo( string functorID, out FunctorInfo functorInfo )
        {
            if( functorID == null || !m_functors.TryGetValue( functorID, out functorInfo ) )
            {
                throw new AdHocQueryException( string.Format( "Functor is not defined in UI meta. id = {0}", functorID ) );
            }
        }

        public void GetOperatorInfo( string operatorID, out OperatorInfo operatorInfo )
        {
            if( operatorID == null || !m_operators.TryGetValue( operatorID, out operatorInfo ) )
            {
                throw new AdHocQueryException( string.Format( "Operator is not defined in UI meta. id = {0}", operatorID ) );
            }
        }

        /// <summary>
        /// The control type of a view's field or parameter, or an empty string.
        /// </summary>
        public string GetControlTypeByParaName( string viewID, string paraName )
        {
            FieldSet fieldSet;
            GetLogicFieldSetByViewID( viewID, out fieldSet );
            FieldMeta field = fieldSet.Find( paraName );
            return field == null ? string.Empty : field.ControlType;
        }

        public string GetValueSetIdByControlType( string controlType )
        {
            string valueSetId;
            if( controlType != null && m_controlTypes.TryGetValue( controlType, out valueSetId ) )
            {
                return valueSetId;
            }
            return string.Empty;
        }

        /// <summary>
        /// The category a field's values are translated under: its Category, else the field id.
        /// </summary>
        public string GetValueCategoryByFieldID( string fieldId )
        {
            foreach( FieldSet fieldSet in m_views.Values )
            {
                FieldMeta field = fieldSet.Find( fieldId );
                if( field != null && field.Category != string.Empty )
                {
                    return field.Category;
                }
            }
            return fieldId;
        }

        /// <summary>
        /// Resolves a dynamic value such as %LAST_24_HOURS% by running the statement the value set
        /// holds for it; a value the set does not hold comes back unchanged. Dates come back as
        /// yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public string GetDynamicValue( string valueSetId, string value, string connStr )
        {
            Dictionary<string, string> values;
            string sql;
            if( !m_valueSets.TryGetValue( valueSetId, out values ) || !values.TryGetValue( value, out sql ) )
            {
                return value;
            }

            m_logger.DebugFormat( "GetDynamicValue: {0} = {1}", value, sql );
            using( SqlConnection conn = new SqlConnection( connStr ) )
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                object result = cmd.ExecuteScalar();
                if( result is DateTime )
                {
                    return ( (DateTime)result ).ToString( "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture );
                }
                return Convert.ToString( result, CultureInfo.InvariantCulture );
            }
        }
        #endregion

        #region "static & singleton pattern"
        static string sDefaultMetaFilePath = "UIMeta.xml";
        static object oLockMe = new Object();
        static Dictionary<string, UIMetaQuery> uiMetaQueries = new Dictionary<string, UIMetaQuery>();

        /// <summary>
        /// An empty path loads UIMeta.xml from the working folder; each file is read once.
        /// </summary>
        public static UIMetaQuery LoadXml( string filePath )
        {
            if( string.IsNullOrEmpty( filePath ) )
            {
                filePath = sDefaultMetaFilePath;
            }
            string key = Path.GetFullPath( filePath );

            lock( oLockMe )
            {
                UIMetaQuery uiMetaQuery;
                if( !uiMetaQueries.TryGetValue( key, out uiMetaQuery ) )
                {
                    uiMetaQuery = new UIMetaQuery( filePath );
                    uiMetaQueries[ key ] = uiMetaQuery;
                }
                return uiMetaQuery;
            }
        }
        #endregion
    }
}
