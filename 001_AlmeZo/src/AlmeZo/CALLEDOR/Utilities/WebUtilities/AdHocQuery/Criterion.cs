using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// One condition of a query document: field, operator and values. The values are kept encoded
    /// (QueryCriteriaValueCodec) as they are stored.
    /// </summary>
    public class Criterion
    {
        public string Guid = string.Empty;

        public string FieldId = string.Empty;

        public string OperatorID = string.Empty;

        /// <summary>
        /// A FieldType name.
        /// </summary>
        public string FieldType = AdHocQuery.FieldType.None.ToString();

        /// <summary>
        /// A CriterionType name.
        /// </summary>
        public string CriterionType = AdHocQuery.CriterionType.Custom.ToString();

        /// <summary>
        /// A CriteriaMatchCondition name: how this criterion joins the ones before it.
        /// </summary>
        public string MatchCondition = CriteriaMatchCondition.AND.ToString();

        public string encodedValue = string.Empty;

        public string[] GetValues()
        {
            return QueryCriteriaValueCodec.Decode( encodedValue );
        }

        public void SetValue( string[] values )
        {
            encodedValue = QueryCriteriaValueCodec.Encode( values );
        }

        /// <summary>
        /// The selected tree node guids a Machine_Wizard criterion holds as its values.
        /// </summary>
        public string[] GetSelectedNodesValues()
        {
            return Array.FindAll( GetValues(), v => v.Trim().Length > 0 );
        }
    }

    public class CriterionCollection : List<Criterion>
    {
    }
}
