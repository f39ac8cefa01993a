/*
 * Builds a T-SQL SELECT statement, its bound parameters and one or more row-count statements from
 * a parsed ad hoc query document. GetQueryCommand creates a fresh QueryCommand. parseDocToCommand
 * then assembles the select list, the FROM source (a view or a table-valued function with
 * substituted arguments), an optional access-control join, WHERE, GROUP BY and ORDER BY, mapping
 * logical field IDs to physical names through the schema and UI metadata loaders. Criterion and
 * function-argument values are added to the command's parameter collection, and only their
 * generated names go into the text. The count statements are then cut from the finished text at
 * the FROM position recorded while building it.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using System.Xml.Serialization;
using System.Web;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Keeps per-call state in m_queryCommand and m_fromIndex, which the helpers read and write, so
    /// one instance must not build two commands at the same time.
    /// </summary>
    public class TSQLQueryCommandCreator : IQueryCommandCreator
    {
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(typeof(TSQLQueryCommandCreator));

        // provider name constants
        private const string QUERY_PROVIDER_NAME = "System.Data.SqlClient";

        // xsd loader
        private XSDLoader m_xsdLoader = null;

        // ui meta loader
        private UIMetaQuery m_uiMetaQuery = null;

        // query command
        private QueryCommand m_queryCommand = null;

        // position of the view's FROM in the command text (a selected field may contain "from")
        private int m_fromIndex = -1;

        // default constructor
        public TSQLQueryCommandCreator()
        {
            // Logging is configured on every construction; both loaders are then loaded with empty
            // paths, while the other constructor takes explicit ones.
            log4net.Config.XmlConfigurator.Configure();

            // load xsd xml
            m_xsdLoader = XSDLoader.LoadXml(string.Empty);

            // load UIMeta xml
            m_uiMetaQuery = UIMetaQuery.LoadXml(string.Empty);
        }

        // constructor
        public TSQLQueryCommandCreator(string metaFilePath, string schemaFilePath)
        {
            // Same order as the default constructor: the schema loader supplies physical names and
            // xsd types, and the UI metadata supplies functors, operators, control types and value
            // sets.
            log4net.Config.XmlConfigurator.Configure();

            // load xsd xml
            m_xsdLoader = XSDLoader.LoadXml(schemaFilePath);

            // load UIMeta xml
            m_uiMetaQuery = UIMetaQuery.LoadXml(metaFilePath);
        }

        // public method
        public QueryCommand GetQueryCommand(QueryDocWrapper docWrapper, string connStr)
        {
            // A new QueryCommand per call keeps parameters from an earlier call out of this one.
            // Parsing must run before the count step, because getSelectCountQueryString reads both
            // CommandText and the m_fromIndex set during parsing.
            m_logger.Info("==> TSQLQueryCommandCreator::GetQueryCommand()");

            // construct a new query command
            m_queryCommand = new QueryCommand();
            // assign connStr and provider name
            m_queryCommand.ConnString = connStr;
            m_queryCommand.ProviderName = QUERY_PROVIDER_NAME;

            // parse data and build sql cmd
            parseDocToCommand(docWrapper, connStr);

            // construct query count string
            m_queryCommand.SelectCountCmdText = getSelectCountQueryString(m_queryCommand.CommandText);

            m_logger.Info("<== TSQLQueryCommandCreator::GetQueryCommand()");

            return m_queryCommand;
        }

        /// <summary>
        /// Clauses are appended in the order SQL requires: select list, FROM source with the
        /// [ViewID] alias, access-control join, WHERE, Group By, Order By. A view type other than
        /// ITVF or VIEW throws AdHocQueryException.
        /// </summary>
        private void parseDocToCommand(QueryDocWrapper docWrapper, string connStr)
        {
            string sqlCmdText = "SELECT ";

            if (docWrapper.SelectDistinct)
            {
                sqlCmdText += "DISTINCT ";
            }

            // A SelectTopN of 0 means no TOP. For example, DISTINCT with 50 gives "SELECT DISTINCT
            // TOP 50 ".
            if (docWrapper.SelectTopN != 0)
            {
                sqlCmdText += "TOP " + docWrapper.SelectTopN + " ";
            }

            sqlCmdText += SelectClauseParser(docWrapper.ViewID, docWrapper.SelectClause);
            // Points at the F of the FROM about to be appended. If the text is "SELECT [a] AS [x]"
            // (17 chars), index 17 is the leading space of " FROM " and 18 is F, so
            // Substring(m_fromIndex) later starts with "FROM".
            m_fromIndex = sqlCmdText.Length + 1;
            sqlCmdText += " FROM ";

            // parse from clause
            switch (docWrapper.ViewType)
            {
                case ViewType.ITVF:
                    // getITVF also adds the function's argument values to m_queryCommand.Params
                    // while building the call text.
                    sqlCmdText += getITVF(docWrapper, connStr);
                    break;

                case ViewType.VIEW:
                    sqlCmdText = sqlCmdText
                        + "["
                        + m_xsdLoader.GetViewPhysicalName(docWrapper.ViewID)
                        + "]";
                    break;

                default:
                    string errMsg = string.Format("ViewType is not defined. doc guid={0}", docWrapper.Guid);
                    m_logger.Error(errMsg);
                    throw new AdHocQueryException(errMsg);
            }

            // The view ID is always the table alias after the source, whether that source is a
            // function call or a bracketed view name.
            sqlCmdText = sqlCmdText + " [" + docWrapper.ViewID + "]";

            // parse where clause
            string strACLJoinString = string.Empty;
            string criteriaString = string.Empty;
            // A non-empty BraceList takes precedence, and WhereClause's criteria are then not
            // read. Both paths fill strACLJoinString through the ref argument.
            if (docWrapper.BraceList.Count > 0)
            {
                criteriaString = criteriaParserWithBrace(
                    docWrapper, connStr, ref strACLJoinString);
            }
            else
            {
                criteriaString = criteriaParser(
                    docWrapper, docWrapper.WhereClause.CriterionCollection, connStr, ref strACLJoinString);
            }

            // The join sits between the FROM source and WHERE because it filters rows by joining a
            // selected field against accessible node guids.
            if (!string.IsNullOrEmpty(strACLJoinString))
            {
                sqlCmdText += strACLJoinString;
            }

            m_logger.DebugFormat("criteriaString = {0}", criteriaString);
            // If no criterion yields text, no WHERE keyword is emitted.
            if (criteriaString != string.Empty)
            {
                sqlCmdText += " WHERE ";
                sqlCmdText += criteriaString;
            }

            // parse group by
            if (docWrapper.GroupByClause != string.Empty)
            {
                sqlCmdText += " Group By ";
                sqlCmdText += GroupByClauseParser(docWrapper.ViewID, docWrapper.GroupByClause);
            }

            // parse order by
            if (docWrapper.OrderByClause != string.Empty)
            {
                sqlCmdText += " Order By ";
                sqlCmdText += OrderByClauseParser(docWrapper.ViewID, docWrapper.OrderByClause);
            }

            // assign command string
            m_queryCommand.CommandText = sqlCmdText;
        }

        // we calc SELECT COUNT by query text
        private string[] getSelectCountQueryString(string sql)
        {
            // The check is case-insensitive and searches the whole text, so the mixed-case "Group
            // By" added by parseDocToCommand is found.
            string sqlUpper = sql.ToUpper();
            if (sqlUpper.Contains("GROUP BY"))
            {
                return getGroupBySelectCountQueryString(sql);
            }

            return getSimpleSelectCountQueryString(sql);
        }

        /// <summary>
        /// Grouped queries yield one count statement per GROUP BY field, each counting distinct
        /// values of that field over the same FROM/WHERE part. For example, "... WHERE x Group By
        /// [A], [B] Order By [A] ASC" gives "SELECT COUNT(DISTINCT [A]) FROM ... WHERE x " and the
        /// same with [B].
        /// </summary>
        private string[] getGroupBySelectCountQueryString(string sql)
        {
            string sqlSelectCount = string.Empty;
            string[] strArray;

            // first, we have to remove "ORDER BY" clause
            string sqlUpper = sql.ToUpper();
            // ORDER BY is cut from its last occurrence to the end first, so the group field list
            // taken below stops before the sort.
            int orderByIndex = sqlUpper.LastIndexOf("ORDER BY");
            if (orderByIndex != -1)
            {
                sqlSelectCount = sql.Remove(orderByIndex);
            }
            else
            {
                sqlSelectCount = sql;
            }

            // then, we have to get "GROUP BY" clause
            sqlUpper = sqlSelectCount.ToUpper();
            int groupByIndex = sqlUpper.LastIndexOf("GROUP BY");
            // 8 is the length of "GROUP BY"; what follows is the comma-separated field list.
            string strGroupBy = sqlSelectCount.Substring(groupByIndex + 8);

            // last, remove "GROUP BY" and following clause
            sqlSelectCount = sqlSelectCount.Remove(groupByIndex);

            // parse the fields that used by STRIP NOCOUNT
            string[] strNoCountGroupBy = strGroupBy.Split(',');
            if (strNoCountGroupBy == null)
            {
                strArray = new string[1];
                strArray[0] = string.Empty;
                return strArray;
            }

            // get FROM clause
            int fromIndex = m_fromIndex;
            // Taking the text from m_fromIndex drops the select list, including TOP and DISTINCT.
            // The counts keep only the source, alias, ACL join and WHERE.
            string strFrom = sqlSelectCount.Substring(fromIndex);

            // parse "GROUP BY" string
            strArray = new string[strNoCountGroupBy.Length];
            for (int i = 0; i < strNoCountGroupBy.Length; i++)
            {
                string strField = strNoCountGroupBy[i].Trim();
                // The trimmed field text is substituted, so " [B]" becomes [B].
                strArray[i] = "SELECT COUNT(DISTINCT ?Field) " + strFrom;
                strArray[i] = strArray[i].Replace("?Field", strField);
            }

            return strArray;
        }

        // remove "ORDER BY" to get count
        private string[] getSimpleSelectCountQueryString(string sql)
        {
            // Non-grouped queries get a single SELECT COUNT(*) over the same FROM part. For
            // example, "SELECT TOP 10 [a] AS [x] FROM [v] [V] Order By [x] ASC" becomes "SELECT
            // COUNT(*) FROM [v] [V] ", so TOP does not limit the count.
            string[] strArray = new string[1];
            string selectCount = "SELECT COUNT(*) ";

            int orderByIndex = sql.ToUpper().LastIndexOf("ORDER BY");
            if (orderByIndex != -1)
            {
                sql = sql.Remove(orderByIndex);
            }

            int fromIndex = m_fromIndex;
            // -1 is the field's initial value, meaning this instance has not parsed a command yet;
            // the only count statement is then an empty string.
            if (fromIndex == -1)
            {
                strArray[0] = string.Empty;
                return strArray;
            }

            strArray[0] = selectCount + sql.Substring(fromIndex);
            return strArray;
        }

        // select star
        private string getSelectStar(string viewID)
        {
            // Used when the select clause is empty. Every field of the view's logical field set
            // whose SelectType is not Off becomes "[physical] AS [FieldID]", comma-separated; if
            // all are Off the result is empty.
            string showFieldString = string.Empty;

            // field set
            FieldSet fieldSet;
            m_uiMetaQuery.GetLogicFieldSetByViewID(viewID, out fieldSet);

            // string format
            string strFormat = "[{0}] AS [{1}]";
            for (int i = 0; i < fieldSet.Count; i++)
            {
                if (fieldSet[i].SelectType != FieldSelectType.Off)
                {
                    showFieldString += string.Format(
                        strFormat,
                        m_xsdLoader.GetFieldPhysicalName(viewID, fieldSet[i].FieldID),
                        fieldSet[i].FieldID);
                    showFieldString += ",";
                }
            }

            // Each item was followed by a comma, so only the last one is cut. For example, "[p1]
            // AS [F1],[p2] AS [F2]," loses its final comma.
            if (showFieldString.Length > 0)
            {
                // remove last comma
                showFieldString = showFieldString.Substring(0, showFieldString.Length - 1);
            }

            return showFieldString;
        }

        // select field set string
        private string SelectClauseParser(string viewID, SelectClause selectFieldSet)
        {
            // Each item becomes an expression plus " AS [alias]", with ", " between items. The
            // expression is the bracketed physical name of FieldID, else FixedValue as written,
            // optionally wrapped by a functor. The alias is AliasName, falling back to FieldID.
            string showFieldString = string.Empty;

            // With no items the star list is used, and the loop below does not run.
            if (selectFieldSet.Count == 0)
            {
                // select star
                showFieldString = getSelectStar(viewID);
            }

            for (int i = 0; i < selectFieldSet.Count; i++)
            {
                string strFieldPhysicName = string.Empty;
                string strAlias = string.Empty;

                // If both FieldID and FixedValue are empty, the expression stays empty.
                if (selectFieldSet[i].FieldID != string.Empty)
                {
                    strFieldPhysicName = m_xsdLoader.GetFieldPhysicalName(viewID, selectFieldSet[i].FieldID);

                    strFieldPhysicName = '[' + strFieldPhysicName + ']';
                }
                else if (selectFieldSet[i].FixedValue != string.Empty)
                {
                    // for select distinct
                    // format is aaa as bbb.
                    strFieldPhysicName = selectFieldSet[i].FixedValue;
                }

                FunctorInfo functorInfo;
                string strFunctorString;
                if (selectFieldSet[i].FunctorID != null && selectFieldSet[i].FunctorID != string.Empty)
                {
                    m_uiMetaQuery.GetFunctorInfo(selectFieldSet[i].FunctorID, out functorInfo);
                    strFunctorString = functorInfo.FunctorString;
                    // The functor's "@FIELD" placeholder takes the expression; for example, a
                    // functor string "SUM(@FIELD)" with [Qty] gives SUM([Qty]).
                    strFieldPhysicName = strFunctorString.Replace("@FIELD", strFieldPhysicName);
                }

                if (i != 0)
                {
                    showFieldString += ", ";
                }

                showFieldString += strFieldPhysicName;

                // An item with JoinContent gets a STUFF(... FOR XML PATH ...) subquery aliased
                // [Detail] instead of its own alias. The subquery text embeds the whole select
                // list built so far with "_Show" removed, so its result depends on the items
                // before it.
                if (!string.IsNullOrEmpty(selectFieldSet[i].JoinContent))
                {
                    var p = selectFieldSet[i].JoinContent.Replace("[JOIN]", " LEFT JOIN").Replace("[GROUP_CONCAT]", " FOR XML PATH(''), TYPE).value('.', 'varchar(max)' ) AS Content");

                    showFieldString += " , STUFF((select" + p + showFieldString.Replace("_Show", "") + ",' ') " + ", 1, 1, '')";
                    showFieldString += " AS [Detail]";
                    // continue skips the alias step, so this item carries only the [Detail] alias.
                    continue;
                }

                if (selectFieldSet[i].AliasName != null && selectFieldSet[i].AliasName != string.Empty)
                {
                    strAlias = selectFieldSet[i].AliasName;
                }
                else
                {
                    strAlias = selectFieldSet[i].FieldID;
                }

                showFieldString = showFieldString + " AS [" + strAlias + "]";
            }

            return showFieldString;
        }

        // get ITVF
        private string getITVF(QueryDocWrapper doc, string connStr)
        {
            // The function view's physical name holds each argument's physical name as a
            // placeholder. Each placeholder is replaced by a plain text Replace on the whole call
            // text, either with the keyword default or with the name of a bound parameter.
            string retVal = string.Empty;
            retVal = m_xsdLoader.GetViewPhysicalName(doc.ViewID);
            if (doc.ParameterClause.Count != 0)
            {
                foreach (Parameter param in doc.ParameterClause)
                {
                    string strPhysicalName = m_xsdLoader.GetFieldPhysicalName(doc.ViewID, param.name);
                    string strFieldType = m_xsdLoader.GetFieldType(doc.ViewID, param.name);

                    string strValue = param.Value;

                    // Values containing "%" are dynamic. They are resolved through the value set
                    // of the parameter's control, but only if that control has one.
                    if (strValue.Contains("%"))
                    {
                        // dynamic value
                        string strControlType = m_uiMetaQuery.GetControlTypeByParaName(doc.ViewID, param.name);

                        string strValueSetId = m_uiMetaQuery.GetValueSetIdByControlType(strControlType);

                        if (strValueSetId != string.Empty)
                        {
                            strValue = m_uiMetaQuery.GetDynamicValue(strValueSetId, strValue, connStr);
                        }

                        // A resolved date is parsed and rewritten in invariant culture before the
                        // en-US parse below.
                        if (strFieldType == "xs:dateTime")
                        {
                            m_logger.DebugFormat("ITVF date cal from db: {0}", strValue);
                            DateTime dt = DateTime.Parse(strValue);
                            strValue = dt.ToString(CultureInfo.InvariantCulture);
                            m_logger.DebugFormat("ITVF date parse again: {0}", strValue);
                        }
                    }

                    // DefaultValue puts the keyword default into the call, so the function uses
                    // its declared default and no parameter is bound.
                    if (param.DefaultValue)
                    {
                        strValue = "default";
                    }
                    else
                    {
                        // parse xsd type
                        switch (strFieldType)
                        {
                            case "xs:string":
                            case "xs:integer":
                            case "xs:decimal":
                                break;

                            // Normalized to 24-hour "yyyy-MM-ddTHH:mm:ss", parsing the text with
                            // en-US rules.
                            case "xs:dateTime":
                                m_logger.DebugFormat("Get xs:datetime, string = {0}", strValue);
                                #region // xsd dateTime  
                                // all in 24 hours format, no AM/PM
                                strValue = DateTime.Parse(strValue, new CultureInfo("en-US", true),
                                    DateTimeStyles.NoCurrentDateDefault).ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US", true));
                                break;
                            #endregion

                            // Any xsd type other than these four aborts building the command with
                            // AdHocQueryException.
                            default:
                                string errMsg = string.Format("Data type is not defined in xsd. type = {0}", strFieldType.ToString());
                                m_logger.Error(errMsg);
                                throw new AdHocQueryException(errMsg);
                        }

                        m_logger.DebugFormat("ITVF date final: {0}", strValue);

                        // set value to sql query command
                        QueryParameter queryParameter = new QueryParameter();

                        queryParameter.ParamType = convertXsdTypeToDbType(strFieldType);

                        // An empty WFQueryCount counts as 0; a non-numeric one makes int.Parse
                        // throw.
                        int count = 0;
                        if (doc.WFQueryCount != "") {
                            count = int.Parse(doc.WFQueryCount);
                        }

                        // Only for a WFExport of SummaryToExport with a positive count is the
                        // count appended to the @TemplateFileName argument. For example, value "X"
                        // with count 3 becomes "X;3".
                        if (doc.ViewID == "SummaryToExport" && count > 0 && strPhysicalName == "@TemplateFileName" && doc.ResultType == "WFExport")
                        {
                            strValue = strValue + ";" + doc.WFQueryCount;
                        }

                        queryParameter.ParamValue = strValue;
                        // The parameter returned by Params.Add carries the generated ParamName
                        // that replaces the placeholder below.
                        queryParameter = m_queryCommand.Params.Add(queryParameter);

                        // set query parameter to string value
                        strValue = queryParameter.ParamName;
                    }

                    retVal = retVal.Replace(strPhysicalName, strValue);
                }
            }

            return retVal;
        }

        private bool IsAccessRoot(string connStr, string UserGuid)
        {
            // Returns true only when dbo.fn_IsAccessRoot yields a value whose text is "1" for the
            // user. A null guid is sent as an empty string, and a failed connection or query is
            // logged at debug level and counts as false.
            bool isRoot = false;
            using (SqlConnection Conn = new SqlConnection(connStr))
            {
                string strQuery = "select dbo.fn_IsAccessRoot (@1)";
                SqlDataReader dr = null;
                try
                {
                    Conn.Open();
                    SqlCommand cmd = Conn.CreateCommand();
                    cmd.CommandText = strQuery;
                    cmd.Parameters.AddWithValue("@1", (object)UserGuid ?? string.Empty);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        if (dr[0].ToString().Equals("1"))
                        {
                            isRoot = true;
                        }
                    }
                }
                catch (Exception Ex)
                {
                    m_logger.DebugFormat("Open DB failed:{0}", Ex.Message.ToString());
                }
                finally
                {
                    if (dr != null)
                    {
                        dr.Close();
                    }
                }
            }
            return isRoot;
        }

        private bool IsUserRoleAsRoot()
        {
            // Reads the current user from session key "UserInfo"; a missing or differently typed
            // entry gives false. Session is read without checking HttpContext.Current, and
            // criteriaParser reaches this only after ruling out a null context.
            WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser currentUser = null;
            if (HttpContext.Current.Session["UserInfo"] is WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser)
            {
                currentUser = HttpContext.Current.Session["UserInfo"] as WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser;
            }

            if (currentUser != null)
            {
                // True when the role validation's Authorization string equals the decimal text of
                // DLP_RoleType.Auth.
                if (new WFXMLUtilty().Validate_User_RoleByUserGuid(currentUser).Authorization == ((int)DLP_RoleType.Auth).ToString("d"))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsWithoutACL(string connStr, string RefKey)
        {
            // Same pattern as IsAccessRoot, but asks dbo.fn_IsSelectAll about the reference key.
            // "1" means the query runs without the ACL join; any failure yields false, so the join
            // is kept.
            bool isWithoutACL = false;
            using (SqlConnection Conn = new SqlConnection(connStr))
            {
                string strQuery = "select dbo.fn_IsSelectAll(@1)";
                SqlDataReader dr = null;
                try
                {
                    Conn.Open();
                    SqlCommand cmd = Conn.CreateCommand();
                    cmd.CommandText = strQuery;
                    cmd.Parameters.AddWithValue("@1", (object)RefKey ?? string.Empty);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        if (dr[0].ToString().Equals("1"))
                        {
                            isWithoutACL = true;
                        }
                    }
                }
                catch (Exception Ex)
                {
                    m_logger.DebugFormat("Open DB failed:{0}", Ex.Message.ToString());
                }
                finally
                {
                    if (dr != null)
                    {
                        dr.Close();
                    }
                }
            }
            return isWithoutACL;
        }

        private string AddAdditionalCriteria(string viewID, string name)
        {
            // Only CommandTrackingDetail with physical field EntityID gets " OR [EntityID] = ''";
            // every other pair yields an empty string. criteriaParser adds it both to the
            // criterion and to the ACL join condition.
            string ret = string.Empty;
            switch (viewID)
            {
                case "CommandTrackingDetail":
                    if (name == "EntityID")
                    {
                        ret = $" OR [{name}] = ''";
                    }
                    break;
            }
            return ret;
        }

        // criteria parser
        //this function's implement is performance risk
        private string criteriaParser(QueryDocWrapper doc, CriterionCollection criteria, string connStr, ref string strACLJoinString)
        {
            // For each criterion, the code validates it, looks up the physical field and xsd type,
            // fetches the operator template and collects its values. It then fills the template's
            // @FIELD, @MATCH and @1..@N placeholders and appends the result after a space.
            // Multi-select criteria instead set up the access-control join, at most once per ref
            // string.
            m_logger.Info("==> criteriaParser(). view id = " + doc.ViewID);

            string criteriaString = string.Empty;

            for (int i = 0; i < criteria.Count; i++)
            {
                // An invalid criterion is logged in full and stops building with
                // AdHocQueryException.
                if (!isValidCriterion(criteria[i]))
                {
                    dumpCriterion(criteria[i]);
                    throw new AdHocQueryException(
                        string.Format("criteria parsing fail. guid = {0}, field = {1}.",
                        criteria[i].Guid, criteria[i].FieldId
                        ));
                }

                string strField = m_xsdLoader.GetFieldPhysicalName(doc.ViewID, criteria[i].FieldId);

                string strFieldType = m_xsdLoader.GetFieldType(doc.ViewID, criteria[i].FieldId);

                #region NOTE: resolve pattern updates
                // For these two views, an equality on the status field whose first value is 2 or
                // more becomes OP_GREAT_EQUAL; for example, "3" turns into a >= comparison. The
                // change is written back into the criterion object, and a non-numeric first value
                // makes Convert.ToInt32 throw.
                if (doc.ViewID.Equals("PatternUpdateView") &&
                    criteria[i].FieldId.Equals("PatternUpdateView_DownloadStatus") && criteria[i].OperatorID.Equals("OP_EQUAL"))
                {
                    string[] values = null;

                    if (criteria[i].FieldType == FieldType.FIELD_MULSEL.ToString())
                    {
                        values = criteria[i].GetValues();
                    }
                    else
                    {
                        values = getValueStrings(doc.ViewID, criteria[i], connStr, false);
                    }

                    var valueCount = Convert.ToInt32(values[0]);
                    if (valueCount >= 2)
                    {
                        criteria[i].OperatorID = "OP_GREAT_EQUAL";
                    }
                }
                #endregion

                #region NOTE: resolve entity patterns
                // Same rule as above, applied to the entity pattern status field.
                if (doc.ViewID.Equals("EntityPatternUpdate") &&
                            criteria[i].FieldId.Equals("EntityPatternUpdate_PatternStatus") && criteria[i].OperatorID.Equals("OP_EQUAL"))
                {
                    string[] values = null;

                    if (criteria[i].FieldType == FieldType.FIELD_MULSEL.ToString())
                    {
                        values = criteria[i].GetValues();
                    }
                    else
                    {
                        values = getValueStrings(doc.ViewID, criteria[i], connStr, false);
                    }

                    var valueCount = Convert.ToInt32(values[0]);
                    if (valueCount >= 2)
                    {
                        criteria[i].OperatorID = "OP_GREAT_EQUAL";
                    }
                }
                #endregion

                OperatorInfo opInfo;
                m_uiMetaQuery.GetOperatorInfo(criteria[i].OperatorID, out opInfo);

                string strOperator = opInfo.OperatorString;

                string[] valueArray = new string[1];

                string strMatch = string.Empty;

                if (criteria[i].FieldType == FieldType.FIELD_MULSEL.ToString())
                {
                    valueArray = criteria[i].GetValues();
                }
                else
                {
                    valueArray = getValueStrings(
                        doc.ViewID, criteria[i], connStr, opInfo.AutoQuote);
                }

                // Fewer values than the operator needs is fatal. Extra values are only logged: the
                // fixed-parameter path below ignores them, while the variable path binds them all.
                if (valueArray.Length < opInfo.ParameterNum)
                {
                    string strTemp = "Invalid criterion: value counts is not enough, expected = " + opInfo.ParameterNum + "actual = " + valueArray.Length.ToString() + "{";
                    foreach (string val in valueArray)
                    {
                        strTemp = strTemp + val + ";";
                    }
                    strTemp += "}";

                    m_logger.Debug(strTemp);
                    throw new AdHocQueryException(
                        string.Format(
                        "criteria parsing fail. guid = {0}, field = {1}.",
                        criteria[i].Guid, criteria[i].FieldId
                        ));
                }

                if (valueArray.Length > opInfo.ParameterNum)
                {
                    m_logger.Debug("Invalid criterion: value counts are more than expected");
                }

                // The first criterion that produces text gets no match word, so the clause never
                // starts with AND or OR.
                if (criteriaString.Length > 0)
                {
                    strMatch = criteria[i].MatchCondition;
                }

                strOperator = strOperator.Replace("@FIELD", "[" + strField + "]");

                m_logger.DebugFormat("Before : {0}", strOperator);

                // With a template that starts with @MATCH, the criterion becomes MATCH( ... OR
                // [EntityID] = ''), wrapping both tests in parentheses.
                var additionalCriteria = AddAdditionalCriteria(doc.ViewID, strField);
                if (additionalCriteria.Length > 0)
                {
                    m_logger.DebugFormat("Additional criteria : {0}", additionalCriteria);
                    strMatch += "(";
                    strOperator += additionalCriteria;
                    strOperator += ")";
                }

                m_logger.DebugFormat("After : {0}", strOperator);

                strOperator = strOperator.Replace("@MATCH", strMatch);

                m_logger.DebugFormat("Final : {0}", strOperator);

                // Multi-select values are only counted above, and no parameters are bound for them
                // here. The join is built only while strACLJoinString is still empty, so the first
                // multi-select criterion across all braces produces it.
                if (criteria[i].FieldType == FieldType.FIELD_MULSEL.ToString())
                {
                    //NOTE: do not pop up user selection
                    //NOTE: SQL join tables (security area)
                    //build up table join string
                    if (string.IsNullOrEmpty(strACLJoinString))
                    {
                        // The reference key and user guid parameters are added before a branch is
                        // chosen, so they are in Params even when no join results.
                        QueryParameter referenceParameter = new QueryParameter();
                        referenceParameter.ParamType = DbType.String;
                        m_logger.DebugFormat("ReferenceKey = {0}", doc.ReferenceKey);
                        referenceParameter.ParamValue = doc.ReferenceKey;
                        referenceParameter = m_queryCommand.Params.Add(referenceParameter);

                        QueryParameter accountParameter = new QueryParameter();
                        accountParameter.ParamType = DbType.String;
                        m_logger.DebugFormat("UserGuid = {0}", doc.UserGuid);
                        accountParameter.ParamValue = doc.UserGuid;
                        accountParameter = m_queryCommand.Params.Add(accountParameter);

                        string joinTableString = string.Empty;

                        // Widget queries use widget-specific ACL functions, and the user selection
                        // flag goes into the text as the literal 1 or 0.
                        if (doc.FunctionType == FunctionType.WIDGET)
                        {
                            int userSelection = doc.UserSelection ? 1 : 0;
                            if (doc.TargetType == TargetType.WIDGET_LOCAL)
                            {
                                joinTableString = string.Format("SELECT Guid AS ACL_Guid FROM fn_ACL_GetAccessibleNodesWidgetServerOnly({0}, {1}, {2})", userSelection, accountParameter.ParamName, referenceParameter.ParamName);
                            }
                            else
                            {
                                joinTableString = string.Format("SELECT Guid AS ACL_Guid FROM fn_ACL_GetAccessibleNodesWidgetAll({0}, {1}, {2})", userSelection, accountParameter.ParamName, referenceParameter.ParamName);
                            }
                        }
                        else if (HttpContext.Current == null || HttpContext.Current.Session["AdHocQueryFromWidget"] == null)
                        {
                            // When the reference key needs no ACL, the criterion becomes an
                            // always-true test. "AND" is used after earlier criteria regardless of
                            // MatchCondition.
                            if (IsWithoutACL(connStr, doc.ReferenceKey))
                            {
                                if (criteriaString.Length > 0)
                                {
                                    strOperator = "AND 1=1";
                                }
                                else
                                {
                                    strOperator = "1=1";
                                }
                            }
                            else
                            {
                                // The join takes the reference key's selected tree nodes that the
                                // account has a resource relation to, and keeps those whose parent
                                // is not both related and selected. It expands each kept node to
                                // all nested-set descendants by LeftIndex/RightIndex and keeps
                                // descendants of Type 2 or 4.
                                joinTableString = "SELECT DISTINCT tnsc.Guid AS ACL_Guid ";
                                joinTableString += "FROM tb_SelectedTreeNodes WITH(NOLOCK) ";
                                joinTableString += String.Format("INNER JOIN tb_AccountResourceRelation WITH(NOLOCK) ON tb_SelectedTreeNodes.STN_ReferenceKey = {0} ", referenceParameter.ParamName);
                                joinTableString += String.Format("AND tb_AccountResourceRelation.AccountGuid = {0} ", accountParameter.ParamName);
                                joinTableString += "AND tb_AccountResourceRelation.ResourceGuid = tb_SelectedTreeNodes.STN_NodeGuid ";
                                joinTableString += "INNER JOIN tb_TreeNode WITH(NOLOCK) ON tb_TreeNode.Guid = tb_SelectedTreeNodes.STN_NodeGuid ";
                                joinTableString += String.Format("AND (NOT EXISTS(SELECT * FROM tb_AccountResourceRelation WITH(NOLOCK) WHERE AccountGuid = {0} AND ResourceGuid = tb_TreeNode.ParentGuid) OR ", accountParameter.ParamName);
                                joinTableString += String.Format("NOT EXISTS(SELECT * FROM tb_SelectedTreeNodes WITH(NOLOCK) WHERE STN_ReferenceKey = {0} AND STN_NodeGuid = tb_TreeNode.ParentGuid)) ", referenceParameter.ParamName);
                                joinTableString += "INNER JOIN tb_Tree WITH(NOLOCK) ON tb_Tree.Guid = tb_TreeNode.Guid ";
                                joinTableString += "INNER JOIN tb_Tree tsc WITH(NOLOCK) ON tsc.LeftIndex >= tb_Tree.LeftIndex AND tsc.RightIndex <= tb_Tree.RightIndex ";
                                joinTableString += "INNER JOIN tb_TreeNode tnsc WITH(NOLOCK) ON tnsc.Guid = tsc.Guid AND (tnsc.Type = 2 OR tnsc.Type = 4)";
                            }
                        }
                        else if (IsAccessRoot(connStr, doc.UserGuid) || IsUserRoleAsRoot())
                        {
                            if (criteriaString.Length > 0)
                            {
                                strOperator = "AND 1=1";
                            }
                            else
                            {
                                strOperator = "1=1";
                            }
                        }
                        else
                        {
                            // Other flagged requests join the nodes returned by
                            // fn_ACL_GetAccessibleNodes for the account.
                            joinTableString = string.Format("SELECT Guid AS ACL_Guid FROM fn_ACL_GetAccessibleNodes(NULL, {0})", accountParameter.ParamName);
                        }

                        if (!string.IsNullOrEmpty(joinTableString))
                        {
                            // The join matches acl.ACL_Guid to the criterion's field, with any
                            // additional criterion appended to the ON condition.
                            strACLJoinString = string.Format(" INNER JOIN ({0}) AS acl ON acl.ACL_Guid = [{1}]{2}", joinTableString, strField, additionalCriteria);
                        }
                        m_logger.DebugFormat("ACL join string = {0}", strACLJoinString);
                    }
                }
                else
                {
                    // Range-include turns two IPv4 values into a subquery on per-octet columns
                    // that checks start <= address <= end in octet-by-octet order. If either value
                    // is not IPv4, rangeInclude stays empty.
                    if (criteria[i].OperatorID == OperatorID.OP_RANGE_INCLUDE.ToString())
                    {
                        string rangeInclude = "";

                        IPAddress addressStart;
                        IPAddress addressEnd;
                        if (opInfo.ParameterNum >= 2 && IPAddress.TryParse(valueArray[0], out addressStart) && IPAddress.TryParse(valueArray[1], out addressEnd))
                        {
                            if (addressStart.AddressFamily == AddressFamily.InterNetwork && addressEnd.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // The octet bytes are formatted into the text as numbers, not
                                // bound as parameters; start (a,b,c,d) fills {0}..{3} and end
                                // fills {4}..{7}.
                                var valueStart = addressStart.GetAddressBytes();
                                var valueEnd = addressEnd.GetAddressBytes();

                                rangeInclude = string.Format("SELECT DISTINCT EntityID FROM tb_EntityIPAddress WITH (NOLOCK) WHERE (FirstOctet>{0} OR (FirstOctet={0} AND SecondOctet>{1}) OR (FirstOctet={0} AND SecondOctet={1} AND ThirdOctet>{2}) OR (FirstOctet={0} AND SecondOctet={1} AND ThirdOctet={2} AND FourthOctet>={3})) AND (FirstOctet<{4} OR (FirstOctet={4} AND SecondOctet<{5}) OR (FirstOctet={4} AND SecondOctet={5} AND ThirdOctet<{6}) OR (FirstOctet={4} AND SecondOctet={5} AND ThirdOctet={6} AND FourthOctet<={7}))",
                                    valueStart[0], valueStart[1], valueStart[2], valueStart[3],
                                    valueEnd[0], valueEnd[1], valueEnd[2], valueEnd[3]);
                            }
                        }
                        strOperator = strOperator.Replace("@1", "(" + rangeInclude + ")");
                    }
                    else
                    {
                        if (opInfo.VaraibleParam == true)
                        {
                            // Variable-arity operators get one parameter per value, joined by the
                            // operator's delimiter.
                            string variableOpString = composeVariableOperandString(valueArray, opInfo, strFieldType);

                            strOperator = opInfo.GetReplacedVariableOpString(strOperator, variableOpString);
                        }
                        else
                        {
                            // Fixed-arity operators replace @1..@N with parameter names in order;
                            // a two-value operator binds valueArray[0] to @1 and valueArray[1] to
                            // @2.
                            for (int j = 1; j <= opInfo.ParameterNum; j++)
                            {
                                string strReplacement = "@" + j.ToString();

                                string strValue = valueArray[j - 1];

                                // check if need to cast
                                if (opInfo.CastValueString != null && opInfo.CastValueString != string.Empty)
                                {
                                    strValue = opInfo.GetCastValue(strValue);
                                }

                                // data type of opInfo must be refer to xsdLoader.GetFieldType
                                if (doc.ViewID == "SummaryToExport" && doc.ResultType == "WFExport" && strField == "Parameters" && doc.WFQueryCount != "" && doc.WFQueryCount != "0")
                                {
                                    strValue += ";" + doc.WFQueryCount;
                                }

                                QueryParameter queryParameter = new QueryParameter();
                                queryParameter.ParamType = convertXsdTypeToDbType(strFieldType);
                                queryParameter.ParamValue = strValue;
                                queryParameter = m_queryCommand.Params.Add(queryParameter);

                                // set query parameter to string value
                                strValue = queryParameter.ParamName;

                                strOperator = strOperator.Replace(strReplacement, strValue);
                            }
                        }
                    }
                }

                // Each criterion is prefixed with a space, so the result begins with one.
                criteriaString += string.Format(" {0}", strOperator);
                m_logger.DebugFormat("criteriaString[{0}] = {1}", i, criteriaString);
            }

            m_logger.InfoFormat("<== criteriaParser(), criteriaString = {0}.", criteriaString);
            return criteriaString;
        }

        // criterion values: decoded, dynamic values (e.g. %NOW%) resolved by the field's value set,
        // and for a LIKE operator (autoQuote) the wildcards the user typed quoted to match literally
        private string[] getValueStrings(string viewID, Criterion criterion, string connStr, bool autoQuote)
        {
            // Results are written back into the array that GetValues returned. Quoting applies
            // only to values left unchanged by dynamic resolution, so "50%" with no value set is
            // quoted when autoQuote is set.
            string[] valueArray = criterion.GetValues();

            string strControlType = m_uiMetaQuery.GetControlTypeByParaName(viewID, criterion.FieldId);
            string strValueSetId = m_uiMetaQuery.GetValueSetIdByControlType(strControlType);

            for (int i = 0; i < valueArray.Length; i++)
            {
                string strValue = valueArray[i];

                if (strValue.Contains("%") && strValueSetId != string.Empty)
                {
                    strValue = m_uiMetaQuery.GetDynamicValue(strValueSetId, strValue, connStr);
                }

                if (autoQuote && strValue == valueArray[i])
                {
                    strValue = OperatorInfo.QuoteLikeWildcards(strValue);
                }

                valueArray[i] = strValue;
            }

            return valueArray;
        }

        // operator operand
        private string composeVariableOperandString(string[] valueArray, OperatorInfo opInfo, string xsdType)
        {
            // Binds every value, not just ParameterNum of them, each cast if the operator has a
            // cast and typed from the field's xsd type. For example, two values give name1 +
            // delimiter + name2.
            string operandString = string.Empty;
            for (int i = 0; i < valueArray.Length; i++)
            {
                string strValue = valueArray[i];

                // check if need to cast
                if (opInfo.CastValueString != null && opInfo.CastValueString != string.Empty)
                {
                    strValue = opInfo.GetCastValue(strValue);

                }


                // data type of opInfo must be refer to xsdLoader.GetFieldType
                QueryParameter queryParameter = new QueryParameter();
                queryParameter.ParamType = convertXsdTypeToDbType(xsdType);
                queryParameter.ParamValue = strValue;
                queryParameter = m_queryCommand.Params.Add(queryParameter);

                if (i != 0)
                {
                    // add delimerter prefix if needed
                    operandString = operandString + opInfo.GetDilemeterOfVariableOperand();
                }

                operandString += queryParameter.ParamName;
            }

            return operandString;
        }

        // criteria parser with brace
        private string criteriaParserWithBrace(QueryDocWrapper doc, string connStr, ref string strACLJoinString)
        {
            // Each brace's criteria are parsed separately and wrapped in parentheses, and the
            // brace's Match joins it to the text before. For example, braces yielding " A" and "
            // B" with Match OR give " ( A)OR ( B)". A brace with no text is skipped, and the
            // shared ref string gives one ACL join for all braces.
            string whereClauseString = string.Empty;

            for (int bracekInd = 0; bracekInd < doc.BraceList.Count; bracekInd++)
            {
                string criteriaString = criteriaParser(
                    doc, doc.BraceList[bracekInd].CriteriaList, connStr, ref strACLJoinString);

                string strMatch = string.Empty;

                if (whereClauseString.Length > 0)
                {
                    strMatch = doc.BraceList[bracekInd].Match.ToString();
                }


                if (String.IsNullOrEmpty(criteriaString) == false)
                {
                    whereClauseString += strMatch + " (" + criteriaString + ")";
                }
            }
            return whereClauseString;
        }

        private string GroupByClauseParser(string viewID, string groupByString)
        {
            // Comma-separated logical fields map to bracketed physical names. A field the schema
            // returns empty for is bracketed as written, so "A, X" gives "[pA], [X]".
            string retVal = string.Empty;

            string[] valueArray = groupByString.Split(',');


            for (int i = 0; i < valueArray.Length; i++)
            {
                string logicField = valueArray[i].Trim();
                string strField = m_xsdLoader.GetFieldPhysicalName(viewID, logicField);
                if (strField == string.Empty) //not in the xsd, pass it through
                {
                    strField = logicField;
                }
                retVal = retVal + "[" + strField + "]";
                if (i != valueArray.Length - 1) // not the last one, plus an ending comma
                {
                    retVal += ", ";
                }
            }
            return retVal;
        }

        private string OrderByClauseParser(string viewID, string orderByString)
        {
            // Each item must be "field direction" with a space, so "A DESC" gives "[pA] DESC".
            // Without a space, IndexOf returns -1 and Substring throws. Unknown fields pass
            // through as written.
            string retVal = string.Empty;

            string[] valueArray = orderByString.Split(',');


            for (int i = 0; i < valueArray.Length; i++)
            {
                valueArray[i] = valueArray[i].Trim();
                string logicField = valueArray[i].Substring(0, valueArray[i].IndexOf(' ')); // get logic field
                string sortOrder = valueArray[i].Substring(valueArray[i].IndexOf(' ')).Trim();
                string strField = m_xsdLoader.GetFieldPhysicalName(viewID, logicField);
                if (strField == string.Empty) //not in the xsd, pass it through
                {
                    strField = logicField;
                }
                retVal = retVal + "[" + strField + "] " + sortOrder;

                if (i != valueArray.Length - 1) // not the last one, plus an ending comma
                {
                    retVal += ", ";
                }
            }
            return retVal;
        }

        // is valid criterion
        private bool isValidCriterion(Criterion crit)
        {
            // All three checks run, and any empty or null operator, match condition or field type
            // makes the criterion invalid.
            bool retVal = true;

            if (crit.OperatorID == string.Empty
                || crit.OperatorID == null)
            {
                retVal = false;
            }

            if (crit.MatchCondition == string.Empty
                || crit.MatchCondition == null)
            {
                retVal = false;
            }

            if (crit.FieldType == string.Empty
                || crit.FieldType == null)
            {
                retVal = false;
            }

            return retVal;
        }

        // convert xsd type to db type
        private DbType convertXsdTypeToDbType(string paraType)
        {
            // Types outside the four known xsd names fall back to DbType.String.
            DbType retVal;

            switch (paraType)
            {
                case "xs:string":
                    retVal = DbType.String;
                    break;

                case "xs:dateTime":
                    retVal = DbType.DateTime;
                    break;

                case "xs:integer":
                    retVal = DbType.Int32;
                    break;

                case "xs:decimal":
                    retVal = DbType.Decimal;
                    break;

                default:
                    retVal = DbType.String;
                    break;
            }

            return retVal;
        }

        /******************** dump functions ***********************/
        private void dumpCriterion(Criterion crit)
        {
            // Logs every field of a rejected criterion at debug level, with values joined by ";",
            // before criteriaParser throws.
            m_logger.Debug("==> dumpCriterion().");
            m_logger.Debug("guid = " + crit.Guid);
            m_logger.Debug("field id = " + crit.FieldId);
            m_logger.Debug("operator id = " + crit.OperatorID);
            string strValue = string.Empty;
            foreach (string value in crit.GetValues())
            {
                strValue = strValue + value + ";";
            }
            m_logger.Debug("value = " + strValue);
            m_logger.Debug("field type = " + crit.FieldType);
            m_logger.Debug("criterion type = " + crit.CriterionType);
            m_logger.Debug("match = " + crit.MatchCondition);
            m_logger.Debug("<== dumpCriterion().");
        }
    }
}
