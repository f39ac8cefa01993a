-- Demo rows for the role provider's web application (scripts/start-rolemanager-web.sh --demo):
-- two console users, two roles, alice in Administrator. Re-loadable (INSERT IGNORE).
INSERT IGNORE INTO tb_Account (Guid, ID, Type, DisplayName) VALUES
  ('A11CE000-0000-0000-0000-000000000001', 'alice', 1, 'alice'),
  ('B0B00000-0000-0000-0000-000000000002', 'bob', 1, 'bob'),
  ('A0000000-0000-0000-0000-0000000000A1', 'Administrator', 2, 'Administrator'),
  ('A0000000-0000-0000-0000-0000000000A2', 'Operator', 2, 'Operator');
INSERT IGNORE INTO tb_AccountRoleRelation (AccountGuid, RoleGuid) VALUES
  ('A11CE000-0000-0000-0000-000000000001', 'A0000000-0000-0000-0000-0000000000A1');
