/*
 * Runs one configured log event: it reads the event's query script, fills in the last saved cursor
 * values, queries an ODBC or SQL data source, and sends each returned row as one formatted syslog
 * message. The event's InfoType picks the path: types 3, 4 and 5 use a multi-field cursor through
 * ExecuteScriptEx and SendLogEx, and other types use a single cursor through ExecuteScript and
 * SendLog. After every LogCommitCount rows, and when sending ends, UpdateCursor writes the last
 * sent row's cursor value to the data-source profile and to EventSetting, where GetScript reads it
 * on the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using log4net;

using LogForwarder.DataProvider;
using LogForwarder.Config;
using LogForwarder.Network;
using System.Diagnostics;
using LogForwarder.Utilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using System.IO;
using System.Net;
using System.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace LogForwarder.Task
{
    class QueryTaskItem : TaskItem
    {
        /// <summary>
        /// ExecuteScript, ExecuteScriptEx, SendLog and SendLogEx each reset and restart this one
        /// stopwatch, so each logged performance figure covers only the phase that logged it.
        /// </summary>
        private Stopwatch _watchMe = new Stopwatch();

        public static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(QueryTaskItem));

        public QueryTaskItem(EventInfoItem info, EventSettingItem setting)
            : base(info, setting)
        {
        }

        /// <summary>
        /// Runs one pass of the event. Status becomes Running once the reachability check passes,
        /// and Running changes to Waiting only after rows were sent. If the script cannot be built
        /// or the query returns no rows, Status stays Running. A Stopped value set during sending
        /// is left alone so that DoJob in SimpleWorker can see it.
        /// </summary>
        public override void Do(WorkerFunc stopFunc)
        {
            // When Form1.IsPassingPingAction is set, no reachability check is made. Otherwise an
            // unreachable destination ends the pass before Status or the cursor is touched.
            bool bCheckSyslogServer = !Form1.IsPassingPingAction;
            Form1.DebugLog.DebugFormat("Syslog server Info: IP = {0}, port = {1}, log = {2}, Ping before sending = {3}", LogServInfo.StrDestIp, LogServInfo.Port, EventInfo.GetCFG("name"), bCheckSyslogServer);
            if (bCheckSyslogServer && !LogForwarder.Network.Network.IsConnectedToInternet(LogServInfo.StrDestIp))
            {
                Form1.DebugLog.DebugFormat("Syslog server does not be reached: IP = {0}, port = {1}", LogServInfo.StrDestIp, LogServInfo.Port);
                Form1.DebugLog.DebugFormat("Canceling the sending log action : {0}", EventInfo.GetCFG("name"));
                return;
            }

            Status = TaskStatus.Running;

            // GetScript fills this with the script text, its placeholders replaced by the saved
            // cursor values. It returns false for types outside 2 to 5 or on a read or format
            // error, and then nothing is queried.
            string strScript = "";
            // Get Script action
            if (GetScript(ref strScript))
            {
                _log.DebugFormat("data source: type = {0}, name = {1}.", DbInfo.Type.ToString(), DbInfo.Type == dbType.Odbc ? DbInfo.Dsn : DbInfo.Server_name);
                _log.DebugFormat("query script = {0}.", strScript);

                // result receives the rows. cursorsEx collects the cursor fields for the
                // multi-field path, and cursor is used on its own only by the default path.
                QueryDataResult result = new QueryDataResult();
                CursorDataEx cursorsEx = new CursorDataEx();

                CursorData cursor = new CursorData();

                // Types 3 and 5 keep one cursor field and type 4 keeps two, all through the
                // multi-field path. Every other type uses a single cursor named by the "param"
                // setting.
                switch (EventInfo.InfoType)
                {
                    case 3:/* FOR adHoc Log - Datetime time strage */
                    case 5:/* FOR adHoc Log - Datetime time strage (read only)*/

                        // Type 5 marks the cursor set read-only, so SendLogEx sends the rows but
                        // writes no new cursor position. The next run therefore formats the same
                        // saved value into the script.
                        if (EventInfo.InfoType == 5)
                            cursorsEx.ReadOnly = true;

                        // For types 3 and 5 the cursor field name comes from EventInfo.Parameter
                        // rather than from a named setting.
                        cursor._strField = EventInfo.Parameter;
                        cursorsEx.AddData(cursor);

                        if (ExecuteScriptEx(strScript, ref result, ref cursorsEx))
                        {
                            _log.Info("Execute successful.");
                            _log.InfoFormat("record count = {0}.", result.Count);
                        }

                        // Sending depends only on the row count, not on whether ExecuteScriptEx
                        // reported success.
                        if (result.Count != 0)
                        {
                            SendLogEx(result, cursorsEx, stopFunc);

                            // Only a Running status becomes Waiting, so a Stopped status set
                            // during sending is kept for the worker to act on.
                            if (Status == TaskStatus.Running) Status = TaskStatus.Waiting;
                        }
                        break;

                        // for adHoc logs
                    case 4:

                        // Type 4 tracks two cursor fields, named by param_id and param_time. They
                        // are added in the same order that GetScript uses for placeholders {0} and
                        // {1}.
                        cursor._strField = EventInfo.GetCFG("param_id");
                        cursorsEx.AddData(cursor);
                        cursor._strField = EventInfo.GetCFG("param_time");
                        cursorsEx.AddData(cursor);

                        if (ExecuteScriptEx(strScript, ref result, ref cursorsEx))
                        {
                            _log.Info("Execute successful.");
                            _log.InfoFormat("record count = {0}.", result.Count);
                        }

                        if (result.Count != 0)
                        {
                            SendLogEx(result, cursorsEx, stopFunc);

                            if (Status == TaskStatus.Running) Status = TaskStatus.Waiting;
                        }
                        break;

                        // other cases
                    default:
                        // query data form data base
                        cursor._strField = EventInfo.GetCFG("param");
                        // ExecuteScript hands this cursor to the provider only for types 1 and 3;
                        // type 2 queries without it.
                        if (ExecuteScript(strScript, ref result, ref cursor))
                        {
                            _log.Info("Execute successful.");
                            _log.InfoFormat("record count = {0}.", result.Count);
                        }

                        if (result.Count != 0)
                        {
                            SendLog(result, cursor, stopFunc);

                            if (Status == TaskStatus.Running) Status = TaskStatus.Waiting;
                        }
                        break;
                }
            }

        }

        /// <summary>
        /// Sends each row as one syslog message and commits the multi-field cursor in batches. A
        /// commit happens when LogCommitCount rows have been sent since the last one, when the
        /// task's Shutdown flag is set, or after the last row or a failure; apart from the count
        /// case, each of these also ends the method. Example with LogCommitCount = 3 and rows 0 to
        /// 6: commits follow rows 2 and 5, then row 6 is the last, is committed alone, and the
        /// method returns true. stopFunc is never invoked here, so only Shutdown cuts a long batch
        /// short.
        /// </summary>
        private bool SendLogEx(QueryDataResult result, CursorDataEx cursorEx, WorkerFunc stopFunc)
        {
            bool bResult = true;
            _log.InfoFormat("[SendLogEx] sending log to {0}, port {1}, Interval = {2}", LogServInfo.StrDestIp, LogServInfo.Port, LogSendInterval);
            IPAddress bindIP = IPAddress.Parse(LogServInfo.StrBindIp);
            LogForwarder.Network.Client client = new LogForwarder.Network.Client();
            client.SysLogServerIp = LogServInfo.StrDestIp;
            client.Port = LogServInfo.Port;

            int iSendLogCount = 0;

            bool bSendClose = false;

            _watchMe.Reset();

            _watchMe.Start();

            // These cursor field names go to GetFormattedLog as its not-sent list, so cursor
            // columns are left out of every message.
            List<string> ltFields = new List<string>();
            for (int i = 0; i < cursorEx.Count; i++)
            {
                CursorData cursor = cursorEx[i];

                ltFields.Add(cursor._strField);
            }

            // for each log
            for (int i = 0; i < result.Count; i++)
            {
                try
                {
                    _log.DebugFormat("log#{0}.", i);

                    // format
                    string strSend = GetFormattedLog(result, result[i], ltFields);
                    _log.DebugFormat("data = {0}.", strSend);

                    // send
                    syslogResultMsg resultMsg = client.Send(new LogForwarder.Network.Message(Facility, Severity, strSend), 3);
                    // A row counts as sent as soon as Send returns without throwing; the returned
                    // result message is not checked.
                    iSendLogCount++;

                    // Marks the last row so that the check below commits whatever is pending and
                    // then returns.
                    if (!bSendClose && i == (result.Count - 1)) bSendClose = true;
                }
                catch (Exception ex)
                {
                    // Any exception, from formatting or from sending, ends the batch. bSendClose
                    // makes the commit check below run once more and return false.
                    bResult = false;
                    bSendClose = true;
                    _log.ErrorFormat("[ERR] Close sending log action by connection ended : {0}", ex.ToString());

                    // Steps back to the last row that was sent so the cursor is not moved past the
                    // failed row. With no row sent since the last commit, nothing is committed.
                    if (iSendLogCount > 0)
                        i--;
                    else
                        return bResult;
                }
                finally
                {
                }

                // 2009/11/12 Bug#380690 : update data cursor
                _log.DebugFormat("Send Log Count = {0}, Log Commit Count = {1}, Event Type = {2}", iSendLogCount, LogCommitCount, EventInfo.InfoType);
                // Example with LogCommitCount = 0: the count test can never pass, so only the
                // final row, a failure or Shutdown triggers a commit.
                if ((iSendLogCount >= LogCommitCount && LogCommitCount > 0) || Shutdown || (bSendClose && iSendLogCount > 0))
                {
                    _log.DebugFormat("Before update cursor info: iSendLogCount = {0}, LogCommitCount = {1}, Shutdown = {2}, bSendClose = {3}", iSendLogCount, LogCommitCount, Shutdown, bSendClose);

                    // set data cursor if reach commit count

                    switch (EventInfo.InfoType)
                    {
                        // Copies the current row's value at the cursor column _idxField into the
                        // first cursor and writes it. Because result[i] is the last row sent, the
                        // next run resumes after it.
                        case 1: // have only 1 parameter (for Incident Log - file strage)
                            {
                                CursorData cursor = cursorEx[0];

                                cursor._strValue = result[i][cursor._idxField];

                                UpdateCursor(cursor);

                                iSendLogCount = 0;
                            }
                            break;

                        case 3: // have only 1 parameter (for Audit Log - Datetime time strage)
                        case 4: // avd
                        case 5: // have only 1 parameter (for Incident Log - Datetime time strage, read-only)

                            _log.DebugFormat("[Before updating parameter value] count = {0}", cursorEx.Count);

                            // UpdateData takes the new cursor values from the current row, and
                            // RecordCursorExInfo then writes each cursor field. The count below is
                            // reset even for a read-only set, so type 5 writes nothing yet still
                            // starts a fresh batch.
                            if (!cursorEx.ReadOnly)
                            {
                                // 2011/08/17 - bug 68249: [Log Forwarding] Error log is written to Windows log every 60 sec
                                cursorEx.UpdateData(result[i]);

                                RecordCursorExInfo(cursorEx);
                            }

                            iSendLogCount = 0;
                            break;
                    }

                    // After a commit triggered by Shutdown, by the last row or by a failure, the
                    // method returns at once. Only a commit triggered by the count lets the loop
                    // continue.
                    if (Shutdown || bSendClose)
                    {
                        _log.DebugFormat("Ending the sending log action! : Shutdown[{0}] - SendClose[{1}] ", Shutdown, bSendClose);
                        return bResult;
                    }
                }

                // The interval is slept after every row, committed or not. The last row and a
                // failure return before reaching it.
                System.Threading.Thread.Sleep(LogSendInterval);

                _log.DebugFormat("stopFunc : {0} - next log", stopFunc.ToString());
            }

            _watchMe.Stop();
            _log.DebugFormat("[Performance] = {0} millisec.", _watchMe.ElapsedMilliseconds);

            return bResult;
        }

        /// <summary>
        /// Single-cursor version: a failed row is logged and ends the loop, so the cursor never
        /// moves past rows that were not delivered.
        /// </summary>
        private bool SendLog(QueryDataResult result, CursorData cursor, WorkerFunc stopFunc)
        {
            bool bResult = true;
            _log.InfoFormat("[SendLog] sending log to {0}, port {1}, Interval = {2}", LogServInfo.StrDestIp, LogServInfo.Port, LogSendInterval);
            IPAddress bindIP = IPAddress.Parse(LogServInfo.StrBindIp);
            LogForwarder.Network.Client client = new LogForwarder.Network.Client();
            client.SysLogServerIp = LogServInfo.StrDestIp;
            client.Port = LogServInfo.Port;

            int iSendLogCount = 0;
            // Holds the index of the last row that Send accepted, so the final commit uses that
            // row even when the loop ended on a failure or a stop. It stays -1 only when nothing
            // was sent; iSendLogCount is then 0 and the final commit is skipped.
            int iLastSent = -1;

            _watchMe.Reset();

            _watchMe.Start();

            // Stays empty here, so GetFormattedLog drops no column by name.
            List<string> ltFields = new List<string>();

            // for each log
            for (int i = 0; i < result.Count; i++)
            {
                try
                {
                    _log.DebugFormat("log#{0}.", i);

                    // format
                    string strSend = GetFormattedLog(result, result[i], ltFields);
                    _log.DebugFormat("data = {0}.", strSend);

                    // send
                    syslogResultMsg resultMsg = client.Send(new LogForwarder.Network.Message(Facility, Severity, strSend), 3);
                    iSendLogCount++;
                    iLastSent = i;
                }
                catch (Exception ex)
                {
                    bResult = false;

                    _log.ErrorFormat("[ERR]: {0}", ex.Message);
                    break;
                }
                finally
                {

                }

                // 2009/11/12 Bug#380690 : update data cursor
                _log.DebugFormat("Send Log Count = {0}, Log Commit Count = {1}, Event Type = {2}", iSendLogCount, LogCommitCount, EventInfo.InfoType);

                // Batch commits apply only to types 1, 3 and 4, so type 2 sends every row without
                // keeping a cursor. Example with LogCommitCount = 2 and rows 0 to 4: commits
                // follow rows 1 and 3, and the commit after the loop writes row 4. The value is
                // read from the current row at column _idxField.
                if ((EventInfo.InfoType == 4 || EventInfo.InfoType == 3 || EventInfo.InfoType == 1) && iSendLogCount >= LogCommitCount && LogCommitCount > 0)
                {
                    cursor._strValue = result[i][cursor._idxField];
                    _log.DebugFormat("Field = {0}, new value = {1}", cursor._strField, cursor._strValue);
                    UpdateCursor(cursor);

                    iSendLogCount = 0;
                }

                // The sleep comes before the stop check, so a stop request waits out one interval
                // plus stopFunc's own short wait. Example: an interval of 100 ms over 50 rows
                // takes at least 5 seconds. A stop sets Status to Stopped; Do keeps that value and
                // the worker ends its pass.
                System.Threading.Thread.Sleep(LogSendInterval);

                if (stopFunc != null && stopFunc.Invoke())
                {
                    _log.Debug("log sending Stopped");
                    Status = TaskStatus.Stopped;
                    break;
                }

                _log.DebugFormat("stopFunc : {0} - next log", stopFunc.ToString());
            }

            _watchMe.Stop();
            _log.DebugFormat("[Performance] = {0} millisec.", _watchMe.ElapsedMilliseconds);

            // Commits the remaining partial batch using the last row that was sent, so rows not
            // yet sent after a stop or failure are sent again next run.
            if ((EventInfo.InfoType == 4 || EventInfo.InfoType == 3 || EventInfo.InfoType == 1) && iSendLogCount > 0)
            {
                cursor._strValue = result[iLastSent][cursor._idxField];
                _log.DebugFormat("End Sending action  : Field = {0}, new value = {1}", cursor._strField, cursor._strValue);

                UpdateCursor(cursor);

                iSendLogCount = 0;
            }

            return bResult;
        }

        /// <summary>
        /// Opens a provider for DbInfo, which is disposed when the call ends, and runs the script.
        /// Type 2 queries without a cursor, while types 1 and 3 pass the cursor; any other type
        /// runs no query but still reports success. Only this path calls result.Fields2Keys with
        /// the section name before GetFormattedLog reads result.Keys. Any exception is logged and
        /// turned into false.
        /// </summary>
        private bool ExecuteScript(string strScript, ref QueryDataResult result, ref CursorData cursor)
        {
            bool bResult = false;
            using (IDbProvider dbProvider = GetDataProvider(DbInfo))
            {
                _watchMe.Reset();

                _watchMe.Start();

                try
                {
                    switch (EventInfo.InfoType)
                    {
                        // have no parameter
                        case 2:
                            dbProvider.QueryData(strScript, ref result);
                            break;

                        // have 1 parameter (for Incident Log - file strage)
                        case 1:
                            dbProvider.QueryData(strScript, ref result, ref cursor);
                            break;

                        // have 1 parameter (for Audit Log - Datetime time strage)
                        case 3:
                            dbProvider.QueryData(strScript, ref result, ref cursor);
                            break;
                    }
                    bResult = true;

                    result.Fields2Keys(EventInfo.SectionName);
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("[ERR]: {0}", ex.Message);
                    bResult = false;
                }

                _watchMe.Stop();
                _log.DebugFormat("[Performance] = {0} millisec.", _watchMe.ElapsedMilliseconds);
            }

            return bResult;
        }

        /// <summary>
        /// Multi-field counterpart of ExecuteScript. For types 3, 4 and 5 the provider's
        /// QueryDataEx receives the section name, the script and the cursor set; other types run
        /// nothing but still return true. Errors are logged and give false, and the provider is
        /// disposed either way.
        /// </summary>
        private bool ExecuteScriptEx(string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx)
        {
            bool bResult = false;
            using (IDbProvider dbProvider = GetDataProvider(DbInfo))
            {
                _watchMe.Reset();

                _watchMe.Start();

                try
                {
                    switch (EventInfo.InfoType)
                    {
                            // have multi parameter (for adHoc logs)
                        case 3:
                        case 4:
                        case 5:

                            dbProvider.QueryDataEx(EventInfo.SectionName, strScript, ref result, ref cursorEx);
                            break;
                    }
                    bResult = true;
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("[ERR]: {0}", ex.Message);
                    bResult = false;
                }

                _watchMe.Stop();
                _log.DebugFormat("[Performance] = {0} millisec.", _watchMe.ElapsedMilliseconds);
            }

            return bResult;
        }

        /// <summary>
        /// Picks the provider from DbInfo.Type, ODBC or SQL. Any other type is logged as fatal and
        /// a NullDbProvider is returned, so callers never receive null.
        /// </summary>
        private IDbProvider GetDataProvider(dbConnectInfo dbInfo)
        {
            switch (dbInfo.Type)
            {
                case dbType.Odbc:
                    return new LogForwarder.DataProvider.OdbcDbProvider(dbInfo);

                case dbType.Sql:
                    return new LogForwarder.DataProvider.SqlDbProvider(dbInfo);
            }
            _log.FatalFormat("Unknown data source type = {0}.", dbInfo.Type);
            return new LogForwarder.DataProvider.NullDbProvider();
        }

        /// <summary>
        /// Case-insensitive match against a fixed list that holds only "DLPAction".
        /// GetMeaningfulData splits values of such fields on commas and translates each part.
        /// </summary>
        private bool IsMultiActionField(string field)
        {
            string[] arrKey =
            {
                "DLPAction"
            };

            foreach (string key in arrKey)
            {
                if (field.ToUpper().CompareTo(key.ToUpper()) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the three XML file paths under the WebUI\WebApp\App_Data folder of
        /// CMConfiguration's home path and creates a new UITranslator on every call. In non-CEF
        /// output that means once per column per row. XML encoding is turned off, and the
        /// translated display value is returned in double quotes.
        /// </summary>
        private string GetMeaningfulDataEx(string field, string value)
        {
            _log.DebugFormat("==> GetMeaningfulDataEx() : field = {0}, value = {1}", field, value);
            String cmHomePath = CMConfiguration.GetCMHomePath() + @"\WebUI\WebApp\App_Data\";
            string strFileUIMeta = cmHomePath + @"UIMeta.xml";
            string strFileIdMapping = cmHomePath + @"IDMapping.xml";
            string strFileStringTable = cmHomePath + @"StringTable.xml";

            AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery.UITranslator translator = new UITranslator(strFileUIMeta, strFileStringTable, strFileIdMapping);

            translator.SetXmlEncode(false);

            return string.Format("\"{0}\"", translator.GetValueDisplayNameByValue(field, value));
        }

        /// <summary>
        /// Turns a raw value into display text. The id-mapping lookup replaces the value when it
        /// returns something non-empty, and the string table then supplies the display name for the
        /// result. The value is returned unchanged when either table is null. A multi-action value
        /// such as "a,b" is split, each part is translated, and the non-empty results are joined
        /// with commas. A single value keeps its own text when no display name is found, and it is
        /// quoted unless CEF output is on.
        /// </summary>
        private string GetMeaningfulData(string field, string parameter)
        {
            _log.DebugFormat("==> GetMeaningfulData() : field = {0}, parameter = {1}", field, parameter);

            IDMappingWrapper idMapping = IDMapping;
            StringTableXmlWrapper stringTable = StringTable;
            if (idMapping == null || stringTable == null)
            {
                _log.Debug("idMapping or stringTable is NULL!");
                return parameter;
            }

            string strProductCode = "SLF_PRODUCT_TVCS";

            if (IsMultiActionField(field))
            {
                string[] arrParameter = parameter.Split(',');
                parameter = string.Empty;

                foreach (string s in arrParameter)
                {
                    string strData = s;

                    string tempDataID = idMapping.GetNamebyStringIDFromIDMappingTable(s, strProductCode, field);
                    if (tempDataID != null && tempDataID != string.Empty) strData = tempDataID;

                    string strFormatted = stringTable.GetDisplayNameByID(strData, strProductCode, field);

                    if (parameter.Length > 0 && strFormatted.Length > 0) parameter += ",";

                    parameter += strFormatted;
                }
            }
            else
            {
                string tempDataID = idMapping.GetNamebyStringIDFromIDMappingTable(parameter, strProductCode, field);
                if (tempDataID != null && tempDataID != string.Empty) parameter = tempDataID;

                string strFormatted = stringTable.GetDisplayNameByID(parameter, strProductCode, field);

                if (strFormatted != null && strFormatted != string.Empty)
                    parameter = strFormatted;

                if (!Form1.IsCEFFormatSupportted) 
                    parameter = string.Format("\"{0}\"", parameter);
            }

            _log.DebugFormat("<== GetMeaningfulData() : {0}", parameter);

            return parameter;
        }

        /// <summary>
        /// Parses the value with DateTime.TryParse under the current culture and writes it as
        /// abbreviated month, two-digit day, year and 24-hour time, using invariant month names.
        /// The " GMT+00:00" suffix is appended as plain text, and the time itself is not converted.
        /// When parsing fails the method returns false and leaves dt unchanged.
        /// </summary>
        private bool Transfer2ArcSightTimeStampFormat(string value, ref string dt)
        {
            // ex: Jul 14 2009 18:30:00 GMT+00:00

            DateTime rst;

            if (DateTime.TryParse(value, out rst))
            {
                dt = rst.ToString("MMM dd yyyy HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + " GMT+00:00";
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Case-insensitive membership test. It scans the whole list and logs once for each
        /// matching entry.
        /// </summary>
        private bool IsNotSentField(string field, List<string> ltNotSent)
        {
            bool result = false;

            foreach (String item in ltNotSent)
            {
                if (field.ToUpper() == item.ToUpper())
                {
                    _log.DebugFormat("Ignore {0} information!", field);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one message from a row. Row columns, result.Fields and result.Keys are all read
        /// at the same index i, so the three must line up. Prefix values come first: TimeStamp from
        /// a column named exactly "TimeStamp", or "NA" when there is none, then host, event id,
        /// name, severity and facility. After that each key becomes an extension. The two CEF
        /// header keys are the exception in both modes: they replace the name and event id prefixes
        /// instead.
        /// </summary>
        private string GetFormattedLog(QueryDataResult result, QueryDataRow queryDataRow, List<string> ltNotSent)
        {
            _log.DebugFormat("GetFormattedLog -- Enter");

            // 0. initial the TIM header
            TIMLogFormat timLog = new LogForwarder.Network.TIMLogFormat();

            List<string> ltFields = result.Fields;
            List<string> ltKey = result.Keys;
            _log.DebugFormat("fields count = {0}, ltKey count = {1}", ltFields.Count, ltKey.Count);

            // 1. TimeStamp
            int iIdx = ltFields.FindIndex(delegate(string item) { return item == "TimeStamp"; });
            if (iIdx >= 0 && iIdx < queryDataRow.Count)
                timLog.Prefixs.TimeStamp = queryDataRow[iIdx];
            else
                timLog.Prefixs.TimeStamp = "NA";

            // 2. host
            timLog.Prefixs.Host = LogServInfo.Host;
            // 3. event id
            timLog.Prefixs.Event_ID = EventInfo.EventId.ToString();
            // 4. name
            timLog.Prefixs.Name = EventInfo.GetCFG("name");
            // 5. severity
            int iSeverity = Severity;
            // Example: a severity setting of "7" gives 7, while an empty or non-numeric setting
            // such as "high" keeps the Severity default.
            string strSeverity = EventInfo.GetCFG("severity");
            if (strSeverity != null && strSeverity != "")
            {
                int iTempSeverity = 0;
                if (Int32.TryParse(strSeverity, out iTempSeverity))
                    iSeverity = iTempSeverity;
            }
            timLog.Prefixs.Severity = iSeverity.ToString();
            // 6. category
            timLog.Prefixs.Facility = Facility.ToString();

            // Get Syslog Format Conf
            FormatConfiguration currFormatConf = null;
            FormatCollection currFormatCol = null;
            // The format collection comes from the app config section named after the event. Each
            // column below is looked up in it by field name to check whether that field carries
            // the flag for the active output format.
            if (EventInfo.SectionName != string.Empty)
            {
                currFormatConf = (FormatConfiguration)ConfigurationManager.GetSection(EventInfo.SectionName);
                if(currFormatConf != null)
                    currFormatCol = currFormatConf.Formats;
            }

            for (int i = 0; i < ltKey.Count; i++)
            {
                string key = ltKey[i];

                _log.DebugFormat("Key = {0}", key);

                switch (key)
                {
                    case "CEF_HEADER_NAME":
                        timLog.Prefixs.Name = queryDataRow[i];
                        _log.DebugFormat("CEF_HEADER_NAME = {0} ", queryDataRow[i]);
                        break;

                    case "CEF_HEADER_DEVICE_EVENT_CLASS_ID":
                        timLog.Prefixs.Event_ID = queryDataRow[i];
                        _log.DebugFormat("CEF_HEADER_DEVICE_EVENT_CLASS_ID = {0} ", queryDataRow[i]);
                        break;

                    default:
                        // Columns named in ltNotSent, such as SendLogEx's cursor fields, are
                        // skipped in both modes.
                        if (IsNotSentField(key, ltNotSent)) continue;

                        // CEF branch: a column is kept only if its format entry carries the CEF
                        // flag and its value is not blank.
                        if (Form1.IsCEFFormatSupportted == true)
                        {
                            // CEF format supported, only for ArcSight or SIEM format

                            if ((currFormatCol[ltFields[i]].Log_Supportted & FormatElement.LOG_FORMAT.CEF) != FormatElement.LOG_FORMAT.CEF)
                            {
                                _log.DebugFormat("Ignore {0} information, because the field not supportted on CEF logs!", ltFields[i]);
                                continue;
                            }

                            if (queryDataRow[i] == null || queryDataRow[i].Trim() == String.Empty)
                            {
                                _log.DebugFormat("Ignore {0} information, because the value is empty!", key);
                                continue;
                            }

                            // Keys starting with "cn", "cs" or "deviceCustomDate" also get a
                            // companion "<key>Label" extension. Its text is the string table's
                            // display name for the column's key with spaces turned into
                            // underscores, or the raw field name when the table has none. Example:
                            // key "cs1" whose display name is "Rule Name" adds cs1Label=Rule_Name.
                            if (key.StartsWith("cn") || key.StartsWith("cs") || key.StartsWith("deviceCustomDate"))
                            {
                                string key2 = string.Format("{0}Label", key);

                                String strTempLabel = StringTable.GetDisplayNameByID(result.GetCALLEDORKey(i), "SLF_PRODUCT_TVCS", "AdHocField");

                                if (strTempLabel != null)
                                {
                                    strTempLabel = strTempLabel.Replace(' ', '_');
                                }
                                else
                                {
                                    strTempLabel = ltFields[i];
                                }

                                string strValue = string.Format("{0}", strTempLabel);

                                timLog.Extensions.Add(key2, strValue);
                            }

                            // Date keys are rewritten in the fixed timestamp format; when parsing
                            // fails, the raw value is added below instead. A deviceCustomDate key
                            // therefore adds both its label and its date.
                            if (key == "rt" || key == "end" || key.StartsWith("deviceCustomDate"))
                            {
                                string timeTemp1 = string.Empty;
                                if (Transfer2ArcSightTimeStampFormat(queryDataRow[i], ref timeTemp1))
                                {
                                    timLog.Extensions.Add(key, timeTemp1);
                                    continue;
                                }
                                else
                                    _log.DebugFormat("Transfer date format to ArcSigt format failed! -- {0}", queryDataRow[i]);
                            }

                            timLog.Extensions.Add(key, queryDataRow[i]);
                        }
                        else
                        {
                            // CEF format not supported, only for CALLEDOR format
                            if ((currFormatCol[ltFields[i]].Log_Supportted & FormatElement.LOG_FORMAT.CALLEDOR) != FormatElement.LOG_FORMAT.CALLEDOR)
                            {
                                _log.DebugFormat("Ignore {0} information, because the field not supportted on CALLEDOR logs!", ltFields[i]);
                                continue;
                            }

                            // Non-CEF branch: the extension name is the key's display name from
                            // the string table with spaces turned into underscores, or "N/A" when
                            // there is none. The value is the quoted, translated text from
                            // GetMeaningfulDataEx.
                            string strTempLabel = "N/A";

                            if (key != null)
                                strTempLabel = StringTable.GetDisplayNameByID(key, "SLF_PRODUCT_TVCS", "AdHocField");

                            if (strTempLabel != null)
                            {
                                strTempLabel = strTempLabel.Replace(' ', '_');
                            }
                            else
                            {
                                strTempLabel = "N/A";
                            }

                            timLog.Extensions.Add(strTempLabel, GetMeaningfulDataEx(key, queryDataRow[i]));
                        }
                        break;
                }
            }

            return timLog.GetFormatted();
        }

        /// <summary>
        /// Writes each cursor field of the set separately through UpdateCursor, in list order. A
        /// failed write is only logged, and the remaining fields are still written.
        /// </summary>
        private void RecordCursorExInfo(CursorDataEx cursorEx)
        {
            _log.DebugFormat("RecordCursorExInfo: cursorEx count = {0}", cursorEx.Count);
            for (int i = 0; i < cursorEx.Count; i++)
            {
                UpdateCursor(cursorEx[i]);
            }
        }

        /// <summary>
        /// Persists one cursor value. The profile name comes from the INI key source_name in
        /// section source and defaults to DataSource_Localhost. The value is written to that
        /// data-source profile under the event's section. Only when that write succeeds is it
        /// copied into EventSetting, which GetScript reads to fill the next query. A missing
        /// profile file or a failed write is logged, and EventSetting is left unchanged.
        /// </summary>
        private void UpdateCursor(CursorData cursor)
        {
            // using the source name from configuration

            string strProfileName = "DataSource_Localhost";
            LogForwarder.Config.ConfigINI iniFile = GenericSingleton<LogForwarder.Config.ConfigINI>.GetInstance();
            if (!iniFile.GetValue("source", "source_name", ref strProfileName))
                strProfileName = "DataSource_Localhost";
            _log.DebugFormat("Profile name - {0}", strProfileName);

            // An empty source_name read from the INI file skips the update entirely.
            if (strProfileName != "")
            {
                //	cursor._strField		data cursor name				ex: (lastLogId = 643532 , timestamp = "01-07-09 23:59:59")
                //	cursor._strValue		data cursor value

                DataSrcProfile cur_profile = new DataSrcProfile(strProfileName);

                if (cur_profile.IsFileExist())
                {
                    _log.DebugFormat("Before Set value :  {0} - {1} - {2}", EventInfo.SectionName, cursor._strField, cursor._strValue);

                    if (cur_profile.SetValue(EventInfo.SectionName, cursor._strField, cursor._strValue))
                    {
                        EventSetting.SetCFG(cursor._strField, cursor._strValue);

                        _log.DebugFormat("updated data cursor: profile name = {0}, event name = {1}, id = {2}, cursor = {3}:{4}",
                            strProfileName,
                            EventInfo.SectionName,
                            EventInfo.EventId,
                            cursor._strField,
                            cursor._strValue);
                    }
                    else
                    {
                        _log.DebugFormat("failed to update data cursor: profile name = {0}, event name = {1}, id = {2}, cursor = {3}:{4}",
                            strProfileName,
                            EventInfo.SectionName,
                            EventInfo.EventId,
                            cursor._strField,
                            cursor._strValue);
                    }
                }
                else
                    _log.ErrorFormat("can't update data cursor, profile is not exist. source name = {0}.", strProfileName);
            }
        }

        /// <summary>
        /// Reads the whole script file and fills in saved cursor values with string.Format. Types 3
        /// and 5 fill {0} with the EventSetting value named by the "param" setting. Type 4 fills
        /// {0} with the last id and {1} with the last time, so "WHERE id &gt; {0} AND t &gt;=
        /// '{1}'" with saved values 120 and t0 becomes "WHERE id &gt; 120 AND t &gt;= 't0'".
        /// Literal braces in such a script must be doubled, or Format throws and the method returns
        /// false. Type 2 is used unchanged, and every other type returns false.
        /// </summary>
        private bool GetScript(ref string script)
        {
            _log.DebugFormat("==>[GetScript]script = {0}", script);
            bool bResult = false;

            // The reader is opened before the try, so a missing or unreadable file throws to the
            // caller instead of returning false. DoJob checks that the file exists before it calls
            // Do.
            StreamReader reader = new System.IO.StreamReader(Script_file);

            try
            {
                script = reader.ReadToEnd();

                switch (EventInfo.InfoType)
                {
                    // have no parameter
                    case 2:
                        {
                            bResult = true;
                            break;
                        }

                    // have 1 parameter (for Audit Log)
                    case 3:
                        {
                            string strIdName = EventInfo.GetCFG("param");
                            string strVal = EventSetting.GetCFG(strIdName);

                            script = string.Format(script, strVal);

                            bResult = true;
                            break;
                        }
                    // avd
                    case 5:
                        {
                            // have 1 parameter (for Incident Log - Datetime time strage, read-only)
                            string strIdName = EventInfo.GetCFG("param");
                            string strVal = EventSetting.GetCFG(strIdName);

                            script = string.Format(script, strVal);

                            bResult = true;
                            break;
                        }
                    // for adHoc logs
                    case 4:
                        {
                            string strWaterMarkTableName = EventInfo.GetCFG("watermarkTable");

                            string strIdName = EventInfo.GetCFG("param_id");
                            string strLastId = EventSetting.GetCFG(strIdName);

                            string strTimeName = EventInfo.GetCFG("param_time");
                            string strLastTime = EventSetting.GetCFG(strTimeName);

                            script = string.Format(script, strLastId, strLastTime);
                            bResult = true;
                            break;
                        }
                    //disable unsupport event
                    default:

                        _log.InfoFormat("Unknown event type = {0}.", EventInfo.InfoType);
                        bResult = false;
                        break;
                }
            }
            catch (System.Exception ex)
            {
                bResult = false;
                _log.ErrorFormat("read script file failed. path = {0}.", Script_file);
                _log.ErrorFormat("err = {0}.", ex.Message);
            }

            _log.DebugFormat("<==[GetScript]script = {0}", script);

            return bResult;
        }
    }
}
