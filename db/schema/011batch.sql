-- sCloudProcessor offline-batch jobs: suspicious-object sync with the hub, scan-engine
-- import, product profile merge and global retro scan. MariaDB form of the T-SQL objects, see
-- db/README.md. tb_SystemInfo, tb_SystemConfiguration and tb_ProcessInfo are shared with the rest
-- of sCloudProcessor (db/schema/011.sql); they are created here only if that file has not.

CREATE TABLE IF NOT EXISTS tb_SystemInfo (
  SYS_SystemID VARCHAR(36) NOT NULL,
  SYS_SystemID_Guid CHAR(36) NOT NULL,
  PRIMARY KEY (SYS_SystemID)
);

CREATE TABLE IF NOT EXISTS tb_SystemConfiguration (
  Name VARCHAR(128) NOT NULL,
  Value LONGTEXT NULL,
  PRIMARY KEY (Name)
);

CREATE TABLE IF NOT EXISTS tb_ProcessInfo (
  PI_Name VARCHAR(64) NOT NULL,
  PI_ListenPort INT NULL,
  PRIMARY KEY (PI_Name)
);

SET @sysGuid = UUID();
INSERT INTO tb_SystemInfo (SYS_SystemID, SYS_SystemID_Guid)
  SELECT @sysGuid, @sysGuid FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM tb_SystemInfo);

-- Whitelist sync state (unfilled, syncing, unhandled, performed) and the console's install
-- folder, under which TempProfiles, ProductClass, TempProfileBackup and WebUI live.
INSERT INTO tb_SystemConfiguration (Name, Value)
  SELECT 'm_strCalledorSoDist_edgeWhitelistSyncState', 'unfilled' FROM DUAL
  WHERE NOT EXISTS (SELECT 1 FROM tb_SystemConfiguration WHERE Name = 'm_strCalledorSoDist_edgeWhitelistSyncState');
INSERT INTO tb_SystemConfiguration (Name, Value)
  SELECT 'm_strTMS_InstallPath', './' FROM DUAL
  WHERE NOT EXISTS (SELECT 1 FROM tb_SystemConfiguration WHERE Name = 'm_strTMS_InstallPath');

-- Suspicious objects. SLF_Type 4 = file SHA-1; SO_Status 2 = reported clean; SO_SourceType
-- 2 = local (scan-engine import), 3 = the hub; ScanAction 0 = pass.
CREATE TABLE tb_SuspiciousObjects (
  SO_ID INT NOT NULL AUTO_INCREMENT,
  SLF_Type INT NOT NULL,
  SLF_Data VARCHAR(2048) NOT NULL,
  SLF_Key VARCHAR(256) NULL,
  SLF_RiskLevel INT NULL,
  SO_FilterCRC VARCHAR(10) NULL,
  SO_Status INT NULL,
  SO_SourceType INT NOT NULL,
  ScanAction INT NULL,
  UserDefinedNotes VARCHAR(2048) NULL,
  SLF_URLCorrelationKey VARCHAR(64) NULL,
  SO_ExpiredUTC DATETIME(3) NULL,
  SO_LastUpdateUTC DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (SO_ID),
  KEY IX_SO_TypeData (SLF_Type, SLF_Data(255))
);

-- Local additions waiting to be pushed to the hub.
CREATE TABLE tb_BlacklistRestJournal (
  JR_ID INT NOT NULL AUTO_INCREMENT,
  JR_Action VARCHAR(16) NOT NULL,
  SLF_Type INT NOT NULL,
  SLF_Data VARCHAR(2048) NOT NULL,
  ScanAction INT NULL,
  UserDefinedNotes VARCHAR(2048) NULL,
  JR_Pushed TINYINT(1) NOT NULL DEFAULT 0,
  JR_CreatedUTC DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (JR_ID)
);

DELIMITER //
CREATE PROCEDURE sp_AddNewSODefinition(IN Data VARCHAR(2048), IN FilterCRC VARCHAR(10), IN Type INT,
    IN Status INT, IN SourceType INT, IN ScanAction INT, IN Notes VARCHAR(2048),
    IN URLCorrelationKey VARCHAR(64), OUT ReturnCode INT)
proc: BEGIN
  IF Data IS NULL OR Data = '' THEN
    SET ReturnCode = 1;
    LEAVE proc;
  END IF;
  IF EXISTS (SELECT 1 FROM tb_SuspiciousObjects s WHERE s.SLF_Type = Type AND s.SLF_Data = Data) THEN
    UPDATE tb_SuspiciousObjects s
      SET s.SO_FilterCRC = FilterCRC, s.SO_Status = Status, s.SO_SourceType = SourceType,
          s.ScanAction = ScanAction, s.UserDefinedNotes = Notes,
          s.SLF_URLCorrelationKey = NULLIF(URLCorrelationKey, ''), s.SO_LastUpdateUTC = UTC_TIMESTAMP(3)
      WHERE s.SLF_Type = Type AND s.SLF_Data = Data;
  ELSE
    INSERT INTO tb_SuspiciousObjects (SLF_Type, SLF_Data, SO_FilterCRC, SO_Status, SO_SourceType,
        ScanAction, UserDefinedNotes, SLF_URLCorrelationKey)
      VALUES (Type, Data, FilterCRC, Status, SourceType, ScanAction, Notes, NULLIF(URLCorrelationKey, ''));
  END IF;
  IF SourceType = 2 THEN
    INSERT INTO tb_BlacklistRestJournal (JR_Action, SLF_Type, SLF_Data, ScanAction, UserDefinedNotes)
      VALUES ('add', Type, Data, ScanAction, Notes);
  END IF;
  SET ReturnCode = 0;
END //

-- Hands out the journal rows not pushed yet, as the REPORT elements of the push XML.
CREATE PROCEDURE sp_GetBlacklistRestJournal()
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmp_BlacklistPush;
  CREATE TEMPORARY TABLE tmp_BlacklistPush AS
    SELECT JR_ID FROM tb_BlacklistRestJournal WHERE JR_Pushed = 0;
  UPDATE tb_BlacklistRestJournal j SET j.JR_Pushed = 1
    WHERE j.JR_ID IN (SELECT t.JR_ID FROM tmp_BlacklistPush t);
  SELECT j.JR_ID AS ID, j.JR_Action AS Action, j.SLF_Type AS Type, j.SLF_Data AS Data,
         j.ScanAction AS ScanAction, j.UserDefinedNotes AS Note
    FROM tb_BlacklistRestJournal j
    WHERE j.JR_ID IN (SELECT t.JR_ID FROM tmp_BlacklistPush t)
    ORDER BY j.JR_ID;
  DROP TEMPORARY TABLE tmp_BlacklistPush;
END //
DELIMITER ;

-- Whitelist from the hub: pages are bulk-copied into the staging view, which the switch copies
-- into the live table once the whole list has arrived and been handled.
CREATE TABLE tb_WhitelistForSoDist (
  WL_ID INT NOT NULL AUTO_INCREMENT,
  SLF_Type INT NOT NULL,
  SLF_Data VARCHAR(2048) NOT NULL,
  UserDefinedNotes VARCHAR(2048) NULL,
  SLF_Key VARCHAR(256) NULL,
  SLF_RiskLevel INT NULL,
  ScanAction SMALLINT NULL,
  SLF_URLCorrelationKey VARCHAR(64) NULL,
  PRIMARY KEY (WL_ID)
);

CREATE TABLE tb_WhitelistForSoDist_New (
  WL_ID INT NOT NULL AUTO_INCREMENT,
  SLF_Type INT NOT NULL,
  SLF_Data VARCHAR(2048) NOT NULL,
  UserDefinedNotes VARCHAR(2048) NULL,
  SLF_Key VARCHAR(256) NULL,
  SLF_RiskLevel INT NULL,
  ScanAction SMALLINT NULL,
  SLF_URLCorrelationKey VARCHAR(64) NULL,
  PRIMARY KEY (WL_ID)
);

CREATE VIEW v_WhitelistForSoDist AS
  SELECT SLF_Type, SLF_Data, UserDefinedNotes, SLF_Key, SLF_RiskLevel, ScanAction, SLF_URLCorrelationKey
  FROM tb_WhitelistForSoDist;

CREATE VIEW v_WhitelistForSoDist_New AS
  SELECT SLF_Type, SLF_Data, UserDefinedNotes, SLF_Key, SLF_RiskLevel, ScanAction, SLF_URLCorrelationKey
  FROM tb_WhitelistForSoDist_New;

DELIMITER //
CREATE PROCEDURE sp_SwitchView_ForWhitelistDist()
BEGIN
  START TRANSACTION;
  DELETE FROM tb_WhitelistForSoDist;
  INSERT INTO tb_WhitelistForSoDist (SLF_Type, SLF_Data, UserDefinedNotes, SLF_Key, SLF_RiskLevel, ScanAction, SLF_URLCorrelationKey)
    SELECT SLF_Type, SLF_Data, UserDefinedNotes, SLF_Key, SLF_RiskLevel, ScanAction, SLF_URLCorrelationKey
    FROM tb_WhitelistForSoDist_New ORDER BY WL_ID;
  COMMIT;
END //

CREATE PROCEDURE sp_CleanTempTable_ForWhitelistDist()
BEGIN
  DELETE FROM tb_WhitelistForSoDist_New;
END //
DELIMITER ;

-- Localised names of the console's objects (category, ID map and symbolic name, per language).
CREATE TABLE IF NOT EXISTS L10nCALLEDOR (
  id INT NOT NULL AUTO_INCREMENT,
  category INT NOT NULL,
  idmap INT NULL,
  symbolic VARCHAR(128) NOT NULL,
  displayname VARCHAR(2048) NULL,
  lang VARCHAR(16) NULL,
  PRIMARY KEY (id),
  KEY IX_L10n (category, symbolic)
);

DELIMITER //
-- Registers a product type (category 84) under its ID map, or renames it.
CREATE PROCEDURE sp_InsertProductTypeIntoTMCML10N(IN cat INT, IN idmap INT, IN sym VARCHAR(128), IN displayName VARCHAR(2048))
BEGIN
  IF EXISTS (SELECT 1 FROM L10nCALLEDOR l WHERE l.category = cat AND l.symbolic = sym AND l.lang IS NULL) THEN
    UPDATE L10nCALLEDOR l SET l.idmap = idmap, l.displayname = displayName
      WHERE l.category = cat AND l.symbolic = sym AND l.lang IS NULL;
  ELSE
    INSERT INTO L10nCALLEDOR (category, idmap, symbolic, displayname, lang) VALUES (cat, idmap, sym, displayName, NULL);
  END IF;
END //
DELIMITER ;

-- Global retro scan: the registered sandbox servers, the scan user they are aggregated under,
-- and the scan requests (Status 1 requested, 2 report retrieved). Kept by the
-- GlobalRetroScanController stand-in (stubs/GlobalRetroScanController).
CREATE TABLE tb_GlobalRetroScanServer (
  ServerGuid VARCHAR(36) NOT NULL,
  AggregatedGuid VARCHAR(36) NULL,
  PRIMARY KEY (ServerGuid)
);

CREATE TABLE tb_GlobalRetroScanUser (
  UserID VARCHAR(36) NOT NULL,
  CreatedUTC DATETIME(3) NOT NULL,
  PRIMARY KEY (UserID)
);

CREATE TABLE tb_GlobalRetroScanTask (
  TaskID INT NOT NULL AUTO_INCREMENT,
  ServerGuid VARCHAR(36) NOT NULL,
  Status INT NOT NULL,
  RequestUTC DATETIME(3) NOT NULL,
  ReportUTC DATETIME(3) NULL,
  PRIMARY KEY (TaskID)
);
