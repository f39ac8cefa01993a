/*
 * Base class for one forwarding task, built from an event's info and its settings. The
 * two-argument constructor copies Enabled from the settings, sets the status to Waiting, and loads
 * idMapping.xml and stringTable.xml from the CM home path into the wrappers exposed as IDMapping
 * and StringTable. Subclasses override Do to run the work and poll the supplied WorkerFunc to
 * learn when to stop. Connection details, severity, facility, commit count and send interval are
 * set through properties after construction.
 */
using LogForwarder;
using LogForwarder.Config;
using LogForwarder.Network;
using LogForwarder.DataProvider;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace LogForwarder.Task
{
    class TaskItem
    {
        /// <summary>
        /// This public field and the Enabled property share the same value, which starts from
        /// setting.Enabled.
        /// </summary>
        public bool _enabled;
        private EventSettingItem _eventSetting;
        private EventInfoItem _eventInfo;
        private int _severity;
        private int _facility;
        private LogServerInfo _logServInfo;
        private dbConnectInfo _dbInfo;
        private TaskStatus _status;
        private int _logCommitCount;
        private int _logSendInterval;

        private bool bShutdown = false;

        /// <summary>
        /// Both lookups read from the event info, so they throw when the parameterless constructor
        /// was used and EventInfo was never set.
        /// </summary>
        public string EventId { get { return _eventInfo.GetCFG("event_id"); } }
        public string Script_file { get { return _eventInfo.GetCFG("script_file"); } }
        public bool Shutdown { get { return bShutdown; } set { bShutdown = value; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public EventSettingItem EventSetting { get { return _eventSetting; } set { _eventSetting = value; } }
        public EventInfoItem EventInfo { get { return _eventInfo; } set { _eventInfo = value; } }
        public int Severity { get { return _severity; } set { _severity = value; } }
        public int Facility { get { return _facility; } set { _facility = value; } }
        public LogServerInfo LogServInfo { get { return _logServInfo; } set { _logServInfo = value; } }
        public dbConnectInfo DbInfo { get { return _dbInfo; } set { _dbInfo = value; } }
        public TaskStatus Status { get { return _status; } set { _status = value; } }
        public int LogCommitCount { get { return _logCommitCount; } set { _logCommitCount = value; } }
        public int LogSendInterval { get { return _logSendInterval; } set { _logSendInterval = value; } }

        public TaskItem() { }
        public TaskItem(EventInfoItem info, EventSettingItem setting)
        {
            _eventInfo = info;
            _eventSetting = setting;
            _enabled = setting.Enabled;
            _status = TaskStatus.Waiting;
            InitWrapperObjects();
        }

        /// <summary>
        /// A stop check that Do polls; returning true asks the task to end early.
        /// </summary>
        public delegate bool WorkerFunc();
        private IDMappingWrapper idMappingObj;
        public IDMappingWrapper IDMapping
        {
            get { return idMappingObj; }
        }

        private StringTableXmlWrapper stringTableObj;
        public StringTableXmlWrapper StringTable
        {
            get { return stringTableObj; }
        }
        /// <summary>
        /// Each task reads its own copies of both files from the CM home folder when it is
        /// constructed.
        /// </summary>
        private void InitWrapperObjects()
        {
            string homePath = Config.CMConfiguration.GetCMHomePath();

            idMappingObj = new IDMappingWrapper();
            string idMappingFilepath = string.Format(@"{0}\idMapping.xml", homePath);
            idMappingObj.LoadFromFile(idMappingFilepath);

            stringTableObj = new StringTableXmlWrapper();
            string stringTableFilepath = string.Format(@"{0}\stringTable.xml", homePath);
            stringTableObj.LoadFromFile(stringTableFilepath);
        }

        /// <summary>
        /// Do the task here
        /// </summary>
        public virtual void Do(WorkerFunc stopFunc)
        {
        }
        ~TaskItem() { }
    }
}
