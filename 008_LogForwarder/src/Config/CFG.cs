/*
 * Collects the string constants used as configuration section names, item keys, event-info field
 * names, date formats and CEF header names, so other code shares one definition for each text
 * instead of repeating literals.
 */
namespace LogForwarder.Config
{
    static internal class CFG
    {
        #region Section Name
        //main section
        public const string CFG_SEC_TEST = "test";
        /// <summary>
        /// Section names; CFG_SEC_SYS holds the same text as LOGFORWARDER_SEC_SYS further down.
        /// </summary>
        public const string CFG_SEC_SYS = "system";
        public const string CFG_SEC_SCHEDULE = "scheduler";
        public const string CFG_SEC_DEST = "destination";
        //event classify by data
        public const string CFG_SEC_SOURCE = "source";
        #endregion

        #region Configration item name
        //test sec
        public const string CFG_KEY_TEST_TIMER = "test_timer";
        public const string CFG_KEY_TEST_REC_NUM = "test_record_number";

        //system sec
        public const string CFG_KEY_SYS_MODE = "mode";
        /// <summary>
        /// Keys within the system section; all are lowercase with underscores except ProtocolType,
        /// whose mixed case is part of the key text.
        /// </summary>
        public const string CFG_KEY_SYS_LOG_SLEEP_TIME = "log_sleep_time";
        public const string CFG_KEY_SYS_FACILITY = "facility";
        /// <summary>
        /// Same string as EVENT_INFO_SEVERITY, so the two constants are interchangeable as text.
        /// </summary>
        public const string CFG_KEY_SYS_SEVERITY = "severity";
        public const string CFG_KEY_SYS_LOG_COMMIT_COUNT = "log_commit_count";
        public const string CFG_KEY_SYS_PROTOCOL_TYPE = "ProtocolType";

        //event attr
        public const string CFG_KEY_EVENT_ENABLE = "enable";

        //schedule attr
        public const string CFG_KEY_SCHEDULE_H = "hours";
        public const string CFG_KEY_SCHEDULE_M = "minutes";

        //destination attr
        public const string CFG_KEY_BIND_IP = "bind_ip";
        public const string CFG_KEY_DEST_IP = "ip";
        public const string CFG_KEY_DEST_PORT = "port";
        /// <summary>
        /// Unlike the other destination keys, this one is in mixed case.
        /// </summary>
        public const string CFG_KEY_PASSING_PING_BEFORE_CONNECTION = "passingPingSyslogServer";

        //source attr
        public const string CFG_KEY_SOURCE_NAME = "source_name";
        /// <summary>
        /// Keys for one data source, from its name and connection details to its last trigger time
        /// and last running status.
        /// </summary>
        public const string CFG_KEY_SOURCE_SERVER = "server";
        public const string CFG_KEY_SOURCE_DATABASE = "database";
        public const string CFG_KEY_SOURCE_LOGIN = "login_id";
        public const string CFG_KEY_SOURCE_SAVE_PASS = "save_password";
        public const string CFG_KEY_SOURCE_PASSWORD = "password";
        public const string CFG_KEY_SOURCE_SRC_TYPE = "src_type";
        public const string CFG_KEY_SOURCE_LAST_TRIGGER_TIME = "last_trigger_time";
        public const string CFG_KEY_SOURCE_LAST_STATUS = "last_running_status";

        //event info
        public const string EVENT_INFO_ID = "event_id";
        /// <summary>
        /// Event-info field names; the param, param_id, param_time and param_value names are four
        /// distinct strings, each naming its own field.
        /// </summary>
        public const string EVENT_INFO_NAME = "name";
        public const string EVENT_INFO_SCRIPT_FILE = "script_file";
        public const string EVENT_INFO_TYPE = "type";
        public const string EVENT_INFO_CFG_NAME = "cfg_name";
        public const string EVENT_INFO_PARAM = "param";
        public const string EVENT_INFO_DONT_SHOW = "dont_show";
        public const string EVENT_INFO_SEVERITY = "severity";
        public const string EVENT_INFO_ID_PARAM = "param_id";
        public const string EVENT_INFO_TIME_PARAM = "param_time";
        public const string EVENT_INFO_WATERMARK_TABLE = "watermarkTable";
        public const string EVENT_INFO_PARAM_VALUE = "param_value";
        public const string EVENT_INFO_SUPPORTED_CEF_FORMAT = "support_CEF_format";
        public const string EVENT_INFO_SUPPORTED_CM_FORMAT = "support_CM_format";
        public const string EVENT_INFO_PARAM_TIME_TYPE = "param_time_Type";
        #endregion

        #region Formats
        //date time formats
        public const string DATA_DATETIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fffZ";
        /// <summary>
        /// In .NET custom date formats T and Z are not specifiers and are copied as written, so the
        /// format above renders a time of 14:05:09.123 as T14:05:09.123Z, and this shorter form
        /// stops at minutes, giving T14:05Z; neither converts the value to UTC.
        /// </summary>
        public const string SYSLOG_PREFIX_DATETIME_FORMAT = "yyyy-MM-ddTHH:mmZ";

        //CEF header
        public const string CEF_HEADER_NAME = "CEF_HEADER_NAME";
        public const string CEF_HEADER_DEVICE_EVENT_CLASS_ID = "CEF_HEADER_DEVICE_EVENT_CLASS_ID";
        #endregion

        #region Log forwarder settings
        /// <summary>
        /// Same value as CFG_SEC_SYS, so both name a section called system.
        /// </summary>
        public const string LOGFORWARDER_SEC_SYS = "system";
        public const string LOGFORWARDER_KEY_SYS_RESTART_CMSERVICE_TIMEOUT_MS = "restartCMServiceTimeOutms";
        #endregion
    }
}
