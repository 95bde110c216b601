// Stand-ins for the host database's own stored procedures and functions, written in C# inside the SQL Server
// stand-in (see Program.cs). The real host database (the ERP the apps plug into) has its procedures and functions in
// T-SQL; the stand-in cannot run T-SQL bodies, so each one the project calls gets a plain C# stand-in here that does,
// on the stand-in's tables, the plainest thing its callers read back. Register them in the static constructor, or in
// a static method named Register<Area>() of this partial class in a file of its own (StandIns.<Area>.cs):
//
//   Procedure("UP_X", "@A, @B, @Out", call => { ...; call.Output("@Out", 1); call.Send(resultSet); return 0; });
//       A stored procedure, called by RPC (CommandType.StoredProcedure) or by EXEC in T-SQL. The parameter list
//       names the parameters in order, for positional calls. The return value is the RETURN status.
//   Scalar("UF_X", (engine, args) => value);        a scalar function that SQL text can call: SELECT dbo.UF_X(1, 'a')
//   Table("UF_X", (engine, args) => resultSet);     a table-valued function: SELECT * FROM dbo.UF_X(@ids, ',') t
//       (its arguments are evaluated before the statement runs; where one names a column of the statement, the function
//       runs once a row instead, through the TSQL_TVF built-in)
//   TableType("TVP_X", "A int, B nvarchar(50)");    a user table type: DECLARE @t TVP_X makes a table variable; passed to a
//       procedure stand-in (EXEC p @T = @t) it arrives as the name of its temp table: call.Rows("@T") reads its rows
//
// Argument values arrive as SQLite keeps them: long, double, string (dates as 'yyyy-MM-dd HH:mm:ss.fff'), byte[] or
// null; ProcCall's helpers convert them. Handlers can run T-SQL on the same connection and transaction:
// call.Query(...) returns a ResultSet, call.Execute(...) returns rows changed.
namespace SqlServerStandIn;

delegate int ProcHandler(ProcCall call);
delegate object ScalarHandler(Engine engine, object[] args);
delegate ResultSet TableHandler(Engine engine, object[] args);

static partial class StandIns
{
    public static readonly Dictionary<string, (string[] Params, ProcHandler Run)> Procedures = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, ScalarHandler> Scalars = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, TableHandler> Tables = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, string> TableTypes = new(StringComparer.OrdinalIgnoreCase);

    public static void Procedure(string name, string parameters, ProcHandler run) =>
        Procedures[name] = (parameters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), run);
    public static void Scalar(string name, ScalarHandler f) => Scalars[name] = f;
    public static void Table(string name, TableHandler f) => Tables[name] = f;
    public static void TableType(string name, string columns) => TableTypes[name] = columns;

    static StandIns()
    {
        foreach (var m in typeof(StandIns).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            if (m.Name.StartsWith("Register") && m.GetParameters().Length == 0) m.Invoke(null, null);
    }
}

/// <summary>One call of a procedure stand-in: its arguments, its output values, and access to the connection.</summary>
sealed class ProcCall
{
    public readonly Engine Engine;
    /// <summary>Arguments by parameter name ("@X", any case), as SQLite keeps values.</summary>
    public readonly Dictionary<string, object> Args = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, object> Outputs = new(StringComparer.OrdinalIgnoreCase);
    public ProcCall(Engine engine) => Engine = engine;

    public object this[string name] => Args.TryGetValue(name, out var v) ? v : null;
    public bool Has(string name) => Args.ContainsKey(name);
    public long Long(string name, long dflt = 0) => this[name] is { } v ? Values.ToLong(v) : dflt;
    public string Str(string name) => Values.ToText(this[name]);
    public DateTime? Date(string name) => this[name] is { } v ? Values.ToDateTime(v) : null;

    public void Output(string name, object value) => Outputs[name] = value;
    /// <summary>Sends a result set to the client.</summary>
    public void Send(ResultSet rs) => Engine.SendResult(rs);

    static Scope ScopeOf((string Name, object Value)[] args)
    {
        var sc = new Scope();
        foreach (var (n, v) in args) sc.Vars[n.StartsWith('@') ? n : "@" + n] = new Var { Value = Values.ToDb(v) };
        return sc;
    }
    /// <summary>Runs T-SQL and returns its last result set (or an empty one).</summary>
    public ResultSet Query(string tsql, params (string Name, object Value)[] args) => Engine.RunCaptured(tsql, ScopeOf(args)).LastOrDefault() ?? new ResultSet();
    /// <summary>Runs T-SQL statements without sending anything; returns @@ROWCOUNT of the last.</summary>
    public long Execute(string tsql, params (string Name, object Value)[] args)
    {
        Engine.RunCaptured(tsql, ScopeOf(args));
        return Engine.RowCount;
    }
    /// <summary>The rows of a table-valued argument (a table variable passed by name), in the order they went in.</summary>
    public ResultSet Rows(string name) => Query($"SELECT * FROM \"{Str(name)?.Replace("\"", "")}\" ORDER BY rowid");
}
