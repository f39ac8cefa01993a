-- 011 sCloudProcessor: the console's system row, product servers, schedule tasks, policies and
-- their tasks, policy sorting, and the DDES retro-scan queue (see db/README.md for conventions).

CREATE TABLE IF NOT EXISTS tb_SystemInfo (
    SYS_SystemID VARCHAR(64) NOT NULL PRIMARY KEY,
    SYS_SystemID_Guid CHAR(36) NOT NULL
);
INSERT INTO tb_SystemInfo (SYS_SystemID, SYS_SystemID_Guid)
SELECT '5E1C0A6B-3F2D-4C47-9B1E-7A2D8C4F6E10', '5e1c0a6b-3f2d-4c47-9b1e-7a2d8c4f6e10' FROM DUAL
WHERE NOT EXISTS (SELECT 1 FROM tb_SystemInfo);

CREATE TABLE IF NOT EXISTS tb_SystemConfiguration (
    Name VARCHAR(256) NOT NULL PRIMARY KEY,
    Value LONGTEXT NULL
);

-- The console's web connection (task_controller.php) per product server; ServerGuid '' is the
-- console's default row.
CREATE TABLE tb_sCloudConnectionInfo (
    ServerGuid VARCHAR(64) NOT NULL PRIMARY KEY,
    sCloudProtocol VARCHAR(16) NOT NULL,
    sCloudServer VARCHAR(256) NOT NULL,
    sCloudWebPort VARCHAR(16) NOT NULL,
    sCloudPort VARCHAR(16) NOT NULL,
    ProductBuild VARCHAR(32) NOT NULL DEFAULT '',
    ProductVersion VARCHAR(32) NOT NULL DEFAULT ''
);

-- ServerType: 0 product (WSI), 2 product SaaS. ProductStatus: 1 normal, 2 abnormal, 3 reset.
CREATE TABLE tb_server_list (
    ServerID VARCHAR(64) NOT NULL PRIMARY KEY,
    DisplayName VARCHAR(256) NOT NULL DEFAULT '',
    ServerType INT NOT NULL DEFAULT 0,
    Host VARCHAR(256) NOT NULL DEFAULT '',
    Protocol VARCHAR(16) NOT NULL DEFAULT 'https',
    Port VARCHAR(16) NOT NULL DEFAULT '443',
    UserID VARCHAR(256) NOT NULL DEFAULT '',
    Password VARCHAR(256) NOT NULL DEFAULT '',
    Others LONGTEXT NULL,
    ProxyEnable VARCHAR(4) NOT NULL DEFAULT '0',
    ProxyProtocol VARCHAR(16) NOT NULL DEFAULT 'http',
    ProxyServerName VARCHAR(256) NOT NULL DEFAULT '',
    ProxyPort VARCHAR(16) NOT NULL DEFAULT '',
    ProxyUserID VARCHAR(256) NOT NULL DEFAULT '',
    ProxyPassword VARCHAR(256) NOT NULL DEFAULT '',
    PluginServiceID VARCHAR(64) NULL,
    ProductStatus INT NOT NULL DEFAULT 0,
    DetailStatus LONGTEXT NULL,
    LastErrCode VARCHAR(16) NULL,
    LastMessage LONGTEXT NULL,
    LastStatusUTCTime DATETIME(3) NULL
);

CREATE TABLE tb_ServerSSOParameter (
    ServerID VARCHAR(64) NOT NULL,
    Name VARCHAR(128) NOT NULL,
    Value LONGTEXT NULL,
    PRIMARY KEY (ServerID, Name)
);

-- Enable: 0 disabled, 1 waiting, 4 running. FrequencyType 1: daily at SpecificTime (HH:mm) every
-- FrequencyRange days; otherwise every FrequencyRange seconds (from SpecificTime, if set).
CREATE TABLE tb_ScheduleTask (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ScheduleID INT NOT NULL,
    ScheduleName VARCHAR(256) NOT NULL,
    ServerType VARCHAR(64) NOT NULL DEFAULT '',
    Target VARCHAR(64) NOT NULL,
    Parameters LONGTEXT NULL,
    Context LONGTEXT NULL,
    FrequencyType SMALLINT NOT NULL DEFAULT 0,
    FrequencyRange INT NOT NULL,
    RetryTimes INT NOT NULL DEFAULT 3,
    Enable SMALLINT NOT NULL DEFAULT 1,
    LastUpdateUTCTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
    SpecificTime VARCHAR(32) NULL,
    UNIQUE KEY UX_ScheduleTask_ScheduleID (ScheduleID)
);

-- PolicyKind 1: deployed to the servers in tb_PolicyTarget; 2: a parent policy of child profiles.
CREATE TABLE tb_Policy (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PolicyID VARCHAR(64) NOT NULL,
    PolicyKind SMALLINT NOT NULL DEFAULT 1,
    DisplayName VARCHAR(256) NOT NULL DEFAULT '',
    Context LONGTEXT NULL,
    ProductID VARCHAR(64) NOT NULL DEFAULT '',
    PolicyType VARCHAR(64) NOT NULL DEFAULT '',
    Settings LONGTEXT NULL,
    ManagedSettings LONGTEXT NULL,
    Priority INT NOT NULL DEFAULT 0,
    IsActivated SMALLINT NOT NULL DEFAULT 1,
    RepeatCycleInMins INT NOT NULL DEFAULT 0,
    LastUpdateTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
    LastApplyUTCTime DATETIME(3) NULL,
    LastApplyTimeSpan INT NULL
);

CREATE TABLE tb_PolicyTarget (
    PolicyID VARCHAR(64) NOT NULL,
    ServerID VARCHAR(64) NOT NULL,
    TargetClients LONGTEXT NULL,
    PRIMARY KEY (PolicyID, ServerID)
);

CREATE TABLE tb_PolicyTask (
    PolicyTaskID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PolicyID VARCHAR(64) NOT NULL,
    CreateUTCTime DATETIME(3) NOT NULL
);

-- Status: 0 sent, 1 done, 2 failed.
CREATE TABLE tb_PolicyTaskDetail (
    PolicyTaskDetailID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PolicyTaskID INT NOT NULL,
    TargetServer VARCHAR(64) NOT NULL,
    Status SMALLINT NOT NULL DEFAULT 0,
    ErrCode VARCHAR(16) NULL,
    Message LONGTEXT NULL,
    UpdateUTCTime DATETIME(3) NOT NULL
);

CREATE TABLE tb_PolicyCommandTracking (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ServerID VARCHAR(64) NOT NULL,
    PolicyType VARCHAR(64) NOT NULL,
    PolicyTaskID INT NOT NULL,
    PolicyTaskDetailID INT NOT NULL,
    ErrCode VARCHAR(16) NULL,
    Message LONGTEXT NULL,
    TrackUTCTime DATETIME(3) NOT NULL
);

CREATE TABLE tb_PolicyJournal (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PolicyID VARCHAR(64) NOT NULL,
    ApplyUTCTime DATETIME(3) NOT NULL
);

-- A child policy (PolicyID, PolicyKind 1) of a parent policy; ManagedSettings is a JSON object of
-- name -> {"Value": ..., "Mode": "Inherited" | "LocallyManaged"}.
CREATE TABLE tb_PolicyProfile (
    PolicyID VARCHAR(64) NOT NULL,
    ProfileID VARCHAR(64) NOT NULL,
    ParentPolicyID VARCHAR(64) NOT NULL,
    ManagedSettings LONGTEXT NULL,
    CurSetting LONGTEXT NULL,
    PrevSetting LONGTEXT NULL,
    SettingDeviations LONGTEXT NULL,
    SubVersion INT NOT NULL DEFAULT 0,
    LastMergeUTCTime DATETIME(3) NULL,
    PRIMARY KEY (PolicyID, ProfileID)
);

CREATE TABLE tb_sCloudPolicySortingState (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PolicyType VARCHAR(64) NOT NULL,
    TriggerResortFlag SMALLINT NOT NULL DEFAULT 0,
    RepeatCycleInSecs INT NOT NULL DEFAULT 0,
    LastResortUTCTime DATETIME(3) NULL
);

CREATE TABLE tb_SOExceptionList (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    SOType VARCHAR(32) NOT NULL,
    SOData LONGTEXT NOT NULL,
    Notes LONGTEXT NULL,
    UpdateUTCTime DATETIME(3) NOT NULL
);

-- DDES retro scan: criteria queued by the inventory, taken in batches (BatchID) into scan tasks.
-- CriteriaType: 1 file path, 2 file content, 3 IP, 4 URL, 5 DNS query.
CREATE TABLE tb_Inventory_DDES_TaskQueue (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    BatchID INT NULL,
    ScanCriteria LONGTEXT NOT NULL,
    CriteriaType INT NOT NULL,
    ThreatContent_MD5 VARCHAR(32) NOT NULL DEFAULT '',
    QueuedUTCTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

-- Status: 0 running, 1 finished.
CREATE TABLE tb_DDES_ScanTask (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    TaskGUID CHAR(36) NOT NULL,
    CreatorGUID CHAR(36) NULL,
    IOC_GUID CHAR(36) NULL,
    Parameters_JSON LONGTEXT NOT NULL,
    InvestigateTime DATETIME(3) NOT NULL,
    AddedTaskCnt INT NOT NULL,
    TriggerSource LONGTEXT NULL,
    Status SMALLINT NOT NULL DEFAULT 0
);

DELIMITER //

-- The oldest batch still queued (or a new batch of all unbatched rows); returns its ID, 0 if none.
CREATE PROCEDURE sp_Inventory_DDES_GetQueuedTask(INOUT RETURN_VALUE INT)
BEGIN
  DECLARE batch INT;
  SELECT MIN(q.BatchID) INTO batch FROM tb_Inventory_DDES_TaskQueue q WHERE q.BatchID IS NOT NULL;
  IF batch IS NULL THEN
    SELECT IFNULL(MAX(q.BatchID), 0) + 1 INTO batch FROM tb_Inventory_DDES_TaskQueue q;
    UPDATE tb_Inventory_DDES_TaskQueue SET BatchID = batch WHERE BatchID IS NULL;
    IF ROW_COUNT() = 0 THEN SET batch = 0; END IF;
  END IF;
  SELECT q.ScanCriteria, q.CriteriaType, q.ThreatContent_MD5 FROM tb_Inventory_DDES_TaskQueue q
   WHERE q.BatchID = batch ORDER BY q.ID;
  SET RETURN_VALUE = batch;
END //

CREATE PROCEDURE sp_Inventory_DDES_DeleteProcessedTasks(IN BatchID INT, OUT Result INT)
BEGIN
  DELETE q FROM tb_Inventory_DDES_TaskQueue q WHERE q.BatchID = BatchID;
  SET Result = ROW_COUNT();
END //

-- ReturnCode: 0 added, -10 too many running scan tasks (10).
CREATE PROCEDURE sp_DDES_AddScanTask(IN CreatorGUID CHAR(36), IN TaskGUID CHAR(36), IN IOC_GUID CHAR(36),
    IN Parameters_JSON LONGTEXT, IN InvestigateTime DATETIME(3), IN AddedTaskCnt INT, IN TriggerSource LONGTEXT,
    OUT ReturnCode INT)
proc: BEGIN
  IF (SELECT COUNT(*) FROM tb_DDES_ScanTask t WHERE t.Status = 0) >= 10 THEN
    SET ReturnCode = -10;
    LEAVE proc;
  END IF;
  INSERT INTO tb_DDES_ScanTask (TaskGUID, CreatorGUID, IOC_GUID, Parameters_JSON, InvestigateTime, AddedTaskCnt, TriggerSource)
  VALUES (IFNULL(TaskGUID, UUID()), CreatorGUID, IOC_GUID, Parameters_JSON, InvestigateTime, AddedTaskCnt, TriggerSource);
  SET ReturnCode = 0;
END //

-- Keeps the COMMAND_INTERNAL_KEEPALIVE schedule task (the console's login page request) in step
-- with the IIS keep-alive setting: enabled or not, every TimeInterval seconds.
CREATE PROCEDURE sp_SyncIISKeepAliveSetting(IN IsEnable INT, IN TimeInterval INT)
BEGIN
  DECLARE enabled SMALLINT DEFAULT IF(IsEnable > 0, 1, 0);
  IF EXISTS (SELECT 1 FROM tb_ScheduleTask t WHERE t.Target = 'COMMAND_INTERNAL_KEEPALIVE') THEN
    UPDATE tb_ScheduleTask t
       SET t.Enable = IF(enabled = 0, 0, IF(t.Enable = 0, 1, t.Enable)),
           t.FrequencyRange = TimeInterval, t.LastUpdateUTCTime = UTC_TIMESTAMP(3)
     WHERE t.Target = 'COMMAND_INTERNAL_KEEPALIVE'
       AND (t.FrequencyRange <> TimeInterval OR (t.Enable = 0) <> (enabled = 0));
  ELSE
    INSERT INTO tb_ScheduleTask (ScheduleID, ScheduleName, ServerType, Target, Parameters, Context, FrequencyType,
                                 FrequencyRange, RetryTimes, Enable, LastUpdateUTCTime)
    SELECT IFNULL(MAX(t.ScheduleID), 0) + 1, 'IISKeepAlive', 'sCloud', 'COMMAND_INTERNAL_KEEPALIVE', '', '', 0,
           TimeInterval, 3, enabled, UTC_TIMESTAMP(3) FROM tb_ScheduleTask t;
  END IF;
  INSERT INTO tb_SystemConfiguration (Name, Value) VALUES ('IIS_KeepAlive_Enabled', IsEnable), ('IIS_KeepAlive_TimeoutInSec', TimeInterval)
    ON DUPLICATE KEY UPDATE Value = VALUES(Value);
END //

DELIMITER ;
