// Stands in for SQL Server: one client connection. Speaks TDS 7.x (pre-login without encryption,
// LOGIN7, SQL batch, RPC, transaction manager requests, attention) and hands every statement and
// procedure call on to MariaDB through MySqlConnector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn
{
    public sealed class TdsSession
    {
        const byte PRELOGIN = 0x12, LOGIN7 = 0x10, SQLBATCH = 0x01, RPC = 0x03, ATTENTION = 0x06, BULKLOAD = 0x07,
            TRANSMGR = 0x0E, REPLY = 0x04;
        const int SpExecuteSql = 10;

        static int _nextSpid = 51;
        static long _nextTran = 1;

        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly Settings _settings;
        readonly int _spid;
        int _packetSize = 4096;
        byte _packetId;
        uint _tdsVersion = 0x74000004;
        MySqlConnection _db;
        string _loginDatabase;
        long _tranId;
        bool _fmtOnly, _browse;
        BulkLoad _pendingBulk;
        readonly TsqlRewriter _rewriter;
        readonly Dictionary<string, ProcInfo> _procs = new Dictionary<string, ProcInfo>(StringComparer.OrdinalIgnoreCase);

        public TdsSession(TcpClient client, Settings settings)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            _settings = settings;
            _spid = System.Threading.Interlocked.Increment(ref _nextSpid);
            _rewriter = new TsqlRewriter(LookupProc);
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte status;
                    byte type;
                    byte[] payload = ReadMessage(out type, out status);
                    if (payload == null) break;
                    // Only an open transaction, autocommit and the database are reset; SQL
                    // Server's reset also clears the rest of the session, such as SET options and
                    // temporary tables.
                    if ((status & 0x08) != 0 || (status & 0x10) != 0) ResetConnection((status & 0x10) != 0);
                    try
                    {
                        switch (type)
                        {
                            case PRELOGIN: PreLogin(); continue;
                            case LOGIN7: if (!Login(payload)) return; continue;
                            case SQLBATCH: Batch(payload); continue;
                            case RPC: Rpc(payload); continue;
                            case TRANSMGR: TransactionManager(payload); continue;
                            case BULKLOAD: Bulk(payload); continue;
                        }
                    }
                    catch (Exception ex) when (!(ex is IOException) && _db != null)
                    {
                        // a request the stand-in could not carry out: an error for this request only
                        Log("request failed: " + ex);
                        TdsWriter err = new TdsWriter();
                        err.Error(50000, 1, 16, "SQL Server stand-in: " + ex.Message);
                        err.Done(TdsWriter.DONE, TdsWriter.DoneError, 0, 0);
                        Send(err);
                        continue;
                    }
                    switch (type)
                    {
                        case ATTENTION:
                            {
                                TdsWriter w = new TdsWriter();
                                w.Done(TdsWriter.DONE, TdsWriter.DoneAttn, 0, 0);
                                Send(w);
                                break;
                            }
                        default:
                            Log("unhandled TDS message type 0x" + type.ToString("X2"));
                            return;
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Log("session ended: " + ex); }
            finally
            {
                try { _db?.Dispose(); } catch { }
                _client.Close();
            }
        }

        // ---- packets -------------------------------------------------------------------------------

        byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream ms = new MemoryStream();
            type = 0; status = 0;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header, 8)) return null;
                type = header[0];
                byte packetStatus = header[1];
                status |= packetStatus;
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(body, body.Length)) return null;
                ms.Write(body, 0, body.Length);
                if ((packetStatus & 0x01) != 0) return ms.ToArray();
            }
        }

        bool ReadExactly(byte[] buf, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = _stream.Read(buf, got, n - got);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }

        void Send(TdsWriter w)
        {
            // the client gave up (attention, e.g. a command timeout) while the request ran: the
            // answer is only the acknowledgement
            byte[] first = new byte[1];
            // The request has already run to the end by now; SQL Server stops the running request
            // on attention.
            if (_client.Available > 0 && _client.Client.Receive(first, 0, 1, SocketFlags.Peek) == 1 && first[0] == ATTENTION)
            {
                byte type, status;
                ReadMessage(out type, out status);
                Log("attention: answer dropped");
                w = new TdsWriter();
                w.Done(TdsWriter.DONE, TdsWriter.DoneAttn, 0, 0);
            }
            SendMessage(REPLY, w.ToArray());
        }

        void SendMessage(byte type, byte[] data)
        {
            int max = _packetSize - 8;
            int offset = 0;
            MemoryStream outBuf = new MemoryStream();
            do
            {
                int n = Math.Min(max, data.Length - offset);
                bool last = offset + n >= data.Length;
                int len = n + 8;
                outBuf.WriteByte(type);
                outBuf.WriteByte((byte)(last ? 1 : 0));
                outBuf.WriteByte((byte)(len >> 8)); outBuf.WriteByte((byte)len);
                outBuf.WriteByte((byte)(_spid >> 8)); outBuf.WriteByte((byte)_spid);
                outBuf.WriteByte(++_packetId); outBuf.WriteByte(0);
                outBuf.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
            byte[] all = outBuf.ToArray();
            _stream.Write(all, 0, all.Length);
        }

        // ---- pre-login and login -------------------------------------------------------------------

        void PreLogin()
        {
            // VERSION 15.0.2000, ENCRYPTION = not supported, INSTOPT = 0, MARS = off
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            // Encryption is always refused, so a client that requires it cannot connect; SQL
            // Server can encrypt.
            byte[] tokens = { 0, 1, 2, 4 };
            MemoryStream ms = new MemoryStream();
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                ms.WriteByte(tokens[i]);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte((byte)(values[i].Length >> 8)); ms.WriteByte((byte)values[i].Length);
                offset += values[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] v in values) ms.Write(v, 0, v.Length);
            SendMessage(REPLY, ms.ToArray());
        }

        bool Login(byte[] payload)
        {
            uint clientVersion;
            int packetSize;
            bool integrated;
            Dictionary<string, string> login = TdsReader.Login7(payload, out clientVersion, out packetSize, out integrated);
            // the client sends its version little-endian; answer with the same version, at most 7.4
            uint v = clientVersion;
            _tdsVersion = v >= 0x74000004 || v < 0x70000000 ? 0x74000004 : v;
            if (packetSize >= 512 && packetSize <= 32767) _packetSize = packetSize;
            else if (packetSize > 32767) _packetSize = 32767;

            TdsWriter w = new TdsWriter();
            string user = login["user"];
            // Integrated authentication is always refused here, unlike SQL Server, which can
            // accept it.
            if (integrated)
            {
                w.Error(18452, 1, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
                w.Done(TdsWriter.DONE, TdsWriter.DoneError, 0, 0);
                Send(w);
                return false;
            }
            _loginDatabase = string.IsNullOrEmpty(login["database"]) ? _settings.DefaultDatabase : login["database"];
            try
            {
                MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder
                {
                    Server = _settings.MariaDbHost,
                    Port = (uint)_settings.MariaDbPort,
                    UserID = user,
                    Password = login["password"],
                    Database = _loginDatabase,
                    AllowUserVariables = true,
                    Pooling = false,
                    SslMode = MySqlSslMode.None,
                    AllowPublicKeyRetrieval = true,
                    DefaultCommandTimeout = 0,
                    IgnoreCommandTransaction = true,
                    ConvertZeroDateTime = true,
                    AllowLoadLocalInfile = true,
                    NoBackslashEscapes = true,
                };
                _db = new MySqlConnection(b.ConnectionString);
                _db.Open();
                Exec("SET NAMES utf8mb4 COLLATE utf8mb4_general_ci");
            }
            catch (MySqlException ex)
            {
                Log("login failed for " + user + ": " + ex.Message);
                if (ex.Number == 1049)
                    w.Error(4060, 1, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", _loginDatabase));
                w.Error(18456, 1, 14, string.Format("Login failed for user '{0}'.", user));
                w.Done(TdsWriter.DONE, TdsWriter.DoneError, 0, 0);
                Send(w);
                return false;
            }
            w.EnvChange(1, _loginDatabase, "master");
            w.Info(5701, string.Format("Changed database context to '{0}'.", _loginDatabase));
            // SQL Server reports the database's own collation; here it is always the same one.
            w.EnvChangeBytes(7, TdsWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.LoginAck(_tdsVersion);
            w.EnvChange(4, _packetSize.ToString(), "4096");
            w.Done(TdsWriter.DONE, TdsWriter.DoneFinal, 0, 0);
            Send(w);
            return true;
        }

        void ResetConnection(bool keepTransaction)
        {
            if (_db == null) return;
            try
            {
                if (!keepTransaction && _tranId != 0) { Exec("ROLLBACK"); _tranId = 0; }
                Exec("SET autocommit=1");
                Exec("USE `" + _loginDatabase.Replace("`", "``") + "`");
            }
            catch (MySqlException ex) { Log("reset: " + ex.Message); }
        }

        // ---- SQL batch ---------------------------------------------------------------------------

        void Batch(byte[] payload)
        {
            TdsReader r = new TdsReader(payload);
            if (_tdsVersion >= 0x72000000 && payload.Length >= 4 && BitConverter.ToInt32(payload, 0) <= payload.Length) r.AllHeaders();
            string text = Encoding.Unicode.GetString(payload, r.Pos, payload.Length - r.Pos);
            TdsWriter w = new TdsWriter();
            BulkLoad bulk = BulkLoad.Parse(text);
            if (bulk != null)
            {
                // SqlBulkCopy: the rows follow in a BULKLOAD message
                Log("bulk: " + text);
                _pendingBulk = bulk;
                w.Done(TdsWriter.DONE, TdsWriter.DoneFinal, 0, 0);
                Send(w);
                return;
            }
            bool ok = ExecuteText(text, w, TdsWriter.DONE);
            w.Done(TdsWriter.DONE, ok ? TdsWriter.DoneFinal : TdsWriter.DoneError, 0, 0);
            Send(w);
        }

        /// <summary>Rewrites and runs T-SQL, writing result sets and DONE tokens. False on error.</summary>
        bool ExecuteText(string tsql, TdsWriter w, byte doneToken)
        {
            List<string> statements;
            try { statements = _rewriter.Rewrite(tsql); }
            catch (Exception ex)
            {
                w.Error(102, 1, 15, "The stand-in could not rewrite the statement: " + ex.Message);
                return false;
            }
            foreach (string sql in statements)
            {
                if (!Run(sql, w, doneToken)) return false;
            }
            return true;
        }

        /// <summary>Runs one MariaDB statement (or several, separated by ';') and writes its results.</summary>
        bool Run(string sql, TdsWriter w, byte doneToken)
        {
            if (sql.StartsWith(TsqlRewriter.Directive))
            {
                // SET FMTONLY / NO_BROWSETABLE ON|OFF
                string[] parts = sql.Substring(TsqlRewriter.Directive.Length).Split(' ');
                bool on = parts.Length > 1 && parts[1] == "ON";
                if (parts[0] == "FMTONLY") _fmtOnly = on; else _browse = on;
                Log("set " + parts[0] + (on ? " ON" : " OFF"));
                return true;
            }
            bool isSelect = sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
                || sql.TrimStart().StartsWith("(", StringComparison.Ordinal);
            // SQL Server runs nothing under FMTONLY; here SELECTs still run on MariaDB and only
            // their rows are left out.
            if (_fmtOnly && !isSelect) return true; // metadata only: nothing else runs
            // TOP (@n): MariaDB takes no variable in LIMIT, so the variable's value goes in
            sql = System.Text.RegularExpressions.Regex.Replace(sql, @"\bLIMIT\s+(@\w+)", m =>
            {
                object v = Scalar("SELECT " + m.Groups[1].Value);
                return "LIMIT " + (v == null || v is DBNull ? "18446744073709551615" : Convert.ToInt64(v).ToString());
            });
            Log("sql: " + (sql.Length > 800 ? sql.Substring(0, 800) + "…" : sql));
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, _db))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    int affectedBefore = 0;
                    do
                    {
                        if (reader.FieldCount > 0 && sql.StartsWith(TsqlRewriter.NoResult))
                        {
                            while (reader.Read()) { }
                        }
                        else if (reader.FieldCount > 0)
                        {
                            int rows = WriteResultSet(reader, w, _fmtOnly, _browse);
                            w.Done(doneToken, (ushort)(TdsWriter.DoneMore | TdsWriter.DoneCount), TdsWriter.CmdSelect, rows);
                        }
                        else
                        {
                            int total = Math.Max(0, reader.RecordsAffected);
                            int affected = total - affectedBefore;
                            affectedBefore = total;
                            // Every statement without rows is reported as INSERT; SQL Server
                            // reports the statement's own command, such as UPDATE or DELETE.
                            w.Done(doneToken, (ushort)(TdsWriter.DoneMore | TdsWriter.DoneCount), TdsWriter.CmdInsert, Math.Max(0, affected));
                        }
                    } while (reader.NextResult());
                }
                System.Text.RegularExpressions.Match use = System.Text.RegularExpressions.Regex.Match(sql, @"^\s*USE\s+`?([^`;\s]+)`?\s*;?\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (use.Success) w.EnvChange(1, use.Groups[1].Value, _loginDatabase);
                return true;
            }
            catch (MySqlException ex)
            {
                if (ex.Number == 1065) return true; // only comments: nothing to run
                WriteError(ex, w, doneToken);
                return false;
            }
        }

        void WriteError(MySqlException ex, TdsWriter w, byte doneToken)
        {
            int number = MapError(ex.Number);
            Log("error " + ex.Number + " -> " + number + ": " + ex.Message);
            w.Error(number, 1, 16, ex.Message);
            w.Done(doneToken, (ushort)(TdsWriter.DoneMore | TdsWriter.DoneError), 0, 0);
        }

        /// <summary>MariaDB error numbers as the SQL Server numbers the code maps; others unchanged.</summary>
        static int MapError(int n)
        {
            switch (n)
            {
                case 1062: case 1586: return 2627;
                case 1451: case 1452: return 547;
                case 1213: return 1205;
                case 1205: return 1222;
                case 1146: return 208;
                case 1054: return 207;
                case 1064: return 102;
                case 1305: return 2812;
                case 1045: return 18456;
                case 1048: return 515;
                case 1406: return 8152;
                case 1049: return 911;
                // Unlisted numbers are MariaDB numbers, not SQL Server ones.
                default: return n;
            }
        }

        int WriteResultSet(MySqlDataReader reader, TdsWriter w, bool metadataOnly, bool keyInfo)
        {
            int n = reader.FieldCount;
            var schema = reader.GetColumnSchema();
            List<object[]> rows = new List<object[]>();
            while (!metadataOnly && reader.Read())
            {
                object[] values = new object[n];
                for (int i = 0; i < n; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(values);
            }
            string[] names = new string[n];
            TdsType[] types = new TdsType[n];
            ushort[] flags = new ushort[n];
            for (int i = 0; i < n; i++)
            {
                names[i] = reader.GetName(i);
                types[i] = MapType(reader.GetFieldType(i), schema[i], rows, i);
                // T-SQL's COUNT (and int arithmetic, @@TRANCOUNT...) is int; MariaDB's is bigint. An
                // expression column (no base table) whose values fit goes as int.
                if (types[i].Kind == Kind.Int && types[i].Size == 8
                    && (names[i].StartsWith("COUNT(", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(schema[i].BaseTableName))
                    && rows.All(r => r[i] == null || (Convert.ToDecimal(r[i]) >= int.MinValue && Convert.ToDecimal(r[i]) <= int.MaxValue)))
                {
                    types[i] = new TdsType(Kind.Int, 4);
                    for (int r = 0; r < rows.Count; r++) if (rows[r][i] != null) rows[r][i] = Convert.ToInt32(rows[r][i]);
                }
                types[i].NotNull = schema[i].AllowDBNull == false;
                flags[i] = (ushort)((types[i].NotNull ? 0 : 1) | (2 << 2) | (schema[i].IsAutoIncrement == true ? 0x10 : 0));
                if (types[i].Kind == Kind.NVarChar && !(reader.GetFieldType(i) == typeof(string)))
                    for (int r = 0; r < rows.Count; r++) if (rows[r][i] != null) rows[r][i] = TdsWriter.ToText(rows[r][i]);
            }
            w.ColMetadata(names, types, flags);
            if (keyInfo) WriteKeyInfo(schema, names, w);
            foreach (object[] row in rows) w.Row(types, row);
            return rows.Count;
        }

        /// <summary>TABNAME and COLINFO: each column's base table, base column and key flag.</summary>
        static void WriteKeyInfo(System.Collections.ObjectModel.ReadOnlyCollection<System.Data.Common.DbColumn> schema, string[] names, TdsWriter w)
        {
            List<string> tables = new List<string>();
            foreach (var col in schema)
                if (!string.IsNullOrEmpty(col.BaseTableName) && !tables.Contains(col.BaseTableName)) tables.Add(col.BaseTableName);
            TdsWriter body = new TdsWriter();
            foreach (string table in tables) { body.Byte(1); body.UsVarChar(table); }
            byte[] tab = body.ToArray();
            w.Byte(0xA4); w.UShort(tab.Length); w.Bytes(tab);

            body = new TdsWriter();
            for (int i = 0; i < schema.Count; i++)
            {
                var col = schema[i];
                int table = string.IsNullOrEmpty(col.BaseTableName) ? 0 : tables.IndexOf(col.BaseTableName) + 1;
                string baseName = col.BaseColumnName;
                bool different = table != 0 && !string.IsNullOrEmpty(baseName) && baseName != names[i];
                byte status = (byte)((table == 0 ? 0x04 : 0) | (col.IsKey == true ? 0x08 : 0) | (different ? 0x20 : 0));
                body.Byte((byte)(i + 1)); body.Byte((byte)table); body.Byte(status);
                if (different) body.BVarChar(baseName);
            }
            byte[] info = body.ToArray();
            w.Byte(0xA5); w.UShort(info.Length); w.Bytes(info);
        }

        static TdsType MapType(Type t, System.Data.Common.DbColumn col, List<object[]> rows, int i)
        {
            if (t == typeof(bool)) return new TdsType(Kind.Bit);
            if (t == typeof(byte)) return new TdsType(Kind.Int, 1);
            if (t == typeof(sbyte) || t == typeof(short)) return new TdsType(Kind.Int, 2);
            if (t == typeof(ushort) || t == typeof(int)) return new TdsType(Kind.Int, 4);
            if (t == typeof(long) && col.ColumnName.StartsWith("COUNT(", StringComparison.OrdinalIgnoreCase)) return new TdsType(Kind.Int, 4); // T-SQL's COUNT is int
            if (t == typeof(uint) || t == typeof(long) || t == typeof(ulong)) return new TdsType(Kind.Int, 8);
            if (t == typeof(float)) return new TdsType(Kind.Float, 4);
            if (t == typeof(double)) return new TdsType(Kind.Float, 8);
            if (t == typeof(DateTime)) return new TdsType(Kind.DateTime);
            if (t == typeof(Guid)) return new TdsType(Kind.Guid);
            if (t == typeof(decimal))
            {
                int prec = Math.Min(38, Math.Max(1, col.NumericPrecision ?? 38));
                int scale = Math.Min(prec, Math.Max(0, col.NumericScale ?? 0));
                return new TdsType(Kind.Decimal, 0, (byte)prec, (byte)scale);
            }
            if (t == typeof(byte[]))
            {
                int size = col.ColumnSize ?? -1;
                int longest = rows.Select(r => r[i] is byte[] b ? b.Length : 0).DefaultIfEmpty(0).Max();
                return new TdsType(Kind.VarBinary, size > 0 && size <= 8000 && longest <= 8000 ? Math.Max(size, longest) : -1);
            }
            int chars = t == typeof(string) ? (col.ColumnSize ?? -1) : 4000;
            int longestText = rows.Select(r => r[i] == null ? 0 : TdsWriter.ToText(r[i]).Length).DefaultIfEmpty(0).Max();
            int max = Math.Max(Math.Max(chars, longestText), 1);
            return new TdsType(Kind.NVarChar, chars > 0 && max <= 4000 ? max * 2 : -1);
        }

        // ---- RPC -----------------------------------------------------------------------------------

        void Rpc(byte[] payload)
        {
            TdsReader r = new TdsReader(payload);
            if (_tdsVersion >= 0x72000000) r.AllHeaders();
            TdsWriter w = new TdsWriter();
            while (!r.AtEnd)
            {
                int nameLen = r.UShort();
                int procId = 0;
                string name = null;
                if (nameLen == 0xFFFF) procId = r.UShort(); else name = r.Unicode(nameLen);
                r.UShort(); // option flags
                List<RpcParam> ps = new List<RpcParam>();
                bool ok = true;
                try
                {
                    while (!r.AtEnd && payload[r.Pos] != 0xFF && payload[r.Pos] != 0x80 && payload[r.Pos] != 0xFE) ps.Add(r.Param());
                }
                catch (NotSupportedException ex)
                {
                    w.Error(8016, 1, 16, ex.Message);
                    ok = false;
                    r.Pos = payload.Length;
                }
                if (!r.AtEnd) r.Byte();
                bool more = !r.AtEnd;
                if (ok)
                {
                    if (procId == SpExecuteSql || (name != null && LastPart(name).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)))
                        ok = ExecuteSql(ps, w);
                    else if (name != null)
                        ok = CallProcedure(LastPart(name), ps, w);
                    else
                    {
                        // Only sp_executesql is taken by id; SQL Server also runs sp_prepare,
                        // sp_execute and the other procedures sent by id.
                        w.Error(2812, 1, 16, "The stand-in does not handle system procedure id " + procId + ".");
                        ok = false;
                    }
                }
                w.Done(TdsWriter.DONEPROC, (ushort)((ok ? 0 : TdsWriter.DoneError) | (more ? TdsWriter.DoneMore : 0)), 0, 0);
            }
            Send(w);
        }

        static string LastPart(string name)
        {
            string last = name.Split('.').Last().Trim();
            if (last.StartsWith("[") && last.EndsWith("]")) last = last.Substring(1, last.Length - 2);
            return last;
        }

        /// <summary>SET @name = value for each named parameter (MariaDB user variables).</summary>
        bool SetVariables(IEnumerable<KeyValuePair<string, RpcParam>> vars, TdsWriter w)
        {
            List<KeyValuePair<string, RpcParam>> list = vars.ToList();
            if (list.Count == 0) return true;
            using (MySqlCommand cmd = new MySqlCommand("", _db))
            {
                StringBuilder sb = new StringBuilder("SET ");
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(list[i].Key).Append(" = @__p").Append(i);
                    object value = list[i].Value.Value;
                    if (value is Guid g) value = g.ToString();
                    cmd.Parameters.AddWithValue("@__p" + i, value ?? DBNull.Value);
                }
                cmd.CommandText = sb.ToString();
                Log("set: " + string.Join(", ", list.Select(v => v.Key + "=" + (v.Value.Value == null ? "NULL" : TdsWriter.ToText(v.Value.Value)))));
                try { cmd.ExecuteNonQuery(); return true; }
                catch (MySqlException ex) { WriteError(ex, w, TdsWriter.DONEINPROC); return false; }
            }
        }

        static string VarName(string name)
        {
            name = name.StartsWith("@") ? name : "@" + name;
            return "@`" + name.Substring(1).Replace("`", "``") + "`";
        }

        bool ExecuteSql(List<RpcParam> ps, TdsWriter w)
        {
            if (ps.Count == 0 || !(ps[0].Value is string))
            {
                w.Error(8144, 1, 16, "sp_executesql needs a statement.");
                return false;
            }
            string stmt = (string)ps[0].Value;
            List<KeyValuePair<int, RpcParam>> values = new List<KeyValuePair<int, RpcParam>>();
            List<string> declared = ps.Count > 1 ? DeclaredNames(ps[1].Value as string) : new List<string>();
            for (int i = 2; i < ps.Count; i++)
            {
                // values may come unnamed (FreeTDS): they take the declared names in order
                if (string.IsNullOrEmpty(ps[i].Name) && i - 2 < declared.Count) ps[i].Name = declared[i - 2];
                values.Add(new KeyValuePair<int, RpcParam>(i, ps[i]));
            }
            if (!SetVariables(values.Where(p => !string.IsNullOrEmpty(p.Value.Name)).Select(p => new KeyValuePair<string, RpcParam>(VarName(p.Value.Name), p.Value)), w))
                return false;
            // SET options inside sp_executesql last until it ends, as in SQL Server
            bool fmtOnly = _fmtOnly, browse = _browse;
            bool ok = ExecuteText(stmt, w, TdsWriter.DONEINPROC);
            _fmtOnly = fmtOnly; _browse = browse;
            if (!ok) return false;
            w.ReturnStatus(0);
            return ReturnOutputs(values.Where(p => p.Value.IsOutput && !string.IsNullOrEmpty(p.Value.Name))
                .Select(p => new KeyValuePair<int, RpcParam>(p.Key, p.Value)).ToList(), null, w);
        }

        /// <summary>The parameter names of an sp_executesql declaration ("@a int, @b nvarchar(10) OUTPUT").</summary>
        static List<string> DeclaredNames(string declaration)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(declaration)) return names;
            int depth = 0, start = 0;
            for (int i = 0; i <= declaration.Length; i++)
            {
                char c = i < declaration.Length ? declaration[i] : ',';
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0)
                {
                    string part = declaration.Substring(start, i - start).Trim();
                    int end = 0;
                    while (end < part.Length && !char.IsWhiteSpace(part[end])) end++;
                    if (part.StartsWith("@")) names.Add(part.Substring(0, end));
                    start = i + 1;
                }
            }
            return names;
        }

        /// <summary>Reads the output parameters' user variables and sends them as RETURNVALUE tokens.</summary>
        bool ReturnOutputs(List<KeyValuePair<int, RpcParam>> outputs, string returnVar, TdsWriter w)
        {
            if (outputs.Count == 0) return true;
            string sql = "SELECT " + string.Join(", ", outputs.Select(o => VarName(o.Value.Name)));
            try
            {
                object[] values = new object[outputs.Count];
                using (MySqlCommand cmd = new MySqlCommand(sql, _db))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    for (int i = 0; i < outputs.Count; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                for (int i = 0; i < outputs.Count; i++)
                {
                    RpcParam p = outputs[i].Value;
                    string name = p.Name.StartsWith("@") ? p.Name : "@" + p.Name;
                    w.ReturnValue(outputs[i].Key, name, p.Type, values[i]);
                }
                return true;
            }
            catch (MySqlException ex) { WriteError(ex, w, TdsWriter.DONEINPROC); return false; }
        }

        bool CallProcedure(string name, List<RpcParam> ps, TdsWriter w)
        {
            ProcInfo proc = LookupProc(name);
            if (proc == null)
            {
                w.Error(2812, 1, 16, string.Format("Could not find stored procedure '{0}'.", name));
                return false;
            }
            List<KeyValuePair<string, RpcParam>> sets = new List<KeyValuePair<string, RpcParam>>();
            List<string> args = new List<string>();
            List<RpcParam> unnamed = ps.Where(p => string.IsNullOrEmpty(p.Name)).ToList();
            int position = 0, temp = 0;
            bool hasReturn = false;
            foreach (KeyValuePair<string, string> param in proc.Params)
            {
                if (param.Key.Equals(ProcInfo.ReturnValue, StringComparison.OrdinalIgnoreCase))
                {
                    hasReturn = true;
                    args.Add("@__rv");
                    continue;
                }
                RpcParam given = ps.FirstOrDefault(p => !string.IsNullOrEmpty(p.Name) && p.Name.TrimStart('@').Equals(param.Key, StringComparison.OrdinalIgnoreCase));
                if (given == null && position < unnamed.Count)
                {
                    given = unnamed[position];
                    given.Name = "@" + param.Key;
                }
                position++;
                if (given != null)
                {
                    sets.Add(new KeyValuePair<string, RpcParam>(VarName(given.Name), given));
                    args.Add(VarName(given.Name));
                }
                else if (param.Value == "IN") args.Add("NULL");
                else
                {
                    string v = "@__o" + (++temp);
                    sets.Add(new KeyValuePair<string, RpcParam>(v, new RpcParam { Name = v }));
                    args.Add(v);
                }
            }
            if (hasReturn) sets.Add(new KeyValuePair<string, RpcParam>("@__rv", new RpcParam { Name = "@__rv" }));
            if (!SetVariables(sets, w)) return false;
            if (!Run("CALL `" + proc.Name.Replace("`", "``") + "`(" + string.Join(", ", args) + ")", w, TdsWriter.DONEINPROC)) return false;

            int status = 0;
            if (hasReturn)
            {
                object rv = Scalar("SELECT @__rv");
                if (rv != null && !(rv is DBNull)) status = Convert.ToInt32(rv);
            }
            w.ReturnStatus(status);
            List<KeyValuePair<int, RpcParam>> outputs = new List<KeyValuePair<int, RpcParam>>();
            for (int i = 0; i < ps.Count; i++) if (ps[i].IsOutput && !string.IsNullOrEmpty(ps[i].Name)) outputs.Add(new KeyValuePair<int, RpcParam>(i, ps[i]));
            return ReturnOutputs(outputs, null, w);
        }

        /// <summary>The procedure's parameters from information_schema, or null if there is no such procedure.</summary>
        ProcInfo LookupProc(string name)
        {
            // Parameter lists stay cached for the session, so a procedure altered meanwhile keeps
            // its old list here; SQL Server sees the change on the next call.
            string key = _db.Database + "." + name;
            ProcInfo info;
            if (_procs.TryGetValue(key, out info)) return info;
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT r.ROUTINE_NAME, p.PARAMETER_NAME, p.PARAMETER_MODE FROM information_schema.ROUTINES r " +
                "LEFT JOIN information_schema.PARAMETERS p ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME " +
                "AND p.ROUTINE_TYPE = 'PROCEDURE' " +
                "WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_TYPE = 'PROCEDURE' AND r.ROUTINE_NAME = @__name " +
                "ORDER BY p.ORDINAL_POSITION", _db))
            {
                cmd.Parameters.AddWithValue("@__name", name);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (info == null) info = new ProcInfo { Name = reader.GetString(0) };
                        if (!reader.IsDBNull(1)) info.Params.Add(new KeyValuePair<string, string>(reader.GetString(1), reader.GetString(2).ToUpperInvariant()));
                    }
                }
            }
            if (info != null) _procs[key] = info;
            return info;
        }

        // ---- transactions --------------------------------------------------------------------------

        void TransactionManager(byte[] payload)
        {
            TdsReader r = new TdsReader(payload);
            r.AllHeaders();
            int request = r.UShort();
            TdsWriter w = new TdsWriter();
            try
            {
                switch (request)
                {
                    case 5: // begin
                        Begin(r.Byte(), w);
                        break;
                    case 7: // commit
                    case 8: // rollback
                        {
                            string name = r.AtEnd ? "" : r.BVarChar();
                            byte flags = r.AtEnd ? (byte)0 : r.Byte();
                            if (request == 8 && name.Length > 0)
                            {
                                Exec("ROLLBACK TO SAVEPOINT `" + name.Replace("`", "``") + "`");
                                break;
                            }
                            Exec(request == 7 ? "COMMIT" : "ROLLBACK");
                            w.EnvChangeBytes((byte)(request == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(_tranId));
                            _tranId = 0;
                            if ((flags & 1) != 0) Begin(r.Byte(), w);
                            break;
                        }
                    case 9: // save
                        Exec("SAVEPOINT `" + r.BVarChar().Replace("`", "``") + "`");
                        break;
                    // Other requests, such as distributed transaction enlistment, are refused; SQL
                    // Server handles them.
                    default:
                        w.Error(8509, 1, 16, "The stand-in does not handle transaction manager request " + request + ".");
                        w.Done(TdsWriter.DONE, TdsWriter.DoneError, 0, 0);
                        Send(w);
                        return;
                }
                w.Done(TdsWriter.DONE, _tranId != 0 ? TdsWriter.DoneInXact : TdsWriter.DoneFinal, 0, 0);
            }
            catch (MySqlException ex)
            {
                WriteError(ex, w, TdsWriter.DONE);
                w.Done(TdsWriter.DONE, TdsWriter.DoneError, 0, 0);
            }
            Send(w);
        }

        void Begin(byte isolation, TdsWriter w)
        {
            // Level 5 is snapshot in TDS; MariaDB has no such level, so it runs as REPEATABLE
            // READ.
            string[] levels = { null, "READ UNCOMMITTED", "READ COMMITTED", "REPEATABLE READ", "SERIALIZABLE", "REPEATABLE READ" };
            if (isolation > 0 && isolation < levels.Length) Exec("SET TRANSACTION ISOLATION LEVEL " + levels[isolation]);
            Exec("START TRANSACTION");
            _tranId = System.Threading.Interlocked.Increment(ref _nextTran);
            w.EnvChangeBytes(8, BitConverter.GetBytes(_tranId), new byte[0]);
        }

        // ---- bulk load -----------------------------------------------------------------------------

        void Bulk(byte[] payload)
        {
            TdsWriter w = new TdsWriter();
            BulkLoad bulk = _pendingBulk;
            _pendingBulk = null;
            try
            {
                if (bulk == null) throw new InvalidOperationException("no insert bulk statement came before the bulk load data");
                int rows = bulk.Load(payload, _db);
                Log("bulk: " + rows + " rows into " + bulk.Table);
                w.Done(TdsWriter.DONE, TdsWriter.DoneCount, TdsWriter.CmdInsert, rows);
            }
            catch (MySqlException ex)
            {
                WriteError(ex, w, TdsWriter.DONE);
                w.Done(TdsWriter.DONE, TdsWriter.DoneError, 0, 0);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is NotSupportedException || ex is IndexOutOfRangeException)
            {
                w.Error(4804, 1, 16, "Bulk load: " + ex.Message);
                w.Done(TdsWriter.DONE, TdsWriter.DoneError, 0, 0);
            }
            Send(w);
        }

        // ---- helpers -------------------------------------------------------------------------------

        void Exec(string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, _db)) cmd.ExecuteNonQuery();
        }

        object Scalar(string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, _db)) return cmd.ExecuteScalar();
        }

        void Log(string message)
        {
            Console.WriteLine("[{0:HH:mm:ss.fff} spid {1}] {2}", DateTime.Now, _spid, message);
        }
    }
}
