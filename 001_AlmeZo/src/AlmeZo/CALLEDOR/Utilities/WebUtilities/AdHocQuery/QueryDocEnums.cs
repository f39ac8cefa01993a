namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// How a view is read: a table or view by name, or an inline table-valued function called with
    /// the document's parameters. Stored as tb_CustomViews.CV_ViewType.
    /// </summary>
    public enum ViewType
    {
        VIEW = 0,

        ITVF = 1
    }

    /// <summary>
    /// Kind of a criterion's value, stored as tb_CustomCriterions.CC_ValueType. FIELD_MULSEL limits
    /// the view to the tree nodes selected under the document's reference key; Machine_Wizard keeps
    /// its own selected nodes under the criterion's guid.
    /// </summary>
    public enum FieldType
    {
        None = 0,

        FIELD_MULSEL = 1,

        Machine_Wizard = 2
    }

    /// <summary>
    /// Stored as tb_CustomCriterions.CC_Type.
    /// </summary>
    public enum CriterionType
    {
        Custom = 0
    }

    /// <summary>
    /// How a criterion or brace joins the ones before it.
    /// </summary>
    public enum CriteriaMatchCondition
    {
        AND,

        OR
    }

    /// <summary>
    /// Operator ids the engine itself names; the rest are defined in UIMeta.xml only.
    /// </summary>
    public enum OperatorID
    {
        OP_EQUAL,

        OP_GREAT_EQUAL,

        OP_RANGE_INCLUDE
    }

    /// <summary>
    /// What a document serves, stored as tb_CustomViews.CV_FunctionType. WIDGET is the same value as
    /// Widget.
    /// </summary>
    public enum FunctionType
    {
        AdHocQuery = 0,

        Widget = 1,

        WIDGET = Widget
    }

    /// <summary>
    /// Which nodes a widget document covers, stored as tb_CustomViews.CV_TargetType: all of them, or
    /// the servers only (WIDGET_LOCAL).
    /// </summary>
    public enum TargetType
    {
        All = 0,

        WIDGET_LOCAL = 1
    }
}
