-- Demo rows for sCloudProcessor (scripts/start-scloudprocessor.sh --demo): one product server, a
-- policy deployed to it, a parent policy with a child, a policy type to re-sort, one schedule task
-- per command (the proxy task's Password encrypted with EncryptDecrypt.NewEncryptStr, URL-encoded)
-- and a DDES retro-scan queue. Re-loadable (INSERT IGNORE).
INSERT IGNORE INTO tb_server_list (ServerID, DisplayName, ServerType, Host, Protocol, Port, UserID, Password, PluginServiceID)
VALUES ('SRV-DEMO-1', 'Demo product server', 0, '127.0.0.1', 'https', '4343', 'admin', 'secret', 'PLS-1');

INSERT IGNORE INTO tb_Policy (ID, PolicyID, PolicyKind, DisplayName, ProductID, PolicyType, Settings, ManagedSettings, Priority, IsActivated, RepeatCycleInMins)
VALUES (1, 'POL-DEMO-1', 1, 'Demo policy', 'PROD-A', 'AntiMalware', '{"scan":"on"}', '{}', 5, 1, 5),
       (2, 'POL-PARENT-1', 2, 'Demo parent policy', 'PROD-A', 'AntiMalware', '{"scan":"quick"}',
        '{"scan":{"Value":"full","Mode":"Inherited"}}', 9, 1, 5),
       (3, 'POL-CHILD-1', 1, 'Demo child policy', 'PROD-A', 'AntiMalware', '{"scan":"quick"}',
        '{"rtscan":{"Value":"off","Mode":"LocallyManaged"}}', 7, 1, 5);
INSERT IGNORE INTO tb_PolicyTarget (PolicyID, ServerID, TargetClients) VALUES ('POL-DEMO-1', 'SRV-DEMO-1', '*'), ('POL-CHILD-1', 'SRV-DEMO-1', '*');
INSERT IGNORE INTO tb_PolicyProfile (PolicyID, ProfileID, ParentPolicyID, ManagedSettings)
VALUES ('POL-CHILD-1', 'PRF-1', 'POL-PARENT-1', '{"rtscan":{"Value":"off","Mode":"LocallyManaged"}}');

INSERT IGNORE INTO tb_sCloudPolicySortingState (ID, PolicyType, TriggerResortFlag, RepeatCycleInSecs) VALUES (1, 'AntiMalware', 1, 3600);

INSERT IGNORE INTO tb_ScheduleTask (ScheduleID, ScheduleName, ServerType, Target, Parameters, FrequencyType, FrequencyRange, Enable) VALUES
  (101, 'CloudProcessor', 'sCloud', 'cCOMMAND_CLOUD_PROCESSOR', '', 0, 600, 1),
  (102, 'SOExceptionList', 'sCloud', 'COMMAND_READ_EXCEPTIONLIST', '', 0, 600, 1),
  (103, 'DDESTask', 'sCloud', 'COMMAND_DDES_TASK', '', 0, 600, 1),
  (104, 'SOSubscription', 'sCloud', 'COMMAND_READ_SUBSCRIPTION_TASK', '', 0, 600, 1),
  (105, 'RetroScan', 'sCloud', 'COMMAND_RETRO_SCAN', '', 0, 600, 1),
  (106, 'GlobalPolicyResorterScheduleName', 'sCloud', 'PolicyResort', 'AntiMalware', 0, 86400, 1),
  (107, 'SRV-DEMO-1', 'sadl', 'ServerProxySetting',
   'ServerGUID=SRV-DEMO-1&Password=6BUlWYio6pMojYS0hwvFa9JyoDNoV1DqLJ%2FJP%2Fp12ow%3D', 0, 3600, 1);

INSERT INTO tb_Inventory_DDES_TaskQueue (ScanCriteria, CriteriaType, ThreatContent_MD5)
VALUES ('C:\Windows\evil.exe', 1, '0cc175b9c0f1b6a831c399e269772661'), ('203.0.113.7', 3, '92eb5ffee6ae2fec3ad71c777531578f');
