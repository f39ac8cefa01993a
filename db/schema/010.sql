-- 010 role provider (CALLEDOR_RoleProvider, CALLEDOR_Role) and the console accounts that 009's
-- CALLEDOR_MembershipProvider and 012 write: tb_Account holds users (Type 1) and roles (Type 2).
-- 012 reads the same objects (012.sql loads after this file).

CREATE TABLE IF NOT EXISTS tb_Account (
  Guid                   VARCHAR(36)  NOT NULL PRIMARY KEY,
  ID                     VARCHAR(64)  NOT NULL,
  Type                   INT          NOT NULL,
  DisplayName            VARCHAR(256) NOT NULL DEFAULT '',
  CreateTime             DATETIME(3)  NULL,
  CreatorGuid            VARCHAR(36)  NULL,
  CMGuid                 VARCHAR(36)  NULL,
  Category               INT          NOT NULL DEFAULT 0,
  IsDLPComplianceOfficer SMALLINT     NULL DEFAULT 0,
  Password               VARCHAR(64)  NULL,
  Email                  VARCHAR(256) NULL,
  IsActivate             TINYINT(1)   NOT NULL DEFAULT 1,
  DomainName             VARCHAR(64)  NULL,
  ADObjectGuid           VARCHAR(64)  NULL,
  ADBaseDN               VARCHAR(512) NULL,
  KEY ix_Account_ID (ID, Type)
);

CREATE TABLE IF NOT EXISTS tb_AccountRoleRelation (
  AccountGuid VARCHAR(36) NOT NULL,
  RoleGuid    VARCHAR(36) NOT NULL,
  PRIMARY KEY (AccountGuid, RoleGuid)
);

CREATE TABLE IF NOT EXISTS tb_AccountMenuRelation (
  accguid    VARCHAR(36) NOT NULL,
  menuid     VARCHAR(10) NOT NULL,
  permission INT         NOT NULL DEFAULT 0,
  PRIMARY KEY (accguid, menuid)
);

CREATE OR REPLACE VIEW v_UsersInRoles AS
  SELECT u.ID AS UserName, u.Guid AS UserGuid, r.ID AS RoleName, r.Guid AS RoleGuid
  FROM tb_AccountRoleRelation ar
  JOIN tb_Account u ON u.Guid = ar.AccountGuid
  JOIN tb_Account r ON r.Guid = ar.RoleGuid AND r.Type = 2;

-- Every console user with its role (NULL for none), read by 005's StoreProcedures (sp_GetSuperUserGuid).
CREATE OR REPLACE VIEW v_UserInfo AS
  SELECT u.Guid AS UserGuid, r.ID AS RoleName
  FROM tb_Account u
  LEFT JOIN tb_AccountRoleRelation ar ON ar.AccountGuid = u.Guid
  LEFT JOIN tb_Account r ON r.Guid = ar.RoleGuid AND r.Type = 2
  WHERE u.Type <> 2;

DELIMITER //

CREATE PROCEDURE sp_InsertUserInRole(IN Username VARCHAR(64), IN Rolename VARCHAR(64))
BEGIN
  INSERT IGNORE INTO tb_AccountRoleRelation (AccountGuid, RoleGuid)
  SELECT u.Guid, r.Guid FROM tb_Account u, tb_Account r
  WHERE u.ID = Username AND u.Type <> 2 AND r.ID = Rolename AND r.Type = 2;
END //

CREATE PROCEDURE sp_RemoveUserFromRole(IN Username VARCHAR(64), IN Rolename VARCHAR(64))
BEGIN
  DELETE ar FROM tb_AccountRoleRelation ar
  JOIN tb_Account u ON u.Guid = ar.AccountGuid
  JOIN tb_Account r ON r.Guid = ar.RoleGuid
  WHERE u.ID = Username AND r.ID = Rolename AND r.Type = 2;
END //

CREATE PROCEDURE sp_InsertNewAccountType(IN ID VARCHAR(64), IN Type INT, IN Category INT, IN DisplayName VARCHAR(256),
                                         IN CreateTime DATETIME(3), IN CreatorGuid VARCHAR(36), IN CMGuid VARCHAR(36),
                                         IN IsDLPComplianceOfficer SMALLINT)
BEGIN
  INSERT INTO tb_Account (Guid, ID, Type, DisplayName, CreateTime, CreatorGuid, CMGuid, Category, IsDLPComplianceOfficer)
  VALUES (UPPER(UUID()), ID, Type, DisplayName, CreateTime, CreatorGuid, CMGuid, Category, IsDLPComplianceOfficer);
END //

-- A role's members go back to no role; its menu rights and the role row go.
CREATE PROCEDURE sp_DeleteRole(IN RoleGuid VARCHAR(36))
BEGIN
  DELETE FROM tb_AccountRoleRelation WHERE tb_AccountRoleRelation.RoleGuid = RoleGuid;
  DELETE FROM tb_AccountMenuRelation WHERE accguid = RoleGuid;
  DELETE FROM tb_Account WHERE Guid = RoleGuid AND Type = 2;
END //

CREATE PROCEDURE sp_QueryMenuPermission(IN accguid VARCHAR(36), IN menuid VARCHAR(10))
BEGIN
  SELECT m.permission FROM tb_AccountMenuRelation m WHERE m.accguid = accguid AND m.menuid = menuid;
END //

DELIMITER ;
