-- 008 LogForwarder: the log tables its events.ini scripts read (LogForwarder/scripts/*.sql).
CREATE TABLE tb_AuditLog (
  LogID INT AUTO_INCREMENT PRIMARY KEY,
  LogTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  UserName VARCHAR(256) NULL,
  SourceIP VARCHAR(64) NULL,
  Action VARCHAR(512) NULL,
  Result INT NULL
);

CREATE TABLE tb_SystemEventLog (
  id INT AUTO_INCREMENT PRIMARY KEY,
  EventTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  ServerName VARCHAR(256) NULL,
  EventType INT NULL,
  Description VARCHAR(1024) NULL
);

INSERT INTO tb_AuditLog (LogTime, UserName, SourceIP, Action, Result) VALUES
  ('2026-01-05 08:00:00', 'root', '10.0.0.5', 'Logon', 1),
  ('2026-01-05 08:03:10', 'admin', '10.0.0.7', 'Deploy policy', 0);

INSERT INTO tb_SystemEventLog (EventTime, ServerName, EventType, Description) VALUES
  ('2026-01-05 08:01:00', 'server01', 1, 'Service started'),
  ('2026-01-05 08:05:00', 'server01', 2, 'Pattern update failed');
