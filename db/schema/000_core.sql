-- Loaded first into db_ControlManager (see db/README.md). Objects the SQL Server stand-in itself
-- relies on; the parts' tables and procedures are in their own db/schema/<part>.sql.
SELECT 1;
