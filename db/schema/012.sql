-- 012 WidgetSettingReplicator (with 009's ACLProvider): product-tree permissions of accounts and the
-- widgets' selected tree scope. Accounts, roles and v_UsersInRoles are in 010.sql.

CREATE TABLE IF NOT EXISTS tb_AccountResourceRelation (
  AccountGuid  VARCHAR(36) NOT NULL,
  ResourceGuid VARCHAR(36) NOT NULL,
  Permission   INT         NOT NULL DEFAULT 0,
  PRIMARY KEY (AccountGuid, ResourceGuid)
);

-- One row per widget of an account: STN_ReferenceKey is "<account name>!!<widget id>", the nodes a
-- comma-separated list of tree node GUIDs.
CREATE TABLE IF NOT EXISTS tb_SelectedTreeNodes (
  STN_ReferenceKey  VARCHAR(256) NOT NULL PRIMARY KEY,
  STN_AccountGuid   VARCHAR(64)  NOT NULL DEFAULT '',
  STN_SelectedNodes LONGTEXT     NULL
);

DELIMITER //

CREATE PROCEDURE sp_InsertSelectedWidgetTreeNodes(IN SelectedNodes LONGTEXT, IN ReferenceKey VARCHAR(256), IN TargetAccountGUID VARCHAR(64))
BEGIN
  DELETE FROM tb_SelectedTreeNodes WHERE STN_ReferenceKey = ReferenceKey;
  INSERT INTO tb_SelectedTreeNodes (STN_ReferenceKey, STN_AccountGuid, STN_SelectedNodes)
  VALUES (ReferenceKey, TargetAccountGUID, SelectedNodes);
END //

DELIMITER ;
