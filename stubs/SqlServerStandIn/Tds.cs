// TDS framing, token writing and value encoding for the SQL Server stand-in (see Program.cs).
// Follows the public MS-TDS specification, TDS 7.4, only as far as Mono's System.Data.SqlClient needs.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Reads and writes whole TDS messages (one or more packets ending with EOM) on a stream.</summary>
sealed class TdsStream
{
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransMgr = 14, Login7 = 16, PreLogin = 18;
    readonly Stream s;
    public int PacketSize = 4096;

    public TdsStream(Stream stream) => s = stream;

    /// <summary>One message: its packet type, the status byte of its first packet, its payload. Null at end of stream.</summary>
    public (byte Type, byte Status, byte[] Data)? Read()
    {
        var body = new MemoryStream();
        byte type = 0, status = 0; bool first = true;
        var head = new byte[8];
        while (true)
        {
            if (!Fill(head, 8)) return null;
            int len = (head[2] << 8) | head[3];
            if (len < 8) throw new IOException("bad TDS packet length");
            var data = new byte[len - 8];
            if (!Fill(data, data.Length)) return null;
            if (first) { type = head[0]; status = head[1]; first = false; }
            body.Write(data);
            if ((head[1] & 1) != 0) return (type, status, body.ToArray());
        }
    }

    bool Fill(byte[] buf, int n)
    {
        int got = 0;
        while (got < n) { int r = s.Read(buf, got, n - got); if (r <= 0) return false; got += r; }
        return true;
    }

    public void Write(byte type, byte[] payload)
    {
        int max = Math.Max(512, PacketSize) - 8, off = 0; byte id = 1;
        var ms = new MemoryStream();
        do
        {
            int n = Math.Min(max, payload.Length - off);
            bool last = off + n >= payload.Length;
            ms.WriteByte(type); ms.WriteByte((byte)(last ? 1 : 0));
            ms.WriteByte((byte)((n + 8) >> 8)); ms.WriteByte((byte)(n + 8));
            ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(id++); ms.WriteByte(0);
            ms.Write(payload, off, n);
            off += n;
        } while (off < payload.Length);
        s.Write(ms.GetBuffer(), 0, (int)ms.Length);
        s.Flush();
    }
}

/// <summary>A TDS data type as it appears in TYPE_INFO (column metadata, RPC parameters, return values).</summary>
sealed class TdsType
{
    public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B, Money = 0x3C,
        DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F, Guid = 0x24, IntN = 0x26, Decimal = 0x37, Numeric = 0x3F,
        BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F, DateN = 0x28, TimeN = 0x29,
        DateTime2N = 0x2A, DateTimeOffsetN = 0x2B, Char = 0x2F, VarChar = 0x27, Binary = 0x2D, VarBinary = 0x25,
        BigVarBin = 0xA5, BigVarChr = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
        Text = 0x23, Image = 0x22, NText = 0x63;

    public byte Id; public int Len; public byte Prec, Scale; public byte[] Collation;

    /// <summary>The server collation: Chinese_PRC_CI_AS (LCID 0x0804, code page 936), as the host database uses.</summary>
    public static readonly byte[] DefaultCollation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };

    public static TdsType Int(int len) => new() { Id = IntN, Len = len };
    public static TdsType Bits() => new() { Id = BitN, Len = 1 };
    public static TdsType Float(int len = 8) => new() { Id = FltN, Len = len };
    public static TdsType Dec(int p, int s) => new() { Id = DecimalN, Len = 17, Prec = (byte)p, Scale = (byte)s };
    public static TdsType DateTimeT() => new() { Id = DateTimN, Len = 8 };
    public static TdsType Date() => new() { Id = DateN };
    public static TdsType DateTime2(int scale = 7) => new() { Id = DateTime2N, Scale = (byte)scale };
    public static TdsType GuidT() => new() { Id = Guid, Len = 16 };
    public static TdsType NVar(bool max) => new() { Id = NVarChar, Len = max ? 0xFFFF : 8000, Collation = DefaultCollation };
    public static TdsType VarBin(bool max) => new() { Id = BigVarBin, Len = max ? 0xFFFF : 8000 };

    bool IsPlp => (Id == NVarChar || Id == BigVarChr || Id == BigVarBin || Id == NChar || Id == BigChar || Id == BigBinary) && Len == 0xFFFF;
    static bool HasCollation(byte id) => id is NVarChar or NChar or BigVarChr or BigChar or Text or NText or Char or VarChar;

    public void WriteInfo(TdsWriter w)
    {
        w.U8(Id);
        switch (Id)
        {
            case IntN: case BitN: case FltN: case MoneyN: case DateTimN: case Guid: w.U8((byte)Len); break;
            case DecimalN: case NumericN: case Decimal: case Numeric: w.U8((byte)Len); w.U8(Prec); w.U8(Scale); break;
            case TimeN: case DateTime2N: case DateTimeOffsetN: w.U8(Scale); break;
            case NVarChar: case NChar: case BigVarChr: case BigChar: case BigVarBin: case BigBinary:
                w.U16((ushort)Len); if (HasCollation(Id)) w.Bytes(Collation ?? DefaultCollation); break;
            case Text: case NText: case Image:
                w.I32(Len); if (HasCollation(Id)) w.Bytes(Collation ?? DefaultCollation); break;
            case Char: case VarChar: case Binary: case VarBinary:
                w.U8((byte)Len); if (HasCollation(Id)) w.Bytes(Collation ?? DefaultCollation); break;
        }
    }

    public static TdsType ReadInfo(TdsReader r)
    {
        var t = new TdsType { Id = r.U8() };
        switch (t.Id)
        {
            case Int1: t.Len = 1; break; case Bit: t.Len = 1; break; case Int2: t.Len = 2; break; case Int4: t.Len = 4; break;
            case Int8: t.Len = 8; break; case Flt4: t.Len = 4; break; case Flt8: t.Len = 8; break; case Money: t.Len = 8; break;
            case Money4: t.Len = 4; break; case DateTime: t.Len = 8; break; case DateTim4: t.Len = 4; break; case Null: break;
            case IntN: case BitN: case FltN: case MoneyN: case DateTimN: case Guid: t.Len = r.U8(); break;
            case DecimalN: case NumericN: case Decimal: case Numeric: t.Len = r.U8(); t.Prec = r.U8(); t.Scale = r.U8(); break;
            case DateN: break;
            case TimeN: case DateTime2N: case DateTimeOffsetN: t.Scale = r.U8(); break;
            case NVarChar: case NChar: case BigVarChr: case BigChar: case BigVarBin: case BigBinary:
                t.Len = r.U16(); if (HasCollation(t.Id)) t.Collation = r.Bytes(5); break;
            case Text: case NText: case Image: t.Len = r.I32(); if (HasCollation(t.Id)) t.Collation = r.Bytes(5); break;
            case Char: case VarChar: case Binary: case VarBinary: t.Len = r.U8(); if (HasCollation(t.Id)) t.Collation = r.Bytes(5); break;
            // Any data type outside this list raises error 8016 here. SQL Server also accepts
            // parameters of other types, such as xml and sql_variant.
            default: throw new SqlError(8016, $"The stand-in does not support the TDS data type 0x{t.Id:X2} in a parameter.");
        }
        return t;
    }

    // ---- values ----

    static readonly System.DateTime SqlEpoch = new(1900, 1, 1);

    /// <summary>Reads one value of this type (TYPE_VARBYTE); returns a .NET value or null.</summary>
    public object ReadValue(TdsReader r)
    {
        switch (Id)
        {
            case Null: return null;
            case Int1: return (long)r.U8();
            case Bit: return r.U8() != 0;
            case Int2: return (long)r.I16();
            case Int4: return (long)r.I32();
            case Int8: return r.I64();
            case Flt4: return (double)r.F32();
            case Flt8: return r.F64();
            case Money: return ReadMoney(r, 8);
            case Money4: return ReadMoney(r, 4);
            case DateTime: return ReadDateTime(r, 8);
            case DateTim4: return ReadDateTime(r, 4);
        }
        if (IsPlp)
        {
            ulong total = r.U64();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int chunk; (chunk = r.I32()) != 0;) ms.Write(r.Bytes(chunk));
            return Bytes2Value(ms.ToArray());
        }
        if (Id is Text or NText or Image)
        {
            int n = r.I32();
            if (n == -1) return null;
            return Bytes2Value(r.Bytes(n));
        }
        if (Id is NVarChar or NChar or BigVarChr or BigChar or BigVarBin or BigBinary)
        {
            int n = r.U16();
            return n == 0xFFFF ? null : Bytes2Value(r.Bytes(n));
        }
        int len = r.U8();
        if (len == 0) return null;
        switch (Id)
        {
            case IntN: return len switch { 1 => (long)r.U8(), 2 => (long)r.I16(), 4 => (long)r.I32(), _ => r.I64() };
            case BitN: return r.U8() != 0;
            case FltN: return len == 4 ? r.F32() : r.F64();
            case MoneyN: return ReadMoney(r, len);
            case DateTimN: return ReadDateTime(r, len);
            case Guid: return new System.Guid(r.Bytes(16));
            case DecimalN: case NumericN: case Decimal: case Numeric:
                {
                    bool pos = r.U8() == 1;
                    var mag = new BigInteger(r.Bytes(len - 1), isUnsigned: true);
                    var d = (decimal)mag / (decimal)BigInteger.Pow(10, Scale);
                    return pos ? d : -d;
                }
            case DateN: return new System.DateTime(0).AddDays(ReadUInt(r, 3));
            case TimeN: return ReadTime(r, len);
            case DateTime2N: { var t = ReadTime(r, len - 3); return new System.DateTime(0).AddDays(ReadUInt(r, 3)) + t; }
            case DateTimeOffsetN:
                {
                    var t = ReadTime(r, len - 5); var d = new System.DateTime(0).AddDays(ReadUInt(r, 3)) + t;
                    int off = r.I16(); return new DateTimeOffset(d.AddMinutes(off), TimeSpan.FromMinutes(off));
                }
            case Char: case VarChar: case Binary: case VarBinary: return Bytes2Value(r.Bytes(len));
        }
        throw new SqlError(8016, $"The stand-in cannot read a value of TDS type 0x{Id:X2}.");
    }

    object Bytes2Value(byte[] b) => Id switch
    {
        NVarChar or NChar or NText => Encoding.Unicode.GetString(b),
        BigVarChr or BigChar or Text or Char or VarChar => CodePageOf(Collation).GetString(b),
        _ => b,
    };

    /// <summary>The code page of a collation (LCID-based; the few this project can meet).</summary>
    public static Encoding CodePageOf(byte[] collation)
    {
        if (collation == null) return Encoding.GetEncoding(936);
        int lcid = collation[0] | (collation[1] << 8) | ((collation[2] & 0x0F) << 16);
        // Only the few LCIDs listed map to their code pages. Every other LCID gets 1252, and the
        // sort ID byte is never read. SQL Server derives the code page from any LCID, and from the
        // sort ID for SQL collations.
        int cp = lcid switch { 0x0804 or 0x1004 => 936, 0x0404 or 0x0C04 or 0x1404 => 950, 0x0411 => 932, 0x0412 => 949, _ => 1252 };
        return Encoding.GetEncoding(cp);
    }

    static long ReadUInt(TdsReader r, int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)r.U8() << (8 * i); return v; }
    TimeSpan ReadTime(TdsReader r, int n) { long v = ReadUInt(r, n); for (int i = Scale; i < 7; i++) v *= 10; return TimeSpan.FromTicks(v); }
    static decimal ReadMoney(TdsReader r, int len) =>
        len == 4 ? r.I32() / 10000m : (((long)r.I32() << 32) | (uint)r.I32()) / 10000m;
    static System.DateTime ReadDateTime(TdsReader r, int len)
    {
        if (len == 4) { int days = r.U16(), mins = r.U16(); return SqlEpoch.AddDays(days).AddMinutes(mins); }
        int d = r.I32(); uint t = (uint)r.I32();
        return SqlEpoch.AddDays(d).AddTicks((long)Math.Round(t * (10_000_000.0 / 300)));
    }

    /// <summary>Writes one value (TYPE_VARBYTE) of this type. Only the types the stand-in itself sends are supported.</summary>
    public void WriteValue(TdsWriter w, object v)
    {
        if (v is DBNull) v = null;
        switch (Id)
        {
            case IntN:
                if (v == null) { w.U8(0); return; }
                {
                    long n = Values.ToLong(v); w.U8((byte)Len);
                    switch (Len) { case 1: w.U8((byte)n); break; case 2: w.I16((short)n); break; case 4: w.I32((int)n); break; default: w.I64(n); break; }
                }
                return;
            case BitN: if (v == null) w.U8(0); else { w.U8(1); w.U8((byte)(Values.ToLong(v) != 0 ? 1 : 0)); } return;
            case FltN:
                if (v == null) { w.U8(0); return; }
                w.U8((byte)Len); if (Len == 4) w.F32((float)Values.ToDouble(v)); else w.F64(Values.ToDouble(v)); return;
            case DecimalN: case NumericN:
                {
                    if (v == null) { w.U8(0); return; }
                    decimal d = Values.ToDecimal(v);
                    var mag = BigInteger.Abs(Scaled(d, Scale));
                    var bytes = new byte[16]; mag.TryWriteBytes(bytes, out _, isUnsigned: true);
                    w.U8(17); w.U8((byte)(d < 0 ? 0 : 1)); w.Bytes(bytes);
                    return;
                }
            case MoneyN:
                {
                    if (v == null) { w.U8(0); return; }
                    long m = (long)Math.Round(Values.ToDecimal(v) * 10000m);
                    if (Len == 4) { w.U8(4); w.I32((int)m); } else { w.U8(8); w.I32((int)(m >> 32)); w.I32((int)m); }
                    return;
                }
            case DateTimN:
                {
                    if (v == null) { w.U8(0); return; }
                    var dt = Values.ToDateTime(v);
                    var days = (int)Math.Floor((dt - SqlEpoch).TotalDays);
                    var rest = dt - SqlEpoch.AddDays(days);
                    w.U8(8); w.I32(days); w.I32((int)Math.Round(rest.Ticks * 300.0 / 10_000_000));
                    return;
                }
            case DateN:
                if (v == null) { w.U8(0); return; }
                w.U8(3); WriteUInt(w, (long)(Values.ToDateTime(v).Date - new System.DateTime(0)).TotalDays, 3); return;
            case DateTime2N:
                {
                    if (v == null) { w.U8(0); return; }
                    var dt = Values.ToDateTime(v);
                    int tl = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
                    long t = dt.TimeOfDay.Ticks; for (int i = Scale; i < 7; i++) t /= 10;
                    w.U8((byte)(tl + 3)); WriteUInt(w, t, tl); WriteUInt(w, (long)(dt.Date - new System.DateTime(0)).TotalDays, 3);
                    return;
                }
            case Guid:
                if (v == null) { w.U8(0); return; }
                w.U8(16); w.Bytes(Values.ToGuid(v).ToByteArray()); return;
            case NVarChar: case NChar: case BigVarChr: case BigChar: case BigVarBin: case BigBinary:
                {
                    byte[] b = v == null ? null
                        : Id is BigVarBin or BigBinary ? (v as byte[] ?? Encoding.Unicode.GetBytes(Values.ToText(v)))
                        : Id is BigVarChr or BigChar ? CodePageOf(Collation).GetBytes(Values.ToText(v))
                        : Encoding.Unicode.GetBytes(Values.ToText(v));
                    if (IsPlp)
                    {
                        if (b == null) { w.U64(ulong.MaxValue); return; }
                        w.U64((ulong)b.Length);
                        if (b.Length > 0) { w.I32(b.Length); w.Bytes(b); }
                        w.I32(0);
                    }
                    else if (b == null) w.U16(0xFFFF);
                    else { w.U16((ushort)b.Length); w.Bytes(b); }
                    return;
                }
        }
        // Only the types handled above can be sent. SQL Server can return values of every TDS
        // type.
        throw new SqlError(8016, $"The stand-in cannot send a value of TDS type 0x{Id:X2}.");
    }

    static void WriteUInt(TdsWriter w, long v, int n) { for (int i = 0; i < n; i++) w.U8((byte)(v >> (8 * i))); }

    /// <summary>d * 10^scale, rounded, as an integer.</summary>
    public static BigInteger Scaled(decimal d, int scale)
    {
        d = Math.Round(d, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
        int[] bits = decimal.GetBits(d);
        var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
        int cur = (bits[3] >> 16) & 0xFF;
        mag = cur <= scale ? mag * BigInteger.Pow(10, scale - cur) : mag / BigInteger.Pow(10, cur - scale);
        return d < 0 ? -mag : mag;
    }
}

/// <summary>Little-endian reader over a message payload.</summary>
sealed class TdsReader
{
    readonly byte[] b; public int Pos;
    public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
    public bool More => Pos < b.Length;
    public byte Peek() => b[Pos];
    public byte U8() => b[Pos++];
    public short I16() { var v = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
    public float F32() { var v = BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
    public double F64() { var v = BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string UStr(int chars) { var v = Encoding.Unicode.GetString(b, Pos, chars * 2); Pos += chars * 2; return v; }
    public string BVarChar() => UStr(U8());
    /// <summary>Skips the ALL_HEADERS block that starts batch, RPC and transaction-manager requests (TDS 7.2+).</summary>
    public void SkipAllHeaders() { int start = Pos, total = I32(); if (total >= 4 && start + total <= b.Length) Pos = start + total; else Pos = start; }
}

/// <summary>Little-endian writer that builds a reply, with the token helpers the stand-in sends.</summary>
sealed class TdsWriter
{
    public readonly MemoryStream Ms = new();
    public const byte TColMetadata = 0x81, TRow = 0xD1, TDone = 0xFD, TDoneProc = 0xFE, TDoneInProc = 0xFF, TError = 0xAA,
        TInfo = 0xAB, TLoginAck = 0xAD, TEnvChange = 0xE3, TReturnStatus = 0x79, TReturnValue = 0xAC;
    public const ushort DoneMore = 0x1, DoneError = 0x2, DoneInXact = 0x4, DoneCount = 0x10, DoneAttn = 0x20;

    public void U8(byte v) => Ms.WriteByte(v);
    public void Bytes(byte[] v) => Ms.Write(v);
    public void I16(short v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteInt16LittleEndian(s, v); Ms.Write(s); }
    public void U16(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, v); Ms.Write(s); }
    public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); Ms.Write(s); }
    public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); Ms.Write(s); }
    public void U64(ulong v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(s, v); Ms.Write(s); }
    public void F32(float v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteSingleLittleEndian(s, v); Ms.Write(s); }
    public void F64(double v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(s, v); Ms.Write(s); }
    public void UStr(string v) => Ms.Write(Encoding.Unicode.GetBytes(v ?? ""));
    public void BVarChar(string v) { v ??= ""; U8((byte)v.Length); UStr(v); }
    public void UsVarChar(string v) { v ??= ""; U16((ushort)v.Length); UStr(v); }
    public byte[] ToArray() => Ms.ToArray();

    /// <summary>Writes a token whose body starts with a USHORT length filled in afterwards.</summary>
    void WithLength(byte token, Action body)
    {
        U8(token); long at = Ms.Length; U16(0); body();
        long end = Ms.Length; var len = (ushort)(end - at - 2);
        Ms.Position = at; U16(len); Ms.Position = end;
    }

    public void Done(byte token, ushort status, ushort curCmd, long count) { U8(token); U16(status); U16(curCmd); I64(count); }

    /// <summary>
    /// The server name in the token is always "SQLSTANDIN", where SQL Server sends its own server
    /// name.
    /// </summary>
    public void Error(int number, byte cls, string msg, string proc = "", int line = 1, byte state = 1) =>
        WithLength(cls <= 10 ? TInfo : TError, () =>
        { I32(number); U8(state); U8(cls); UsVarChar(msg.Length > 4000 ? msg[..4000] : msg); BVarChar("SQLSTANDIN"); BVarChar(proc); I32(line); });

    public void EnvString(byte type, string now, string old) => WithLength(TEnvChange, () => { U8(type); BVarChar(now); BVarChar(old); });
    public void EnvBytes(byte type, byte[] now, byte[] old) =>
        WithLength(TEnvChange, () => { U8(type); U8((byte)(now?.Length ?? 0)); if (now != null) Bytes(now); U8((byte)(old?.Length ?? 0)); if (old != null) Bytes(old); });

    public void LoginAck() => WithLength(TLoginAck, () =>
    {
        // The TDS version and server version bytes are fixed, whatever the client requested. SQL
        // Server replies with the version it negotiated with the client.
        U8(1); Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar("Microsoft SQL Server"); Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
    });

    public void ColMetadata(IList<ResultColumn> cols)
    {
        U8(TColMetadata); U16((ushort)cols.Count);
        foreach (var c in cols) { I32(0); U16(0x0009); c.Type.WriteInfo(this); BVarChar(c.Name); }
    }

    public void Row(IList<ResultColumn> cols, object[] row)
    {
        U8(TRow);
        for (int i = 0; i < cols.Count; i++) cols[i].Type.WriteValue(this, row[i]);
    }

    public void ReturnStatus(int v) { U8(TReturnStatus); I32(v); }

    public void ReturnValue(int ordinal, string name, TdsType t, object v)
    {
        U8(TReturnValue); U16((ushort)ordinal); BVarChar(name); U8(1); I32(0); U16(0x0009); t.WriteInfo(this); t.WriteValue(this, v);
    }
}

/// <summary>A failure that reaches the client as an ERROR token (and so a SqlException).</summary>
sealed class SqlError : Exception
{
    public readonly int Number; public readonly byte Class; public readonly byte State;
    public SqlError(int number, string message, byte cls = 16, byte state = 1) : base(message) { Number = number; Class = cls; State = state; }
}
