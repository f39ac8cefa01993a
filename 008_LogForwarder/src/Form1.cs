/*
 * Main window of a log forwarder: it loads INI settings and a data source profile, builds one task
 * per configured event, and runs those tasks on a worker thread that a scheduler thread drives.
 * Form1_Load sets up log4net, then InitData reads the files, builds the task list and constructs
 * the SimpleWorker/SimpleTimer pair. The process's owner and the running-instance count then
 * decide between two modes: start the background threads at once, or serve an interactive user.
 * RenderUI copies saved settings into the controls and SaveConfig writes them back. The status
 * button toggles forwarding, persists the running state and, for user clicks, edits a
 * ProcessManager XML entry and restarts a Windows service on its own thread. Static flags for the
 * log format and for skipping the ping are exposed through public properties, and a
 * ManualResetEvent watched by a helper thread ends the background mode.
 */
namespace LogForwarder
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Windows.Forms;
    using System.Threading;
    using System.Net;

    using LogForwarder.Schedule;
    using LogForwarder.Task;
    using LogForwarder.Config;
    using LogForwarder.Properties;
    using LogForwarder.Utilities;
    using LogForwarder.DataProvider;
    using LogForwarder.Network;
    using LogForwarder.IPCMessageHandler;

    using AlmeZo.CALLEDOR.Utilities.WebUtilities;

    using log4net;
    using log4net.Config;
    using System.ServiceProcess;
    using System.Management;

  public class Form1 : Form
  {
    /// <summary>
    /// Read from the ProtocolType key in InitData, where 1 means true, and changed by the format
    /// radio buttons. RenderEventList uses it to choose which set of log types the list box shows.
    /// </summary>
    private static bool isCEFFormatSupportted = true;     // default log format
    /// <summary>
    /// When true, clickstatus skips the receiver connectivity check, because it passes
    /// !IsPassingPingAction to VerifyLogReceiverSettings. Loaded from passingPingSyslogServer,
    /// where any non-zero value means true.
    /// </summary>
    private static bool isPassingPingAction = false;      // default execute ping command

    /// <summary>
    /// Appended to the current directory to form the shared working directory of ConfigINI and
    /// EventInfoINI.
    /// </summary>
    private const string AppFolderName = "LogForwarder";

    #region Initial objects
    private System.ComponentModel.IContainer components = null;
    private Button btnShutdown;
    private Button btnStop;
    private Button btnStart;
    private CheckedListBox checkedListBoxEvents;
    private ComboBox comboBoxLocalAddr;
    private Label label8;
    private TextBox textBoxPort;
    private Label label2;
    private TextBox textBoxIP;
    private Label label1;
    private GroupBox gbLogReceiver;
    private ComboBox comboSeverity;
    private ComboBox comboFacility;
    private Label label3;
    private Label label4;
    private GroupBox groupBox2;
    private Button btnSend;
    private Button btnTestConn;
    private Button btnEditSrc;
    private Label label5;
    private Label label7;
    private Label label9;
    private Label textSrcType;
    private Label textSrcStatus;
    private Label textServerName;
    private StatusStrip statusStrip1;
    private ToolStripStatusLabel StatusLabel;
    private System.Windows.Forms.Timer StatusTimer;
    private Button btnReset;
    private ToolStripStatusLabel StatusLabel_LastTriggerTime;
    private GroupBox gbLogForwardingSettings;
    private RadioButton rbCALLEDOR;
    private RadioButton rbCEF;
    private Label label13;
    private Label label10;
    private TextBox txtLastSubmisstionTime;
    private Button btnStatus;
    private StatusStrip statusStrip2;
    private ToolStripStatusLabel toolStripStatusLabel1;
    private Label label14;
    private ComboBox cbMinutes;
    private ComboBox cbHours;
    private Label label17;
    private Label label16;
    private Label label15;
		private TextBox txtStatus;
    private CheckBox ckbPassPing;

    /// <summary>
    /// The three INI objects come from GenericSingleton in InitData and stay null until then, so
    /// every Render, Save and Verify method depends on InitData having run first.
    /// </summary>
    private ConfigINI config_ini = null;
    private static log4net.ILog _log = null;
    private EventInfoINI event_ini = null;
    private LogForwarderINI logforwarder_ini = null;
    /// <summary>
    /// Created in LoadSrcProfile from the source_name key. It holds the per-event settings and the
    /// last running status and trigger time.
    /// </summary>
    private DataSrcProfile data_src_profile = null;
    /// <summary>
    /// These two threads are created only by BackgroundThreadsStart, so they stay null in
    /// interactive mode. This is why Shutdowning joins them only when m_RunByCM is true.
    /// </summary>
    private Thread tdScheduler = null;
    private Thread tdWorker = null;
    /// <summary>
    /// Created only on the background path of Form1_Load and handed to IPCMessageHandler.
    /// WaitforExit ends the background mode once it is signalled.
    /// </summary>
    private static ManualResetEvent exitEvent = null;
    private SimpleTimer _scheduler = null;
    private SimpleWorker _worker = null;
    /// <summary>
    /// Filled by GenerateTaskList and passed by ref to SimpleWorker. The UI thread changes its
    /// items afterwards through ItemCheck, which toggles Enabled, and applyServInfo, which sets the
    /// server, database, facility and severity.
    /// </summary>
    private TaskList<TaskItem> tasklist = new TaskList<TaskItem>();
    /// <summary>
    /// Restored from the profile's last_running_status, flipped by SetRunningStatus and written
    /// back by SaveConfig. At startup it decides whether forwarding resumes on its own.
    /// </summary>
    private bool bRunSending = false;
    private ToolStatusEnum m_toolStatus = ToolStatusEnum.Stop;

    /// <summary>
    /// Set to true by the status button and by Edit Source, and nothing shown sets it back. While
    /// it is true, DoStatusAction registers or unregisters the ProcessManager XML entry and
    /// restarts the service.
    /// </summary>
    private bool m_UserClick = false;
    /// <summary>
    /// Overwritten by CheckIsRunByCMAccount and forced to false on the interactive path. It decides
    /// whether starting also triggers an immediate run, whether the exit signal ends the process,
    /// and whether Shutdowning joins the threads.
    /// </summary>
    private bool m_RunByCM = true;
    /// <summary>
    /// Stays false while RestartCM is in progress. btnStatus_Click refuses to toggle until it is
    /// true again.
    /// </summary>
    private bool m_hasCMServiceRestarted = true;
    /// <summary>
    /// Timeout for each WaitForStatus call in RestartCM. The default of 120000 ms is two minutes
    /// and can be overridden by restartCMServiceTimeOutms in LogForwarderINI.
    /// </summary>
    private int m_restartCMService_Timeout_ms = 120000; //ms
    #endregion

    /// <summary>
    /// Gives other classes the same logger. It is null until SetDebugLog has run in Form1_Load.
    /// </summary>
    public static ILog DebugLog
    {
        get
        {
            return _log;
        }
    }

    /// <summary>
    /// Get or set CEF format supportted.
    /// </summary>
    public static bool IsCEFFormatSupportted
    {
        get { return Form1.isCEFFormatSupportted; }
        set { Form1.isCEFFormatSupportted = value; }
    }

    /// <summary>
    /// Get or set passing ping action check.
    /// </summary>
    public static bool IsPassingPingAction
    {
        get { return Form1.isPassingPingAction; }
        set { Form1.isPassingPingAction = value; }
    }

    /// <summary>
    /// Only builds the controls. Loading the configuration is deferred to the Load event, so that
    /// logging can be configured first.
    /// </summary>
    public Form1()
    {
      InitializeComponent();
    }

    /// <summary>
    /// The order of steps matters. Logging is set up first because InitData logs through _log, and
    /// InitData must come before the mode decision because bRunSending is read from the profile
    /// that InitData loads.
    /// </summary>
    private void Form1_Load(object sender, EventArgs e)
    {
      try
      {
        SetDebugLog();

        _log.Debug("Form1_Load >>>");

        // Disposing here ends the form before RenderUI runs, which would otherwise read files that
        // failed to load.
        if (!InitData())
        {
          MessageBox.Show("[ERR]: Can't load configuration files");
          Dispose();
          return;
        }

        DebugLog.Debug("Init Data finished!");

        m_RunByCM = CheckIsRunByCMAccount();
        // Counts every process that matches the resource process name through WMI, whatever its
        // owner, and the count includes this one.
        int proc_count = GetProcessRunningCount();

        DebugLog.Debug(string.Format("RunningByCMAccount={0}, Process_Running_Count={1}, running sending={2}", this.m_RunByCM, proc_count, this.bRunSending));
        DebugLog.Debug(string.Format("=>CMServiceRestarted={0}", this.m_hasCMServiceRestarted));

        // Background mode needs three things: the owner matches the ProcessManager process's
        // owner, the last saved state was running, and this is the only instance. The threads
        // start here, before RenderUI fills the controls.
        if (this.m_RunByCM &&
            this.bRunSending &&
            proc_count == 1)
        {
          try
          {
            _log.Debug("_log.Debug : Before ManualResetEvent and new IPCMessageHandler");

            // Created in the signalled state and shared with IPCMessageHandler. WaitforExit,
            // started by BackgroundThreadsStart, reacts when it is signalled.
            Form1.exitEvent = new ManualResetEvent(true);
            IPCMessageHandler.IPCMessageHandler ipcMsgHandler = new IPCMessageHandler.IPCMessageHandler(Form1.exitEvent);

            _log.Debug("_log.Debug : After ManualResetEvent and new IPCMessageHandler");

            if (!BackgroundThreadsStart())
              return;

            _log.Debug("_log.Debug : Init Threads finished!");
          }
          catch (Exception exe)
          {
            _log.Error(exe.Message);
            throw exe;
          }
        }
        else
        {
          // Decides how many instances may run. If the last state was running, a second instance
          // is allowed (count 2) and a third exits (count 3). If it was stopped, a count of 2
          // already exits. Environment.Exit ends the process without the FormClosing confirmation.
          if (proc_count > 2 || (!this.bRunSending && proc_count > 1))
          {
            _log.DebugFormat("Close this tool.");
            MessageBox.Show(Resources.LOGFORWARDER_UserHasAlreadyLaunchedTool);
            Environment.Exit(0);
          }

          _log.Debug("Change running owner by non-CM account");
          // From here on the tool runs interactively. DoStatusAction will not auto-trigger a run,
          // and Shutdowning will not join the threads, which were never created.
          m_RunByCM = false;
        }

        RenderUI();

        statusStrip2.Text =
          toolStripStatusLabel1.Text =
          Resources.LOGFORWARDER_Copyright;

        // Resumes the last running state by acting as if the status button had been clicked.
        // m_UserClick is still false, so the ProcessManager XML is not changed.
        if (bRunSending)
        {
          _log.DebugFormat("RenderUI::clickstatus()");          
          clickstatus(); 
        }

        _log.Debug("_log.Debug : Init Threads finished!");
      }
      catch (Exception exe)
      {
        _log.ErrorFormat("Form Load Exception. msg = {0}.", exe.Message);
        return;
      }

      _log.Debug("Form1_Load <<<");
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds and wires every control. The handlers hooked up here (Load, FormClosing, the Leave
    /// events on IP and port, ItemCheck, CheckedChanged and the hours SelectedIndexChanged) are the
    /// entry points into the rest of the form. The severity items are ordered so that their index
    /// equals the syslog severity code from 0 to 7, and the facility index plus 16 gives Local0 to
    /// Local7. StatusTimer ticks every 1000 ms, but only BackgroundThreadsStart starts it.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
      this.btnShutdown = new System.Windows.Forms.Button();
      this.checkedListBoxEvents = new System.Windows.Forms.CheckedListBox();
      this.comboBoxLocalAddr = new System.Windows.Forms.ComboBox();
      this.label8 = new System.Windows.Forms.Label();
      this.textBoxPort = new System.Windows.Forms.TextBox();
      this.label2 = new System.Windows.Forms.Label();
      this.textBoxIP = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.gbLogReceiver = new System.Windows.Forms.GroupBox();
			this.ckbPassPing = new System.Windows.Forms.CheckBox();
      this.txtStatus = new System.Windows.Forms.TextBox();
      this.comboSeverity = new System.Windows.Forms.ComboBox();
      this.comboFacility = new System.Windows.Forms.ComboBox();
      this.label4 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.btnReset = new System.Windows.Forms.Button();
      this.textServerName = new System.Windows.Forms.Label();
      this.textSrcType = new System.Windows.Forms.Label();
      this.textSrcStatus = new System.Windows.Forms.Label();
      this.label7 = new System.Windows.Forms.Label();
      this.label9 = new System.Windows.Forms.Label();
      this.btnEditSrc = new System.Windows.Forms.Button();
      this.btnTestConn = new System.Windows.Forms.Button();
      this.label5 = new System.Windows.Forms.Label();
      this.statusStrip1 = new System.Windows.Forms.StatusStrip();
      this.StatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
      this.StatusLabel_LastTriggerTime = new System.Windows.Forms.ToolStripStatusLabel();
      this.StatusTimer = new System.Windows.Forms.Timer(this.components);
      this.gbLogForwardingSettings = new System.Windows.Forms.GroupBox();
      this.cbMinutes = new System.Windows.Forms.ComboBox();
      this.cbHours = new System.Windows.Forms.ComboBox();
      this.label17 = new System.Windows.Forms.Label();
      this.label16 = new System.Windows.Forms.Label();
      this.label15 = new System.Windows.Forms.Label();
      this.label13 = new System.Windows.Forms.Label();
      this.label10 = new System.Windows.Forms.Label();
      this.rbCALLEDOR = new System.Windows.Forms.RadioButton();
      this.rbCEF = new System.Windows.Forms.RadioButton();
      this.txtLastSubmisstionTime = new System.Windows.Forms.TextBox();
      this.btnStatus = new System.Windows.Forms.Button();
      this.statusStrip2 = new System.Windows.Forms.StatusStrip();
      this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
      this.label14 = new System.Windows.Forms.Label();
      this.btnSend = new System.Windows.Forms.Button();
      this.btnStop = new System.Windows.Forms.Button();
      this.btnStart = new System.Windows.Forms.Button();
      this.gbLogReceiver.SuspendLayout();
      this.groupBox2.SuspendLayout();
      this.statusStrip1.SuspendLayout();
      this.gbLogForwardingSettings.SuspendLayout();
      this.statusStrip2.SuspendLayout();
      this.SuspendLayout();
      // 
      // btnShutdown
      // 
      this.btnShutdown.Location = new System.Drawing.Point(649, 393);
      this.btnShutdown.Name = "btnShutdown";
      this.btnShutdown.Size = new System.Drawing.Size(74, 21);
      this.btnShutdown.TabIndex = 4;
      this.btnShutdown.Text = "Shutdown";
      this.btnShutdown.UseVisualStyleBackColor = true;
      this.btnShutdown.Visible = false;
      // 
      // checkedListBoxEvents
      // 
      this.checkedListBoxEvents.CheckOnClick = true;
      this.checkedListBoxEvents.FormattingEnabled = true;
      this.checkedListBoxEvents.Items.AddRange(new object[] {
            "1_Virus",
            "2_Spyware"});
      this.checkedListBoxEvents.Location = new System.Drawing.Point(108, 82);
      this.checkedListBoxEvents.Name = "checkedListBoxEvents";
      this.checkedListBoxEvents.ScrollAlwaysVisible = true;
      this.checkedListBoxEvents.Size = new System.Drawing.Size(288, 106);
      this.checkedListBoxEvents.Sorted = true;
      this.checkedListBoxEvents.TabIndex = 34;
      this.checkedListBoxEvents.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBoxEvents_ItemCheck);
      // 
      // comboBoxLocalAddr
      // 
      this.comboBoxLocalAddr.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.comboBoxLocalAddr.FormattingEnabled = true;
      this.comboBoxLocalAddr.Location = new System.Drawing.Point(307, 190);
      this.comboBoxLocalAddr.Name = "comboBoxLocalAddr";
      this.comboBoxLocalAddr.Size = new System.Drawing.Size(121, 23);
      this.comboBoxLocalAddr.TabIndex = 47;
      this.comboBoxLocalAddr.TabStop = false;
      this.comboBoxLocalAddr.Visible = false;
      // 
      // label8
      // 
      this.label8.AutoSize = true;
      this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label8.Location = new System.Drawing.Point(444, 201);
      this.label8.Name = "label8";
      this.label8.Size = new System.Drawing.Size(111, 15);
      this.label8.TabIndex = 46;
      this.label8.Text = "Sender IP address:";
      // 
      // textBoxPort
      // 
      this.textBoxPort.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.textBoxPort.Location = new System.Drawing.Point(108, 62);
      this.textBoxPort.MaxLength = 5;
      this.textBoxPort.Name = "textBoxPort";
      this.textBoxPort.Size = new System.Drawing.Size(63, 21);
      this.textBoxPort.TabIndex = 45;
      this.textBoxPort.Text = "514";
      this.textBoxPort.Leave += new System.EventHandler(this.textBoxPort_Leave);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label2.Location = new System.Drawing.Point(18, 68);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(32, 15);
      this.label2.TabIndex = 44;
      this.label2.Text = "Port:";
      // 
      // textBoxIP
      // 
      this.textBoxIP.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.textBoxIP.Location = new System.Drawing.Point(108, 31);
      this.textBoxIP.MaxLength = 15;
      this.textBoxIP.Name = "textBoxIP";
      this.textBoxIP.Size = new System.Drawing.Size(121, 21);
      this.textBoxIP.TabIndex = 43;
      this.textBoxIP.Text = "127.0.0.1";
      this.textBoxIP.Leave += new System.EventHandler(this.textBoxIP_Leave);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label1.Location = new System.Drawing.Point(18, 35);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(68, 15);
      this.label1.TabIndex = 42;
      this.label1.Text = "IP address:";
      // 
      // gbLogReceiver
      // 
      this.gbLogReceiver.Controls.Add(this.ckbPassPing);
      this.gbLogReceiver.Controls.Add(this.txtStatus);
      this.gbLogReceiver.Controls.Add(this.comboSeverity);
      this.gbLogReceiver.Controls.Add(this.comboFacility);
      this.gbLogReceiver.Controls.Add(this.label4);
      this.gbLogReceiver.Controls.Add(this.label3);
      this.gbLogReceiver.Controls.Add(this.label1);
      this.gbLogReceiver.Controls.Add(this.textBoxIP);
      this.gbLogReceiver.Controls.Add(this.label2);
      this.gbLogReceiver.Controls.Add(this.textBoxPort);
      this.gbLogReceiver.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.gbLogReceiver.Location = new System.Drawing.Point(8, 12);
      this.gbLogReceiver.Name = "gbLogReceiver";
      this.gbLogReceiver.Size = new System.Drawing.Size(420, 185);
      this.gbLogReceiver.TabIndex = 48;
      this.gbLogReceiver.TabStop = false;
      this.gbLogReceiver.Text = "Log Receiver";
      // 
      // ckbPassPing
      // 
      this.ckbPassPing.AutoSize = true;
      this.ckbPassPing.Checked = true;
      this.ckbPassPing.CheckState = System.Windows.Forms.CheckState.Checked;
      this.ckbPassPing.Location = new System.Drawing.Point(19, 160);
      this.ckbPassPing.Name = "ckbPassPing";
      this.ckbPassPing.Size = new System.Drawing.Size(325, 19);
      this.ckbPassPing.TabIndex = 47;
      this.ckbPassPing.Text = "Do not ping the server before establishing a connection";
      this.ckbPassPing.UseVisualStyleBackColor = true;
      this.ckbPassPing.CheckedChanged += new System.EventHandler(this.ckbPassPing_CheckedChanged);
      // 
      // txtStatus
      // 
      this.txtStatus.BackColor = System.Drawing.Color.Gainsboro;
      this.txtStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.txtStatus.ForeColor = System.Drawing.Color.Red;
      this.txtStatus.Location = new System.Drawing.Point(244, 37);
      this.txtStatus.Name = "txtStatus";
      this.txtStatus.ReadOnly = true;
      this.txtStatus.Size = new System.Drawing.Size(100, 14);
      this.txtStatus.TabIndex = 46;
      this.txtStatus.TabStop = false;
      this.txtStatus.Text = "* Not Found";
      this.txtStatus.Visible = false;
      // 
      // comboSeverity
      // 
      this.comboSeverity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboSeverity.FormattingEnabled = true;
      this.comboSeverity.Items.AddRange(new object[] {
            "Emergency",
            "Alert",
            "Critical",
            "Error",
            "Warning",
            "Notice",
            "Informational",
            "Debug"});
      this.comboSeverity.Location = new System.Drawing.Point(108, 128);
      this.comboSeverity.Name = "comboSeverity";
      this.comboSeverity.Size = new System.Drawing.Size(121, 23);
      this.comboSeverity.TabIndex = 13;
      // 
      // comboFacility
      // 
      this.comboFacility.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboFacility.FormattingEnabled = true;
      this.comboFacility.Items.AddRange(new object[] {
            "Local0",
            "Local1",
            "Local2",
            "Local3",
            "Local4",
            "Local5",
            "Local6",
            "Local7"});
      this.comboFacility.Location = new System.Drawing.Point(108, 95);
      this.comboFacility.Name = "comboFacility";
      this.comboFacility.Size = new System.Drawing.Size(121, 23);
      this.comboFacility.TabIndex = 12;
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label4.Location = new System.Drawing.Point(18, 131);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(52, 15);
      this.label4.TabIndex = 9;
      this.label4.Text = "Severity:";
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label3.Location = new System.Drawing.Point(18, 98);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(47, 15);
      this.label3.TabIndex = 11;
      this.label3.Text = "Facility:";
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.btnReset);
      this.groupBox2.Controls.Add(this.textServerName);
      this.groupBox2.Controls.Add(this.textSrcType);
      this.groupBox2.Controls.Add(this.textSrcStatus);
      this.groupBox2.Controls.Add(this.label7);
      this.groupBox2.Controls.Add(this.label9);
      this.groupBox2.Controls.Add(this.btnEditSrc);
      this.groupBox2.Controls.Add(this.btnTestConn);
      this.groupBox2.Controls.Add(this.label5);
      this.groupBox2.Location = new System.Drawing.Point(442, 47);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(292, 128);
      this.groupBox2.TabIndex = 50;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "Data Source";
      // 
      // btnReset
      // 
      this.btnReset.Location = new System.Drawing.Point(6, 93);
      this.btnReset.Name = "btnReset";
      this.btnReset.Size = new System.Drawing.Size(75, 21);
      this.btnReset.TabIndex = 58;
      this.btnReset.Text = "Reset";
      this.btnReset.UseVisualStyleBackColor = true;
      this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
      // 
      // textServerName
      // 
      this.textServerName.AutoSize = true;
      this.textServerName.Location = new System.Drawing.Point(85, 69);
      this.textServerName.Name = "textServerName";
      this.textServerName.Size = new System.Drawing.Size(50, 12);
      this.textServerName.TabIndex = 57;
      this.textServerName.Text = "127.0.0.1";
      // 
      // textSrcType
      // 
      this.textSrcType.AutoSize = true;
      this.textSrcType.Location = new System.Drawing.Point(85, 49);
      this.textSrcType.Name = "textSrcType";
      this.textSrcType.Size = new System.Drawing.Size(60, 12);
      this.textSrcType.TabIndex = 56;
      this.textSrcType.Text = "Customized";
      // 
      // textSrcStatus
      // 
      this.textSrcStatus.AutoSize = true;
      this.textSrcStatus.Location = new System.Drawing.Point(85, 28);
      this.textSrcStatus.Name = "textSrcStatus";
      this.textSrcStatus.Size = new System.Drawing.Size(36, 12);
      this.textSrcStatus.TabIndex = 55;
      this.textSrcStatus.Text = "Online";
      // 
      // label7
      // 
      this.label7.AutoSize = true;
      this.label7.Location = new System.Drawing.Point(10, 69);
      this.label7.Name = "label7";
      this.label7.Size = new System.Drawing.Size(38, 12);
      this.label7.TabIndex = 53;
      this.label7.Text = "Server:";
      // 
      // label9
      // 
      this.label9.AutoSize = true;
      this.label9.Location = new System.Drawing.Point(10, 49);
      this.label9.Name = "label9";
      this.label9.Size = new System.Drawing.Size(63, 12);
      this.label9.TabIndex = 54;
      this.label9.Text = "Source type:";
      // 
      // btnEditSrc
      // 
      this.btnEditSrc.Location = new System.Drawing.Point(184, 93);
      this.btnEditSrc.Name = "btnEditSrc";
      this.btnEditSrc.Size = new System.Drawing.Size(75, 21);
      this.btnEditSrc.TabIndex = 4;
      this.btnEditSrc.Text = "Edit Source";
      this.btnEditSrc.UseVisualStyleBackColor = true;
      this.btnEditSrc.Click += new System.EventHandler(this.btnEditSrc_Click);
      // 
      // btnTestConn
      // 
      this.btnTestConn.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
      this.btnTestConn.Location = new System.Drawing.Point(87, 93);
      this.btnTestConn.Name = "btnTestConn";
      this.btnTestConn.Size = new System.Drawing.Size(91, 21);
      this.btnTestConn.TabIndex = 3;
      this.btnTestConn.Text = "Refresh status";
      this.btnTestConn.UseVisualStyleBackColor = true;
      this.btnTestConn.Click += new System.EventHandler(this.btnTestConn_Click);
      // 
      // label5
      // 
      this.label5.AutoSize = true;
      this.label5.Location = new System.Drawing.Point(10, 28);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(35, 12);
      this.label5.TabIndex = 52;
      this.label5.Text = "Status:";
      // 
      // statusStrip1
      // 
      this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StatusLabel,
            this.StatusLabel_LastTriggerTime});
      this.statusStrip1.Location = new System.Drawing.Point(0, 540);
      this.statusStrip1.Name = "statusStrip1";
      this.statusStrip1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
      this.statusStrip1.Size = new System.Drawing.Size(742, 25);
      this.statusStrip1.SizingGrip = false;
      this.statusStrip1.TabIndex = 53;
      this.statusStrip1.Text = "Copyright © 2014 AlmeZo Incorporated. All rights reserved.";
      this.statusStrip1.Visible = false;
      // 
      // StatusLabel
      // 
      this.StatusLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
      this.StatusLabel.Name = "StatusLabel";
      this.StatusLabel.Size = new System.Drawing.Size(38, 20);
      this.StatusLabel.Text = "Init...";
      // 
      // StatusLabel_LastTriggerTime
      // 
      this.StatusLabel_LastTriggerTime.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
      this.StatusLabel_LastTriggerTime.Name = "StatusLabel_LastTriggerTime";
      this.StatusLabel_LastTriggerTime.Size = new System.Drawing.Size(35, 20);
      this.StatusLabel_LastTriggerTime.Text = "N/A";
      // 
      // StatusTimer
      // 
      this.StatusTimer.Interval = 1000;
      this.StatusTimer.Tick += new System.EventHandler(this.StatusTimer_Tick);
      // 
      // gbLogForwardingSettings
      // 
      this.gbLogForwardingSettings.Controls.Add(this.cbMinutes);
      this.gbLogForwardingSettings.Controls.Add(this.cbHours);
      this.gbLogForwardingSettings.Controls.Add(this.label17);
      this.gbLogForwardingSettings.Controls.Add(this.label16);
      this.gbLogForwardingSettings.Controls.Add(this.label15);
      this.gbLogForwardingSettings.Controls.Add(this.checkedListBoxEvents);
      this.gbLogForwardingSettings.Controls.Add(this.label13);
      this.gbLogForwardingSettings.Controls.Add(this.label10);
      this.gbLogForwardingSettings.Controls.Add(this.rbCALLEDOR);
      this.gbLogForwardingSettings.Controls.Add(this.rbCEF);
      this.gbLogForwardingSettings.Location = new System.Drawing.Point(8, 218);
      this.gbLogForwardingSettings.Name = "gbLogForwardingSettings";
      this.gbLogForwardingSettings.Size = new System.Drawing.Size(420, 239);
      this.gbLogForwardingSettings.TabIndex = 54;
      this.gbLogForwardingSettings.TabStop = false;
      this.gbLogForwardingSettings.Text = "Log Forwarding Settings";
      // 
      // cbMinutes
      // 
      this.cbMinutes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbMinutes.FormattingEnabled = true;
      this.cbMinutes.Items.AddRange(new object[] {
            "0",
            "1",
            "2",
            "3",
            "4",
            "5",
            "10",
            "15",
            "20",
            "30",
            "40",
            "50"});
      this.cbMinutes.Location = new System.Drawing.Point(229, 26);
      this.cbMinutes.Name = "cbMinutes";
      this.cbMinutes.Size = new System.Drawing.Size(64, 20);
      this.cbMinutes.TabIndex = 61;
      // 
      // cbHours
      // 
      this.cbHours.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbHours.FormattingEnabled = true;
      this.cbHours.Items.AddRange(new object[] {
            "0",
            "1",
            "2",
            "3",
            "4",
            "6",
            "12",
            "24"});
      this.cbHours.Location = new System.Drawing.Point(108, 26);
      this.cbHours.Name = "cbHours";
      this.cbHours.Size = new System.Drawing.Size(64, 20);
      this.cbHours.TabIndex = 60;
      this.cbHours.SelectedIndexChanged += new System.EventHandler(this.cbHours_SelectedIndexChanged);
      // 
      // label17
      // 
      this.label17.AutoSize = true;
      this.label17.Location = new System.Drawing.Point(293, 31);
      this.label17.Name = "label17";
      this.label17.Size = new System.Drawing.Size(41, 12);
      this.label17.TabIndex = 59;
      this.label17.Text = "minutes";
      // 
      // label16
      // 
      this.label16.AutoSize = true;
      this.label16.Location = new System.Drawing.Point(172, 31);
      this.label16.Name = "label16";
      this.label16.Size = new System.Drawing.Size(51, 12);
      this.label16.TabIndex = 59;
      this.label16.Text = "hours and";
      // 
      // label15
      // 
      this.label15.AutoSize = true;
      this.label15.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label15.Location = new System.Drawing.Point(18, 27);
      this.label15.Name = "label15";
      this.label15.Size = new System.Drawing.Size(67, 15);
      this.label15.TabIndex = 59;
      this.label15.Text = "Frequency:";
      // 
      // label13
      // 
      this.label13.AutoSize = true;
      this.label13.Location = new System.Drawing.Point(19, 84);
      this.label13.Name = "label13";
      this.label13.Size = new System.Drawing.Size(83, 12);
      this.label13.TabIndex = 3;
      this.label13.Text = "Logs to forward:";
      // 
      // label10
      // 
      this.label10.AutoSize = true;
      this.label10.Location = new System.Drawing.Point(19, 57);
      this.label10.Name = "label10";
      this.label10.Size = new System.Drawing.Size(41, 12);
      this.label10.TabIndex = 2;
      this.label10.Text = "Format:";
      // 
      // rbCALLEDOR
      // 
      this.rbCALLEDOR.AutoSize = true;
      this.rbCALLEDOR.Location = new System.Drawing.Point(171, 56);
      this.rbCALLEDOR.Name = "rbCALLEDOR";
      this.rbCALLEDOR.Size = new System.Drawing.Size(137, 16);
      this.rbCALLEDOR.TabIndex = 1;
      this.rbCALLEDOR.Text = "Control Manager format";
      this.rbCALLEDOR.UseVisualStyleBackColor = true;
      this.rbCALLEDOR.CheckedChanged += new System.EventHandler(this.rbCALLEDOR_CheckedChanged);
      // 
      // rbCEF
      // 
      this.rbCEF.AutoSize = true;
      this.rbCEF.Checked = true;
      this.rbCEF.Location = new System.Drawing.Point(108, 56);
      this.rbCEF.Name = "rbCEF";
      this.rbCEF.Size = new System.Drawing.Size(47, 16);
      this.rbCEF.TabIndex = 0;
      this.rbCEF.TabStop = true;
      this.rbCEF.Text = " CEF";
      this.rbCEF.UseVisualStyleBackColor = true;
      this.rbCEF.CheckedChanged += new System.EventHandler(this.rbCEF_CheckedChanged);
      // 
      // txtLastSubmisstionTime
      // 
      this.txtLastSubmisstionTime.BackColor = System.Drawing.Color.Gainsboro;
      this.txtLastSubmisstionTime.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.txtLastSubmisstionTime.Location = new System.Drawing.Point(128, 471);
      this.txtLastSubmisstionTime.Name = "txtLastSubmisstionTime";
      this.txtLastSubmisstionTime.ReadOnly = true;
      this.txtLastSubmisstionTime.Size = new System.Drawing.Size(161, 15);
      this.txtLastSubmisstionTime.TabIndex = 55;
      // 
      // btnStatus
      // 
      this.btnStatus.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btnStatus.Location = new System.Drawing.Point(332, 468);
      this.btnStatus.Name = "btnStatus";
      this.btnStatus.Size = new System.Drawing.Size(86, 33);
      this.btnStatus.TabIndex = 56;
      this.btnStatus.Text = global::LogForwarder.Properties.Resources.LOGFORWARDER_ButtonShowStart;
      this.btnStatus.UseVisualStyleBackColor = true;
      this.btnStatus.Click += new System.EventHandler(this.btnStatus_Click);
      // 
      // statusStrip2
      // 
      this.statusStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
      this.statusStrip2.Location = new System.Drawing.Point(0, 508);
      this.statusStrip2.Name = "statusStrip2";
      this.statusStrip2.RightToLeft = System.Windows.Forms.RightToLeft.No;
      this.statusStrip2.Size = new System.Drawing.Size(437, 22);
      this.statusStrip2.TabIndex = 57;
      this.statusStrip2.Text = "Copyright @ 2014 AlmeZo Incorporated. All rights reserved.";
      // 
      // toolStripStatusLabel1
      // 
      this.toolStripStatusLabel1.BackColor = System.Drawing.Color.Gainsboro;
      this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
      this.toolStripStatusLabel1.Size = new System.Drawing.Size(367, 17);
      this.toolStripStatusLabel1.Text = global::LogForwarder.Properties.Resources.LOGFORWARDER_Copyright;
      this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // label14
      // 
      this.label14.AutoSize = true;
      this.label14.Location = new System.Drawing.Point(27, 471);
      this.label14.Name = "label14";
      this.label14.Size = new System.Drawing.Size(96, 12);
      this.label14.TabIndex = 58;
      this.label14.Text = "Last log forwarded:";
      // 
      // btnSend
      // 
      this.btnSend.Enabled = false;
      this.btnSend.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.btnSend.Image = global::LogForwarder.Properties.Resources.untitled;
      this.btnSend.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btnSend.Location = new System.Drawing.Point(622, 468);
      this.btnSend.Name = "btnSend";
      this.btnSend.Size = new System.Drawing.Size(95, 33);
      this.btnSend.TabIndex = 51;
      this.btnSend.Text = "      Send Now";
      this.btnSend.UseVisualStyleBackColor = true;
      this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
      // 
      // btnStop
      // 
      this.btnStop.Enabled = false;
      this.btnStop.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.btnStop.Image = ((System.Drawing.Image)(resources.GetObject("btnStop.Image")));
      this.btnStop.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btnStop.Location = new System.Drawing.Point(532, 468);
      this.btnStop.Name = "btnStop";
      this.btnStop.Size = new System.Drawing.Size(84, 33);
      this.btnStop.TabIndex = 40;
      this.btnStop.Text = "      Stop";
      this.btnStop.UseVisualStyleBackColor = true;
      this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
      // 
      // btnStart
      // 
      this.btnStart.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.btnStart.Image = ((System.Drawing.Image)(resources.GetObject("btnStart.Image")));
      this.btnStart.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btnStart.Location = new System.Drawing.Point(442, 468);
      this.btnStart.Name = "btnStart";
      this.btnStart.Size = new System.Drawing.Size(84, 33);
      this.btnStart.TabIndex = 39;
      this.btnStart.Text = "      Start";
      this.btnStart.UseVisualStyleBackColor = true;
      this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.BackColor = System.Drawing.Color.Gainsboro;
      this.ClientSize = new System.Drawing.Size(437, 530);
      this.Controls.Add(this.label14);
      this.Controls.Add(this.statusStrip2);
      this.Controls.Add(this.btnStatus);
      this.Controls.Add(this.txtLastSubmisstionTime);
      this.Controls.Add(this.gbLogForwardingSettings);
      this.Controls.Add(this.statusStrip1);
      this.Controls.Add(this.groupBox2);
      this.Controls.Add(this.btnSend);
      this.Controls.Add(this.gbLogReceiver);
      this.Controls.Add(this.comboBoxLocalAddr);
      this.Controls.Add(this.label8);
      this.Controls.Add(this.btnStop);
      this.Controls.Add(this.btnStart);
      this.Controls.Add(this.btnShutdown);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.Name = "Form1";
      this.Text = "AlmeZo Control Manager Log Forwarder";
      this.Load += new System.EventHandler(this.Form1_Load);
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
      this.gbLogReceiver.ResumeLayout(false);
      this.gbLogReceiver.PerformLayout();
      this.groupBox2.ResumeLayout(false);
      this.groupBox2.PerformLayout();
      this.statusStrip1.ResumeLayout(false);
      this.statusStrip1.PerformLayout();
      this.gbLogForwardingSettings.ResumeLayout(false);
      this.gbLogForwardingSettings.PerformLayout();
      this.statusStrip2.ResumeLayout(false);
      this.statusStrip2.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private void SetDebugLog()
    {
      // Creates a DebugLog folder under the current directory. A failure only shows a warning, so
      // the tool keeps running even when the folder cannot be made.
      if(!System.IO.Directory.Exists(System.IO.Directory.GetCurrentDirectory()+"\\DebugLog"))
      {
        try
        {
          System.IO.Directory.CreateDirectory(System.IO.Directory.GetCurrentDirectory()+"\\DebugLog");
        }
        catch(Exception oEx)
        {
          MessageBox.Show("Create log folder failed.\n\n"+oEx.Message,"Warning",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }

      }

      try
      {
        // XmlConfigurator.Configure with no arguments configures log4net from the application's
        // configuration, and the logger is then fetched for this type.
        log4net.Config.XmlConfigurator.Configure();
        _log = log4net.LogManager.GetLogger(typeof(Form1));
      }
      catch(Exception oEx)
      {
        MessageBox.Show("Load log4net.xml failed.\n\n"+oEx.Message,"Warning",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        _log.Error("Load log4net.xml failed.",oEx);
      }
    }

    private bool BackgroundThreadsStart()
    {
      // The worker receives the scheduler's LastJobDone event before either thread starts, so the
      // scheduler can learn when the worker finishes a job.
      _log.DebugFormat("task count = {0}", tasklist.GetCount());
      _worker.SetJobDoneEvent(_scheduler.LastJobDone);

      ThreadStart pScheduler = new ThreadStart(_scheduler.Standby);
      ThreadStart pWorker = new ThreadStart(_worker.Standby);
      
      // Threads are foreground by default in .NET, so these threads keep the process alive until
      // Shutdowning ends them or Environment.Exit is called.
      tdWorker = new Thread(pWorker);
      tdWorker.Start();

      tdScheduler = new Thread(pScheduler);
      tdScheduler.Start();

      // Starts polling the scheduler once a second to keep the status labels current.
      StatusTimer.Start();

      //Thread exit signal
      Thread thd = new Thread(new ThreadStart(WaitforExit));
      // A separate thread waits for the exit signal, so the UI thread never blocks on it.
      thd.Start();

      return true;
    }

    private void WaitforExit()
    {
      _log.Debug("Enter WaitforExit >>>");
      while (true)
      {
        // Waits one second at a time. Each timeout simply loops, and only a signalled event leaves
        // the loop.
        if (!exitEvent.WaitOne(1000, false))
        {
        }
        else
        {
          _log.Info("LogForwarder received stop signal.");
          // In background mode the signal ends the whole process, through Shutdowning and
          // Environment.Exit. In interactive mode the loop just ends and the form stays open.
          if (m_RunByCM)
          {
            _log.Info("In the background. So Close the tool.");
            CloseToolFromBackground();
          }
          else
          {
            _log.Info("User click the start and stop button. Don't need to close the tool.");
          }
          break;
        }
      }
      _log.Debug("Leave WaitforExit <<<");
    }

    private bool InitData()
    {
      // Example: with a current directory of C:\app, both ConfigINI and EventInfoINI look in
      // C:\app\LogForwarder.
      ConfigINI.WorkingDir = String.Format("{0}\\{1}",Environment.CurrentDirectory, AppFolderName);
      _log.DebugFormat("ConfigINI path = {0}", ConfigINI.WorkingDir);
      EventInfoINI.WorkingDir = ConfigINI.WorkingDir;
      _log.DebugFormat("EventInfoINI path = {0}", EventInfoINI.WorkingDir);
      config_ini = GenericSingleton<ConfigINI>.GetInstance();
      event_ini = GenericSingleton<EventInfoINI>.GetInstance();
      logforwarder_ini = GenericSingleton<LogForwarderINI>.GetInstance();

      // A missing config.ini or events.ini makes the load fail, and each missing file is logged
      // separately. LogForwarderINI is not checked here.
      if (!config_ini.IsFileExist() ||
          !event_ini.IsFileExist())
      {
        if(!config_ini.IsFileExist())
          _log.Error("Can't load config.ini");
        if(!event_ini.IsFileExist())
          _log.Error("Can't load events.ini");

        return false;
      }

      int iPrtclCode = 1;
      config_ini.GetIntValue("system", "ProtocolType", ref iPrtclCode);
      // 1 selects CEF; any other value selects the other format.
      IsCEFFormatSupportted = (iPrtclCode == 1 ? true : false);

      event_ini.GetAllEventInfo();

      getLogForwarderINI();

      // The order matters. The profile must be loaded before UpdateProfileParam and
      // GenerateTaskList look up event settings in it, and the task list must exist before
      // InitialThreads hands it to the worker.
      LoadSrcProfile();
      UpdateProfileParam(false);      
      GenerateTaskList();
      InitialThreads();
      return true;  
    }

    private void getLogForwarderINI()
    {
      // Only the service restart timeout is read from this file.
      logforwarder_ini.GetIntValue("system", "restartCMServiceTimeOutms", ref this.m_restartCMService_Timeout_ms);
    }

    private void InitialThreads()
    {
      // The worker keeps a reference to the task list and the scheduler keeps a reference to the
      // worker. Both are only constructed here; their threads start in BackgroundThreadsStart.
      _worker = new SimpleWorker(ref tasklist);
      _scheduler = new SimpleTimer(ref _worker);
    }

    private void RenderUI()
    {
      // Refreshes every section from the stored settings, so any edits made on screen but not yet
      // saved are replaced.
      _log.DebugFormat("Render UI");

      RenderEventList();
      RenderScheduler();
      RenderNetwork();
      RenderSyslogSetting();
      RenderDataSrc();

      // Setting Checked raises CheckedChanged only when the value actually changes, and that calls
      // back into RenderUI. The nested call finds the radio button already matching, so the
      // recursion stops after one level.
      if (IsCEFFormatSupportted)
        rbCEF.Checked = true;
      else
        rbCALLEDOR.Checked = true;
    }

    private void GenerateTaskList()
    {
      // Rebuilds the list from scratch, so calling this again does not leave duplicate tasks.
      tasklist.Clear();

      int iLogCount = 0;
      int iLogSleepTime = 0;
      //2012/9/15 Log per round count
      config_ini.GetIntValue("system", "log_commit_count", ref iLogCount);

      //2014/04/09 Get sleep time per round send log to cm
      config_ini.GetIntValue("system", "log_sleep_time", ref iLogSleepTime);

      // Clamps negative values. Example: log_commit_count -5 becomes 0, and log_sleep_time -1
      // becomes 60; a value of 0 stays 0.
      iLogCount = (iLogCount < 0) ? 0 : iLogCount;
      iLogSleepTime = (iLogSleepTime < 0) ? 60 : iLogSleepTime;

      DebugLog.DebugFormat("GenerateTaskList : iLogCount = {0}, iLogSleepTime = {1}", iLogCount, iLogSleepTime);

      for (int i = 0; i < event_ini.InfoList.Count; i++)
      {
        EventInfoItem item = (EventInfoItem)event_ini.InfoList[i];

        TaskItem objTask;
        // Test events get a TestTaskItem. SQL, SQLDM, ID, STT and ALERT events get a
        // QueryTaskItem. Any other type creates no task and so never runs.
        switch (item.InfoType)
        {
              case (int)EventInfoTypeEnum.Test:
                // The matching profile setting is handed to the task; FindEventSetting can return
                // null, as UpdateProfileParam's checks show.
                objTask = new TestTaskItem(item, data_src_profile.FindEventSetting(item.SectionName));

                objTask.LogCommitCount = iLogCount;
                objTask.LogSendInterval = iLogSleepTime;

                tasklist.add(ref objTask);

                break;
              case (int)EventInfoTypeEnum.SQL:
              case (int)EventInfoTypeEnum.SQLDM:
              case (int)EventInfoTypeEnum.ID:
              case (int)EventInfoTypeEnum.STT:
              case (int)EventInfoTypeEnum.ALERT:
                objTask = new QueryTaskItem(item, data_src_profile.FindEventSetting(item.SectionName));

                objTask.LogCommitCount = iLogCount;
                objTask.LogSendInterval = iLogSleepTime;
                
                tasklist.add(ref objTask);
                
                break;
              default:
                break;
        }
      }
    }

    private string createCurrentTime(EventInfoItem item)
    {
      string param_time_type = item.GetCFG("param_time_Type");

      // "T" and "Z" are not .NET format specifiers and are copied as literal characters, so the
      // local time also ends with Z.
      string current_str = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

      // Only when the event's param_time_Type equals UTC1 is UtcNow used instead of local time.
      if (param_time_type == param_time_TypeStruct.UTC1)
      {
        current_str = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
      }
      return current_str;
    }

    private void UpdateProfileParam(bool bReset)
    {
      // Sets each event's resume point, an id or a time, both in the in-memory EventSettingItem
      // and in the profile store. With bReset it starts over from id 0 and the current time.
      // Without it, missing or unreadable values are filled in.
      DebugLog.DebugFormat("UpdateProfileParam : Reset = {0}", bReset);

      //Initial sql event statement
      foreach (EventInfoItem item in event_ini.InfoList)
      {
        DebugLog.DebugFormat("[Event Info] section name = {0}, type = {1}", item.SectionName, item.InfoType);

        switch (item.InfoType)
        {
          case (int)EventInfoTypeEnum.ID:
            {
              // For ID events the key names come from the event's own param_id and param_time
              // settings.
              string key_param_id = item.GetCFG("param_id");
              string key_param_time = item.GetCFG("param_time");

              DebugLog.DebugFormat("Section Name : {0}, Param Name = {1}, {2}", item.SectionName, key_param_id, key_param_time);
              EventSettingItem setting_item = data_src_profile.FindEventSetting(item.SectionName);

              if (setting_item != null)
              {
                if (bReset)
                {
                  string paramId_str = "0";
                  string paramTime_str = createCurrentTime(item);

                  setting_item.SetCFG(key_param_id, paramId_str);
                  setting_item.SetCFG(key_param_time, paramTime_str);

                  data_src_profile.SetValue(item.SectionName, key_param_id, paramId_str);
                  data_src_profile.SetValue(item.SectionName, key_param_time, paramTime_str);
                }
                else
                {
                  string paramId_str = setting_item.GetCFG(key_param_id);

                  // A blank or whitespace id, for example "   ", becomes "0", so the query starts
                  // from the beginning.
                  paramId_str = (paramId_str.Trim() == string.Empty) ? "0" : paramId_str;

                  setting_item.SetCFG(key_param_id, paramId_str);
                  data_src_profile.SetValue(item.SectionName, key_param_id, paramId_str);
                  DebugLog.DebugFormat("Param Name = {0}, Value = {1}", key_param_id, paramId_str);


                  string paramTime_str = setting_item.GetCFG(key_param_time);
                  DateTime dtparam;
                  DebugLog.DebugFormat("[1]Param Name = {0}, Value = {1}", key_param_time, paramTime_str);
                  // A time that parses is kept as its original text, not reformatted. Only an
                  // unreadable one is replaced with createCurrentTime.
                  if (!System.DateTime.TryParse(paramTime_str, out dtparam))
                  {
                    paramTime_str = createCurrentTime(item);
                    setting_item.SetCFG(key_param_time, paramTime_str);
                  }

                  data_src_profile.SetValue(item.SectionName, key_param_time, paramTime_str);
                  DebugLog.DebugFormat("[3]Param Name = {0}, Value = {1}", key_param_time, paramTime_str);
                }
              }
              break;
            }
          case (int)EventInfoTypeEnum.SQLDM:
          case (int)EventInfoTypeEnum.STT:
          case (int)EventInfoTypeEnum.ALERT:
            {
              // For these types one key, named by item.Parameter, holds the resume point. Events
              // marked ReadOnly are skipped entirely.
              string key_param_time = item.Parameter;

              DebugLog.DebugFormat("Section Name : {0}, Param Name = {1}", item.SectionName, key_param_time);

              EventSettingItem setting_item = data_src_profile.FindEventSetting(item.SectionName);

              if (setting_item != null && !item.ReadOnly)
              {
                if (bReset)
                {
                  string paramTime_str = string.Empty;

                  // A key named id, ignoring case and surrounding spaces (for example " ID "),
                  // holds a numeric resume point, so a reset stores "0" rather than a time.
                  if (key_param_time.Trim().ToLower() == "id")
                  {
                    paramTime_str = "0";
                  }
                  else
                  {
                    // A reset here always uses UTC, whereas the ID branch follows the event's
                    // param_time_Type.
                    paramTime_str = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                  }

                  setting_item.SetCFG(key_param_time, paramTime_str);
                  data_src_profile.SetValue(item.SectionName, key_param_time, paramTime_str);
                }
                else
                {
                  string paramTime_str;
                  paramTime_str = setting_item.GetCFG(key_param_time);

                  DateTime dateparam;
                  // An unparseable time becomes the current UTC time. A parsable one is read as UTC
                  // and reformatted, for example "2020/1/2 3:04" becomes "2020-01-02T03:04:00.000Z".
                  if (!DateTime.TryParse(paramTime_str, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out dateparam))
                  {
                    dateparam = DateTime.UtcNow;
                  }

                  string paramToUse_str = dateparam.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                  // For an id key the parsed date is thrown away and the stored text is kept. For
                  // example "12345" stays "12345", and a blank value becomes "0".
                  if (key_param_time.Trim().ToLower() == "id")
                  {
                    paramToUse_str = (paramTime_str.Trim() == string.Empty) ? "0" : paramTime_str;
                  }
                  setting_item.SetCFG(key_param_time, paramToUse_str);
                  data_src_profile.SetValue(item.SectionName, key_param_time, paramToUse_str);
                }
              }
              break;
            }
          default:
            break;
        }
      }
    }

    private void LoadSrcProfile()
    {
      DebugLog.DebugFormat("==> LoadSrcProfile Enter");

      string src_name = "";

      // A missing or empty source name falls back to DataSource_Localhost, which is also written
      // back to config.ini.
      if (!config_ini.GetValue("source", "source_name", ref src_name) || src_name == "")
      {
        src_name = "DataSource_Localhost";
        config_ini.SetValue("source", "source_name", src_name);
      }

      DebugLog.DebugFormat("[LoadSrcProfile] source profile = {0}", src_name);

      data_src_profile = new DataSrcProfile(src_name);
      // Loads a setting for every event listed in events.ini, and later lookups through
      // FindEventSetting depend on this.
      data_src_profile.GetAllEventSetting(event_ini.InfoList);

      string strBRunSending = string.Empty;
      data_src_profile.GetValue("source", "last_running_status", ref strBRunSending);
      if (!string.IsNullOrEmpty(strBRunSending))
      {
        // Convert.ToBoolean accepts "True" or "False" in any case, which is what SaveConfig
        // writes. Other text throws, and the exception ends up in Form1_Load's catch.
        this.bRunSending = Convert.ToBoolean(strBRunSending);
        _log.DebugFormat("bRunSending={0}", strBRunSending);
      }
    }

    private void RenderDataSrc()
    {
      dbConnectInfo info = new dbConnectInfo();

      // Does nothing when the source type is unknown or the ODBC details cannot be read, so the
      // labels keep their previous text.
      if (GetDBInfoFromCFG(ref info))
      {
        switch (info.Type)
        {
          case dbType.Sql:
            textSrcType.Text = @"Customized";
            textServerName.Text = info.Server_name;
            break; 
          case dbType.Odbc:
            textSrcType.Text = @"Local CALLEDOR";
            textServerName.Text = info.Dsn;
            break;
          default:
            textServerName.Text = @"Unknown";
            break;
        }

        // Runs a live connection test on the UI thread. Reset is only available while the data
        // source answers.
        if (CheckDBConnection(ref info))
        {
          textSrcStatus.Text = Data_Source_Status.Online.ToString();
          btnReset.Enabled = true;
        }
        else
        {
          textSrcStatus.Text = Data_Source_Status.Offline.ToString();
          btnReset.Enabled = false;
        }

        //last trigger time
        string sTime = string.Empty;
        data_src_profile.GetValue("source", "last_trigger_time", ref sTime);
        // An empty stored time shows as N/A on both the status strip label and the text box.
        StatusLabel_LastTriggerTime.Text = (sTime == string.Empty) ? "N/A" : sTime;
        this.txtLastSubmisstionTime.Text = (sTime == string.Empty) ? "N/A" : sTime;
      }
    }

    private void RenderSyslogSetting()
    {
      int iFacility = 0, iSeverity = 0;
      config_ini.GetIntValue("system", "facility", ref iFacility);
      config_ini.GetIntValue("system", "severity", ref iSeverity);

      // Maps syslog facility codes 16 to 23 onto Local0 to Local7. For example 19 selects index 3,
      // which is Local3. Values outside that range leave the selection untouched.
      if (iFacility > 15 && iFacility < 24)
        comboFacility.SelectedIndex = iFacility - 16;


      // Severity codes 0 to 7 map directly to list indexes.
      if (iSeverity > -1 && iSeverity < 8)
        comboSeverity.SelectedIndex = iSeverity;

      // Reset state of Ping before sending
      int iPassPing = 0;
      config_ini.GetIntValue("system", "passingPingSyslogServer", ref iPassPing);

      _log.DebugFormat(string.Format("R=>{0}:{1}:{2}", "system", "passingPingSyslogServer", iPassPing));

      // Changing Checked raises ckbPassPing_CheckedChanged, which writes the same value back to
      // config.ini.
      this.ckbPassPing.Checked = (iPassPing == 0) ? false : true;
      Form1.IsPassingPingAction = (iPassPing == 0) ? false : true;
    }

    private void RenderNetwork()
    {
      bool findHostIP = false;
      bool findCMIP = false;

      string cmLocalIP = "";
      string logReceiverIP = "";
      string logReceiverPort = "";

      comboBoxLocalAddr.DropDownStyle = ComboBoxStyle.DropDownList;

      config_ini.GetValue("destination", "ip", ref logReceiverIP);
      config_ini.GetValue("destination", "port", ref logReceiverPort);
      config_ini.GetValue("destination", "bind_ip", ref cmLocalIP);

      IPHostEntry entry = Dns.GetHostEntry(Dns.GetHostName());
      foreach (IPAddress p in entry.AddressList)
      {
        if (p.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
          if (p.ToString() == "127.0.0.1")
            continue;
          if (p.ToString() == cmLocalIP)
           findCMIP = true;
          else
           comboBoxLocalAddr.Items.Add(p.ToString());
        }
      }

      if (findCMIP)
      {
        // Parsing and reformatting normalizes the saved text before it is put at index 0, where it
        // becomes the selected entry.
        IPAddress ipAddr = IPAddress.Parse(cmLocalIP);
        comboBoxLocalAddr.Items.Insert(0, ipAddr.ToString());
        DebugLog.DebugFormat("CM Local IP comboBoxLocalAddr.Items.Insert(0,{0}", cmLocalIP);
      }

      //no network found
      if (comboBoxLocalAddr.Items.Count == 0)
      {
        // With no address in the list, the combo's Text stays empty, and applyServInfo then
        // rejects the network settings.
        MessageBox.Show("No NIC found !!!");
      }
      else
      {
        comboBoxLocalAddr.SelectedIndex = 0;
      }

      if (logReceiverIP != "")
        textBoxIP.Text = logReceiverIP;
      if (logReceiverPort != "")
        textBoxPort.Text = logReceiverPort;
    }

    private void RenderScheduler()
    {
      string strHours = "", strMinutes = "";
      config_ini.GetValue("scheduler", "hours", ref strHours);
      config_ini.GetValue("scheduler", "minutes", ref strMinutes);

      int idx;
      if (strHours != ""){
        // FindString matches by prefix and returns the first hit. For example "2" finds "2" before
        // "24". An unknown value such as "5" returns -1 and falls back to index 1, which is "1".
        idx = cbHours.FindString(strHours);
        if(idx > -1) cbHours.SelectedIndex = idx;
        else cbHours.SelectedIndex = 1; // default as 1 hour
      }

      // Runs before the minutes lookup because it can remove "0" from the minutes list, which
      // changes the indexes. It also covers the case where no hours value was saved and
      // SelectedIndexChanged never fired.
      applySchedulePolicy();

      if (strMinutes != "")
      {
        idx = cbMinutes.FindString(strMinutes);        
        // An unknown minutes value selects index 0. That is "0" normally, or "1" when 0 hours has
        // removed "0" from the list.
        if (idx > -1) cbMinutes.SelectedIndex = idx;
        else cbMinutes.SelectedIndex = 0;
      }
    }

    private void RenderEventList()
    {
      // BeginUpdate and EndUpdate batch the redraw while the list is cleared and refilled.
      checkedListBoxEvents.BeginUpdate();
      checkedListBoxEvents.Items.Clear();

      bool support_CEF = IsCEFFormatSupportted;
      bool support_CM = !IsCEFFormatSupportted;

      Dictionary<string, List<string>> supportedLogTypes = event_ini.GetSupportedLogTypes();

      List<string> currentSupportedLogList = new List<string>();

      // The format flag picks one of two lists from events.ini. An event appears only if its
      // section is in that list and its dont_show setting is not 1.
      if (support_CEF)
      {
        currentSupportedLogList = supportedLogTypes["support_CEF_format"];
      }
      
      if (support_CM)
      {
        currentSupportedLogList = supportedLogTypes["support_CM_format"];
      }

      for (int i = 0; i < event_ini.InfoList.Count; i++)
      {
        string sectionName = event_ini.InfoList[i].SectionName;

        if (!currentSupportedLogList.Contains(sectionName)) continue;

        if (event_ini.InfoList[i].GetIntCFG("dont_show") == 1)
        {
          continue;
        }

        bool bEnabled = false;
        // The check state comes from the profile's Enabled flag, and an event without a setting is
        // shown unchecked. The designer sets the list box to sort its items.
        EventSettingItem setting_item = data_src_profile.FindEventSetting(event_ini.InfoList[i].SectionName);

        if (setting_item != null)
          bEnabled = setting_item.Enabled;

        checkedListBoxEvents.Items.Add(new EventListBoxItem(event_ini.InfoList[i].GetCFG("name"),
                                                            sectionName,
                                                            event_ini.InfoList[i].EventId,
                                                            bEnabled), bEnabled);
      }
      checkedListBoxEvents.EndUpdate();
    }

    private bool applyServInfo()
    {
      LogServerInfo info = new LogServerInfo();
      dbConnectInfo dbInfo = new dbConnectInfo();

      // The return value is not used. CheckDBConnection below decides whether the database
      // settings are usable.
      GetDBInfoFromCFG(ref dbInfo);
      DebugLog.DebugFormat("database info - DSN: {0}", dbInfo.Dsn );
      DebugLog.DebugFormat("database info - server: {0}", dbInfo.Server_name );
      DebugLog.DebugFormat("database info - database: {0}", dbInfo.Db_name );
      DebugLog.DebugFormat("database info - user: {0}", dbInfo.Uid);

      info.StrBindIp = comboBoxLocalAddr.Text;
      DebugLog.DebugFormat("server info - CM Local IP: {0}", info.StrBindIp);
      // The bind IP comes from the hidden local-address combo and the destination from the text
      // boxes. The host is the CM web address from CMConfiguration.
      info.Host = CMConfiguration.GetCMWebAddress();
      info.StrDestIp = textBoxIP.Text;


      int tryGetInt = 0;
      // A port that is not a number leaves Port as constructed, and the check below rejects a port
      // of 0.
      if (int.TryParse(textBoxPort.Text, out tryGetInt))
        info.Port = tryGetInt;

      if (info.StrBindIp == "" || info.StrDestIp == "" || info.Port == 0)
      {
        MessageBox.Show("Please check your network setting.");
        return false;
      }

      if (!CheckDBConnection(ref dbInfo))
      {
        MessageBox.Show("Please check your data source setting. err = " + dbInfo.Msg);
        return false;
      }

      // Gives every task the same server and database settings. The facility index plus 16 turns
      // Local0 into syslog code 16.
      for (int i = 0; i < tasklist.GetCount(); i++)
      {
        tasklist[i].LogServInfo = info;
        tasklist[i].Facility = comboFacility.SelectedIndex + 16;
        tasklist[i].Severity = comboSeverity.SelectedIndex;
        tasklist[i].DbInfo = dbInfo;
      }
      DebugLog.Debug("applyServInfo finished!");
      return true;
    }

    private bool CheckDBConnection(ref dbConnectInfo dbInfo)
    {
      bool conn_status = false;
      // An unknown type reports failure without trying to connect. The providers receive dbInfo by
      // ref, so callers can show the Msg they leave in it.
      switch (dbInfo.Type)
      {
        case dbType.Odbc:
          conn_status = OdbcDbProvider.TestConnection(ref dbInfo);
          break;
        case dbType.Sql:
          conn_status = SqlDbProvider.TestConnection(ref dbInfo);
          break;
        default:
          conn_status = false;
          break;
      }

      DebugLog.DebugFormat("Database type : {0}, Test connection result : {1}", dbInfo.Type, conn_status.ToString());
      return conn_status;
    }

    private bool GetDBInfoFromCFG(ref dbConnectInfo dbInfo)
    {
      DebugLog.DebugFormat("==> Function : GetDBInfoFromCFG ");

      bool bRet = false;
      string server = "";
      string db = "";
      string id = "";
      string pwd = "";
      int src_type = 0;

      data_src_profile.GetIntValue("source", "src_type", ref src_type);

      DebugLog.DebugFormat("Source Type : {0}", src_type);

      // The stored integer is cast straight to dbType. Only Sql and Odbc lead to a true result.
      dbInfo.Type = (dbType)src_type;

      if (dbInfo.Type == dbType.Sql)
      {
        data_src_profile.GetValue("source", "server", ref server);
        data_src_profile.GetValue("source", "database", ref db);
        data_src_profile.GetValue("source", "login_id", ref id);
        data_src_profile.GetValue("source", "password", ref pwd);

        DebugLog.DebugFormat("SQL server : {0}, Databse : {1}, User ID : {2}", server, db, id);

        EncryptDecrypt ccEncrypt = new EncryptDecrypt();
        dbInfo.Server_name = server;
        dbInfo.Db_name = db;
        dbInfo.Uid = id;
        // The stored password is encrypted, and EncryptDecrypt turns it back into plain text
        // before it goes into the connection info.
        dbInfo.Pwd = ccEncrypt.DecryptStr(pwd);
        bRet = true;
      }
      else if(dbInfo.Type == dbType.Odbc)
      {
        bRet = true;
        // For ODBC the details and the result both come from Utilities.GetDbConfigInfo.
        bRet = Utilities.Utilities.GetDbConfigInfo(ref dbInfo);
      }
      else
      {
      }
      return bRet;
    }

    private void SaveConfig()
    {
      _log.Debug("==>SaveConfig()!");

      // Without config.ini nothing is saved, not even the profile values, and the user is told so.
      if (config_ini.IsFileExist())
      {
        _log.Debug("config.ini exist. start to save settings");

        config_ini.SetValue("scheduler", "hours", cbHours.Text );
        config_ini.SetValue("scheduler", "minutes", cbMinutes.Text);

        _log.DebugFormat("config_ini.SetValue(CFG.CFG_SEC_SCHEDULE, CFG.CFG_KEY_SCHEDULE_H Value={0}",
            cbHours.Text);
        _log.DebugFormat("config_ini.SetValue(CFG.CFG_SEC_SCHEDULE, CFG.CFG_KEY_SCHEDULE_M Value={0}",
            cbMinutes.Text);
  
        // Only events currently in the list box are written, so events hidden by format or
        // dont_show keep their stored enable flag.
        foreach (EventListBoxItem item in checkedListBoxEvents.Items)
        {
          data_src_profile.SetValue(item.SectionName, "enable",
                                     item.Enabled ? "1" : "0");
        }

        // 0-based  16(Local0) ~ 23(Local7)
        config_ini.SetValue("system", "facility", (comboFacility.SelectedIndex + 16).ToString());
        // With no selection, SelectedIndex is -1, which stores facility 15 and severity -1.
        // RenderSyslogSetting ignores both of those on the next load.
        config_ini.SetValue("system", "severity", (comboSeverity.SelectedIndex).ToString());

        config_ini.SetValue("destination", "bind_ip", comboBoxLocalAddr.Text);
        config_ini.SetValue("destination", "ip", textBoxIP.Text);
        config_ini.SetValue("destination", "port", textBoxPort.Text);

        _log.DebugFormat("config_ini.SetValue(CFG.CFG_SEC_DEST, CFG.CFG_KEY_DEST_IP Value={0}",
            this.textBoxIP.Text);

        // May store the text N/A, which RenderDataSrc later shows unchanged.
        data_src_profile.SetValue("source", "last_trigger_time", StatusLabel_LastTriggerTime.Text);

        // Stored as True or False, which LoadSrcProfile parses at the next start to decide whether
        // to resume.
        data_src_profile.SetValue("source", "last_running_status", this.bRunSending.ToString());

      _log.DebugFormat("data_src_profile.SetValue(CFG.CFG_SEC_SOURCE, CFG.CFG_KEY_SOURCE_LAST_STATUS Value={0}",
            this.bRunSending.ToString());
      }
      else
      {
        MessageBox.Show("Configuration file is missing, can't save current configuration.");
      }
      _log.Debug("<==SaveConfig()!");
    }

    private void btnStart_Click(object sender, EventArgs e)
    {
      callStartClick();
    }

    private void callStartClick()
    {
      DebugLog.Debug("==> btnStart_Click!");
      // Saves first, so the settings the tasks run with are also the ones on disk.
      SaveConfig();

      //----------------------------------
      UInt32 hour = 1;
      UInt32 min = 0;

      // TryParse sets its output to 0 when it fails, so an empty box counts as 0.
      UInt32.TryParse(cbHours.Text, out hour);
      UInt32.TryParse(cbMinutes.Text, out min);

      // Example: 2 hours and 30 minutes gives (120 + 30) × 60 × 1000 = 9,000,000 ms. The largest
      // choice, 24 hours, gives 86,400,000 ms.
      Int64 timeMS = ((hour * 60) + min) * 60 * 1000;

      if (timeMS > int.MaxValue || timeMS < -1)
          MessageBox.Show("Invalid interval.(" + timeMS + ")");
      //----------------------------------

      if (applyServInfo())
      {
        btnStart.Enabled = false;
        // Scheduling starts only after the server and database settings have been applied to every
        // task.
        _scheduler.Enable(((hour * 60) + min) * 60 * 1000);
        btnStop.Enabled = true;
        btnSend.Enabled = true;
      }

      // The format buttons are disabled whether or not applyServInfo succeeded. DoStatusAction's
      // wait loop relies on exactly this.
      rbCEF.Enabled = false;
      rbCALLEDOR.Enabled = false;
      DebugLog.Debug("btnStart_Click left!");
    }

    private void btnStop_Click(object sender, EventArgs e)
    {
      callStopClick();
    }

    private void callStopClick()
    {
      DebugLog.Debug("==> btnStop_Click!");
      btnStart.Enabled = true;
      // Only stops the scheduling. The threads keep running, so forwarding can be restarted later.
      _scheduler.Disable();
      btnStop.Enabled = false;
      btnSend.Enabled = false;
      rbCEF.Enabled = true; ;
      rbCALLEDOR.Enabled = true;
    }

    private void Shutdowning()
    {
      _log.Debug("==> Shutdowning()!");

      // Stops the UI status polling before the scheduler it reads from is shut down.
      StatusTimer.Stop();
      _worker.Terminal();

      // Gives the worker one second to react before the scheduler is ended.
      Thread.Sleep(1000);

      _scheduler.Terminal();

      // The threads exist only in background mode, so joining is limited to that case.
      if (m_RunByCM)
      {
        _log.Debug("m_RunByCM = true");
        tdWorker.Join();
        tdScheduler.Join();
      }
      _log.Debug("<== Shutdowning()!");
    }

    private void Form1_FormClosing(object sender, FormClosingEventArgs e)
    {
      try
      {
        _log.Debug("Form1_FormClosing >>>");

        // Closing is blocked while the receiver settings are invalid, with the connectivity check
        // off. The Verify methods show their own messages.
        if (false == VerifyLogReceiverSettings(false))
        {
          e.Cancel = true;
        }
        else
        {
          if (DialogResult.Yes == MessageBox.Show(Resources.LOGFORWARDER_ConfirmClickClose,
                                                  this.Text,
                                                  MessageBoxButtons.YesNo,
                                                  MessageBoxIcon.Exclamation))
          {
            //Save data to ini.
            callStopClick();
            // callStopClick leaves bRunSending unchanged, so the running state saved below lets
            // the next launch resume forwarding.
            Shutdowning();

            // Waits two seconds before SaveConfig, which also writes the last trigger time shown
            // on the status strip.
            Thread.Sleep(2000);
            SaveConfig();
          }
          else
          {
            e.Cancel = true;
          }
        }
      }
      catch (Exception exe)
      {
        _log.ErrorFormat("Form1_FormClosing Exception. msg = {0}.", exe.Message);
        throw exe;
      }

      _log.Debug("Form1_FormClosing <<<");
    }

    private void TriggerExitEventLocally()
    {
      _log.Debug("TriggerExitEventLocally >>>");

      //Call ExitEvent
      _log.Debug("Call exitEvent.Set();");
      // Wakes WaitforExit, which acts according to m_RunByCM.
      exitEvent.Set();

      _log.Debug("TriggerExitEventLocally <<<");
    }

    private void CloseToolFromBackground()
    {
      _log.Debug("CloseTool");

      // Runs on the WaitforExit thread. Environment.Exit then ends every thread, including
      // foreground ones.
      Shutdowning();

      _log.Debug("Prepare to Leave this Process. Call Environment.Exit(0)");
      Environment.Exit(0);
    }

    private void checkedListBoxEvents_ItemCheck(object sender, ItemCheckEventArgs e)
    {
      // ItemCheck fires before the check state changes, so e.NewValue rather than the item's
      // current state gives the new value.
      string evt_id = ((EventListBoxItem)checkedListBoxEvents.Items[e.Index]).EventId;
      bool bChk = false;
      if (e.NewValue == CheckState.Checked)
      {
        bChk = true;
      }

      ((EventListBoxItem)checkedListBoxEvents.Items[e.Index]).Enabled = bChk;

      // The change reaches every task with that EventId immediately, including while forwarding
      // runs. SaveConfig persists it later.
      for (int i = 0; i < tasklist.GetCount(); i++)
      {
        if (tasklist[i].EventId == evt_id)
          tasklist[i].Enabled = bChk;
      }
    }

    private void btnTestConn_Click(object sender, EventArgs e)
    {
      bool bState = false;
      dbConnectInfo info = new dbConnectInfo();

      // The connection is tested only if the settings could be read. Either way the status label
      // and the Reset button follow the result.
      bState = GetDBInfoFromCFG(ref info);
      if (bState) bState = CheckDBConnection(ref info);

      string mesg = "Database connected... ";

      if (bState)
      {
        textSrcStatus.Text = Data_Source_Status.Online.ToString();
        mesg += "succeed.";
        btnReset.Enabled = true;
      }
      else
      {
        textSrcStatus.Text = Data_Source_Status.Offline.ToString();
        mesg = mesg + "failed.\n" + info.Msg;
        btnReset.Enabled = false;
      }

      MessageBox.Show(mesg);
    }

    private void btnEditSrc_Click(object sender, EventArgs e)
    {
      DataSrcDialog src_ui = new DataSrcDialog(this.data_src_profile);

      // The dialog edits the profile object in place, so Cancel only skips the save and restart
      // below.
      DialogResult ret_value = src_ui.ShowDialog();

      if (ret_value == DialogResult.OK)
      {
        m_UserClick = true;

        // Stops before saving and re-rendering, then callStartClick saves the config, reapplies
        // the server and database settings and restarts scheduling.
        callStopClick();
        DebugLog.DebugFormat("SaveDataSourceProfile : section count = {0}  ", data_src_profile.SectionCount);

        data_src_profile.SaveValue();

        RenderUI();

        //User refreshed the data success and restart again.
        m_UserClick = true;
        callStartClick();
      }
      else
      {
        DebugLog.Debug("Don't need to save source info!");
      }
    }

    private void btnSend_Click(object sender, EventArgs e)
    {
      TriggerTask();
    }

    private void TriggerTask()
    {
      DebugLog.Debug("==> btnSend_Click!");
      // Asks the scheduler for an immediate run. The Send button is only enabled between start and
      // stop.
      _scheduler.Trigger();
    }

    private void StatusTimer_Tick(object sender, EventArgs e)
    {
      // A Windows Forms timer, so this runs on the UI thread once a second.
      StatusLabel.Text = _scheduler.GetCurrentStatus().ToString();

      // The trigger date is compared as text, so the label, the profile and the text box are
      // updated only when a run has happened and its time differs from what is shown.
      if(_scheduler.TriggerTimes > 0 &&
         StatusLabel_LastTriggerTime.Text != _scheduler.LastTriggerDate.ToString())
      {
        StatusLabel_LastTriggerTime.Text = _scheduler.LastTriggerDate.ToString();
        data_src_profile.SetValue("source", "last_trigger_time", 
                                                      StatusLabel_LastTriggerTime.Text);
        this.txtLastSubmisstionTime.Text = StatusLabel_LastTriggerTime.Text;
      }
    }

    private void btnReset_Click(object sender, EventArgs e)
    {
      // Resets every event's resume point, and the Reset button is enabled only while the data
      // source is online.
      UpdateProfileParam(true);
      MessageBox.Show("Reseted profile.");
    }

    private void rbCEF_CheckedChanged(object sender, EventArgs e)
    {
      // Switching format fires CheckedChanged on both radio buttons, and both pass the same value,
      // so rbLogFormatChanged runs twice with the same result.
      rbLogFormatChanged(this.rbCEF.Checked);
    }

    private string GetNextStatus(string status)
    {
      // Any label other than the Start text maps back to Start.
      if (status == Resources.LOGFORWARDER_ButtonShowStart)
      {
        return Resources.LOGFORWARDER_ButtonShowStop;
      }
      else
      {
        return Resources.LOGFORWARDER_ButtonShowStart;
      }
    }

    private void SetRunningStatus(string status)
    {
      // The argument is the label shown before the click, so the Start text means forwarding is
      // being turned on.
      if (status == Resources.LOGFORWARDER_ButtonShowStart)
      {
        this.bRunSending = true;
      }
      else
      {
        this.bRunSending = false;
      }

      _log.DebugFormat("SetRunningStatus  status = {0} ; bRunSending = {1}", status, bRunSending.ToString());
    }

    private bool VerifyFrequencySettings()
    {
      DebugLog.Debug("==> VerifyFrequencySettings!");
      bool bRet = true;
      // Blocks a zero interval. applySchedulePolicy already removes minute 0 when hours is 0.
      if (this.cbHours.Text == "0" && this.cbMinutes.Text == "0")
      {

        string msg = "The settings of the frequency are invalided! The 0 hours and 0 minutes do not allowed!";
        MessageBox.Show(msg,
            this.Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation);

        bRet = false;
      }
      return bRet;
    }

    private bool VerifyLogReceiverIPSettings(bool bConnectChecked)
    {
      DebugLog.DebugFormat("==> VerifyLogReceiverIPSettings({0})!", bConnectChecked);
      bool bRet = true;
      string msg = "Type a valid IPv4 address.";

      // Only dotted IPv4 text passes this check. A host name such as server01 is classed as Dns
      // and rejected.
      if (System.Uri.CheckHostName(this.textBoxIP.Text) != UriHostNameType.IPv4)
      {
        MessageBox.Show(msg,
            this.Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation);
        this.textBoxIP.Focus();
        bRet = false;
      }
      else
      {
        IPAddress ipAddrTmp = System.Net.IPAddress.Parse(this.textBoxIP.Text);
        // The all-zero and broadcast addresses are rejected with the same message.
        if ((ipAddrTmp.ToString() == "0.0.0.0") || ipAddrTmp.ToString() == "255.255.255.255")
        {
          MessageBox.Show(msg,
              this.Text,
              MessageBoxButtons.OK,
              MessageBoxIcon.Exclamation);
          this.textBoxIP.Focus();
          bRet = false;
        }
        else if (bConnectChecked && !Network.Network.IsConnectedToInternet(this.textBoxIP.Text))
        {
          // A failed reachability test shows the red Not Found text instead of a message box.
          this.txtStatus.Visible = true;

          this.textBoxIP.Focus();
          bRet = false;
        }
        else
        {
          this.txtStatus.Visible = false;
        }
      }

      DebugLog.DebugFormat("<== VerifyLogReceiverIPSettings() Return {0}!", bRet);
      return bRet;
    }

    private bool VerifyLogReceiverPortSettings()
    {
      bool bRet = true;
      int port = 0;
      string msg = "";
      try
      {
        // Two failures share the OverflowException message. For example "70000" is out of range
        // and rethrown as OverflowException, while "abc" or an empty box throws FormatException.
        // MaxLength 5 keeps the text at five digits or fewer.
        port = int.Parse(this.textBoxPort.Text);
        if (port < 1 || port > 65535)
        {
          throw (new OverflowException());
        }
      }
      catch (FormatException)
      {
        msg = "Type a valid port number. The default is 514.";
        MessageBox.Show(msg,
            this.Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation);
        bRet = false;
      }
      catch (OverflowException)
      {
        msg = "Type a valid port number[1 - 65535]. The default is 514.";
        MessageBox.Show(msg,
            this.Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation);
        bRet = false;
      }
      return bRet;
    }

    private bool VerifyLogReceiverSettings(bool bConnectChecked)
    {
      // The && short-circuits, so the port is only checked when the IP passes, and the user sees
      // at most one message.
      return VerifyLogReceiverIPSettings(bConnectChecked) && VerifyLogReceiverPortSettings();
    }

    private int GetLogEventCheckedCount()
    {
      int iCheckedCount = 0;
      // Counts through the items' Enabled flags, which ItemCheck updates before the list box's own
      // check state changes.
      foreach (EventListBoxItem item in this.checkedListBoxEvents.Items)
      {
        if (item.Enabled) ++iCheckedCount;
      }

      return iCheckedCount;
    }

    private void btnStatus_Click(object sender, EventArgs e)
    {
      // Refuses to toggle while RestartCM is restarting the service.
      if (m_hasCMServiceRestarted == true)
      {
        string statusStr = btnStatus.Text;
        string str = string.Empty;

        // The confirmation text depends on the current label. Any other label leaves the message
        // empty.
        if (statusStr == Resources.LOGFORWARDER_ButtonShowStart)
        {
          str = Resources.LOGFORWARDER_ConfirmClickStartButton;
        }
        else if (statusStr == Resources.LOGFORWARDER_ButtonShowStop)
        {
          str = Resources.LOGFORWARDER_ConfirmClickStopButton;
        }

        if (MessageBox.Show(str, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
        {
          // Marks the action as a user action, so DoStatusAction also updates the ProcessManager
          // XML.
          m_UserClick = true;
          clickstatus();
        }
      }
      else
      {
        //plz try again and wait a moment
        string str = "CALLEDOR Service has not restarted. Please wait a moment and try it again.";
        MessageBox.Show(str, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }
    }

    private void clickstatus()
    {
      // Neither starting nor stopping is possible without at least one selected log.
      if (GetLogEventCheckedCount() < 1)
      {
        string msg = "Select the logs to forward.";

        MessageBox.Show(msg, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }
      else
      {
        string status = btnStatus.Text;
        // When user click stop, ignore checking the frequency and log receive IP/port.
        _log.DebugFormat("Passing ping action before connection status = {0} >>> ", ckbPassPing.Checked);
        // Stopping skips validation. Starting needs a non-zero interval and a valid receiver,
        // tested for connectivity unless skipping the ping is on.
        if ((status != Resources.LOGFORWARDER_ButtonShowStop) && (!VerifyFrequencySettings() || !VerifyLogReceiverSettings(!Form1.IsPassingPingAction)))
        {
          return;
        }
        btnStatus.Enabled = false;
        // The label is flipped first, and DoStatusAction receives the old label to decide what to
        // do.
        btnStatus.Text = GetNextStatus(status);
        DoStatusAction(status);
        btnStatus.Enabled = true;
      }
    }

    private void DoStatusAction(string status)
    {
      _log.DebugFormat("Enter DoStatusAction status = {0} >>> ", status);
      try
      {
        // Records and saves the new state before acting, so the stored last_running_status already
        // reflects it.
        SetRunningStatus(status);

        SaveConfig();

        if (status == Resources.LOGFORWARDER_ButtonShowStart)
        {
          // The receiver and forwarding settings are locked while forwarding runs.
          this.gbLogReceiver.Enabled = false;
          this.gbLogForwardingSettings.Enabled = false;

          if (m_RunByCM)
          {
            _log.Debug("Call in the background. callStartClick()");
            callStartClick();

            // Waits three seconds after enabling the scheduler, then asks for an immediate first
            // run.
            System.Threading.Thread.Sleep(3000);

            _log.Debug("Call TriggerTask()");
            TriggerTask();
          }

          if (m_UserClick)
          {
            _log.Debug("Call writeToProcessManager()");
            writeToProcessManager();
          }
          // Waits, polling once a second, until both format radio buttons are disabled, which
          // callStartClick does.
          while (this.rbCEF.Enabled || this.rbCALLEDOR.Enabled)
          {
            System.Threading.Thread.Sleep(1000);
          }
        }
        else if (status == Resources.LOGFORWARDER_ButtonShowStop)
        {
          callStopClick();
          // The settings unlock again once forwarding has stopped.
          gbLogReceiver.Enabled = true;
          gbLogForwardingSettings.Enabled = true;

          if (m_UserClick)
          {
            _log.Debug("Call removeFromProcessManager()");
            removeFromProcessManager();
          }
        }
      }
      catch (Exception exe)
      {
        _log.ErrorFormat(exe.Message, exe);
        throw exe;
      }
    }

    private void textBoxPort_Leave(object sender, EventArgs e)
    {
      // On an invalid value, focus goes back to the box, after the Verify method has shown its
      // message.
      if (!VerifyLogReceiverPortSettings())
        this.textBoxPort.Focus();
    }

    private void textBoxIP_Leave(object sender, EventArgs e)
    {
        // The Leave check tests the address format only, never reachability.
        if (!VerifyLogReceiverIPSettings(false))
          this.textBoxIP.Focus();
    }

    private void applySchedulePolicy()
    {
      switch (cbHours.Text)
      {
        // At 24 hours the minutes are forced to 0 and locked, so the longest interval is exactly
        // 24 hours.
        case "24":
          if (cbMinutes.FindString("0") < 0) cbMinutes.Items.Insert(0,"0");
          cbMinutes.SelectedIndex = 0;
          cbMinutes.Enabled = false;
          break;
        case "0":
          cbMinutes.Enabled = true;
          // At 0 hours minute 0 is removed, which leaves "1", "2", …, so index 1 selects 2
          // minutes.
          int idx = cbMinutes.FindString("0");
          if (idx > -1) cbMinutes.Items.RemoveAt(idx);
          cbMinutes.SelectedIndex = 1;
          break;
        default:
          cbMinutes.Enabled = true;
          // For other hours, minute 0 is put back at the top if an earlier 0 hours removed it.
          // FindString("0") matches only that item.
          if (cbMinutes.FindString("0") < 0) cbMinutes.Items.Insert(0,"0");
          break;
      }
    }

    private void cbHours_SelectedIndexChanged(object sender, EventArgs e)
    {
      applySchedulePolicy();
    }

    private void rbCALLEDOR_CheckedChanged(object sender, EventArgs e)
    {
      // Passes the negation, so unchecking rbCALLEDOR means CEF.
      rbLogFormatChanged(!this.rbCALLEDOR.Checked);
    }

    private void rbLogFormatChanged(bool isCEFFormatSupportted)
    {
      IsCEFFormatSupportted = isCEFFormatSupportted;
      // Persists the format immediately as 1 or 0, the values InitData reads.
      config_ini.SetValue("system", "ProtocolType", IsCEFFormatSupportted ? 
                                                "1" : "0");
      // Redraws with the other format's log list. This also reloads the other controls from the
      // stored settings.
      RenderUI();
    }


    private bool removeFromProcessManager()
    {
      _log.Debug("removeFromProcessManager() >>>");
      ProcessManagerXMLProcessor cm_xml_processor = new ProcessManagerXMLProcessor();
      // The node to edit is identified by the LOGFORWARDER_ProcessManagerXML entry in
      // LocalStringTable, and the XML is located under the current directory.
      string catagory = LocalStringTable.LOGFORWARDER_ProcessManagerXML;
      string root_path = System.IO.Directory.GetCurrentDirectory();

      _log.DebugFormat("rootPath = {0}", root_path);

      cm_xml_processor.CMRootPath = root_path;

      bool b_exist = cm_xml_processor.IsXMLNodeExist(catagory);

      if (b_exist)
      {
        cm_xml_processor.RemoveXMLNode(catagory);
      }

      // Restarts the service even when there was no node to remove. The result tells whether the
      // entry had existed.
      CreateThreadToReStartCM();
      _log.DebugFormat("removeFromProcessManager() ProcessManager.xml has this process = {0} <<<", b_exist);
      return b_exist;
    }

    private bool writeToProcessManager()
    {
      _log.Debug("writeToProcessManager() >>>");
      ProcessManagerXMLProcessor cm_xml_processor = new ProcessManagerXMLProcessor();
      string root_path = System.IO.Directory.GetCurrentDirectory();

      _log.DebugFormat("rootPath = {0}", root_path);

      cm_xml_processor.CMRootPath = root_path;

      string catagory = LocalStringTable.LOGFORWARDER_ProcessManagerXML;

      bool b_exist = cm_xml_processor.IsXMLNodeExist(catagory);

      if (!b_exist)
      {
        ProcessInfo process = new ProcessInfo();
        // A node with a default ProcessInfo is created only when none exists. The result is false
        // exactly when the node was just created.
        cm_xml_processor.CreateXMLNode(catagory, process);
      }

      CreateThreadToReStartCM();
      _log.DebugFormat("writeToProcessManager() ProcessManager.xml has this process = {0} <<<", b_exist);
      return b_exist;
    }
    
    private void CreateThreadToReStartCM()
    {
      // A separate foreground thread keeps the UI responsive. A stop followed by a start can take
      // up to twice the timeout, 240000 ms by default.
      Thread job = new Thread(RestartCM);
      job.Start();
    }
    private void RestartCM()
    {
      try
      {
        // Stays false until the restart finishes or fails.
        this.m_hasCMServiceRestarted = false;
        _log.DebugFormat("RestartCM() m_hasCMServiceRestarted = {0} >>>",this.m_hasCMServiceRestarted);

        //Restart CALLEDOR Service
        TimeSpan taskTimeout = TimeSpan.FromMilliseconds(this.m_restartCMService_Timeout_ms);
        _log.DebugFormat("RestartCM() timeout = {0} >>>", this.m_restartCMService_Timeout_ms);

        ServiceController service = new ServiceController(LocalStringTable.LOGFORWARDER_CMService);
        // Reading Status queries the service named by LOGFORWARDER_CMService. Refresh after each
        // wait updates the cached state before it is logged.
        string serStatus = service.Status.ToString();

        _log.DebugFormat("RestartCM() CM Status = {0}", serStatus);

        // A stopped or stopping service is only started. Any other state, such as running or
        // paused, is stopped first and then started.
        if (IsCMServiceStop(service))
        {
          _log.Debug("IsCMServiceStop() == true");
          service.Start();
          // WaitForStatus throws a timeout exception when the deadline passes. The catch below
          // then ends the restart.
          service.WaitForStatus(ServiceControllerStatus.Running, taskTimeout);
          service.Refresh();

          _log.DebugFormat("RestartCM() CM Status = {0}", service.Status.ToString());
        }
        else
        {
          _log.Debug("IsCMServiceStop() == false");
          service.Stop();
          service.WaitForStatus(ServiceControllerStatus.Stopped, taskTimeout);
          service.Refresh();
          _log.DebugFormat("RestartCM() CM Status = {0} Then  service.Start()", service.Status.ToString());
          service.Start();
          service.WaitForStatus(ServiceControllerStatus.Running, taskTimeout);
          service.Refresh();

          _log.DebugFormat("RestartCM() CM Status = {0}", service.Status.ToString());
        }

        this.m_hasCMServiceRestarted = true;
        _log.DebugFormat("RestartCM() m_hasCMServiceRestarted = {0} <<<", this.m_hasCMServiceRestarted);
      }
      catch(Exception ex)
      {
        // This runs on its own thread, where a rethrow would end the whole tool.
        _log.ErrorFormat(ex.Message, ex);
        // Clears the busy flag on failure as well, so the status button does not stay blocked.
        this.m_hasCMServiceRestarted = true;
      }
    }

    private bool IsCMServiceStop(ServiceController service)
    {
      // Only Stopped and StopPending count as stopped, so StartPending goes through the
      // stop-and-start path.
      if ((service.Status.Equals(ServiceControllerStatus.Stopped)) 
          || (service.Status.Equals(ServiceControllerStatus.StopPending)))
        return true;
      return false;
    }

    private int GetProcessRunningCount()
    {
      _log.Debug("GetProcessRunningCount() >>>");
      bool bFound = false;
      int process_count = 0;
      try
      {
        string processName = Resources.LOGFORWARDER_PROCESSNAME;
        // The WMI query matches the resource process name with LIKE. Counting needs no owner
        // lookup, so processes of every user are included.
        string wmiQueryStr = String.Format("SELECT * FROM Win32_Process WHERE Name LIKE '{0}'", processName);

        ManagementObjectSearcher driversSearch = new ManagementObjectSearcher(wmiQueryStr);
        string name = string.Empty;

        foreach (ManagementObject manObj in driversSearch.Get())
        {
          process_count++;
        }
        return process_count;
      }
      catch (Exception exe)
      {
        _log.ErrorFormat(exe.Message, exe);
        // Failures are logged and rethrown, and Form1_Load's catch then skips the rest of startup.
        throw exe;
      }
    }

    private void CheckIfUserLaunchToolMoreThanOnceAndLeaveDirectly()
    {
      {
        _log.Debug("CheckIfUserLaunchToolMoreThanOnce() >>>");
        bool isUserLaunchMultipleTimes = false;
        try
        {
          string processName = Resources.LOGFORWARDER_PROCESSNAME;
          // The query and the count work like GetProcessRunningCount, except that processes owned
          // by the LOGFORWARDER_CM_SystemOwner account are skipped.
          string wmiQueryStr = String.Format("SELECT * FROM Win32_Process WHERE Name LIKE '{0}'", processName);

          ManagementObjectSearcher driversSearch = new ManagementObjectSearcher(wmiQueryStr);
          string name = string.Empty;
          int userLaunchedCount = 0;
          foreach (ManagementObject manObj in driversSearch.Get())
          {
            ManagementBaseObject inPar = null;
            ManagementBaseObject outPar = null;

            // Prepare information for the Win32_Process.GetOwner method
            inPar = manObj.GetMethodParameters("GetOwner");

            // Retrieve the owner information
            outPar = manObj.InvokeMethod("GetOwner", inPar, null);
           
            // Check the outPar to obtain the domain and name
            name = outPar["User"].ToString();

            if (Resources.LOGFORWARDER_CM_SystemOwner == name)
            {
              //CM launched
              continue;
            }

            userLaunchedCount++;
          }

          _log.DebugFormat("CheckIfUserLaunchToolMoreThanOnce() m_RunByCM={0}", m_RunByCM);

          // More than one instance launched by users, while this one is interactive, shows the
          // resource message and ends the process.
          if (userLaunchedCount > 1 && !m_RunByCM)
          {
            isUserLaunchMultipleTimes = true;
            _log.DebugFormat("user_launch_count={0} ; Msg={1}",userLaunchedCount, Resources.LOGFORWARDER_UserHasAlreadyLaunchedTool);
            _log.DebugFormat("Close this tool.");
            MessageBox.Show(Resources.LOGFORWARDER_UserHasAlreadyLaunchedTool);
            Environment.Exit(0);
          }
        }
        catch (Exception exe)
        {
          _log.ErrorFormat(exe.Message, exe);
          throw exe;
        }
      }
    }

    /// <summary>
    /// get CMProcess owner using CM Process ID. 
    /// </summary>
    /// <returns>cm process owner</returns>
    private string GetCMProcessOwner()
    {
      // Takes the first process named ProcessManager (GetProcessesByName uses the name without
      // .exe) and looks up its owner through WMI. With no such process it returns an empty string.
      _log.Debug("GetCMProcessOwner() >>>");
      int intProcessId = 0;
      Process[] runningProcesses = System.Diagnostics.Process.GetProcessesByName("ProcessManager");

      if (runningProcesses.Length > 0)
        intProcessId = runningProcesses[0].Id;
      else
        return string.Empty;
      // Obtain in-parameters for the method
      ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_Process WHERE processID=" + intProcessId);

      string name = string.Empty;

      // Only the first WMI result is used. The loop exits after reading one owner.
      foreach (ManagementObject manObj in searcher.Get())
      {
        // Obtain in-parameters for the method
        ManagementBaseObject inPar = null;
        ManagementBaseObject outPar = null;

        // Prepare information for the Win32_Process.GetOwner method
        inPar = manObj.GetMethodParameters("GetOwner");

        // Retrieve the owner information
        outPar = manObj.InvokeMethod("GetOwner", inPar, null);
        name = outPar["User"].ToString();

        break;
      }
      _log.DebugFormat("GetCMProcessOwner() Owner={0}<<<", name);
      return name;
    }

    /// <summary>
    /// get current processor owner.
    /// </summary>
    /// <returns>current processor owner</returns>
    private string GetProcessOwner()
    {
      // Looks up this process's owner by PID through WMI. An empty result leaves the empty string.
      _log.Debug("GetProcessOwner() >>>");
      int iPID = System.Diagnostics.Process.GetCurrentProcess().Id;
      // Obtain in-parameters for the method
      ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_Process WHERE processID=" + iPID);

      string name = string.Empty;

      foreach (ManagementObject manObj in searcher.Get())
      {
        // Obtain in-parameters for the method
        ManagementBaseObject inPar = null;
        ManagementBaseObject outPar = null;

        // Prepare information for the Win32_Process.GetOwner method
        inPar = manObj.GetMethodParameters("GetOwner");

        // Retrieve the owner information
        outPar = manObj.InvokeMethod("GetOwner", inPar, null);
        name = outPar["User"].ToString();

        break;
      }
      _log.DebugFormat("GetProcessOwner() Owner={0}<<<", name);
      return name;
    }

    /// <summary>
    /// check whether LogForwarder run by userName.
    /// </summary>
    private bool CheckIsRunByCMAccount()
    {
      // Background mode is detected by comparing owners: true only when this process and
      // ProcessManager run under the same account. The field is set here, and Form1_Load assigns
      // the result again.
      _log.Debug("CheckIsRunbyCM() >>>");
      bool bRet = false;
      try
      {
        string processOwner = GetProcessOwner();
        // The owner lookup runs a second time just for this log line.
        _log.DebugFormat("CM Process Owner = {0}", GetCMProcessOwner());
        _log.DebugFormat("Process Owner = {0}", processOwner);

        if (GetCMProcessOwner() == processOwner)
        {
          bRet = true;
        }

        m_RunByCM = bRet;
      }
      catch (Exception exc)
      {
        _log.ErrorFormat(exc.Message, exc);
        throw exc;
      }
      finally
      {
        _log.DebugFormat("CheckIsRunbyCM() m_RunByCM={0}<<<", m_RunByCM);
      }

      return bRet;
    }

    /// <summary>
    /// check whether LogForwarder run by userName.
    /// </summary>
    private bool CheckIsRunbyCM()
    {
      // Does the same check as CheckIsRunByCMAccount, without logging the two owner names.
      _log.Debug("CheckIsRunbyCM() >>>");
      bool bRet = false;
      try
      {
        string processOwner = GetProcessOwner();

        if (GetCMProcessOwner() == processOwner)
        {
          bRet = true;
        }

        m_RunByCM = bRet;
      }
      catch (Exception exc)
      {
        _log.ErrorFormat(exc.Message, exc);
        throw exc;
      }
      finally
      {
        _log.DebugFormat("CheckIsRunbyCM() m_RunByCM={0}<<<", m_RunByCM);
      }

      return bRet;
    }

    private void ckbPassPing_CheckedChanged(object sender, EventArgs e)
    {
      // Takes effect for the next clickstatus validation and is saved immediately as 1 or 0, the
      // values RenderSyslogSetting reads.
      Form1.IsPassingPingAction = ckbPassPing.Checked;
      _log.DebugFormat(string.Format("W=>{0}:{1}:{2}", "system", "passingPingSyslogServer", Form1.IsPassingPingAction));
      config_ini.SetValue("system", "passingPingSyslogServer", IsPassingPingAction ? "1" : "0");
    }

  }
}
