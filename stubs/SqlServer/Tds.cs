// Stand-in for SQL Server: reading requests and writing tokens of the TDS 7.4 protocol (MS-TDS).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace StandIn.SqlServer;

/// <summary>Column types the stand-in answers with.</summary>
enum Ty { Guid, Bit, Int, BigInt, Float, Dto, Dt2, Str, StrMax }

/// <summary>A table-valued parameter: its type name and rows.</summary>
sealed record Tvp(string TypeName, int Columns, List<object?[]> Rows);

/// <summary>TYPE_INFO of a parameter or TVP column.</summary>
readonly record struct TypeInfo(byte T, int Len, byte Scale, string? TypeName);

sealed class TdsReader(byte[] b)
{
    public int Pos;
    public bool More => Pos < b.Length;
    public byte Peek => b[Pos];
    public byte U8() => b[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
    public byte[] Bytes(int n) { var r = b.AsSpan(Pos, n).ToArray(); Pos += n; return r; }
    public string Chars(int n) { var s = Encoding.Unicode.GetString(b, Pos, n * 2); Pos += n * 2; return s; }
    public string BVarchar() => Chars(U8());

    public TypeInfo Type()
    {
        byte t = U8();
        switch (t)
        {
            case 0x24 or 0x26 or 0x68 or 0x6D or 0x6F: return new(t, U8(), 0, null);
            case 0x29 or 0x2A or 0x2B: return new(t, 0, U8(), null);
            case 0x28: return new(t, 0, 0, null);
            case 0x6A or 0x6C: { int l = U8(); U8(); return new(t, l, U8(), null); }
            case 0xE7 or 0xA7 or 0xEF or 0xAF: { int l = U16(); Pos += 5; return new(t, l, 0, null); }
            case 0xA5 or 0xAD: return new(t, U16(), 0, null);
            case 0xF3: BVarchar(); BVarchar(); return new(t, 0, 0, BVarchar());
            // Parameter types outside this list, such as money or xml, throw here, while SQL
            // Server accepts them.
            default: throw new NotSupportedException($"TDS type 0x{t:X2} is not supported by the stand-in");
        }
    }

    /// <summary>A value as SQLite binds it: null, long, double, string or byte[]; a Tvp for a table.</summary>
    public object? Value(TypeInfo ti)
    {
        if (ti.T is 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD)
        {
            byte[]? d = ti.Len == 0xFFFF ? Plp() : U16() is var l && l != 0xFFFF ? Bytes(l) : null;
            if (d == null) return null;
            return ti.T switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(d), 0xA7 or 0xAF => Encoding.Latin1.GetString(d), _ => d };
        }
        if (ti.T == 0xF3) return Table(ti.TypeName!);
        int n = U8();
        if (n == 0) return null;
        var s = Bytes(n);
        switch (ti.T)
        {
            case 0x24: return new Guid(s).ToString();
            case 0x26 or 0x68: return n switch { 1 => (long)s[0], 2 => (long)BinaryPrimitives.ReadInt16LittleEndian(s), 4 => (long)BinaryPrimitives.ReadInt32LittleEndian(s), _ => BinaryPrimitives.ReadInt64LittleEndian(s) };
            case 0x6D: return n == 4 ? (double)BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadDoubleLittleEndian(s);
            // Decimal and numeric values become a double here, so digits beyond double precision
            // are lost, whereas SQL Server keeps them exact up to precision 38.
            case 0x6A or 0x6C: return (double)new System.Numerics.BigInteger(s.AsSpan(1), true) / Math.Pow(10, ti.Scale) * (s[0] == 1 ? 1 : -1);
            case 0x28: return new DateTime(Le(s) * TimeSpan.TicksPerDay).ToString("yyyy-MM-dd");
            case 0x29: return TimeSpan.FromTicks(Le(s) * (long)Math.Pow(10, 7 - ti.Scale)).ToString("c");
            case 0x2A: return Dt(s, n - 3, ti.Scale).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff");
            case 0x2B:
                var utc = new DateTimeOffset(Dt(s, n - 5, ti.Scale), TimeSpan.Zero);
                return utc.ToOffset(TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(s.AsSpan(n - 2)))).ToString("o", CultureInfo.InvariantCulture);
            case 0x6F: return (n == 4 ? new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(s)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(2)))
                : new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(s)).AddMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(4)) * 10 / 3.0)).ToString("yyyy-MM-dd'T'HH:mm:ss.fff");
        }
        return s;
    }

    static long Le(ReadOnlySpan<byte> s) { long v = 0; for (int i = s.Length - 1; i >= 0; i--) v = v << 8 | s[i]; return v; }

    static DateTime Dt(byte[] s, int timeLen, byte scale) =>
        new DateTime(Le(s.AsSpan(timeLen, 3)) * TimeSpan.TicksPerDay + Le(s.AsSpan(0, timeLen)) * (long)Math.Pow(10, 7 - scale));

    byte[]? Plp()
    {
        if (BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8)) == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint c; (c = U32()) != 0;) ms.Write(Bytes((int)c));
        return ms.ToArray();
    }

    Tvp Table(string typeName)
    {
        var cols = new List<TypeInfo>();
        int count = U16();
        for (int i = 0; count != 0xFFFF && i < count; i++) { U32(); U16(); cols.Add(Type()); BVarchar(); }
        for (byte tok; (tok = U8()) != 0;) Pos += U16() * (tok == 0x10 ? 3 : 2); // TVP_ORDER_UNIQUE, TVP_COLUMN_ORDERING
        var rows = new List<object?[]>();
        while (U8() == 1) rows.Add(cols.Select(Value).ToArray());
        return new Tvp(typeName, cols.Count, rows);
    }
}

sealed class TdsWriter
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // Latin1_General, case-insensitive
    public readonly MemoryStream S = new();
    public void U8(int v) => S.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
    public void U64(ulong v) { U32((long)(v & 0xFFFFFFFF)); U32((long)(v >> 32)); }
    public void Str(string s) => S.Write(Encoding.Unicode.GetBytes(s));
    public void BVarchar(string s) { U8(s.Length); Str(s); }

    public void Done(int token, int status, long count) { U8(token); U16(status); U16(0); U64((ulong)count); }
    public void ReturnStatus(int v) { U8(0x79); U32(v); }

    public void EnvChange(int type, string now, string was) { U8(0xE3); U16(3 + 2 * (now.Length + was.Length)); U8(type); BVarchar(now); BVarchar(was); }
    public void CollationChange() { U8(0xE3); U16(8); U8(7); U8(5); S.Write(Collation); U8(0); }

    /// <summary>ERROR (0xAA) or INFO (0xAB) token.</summary>
    public void Message(bool error, int number, string text, int cls)
    {
        const string server = "stand-in";
        if (text.Length > 4000) text = text[..4000];
        U8(error ? 0xAA : 0xAB);
        U16(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * server.Length + 1 + 4);
        U32(number); U8(1); U8(cls);
        U16(text.Length); Str(text);
        // The procedure name is always empty and the line number always 1, whereas SQL Server
        // reports the procedure and line that raised the message.
        BVarchar(server); BVarchar(""); U32(1);
    }

    public void LoginAck()
    {
        const string name = "SQL Server stand-in";
        U8(0xAD); U16(1 + 4 + 1 + 2 * name.Length + 4);
        U8(1); S.Write([0x74, 0x00, 0x00, 0x04]); BVarchar(name); S.Write([16, 0, 0, 1]);
    }

    public void ColMetadata(string[] names, Ty[] tys)
    {
        U8(0x81); U16(names.Length);
        for (int i = 0; i < names.Length; i++)
        {
            // Every column is marked nullable here, unlike SQL Server, which reports each column's
            // real nullability.
            U32(0); U16(1); // user type, flags: nullable
            switch (tys[i])
            {
                case Ty.Guid: U8(0x24); U8(16); break;
                case Ty.Bit: U8(0x68); U8(1); break;
                case Ty.Int: U8(0x26); U8(4); break;
                case Ty.BigInt: U8(0x26); U8(8); break;
                case Ty.Float: U8(0x6D); U8(8); break;
                case Ty.Dto: U8(0x2B); U8(7); break;
                case Ty.Dt2: U8(0x2A); U8(7); break;
                default: U8(0xE7); U16(tys[i] == Ty.Str ? 8000 : 0xFFFF); S.Write(Collation); break;
            }
            var n = names[i].Length > 128 ? names[i][..128] : names[i];
            BVarchar(n);
        }
    }

    public void Row(Ty[] tys, object?[] row)
    {
        U8(0xD1);
        for (int i = 0; i < tys.Length; i++) Value(tys[i], row[i]);
    }

    void Value(Ty t, object? v)
    {
        if (t is Ty.Str or Ty.StrMax)
        {
            if (v == null) { if (t == Ty.Str) U16(0xFFFF); else U64(ulong.MaxValue); return; }
            var b = Encoding.Unicode.GetBytes(Conv.Text(v));
            if (t == Ty.Str) { U16(b.Length); S.Write(b); return; }
            U64((ulong)b.Length);
            if (b.Length > 0) { U32(b.Length); S.Write(b); }
            U32(0);
            return;
        }
        if (v == null) { U8(0); return; }
        switch (t)
        {
            case Ty.Guid: U8(16); S.Write(Conv.Guid(v).ToByteArray()); break;
            case Ty.Bit: U8(1); U8(Conv.Long(v) != 0 ? 1 : 0); break;
            case Ty.Int: U8(4); U32((int)Conv.Long(v)); break;
            case Ty.BigInt: U8(8); U64((ulong)Conv.Long(v)); break;
            case Ty.Float: U8(8); U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, CultureInfo.InvariantCulture))); break;
            case Ty.Dto: var d = Conv.Dto(v); U8(10); Time(d.UtcDateTime); U16((int)d.Offset.TotalMinutes); break;
            case Ty.Dt2: U8(8); Time(Conv.Dt(v)); break;
        }
    }

    void Time(DateTime d)
    {
        long t = d.TimeOfDay.Ticks, days = d.Date.Ticks / TimeSpan.TicksPerDay;
        for (int i = 0; i < 5; i++) U8((int)(t >> 8 * i));
        for (int i = 0; i < 3; i++) U8((int)(days >> 8 * i));
    }
}

/// <summary>Conversions of stored SQLite values (GUIDs and dates as text).</summary>
static class Conv
{
    public static string Text(object v) => v switch
    {
        string s => s,
        byte[] b => Convert.ToHexString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)!,
    };
    public static long Long(object v) => v is string s ? (long)double.Parse(s, CultureInfo.InvariantCulture) : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    public static Guid Guid(object v) => v is byte[] b ? new Guid(b) : System.Guid.Parse(Text(v));
    public static DateTimeOffset Dto(object v) => DateTimeOffset.Parse(Text(v), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
    public static DateTime Dt(object v) => DateTime.Parse(Text(v), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
