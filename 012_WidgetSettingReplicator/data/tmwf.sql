-- The widget framework's SQLite database (tmwf.db) in its plainest form: the tables the
-- replicator reads and writes, and one account with one widget.
CREATE TABLE users (id INTEGER PRIMARY KEY AUTOINCREMENT, email TEXT, pass TEXT, data TEXT, cdata TEXT,
                    udata TEXT, pdata TEXT, lang TEXT, theme TEXT);
CREATE TABLE userdata (uid INTEGER, wid TEXT, modname TEXT, data TEXT, pid INTEGER, widget_key TEXT, param TEXT);
CREATE TABLE serverlist (owner INTEGER, deleted INTEGER, lastcheck INTEGER, name TEXT, hostinfo TEXT, guid TEXT);
CREATE TABLE proxylist (owner INTEGER, deleted INTEGER, lastcheck INTEGER, name TEXT, hostinfo TEXT);
INSERT INTO users (email, pass, data, lang, theme) VALUES ('admin', '', '{"tabs":1}', 'en', 'default');
INSERT INTO userdata (uid, wid, modname, data, pid, widget_key, param)
  VALUES (1, 'w1', 'summary', '"{\"lang\":\"en\",\"scope\":{\"scopes\":\"[\\\"5D1E4F1A-2B3C-4D5E-8F90-A1B2C3D4E5F6\\\"]\"}}"', 1, 'summary', '');
