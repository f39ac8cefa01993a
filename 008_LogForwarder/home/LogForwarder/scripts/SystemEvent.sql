SELECT TOP 500 id, EventTime AS TimeStamp, ServerName, EventType, Description
FROM dbo.tb_SystemEventLog WITH (NOLOCK)
WHERE id > {0}
ORDER BY id
