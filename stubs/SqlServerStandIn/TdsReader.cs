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
            byte type = Byte();
            switch (type)
            {
                case 0x1F: p.Type = new TdsType(Kind.Int, 4); break; // NULLTYPE
                case 0x30: p.Type = new TdsType(Kind.Int, 1); p.Value = Byte(); break;
                case 0x32: p.Type = new TdsType(Kind.Bit); p.Value = Byte() != 0; break;
                case 0x34: p.Type = new TdsType(Kind.Int, 2); p.Value = (short)UShort(); break;
                case 0x38: p.Type = new TdsType(Kind.Int, 4); p.Value = Int(); break;
                case 0x7F: p.Type = new TdsType(Kind.Int, 8); p.Value = Long(); break;
                case 0x3B: p.Type = new TdsType(Kind.Float, 4); p.Value = BitConverter.ToSingle(Bytes(4), 0); break;
                case 0x3E: p.Type = new TdsType(Kind.Float, 8); p.Value = BitConverter.ToDouble(Bytes(8), 0); break;
                case 0x3D: p.Type = new TdsType(Kind.DateTime); p.Value = DateTime8(); break;
                case 0x3A: p.Type = new TdsType(Kind.DateTime); p.Value = DateTime4(); break;
                case 0x3C: p.Type = new TdsType(Kind.Decimal, 0, 19, 4); p.Value = Money8(); break;
                case 0x7A: p.Type = new TdsType(Kind.Decimal, 0, 10, 4); p.Value = Int() / 10000m; break;
                case 0x26: // INTN
                    {
                        int max = Byte(); int n = Byte();
                        p.Type = new TdsType(Kind.Int, max);
                        if (n == 1) p.Value = Byte(); else if (n == 2) p.Value = (short)UShort(); else if (n == 4) p.Value = Int(); else if (n == 8) p.Value = Long();
                        break;
                    }
                case 0x68: Byte(); p.Type = new TdsType(Kind.Bit); if (Byte() != 0) p.Value = Byte() != 0; break;
                case 0x6D: // FLTN
                    {
                        int max = Byte(); int n = Byte();
                        p.Type = new TdsType(Kind.Float, max);
                        if (n == 4) p.Value = (double)BitConverter.ToSingle(Bytes(4), 0); else if (n == 8) p.Value = BitConverter.ToDouble(Bytes(8), 0);
                        break;
                    }
                case 0x6E: // MONEYN
                    {
                        Byte(); int n = Byte();
                        p.Type = new TdsType(Kind.Decimal, 0, 19, 4);
                        if (n == 4) p.Value = Int() / 10000m; else if (n == 8) p.Value = Money8();
                        break;
                    }
                case 0x6F: // DATETIMN
                    {
                        Byte(); int n = Byte();
                        p.Type = new TdsType(Kind.DateTime);
                        if (n == 4) p.Value = DateTime4(); else if (n == 8) p.Value = DateTime8();
                        break;
                    }
                case 0x24: // GUID
                    {
                        Byte(); int n = Byte();
                        p.Type = new TdsType(Kind.Guid);
                        if (n == 16) p.Value = new Guid(Bytes(16));
                        break;
                    }
                case 0x37: case 0x3F: case 0x6A: case 0x6C: // DECIMAL/NUMERIC(N)
                    {
                        Byte(); byte prec = Byte(); byte scale = Byte(); int n = Byte();
                        p.Type = new TdsType(Kind.Decimal, 0, prec, scale);
                        if (n > 0)
                        {
                            bool positive = Byte() == 1;
                            int[] data = new int[4];
                            for (int i = 0; i < (n - 1) / 4; i++) data[i] = Int();
                            p.Value = new SqlDecimal(prec, scale, positive, data).Value;
                        }
                        break;
                    }
                case 0x28: // DATEN
                    {
                        p.Type = new TdsType(Kind.DateTime);
                        if (Byte() == 3) p.Value = new DateTime(1, 1, 1).AddDays(Days3());
                        break;
                    }
                case 0x29: case 0x2A: case 0x2B: // TIMEN, DATETIME2N, DATETIMEOFFSETN
                    {
                        byte scale = Byte(); int n = Byte();
                        p.Type = type == 0x29 ? new TdsType(Kind.NVarChar, 32) : new TdsType(Kind.DateTime);
                        if (n == 0) break;
                        int timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        long t = 0;
                        for (int i = 0; i < timeLen; i++) t |= (long)Byte() << (8 * i);
                        for (int i = scale; i < 7; i++) t *= 10;
                        TimeSpan time = new TimeSpan(t);
                        if (type == 0x29) { p.Value = time.ToString(); break; }
                        DateTime dt = new DateTime(1, 1, 1).AddDays(Days3()).Add(time);
                        if (type == 0x2B) { short offset = (short)UShort(); dt = dt.AddMinutes(offset); }
                        p.Value = dt;
                        break;
                    }
                case 0x27: case 0x2F: case 0x25: case 0x2D: // short VARCHAR/CHAR/VARBINARY/BINARY
                    {
                        int max = Byte(); int n = Byte();
                        bool text = type == 0x27 || type == 0x2F;
                        p.Type = new TdsType(text ? Kind.NVarChar : Kind.VarBinary, text ? max * 2 : max);
                        if (n != 0xFF) { byte[] d = Bytes(n); p.Value = text ? (object)Encoding.Latin1.GetString(d) : d; }
                        break;
                    }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD: // BIG(VAR)CHAR, N(VAR)CHAR, BIG(VAR)BINARY
                    {
                        int max = UShort();
                        bool text = type != 0xA5 && type != 0xAD;
                        bool unicode = type == 0xE7 || type == 0xEF;
                        if (text) Bytes(5);
                        int size = max == 0xFFFF ? -1 : (unicode || !text ? max : Math.Min(max * 2, 8000));
                        p.Type = new TdsType(text ? Kind.NVarChar : Kind.VarBinary, size);
                        byte[] d = max == 0xFFFF ? Plp() : ShortData();
                        if (d != null) p.Value = !text ? d : unicode ? Encoding.Unicode.GetString(d) : (object)Encoding.Latin1.GetString(d);
                        break;
                    }
                case 0x23: case 0x63: case 0x22: // TEXT, NTEXT, IMAGE
                    {
                        Int();
                        if (type != 0x22) Bytes(5);
                        p.Type = new TdsType(type == 0x22 ? Kind.VarBinary : Kind.NVarChar, -1);
                        int n = Int();
                        if (n >= 0)
                        {
                            byte[] d = Bytes(n);
                            p.Value = type == 0x22 ? d : type == 0x63 ? Encoding.Unicode.GetString(d) : (object)Encoding.Latin1.GetString(d);
                        }
                        break;
                    }
                case 0xF1: // XML
                    {
                        if (Byte() != 0) { BVarChar(); BVarChar(); UsVarChar(); }
                        p.Type = new TdsType(Kind.NVarChar, -1);
                        byte[] d = Plp();
                        if (d != null) p.Value = Encoding.Unicode.GetString(d);
                        break;
                    }
                default:
                    throw new NotSupportedException(string.Format("parameter {0}: TDS type 0x{1:X2} is not handled by the stand-in", p.Name, type));
            }
            return p;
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
