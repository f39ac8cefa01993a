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

-- The OU and computer tree of a directory setting (ADServerDataWrapper.UpdateDatabases), one pair
-- of tables per suffix the caller names; here the suffix 1. Type 1 = OU or container, 2 = computer;
-- DN and DomainName hold the text NULL where they do not apply. The tree gives each OU's
-- nested-set span.
CREATE TABLE IF NOT EXISTS tb_AD_OuComputerRelation_1 (
  GUID       VARCHAR(64)   NOT NULL,
  ParentGUID VARCHAR(64)   NOT NULL,
  Name       NVARCHAR(64)  NOT NULL,
  Type       INT           NOT NULL,
  DN         NVARCHAR(1024) NULL,
  DomainName NVARCHAR(64)  NULL
);

CREATE TABLE IF NOT EXISTS tb_AD_OuTree_1 (
  Guid       VARCHAR(64)   NOT NULL,
  LeftIndex  INT           NOT NULL,
  RightIndex INT           NOT NULL
);
