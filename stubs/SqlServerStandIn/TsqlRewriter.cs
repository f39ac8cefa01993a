// Stands in for SQL Server: the small textual rewrites that turn the jobs' T-SQL into MariaDB SQL
// (TOP n, [name], dbo., NOLOCK, GETDATE(), N'', EXEC, IF/ELSE, BEGIN TRAN, SET options,
// table-valued functions). Everything else is passed on as written.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A MariaDB procedure's parameters (IN/OUT/INOUT), as read from information_schema.</summary>
    public sealed class ProcInfo
    {
        public string Name;
        public List<KeyValuePair<string, string>> Params = new List<KeyValuePair<string, string>>(); // name, mode

        public const string ReturnValue = "RETURN_VALUE";
    }

    public sealed partial class TsqlRewriter
    {
        enum T { Word, Ident, Str, Num, Punct, Space, Comment }

        sealed class Tok
        {
            public T Type; public string Text;
            public Tok(T type, string text) { Type = type; Text = text; }
            public bool Is(string word) { return Type == T.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase); }
            public bool IsP(string p) { return Type == T.Punct && Text == p; }
            public override string ToString() { return Text; }
        }

        static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INSERT", "UPDATE", "DELETE", "DECLARE", "EXEC", "EXECUTE", "IF", "ELSE", "CREATE", "DROP", "TRUNCATE",
            "PRINT", "COMMIT", "ROLLBACK", "BEGIN", "END", "RETURN", "WHILE", "MERGE", "ALTER", "CALL", "SELECT", "SET"
        };

        // SET options the clients send; the stand-in drops them (FMTONLY and NO_BROWSETABLE it keeps itself)
        static readonly HashSet<string> SetOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ARITHABORT", "NO_BROWSETABLE", "FMTONLY"
        };

        // name() with no arguments -> MariaDB text
        static readonly Dictionary<string, string> NoArgFunctions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "GETDATE", "NOW(3)" }, { "GETUTCDATE", "UTC_TIMESTAMP(3)" }, { "SCOPE_IDENTITY", "LAST_INSERT_ID()" },
        };

        /// <summary>Statements starting with this are session settings for the stand-in itself.</summary>
        public const string Directive = "--standin ";

        /// <summary>Marks a statement whose rows the client must not see (T-SQL's SELECT @x = ...).</summary>
        public const string NoResult = "/*standin:noresult*/ ";

        readonly Func<string, ProcInfo> _procLookup;
        int _tempCounter;

        /// <param name="procLookup">Returns the procedure of that name, or null if there is none.</param>
        public TsqlRewriter(Func<string, ProcInfo> procLookup) { _procLookup = procLookup; }

        /// <summary>Rewrites a T-SQL batch into MariaDB statements, one per top-level ';'. Empty ones are left out.</summary>
        public List<string> Rewrite(string tsql)
        {
            return Rewrite(SelectAliases(Tokenize(tsql)));
        }

        List<string> Rewrite(List<Tok> toks)
        {
            List<string> result = new List<string>();
            int depth = 0, start = 0, blocks = 0;
            for (int i = 0; i <= toks.Count; i++)
            {
                if (i < toks.Count)
                {
                    if (toks[i].IsP("(")) depth++;
                    else if (toks[i].IsP(")")) depth--;
                    else if ((toks[i].Is("BEGIN") && !At(toks, Next(toks, i)).Is("TRAN") && !At(toks, Next(toks, i)).Is("TRANSACTION")) || toks[i].Is("CASE")) blocks++;
                    else if (toks[i].Is("END") && blocks > 0) blocks--;
                    if (!(toks[i].IsP(";") && depth == 0 && blocks == 0)) continue;
                }
                RewriteStatementOrIf(toks.GetRange(start, i - start), result);
                start = i + 1;
            }
            return result.Where(s => s.Trim().Length > 0).ToList();
        }

        // T-SQL's "alias = expression" select items -> "expression AS alias" (not @variable = ...).
        static readonly string[] SelectListEnds = { "FROM", "INTO", "WHERE", "UNION", "EXCEPT", "INTERSECT", "ORDER", "GROUP", "HAVING" };

        static List<Tok> SelectAliases(List<Tok> toks)
        {
            Stack<int> selects = new Stack<int>(); // paren depths of the open select lists
            int depth = 0;
            for (int i = 0; i < toks.Count; i++)
            {
                Tok t = toks[i];
                if (t.IsP("(")) { depth++; continue; }
                if (t.IsP(")")) { depth--; while (selects.Count > 0 && selects.Peek() > depth) selects.Pop(); continue; }
                if (t.Is("SELECT")) { selects.Push(depth); continue; }
                bool inList = selects.Count > 0 && selects.Peek() == depth;
                if (inList && (t.IsP(";") || SelectListEnds.Any(t.Is))) { selects.Pop(); continue; }
                if (!inList || !IsName(t) || t.Text.StartsWith("@")) continue;
                int p = i - 1;
                while (p >= 0 && !Significant(toks[p])) p--;
                if (p < 0 || !(toks[p].IsP(",") || toks[p].Is("SELECT") || toks[p].Is("DISTINCT"))) continue;
                int eq = i + 1;
                while (eq < toks.Count && !Significant(toks[eq])) eq++;
                if (eq >= toks.Count || !toks[eq].IsP("=")) continue;
                int e = eq + 1, d = 0;
                for (; e < toks.Count; e++)
                {
                    if (toks[e].IsP("(")) d++;
                    else if (toks[e].IsP(")")) { if (d == 0) break; d--; }
                    else if (d == 0 && (toks[e].IsP(",") || toks[e].IsP(";") || SelectListEnds.Any(toks[e].Is))) break;
                }
                List<Tok> item = toks.GetRange(eq + 1, e - eq - 1);
                item.AddRange(new[] { new Tok(T.Space, " "), new Tok(T.Word, "AS"), new Tok(T.Space, " "), t, new Tok(T.Space, " ") });
                toks.RemoveRange(i, e - i);
                toks.InsertRange(i, item);
                i += item.Count - 1;
            }
            return toks;
        }

        // ---- tokenizer ------------------------------------------------------------------------------

        static List<Tok> Tokenize(string s)
        {
            List<Tok> toks = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int st = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                    toks.Add(new Tok(T.Space, s.Substring(st, i - st)));
                }
                else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    toks.Add(new Tok(T.Comment, s.Substring(st, i - st)));
                }
                else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? s.Length : end + 2;
                    toks.Add(new Tok(T.Comment, s.Substring(st, i - st)));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
                {
                    if (c != '\'') { i++; st = i; }
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') i += 2; else { i++; break; } }
                        else i++;
                    }
                    toks.Add(new Tok(T.Str, s.Substring(st, i - st)));
                }
                else if (c == '[' || c == '"' || c == '`')
                {
                    char close = c == '[' ? ']' : c;
                    StringBuilder name = new StringBuilder();
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == close) { if (i + 1 < s.Length && s[i + 1] == close) { name.Append(close); i += 2; } else { i++; break; } }
                        else name.Append(s[i++]);
                    }
                    toks.Add(new Tok(T.Ident, name.ToString()));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    toks.Add(new Tok(T.Word, s.Substring(st, i - st)));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                    toks.Add(new Tok(T.Num, s.Substring(st, i - st)));
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||") { i += 2; toks.Add(new Tok(T.Punct, two)); }
                    else { i++; toks.Add(new Tok(T.Punct, c.ToString())); }
                }
            }
            return toks;
        }

        static string Render(Tok t)
        {
            if (t.Type == T.Ident) return "`" + t.Text.Replace("`", "``") + "`";
            return t.Text;
        }

        // ---- one statement -------------------------------------------------------------------------

        static bool Significant(Tok t) { return t.Type != T.Space && t.Type != T.Comment; }

        int Next(List<Tok> toks, int i)
        {
            for (i++; i < toks.Count; i++) if (Significant(toks[i])) return i;
            return toks.Count;
        }

        Tok At(List<Tok> toks, int i) { return i >= 0 && i < toks.Count ? toks[i] : new Tok(T.Space, ""); }

        int Prev(List<Tok> toks, int i)
        {
            for (i--; i >= 0; i--) if (Significant(toks[i])) return i;
            return -1;
        }

        static bool IsName(Tok t) { return t.Type == T.Word || t.Type == T.Ident; }

        void RewriteStatement(List<Tok> toks, List<string> output)
        {
            StringBuilder sb = new StringBuilder();
            List<string> before = new List<string>();
            string stmtKind = null; // first word of the statement being built
            bool stmtHasRows = false; // an INSERT has its SELECT or VALUES already
            bool assigns = false; // SELECT @x = ...: T-SQL returns no rows for it
            // ends the statement so far (statements that T-SQL runs one after another without ';')
            Action flush = () =>
            {
                output.AddRange(before);
                output.Add((assigns ? NoResult : "") + sb.ToString());
                before.Clear();
                sb.Clear();
                stmtKind = null;
                stmtHasRows = false;
                assigns = false;
            };
            // pending LIMITs: (paren depth, limit text)
            List<KeyValuePair<int, string>> limits = new List<KeyValuePair<int, string>>();
            int depth = 0;
            bool pendingIsSelect = false;
            HashSet<int> selectList = new HashSet<int>(); // depths at which a SELECT list is open

            for (int i = 0; i <= toks.Count; i++)
            {
                Tok t = At(toks, i);
                bool end = i == toks.Count;

                // close a pending LIMIT at the end of its statement
                if (limits.Count > 0)
                {
                    KeyValuePair<int, string> top = limits[limits.Count - 1];
                    bool closes = end || (t.IsP(")") && depth == top.Key)
                        || (depth == top.Key && t.Type == T.Word && StatementStarts.Contains(t.Text) && !(t.Is("SET") && !pendingIsSelect)
                            && !(t.Is("SELECT") && IsSetOperator(At(toks, Prev(toks, i)))));
                    if (closes) { sb.Append(" LIMIT ").Append(top.Value).Append(' '); limits.RemoveAt(limits.Count - 1); }
                }
                if (end) break;

                if (t.IsP("(")) { depth++; sb.Append('('); continue; }
                if (t.IsP(")")) { selectList.Remove(depth); depth--; sb.Append(')'); continue; }

                // dbo. / db.dbo. / db..table
                if (IsName(t) && t.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && At(toks, i + 1).IsP("."))
                {
                    i++;
                    continue;
                }
                if (t.IsP(".") && At(toks, i + 1).IsP(".")) continue;

                if (t.Type == T.Word)
                {
                    int n = Next(toks, i);
                    Tok next = At(toks, n);

                    // T-SQL runs statements one after another without ';': end the one before
                    if (depth == 0 && StartsNewStatement(t, stmtKind, stmtHasRows, At(toks, Prev(toks, i))) && sb.ToString().Trim().Length > 0)
                    {
                        flush();
                    }
                    if (stmtKind == null && sb.ToString().Trim().Length == 0) stmtKind = t.Text.ToUpperInvariant();

                    if (depth == 0 && (t.Is("SELECT") || t.Is("VALUES"))) stmtHasRows = true;
                    if (t.Is("SELECT")) selectList.Add(depth);
                    else if (t.Is("FROM") || t.Is("WHERE") || t.Is("INTO") || t.Is("GROUP") || t.Is("ORDER") || t.Is("HAVING") || t.Is("UNION"))
                        selectList.Remove(depth);

                    // SELECT @x = expr -> SELECT @x := expr
                    if (t.Text.StartsWith("@") && !t.Text.StartsWith("@@") && next.IsP("=") && selectList.Contains(depth))
                    {
                        Tok prev = At(toks, Prev(toks, i));
                        if (prev.Is("SELECT") || prev.IsP(","))
                        {
                            sb.Append(t.Text).Append(" :=");
                            if (depth == 0) assigns = true;
                            i = n;
                            continue;
                        }
                    }

                    // DECLARE @a type [= value], ... -> SET @a = value (user variables need no declaration)
                    if (t.Is("DECLARE") && depth == 0 && next.Text.StartsWith("@"))
                    {
                        flush();
                        i = RewriteDeclare(toks, i, output);
                        continue;
                    }

                    // SELECT/UPDATE/DELETE [DISTINCT] TOP n
                    if (t.Is("SELECT") || t.Is("UPDATE") || t.Is("DELETE"))
                    {
                        int k = n;
                        string distinct = "";
                        if (At(toks, k).Is("DISTINCT") || At(toks, k).Is("ALL")) { distinct = " " + At(toks, k).Text; k = Next(toks, k); }
                        if (At(toks, k).Is("TOP"))
                        {
                            int v = Next(toks, k);
                            string limit;
                            if (At(toks, v).IsP("("))
                            {
                                int close = Matching(toks, v);
                                limit = string.Concat(toks.GetRange(v + 1, close - v - 1).Select(Render)).Trim();
                                v = close;
                            }
                            else limit = At(toks, v).Text;
                            // TOP n PERCENT turns into LIMIT n rows here, so TOP 10 PERCENT gives
                            // at most 10 rows, unlike SQL Server, which returns that percentage of
                            // the result.
                            if (At(toks, Next(toks, v)).Is("PERCENT")) v = Next(toks, v);
                            limits.Add(new KeyValuePair<int, string>(depth, limit));
                            pendingIsSelect = t.Is("SELECT");
                            sb.Append(t.Text).Append(distinct).Append(' ');
                            i = v;
                            if (t.Is("DELETE") && !At(toks, Next(toks, v)).Is("FROM")) sb.Append("FROM ");
                            continue;
                        }
                    }

                    // DELETE table WHERE -> DELETE FROM table WHERE
                    if (t.Is("DELETE") && IsName(next) && !next.Is("FROM"))
                    {
                        int after = AfterName(toks, n);
                        if (!At(toks, after).Is("FROM")) { sb.Append("DELETE FROM"); continue; }
                    }

                    // WITH (NOLOCK)
                    if (t.Is("WITH") && next.IsP("(") && At(toks, Next(toks, n)).Is("NOLOCK"))
                    {
                        // The NOLOCK hint is dropped, so reads run at the session's normal
                        // isolation, unlike SQL Server, where NOLOCK reads uncommitted rows.
                        i = Matching(toks, n);
                        continue;
                    }

                    // BEGIN TRAN / COMMIT TRAN / ROLLBACK TRAN
                    if (t.Is("BEGIN") && (next.Is("TRAN") || next.Is("TRANSACTION")))
                    {
                        // Each BEGIN TRAN starts a transaction of its own here, unlike SQL Server,
                        // which counts nested BEGIN TRANs and commits only at the outermost
                        // COMMIT.
                        i = SkipTranName(toks, n);
                        sb.Append("START TRANSACTION;");
                        continue;
                    }
                    if ((t.Is("COMMIT") || t.Is("ROLLBACK")) && depth == 0)
                    {
                        i = (next.Is("TRAN") || next.Is("TRANSACTION") || next.Is("WORK")) ? SkipTranName(toks, n) : i;
                        sb.Append(t.Text.ToUpperInvariant()).Append(';');
                        continue;
                    }

                    // SET <session option> ... -> nothing
                    if (t.Is("SET") && next.Type == T.Word && SetOptions.Contains(next.Text))
                    {
                        int k = n;
                        while (At(toks, Next(toks, k)).IsP(",")) k = Next(toks, Next(toks, k));
                        int v = Next(toks, k);
                        if (next.Is("FMTONLY") || next.Is("NO_BROWSETABLE"))
                        {
                            flush();
                            output.Add(Directive + next.Text.ToUpperInvariant() + " " + At(toks, v).Text.ToUpperInvariant());
                        }
                        i = v;
                        continue;
                    }

                    // EXEC proc args -> CALL proc(args)
                    if ((t.Is("EXEC") || t.Is("EXECUTE")) && depth == 0 && !next.IsP("("))
                    {
                        flush();
                        i = RewriteExec(toks, i, sb);
                        flush();
                        continue;
                    }

                    // table-valued function after FROM/JOIN: CALL it first, read its temporary table
                    if (IsName(next) && (t.Is("FROM") || t.Is("JOIN")) && At(toks, Next(toks, n)).IsP("("))
                    {
                        ProcInfo proc = _procLookup(next.Text);
                        if (proc != null)
                        {
                            int open = Next(toks, n);
                            int close = Matching(toks, open);
                            string args = RenderRange(toks, open + 1, close);
                            before.Add("CALL " + Render(next) + "(" + args + ")");
                            sb.Append(t.Text).Append(' ').Append(Render(next)).Append(' ');
                            i = close;
                            continue;
                        }
                    }

                    // SCOPE_IDENTITY() becomes LAST_INSERT_ID(), which is per connection and not
                    // per scope, and gives 0 rather than SQL Server's NULL when nothing has been
                    // inserted.
                    if (NoArgFunctions.TryGetValue(t.Text, out string mapped) && next.IsP("(") && At(toks, Next(toks, n)).IsP(")"))
                    {
                        sb.Append(mapped);
                        i = Next(toks, n);
                        continue;
                    }
                    // Inside a transaction this reads 1 and never more, unlike SQL Server's
                    // @@TRANCOUNT, which counts nested BEGIN TRAN levels.
                    if (t.Is("@@TRANCOUNT"))
                    {
                        sb.Append("@@in_transaction");
                        continue;
                    }
                }

                sb.Append(Render(t));
            }

            flush();
        }

        /// <summary>Whether this keyword (at depth 0) begins a new statement rather than continuing one.</summary>
        static bool StartsNewStatement(Tok t, string stmtKind, bool stmtHasRows, Tok prev)
        {
            if (stmtKind == "CREATE" || stmtKind == "ALTER" || stmtKind == "WITH") return false;
            if (t.Is("SELECT")) return !IsSetOperator(prev) && (stmtKind != "INSERT" || stmtHasRows);
            if (t.Is("SET")) return stmtKind != "UPDATE";
            if (t.Is("UPDATE")) return !prev.Is("FOR") && !prev.Is("KEY");
            if (t.Is("INSERT") || t.Is("DELETE")) return !prev.Is("ON");
            return false;
        }

        static bool IsSetOperator(Tok t)
        {
            return t.Is("UNION") || t.Is("ALL") || t.Is("EXCEPT") || t.Is("INTERSECT") || t.IsP("(");
        }

        int AfterName(List<Tok> toks, int i)
        {
            int k = Next(toks, i);
            while (At(toks, k).IsP(".") ) k = Next(toks, Next(toks, k));
            return k;
        }

        int SkipTranName(List<Tok> toks, int tranIndex)
        {
            int k = Next(toks, tranIndex);
            Tok name = At(toks, k);
            bool sameLine = !string.Concat(toks.GetRange(tranIndex + 1, Math.Max(0, Math.Min(k, toks.Count) - tranIndex - 1)).Select(x => x.Text)).Contains('\n');
            if (sameLine && (name.Type == T.Ident || (name.Type == T.Word && !StatementStarts.Contains(name.Text)))) return k;
            return tranIndex;
        }

        static int Matching(List<Tok> toks, int open)
        {
            int d = 0;
            for (int i = open; i < toks.Count; i++)
            {
                if (toks[i].IsP("(")) d++;
                else if (toks[i].IsP(")") && --d == 0) return i;
            }
            return toks.Count - 1;
        }

        string RenderRange(List<Tok> toks, int from, int to)
        {
            // re-run the rewrite on the inner tokens so N'..', GETDATE() etc. are handled there too
            return string.Join("; ", Rewrite(toks.GetRange(from, to - from)).Select(x => x.Trim())).Trim();
        }

        // ---- EXEC ----------------------------------------------------------------------------------

        sealed class ExecArg { public string Name; public string Value; public bool Output; }

        int RewriteExec(List<Tok> toks, int i, StringBuilder sb)
        {
            int k = Next(toks, i);
            string resultVar = null;
            if (At(toks, k).Type == T.Word && At(toks, k).Text.StartsWith("@") && At(toks, Next(toks, k)).IsP("="))
            {
                resultVar = At(toks, k).Text;
                k = Next(toks, Next(toks, k));
            }
            // procedure name: a.b.c or ..c, keep the last part
            while (At(toks, k).IsP(".")) k = Next(toks, k);
            string procName = At(toks, k).Text;
            Tok procTok = At(toks, k);
            while (At(toks, Next(toks, k)).IsP("."))
            {
                k = Next(toks, Next(toks, k));
                if (IsName(At(toks, k))) { procName = At(toks, k).Text; procTok = At(toks, k); }
            }
            List<ExecArg> args = new List<ExecArg>();
            int last = k;
            int a = Next(toks, k);
            while (a < toks.Count && !(At(toks, a).Type == T.Word && StatementStarts.Contains(At(toks, a).Text)))
            {
                ExecArg arg = new ExecArg();
                if (At(toks, a).Text.StartsWith("@") && At(toks, Next(toks, a)).IsP("="))
                {
                    arg.Name = At(toks, a).Text.Substring(1);
                    a = Next(toks, Next(toks, a));
                }
                if (a >= toks.Count) break;
                StringBuilder value = new StringBuilder();
                if (At(toks, a).IsP("-") || At(toks, a).IsP("+")) { value.Append(At(toks, a).Text); a = Next(toks, a); }
                Tok v = At(toks, a);
                // DEFAULT is passed as NULL, unlike SQL Server, which uses the default declared
                // for that parameter.
                value.Append(v.Is("DEFAULT") ? "NULL" : Render(v));
                arg.Value = value.ToString();
                last = a;
                int after = Next(toks, a);
                if (At(toks, after).Is("OUTPUT") || At(toks, after).Is("OUT")) { arg.Output = true; last = after; after = Next(toks, after); }
                args.Add(arg);
                if (!At(toks, after).IsP(",")) break;
                a = Next(toks, after);
            }

            ProcInfo proc = _procLookup(procName);
            List<string> pre = new List<string>();
            List<string> post = new List<string>();
            List<string> callArgs = new List<string>();
            if (proc == null)
            {
                callArgs.AddRange(args.Select(x => x.Value));
            }
            else
            {
                for (int p = 0; p < proc.Params.Count; p++)
                {
                    string name = proc.Params[p].Key;
                    bool isOut = proc.Params[p].Value != "IN";
                    if (name.Equals(ProcInfo.ReturnValue, StringComparison.OrdinalIgnoreCase))
                    {
                        pre.Add("SET @__rv = NULL");
                        callArgs.Add("@__rv");
                        continue;
                    }
                    ExecArg given = args.FirstOrDefault(x => x.Name != null && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (given == null)
                    {
                        int positional = PositionalIndex(proc, p);
                        List<ExecArg> unnamed = args.Where(x => x.Name == null).ToList();
                        if (positional < unnamed.Count) given = unnamed[positional];
                    }
                    // An IN parameter that is not given becomes NULL, unlike SQL Server, which
                    // uses the parameter's default or raises an error when it has none.
                    if (!isOut) { callArgs.Add(given == null ? "NULL" : given.Value); continue; }
                    if (given != null && given.Output && given.Value.StartsWith("@")) { callArgs.Add(given.Value); continue; }
                    string temp = "@__o" + (++_tempCounter);
                    pre.Add("SET " + temp + " = " + (given == null ? "NULL" : given.Value));
                    callArgs.Add(temp);
                }
            }
            // Without a RETURN_VALUE parameter, or for an unknown procedure, the result variable
            // is always 0, unlike SQL Server, which stores the procedure's RETURN status.
            if (resultVar != null)
                post.Add(proc != null && proc.Params.Any(p => p.Key.Equals(ProcInfo.ReturnValue, StringComparison.OrdinalIgnoreCase))
                    ? "SET " + resultVar + " = IFNULL(@__rv, 0)" : "SET " + resultVar + " = 0");

            foreach (string s in pre) sb.Append(s).Append("; ");
            sb.Append("CALL ").Append(Render(procTok)).Append('(').Append(string.Join(", ", callArgs)).Append(')');
            foreach (string s in post) sb.Append("; ").Append(s);
            return last;
        }

        int RewriteDeclare(List<Tok> toks, int i, List<string> output)
        {
            int k = Next(toks, i);
            int last = i;
            while (k < toks.Count && At(toks, k).Text.StartsWith("@"))
            {
                string name = At(toks, k).Text;
                last = k;
                int j = Next(toks, k);
                // the type: up to '=' or ',' or the next statement
                int d = 0;
                while (j < toks.Count && !(d == 0 && (At(toks, j).IsP("=") || At(toks, j).IsP(",") || (At(toks, j).Type == T.Word && StatementStarts.Contains(At(toks, j).Text)))))
                {
                    if (At(toks, j).IsP("(")) d++; else if (At(toks, j).IsP(")")) d--;
                    last = j;
                    j = Next(toks, j);
                }
                string value = "NULL";
                if (At(toks, j).IsP("="))
                {
                    int from = j + 1, e = Next(toks, j);
                    d = 0;
                    while (e < toks.Count && !(d == 0 && (At(toks, e).IsP(",") || (At(toks, e).Type == T.Word && StatementStarts.Contains(At(toks, e).Text) && !At(toks, Prev(toks, e)).IsP("(")))))
                    {
                        if (At(toks, e).IsP("(")) d++; else if (At(toks, e).IsP(")")) d--;
                        last = e;
                        e = Next(toks, e);
                    }
                    value = RenderRange(toks, from, last + 1);
                    j = e;
                }
                // The declared type is dropped, so the value is neither converted nor truncated to
                // it, unlike SQL Server, where DECLARE @a varchar(3) = 'abcd' holds 'abc'.
                output.Add("SET " + name + " = " + value);
                if (!At(toks, j).IsP(",")) break;
                last = j;
                k = Next(toks, j);
            }
            return last;
        }

        /// <summary>Position of parameter p among the procedure's parameters, RETURN_VALUE not counted.</summary>
        static int PositionalIndex(ProcInfo proc, int p)
        {
            int n = 0;
            for (int i = 0; i < p; i++)
                if (!proc.Params[i].Key.Equals(ProcInfo.ReturnValue, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }
    }
}
