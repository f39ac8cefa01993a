// Stands in for SQL Server: reads the parts of TDS client messages (LOGIN7, RPC parameters with their
// TYPE_INFO and values) that SqlClient and FreeTDS send.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>One RPC parameter: name (with @), output flag, declared type and value.</summary>
    public sealed class RpcParam
    {
        public string Name;
        public bool IsOutput;
        public TdsType Type;   // the type a RETURNVALUE for it is sent in
        public object Value;  // null for NULL
    }

    public sealed class TdsReader
    {
        readonly byte[] _b;
        public int Pos;

        public TdsReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }

        public bool AtEnd { get { return Pos >= _b.Length; } }
        public byte Byte() { return _b[Pos++]; }
        public ushort UShort() { ushort v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
        public int Int() { int v = BitConverter.ToInt32(_b, Pos); Pos += 4; return v; }
        public long Long() { long v = BitConverter.ToInt64(_b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { byte[] r = new byte[n]; Buffer.BlockCopy(_b, Pos, r, 0, n); Pos += n; return r; }
        public string Unicode(int chars) { string s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() { return Unicode(Byte()); }
        public string UsVarChar() { return Unicode(UShort()); }

        /// <summary>Skips ALL_HEADERS (TDS 7.2+) and returns the transaction descriptor if one is given.</summary>
        public long AllHeaders()
        {
            long descriptor = 0;
            int start = Pos;
            int total = Int();
            while (Pos < start + total)
            {
                int hstart = Pos;
                int len = Int();
                ushort type = UShort();
                if (type == 2) descriptor = Long();
                Pos = hstart + len;
            }
            Pos = start + total;
            return descriptor;
        }

        /// <summary>Reads one RPC parameter (name, status, TYPE_INFO, value).</summary>
        public RpcParam Param()
        {
            RpcParam p = new RpcParam();
            p.Name = BVarChar();
            byte status = Byte();
            p.IsOutput = (status & 1) != 0;
            WireType t = TypeInfo();
            p.Type = t.Type;
            try
            {
                if (t.Tds == 0x23 || t.Tds == 0x63 || t.Tds == 0x22)
                {
                    // in RPC parameters a text/ntext/image value has no text pointer
                    int n = Int();
                    byte[] d = n < 0 ? null : Bytes(n);
                    p.Value = d == null || t.Tds == 0x22 ? (object)d : t.Tds == 0x63 ? Encoding.Unicode.GetString(d) : Encoding.Latin1.GetString(d);
                }
                else p.Value = Value(t);
            }
            catch (NotSupportedException ex) { throw new NotSupportedException("parameter " + p.Name + ": " + ex.Message); }
            return p;
        }

        /// <summary>A TYPE_INFO as sent: the TDS type byte and its length, precision, scale.</summary>
        public sealed class WireType
        {
            public byte Tds;
            public int MaxLength;
            public byte Precision, Scale;
            public TdsType Type; // the type the stand-in answers in
        }

        public WireType TypeInfo()
        {
            WireType t = new WireType { Tds = Byte() };
            switch (t.Tds)
            {
                case 0x1F: t.Type = new TdsType(Kind.Int, 4); break; // NULLTYPE
                case 0x30: t.Type = new TdsType(Kind.Int, 1); break;
                case 0x32: t.Type = new TdsType(Kind.Bit); break;
                case 0x34: t.Type = new TdsType(Kind.Int, 2); break;
                case 0x38: t.Type = new TdsType(Kind.Int, 4); break;
                case 0x7F: t.Type = new TdsType(Kind.Int, 8); break;
                case 0x3B: t.Type = new TdsType(Kind.Float, 4); break;
                case 0x3E: t.Type = new TdsType(Kind.Float, 8); break;
                case 0x3D: case 0x3A: t.Type = new TdsType(Kind.DateTime); break;
                case 0x3C: t.Type = new TdsType(Kind.Decimal, 0, 19, 4); break;
                case 0x7A: t.Type = new TdsType(Kind.Decimal, 0, 10, 4); break;
                case 0x26: t.MaxLength = Byte(); t.Type = new TdsType(Kind.Int, t.MaxLength); break;
                case 0x68: t.MaxLength = Byte(); t.Type = new TdsType(Kind.Bit); break;
                case 0x6D: t.MaxLength = Byte(); t.Type = new TdsType(Kind.Float, t.MaxLength); break;
                case 0x6E: t.MaxLength = Byte(); t.Type = new TdsType(Kind.Decimal, 0, 19, 4); break;
                case 0x6F: t.MaxLength = Byte(); t.Type = new TdsType(Kind.DateTime); break;
                case 0x24: t.MaxLength = Byte(); t.Type = new TdsType(Kind.Guid); break;
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                    t.MaxLength = Byte(); t.Precision = Byte(); t.Scale = Byte();
                    t.Type = new TdsType(Kind.Decimal, 0, t.Precision, t.Scale);
                    break;
                case 0x28: t.Type = new TdsType(Kind.DateTime); break;
                // time is answered as nvarchar text, unlike SQL Server, which keeps it as time.
                case 0x29: t.Scale = Byte(); t.Type = new TdsType(Kind.NVarChar, 32); break;
                case 0x2A: case 0x2B: t.Scale = Byte(); t.Type = new TdsType(Kind.DateTime); break;
                case 0x27: case 0x2F: case 0x25: case 0x2D:
                    {
                        t.MaxLength = Byte();
                        bool text = t.Tds == 0x27 || t.Tds == 0x2F;
                        t.Type = new TdsType(text ? Kind.NVarChar : Kind.VarBinary, text ? t.MaxLength * 2 : t.MaxLength);
                        break;
                    }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    {
                        t.MaxLength = UShort();
                        bool text = t.Tds != 0xA5 && t.Tds != 0xAD;
                        bool unicode = t.Tds == 0xE7 || t.Tds == 0xEF;
                        // The five collation bytes are skipped, and such text is later read as
                        // Latin-1; SQL Server decodes it by the collation's code page.
                        if (text) Bytes(5);
                        int size = t.MaxLength == 0xFFFF ? -1 : (unicode || !text ? t.MaxLength : Math.Min(t.MaxLength * 2, 8000));
                        t.Type = new TdsType(text ? Kind.NVarChar : Kind.VarBinary, size);
                        break;
                    }
                case 0x23: case 0x63: case 0x22:
                    t.MaxLength = Int();
                    if (t.Tds != 0x22) Bytes(5);
                    t.Type = new TdsType(t.Tds == 0x22 ? Kind.VarBinary : Kind.NVarChar, -1);
                    break;
                case 0xF1:
                    if (Byte() != 0) { BVarChar(); BVarChar(); UsVarChar(); }
                    t.Type = new TdsType(Kind.NVarChar, -1);
                    break;
                default:
                    // Types such as sql_variant, UDTs and table-valued parameters, which SQL
                    // Server accepts, end here as NotSupportedException.
                    throw new NotSupportedException(string.Format("TDS type 0x{0:X2} is not handled by the stand-in", t.Tds));
            }
            return t;
        }

        /// <summary>Reads a value of the given type (null for NULL).</summary>
        public object Value(WireType t)
        {
            switch (t.Tds)
            {
                case 0x1F: return null;
                case 0x30: return Byte();
                case 0x32: return Byte() != 0;
                case 0x34: return (short)UShort();
                case 0x38: return Int();
                case 0x7F: return Long();
                case 0x3B: return (double)BitConverter.ToSingle(Bytes(4), 0);
                case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);
                case 0x3D: return DateTime8();
                case 0x3A: return DateTime4();
                case 0x3C: return Money8();
                case 0x7A: return Int() / 10000m;
                case 0x26:
                    {
                        int n = Byte();
                        if (n == 1) return Byte();
                        if (n == 2) return (short)UShort();
                        if (n == 4) return Int();
                        if (n == 8) return Long();
                        return null;
                    }
                case 0x68: return Byte() != 0 ? (object)(Byte() != 0) : null;
                case 0x6D:
                    {
                        int n = Byte();
                        if (n == 4) return (double)BitConverter.ToSingle(Bytes(4), 0);
                        if (n == 8) return BitConverter.ToDouble(Bytes(8), 0);
                        return null;
                    }
                case 0x6E:
                    {
                        int n = Byte();
                        if (n == 4) return Int() / 10000m;
                        if (n == 8) return Money8();
                        return null;
                    }
                case 0x6F:
                    {
                        int n = Byte();
                        if (n == 4) return DateTime4();
                        if (n == 8) return DateTime8();
                        return null;
                    }
                case 0x24: return Byte() == 16 ? (object)new Guid(Bytes(16)) : null;
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                    {
                        int n = Byte();
                        if (n == 0) return null;
                        bool positive = Byte() == 1;
                        byte[] mag = Bytes(n - 1);
                        int[] data = new int[4];
                        for (int i = 0; i < mag.Length / 4 && i < 4; i++) data[i] = BitConverter.ToInt32(mag, i * 4);
                        return new SqlDecimal(t.Precision, t.Scale, positive, data).Value;
                    }
                case 0x28: return Byte() == 3 ? (object)new DateTime(1, 1, 1).AddDays(Days3()) : null;
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int n = Byte();
                        if (n == 0) return null;
                        int timeLen = t.Scale <= 2 ? 3 : t.Scale <= 4 ? 4 : 5;
                        long ticks = 0;
                        for (int i = 0; i < timeLen; i++) ticks |= (long)Byte() << (8 * i);
                        for (int i = t.Scale; i < 7; i++) ticks *= 10;
                        TimeSpan time = new TimeSpan(ticks);
                        if (t.Tds == 0x29) return time.ToString();
                        DateTime dt = new DateTime(1, 1, 1).AddDays(Days3()).Add(time);
                        // The offset is added and then dropped, giving a plain DateTime; SQL
                        // Server keeps a datetimeoffset with its offset.
                        if (t.Tds == 0x2B) { short offset = (short)UShort(); dt = dt.AddMinutes(offset); }
                        return dt;
                    }
                case 0x27: case 0x2F: case 0x25: case 0x2D:
                    {
                        int n = Byte();
                        if (n == 0xFF) return null;
                        byte[] d = Bytes(n);
                        return t.Tds == 0x27 || t.Tds == 0x2F ? (object)Encoding.Latin1.GetString(d) : d;
                    }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    {
                        byte[] d = t.MaxLength == 0xFFFF ? Plp() : ShortData();
                        if (d == null) return null;
                        if (t.Tds == 0xA5 || t.Tds == 0xAD) return d;
                        return t.Tds == 0xE7 || t.Tds == 0xEF ? Encoding.Unicode.GetString(d) : Encoding.Latin1.GetString(d);
                    }
                case 0x23: case 0x63: case 0x22:
                    {
                        int ptr = Byte();
                        if (ptr == 0) return null;
                        Bytes(ptr + 8); // text pointer and timestamp
                        int n = Int();
                        byte[] d = Bytes(n);
                        return t.Tds == 0x22 ? d : t.Tds == 0x63 ? Encoding.Unicode.GetString(d) : (object)Encoding.Latin1.GetString(d);
                    }
                case 0xF1:
                    {
                        byte[] d = Plp();
                        return d == null ? null : Encoding.Unicode.GetString(d);
                    }
            }
            throw new NotSupportedException(string.Format("TDS type 0x{0:X2} is not handled by the stand-in", t.Tds));
        }

        byte[] ShortData()
        {
            int n = UShort();
            return n == 0xFFFF ? null : Bytes(n);
        }

        byte[] Plp()
        {
            long total = Long();
            if (total == -1) return null;
            MemoryStream ms = new MemoryStream();
            for (int chunk = Int(); chunk != 0; chunk = Int()) ms.Write(Bytes(chunk), 0, chunk);
            return ms.ToArray();
        }

        int Days3() { return Byte() | (Byte() << 8) | (Byte() << 16); }

        DateTime DateTime8()
        {
            int days = Int(); int ticks = Int();
            return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0) / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond);
        }

        DateTime DateTime4()
        {
            int days = UShort(); int minutes = UShort();
            return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes);
        }

        decimal Money8()
        {
            long hi = (uint)Int(); long lo = (uint)Int();
            return ((hi << 32) | lo) / 10000m;
        }

        /// <summary>LOGIN7 fields the stand-in uses.</summary>
        public static Dictionary<string, string> Login7(byte[] b, out uint tdsVersion, out int packetSize, out bool integratedSecurity)
        {
            TdsReader r = new TdsReader(b);
            tdsVersion = BitConverter.ToUInt32(b, 4);
            packetSize = BitConverter.ToInt32(b, 8);
            integratedSecurity = (b[25] & 0x80) != 0;
            string[] names = { "host", "user", "password", "app", "server", "ext", "lib", "language", "database" };
            Dictionary<string, string> result = new Dictionary<string, string>();
            for (int i = 0; i < names.Length; i++)
            {
                int off = BitConverter.ToUInt16(b, 36 + i * 4);
                int len = BitConverter.ToUInt16(b, 38 + i * 4);
                if (names[i] == "ext") continue;
                if (names[i] == "password")
                {
                    byte[] pw = new byte[len * 2];
                    for (int j = 0; j < pw.Length; j++)
                    {
                        byte x = (byte)(b[off + j] ^ 0xA5);
                        pw[j] = (byte)((x << 4) | (x >> 4));
                    }
                    result[names[i]] = Encoding.Unicode.GetString(pw);
                }
                else
                    result[names[i]] = Encoding.Unicode.GetString(b, off, len * 2);
            }
            return result;
        }
    }
}
