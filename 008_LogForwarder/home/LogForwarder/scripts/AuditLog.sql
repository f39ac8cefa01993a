SELECT TOP 500 LogID, LogTime AS TimeStamp, UserName, SourceIP, Action, Result
FROM dbo.tb_AuditLog WITH (NOLOCK)
WHERE LogID > {0}
ORDER BY LogID
