using System.Collections;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// A query document: the view it reads, the fields it selects, its criteria (plain or grouped
    /// in braces), ITVF parameters, grouping and ordering, and the saved custom view it came from.
    /// </summary>
    public class QueryDocWrapper
    {
        public string Guid = string.Empty;

        public string Name = string.Empty;

        public string UserGuid = string.Empty;

        public string ViewID = string.Empty;

        public ViewType ViewType = ViewType.VIEW;

        public bool SelectDistinct = false;

        /// <summary>
        /// 0 selects every row.
        /// </summary>
        public int SelectTopN = 0;

        public SelectClause SelectClause = new SelectClause();

        public WhereClause WhereClause = new WhereClause();

        /// <summary>
        /// When it holds braces, the criteria are read from them and WhereClause is not used.
        /// </summary>
        public BraceList BraceList = new BraceList();

        public ParameterClause ParameterClause = new ParameterClause();

        /// <summary>
        /// Comma-separated logical fields.
        /// </summary>
        public string GroupByClause = string.Empty;

        /// <summary>
        /// Comma-separated "logical-field ASC|DESC" items.
        /// </summary>
        public string OrderByClause = string.Empty;

        public string WFQueryCount = string.Empty;

        public string ResultType = string.Empty;

        /// <summary>
        /// STN_ReferenceKey of the tree nodes a FIELD_MULSEL criterion limits the view to.
        /// </summary>
        public string ReferenceKey = string.Empty;

        public FunctionType FunctionType = FunctionType.AdHocQuery;

        public TargetType TargetType = TargetType.All;

        public bool UserSelection = false;

        public bool OnlyCALLEDORSelected = false;

        public void AddSelectField( string fieldId )
        {
            SelectField field = new SelectField();
            field.FieldID = fieldId;
            SelectClause.Add( field );
        }

        public void AddCriterion( Criterion criterion )
        {
            WhereClause.CriterionCollection.Add( criterion );
        }
    }

    /// <summary>
    /// A selected column: a logical field or a fixed SQL expression, optionally wrapped in a
    /// functor and renamed.
    /// </summary>
    public class SelectField
    {
        public string FieldID = string.Empty;

        public string FixedValue = string.Empty;

        public string FunctorID = string.Empty;

        public string JoinContent = string.Empty;

        public string AliasName = string.Empty;
    }

    public class SelectClause : List<SelectField>
    {
    }

    public class WhereClause : IEnumerable<Criterion>
    {
        public CriterionCollection CriterionCollection = new CriterionCollection();

        public IEnumerator<Criterion> GetEnumerator()
        {
            return CriterionCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A parenthesised group of criteria; Match joins it to the groups before it.
    /// </summary>
    public class Brace
    {
        public CriterionCollection CriteriaList = new CriterionCollection();

        public CriteriaMatchCondition Match = CriteriaMatchCondition.AND;
    }

    public class BraceList : List<Brace>
    {
    }

    /// <summary>
    /// A parameter of an ITVF view; DefaultValue passes "default" to the function.
    /// </summary>
    public class Parameter
    {
        public string name = string.Empty;

        public string Value = string.Empty;

        public bool DefaultValue = false;
    }

    public class ParameterClause : List<Parameter>
    {
    }
}
