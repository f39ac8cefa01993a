-- Loaded first into db_ControlManager (see db/README.md). Objects the SQL Server stand-in itself
-- relies on; the parts' tables and procedures are in their own db/schema/<part>.sql.

DELIMITER //

-- SqlBulkCopy asks for the collation of each column of the destination table, in column order
-- (exec ..sp_tablecollations_100 N'[dbo].[table]'); text columns carry the collation the
-- stand-in announces at login, others none.
CREATE PROCEDURE sp_tablecollations_100(IN object VARCHAR(776))
BEGIN
  DECLARE tableName VARCHAR(776) DEFAULT
    REPLACE(REPLACE(REPLACE(SUBSTRING_INDEX(object, '.', -1), '[', ''), ']', ''), '`', '');
  SELECT CAST(c.ORDINAL_POSITION AS SIGNED) AS colid,
         c.COLUMN_NAME AS name,
         CAST(NULL AS BINARY(5)) AS tds_collation_100,
         CASE WHEN c.CHARACTER_SET_NAME IS NULL THEN NULL ELSE 'SQL_Latin1_General_CP1_CI_AS' END AS collation_name
  FROM information_schema.COLUMNS c
  WHERE c.TABLE_SCHEMA = DATABASE() AND c.TABLE_NAME = tableName
  ORDER BY c.ORDINAL_POSITION;
END //

DELIMITER ;
