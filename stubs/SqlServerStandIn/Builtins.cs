// T-SQL built-in functions of the SQL Server stand-in (see Program.cs), registered as SQLite functions under their
// T-SQL names (or TSQL_* where the rewriter renames the call), plus the scalar stand-ins of StandIns.cs.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

static class Builtins
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static object N(object v) => v is DBNull ? null : v;

    public static void Register(Engine e)
    {
        var c = e.Conn;
        void F(string name, Func<object[], object> f, bool det = true) =>
            c.CreateFunction<object>(name, args =>
            {
                try { return f(args.Select(N).ToArray()) ?? DBNull.Value; }
                catch (SqlError err) { e.FnError = err; throw; }
                catch (Exception ex) { e.FnError = new SqlError(50000, $"{name}: {ex.Message}"); throw; }
            }, det);

        F("TSQL_CONVERT", a => Values.Convert(Values.ToText(a[0]), a[1], a.Length > 2 && a[2] != null ? Values.ToLong(a[2]) : null));
        F("TSQL_TRY_CONVERT", a => { try { return Values.Convert(Values.ToText(a[0]), a[1], a.Length > 2 && a[2] != null ? Values.ToLong(a[2]) : null); } catch (SqlError) { return null; } });
        F("TSQL_ADD", a => Add(a[0], a[1]));
        // The rows of a table-valued stand-in called with columns of the statement as arguments, as a JSON array of rows.
        F("TSQL_TVF", a => System.Text.Json.JsonSerializer.Serialize(StandIns.Tables[Str(a[0])](e, a[1..]).Rows), false);
        F("TSQL_LIT", a => a[0] is long or double && Values.ToText(a[1]) is { } t ? (t.Contains('.') ? double.Parse(t, Inv) : long.Parse(t, Inv)) : a[1]);
        F("TSQL_LEFT", a => a[0] == null || a[1] == null ? null : Str(a[0]) is var s && Values.ToLong(a[1]) is var n && n < s.Length ? s[..(int)Math.Max(0, n)] : Str(a[0]));
        F("TSQL_RIGHT", a => a[0] == null || a[1] == null ? null : Str(a[0]) is var s && Values.ToLong(a[1]) is var n && n < s.Length ? s[(s.Length - (int)Math.Max(0, n))..] : Str(a[0]));
        F("TSQL_LEN", a => a[0] == null ? null : (long)Str(a[0]).TrimEnd(' ').Length);
        // Text always counts two bytes a character, as nvarchar does; T-SQL gives one byte a
        // character for varchar.
        F("DATALENGTH", a => a[0] switch { null => null, byte[] b => (long)b.Length, string s => (long)s.Length * 2, long => 8L, double => 8L, _ => null });
        F("GETDATE", _ => DateTime.Now.ToString(Values.DateFormat, Inv), false);
        F("SYSDATETIME", _ => DateTime.Now.ToString(Values.DateFormat, Inv), false);
        F("GETUTCDATE", _ => DateTime.UtcNow.ToString(Values.DateFormat, Inv), false);
        F("NEWID", _ => Guid.NewGuid().ToString("D").ToUpperInvariant(), false);
        // This is SQLite's last inserted rowid on the connection from any scope, unlike T-SQL's
        // scope-bound SCOPE_IDENTITY; a rowid of 0 reads as null.
        F("SCOPE_IDENTITY", _ => { long id = SQLitePCL.raw.sqlite3_last_insert_rowid(e.Conn.Handle); return id == 0 ? null : (double)id; }, false);
        F("CHARINDEX", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            string find = Str(a[0]), s = Str(a[1]);
            int start = a.Length > 2 && a[2] != null ? (int)Math.Max(1, Values.ToLong(a[2])) : 1;
            if (start > s.Length + 1) return 0L;
            return find.Length == 0 ? 0L : (long)(s.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1);
        });
        F("PATINDEX", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            // Leading and trailing % are dropped and the rest is matched anywhere, with _ as one
            // character; unlike T-SQL, a pattern without a leading % is not tied to the start, and
            // [ ] ranges match literally.
            var core = Str(a[0]).Trim('%');
            var m = Regex.Match(Str(a[1]), Regex.Escape(core).Replace("_", "."), RegexOptions.IgnoreCase);
            return m.Success ? (long)(m.Index + 1) : 0L;
        });
        F("STUFF", a =>
        {
            if (a[0] == null || a[1] == null || a[2] == null) return null;
            string s = Str(a[0]); int start = (int)Values.ToLong(a[1]), len = (int)Values.ToLong(a[2]);
            if (start < 1 || start > s.Length || len < 0) return null;
            return s[..(start - 1)] + (Str(a[3]) ?? "") + (start - 1 + len < s.Length ? s[(start - 1 + len)..] : "");
        });
        F("REPLICATE", a => a[0] == null || a[1] == null ? null : string.Concat(Enumerable.Repeat(Str(a[0]), (int)Math.Max(0, Values.ToLong(a[1])))));
        F("SPACE", a => a[0] == null ? null : new string(' ', (int)Math.Max(0, Values.ToLong(a[0]))));
        F("REVERSE", a => a[0] == null ? null : new string(Str(a[0]).Reverse().ToArray()));
        F("ASCII", a => a[0] == null || Str(a[0]).Length == 0 ? null : (long)Str(a[0])[0]);
        F("NCHAR", a => a[0] == null ? null : ((char)Values.ToLong(a[0])).ToString());
        F("ISNUMERIC", a => a[0] switch { null => 0L, long or double => 1L, string s => double.TryParse(s, NumberStyles.Any, Inv, out _) ? 1L : 0L, _ => 0L });
        F("ISDATE", a => a[0] is string s && Values.TryDate(s, out _) ? 1L : 0L);
        F("STR", a =>
        {
            if (a[0] == null) return null;
            int len = a.Length > 1 && a[1] != null ? (int)Values.ToLong(a[1]) : 10, dec = a.Length > 2 && a[2] != null ? (int)Values.ToLong(a[2]) : 0;
            var s = Math.Round(Values.ToDecimal(a[0]), dec, MidpointRounding.AwayFromZero).ToString("F" + dec, Inv);
            return s.Length > len ? new string('*', len) : s.PadLeft(len);
        });
        F("ROUND", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            int n = (int)Values.ToLong(a[1]); bool trunc = a.Length > 2 && a[2] != null && Values.ToLong(a[2]) != 0;
            if (a[0] is long l && n >= 0) return l;
            decimal d = Values.ToDecimal(a[0]);
            decimal f = 1; for (int i = 0; i < Math.Abs(n); i++) f *= 10;
            decimal r = n >= 0 ? (trunc ? Math.Truncate(d * f) / f : Math.Round(d, Math.Min(n, 28), MidpointRounding.AwayFromZero))
                               : (trunc ? Math.Truncate(d / f) * f : Math.Round(d / f, MidpointRounding.AwayFromZero) * f);
            return a[0] is long ? (object)(long)r : (double)r;
        });
        F("CEILING", a => a[0] switch { null => null, long l => l, var v => Math.Ceiling(Values.ToDouble(v)) });
        F("FLOOR", a => a[0] switch { null => null, long l => l, var v => Math.Floor(Values.ToDouble(v)) });
        F("POWER", a => a[0] == null || a[1] == null ? null : Math.Pow(Values.ToDouble(a[0]), Values.ToDouble(a[1])));
        F("SQUARE", a => a[0] == null ? null : Math.Pow(Values.ToDouble(a[0]), 2));
        F("SQRT", a => a[0] == null ? null : Math.Sqrt(Values.ToDouble(a[0])));
        // Any seed argument is ignored, so RAND(seed) does not give T-SQL's repeatable sequence.
        F("RAND", _ => Random.Shared.NextDouble(), false);
        F("YEAR", a => a[0] == null ? null : (long)Values.ToDateTime(a[0]).Year);
        F("MONTH", a => a[0] == null ? null : (long)Values.ToDateTime(a[0]).Month);
        F("DAY", a => a[0] == null ? null : (long)Values.ToDateTime(a[0]).Day);
        F("DATEADD", a => a[1] == null || a[2] == null ? null : DateAdd(Str(a[0]), Values.ToLong(a[1]), Values.ToDateTime(a[2])).ToString(Values.DateFormat, Inv));
        F("DATEDIFF", a => a[1] == null || a[2] == null ? null : DateDiff(Str(a[0]), Values.ToDateTime(a[1]), Values.ToDateTime(a[2])));
        F("DATEPART", a => a[1] == null ? null : DatePart(Str(a[0]), Values.ToDateTime(a[1])));
        F("DATENAME", a =>
        {
            if (a[1] == null) return null;
            var d = Values.ToDateTime(a[1]);
            return Part(Str(a[0])) switch { "month" => d.ToString("MMMM", Inv), "weekday" => d.ToString("dddd", Inv), var p => Convert.ToString(DatePart(p, d), Inv) };
        });
        F("EOMONTH", a => a[0] == null ? null : Values.ToDateTime(a[0]) is var d && d.AddMonths(a.Length > 1 && a[1] != null ? (int)Values.ToLong(a[1]) : 0) is var m
            ? new DateTime(m.Year, m.Month, DateTime.DaysInMonth(m.Year, m.Month)).ToString(Values.DateFormat, Inv) : null);
        F("DATEFROMPARTS", a => a.Any(x => x == null) ? null : new DateTime((int)Values.ToLong(a[0]), (int)Values.ToLong(a[1]), (int)Values.ToLong(a[2])).ToString(Values.DateFormat, Inv));
        F("FORMAT", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            var culture = a.Length > 2 && a[2] != null ? CultureInfo.GetCultureInfo(Str(a[2])) : Inv;
            if (a[0] is string s && Values.TryDate(s, out var d) && !double.TryParse(s, NumberStyles.Float, Inv, out _)) return d.ToString(Str(a[1]), culture);
            try { return Values.ToDecimal(a[0]).ToString(Str(a[1]), culture); } catch (SqlError) { return null; }
        });
        F("ERROR_MESSAGE", _ => e.LastError?.Message, false);
        F("ERROR_NUMBER", _ => e.LastError == null ? null : (long)e.LastError.Number, false);
        F("ERROR_SEVERITY", _ => e.LastError == null ? null : (long)e.LastError.Class, false);
        F("ERROR_STATE", _ => e.LastError == null ? null : (long)e.LastError.State, false);
        F("ERROR_LINE", _ => e.LastError == null ? null : 1L, false);
        F("ERROR_PROCEDURE", _ => null, false);
        F("DB_NAME", _ => e.Catalog, false);
        // Fixed names, not those of the session's login, user, host and application as in T-SQL.
        F("SUSER_SNAME", _ => "sa", false);
        F("USER_NAME", _ => "dbo", false);
        F("HOST_NAME", _ => "localhost", false);
        F("APP_NAME", _ => "", false);

        foreach (var (name, f) in StandIns.Scalars)
            F(name, a => Values.ToDb(f(e, a)), false);
    }

    static string Str(object v) => Values.ToText(v);

    /// <summary>T-SQL '+': numbers add, strings concatenate, a string and a number add as numbers, a date and a number add days.</summary>
    public static object Add(object a, object b)
    {
        a = N(a); b = N(b);
        if (a == null || b == null) return null;
        if (a is string sa && b is string sb) return sa + sb;
        if (a is byte[] ba && b is byte[] bb) return ba.Concat(bb).ToArray();
        if (a is string da && Values.IsNumber(b) && IsDateText(da)) return Values.ToDateTime(da).AddDays(Values.ToDouble(b)).ToString(Values.DateFormat, Inv);
        if (b is string db && Values.IsNumber(a) && IsDateText(db)) return Values.ToDateTime(db).AddDays(Values.ToDouble(a)).ToString(Values.DateFormat, Inv);
        if (a is long la && b is long lb) return la + lb;
        if (a is long && b is string s1 && long.TryParse(s1.Trim(), out var l1)) return (long)a + l1;
        if (b is long && a is string s2 && long.TryParse(s2.Trim(), out var l2)) return l2 + (long)b;
        return Values.ToDouble(a) + Values.ToDouble(b);
    }

    static bool IsDateText(string s) => s.Length >= 10 && s[4] == '-' && s[7] == '-' && Values.TryDate(s, out _);

    static string Part(string p) => (p ?? "").ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => "year", "quarter" or "qq" or "q" => "quarter", "month" or "mm" or "m" => "month",
        "dayofyear" or "dy" or "y" => "dayofyear", "day" or "dd" or "d" => "day", "week" or "wk" or "ww" => "week",
        "weekday" or "dw" or "w" => "weekday", "hour" or "hh" => "hour", "minute" or "mi" or "n" => "minute",
        "second" or "ss" or "s" => "second", "millisecond" or "ms" => "millisecond",
        var x => throw new SqlError(155, $"'{x}' is not a recognized datepart option."),
    };

    static DateTime DateAdd(string part, long n, DateTime d) => Part(part) switch
    {
        "year" => d.AddYears((int)n), "quarter" => d.AddMonths((int)n * 3), "month" => d.AddMonths((int)n),
        "dayofyear" or "day" or "weekday" => d.AddDays(n), "week" => d.AddDays(n * 7), "hour" => d.AddHours(n),
        "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n), _ => d.AddMilliseconds(n),
    };

    static long DateDiff(string part, DateTime a, DateTime b) => Part(part) switch
    {
        "year" => b.Year - a.Year,
        "quarter" => (b.Year * 4 + (b.Month - 1) / 3) - (a.Year * 4 + (a.Month - 1) / 3),
        "month" => (b.Year * 12 + b.Month) - (a.Year * 12 + a.Month),
        "dayofyear" or "day" or "weekday" => (long)(b.Date - a.Date).TotalDays,
        "week" => (long)Math.Floor((b.Date - new DateTime(1900, 1, 7)).TotalDays / 7) - (long)Math.Floor((a.Date - new DateTime(1900, 1, 7)).TotalDays / 7),
        "hour" => (long)Math.Floor(b.Ticks / (double)TimeSpan.TicksPerHour) - (long)Math.Floor(a.Ticks / (double)TimeSpan.TicksPerHour),
        "minute" => b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute,
        "second" => b.Ticks / TimeSpan.TicksPerSecond - a.Ticks / TimeSpan.TicksPerSecond,
        _ => b.Ticks / TimeSpan.TicksPerMillisecond - a.Ticks / TimeSpan.TicksPerMillisecond,
    };

    static long DatePart(string part, DateTime d) => Part(part) switch
    {
        "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "day" => d.Day,
        "week" => (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1,
        "weekday" => (int)d.DayOfWeek + 1, "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, _ => d.Millisecond,
    };
}
