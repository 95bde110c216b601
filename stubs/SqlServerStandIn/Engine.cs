// Statement execution for the SQL Server stand-in (see Program.cs): one Engine per client connection holds the
// SQLite connection of the current catalog, the T-SQL variables, the transaction and the reply being built.
// Catalogs maps catalog names to SQLite files in the data folder and creates them from the sql/ scripts.
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

/// <summary>A T-SQL variable: its declared type and its value as SQLite keeps it.</summary>
sealed class Var { public string Type; public object Value; public bool IsTable; }

sealed class Scope { public readonly Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase); }

/// <summary>The data folder: one SQLite file a catalog, made on first use from sql/&lt;Catalog&gt;.sql or else sql/AccountSet.sql.</summary>
sealed class Catalogs
{
    public readonly string DataDir, SqlDir;
    readonly object gate = new();
    public Catalogs(string dataDir, string sqlDir) { DataDir = Path.GetFullPath(dataDir); SqlDir = sqlDir == null ? null : Path.GetFullPath(sqlDir); Directory.CreateDirectory(DataDir); }

    /// <summary>The file of a catalog, created (and its schema script run) the first time it is named.</summary>
    public string PathFor(string catalog)
    {
        if (string.IsNullOrWhiteSpace(catalog) || catalog.IndexOfAny(new[] { '/', '\\', '\'', '"', '\0' }) >= 0 || catalog.Contains(".."))
            throw new SqlError(4060, $"Cannot open database \"{catalog}\" requested by the login. The login failed.", 11);
        lock (gate)
        {
            var found = Directory.GetFiles(DataDir, "*.db").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(catalog, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
            // An unknown catalog is created here instead of being refused with 4060 as SQL Server
            // does; a failing batch of the script is logged and the next batches still run.
            var path = Path.Combine(DataDir, catalog + ".db");
            var script = FindScript(catalog) ?? FindScript("AccountSet");
            Console.WriteLine($"[standin] creating catalog {catalog} at {path}" + (script != null ? $" from {script}" : " (no script)"));
            using var eng = new Engine(this, -1) { Bootstrapping = true };
            eng.OpenFile(catalog, path);
            if (script != null)
                foreach (var batch in TSql.SplitGo(File.ReadAllText(script)))
                {
                    try { eng.RunCaptured(batch, new Scope()); }
                    catch (Exception ex) { Console.Error.WriteLine($"[standin] {Path.GetFileName(script)}: {ex.Message}\n  in: {batch.Trim()[..Math.Min(300, batch.Trim().Length)]}"); }
                }
            return path;
        }
    }

    string FindScript(string name) => SqlDir == null || !Directory.Exists(SqlDir) ? null
        : Directory.GetFiles(SqlDir, "*.sql").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
}

sealed class Engine : IRewriteContext, IDisposable
{
    enum Flow { Next, Return, Break, Continue }

    public readonly Catalogs Cats;
    public readonly int Spid;
    public SqliteConnection Conn;
    public string Catalog;
    public int TranCount;
    public bool NoCount;
    public TdsWriter Out = new();
    /// <summary>True inside an RPC (sp_executesql, procedures): statements end with DONEINPROC instead of DONE.</summary>
    public bool InProc;
    public SqlError LastError, FnError;
    public int ReturnStatus;
    /// <summary>Set while a catalog's schema script runs: USE in the script is ignored.</summary>
    public bool Bootstrapping;
    long rowCount, tranId;
    public long RowCount => rowCount;
    Scope scope = new();
    List<ResultSet> capture;
    readonly Dictionary<string, string> attached = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> tempTables = new();
    readonly HashSet<string> savepoints = new(StringComparer.OrdinalIgnoreCase);
    int tvfCounter;

    public Engine(Catalogs cats, int spid) { Cats = cats; Spid = spid; }

    sqlite3 Db => Conn.Handle;

    public void Open(string catalog) => OpenFile(catalog, Cats.PathFor(catalog));

    public void OpenFile(string catalog, string path)
    {
        Conn?.Dispose();
        Conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        Conn.Open();
        Raw("PRAGMA busy_timeout=20000"); Raw("PRAGMA journal_mode=WAL"); Raw("PRAGMA foreign_keys=OFF");
        Builtins.Register(this);
        attached.Clear(); savepoints.Clear(); tempTables.Clear();
        Catalog = catalog; TranCount = 0;
    }

    public void Dispose() { try { if (TranCount > 0) Raw("ROLLBACK"); } catch { } Conn?.Dispose(); Conn = null; }

    /// <summary>Connection reset (sp_reset_connection): transaction rolled back, options, temp tables and catalog back to the login's.</summary>
    public void Reset(string loginCatalog, bool keepTran)
    {
        if (keepTran && TranCount > 0) { NoCount = false; Out.EnvBytes(18, null, null); return; }
        if (TranCount > 0) { try { Raw("ROLLBACK"); } catch { } }
        string old = Catalog;
        OpenFile(loginCatalog, Cats.PathFor(loginCatalog));
        NoCount = false;
        Out.EnvBytes(18, null, null);
        if (!old.Equals(loginCatalog, StringComparison.OrdinalIgnoreCase)) Out.EnvString(1, loginCatalog, old);
    }

    // ---------------- batches and statements ----------------

    /// <summary>Runs a T-SQL batch in the given variable scope; results go to the client (or to the capture list).</summary>
    public void RunBatch(string sql, Scope sc)
    {
        var stmts = TSql.ParseBatch(sql);
        var saved = scope; scope = sc;
        try { foreach (var s in stmts) if (Exec(s) == Flow.Return) break; }
        finally { scope = saved; DropTvfTables(); }
    }

    /// <summary>Runs T-SQL and returns its result sets instead of sending them.</summary>
    public List<ResultSet> RunCaptured(string sql, Scope sc)
    {
        var saved = capture; capture = new();
        try { RunBatch(sql, sc); return capture; }
        finally { capture = saved; }
    }

    Flow Exec(Stmt s)
    {
        switch (s)
        {
            case SqlStmt q: RunSql(q); return Flow.Next;
            case BlockStmt b:
                foreach (var x in b.Body) { var f = Exec(x); if (f != Flow.Next) return f; }
                return Flow.Next;
            case IfStmt i:
                if (Truth(i.Cond)) return Exec(i.Then);
                return i.Else != null ? Exec(i.Else) : Flow.Next;
            case WhileStmt w:
                for (int guard = 0; Truth(w.Cond); guard++)
                {
                    // SQL Server sets no such limit; a loop past a million rounds fails here with
                    // 50000.
                    if (guard > 1_000_000) throw new SqlError(50000, "WHILE loop ran more than a million times in the stand-in.");
                    var f = Exec(w.Body);
                    if (f == Flow.Break) break;
                    if (f == Flow.Return) return f;
                }
                return Flow.Next;
            case DeclareStmt d:
                foreach (var (name, type, init, declared) in d.Vars)
                {
                    // DECLARE @t <table type>: a table variable of a table type registered in StandIns (TableType).
                    var tableDef = declared ?? (StandIns.TableTypes.TryGetValue(type?.Split('.')[^1] ?? "", out var tt) ? TSql.Tokenize("(" + tt + ")")[0] : null);
                    if (tableDef != null)
                    {
                        // A table variable is a connection-wide temp table named after it. Unlike
                        // T-SQL's, it outlives the batch and scope until the next DECLARE of that
                        // name drops it or the connection is reopened.
                        Raw($"DROP TABLE IF EXISTS temp.\"#{name}\"");
                        var ddl = new List<Tok> { new(K.Word, "CREATE"), new(K.Word, "TABLE"), new(K.QIdent, "#" + name), tableDef };
                        foreach (var q in TSql.ToSqlite(ddl, this)) Query(q, out _);
                        scope.Vars[name] = new Var { Type = "table", IsTable = true };
                        continue;
                    }
                    scope.Vars[name] = new Var { Type = type, Value = init == null ? null : Coerce(type, Eval(init)) };
                }
                return Flow.Next;
            case SetVarStmt sv:
                {
                    var v = Lookup(sv.Name);
                    var val = Eval(sv.Expr);
                    if (sv.Op != "=")
                        val = sv.Op switch
                        {
                            "+=" => Builtins.Add(v.Value, val),
                            "-=" => v.Value == null || val == null ? null : Values.IsIntegral(v.Value) && Values.IsIntegral(val) ? (object)((long)v.Value - (long)val) : Values.ToDouble(v.Value) - Values.ToDouble(val),
                            "*=" => v.Value == null || val == null ? null : Values.IsIntegral(v.Value) && Values.IsIntegral(val) ? (object)((long)v.Value * (long)val) : Values.ToDouble(v.Value) * Values.ToDouble(val),
                            _ => v.Value == null || val == null ? null : Values.ToDouble(v.Value) / Values.ToDouble(val),
                        };
                    v.Value = Coerce(v.Type, val);
                    return Flow.Next;
                }
            case OptionStmt o:
                // Only NOCOUNT takes effect; every other SET option is accepted and ignored, where
                // SQL Server applies it.
                if (o.Name == "NOCOUNT") NoCount = o.On;
                return Flow.Next;
            case TranStmt t: Tran(t.Kind, t.Name); return Flow.Next;
            case ExecStmt e: ExecCall(e); return Flow.Next;
            case ReturnStmt r:
                if (r.Expr != null) ReturnStatus = (int)Values.ToLong(Eval(r.Expr) ?? 0L);
                return Flow.Return;
            case RaiseStmt rs: Raise(rs); return Flow.Next;
            case TryStmt tr:
                try { return Exec(tr.Try); }
                catch (Exception ex) when (ToSqlError(ex) is { Class: < 20 } err)
                {
                    LastError = err;
                    return Exec(tr.Catch);
                }
            case UseStmt u: Use(u.Db); return Flow.Next;
            case FlowStmt f: return f.Kind == "BREAK" ? Flow.Break : f.Kind == "CONTINUE" ? Flow.Continue : Flow.Next;
            case UnsupportedStmt u: throw new SqlError(50000, $"The SQL Server stand-in does not support {u.What}.");
        }
        return Flow.Next;
    }

    Var Lookup(string name) =>
        scope.Vars.TryGetValue(name, out var v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);

    static object Coerce(string type, object v)
    {
        if (string.IsNullOrEmpty(type) || v == null) return v;
        var (b, a, _) = Values.ParseType(type);
        if (b is "char" or "varchar" or "nchar" or "nvarchar" && a == 0) type = b + "(1)";     // DECLARE @x varchar = 'abc' keeps 'a', as in T-SQL
        if (b == "sql_variant" || b == "") return v;
        return Values.Convert(type, v);
    }

    /// <summary>The value of a T-SQL expression (SELECT expr, with the current variables).</summary>
    public object Eval(List<Tok> expr)
    {
        var toks = new List<Tok> { new(K.Word, "SELECT") }; toks.AddRange(expr);
        var rs = Query(TSql.ToSqlite(toks, this)[0], out _);
        return rs != null && rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
    }

    bool Truth(List<Tok> cond)
    {
        var toks = new List<Tok> { new(K.Word, "SELECT"), new(K.Word, "CASE"), new(K.Word, "WHEN") };
        toks.AddRange(cond); toks.Add(new Tok(K.Word, "THEN")); toks.Add(new Tok(K.Num, "1")); toks.Add(new Tok(K.Word, "ELSE")); toks.Add(new Tok(K.Num, "0")); toks.Add(new Tok(K.Word, "END"));
        var rs = Query(TSql.ToSqlite(toks, this)[0], out _);
        return rs.Rows.Count > 0 && Values.ToLong(rs.Rows[0][0] ?? 0L) != 0;
    }

    void RunSql(SqlStmt q)
    {
        var toks = q.Toks;
        List<string> assign = null;
        if (q.Verb == "SELECT") assign = StripAssignments(ref toks);
        foreach (var sql in TSql.ToSqlite(toks, this))
        {
            var rs = Query(sql, out int changes);
            string verb = FirstWord(sql);
            if (rs != null)
            {
                rowCount = rs.Rows.Count;
                if (assign != null)
                {
                    if (rs.Rows.Count > 0)
                        for (int i = 0; i < assign.Count && i < rs.Columns.Count; i++) { var v = Lookup(assign[i]); v.Value = Coerce(v.Type, rs.Rows[^1][i]); }
                }
                else SendResult(rs);
            }
            else if (verb is "INSERT" or "UPDATE" or "DELETE" or "REPLACE" || q.Verb == "WITH" && !sql.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase))
            {
                rowCount = changes;
                ushort cmd = verb switch { "INSERT" => 0xC3, "DELETE" => 0xC4, _ => 0xC5 };
                Done((ushort)(TdsWriter.DoneMore | (NoCount ? 0 : TdsWriter.DoneCount)), cmd, changes);
            }
            else rowCount = 0;
        }
    }

    static string FirstWord(string sql) { var m = System.Text.RegularExpressions.Regex.Match(sql, @"^\s*(\w+)"); return m.Groups[1].Value.ToUpperInvariant(); }

    /// <summary>SELECT @a = x, @b = y FROM ... -> SELECT x, y FROM ... and the variables to assign.</summary>
    static List<string> StripAssignments(ref List<Tok> toks)
    {
        int s = 1;
        if (s < toks.Count && toks[s].IsAny("DISTINCT", "ALL")) s++;
        if (s < toks.Count && toks[s].Is("TOP")) s += 2;
        if (s + 1 >= toks.Count || toks[s].Kind != K.Var || !toks[s + 1].IsOp("=")) return null;
        var res = new List<string>(); var o = new List<Tok>(toks.GetRange(0, s));
        int caseDepth = 0; bool itemStart = true;
        for (int i = s; i < toks.Count; i++)
        {
            var x = toks[i];
            if (x.Is("CASE")) caseDepth++; else if (x.Is("END") && caseDepth > 0) caseDepth--;
            if (itemStart && x.Kind == K.Var && i + 1 < toks.Count && toks[i + 1].IsOp("=")) { res.Add(x.Text); i++; itemStart = false; continue; }
            itemStart = caseDepth == 0 && x.Kind == K.Comma;
            if (caseDepth == 0 && x.IsAny("FROM", "WHERE", "GROUP", "ORDER", "UNION")) { o.AddRange(toks.GetRange(i, toks.Count - i)); break; }
            o.Add(x);
        }
        toks = o;
        return res;
    }

    public void SendResult(ResultSet rs)
    {
        if (capture != null) { capture.Add(rs); return; }
        rs.DecideTypes();
        Out.ColMetadata(rs.Columns);
        foreach (var row in rs.Rows) Out.Row(rs.Columns, row);
        Done((ushort)(TdsWriter.DoneMore | (NoCount ? 0 : TdsWriter.DoneCount)), 0xC1, rs.Rows.Count);
    }

    void Done(ushort status, ushort cmd, long count)
    {
        if (capture != null) return;
        if (TranCount > 0) status |= TdsWriter.DoneInXact;
        Out.Done(InProc ? TdsWriter.TDoneInProc : TdsWriter.TDone, status, cmd, count);
    }

    // ---------------- SQLite ----------------

    public void Raw(string sql)
    {
        int rc = raw.sqlite3_exec(Db, sql, null, null, out var err);
        if (rc != raw.SQLITE_OK) throw Fail(err ?? raw.sqlite3_errmsg(Db).utf8_to_string(), rc, sql);
    }

    /// <summary>Runs SQLite SQL with the current variables bound; the rows if it returns columns, else null (changes = rows changed).</summary>
    public ResultSet Query(string sql, out int changes, Dictionary<string, object> extra = null)
    {
        changes = 0; ResultSet rs = null;
        string tail = sql;
        while (!string.IsNullOrWhiteSpace(tail))
        {
            FnError = null;
            int rc = raw.sqlite3_prepare_v2(Db, tail, out sqlite3_stmt stmt, out tail);
            if (rc != raw.SQLITE_OK) throw Fail(raw.sqlite3_errmsg(Db).utf8_to_string(), rc, sql);
            if (stmt == null || stmt.IsInvalid) continue;
            try
            {
                Bind(stmt, extra);
                int n = raw.sqlite3_column_count(stmt);
                ResultSet cur = null;
                if (n > 0)
                {
                    cur = new ResultSet();
                    for (int i = 0; i < n; i++)
                    {
                        var decl = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                        var name = raw.sqlite3_column_name(stmt, i).utf8_to_string() ?? "";
                        if (decl == null && !System.Text.RegularExpressions.Regex.IsMatch(name, @"^[\p{L}_#][\p{L}\p{N}_#$ -]*$")) name = "";
                        cur.Columns.Add(new ResultColumn(name, decl));
                    }
                }
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++)
                        row[i] = raw.sqlite3_column_type(stmt, i) switch
                        {
                            raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
                            raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
                            raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
                            raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
                            _ => null,
                        };
                    cur.Rows.Add(row);
                }
                if (rc != raw.SQLITE_DONE) throw FnError ?? Fail(raw.sqlite3_errmsg(Db).utf8_to_string(), rc, sql);
                changes = raw.sqlite3_changes(Db);
                if (cur != null) rs = cur;
            }
            finally { raw.sqlite3_finalize(stmt); }
        }
        return rs;
    }

    void Bind(sqlite3_stmt stmt, Dictionary<string, object> extra)
    {
        int count = raw.sqlite3_bind_parameter_count(stmt);
        for (int i = 1; i <= count; i++)
        {
            var name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
            object v;
            if (name != null && extra != null && extra.TryGetValue(name, out var ev)) v = Values.ToDb(ev);
            else if (name != null && scope.Vars.TryGetValue(name, out var var)) v = var.Value;
            else throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);
            int rc = v switch
            {
                null => raw.sqlite3_bind_null(stmt, i),
                long l => raw.sqlite3_bind_int64(stmt, i, l),
                double d => raw.sqlite3_bind_double(stmt, i, d),
                byte[] b => raw.sqlite3_bind_blob(stmt, i, b),
                _ => raw.sqlite3_bind_text(stmt, i, Values.ToText(Values.ToDb(v))),
            };
        }
    }

    SqlError Fail(string msg, int rc, string sql)
    {
        int number = msg.Contains("UNIQUE constraint failed") || msg.Contains("PRIMARY KEY") ? 2627
            : msg.Contains("NOT NULL constraint failed") ? 515
            : msg.StartsWith("no such table") ? 208
            : msg.StartsWith("no such column") ? 207
            : msg.StartsWith("no such function") ? 195
            : msg.Contains("syntax error") ? 102
            : rc is raw.SQLITE_BUSY or raw.SQLITE_LOCKED ? 1222
            : 50000;
        Console.Error.WriteLine($"[standin] spid {Spid} error {number}: {msg}\n  sql: {sql}");
        return new SqlError(number, msg);
    }

    public static SqlError ToSqlError(Exception ex) => ex switch
    {
        SqlError e => e,
        SqliteException se => new SqlError(50000, se.Message),
        _ => new SqlError(50000, ex.Message),
    };

    // ---------------- IRewriteContext ----------------

    public string SchemaFor(string catalog)
    {
        if (catalog.Equals(Catalog, StringComparison.OrdinalIgnoreCase)) return "main";
        if (attached.TryGetValue(catalog, out var s)) return s;
        var path = Cats.PathFor(catalog);
        // Each other catalog named in a statement stays attached until the connection is reopened;
        // SQLite allows only a limited number of attached databases (10 by default), unlike SQL
        // Server.
        Raw($"ATTACH DATABASE '{path.Replace("'", "''")}' AS \"{catalog.Replace("\"", "")}\"");
        attached[catalog] = catalog.Replace("\"", "");
        return attached[catalog];
    }

    public bool IsTableVar(string name) => scope.Vars.TryGetValue(name, out var v) && v.IsTable;

    public List<string> InsertColumns(string table)
    {
        var ddl = Query("SELECT sql FROM sqlite_master WHERE type IN ('table','trigger') AND name COLLATE NOCASE IN (@__t, @__t || '_identity')", out _, new() { ["@__t"] = table });
        var m = ddl == null ? null : System.Text.RegularExpressions.Regex.Match(string.Join("\n", ddl.Rows.Select(x => x[0])), "\"([^\"]+)\" INTEGER PRIMARY KEY AUTOINCREMENT|SET \"([^\"]+)\" = NEW\\.rowid");
        if (m == null || !m.Success) return null;
        string identity = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        var cols = Query($"SELECT name FROM pragma_table_info('{table.Replace("'", "''")}')", out _);
        return cols.Rows.Select(x => (string)x[0]).Where(c => !c.Equals(identity, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public string GlobalVar(string name) => name switch
    {
        "@@ROWCOUNT" => rowCount.ToString(),
        "@@IDENTITY" => "SCOPE_IDENTITY()",
        "@@TRANCOUNT" => TranCount.ToString(),
        "@@ERROR" => "0",
        "@@SPID" => Spid.ToString(),
        "@@VERSION" => "'Microsoft SQL Server stand-in (SQLite " + raw.sqlite3_libversion().utf8_to_string() + ")'",
        "@@SERVERNAME" or "@@SERVICENAME" => "'SQLSTANDIN'",
        "@@LANGUAGE" => "'us_english'",
        "@@DATEFIRST" => "7",
        "@@MAX_PRECISION" => "38",
        "@@FETCH_STATUS" => "-1",
        _ => "NULL",
    };

    public string TableFunction(string name, List<List<Tok>> args)
    {
        if (!StandIns.Tables.TryGetValue(name, out var f)) return null;
        object[] values;
        try { values = args.Select(a => Eval(a)).ToArray(); }
        catch (SqlError err) when (err.Message.Contains("no such column"))
        {
            // An argument names a column of the statement (a correlated call, as with CROSS APPLY): the function runs
            // once an outer row through TSQL_TVF, which hands its rows over as JSON; the columns are those of a call with nulls.
            var outCols = f(this, new object[args.Count]).Columns;
            return "(SELECT " + string.Join(", ", outCols.Select((c, i) => $"json_extract(value, '$[{i}]') AS \"{c.Name.Replace("\"", "")}\""))
                + $" FROM json_each(TSQL_TVF('{name.Replace("'", "''")}', {string.Join(", ", args.Select(TSql.Render))})))";
        }
        var rs = f(this, values);
        var table = $"#tvf{++tvfCounter}";
        var cols = rs.Columns.Select((c, i) =>
        {
            var decl = c.Decl ?? InferDecl(rs, i);
            return $"\"{c.Name.Replace("\"", "")}\" {Ddl_ColumnType(decl)}";
        });
        Raw($"DROP TABLE IF EXISTS temp.\"{table}\"");
        Raw($"CREATE TEMP TABLE \"{table}\" ({string.Join(", ", cols)})");
        tempTables.Add(table);
        var insert = $"INSERT INTO temp.\"{table}\" VALUES ({string.Join(", ", rs.Columns.Select((_, i) => "@__c" + i))})";
        foreach (var row in rs.Rows)
            Query(insert, out _, rs.Columns.Select((_, i) => ("@__c" + i, row[i])).ToDictionary(p => p.Item1, p => p.Item2));
        return table;
    }

    static string InferDecl(ResultSet rs, int col)
    {
        var t = Values.Decide(null, rs.Rows, col);
        return t.Id switch { TdsType.IntN => t.Len == 8 ? "bigint" : "int", TdsType.BitN => "bit", TdsType.DecimalN => $"decimal(38,{t.Scale})", TdsType.DateTimN => "datetime", TdsType.Guid => "uniqueidentifier", TdsType.BigVarBin => "varbinary(max)", _ => "nvarchar(max)" };
    }

    static string Ddl_ColumnType(string decl)
    {
        var one = TSql.Tokenize($"CREATE TABLE x (c {decl})");
        var sql = Ddl.Translate(one)[0];
        return sql[(sql.IndexOf("\"c\"", StringComparison.Ordinal) + 3)..^1].Trim();
    }

    void DropTvfTables()
    {
        foreach (var t in tempTables) { try { Raw($"DROP TABLE IF EXISTS temp.\"{t}\""); } catch { } }
        tempTables.Clear();
    }

    // ---------------- transactions, USE, RAISERROR ----------------

    static byte[] Descriptor(long id) => BitConverter.GetBytes(id);

    public void Tran(string kind, string name = null)
    {
        switch (kind)
        {
            case "BEGIN":
                if (TranCount == 0)
                {
                    // This takes SQLite's write lock on the whole catalog at once. A transaction
                    // on another connection waits up to the busy timeout and then fails with 1222,
                    // where SQL Server locks as statements run.
                    Raw("BEGIN IMMEDIATE");
                    tranId++;
                    if (capture == null) Out.EnvBytes(8, Descriptor(tranId), null);
                }
                TranCount++;
                break;
            case "COMMIT":
                if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                if (--TranCount == 0) { Raw("COMMIT"); savepoints.Clear(); if (capture == null) Out.EnvBytes(9, null, Descriptor(tranId)); }
                break;
            case "ROLLBACK":
                if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                if (name != null && savepoints.Contains(name)) { Raw($"ROLLBACK TO \"{name}\""); break; }
                if (!raw.sqlite3_get_autocommit(Db).Equals(1)) Raw("ROLLBACK");
                TranCount = 0; savepoints.Clear();
                if (capture == null) Out.EnvBytes(10, null, Descriptor(tranId));
                break;
            case "SAVE":
                if (TranCount == 0) throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
                Raw($"SAVEPOINT \"{name}\""); savepoints.Add(name ?? "");
                break;
        }
    }

    /// <summary>A transaction-manager COMMIT or ROLLBACK (SqlTransaction) ends the whole transaction.</summary>
    public void EndTran(bool commit, string name)
    {
        if (commit) { if (TranCount > 1) TranCount = 1; Tran("COMMIT"); }
        else Tran("ROLLBACK", string.IsNullOrEmpty(name) ? null : name);
    }

    void Use(string db)
    {
        if (Bootstrapping) return;
        if (TranCount > 0) throw new SqlError(50000, "The stand-in cannot change the catalog (USE) inside a transaction.");
        var old = Catalog;
        Open(db);
        if (capture == null) Out.EnvString(1, db, old);
    }

    void Raise(RaiseStmt r)
    {
        var a = r.Args.Select(x => Eval(x)).ToList();
        if (r.IsThrow)
        {
            // Outside a CATCH block a bare THROW rethrows the last error caught earlier on this
            // connection, if any; T-SQL refuses it there.
            if (a.Count == 0) throw LastError ?? new SqlError(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
            throw new SqlError((int)Values.ToLong(a[0]), Values.ToText(a[1]), 16, (byte)Values.ToLong(a.Count > 2 ? a[2] : 1L));
        }
        // A message number as first argument is taken as message text, not looked up in
        // sys.messages, and the raised error number is always 50000; format flags and widths are
        // dropped in substitution.
        string msg = Values.ToText(a.Count > 0 ? a[0] : "") ?? "";
        int argi = 3;
        msg = System.Text.RegularExpressions.Regex.Replace(msg, @"%[-+ 0#]*\d*(?:\.\d+)?[dsiuxXo]", m => argi < a.Count ? Values.ToText(a[argi++]) : m.Value);
        var sev = (byte)Values.ToLong(a.Count > 1 ? a[1] : 16L);
        if (sev <= 10) { if (capture == null) Out.Error(50000, sev, msg); return; }
        throw new SqlError(50000, msg, sev, (byte)Values.ToLong(a.Count > 2 ? a[2] : 1L));
    }

    // ---------------- EXEC, sp_executesql, procedures ----------------

    void ExecCall(ExecStmt e)
    {
        if (e.Dynamic != null)
        {
            var v = Eval(e.Dynamic);
            if (e.Dynamic.Count == 1 && e.Dynamic[0].Kind == K.Var) { CallByName(Values.ToText(v), e); return; }
            RunBatch(Values.ToText(v) ?? "", new Scope());
            return;
        }
        CallByName(e.Proc, e);
    }

    void CallByName(string proc, ExecStmt e)
    {
        var args = e.Args.Select(a => new ProcArg
        {
            Name = a.Name,
            Value = a.Value.Count == 1 && a.Value[0].Is("DEFAULT") ? null : a.Value.Count == 1 && a.Value[0].Kind == K.Var && IsTableVar(a.Value[0].Text) ? "#" + a.Value[0].Text : a.Value.Count == 1 && a.Value[0].Kind == K.Word && !a.Value[0].Is("NULL") ? a.Value[0].Text : Eval(a.Value),
            Output = a.Output,
        }).ToList();
        var outs = Call(proc, args);
        for (int i = 0; i < e.Args.Count; i++)
            if (e.Args[i].Output && e.Args[i].Value.Count == 1 && e.Args[i].Value[0].Kind == K.Var && outs.TryGetValue(i, out var ov))
            { var v = Lookup(e.Args[i].Value[0].Text); v.Value = Coerce(v.Type, ov); }
        if (e.RetVar != null) Lookup(e.RetVar).Value = (long)ReturnStatus;
    }

    /// <summary>Calls sp_executesql or a registered procedure; returns the output values by argument index.</summary>
    public Dictionary<int, object> Call(string proc, List<ProcArg> args)
    {
        var outs = new Dictionary<int, object>();
        ReturnStatus = 0;
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count == 0) throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
            var defs = ParamDefs(args.Count > 1 ? Values.ToText(args[1].Value) : null);
            var sc = new Scope();
            foreach (var d in defs) sc.Vars[d.Name] = new Var { Type = d.Type };
            int pos = 0; var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < args.Count; i++)
            {
                var name = args[i].Name ?? (pos < defs.Count ? defs[pos].Name : null); pos++;
                if (name == null || !sc.Vars.TryGetValue(name, out var v)) throw new SqlError(8178, $"The parameterized query expects a parameter that was not supplied or not declared ({args[i].Name}).");
                v.Value = Coerce(v.Type, Values.ToDb(args[i].Value));
                byName[name] = i;
            }
            RunBatch(Values.ToText(args[0].Value) ?? "", sc);
            foreach (var (name, i) in byName) if (args[i].Output) outs[i] = sc.Vars[name].Value;
            return outs;
        }
        if (proc.Equals("sp_reset_connection", StringComparison.OrdinalIgnoreCase)) return outs;
        if (!StandIns.Procedures.TryGetValue(proc, out var p))
            throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
        var call = new ProcCall(this);
        for (int i = 0; i < args.Count; i++)
        {
            var name = args[i].Name ?? (i < p.Params.Length ? p.Params[i] : null);
            if (name == null) throw new SqlError(8144, $"Procedure or function {proc} has too many arguments specified.");
            call.Args[name] = Values.ToDb(args[i].Value);
        }
        var saved = scope; scope = new Scope();
        try { ReturnStatus = p.Run(call); }
        finally { scope = saved; DropTvfTables(); }
        for (int i = 0; i < args.Count; i++)
        {
            var name = args[i].Name ?? p.Params[i];
            if (args[i].Output) outs[i] = call.Outputs.TryGetValue(name, out var o) ? Values.ToDb(o) : call.Args[name];
        }
        return outs;
    }

    /// <summary>"@a int, @b nvarchar(50) OUTPUT" -> names and types.</summary>
    static List<(string Name, string Type)> ParamDefs(string defs)
    {
        var res = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(defs)) return res;
        foreach (var d in TSql.SplitCommas(TSql.Tokenize(defs)))
        {
            if (d.Count == 0 || d[0].Kind != K.Var) continue;
            var type = d.Skip(1).Where(t => !t.IsAny("AS", "OUTPUT", "OUT", "READONLY")).TakeWhile(t => !t.IsOp("=")).ToList();
            res.Add((d[0].Text, TSql.Render(type)));
        }
        return res;
    }
}

sealed class ProcArg { public string Name; public object Value; public bool Output; }
