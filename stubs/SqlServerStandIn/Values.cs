// Values for the SQL Server stand-in (see Program.cs): how T-SQL values are kept in SQLite, CONVERT/CAST,
// and how the TDS type of a result column is chosen from its declared type and its values.
//
// Kept in SQLite as: int/bigint/bit -> INTEGER; decimal/numeric/money/float -> REAL; datetime/date/datetime2 ->
// TEXT 'yyyy-MM-dd HH:mm:ss.fff'; uniqueidentifier -> TEXT in upper case; (n)varchar/(n)char/(n)text -> TEXT;
// varbinary/image -> BLOB.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

static class Values
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Regex CanonicalDate = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$", RegexOptions.Compiled);
    static readonly string[] DateFormats = {
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss", "yyyy/MM/dd HH:mm:ss.FFFFFFF", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm", "yyyy/MM/dd", "yyyyMMdd",
        "yyyyMMdd HH:mm:ss", "yyyy-M-d H:m:s", "yyyy-M-d", "yyyy/M/d H:m:s", "yyyy/M/d", "yyyy.MM.dd", "HH:mm:ss", "HH:mm:ss.FFFFFFF" };

    /// <summary>A .NET value as SQLite keeps it: long, double, string, byte[] or null.</summary>
    public static object ToDb(object v) => v switch
    {
        null or DBNull => null,
        bool b => b ? 1L : 0L,
        sbyte or byte or short or ushort or int or uint or long => System.Convert.ToInt64(v),
        ulong u => (long)u,
        float f => (double)f,
        double d => d,
        decimal m => (double)m,
        DateTime dt => dt.ToString(DateFormat, Inv),
        DateTimeOffset dto => dto.DateTime.ToString(DateFormat, Inv),
        TimeSpan ts => ts.ToString(@"hh\:mm\:ss\.fffffff", Inv),
        Guid g => g.ToString("D").ToUpperInvariant(),
        string or byte[] => v,
        char c => c.ToString(),
        _ => System.Convert.ToString(v, Inv),
    };

    public static bool IsIntegral(object v) => v is sbyte or byte or short or ushort or int or uint or long or ulong;
    public static bool IsNumber(object v) => IsIntegral(v) || v is double or float or decimal;

    public static long ToLong(object v) => v switch
    {
        bool b => b ? 1 : 0,
        double d => (long)d,
        float f => (long)f,
        decimal m => (long)m,
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) ? l
            : decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var m2) ? (long)m2
            : throw new SqlError(245, $"Conversion failed when converting the varchar value '{s}' to data type int."),
        _ => System.Convert.ToInt64(v, Inv),
    };

    public static double ToDouble(object v) => v switch
    {
        string s => double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) ? d
            : throw new SqlError(8114, $"Error converting data type varchar to numeric ('{s}')."),
        bool b => b ? 1 : 0,
        _ => System.Convert.ToDouble(v, Inv),
    };

    public static decimal ToDecimal(object v) => v switch
    {
        decimal m => m,
        double d => double.IsFinite(d) && Math.Abs(d) < 7.9e28 ? (decimal)d : throw new SqlError(8115, "Arithmetic overflow error converting float to data type numeric."),
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var m) ? m
            : throw new SqlError(8114, $"Error converting data type varchar to numeric ('{s}')."),
        bool b => b ? 1 : 0,
        _ => System.Convert.ToDecimal(v, Inv),
    };

    public static bool TryDate(object v, out DateTime dt)
    {
        dt = default;
        if (v is DateTime d) { dt = d; return true; }
        if (v is DateTimeOffset o) { dt = o.DateTime; return true; }
        if (v is string s)
            return DateTime.TryParseExact(s.Trim(), DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out dt)
                || DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out dt);
        if (IsNumber(v)) { dt = new DateTime(1900, 1, 1).AddDays(ToDouble(v)); return true; }
        return false;
    }

    public static DateTime ToDateTime(object v) => TryDate(v, out var dt) ? dt
        : throw new SqlError(241, $"Conversion failed when converting date and/or time from character string ('{v}').");

    public static Guid ToGuid(object v) => v switch
    {
        Guid g => g,
        byte[] b when b.Length == 16 => new Guid(b),
        _ => Guid.TryParse(System.Convert.ToString(v, Inv)?.Trim(), out var g) ? g
            : throw new SqlError(8169, $"Conversion failed when converting from a character string to uniqueidentifier ('{v}')."),
    };

    public static string ToText(object v) => v switch
    {
        null => null,
        string s => s,
        double d => d.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        DateTime dt => dt.ToString(DateFormat, Inv),
        Guid g => g.ToString("D").ToUpperInvariant(),
        bool b => b ? "1" : "0",
        byte[] b => "0x" + System.Convert.ToHexString(b),
        _ => System.Convert.ToString(v, Inv),
    };

    /// <summary>A T-SQL type name split up: "nvarchar(50)" -> (nvarchar, 50, 0); "decimal(18,2)" -> (decimal, 18, 2); max -> -1.</summary>
    public static (string Base, int A, int B) ParseType(string type)
    {
        type = (type ?? "").Trim().Trim('[', ']');
        var m = Regex.Match(type, @"^\s*\[?([A-Za-z_][A-Za-z0-9_]*)\]?(?:\s+[A-Za-z_]+)*\s*(?:\(\s*(max|-?\d+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
        if (!m.Success) return ("", 0, 0);
        var b = m.Groups[1].Value.ToLowerInvariant();
        if (b.StartsWith("real_")) b = b[5..];
        int a = !m.Groups[2].Success ? 0 : m.Groups[2].Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(m.Groups[2].Value);
        int s = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
        return (b, a, s);
    }

    static bool IsTextType(string b) => b is "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" or "sysname" or "xml";
    static bool IsIntType(string b) => b is "int" or "integer" or "bigint" or "smallint" or "tinyint";
    static bool IsDecType(string b) => b is "decimal" or "numeric" or "money" or "smallmoney" or "dec";
    static bool IsDateType(string b) => b is "datetime" or "smalldatetime" or "date" or "datetime2" or "datetimeoffset";

    /// <summary>T-SQL CONVERT(type, value[, style]) / CAST(value AS type), giving a value as SQLite keeps it.</summary>
    public static object Convert(string type, object v, long? style = null)
    {
        v = v is DBNull ? null : v;
        if (v == null) return null;
        var (b, a, s) = ParseType(type);
        if (IsIntType(b))
        {
            if (v is string str && !long.TryParse(str.Trim(), NumberStyles.Integer, Inv, out _))
                throw new SqlError(245, $"Conversion failed when converting the varchar value '{str}' to data type {b}.");
            return ToLong(v);
        }
        if (b == "bit")
        {
            if (v is string str)
            {
                str = str.Trim();
                if (str.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
                if (str.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L;
            }
            return ToDouble(v) != 0 ? 1L : 0L;
        }
        if (IsDecType(b))
        {
            int scale = b is "money" or "smallmoney" ? 4 : s;
            // The rounded decimal goes back as a double, so digits beyond what a double holds are
            // lost. SQL Server keeps decimal and numeric exact up to 38 digits. ToDecimal also
            // overflows here from about 7.9e28, well below SQL Server's limit.
            return (double)Math.Round(ToDecimal(v), Math.Min(scale, 28), MidpointRounding.AwayFromZero);
        }
        if (b is "float" or "real" or "double") return ToDouble(v);
        if (IsDateType(b))
        {
            var dt = ToDateTime(v);
            return (b == "date" ? dt.Date : dt).ToString(DateFormat, Inv);
        }
        if (b == "time") return ToDateTime(v).TimeOfDay.ToString(@"hh\:mm\:ss\.fffffff", Inv);
        if (b == "uniqueidentifier") return ToGuid(v).ToString("D").ToUpperInvariant();
        if (b is "binary" or "varbinary" or "image" or "timestamp" or "rowversion")
            return v is byte[] ? v : v is string t ? System.Text.Encoding.Unicode.GetBytes(t) : BitConverter.GetBytes(ToLong(v));
        if (IsTextType(b))
        {
            string text = style != null && v is string ds && TryDate(ds, out var d0) ? FormatDate(d0, style.Value)
                : style != null && v is DateTime d1 ? FormatDate(d1, style.Value)
                : ToText(v);
            int max = a == 0 ? 30 : a;
            return max > 0 && text.Length > max && b is not ("text" or "ntext" or "xml") ? text[..max] : text;
        }
        throw new SqlError(243, $"Type {type} is not a defined system type (the stand-in does not know it).");
    }

    /// <summary>The date styles of CONVERT(varchar, date, style).</summary>
    public static string FormatDate(DateTime d, long style) => style switch
    {
        0 or 100 => d.ToString("MMM", Inv) + " " + d.Day.ToString().PadLeft(2) + " " + d.ToString("yyyy h:mmtt", Inv),
        1 => d.ToString("MM/dd/yy", Inv), 101 => d.ToString("MM/dd/yyyy", Inv),
        2 => d.ToString("yy.MM.dd", Inv), 102 => d.ToString("yyyy.MM.dd", Inv),
        3 => d.ToString("dd/MM/yy", Inv), 103 => d.ToString("dd/MM/yyyy", Inv),
        4 => d.ToString("dd.MM.yy", Inv), 104 => d.ToString("dd.MM.yyyy", Inv),
        5 => d.ToString("dd-MM-yy", Inv), 105 => d.ToString("dd-MM-yyyy", Inv),
        8 or 24 or 108 => d.ToString("HH:mm:ss", Inv),
        10 => d.ToString("MM-dd-yy", Inv), 110 => d.ToString("MM-dd-yyyy", Inv),
        11 => d.ToString("yy/MM/dd", Inv), 111 => d.ToString("yyyy/MM/dd", Inv),
        12 => d.ToString("yyMMdd", Inv), 112 => d.ToString("yyyyMMdd", Inv),
        20 or 120 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        21 or 25 or 121 => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
        23 => d.ToString("yyyy-MM-dd", Inv),
        126 or 127 => d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv),
        _ => d.ToString(DateFormat, Inv),
    };

    /// <summary>Chooses the TDS type of a result column from its declared T-SQL type (may be null) and the values it holds.</summary>
    public static TdsType Decide(string decl, List<object[]> rows, int col)
    {
        var (b, a, s) = ParseType(decl);
        bool any = false, integral = true, numeric = true, text = true, dates = true, guids = true, bools = true, blobs = true, canonical = true;
        bool longText = false, bigInt = false; int maxScale = 0; decimal maxAbs = 0;
        foreach (var row in rows)
        {
            var v = row[col];
            if (v == null || v is DBNull) continue;
            any = true;
            bool isInt = IsIntegral(v), isNum = IsNumber(v);
            integral &= isInt; numeric &= isNum; bools &= v is bool; blobs &= v is byte[];
            text &= v is string; guids &= v is Guid || v is string g && Guid.TryParse(g, out _);
            dates &= v is DateTime || v is string ds && TryDate(ds, out _);
            canonical &= v is DateTime || v is string cs && CanonicalDate.IsMatch(cs);
            if (v is string str && str.Length > 4000) longText = true;
            if (v is byte[] bl && bl.Length > 8000) longText = true;
            if (isInt) { long l = System.Convert.ToInt64(v); if (l > int.MaxValue || l < int.MinValue) bigInt = true; }
            if (isNum && !isInt && (v is not double dd || double.IsFinite(dd) && Math.Abs(dd) < 7.9e27))
            {
                var m = ToDecimal(v); maxAbs = Math.Max(maxAbs, Math.Abs(m));
                maxScale = Math.Max(maxScale, (decimal.GetBits(m)[3] >> 16) & 0xFF);
            }
            else if (isInt) maxAbs = Math.Max(maxAbs, Math.Abs((decimal)System.Convert.ToInt64(v)));
        }
        if (IsIntType(b) && (integral || !any))
            return TdsType.Int(b == "bigint" || bigInt ? 8 : b == "smallint" ? 2 : b == "tinyint" ? 1 : 4);
        if (b == "bit" && (integral || bools || !any)) return TdsType.Bits();
        if (IsDecType(b) && (numeric || !any))
        {
            int p = a == 0 ? 18 : a, sc = b is "money" or "smallmoney" ? 4 : s;
            if (b is "money" or "smallmoney") p = 19;
            if (maxAbs >= Pow10(p - sc)) p = 38;
            return TdsType.Dec(p, sc);
        }
        if (b is "float" or "double" && (numeric || !any)) return TdsType.Float(b == "float" && a is > 0 and <= 24 ? 4 : 8);
        // a bare REAL is SQLite's own (CREATE TABLE AS SELECT from a decimal column): typed by its values below;
        // a T-SQL REAL column is declared REAL_FLOAT by the stand-in and comes out as float.
        if (b is "datetime" or "smalldatetime" && (dates || !any)) return TdsType.DateTimeT();
        if (b is "datetime2" or "datetimeoffset" && (dates || !any)) return TdsType.DateTime2(7);
        if (b == "date" && (dates || !any)) return TdsType.Date();
        if (b == "uniqueidentifier" && (guids || !any)) return TdsType.GuidT();
        if (IsTextType(b) && !(any && blobs)) return TdsType.NVar(longText || a == -1 && b != "char");
        // (text stored in a binary column, e.g. SET col = '', goes out as its bytes, as T-SQL converts it on assignment)
        if (b is "binary" or "varbinary" or "image" or "timestamp" or "rowversion" && rows.All(r => r[col] is null or DBNull or byte[] or string)) return TdsType.VarBin(longText || a == -1);
        // No usable declared type (an expression): go by the values.
        if (!any) return TdsType.Int(4);
        if (bools) return TdsType.Bits();
        if (integral) return TdsType.Int(bigInt ? 8 : 4);
        if (numeric) { int sc = Math.Min(maxScale, 20); return TdsType.Dec(38, sc); }
        if (blobs) return TdsType.VarBin(longText);
        if (rows.Any(r => r[col] is DateTime) && dates) return TdsType.DateTimeT();
        if (rows.Any(r => r[col] is Guid) && guids) return TdsType.GuidT();
        if (text && canonical) return TdsType.DateTimeT();
        return TdsType.NVar(longText);
    }

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < Math.Min(n, 28); i++) r *= 10; return r; }
}

/// <summary>A result column: its name, its declared T-SQL type (or null) and, once chosen, its TDS type.</summary>
sealed class ResultColumn
{
    public string Name; public string Decl; public TdsType Type;
    public ResultColumn(string name, string decl = null) { Name = name; Decl = decl; }
}

/// <summary>A result set as the stand-in sends it. Stored-procedure stand-ins build these too.</summary>
sealed class ResultSet
{
    public readonly List<ResultColumn> Columns = new();
    public readonly List<object[]> Rows = new();

    public ResultSet() { }
    /// <summary>Columns given as "Name" or "Name type", e.g. new ResultSet("ID int", "Name nvarchar(50)", "Price decimal(18,2)").</summary>
    public ResultSet(params string[] columns)
    {
        foreach (var c in columns)
        {
            var sp = c.Trim().IndexOf(' ');
            Columns.Add(sp < 0 ? new ResultColumn(c.Trim()) : new ResultColumn(c[..sp], c[(sp + 1)..].Trim()));
        }
    }
    public ResultSet Add(params object[] row) { Rows.Add(row); return this; }

    /// <summary>Picks each column's TDS type (see Values.Decide).</summary>
    public void DecideTypes()
    {
        for (int i = 0; i < Columns.Count; i++) Columns[i].Type ??= Values.Decide(Columns[i].Decl, Rows, i);
    }
}
