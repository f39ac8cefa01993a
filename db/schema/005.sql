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
