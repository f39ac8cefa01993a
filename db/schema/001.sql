-- 001/002 ad-hoc query engine and saved custom views: the product tree and its access control
-- (read by the ACL joins TSQLQueryCommandCreator writes, and by 005's StoreProcedures), the saved
-- custom views, and the Entity view of the sample UIMeta.xml / AdHocQueryXSD.xsd.
-- tb_AccountResourceRelation and tb_SelectedTreeNodes are also 012's (012.sql loads after this
-- file and keeps these definitions): one row per selected node (STN_NodeGuid) for ad-hoc queries,
-- one row per widget (STN_SelectedNodes) for 012.

-- The product tree: nodes and their nested-set indexes. Type is SystemNodeType (0 root,
-- 1 folder, 2 endpoint, 3 managed server, 4 product).
CREATE TABLE IF NOT EXISTS tb_TreeNode (
  Guid       VARCHAR(36)  NOT NULL PRIMARY KEY,
  ParentGuid VARCHAR(36)  NULL,
  Type       INT          NOT NULL DEFAULT 1,
  Name       VARCHAR(256) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tb_Tree (
  Guid       VARCHAR(36) NOT NULL PRIMARY KEY,
  LeftIndex  INT         NOT NULL,
  RightIndex INT         NOT NULL
);

-- The tree nodes an account may reach (with everything below them).
CREATE TABLE IF NOT EXISTS tb_AccountResourceRelation (
  AccountGuid  VARCHAR(36) NOT NULL,
  ResourceGuid VARCHAR(36) NOT NULL,
  Permission   INT         NOT NULL DEFAULT 0,
  PRIMARY KEY (AccountGuid, ResourceGuid)
);

CREATE TABLE IF NOT EXISTS tb_SelectedTreeNodes (
  STN_ID            INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
  STN_NodeGuid      VARCHAR(36)  NULL,
  STN_ReferenceKey  VARCHAR(256) NOT NULL,
  STN_AccountGuid   VARCHAR(64)  NOT NULL DEFAULT '',
  STN_SelectedNodes LONGTEXT     NULL,
  KEY ix_SelectedTreeNodes_Key (STN_ReferenceKey)
);

-- Resources under access control (saved custom views): owner, share flag, and per account the
-- ResourceACLPermissionType bits (1 read, 2 write, 4 delete).
CREATE TABLE IF NOT EXISTS tb_ACL_Resource (
  ACLR_ResourceGuid VARCHAR(36) NOT NULL PRIMARY KEY,
  ACLR_Type         INT         NOT NULL,
  ACLR_OwnerGuid    VARCHAR(36) NOT NULL,
  ACLR_Shared       TINYINT(1)  NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tb_ACL_ResourcePermission (
  ACLP_AccountGuid  VARCHAR(36) NOT NULL,
  ACLP_ResourceGuid VARCHAR(36) NOT NULL,
  ACLP_Permission   INT         NOT NULL,
  PRIMARY KEY (ACLP_AccountGuid, ACLP_ResourceGuid)
);

-- Saved custom views (ad-hoc query profiles). CV_Protected: registered for access control (saved);
-- an unprotected view is a working copy.
CREATE TABLE IF NOT EXISTS tb_CustomViews (
  CV_ID           VARCHAR(36)   NOT NULL PRIMARY KEY,
  CV_UserGuid     VARCHAR(36)   NOT NULL,
  CV_BasedViewID  VARCHAR(256)  NOT NULL,
  CV_Name         VARCHAR(256)  NOT NULL DEFAULT '',
  CV_Description  VARCHAR(1024) NOT NULL DEFAULT '',
  CV_Protected    TINYINT(1)    NOT NULL DEFAULT 0,
  CV_ViewType     INT           NOT NULL DEFAULT 0,
  CV_CALLEDOROnly TINYINT(1)    NULL,
  CV_ReferenceKey VARCHAR(256)  NULL,
  CV_FunctionType INT           NULL,
  CV_TargetType   INT           NULL,
  CV_LastModified DATETIME(3)   NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE IF NOT EXISTS tb_SelectedFieldSequences (
  SFS_ViewID   VARCHAR(36)  NOT NULL,
  SFS_FieldID  VARCHAR(256) NOT NULL,
  SFS_Sequence INT          NOT NULL,
  PRIMARY KEY (SFS_ViewID, SFS_Sequence)
);

-- CC_Value: the values as QueryCriteriaValueCodec stores them; CC_ValueType FieldType, CC_Type
-- CriterionType, CC_MatchCondition 1 AND / 0 OR.
CREATE TABLE IF NOT EXISTS tb_CustomCriterions (
  CC_Seq            INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CC_ID             VARCHAR(36)  NOT NULL,
  CC_ViewID         VARCHAR(36)  NOT NULL,
  CC_FieldID        VARCHAR(256) NOT NULL,
  CC_OperatorID     VARCHAR(64)  NOT NULL,
  CC_Value          LONGTEXT     NOT NULL,
  CC_ValueType      INT          NOT NULL DEFAULT 0,
  CC_MatchCondition TINYINT(1)   NOT NULL DEFAULT 1,
  CC_Type           INT          NOT NULL DEFAULT 0,
  KEY ix_CustomCriterions_View (CC_ViewID)
);

-- The Entity view of the sample UIMeta.xml: endpoints (tree nodes of type 2) and their IPv4
-- addresses by octet, which OP_RANGE_INCLUDE reads.
CREATE TABLE IF NOT EXISTS tb_EntityInfo (
  EntityID         VARCHAR(36)  NOT NULL PRIMARY KEY,
  HostName         VARCHAR(256) NOT NULL DEFAULT '',
  IPAddress        VARCHAR(64)  NOT NULL DEFAULT '',
  ConnectionStatus INT          NOT NULL DEFAULT 0,
  LastSeen         DATETIME(3)  NULL
);

CREATE TABLE IF NOT EXISTS tb_EntityIPAddress (
  EntityID    VARCHAR(36) NOT NULL,
  FirstOctet  INT         NOT NULL,
  SecondOctet INT         NOT NULL,
  ThirdOctet  INT         NOT NULL,
  FourthOctet INT         NOT NULL,
  KEY ix_EntityIPAddress (FirstOctet, SecondOctet, ThirdOctet, FourthOctet)
);

DELIMITER //

-- 1 when the nodes selected under the reference key include the root: no access join needed.
CREATE FUNCTION fn_IsSelectAll(RefKey VARCHAR(256)) RETURNS INT
  READS SQL DATA
BEGIN
  RETURN EXISTS (SELECT 1 FROM tb_SelectedTreeNodes s JOIN tb_TreeNode n ON n.Guid = s.STN_NodeGuid
                 WHERE s.STN_ReferenceKey = RefKey AND n.Type = 0);
END //

-- 1 when the account may reach the root node.
CREATE FUNCTION fn_IsAccessRoot(UserGuid VARCHAR(36)) RETURNS INT
  READS SQL DATA
BEGIN
  RETURN EXISTS (SELECT 1 FROM tb_AccountResourceRelation r JOIN tb_TreeNode n ON n.Guid = r.ResourceGuid
                 WHERE r.AccountGuid = UserGuid AND n.Type = 0);
END //

-- Table-valued: the endpoint and product nodes (types 2, 4) below the nodes the account may reach,
-- and when a reference key is given, below the nodes selected under it too.
CREATE PROCEDURE fn_ACL_GetAccessibleNodes(IN ReferenceKey VARCHAR(256), IN UserGuid VARCHAR(36))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS fn_ACL_GetAccessibleNodes;
  CREATE TEMPORARY TABLE fn_ACL_GetAccessibleNodes AS
    SELECT DISTINCT n.Guid AS Guid
    FROM tb_AccountResourceRelation r
    JOIN tb_Tree a ON a.Guid = r.ResourceGuid
    JOIN tb_Tree t ON t.LeftIndex >= a.LeftIndex AND t.RightIndex <= a.RightIndex
    JOIN tb_TreeNode n ON n.Guid = t.Guid AND n.Type IN (2, 4)
    WHERE r.AccountGuid = UserGuid
      AND (ReferenceKey IS NULL OR EXISTS (
            SELECT 1 FROM tb_SelectedTreeNodes s JOIN tb_Tree st ON st.Guid = s.STN_NodeGuid
            WHERE s.STN_ReferenceKey = ReferenceKey
              AND t.LeftIndex >= st.LeftIndex AND t.RightIndex <= st.RightIndex));
END //

-- Widget forms: the user's own selection (UserSelection 1) or all the account reaches, all
-- endpoints and products or the products (servers) only.
CREATE PROCEDURE fn_ACL_GetAccessibleNodesWidgetAll(IN UserSelection INT, IN AccountGuid VARCHAR(36), IN ReferenceKey VARCHAR(256))
BEGIN
  CALL fn_ACL_GetAccessibleNodes(IF(UserSelection = 1, ReferenceKey, NULL), AccountGuid);
  DROP TEMPORARY TABLE IF EXISTS fn_ACL_GetAccessibleNodesWidgetAll;
  CREATE TEMPORARY TABLE fn_ACL_GetAccessibleNodesWidgetAll AS SELECT Guid FROM fn_ACL_GetAccessibleNodes;
END //

CREATE PROCEDURE fn_ACL_GetAccessibleNodesWidgetServerOnly(IN UserSelection INT, IN AccountGuid VARCHAR(36), IN ReferenceKey VARCHAR(256))
BEGIN
  CALL fn_ACL_GetAccessibleNodes(IF(UserSelection = 1, ReferenceKey, NULL), AccountGuid);
  DROP TEMPORARY TABLE IF EXISTS fn_ACL_GetAccessibleNodesWidgetServerOnly;
  CREATE TEMPORARY TABLE fn_ACL_GetAccessibleNodesWidgetServerOnly AS
    SELECT a.Guid FROM fn_ACL_GetAccessibleNodes a JOIN tb_TreeNode n ON n.Guid = a.Guid AND n.Type = 4;
END //

-- Access control of resources.
CREATE PROCEDURE sp_ACL_RegisterResource(IN UserGuid VARCHAR(36), IN ResGuid VARCHAR(36), IN ResType INT, IN Permission INT)
BEGIN
  INSERT INTO tb_ACL_Resource (ACLR_ResourceGuid, ACLR_Type, ACLR_OwnerGuid) VALUES (ResGuid, ResType, UserGuid)
    ON DUPLICATE KEY UPDATE ACLR_Type = ResType, ACLR_OwnerGuid = UserGuid;
  INSERT INTO tb_ACL_ResourcePermission (ACLP_AccountGuid, ACLP_ResourceGuid, ACLP_Permission) VALUES (UserGuid, ResGuid, Permission)
    ON DUPLICATE KEY UPDATE ACLP_Permission = Permission;
END //

CREATE PROCEDURE sp_ACL_UnregisterResource(IN UserGuid VARCHAR(36), IN ResGuid VARCHAR(36), IN ResType INT)
BEGIN
  DELETE FROM tb_ACL_ResourcePermission WHERE ACLP_ResourceGuid = ResGuid;
  DELETE FROM tb_ACL_Resource WHERE ACLR_ResourceGuid = ResGuid AND ACLR_Type = ResType;
END //

-- 1 when the account holds every asked permission bit on the resource, when a shared resource is
-- asked for reading, or when the resource is not under access control; else 0.
CREATE PROCEDURE sp_ACL_IsResourceAccessible(IN AccountGuid VARCHAR(36), IN ResourceGuid VARCHAR(36), IN Permission INT)
BEGIN
  DECLARE isAccessible INT;
  SELECT CASE
      WHEN NOT EXISTS (SELECT 1 FROM tb_ACL_Resource WHERE ACLR_ResourceGuid = ResourceGuid) THEN 1
      WHEN EXISTS (SELECT 1 FROM tb_ACL_ResourcePermission WHERE ACLP_AccountGuid = AccountGuid
                   AND ACLP_ResourceGuid = ResourceGuid AND (ACLP_Permission & Permission) = Permission) THEN 1
      WHEN Permission = 1 AND EXISTS (SELECT 1 FROM tb_ACL_Resource WHERE ACLR_ResourceGuid = ResourceGuid AND ACLR_Shared = 1) THEN 1
      ELSE 0 END INTO isAccessible;
  SELECT isAccessible;
END //

CREATE PROCEDURE sp_ACL_ShareUnShareAdHocQueryProfile(IN ResGuid VARCHAR(36), IN ShareUnShare INT)
BEGIN
  UPDATE tb_ACL_Resource SET ACLR_Shared = ShareUnShare WHERE ACLR_ResourceGuid = ResGuid;
END //

-- Custom views.
CREATE PROCEDURE sp_IsSavedCustomView(IN ResourceGuid VARCHAR(36), IN Type INT)
BEGIN
  DECLARE saved INT;
  SELECT COUNT(*) INTO saved FROM tb_ACL_Resource r WHERE r.ACLR_ResourceGuid = ResourceGuid AND r.ACLR_Type = Type;
  SELECT saved;
END //

CREATE PROCEDURE sp_InsertCustomView(IN ResGuid VARCHAR(36), IN UserGuid VARCHAR(36), IN BasedViewID VARCHAR(256),
    IN PolicyName VARCHAR(256), IN Description VARCHAR(1024), IN Protected INT, IN ViewType INT,
    IN calledorOnly INT, IN referenceKey VARCHAR(256), IN functionType INT, IN targetType INT)
BEGIN
  INSERT INTO tb_CustomViews (CV_ID, CV_UserGuid, CV_BasedViewID, CV_Name, CV_Description, CV_Protected,
      CV_ViewType, CV_CALLEDOROnly, CV_ReferenceKey, CV_FunctionType, CV_TargetType)
  VALUES (ResGuid, UserGuid, BasedViewID, PolicyName, IFNULL(Description, ''), Protected,
      ViewType, calledorOnly, referenceKey, functionType, targetType);
END //

CREATE PROCEDURE sp_UpdateCustomView(IN ResGuid VARCHAR(36), IN BasedViewID VARCHAR(256), IN PolicyName VARCHAR(256),
    IN Description VARCHAR(1024), IN ViewType INT, IN calledorOnly INT)
BEGIN
  UPDATE tb_CustomViews SET CV_BasedViewID = BasedViewID, CV_Name = PolicyName, CV_Description = IFNULL(Description, ''),
      CV_ViewType = ViewType, CV_CALLEDOROnly = calledorOnly, CV_LastModified = CURRENT_TIMESTAMP(3)
  WHERE CV_ID = ResGuid;
END //

CREATE PROCEDURE sp_GetCustomViewByID(IN id VARCHAR(36))
BEGIN
  SELECT CV_ID, CV_UserGuid, CV_BasedViewID, CV_Name, CV_Description, CV_Protected, CV_ViewType,
         CV_CALLEDOROnly, CV_ReferenceKey, CV_FunctionType, CV_TargetType
  FROM tb_CustomViews WHERE CV_ID = id;
END //

CREATE PROCEDURE sp_InsertSelectedFieldSequence(IN SeqViewID VARCHAR(36), IN SeqFieldID VARCHAR(256), IN Sequence INT)
BEGIN
  INSERT INTO tb_SelectedFieldSequences (SFS_ViewID, SFS_FieldID, SFS_Sequence) VALUES (SeqViewID, SeqFieldID, Sequence);
END //

CREATE PROCEDURE sp_GetSelectedFieldByCustomViewID(IN id VARCHAR(36))
BEGIN
  SELECT SFS_FieldID FROM tb_SelectedFieldSequences WHERE SFS_ViewID = id ORDER BY SFS_Sequence;
END //

CREATE PROCEDURE sp_DeleteSelectedSequenceByCustomViewID(IN ResGuid VARCHAR(36))
BEGIN
  DELETE FROM tb_SelectedFieldSequences WHERE SFS_ViewID = ResGuid;
END //

CREATE PROCEDURE sp_InsertCustomCriterion(IN CritGuid VARCHAR(36), IN CritViewID VARCHAR(36), IN CritFieldID VARCHAR(256),
    IN CritOperatorID VARCHAR(64), IN Value LONGTEXT, IN ValueType INT, IN MatchCondition INT, IN CritType INT)
BEGIN
  INSERT INTO tb_CustomCriterions (CC_ID, CC_ViewID, CC_FieldID, CC_OperatorID, CC_Value, CC_ValueType, CC_MatchCondition, CC_Type)
  VALUES (CritGuid, CritViewID, CritFieldID, CritOperatorID, IFNULL(Value, ''), ValueType, MatchCondition, CritType);
END //

CREATE PROCEDURE sp_GetCustomCriteriaByCustomViewID(IN id VARCHAR(36))
BEGIN
  SELECT CC_ID, CC_FieldID, CC_OperatorID, CC_Value, CC_ValueType, CC_MatchCondition, CC_Type
  FROM tb_CustomCriterions WHERE CC_ViewID = id ORDER BY CC_Seq;
END //

-- Also drops the nodes Machine_Wizard criteria kept under their own guids.
CREATE PROCEDURE sp_DeleteCriteriaByCustomViewID(IN ResGuid VARCHAR(36))
BEGIN
  DELETE s FROM tb_SelectedTreeNodes s JOIN tb_CustomCriterions c ON c.CC_ID = s.STN_ReferenceKey WHERE c.CC_ViewID = ResGuid;
  DELETE FROM tb_CustomCriterions WHERE CC_ViewID = ResGuid;
END //

-- unsaveOnly 1 deletes the view only when it is a working copy (not protected).
CREATE PROCEDURE sp_DeleteCustomViewByGuid(IN id VARCHAR(36), IN unsaveOnly INT)
proc: BEGIN
  IF unsaveOnly = 1 AND EXISTS (SELECT 1 FROM tb_CustomViews WHERE CV_ID = id AND CV_Protected = 1) THEN
    LEAVE proc;
  END IF;
  CALL sp_DeleteCriteriaByCustomViewID(id);
  DELETE FROM tb_SelectedFieldSequences WHERE SFS_ViewID = id;
  DELETE FROM tb_CustomViews WHERE CV_ID = id;
END //

DELIMITER ;
