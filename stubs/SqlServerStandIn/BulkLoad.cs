// Stands in for SQL Server: bulk load (SqlBulkCopy). "insert bulk table (columns) with (options)"
// announces it; the BULKLOAD message that follows carries COLMETADATA and ROW tokens, which are
// inserted into the MariaDB table with multi-row INSERTs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn
{
    public sealed class BulkLoad
    {
        const int RowsPerInsert = 200;

        public string Table;
        public bool KeepNulls;

        /// <summary>Parses "insert bulk [dbo].[t] ([a] Int, ...) with (KEEP_IDENTITY, ...)"; null if it is not one.</summary>
        public static BulkLoad Parse(string text)
        {
            Match m = Regex.Match(text, @"^\s*insert\s+bulk\s+(?<table>[^\(]+?)\s*\(", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string table = m.Groups["table"].Value.Split('.').Last().Trim().Trim('[', ']', '`', '"');
            Match options = Regex.Match(text, @"\)\s*with\s*\((?<opts>[^\)]*)\)\s*$", RegexOptions.IgnoreCase);
            string opts = options.Success ? options.Groups["opts"].Value.ToUpperInvariant() : "";
            // KEEP_NULLS is the only option read; the rest are dropped. The plain INSERTs below
            // fire MariaDB triggers whatever FIRE_TRIGGERS says, where SQL Server fires insert
            // triggers during a bulk load only with that option.
            return new BulkLoad { Table = table, KeepNulls = opts.Contains("KEEP_NULLS") };
        }

        /// <summary>Reads the BULKLOAD tokens and inserts the rows; returns the number of rows.</summary>
        public int Load(byte[] payload, MySqlConnection db)
        {
            TdsReader r = new TdsReader(payload);
            List<string> names = new List<string>();
            List<TdsReader.WireType> types = new List<TdsReader.WireType>();
            List<object[]> rows = new List<object[]>();
            while (!r.AtEnd)
            {
                byte token = r.Byte();
                if (token == 0x81)
                {
                    int count = r.UShort();
                    for (int i = 0; i < count; i++)
                    {
                        r.Int(); r.UShort(); // user type, flags
                        TdsReader.WireType t = r.TypeInfo();
                        if (t.Tds == 0x23 || t.Tds == 0x63 || t.Tds == 0x22)
                        {
                            int parts = r.Byte();
                            for (int p = 0; p < parts; p++) r.UsVarChar();
                        }
                        types.Add(t);
                        names.Add(r.BVarChar());
                    }
                }
                else if (token == 0xD1)
                {
                    object[] row = new object[types.Count];
                    for (int i = 0; i < types.Count; i++) row[i] = r.Value(types[i]);
                    rows.Add(row);
                }
                else break; // DONE
            }

            // SqlBulkCopy leaves identity columns out itself unless KeepIdentity is set
            List<int> used = Enumerable.Range(0, names.Count).ToList();
            if (used.Count == 0) return rows.Count;

            string head = "INSERT INTO `" + Table.Replace("`", "``") + "` (" + string.Join(", ", used.Select(i => "`" + names[i].Replace("`", "``") + "`")) + ") VALUES ";
            for (int start = 0; start < rows.Count; start += RowsPerInsert)
            {
                using (MySqlCommand cmd = new MySqlCommand("", db))
                {
                    StringBuilder sb = new StringBuilder(head);
                    int end = Math.Min(rows.Count, start + RowsPerInsert);
                    for (int row = start; row < end; row++)
                    {
                        sb.Append(row == start ? "(" : ", (");
                        for (int k = 0; k < used.Count; k++)
                        {
                            if (k > 0) sb.Append(", ");
                            object value = rows[row][used[k]];
                            if (value == null && !KeepNulls) { sb.Append("DEFAULT"); continue; }
                            string p = "@b" + row + "_" + k;
                            sb.Append(p);
                            cmd.Parameters.AddWithValue(p, value is Guid g ? g.ToString() : value ?? DBNull.Value);
                        }
                        sb.Append(')');
                    }
                    cmd.CommandText = sb.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
            return rows.Count;
        }
    }
}
