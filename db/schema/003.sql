-- 003 endpoint-server inventory (OSCEServerDataWrapper) and the post-install AD sync status
-- (PostInstallADUtility). tb_SystemConfiguration is shared with 011 (011.sql keeps this definition).

-- The client inventory of each endpoint server setting, refilled per SettingID. GUID: the client's
-- directory object GUID; PATTERNLUT: last pattern update; VDI: 1 for a virtual desktop.
CREATE TABLE IF NOT EXISTS tb_ADComputerOfOSCE (
  GUID           VARCHAR(64)  NOT NULL,
  ENGINE         VARCHAR(64)  NULL,
  PATTERN        VARCHAR(64)  NULL,
  PATTERNLUT     DATETIME(3)  NULL,
  PROGRAMVERSION VARCHAR(64)  NULL,
  VDI            INT          NOT NULL DEFAULT 0,
  SETTINGID      INT          NOT NULL,
  PRIMARY KEY (SETTINGID, GUID)
);

-- Directory service settings: ServerType 1 = OU and machine sync, 4 = AD user sync; FailType 0 when
-- the last sync succeeded; LastUpdateTime of the last sync.
CREATE TABLE IF NOT EXISTS tb_ADServiceSetting (
  SettingID      INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ServerType     INT          NOT NULL,
  ServerURL      VARCHAR(512) NOT NULL DEFAULT '',
  IsEnable       TINYINT(1)   NOT NULL DEFAULT 1,
  FailType       INT          NULL,
  LastUpdateTime DATETIME(3)  NULL
);

CREATE TABLE IF NOT EXISTS tb_SystemConfiguration (
  Name  VARCHAR(256) NOT NULL PRIMARY KEY,
  Value LONGTEXT     NULL
);
