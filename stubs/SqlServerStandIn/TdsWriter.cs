// Stands in for SQL Server: builds the TDS 7.x tokens (COLMETADATA, ROW, DONE, ERROR, ENVCHANGE,
// RETURNSTATUS, RETURNVALUE, LOGINACK) that SqlClient and FreeTDS read.
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>The TDS column types the stand-in sends.</summary>
    public enum Kind { Int, Bit, Float, DateTime, Guid, NVarChar, VarBinary, Decimal }

    /// <summary>A TDS column (or output parameter) type: kind plus size/precision/scale.</summary>
    public sealed class TdsType
    {
        public Kind Kind;
        public int Size;        // Int: 1/2/4/8; Float: 4/8; NVarChar/VarBinary: max bytes, -1 = (max)
        public byte Precision;  // Decimal
        public byte Scale;      // Decimal
        public bool NotNull;    // sent without the nullable flag: Int, Bit, Float and DateTime then go as their fixed-length types

        public TdsType(Kind kind, int size = 0, byte precision = 0, byte scale = 0)
        {
            Kind = kind; Size = size; Precision = precision; Scale = scale;
        }

        public bool IsPlp { get { return (Kind == Kind.NVarChar || Kind == Kind.VarBinary) && Size < 0; } }
    }

    public sealed class TdsWriter
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        public const ushort DoneFinal = 0, DoneMore = 1, DoneError = 2, DoneInXact = 4, DoneCount = 0x10, DoneAttn = 0x20;
        public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3;

        readonly MemoryStream _ms = new MemoryStream();
        readonly BinaryWriter _w;

        public TdsWriter() { _w = new BinaryWriter(_ms); }

        public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }
        public long Length { get { _w.Flush(); return _ms.Length; } }
        public void Clear() { _w.Flush(); _ms.SetLength(0); }

        public void Byte(byte b) { _w.Write(b); }
        public void UShort(int v) { _w.Write((ushort)v); }
        public void Int(int v) { _w.Write(v); }
        public void Long(long v) { _w.Write(v); }
        public void Bytes(byte[] b) { _w.Write(b); }

        public void BVarChar(string s)
        {
            s = s ?? "";
            _w.Write((byte)s.Length);
            _w.Write(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            s = s ?? "";
            _w.Write((ushort)s.Length);
            _w.Write(Encoding.Unicode.GetBytes(s));
        }

        // ---- tokens -----------------------------------------------------------------------------

        public void Done(byte token, ushort status, ushort curCmd, long rowCount)
        {
            Byte(token); UShort(status); UShort(curCmd); Long(rowCount);
        }

        public void Error(int number, byte state, byte severity, string message, string procName = "", int line = 1)
        {
            Message(0xAA, number, state, severity, message, procName, line);
        }

        public void Info(int number, string message)
        {
            Message(0xAB, number, 1, 0, message, "", 1);
        }

        void Message(byte token, int number, byte state, byte severity, string message, string procName, int line)
        {
            message = message ?? "";
            if (message.Length > 4000) message = message.Substring(0, 4000);
            // The server name is fixed here for every ERROR and INFO token, whereas SQL Server
            // sends its own server name.
            string server = "SQLSTANDIN";
            int len = 4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + procName.Length * 2 + 4;
            Byte(token); UShort(len); Int(number); Byte(state); Byte(severity);
            UsVarChar(message); BVarChar(server); BVarChar(procName); Int(line);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            int len = 1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2;
            Byte(0xE3); UShort(len); Byte(type); BVarChar(newValue); BVarChar(oldValue);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3); UShort(1 + 1 + newValue.Length + 1 + oldValue.Length); Byte(type);
            Byte((byte)newValue.Length); Bytes(newValue); Byte((byte)oldValue.Length); Bytes(oldValue);
        }

        public void LoginAck(uint tdsVersion)
        {
            string prog = "Microsoft SQL Server";
            Byte(0xAD); UShort(1 + 4 + 1 + prog.Length * 2 + 4);
            Byte(1);
            // The TDS version is echoed from the caller, but the server version below is always
            // 15.0.2000, whereas SQL Server reports its own build.
            Byte((byte)(tdsVersion >> 24)); Byte((byte)(tdsVersion >> 16)); Byte((byte)(tdsVersion >> 8)); Byte((byte)tdsVersion);
            BVarChar(prog);
            Byte(15); Byte(0); Byte(0x07); Byte(0xD0); // 15.0.2000
        }

        public void ReturnStatus(int value) { Byte(0x79); Int(value); }

        public void ReturnValue(int ordinal, string name, TdsType type, object value)
        {
            Byte(0xAC); UShort(ordinal); BVarChar(name); Byte(0x01); Int(0); UShort(0x0001);
            TypeInfo(type);
            Value(type, value);
        }

        public void ColMetadata(string[] names, TdsType[] types, ushort[] flags)
        {
            Byte(0x81); UShort(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                Int(0);
                UShort(flags[i]);
                TypeInfo(types[i]);
                string name = names[i] ?? "";
                if (name.Length > 128) name = name.Substring(0, 128);
                BVarChar(name);
            }
        }

        public void Row(TdsType[] types, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < types.Length; i++) Value(types[i], values[i]);
        }

        // ---- types ------------------------------------------------------------------------------

        public void TypeInfo(TdsType t)
        {
            switch (t.Kind)
            {
                case Kind.Int: if (t.NotNull) Byte((byte)(t.Size == 1 ? 0x30 : t.Size == 2 ? 0x34 : t.Size == 4 ? 0x38 : 0x7F)); else { Byte(0x26); Byte((byte)t.Size); } break;
                case Kind.Bit: if (t.NotNull) Byte(0x32); else { Byte(0x68); Byte(1); } break;
                case Kind.Float: if (t.NotNull) Byte((byte)(t.Size == 4 ? 0x3B : 0x3E)); else { Byte(0x6D); Byte((byte)t.Size); } break;
                case Kind.DateTime: if (t.NotNull) Byte(0x3D); else { Byte(0x6F); Byte(8); } break;
                case Kind.Guid: Byte(0x24); Byte(16); break;
                // Decimal always goes with length 17, here and in each value, whereas SQL Server
                // sends 5, 9, 13 or 17 bytes according to the precision.
                case Kind.Decimal: Byte(0x6A); Byte(17); Byte(t.Precision); Byte(t.Scale); break;
                case Kind.NVarChar: Byte(0xE7); UShort(t.Size < 0 ? 0xFFFF : t.Size); Bytes(Collation); break;
                case Kind.VarBinary: Byte(0xA5); UShort(t.Size < 0 ? 0xFFFF : t.Size); break;
            }
        }

        public void Value(TdsType t, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (t.Kind)
            {
                case Kind.Int:
                    if (isNull) { Byte(0); break; }
                    if (!t.NotNull) Byte((byte)t.Size);
                    long l = Convert.ToInt64(v);
                    if (t.Size == 1) Byte((byte)l);
                    else if (t.Size == 2) _w.Write((short)l);
                    else if (t.Size == 4) Int((int)l);
                    else Long(l);
                    break;
                case Kind.Bit:
                    if (isNull) { Byte(0); break; }
                    if (!t.NotNull) Byte(1);
                    Byte((byte)(ToBool(v) ? 1 : 0));
                    break;
                case Kind.Float:
                    if (isNull) { Byte(0); break; }
                    if (!t.NotNull) Byte((byte)t.Size);
                    if (t.Size == 4) _w.Write(Convert.ToSingle(v)); else _w.Write(Convert.ToDouble(v));
                    break;
                case Kind.DateTime:
                    if (isNull) { Byte(0); break; }
                    if (!t.NotNull) Byte(8);
                    WriteDateTime(ToDateTime(v));
                    break;
                case Kind.Guid:
                    if (isNull) { Byte(0); break; }
                    Byte(16); Bytes((v is Guid g ? g : Guid.Parse(Convert.ToString(v))).ToByteArray());
                    break;
                case Kind.Decimal:
                    if (isNull) { Byte(0); break; }
                    SqlDecimal d = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(v)), t.Precision, t.Scale);
                    Byte(17); Byte((byte)(d.IsPositive ? 1 : 0));
                    foreach (int part in d.Data) Int(part);
                    break;
                case Kind.NVarChar:
                    Variable(t, isNull ? null : Encoding.Unicode.GetBytes(ToText(v)));
                    break;
                case Kind.VarBinary:
                    Variable(t, isNull ? null : (v is byte[] b ? b : Encoding.UTF8.GetBytes(Convert.ToString(v))));
                    break;
            }
        }

        void Variable(TdsType t, byte[] data)
        {
            if (!t.IsPlp)
            {
                if (data == null) { UShort(0xFFFF); return; }
                UShort(data.Length); Bytes(data);
                return;
            }
            if (data == null) { Long(-1); return; }
            Long(data.Length);
            if (data.Length > 0) { Int(data.Length); Bytes(data); }
            Int(0);
        }

        void WriteDateTime(DateTime dt)
        {
            DateTime epoch = new DateTime(1900, 1, 1);
            int days = (int)Math.Floor((dt.Date - epoch).TotalDays);
            long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
            if (ticks >= 300L * 86400) { days++; ticks -= 300L * 86400; }
            Int(days); Int((int)ticks);
        }

        static bool ToBool(object v)
        {
            if (v is bool b) return b;
            if (v is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToInt64(v) != 0;
        }

        static DateTime ToDateTime(object v)
        {
            if (v is DateTime dt) return dt;
            if (v is DateTimeOffset dto) return dto.DateTime;
            return DateTime.Parse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string ToText(object v)
        {
            if (v is string s) return s;
            if (v is byte[] b) return Encoding.UTF8.GetString(b);
            if (v is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (v is bool bo) return bo ? "1" : "0";
            if (v is IFormattable f) return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ToString(v);
        }
    }
}
