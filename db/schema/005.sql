-- 005 StoreProcedures: the selected-tree-node procedures. tb_SelectedTreeNodes itself is defined in
-- 001.sql (also read by 001's ACL joins and 012), which loads before this file.

DELIMITER //

-- One row per selected node of a reference key (a saved query's criterion, a widget...).
CREATE PROCEDURE sp_InsertSelectedTreeNodes(IN nodeGuid VARCHAR(36), IN referenceKey VARCHAR(256))
BEGIN
  INSERT INTO tb_SelectedTreeNodes (STN_NodeGuid, STN_ReferenceKey) VALUES (nodeGuid, referenceKey);
END //

-- The node guids of a reference key as one comma-separated string, in the order they were
-- inserted; no row when the key has none.
CREATE PROCEDURE sp_getSelectTreeNodeGuidListByRefKey(IN refKey VARCHAR(256))
BEGIN
  SELECT GROUP_CONCAT(s.STN_NodeGuid ORDER BY s.STN_ID SEPARATOR ',') AS NodeGuidList
  FROM tb_SelectedTreeNodes s
  WHERE s.STN_ReferenceKey = refKey
  HAVING COUNT(*) > 0;
END //

DELIMITER ;

-- 005 StoreProcedures (the rest), ProcessInfoTable, MenuListBuilder and MenuFavriteWrapper.
-- tb_TreeNode and tb_AccountResourceRelation are in 001.sql; tb_Account, tb_AccountRoleRelation
-- and tb_AccountMenuRelation in 010.sql (read when the procedures run), and there too the view
-- v_UserInfo (a view needs its tables when it is created). tb_ProcessInfo is shared
-- with 011 (011batch.sql keeps this definition).

-- The console's processes: name, state, program file, listening port and host.
CREATE TABLE IF NOT EXISTS tb_ProcessInfo (
  PI_Name       VARCHAR(64)  NOT NULL PRIMARY KEY,
  PI_State      INT          NOT NULL DEFAULT 0,
  PI_FileName   VARCHAR(260) NOT NULL DEFAULT '',
  PI_ListenPort INT          NOT NULL DEFAULT 0,
  PI_HostName   VARCHAR(256) NOT NULL DEFAULT ''
);

-- UI language code of each server language code.
CREATE TABLE IF NOT EXISTS tb_UILanguage (
  UL_SrvCode VARCHAR(16) NOT NULL PRIMARY KEY,
  UL_UICode  VARCHAR(16) NOT NULL
);
INSERT INTO tb_UILanguage (UL_SrvCode, UL_UICode) VALUES
  ('ENU', 'en-US'), ('JPN', 'ja-JP'), ('DEU', 'de-DE'), ('FRA', 'fr-FR'), ('CHS', 'zh-CN'), ('CHT', 'zh-TW');

-- Notification jobs: the infection source each job reported.
CREATE TABLE IF NOT EXISTS tb_Alert_NTF_JobList (
  JobID2              VARCHAR(64)  NOT NULL PRIMARY KEY,
  VLF_InfectionSource VARCHAR(256) NULL,
  CreateTime          DATETIME(3)  NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

-- The console menu as nested sets (MenuList.xml and the plug-in menu files).
CREATE TABLE IF NOT EXISTS tb_MenuList (
  MenuId       VARCHAR(10)  NOT NULL PRIMARY KEY,
  ParentMenuId VARCHAR(10)  NOT NULL DEFAULT '',
  Title        VARCHAR(256) NOT NULL DEFAULT '',
  Link         VARCHAR(1024) NOT NULL DEFAULT '',
  Alias        VARCHAR(256) NOT NULL DEFAULT '',
  UnderBar     TINYINT(1)   NOT NULL DEFAULT 0,
  IsActive     TINYINT(1)   NOT NULL DEFAULT 1,
  IsPlugIn     INT          NOT NULL DEFAULT 0,
  LeftIndex    INT          NOT NULL,
  RightIndex   INT          NOT NULL
);

-- Each user's favourite menu links, in the order added (at most 10).
CREATE TABLE IF NOT EXISTS tb_UserFavoriteLink (
  UF_Seq    INT         NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UF_UserID CHAR(36)    NOT NULL,
  UF_MenuId VARCHAR(10) NOT NULL,
  UNIQUE KEY ux_UserFavoriteLink (UF_UserID, UF_MenuId)
);

DELIMITER //

CREATE PROCEDURE sp_ACL_DM_QueryNodeGuidByNodeType(IN NodeType INT)
BEGIN
  SELECT n.Guid FROM tb_TreeNode n WHERE n.Type = NodeType ORDER BY n.Name LIMIT 1;
END //

CREATE PROCEDURE sp_getUILangCodeBySrvCode(IN srvCodeName VARCHAR(16))
BEGIN
  SELECT UL_UICode FROM tb_UILanguage WHERE UL_SrvCode = srvCodeName;
END //

-- Table-valued: the nodes (any type) at or below those the account holds at least the given
-- permission on, without the endpoints (type 2) below managed products.
CREATE PROCEDURE fn_ACL_GetMinAccessibleNodesFilterOSCEClient(IN UserGuid VARCHAR(36), IN MinPermission INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS fn_ACL_GetMinAccessibleNodesFilterOSCEClient;
  CREATE TEMPORARY TABLE fn_ACL_GetMinAccessibleNodesFilterOSCEClient AS
    SELECT DISTINCT n.Guid AS Guid
    FROM tb_AccountResourceRelation r
    JOIN tb_Tree a ON a.Guid = r.ResourceGuid
    JOIN tb_Tree t ON t.LeftIndex >= a.LeftIndex AND t.RightIndex <= a.RightIndex
    JOIN tb_TreeNode n ON n.Guid = t.Guid
    WHERE r.AccountGuid = UserGuid AND r.Permission >= MinPermission
      AND NOT (n.Type = 2 AND EXISTS (SELECT 1 FROM tb_TreeNode p WHERE p.Guid = n.ParentGuid AND p.Type = 4));
END //

-- A user's menus under a parent (or the one menu asked for): those whose menu, or a menu above
-- it, the user is granted (tb_AccountMenuRelation). RETURN -3 when the user has no menu at all.
CREATE PROCEDURE sp_UserFavorite_GetMenu(IN userID CHAR(36), IN parentMenuId VARCHAR(10), IN menuId VARCHAR(10), OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS (SELECT 1 FROM tb_AccountMenuRelation WHERE accguid = userID AND permission > 0) THEN
    SET RETURN_VALUE = -3;
    LEAVE proc;
  END IF;
  SELECT m.MenuId, m.ParentMenuId, m.Title, m.Link, m.Alias, m.UnderBar,
         EXISTS (SELECT 1 FROM tb_UserFavoriteLink f WHERE f.UF_UserID = userID AND f.UF_MenuId = m.MenuId) AS IsFavorite
  FROM tb_MenuList m
  WHERE m.ParentMenuId = IFNULL(parentMenuId, '') AND (menuId IS NULL OR m.MenuId = menuId) AND m.IsActive = 1
    AND EXISTS (SELECT 1 FROM tb_AccountMenuRelation r JOIN tb_MenuList g ON g.MenuId = r.menuid
                WHERE r.accguid = userID AND r.permission > 0 AND g.LeftIndex <= m.LeftIndex AND g.RightIndex >= m.RightIndex)
  ORDER BY m.LeftIndex;
  SET RETURN_VALUE = 0;
END //

-- The help entries (the menus below the given one) of a menu the user is granted.
CREATE PROCEDURE sp_UserFavorite_GetHelp(IN userID CHAR(36), IN menuId VARCHAR(10), OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS (SELECT 1 FROM tb_AccountMenuRelation r JOIN tb_MenuList g ON g.MenuId = r.menuid
                 JOIN tb_MenuList m ON m.MenuId = menuId AND g.LeftIndex <= m.LeftIndex AND g.RightIndex >= m.RightIndex
                 WHERE r.accguid = userID AND r.permission > 0) THEN
    SET RETURN_VALUE = -3;
    LEAVE proc;
  END IF;
  SELECT c.MenuId, c.Title, c.Link, c.Alias
  FROM tb_MenuList m JOIN tb_MenuList c ON c.LeftIndex > m.LeftIndex AND c.RightIndex < m.RightIndex
  WHERE m.MenuId = menuId AND c.IsActive = 1
  ORDER BY c.LeftIndex;
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_UserFavorite_GetFavoriteMenu(IN userID CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SELECT m.MenuId, m.Title, m.Link, m.Alias
  FROM tb_UserFavoriteLink f JOIN tb_MenuList m ON m.MenuId = f.UF_MenuId
  WHERE f.UF_UserID = userID
  ORDER BY f.UF_Seq;
  SET RETURN_VALUE = 0;
END //

-- RETURN 0, -1 when the user has 10 links already, -2 when the link is there, -3 for a menu that
-- does not exist.
CREATE PROCEDURE sp_UserFavorite_AddLink(IN userID CHAR(36), IN menuId VARCHAR(10), OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS (SELECT 1 FROM tb_MenuList m WHERE m.MenuId = menuId) THEN
    SET RETURN_VALUE = -3;
    LEAVE proc;
  END IF;
  IF EXISTS (SELECT 1 FROM tb_UserFavoriteLink WHERE UF_UserID = userID AND UF_MenuId = menuId) THEN
    SET RETURN_VALUE = -2;
    LEAVE proc;
  END IF;
  IF (SELECT COUNT(*) FROM tb_UserFavoriteLink WHERE UF_UserID = userID) >= 10 THEN
    SET RETURN_VALUE = -1;
    LEAVE proc;
  END IF;
  INSERT INTO tb_UserFavoriteLink (UF_UserID, UF_MenuId) VALUES (userID, menuId);
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_UserFavorite_DeleteLink(IN userID CHAR(36), IN menuId VARCHAR(10), OUT RETURN_VALUE INT)
BEGIN
  DELETE FROM tb_UserFavoriteLink WHERE UF_UserID = userID AND UF_MenuId = menuId;
  SET RETURN_VALUE = 0;
END //

DELIMITER ;
