// Stands in for SQL Server: T-SQL's IF [NOT] EXISTS (...) statement [ELSE statement] in a batch
// (as sCloudProcessor's L10nTable writes it) becomes a MariaDB anonymous compound statement,
// BEGIN NOT ATOMIC IF ... THEN ...; [ELSE ...;] END IF; END, each part rewritten as usual.
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    public sealed partial class TsqlRewriter
    {
        static readonly HashSet<string> IfBodyStarts = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "INSERT", "UPDATE", "DELETE", "SELECT", "SET", "EXEC", "EXECUTE", "PRINT", "RETURN", "DECLARE", "TRUNCATE", "MERGE"
        };

        void RewriteStatementOrIf(List<Tok> toks, List<string> output)
        {
            int first = Next(toks, -1);
            if (!At(toks, first).Is("IF"))
            {
                RewriteStatement(toks, output);
                return;
            }
            // the condition runs to the first statement keyword outside parentheses, the THEN part to ELSE
            int depth = 0, body = -1, elsePos = -1;
            for (int i = first + 1; i < toks.Count; i++)
            {
                if (toks[i].IsP("(")) depth++;
                else if (toks[i].IsP(")")) depth--;
                else if (depth == 0 && body < 0 && toks[i].Type == T.Word && IfBodyStarts.Contains(toks[i].Text)) body = i;
                else if (depth == 0 && body >= 0 && toks[i].Is("ELSE")) { elsePos = i; break; }
            }
            if (body < 0)
            {
                RewriteStatement(toks, output);
                return;
            }
            string sql = "BEGIN NOT ATOMIC IF " + Part(toks, first + 1, body) + " THEN " + Part(toks, body, elsePos < 0 ? toks.Count : elsePos) + ";";
            if (elsePos >= 0)
                sql += " ELSE " + Part(toks, elsePos + 1, toks.Count) + ";";
            output.Add(sql + " END IF; END");
        }

        string Part(List<Tok> toks, int from, int to)
        {
            List<string> inner = new List<string>();
            RewriteStatement(toks.GetRange(from, to - from), inner);
            return string.Join("; ", inner.Where(s => s.Trim().Length > 0).Select(s => s.Trim()));
        }
    }
}
