// SqlServerStandIn: a STAND-IN FOR MICROSOFT SQL SERVER, written for this project (SQL Server cannot be had on its
// machines). It is not SQL Server and not a general TDS server: it does what the project's code needs, no more.
//
// What it does
// - Listens on 127.0.0.1 (--port, default 1433) and speaks TDS 7.4 (public MS-TDS specification) as far as
//   Mono's managed System.Data.SqlClient needs: PRELOGIN (answered "encryption not supported": clients must use
//   Encrypt=False), LOGIN7 (any user and password are accepted; the catalog named in the login becomes the current
//   one), SQL batches, RPC requests (sp_executesql with typed parameters and output parameters, sp_prepexec /
//   sp_execute, and stored procedures by name), transaction-manager requests (begin / commit / rollback / save, as
//   SqlTransaction sends them), attention, connection reset (sp_reset_connection flag of pooled connections).
// - Replies with COLMETADATA / ROW, DONE / DONEPROC / DONEINPROC with row counts, RETURNSTATUS, RETURNVALUE, ENVCHANGE
//   (database, collation Chinese_PRC_CI_AS, packet size, transactions) and ERROR tokens (a failing statement reaches
//   the client as a SqlException carrying SQLite's message; numbers 2627/515/208/207 for the usual cases).
// - Stores data with SQLite (Microsoft.Data.Sqlite): one file <Catalog>.db a catalog in the data folder (--data).
//   A catalog's file is made the first time the catalog is named, by running sql/<Catalog>.sql if it exists, else
//   sql/AccountSet.sql (--sql, default ./sql): T-SQL CREATE TABLE / CREATE INDEX scripts with GO separators.
//   Three-part names (Db.dbo.Table, [Db].[dbo].[Table], Db..Table) reach the other catalog's file (ATTACH).
// - Runs T-SQL after a fixed list of rewrites (TSqlRewriter.cs) with T-SQL built-ins as SQLite functions
//   (Builtins.cs); T-SQL control flow (IF/ELSE, BEGIN/END, WHILE, DECLARE/SET/SELECT @x =, EXEC, TRY/CATCH,
//   RETURN, THROW/RAISERROR, BEGIN TRAN/COMMIT/ROLLBACK/SAVE TRAN, USE) is run by Engine.cs statement by statement.
// - The host database's own procedures and functions are C# stand-ins registered in StandIns.cs.
// - With --erp-port N it also answers as the ERP's web service over HTTP (ErpWebService.cs), from the catalog
//   --erp-catalog (default ErpAccountSet).
//
// The T-SQL it understands (anything else goes to SQLite as it is, and fails there if SQLite disagrees)
//   dbo./[dbo]. dropped; WITH(NOLOCK) and other table hints, OPTION(...), COLLATE x dropped; [name] -> "name";
//   N'..' -> '..'; 0x.. -> X'..'; TOP n / TOP (n) -> LIMIT; OFFSET .. ROWS FETCH NEXT .. ROWS ONLY -> LIMIT/OFFSET;
//   '+' on strings concatenates (every '+' becomes TSQL_ADD, which adds numbers, joins strings, adds days to dates);
//   CONVERT(type, x[, style]) and CAST(x AS type) (and TRY_ forms) with the usual date styles (20/120, 21/121, 23, 112,
//   108, 111, 102...); ISNULL, LEN, LEFT, RIGHT, GETDATE, GETUTCDATE, SYSDATETIME, CHARINDEX, PATINDEX (simple),
//   DATEADD, DATEDIFF, DATEPART, DATENAME, YEAR/MONTH/DAY, EOMONTH, DATEFROMPARTS, NEWID, STUFF, REPLICATE, SPACE,
//   STR, ROUND, CEILING, FLOOR, POWER, ISNUMERIC, ISDATE, FORMAT, DATALENGTH, SCOPE_IDENTITY(), @@IDENTITY,
//   @@ROWCOUNT, @@TRANCOUNT, ERROR_MESSAGE() & co, OBJECT_ID('t'); SQLite's own: SUBSTRING, LTRIM/RTRIM, REPLACE,
//   UPPER/LOWER, ABS, COALESCE, NULLIF, IIF, CONCAT, ROW_NUMBER() OVER (...); STUFF((SELECT ... FOR XML PATH('')),..)
//   -> group_concat; SELECT ... INTO #t; #temp tables and DECLARE @t TABLE (as SQLite temp tables);
//   INSERT without INTO, DELETE without FROM, UPDATE ... SET alias.col = ...; SET NOCOUNT ON/OFF (honoured: no row
//   counts, so ExecuteNonQuery gives -1 as with SQL Server); other SET options ignored.
//   DDL: CREATE TABLE with IDENTITY(seed,1) (-> INTEGER PRIMARY KEY AUTOINCREMENT when it is the key, else a trigger),
//   PRIMARY KEY [CLUSTERED], UNIQUE, DEFAULT (...), NOT NULL, computed columns; CREATE [UNIQUE] INDEX; ALTER TABLE
//   ADD col / DROP COLUMN; CREATE VIEW; DROP TABLE/VIEW/INDEX; TRUNCATE TABLE. Text columns get COLLATE NOCASE
//   (case-insensitive like Chinese_PRC_CI_AS); decimal/money columns are kept as REAL (declared REAL_DECIMAL(p,s)).
//
// What it does NOT do
// - No encryption (TLS), no authentication (every login succeeds), no MARS, no Windows/Azure AD login, no
//   distributed transactions (System.Transactions promotion), no bulk copy, no table-valued parameters, no XML/UDT/
//   sql_variant parameters, no cursors, no query notifications.
// - Not a T-SQL parser: no CREATE PROCEDURE/FUNCTION/TRIGGER bodies (write a C# stand-in in StandIns.cs), no MERGE,
//   no PIVOT, no CROSS/OUTER APPLY of a function on columns, no UPDATE/DELETE ... FROM with a join on the target,
//   no TOP in one branch of a UNION (the LIMIT applies to the whole), no LIKE '[a-z]' classes, no FOR XML
//   other than the group_concat form, no GOTO, no cursors. A batch stops at its first error (SQL Server would go on
//   after some statement-level errors). Datetimes are text 'yyyy-MM-dd HH:mm:ss.fff' and compare as text.
// - Result types come from the declared column type where a column is a plain table column; an expression column
//   is typed by its values (integers -> int or bigint, reals -> decimal, text that is all 'yyyy-MM-dd HH:mm:ss.fff'
//   -> datetime, else nvarchar), so e.g. SUM over a decimal column that happens to hold whole numbers is decimal but
//   COUNT(*) is int, as in SQL Server, while MAX(Name) of strings is nvarchar.
// - Concurrency: each connection has its own SQLite connection (WAL, busy timeout 20 s); a transaction takes the
//   write lock at BEGIN (BEGIN IMMEDIATE), so two connections cannot both hold a transaction on one catalog at once.
//
// Start: dotnet run --project stubs/SqlServerStandIn -- --port 1433 --data /tmp/sqldata --sql sql [--erp-port 8082]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        int port = 1433, erpPort = 0; string data = "data", sql = "sql", erpCatalog = "ErpAccountSet";
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--data": data = args[i + 1]; break;
                case "--sql": sql = args[i + 1]; break;
                case "--erp-port": erpPort = int.Parse(args[i + 1]); break;
                case "--erp-catalog": erpCatalog = args[i + 1]; break;
                default: Console.Error.WriteLine($"unknown argument {args[i]}; use --port N --data DIR --sql DIR [--erp-port N --erp-catalog NAME]"); return 2;
            }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cats = new Catalogs(data, sql);
        if (erpPort > 0) ErpWebService.Start(cats, erpPort, erpCatalog);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"[standin] SQL Server stand-in listening on 127.0.0.1:{port}, data {cats.DataDir}, scripts {cats.SqlDir}");
        int spid = 50;
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var session = new Session(client, cats, Interlocked.Increment(ref spid));
            new Thread(session.Run) { IsBackground = true, Name = "spid" + spid }.Start();
        }
    }
}

/// <summary>One client connection: the TDS conversation around an Engine.</summary>
sealed class Session
{
    readonly TcpClient client; readonly TdsStream io; readonly Engine eng; readonly int spid;
    string loginCatalog;
    readonly Dictionary<int, (string Sql, string Defs)> prepared = new();
    int nextHandle = 1;

    public Session(TcpClient c, Catalogs cats, int spid)
    {
        client = c; client.NoDelay = true; this.spid = spid;
        io = new TdsStream(c.GetStream());
        eng = new Engine(cats, spid);
    }

    public void Run()
    {
        try
        {
            while (io.Read() is { } m)
            {
                switch (m.Type)
                {
                    case TdsStream.PreLogin: io.Write(TdsStream.Reply, PreLoginReply()); break;
                    case TdsStream.Login7: if (!Login(m.Data)) return; break;
                    case TdsStream.SqlBatch: Request(m.Status, false, () => Batch(m.Data)); break;
                    case TdsStream.Rpc: Request(m.Status, true, () => Rpc(m.Data)); break;
                    case TdsStream.TransMgr: Request(m.Status, false, () => TransMgr(m.Data)); break;
                    case TdsStream.Attention:
                        { var w = new TdsWriter(); w.Done(TdsWriter.TDone, TdsWriter.DoneAttn, 0, 0); io.Write(TdsStream.Reply, w.ToArray()); break; }
                    default: Console.Error.WriteLine($"[standin] spid {spid}: unsupported TDS packet type {m.Type}"); return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception ex) { Console.Error.WriteLine($"[standin] spid {spid}: {ex}"); }
        finally { eng.Dispose(); client.Close(); }
    }

    static byte[] PreLoginReply()
    {
        // options: VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS; then the terminator 0xFF
        var opts = new (byte Token, byte[] Data)[] {
            (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }) };
        var ms = new MemoryStream();
        int off = opts.Length * 5 + 1;
        foreach (var (t, d) in opts) { ms.WriteByte(t); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte((byte)(d.Length >> 8)); ms.WriteByte((byte)d.Length); off += d.Length; }
        ms.WriteByte(0xFF);
        foreach (var (_, d) in opts) ms.Write(d);
        return ms.ToArray();
    }

    bool Login(byte[] d)
    {
        var r = new TdsReader(d);
        string Field(int at) { r.Pos = at; int off = r.U16(), len = r.U16(); r.Pos = off; return len == 0 || off + len * 2 > d.Length ? "" : r.UStr(len); }
        r.Pos = 8; int packetSize = r.I32();
        string db = Field(68), user = Field(40), app = Field(48);
        loginCatalog = string.IsNullOrEmpty(db) ? "master" : db;
        var w = new TdsWriter();
        try { eng.Open(loginCatalog); }
        catch (Exception ex)
        {
            var e = Engine.ToSqlError(ex);
            w.Error(4060, 11, e.Message); w.Done(TdsWriter.TDone, TdsWriter.DoneError, 0, 0);
            io.Write(TdsStream.Reply, w.ToArray());
            return false;
        }
        packetSize = packetSize is >= 512 and <= 32767 ? packetSize : 4096;
        w.EnvString(1, loginCatalog, "master");
        w.EnvBytes(7, TdsType.DefaultCollation, null);
        w.EnvString(2, "us_english", "");
        w.LoginAck();
        w.EnvString(4, packetSize.ToString(), "4096");
        w.Done(TdsWriter.TDone, 0, 0, 0);
        io.Write(TdsStream.Reply, w.ToArray());
        io.PacketSize = packetSize;
        Console.WriteLine($"[standin] spid {spid}: login {user} ({app}) to {loginCatalog}");
        return true;
    }

    /// <summary>Runs one request and sends its reply; an error ends it with an ERROR token.</summary>
    void Request(byte status, bool rpc, Action body)
    {
        eng.Out = new TdsWriter();
        try
        {
            if ((status & 0x08) != 0) eng.Reset(loginCatalog, keepTran: false);
            else if ((status & 0x10) != 0) eng.Reset(loginCatalog, keepTran: true);
            body();
        }
        catch (Exception ex)
        {
            var e = Engine.ToSqlError(ex);
            if (ex is not SqlError and not Microsoft.Data.Sqlite.SqliteException) Console.Error.WriteLine($"[standin] spid {spid}: {ex}");
            eng.Out.Error(e.Number, e.Class, e.Message, state: e.State);
            eng.Out.Done(rpc ? TdsWriter.TDoneProc : TdsWriter.TDone, TdsWriter.DoneError, 0, 0);
        }
        io.Write(TdsStream.Reply, eng.Out.ToArray());
    }

    void Batch(byte[] d)
    {
        var r = new TdsReader(d); r.SkipAllHeaders();
        var sql = r.UStr((d.Length - r.Pos) / 2);
        eng.InProc = false;
        eng.RunBatch(sql, new Scope());
        eng.Out.Done(TdsWriter.TDone, (ushort)(eng.TranCount > 0 ? TdsWriter.DoneInXact : 0), 0, 0);
    }

    static readonly string[] ProcIds = { null, "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
        "sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute",
        "sp_prepexec", "sp_prepexecrpc", "sp_unprepare" };

    void Rpc(byte[] d)
    {
        var r = new TdsReader(d); r.SkipAllHeaders();
        while (r.More)
        {
            int nameLen = r.U16();
            string name = nameLen == 0xFFFF ? (r.U16() is var id && id < ProcIds.Length ? ProcIds[id] : $"proc#{id}") : r.UStr(nameLen);
            r.U16(); // option flags
            var ps = new List<(ProcArg Arg, TdsType Type)>();
            while (r.More && r.Peek() is not (0x80 or 0xFF or 0xFE))
            {
                var pname = r.BVarChar(); byte st = r.U8();
                var t = TdsType.ReadInfo(r);
                var v = t.ReadValue(r);
                ps.Add((new ProcArg { Name = string.IsNullOrEmpty(pname) ? null : pname, Value = v, Output = (st & 1) != 0 }, t));
            }
            bool more = r.More;
            if (more) r.U8();
            eng.InProc = true;
            OneRpc(Proc(name), ps);
            eng.Out.Done(TdsWriter.TDoneProc, (ushort)((more ? TdsWriter.DoneMore : 0) | (eng.TranCount > 0 ? TdsWriter.DoneInXact : 0)), 0xE0, 0);
        }
    }

    /// <summary>A procedure name without brackets, catalog and schema.</summary>
    static string Proc(string name)
    {
        var parts = name.Split('.');
        return parts[^1].Trim().Trim('[', ']');
    }

    void OneRpc(string name, List<(ProcArg Arg, TdsType Type)> ps)
    {
        var args = ps.Select(p => p.Arg).ToList();
        Dictionary<int, object> outs;
        switch (name.ToLowerInvariant())
        {
            case "sp_prepexec":
            case "sp_prepare":
                {
                    // @handle OUTPUT, @params, @stmt, values...
                    int h = nextHandle++;
                    prepared[h] = (Values.ToText(args[2].Value), Values.ToText(args[1].Value));
                    outs = new() { [0] = (long)h };
                    if (name.Equals("sp_prepexec", StringComparison.OrdinalIgnoreCase))
                        foreach (var kv in eng.Call("sp_executesql", ExecArgs(h, args.Skip(3))).Where(k => k.Key >= 2)) outs[kv.Key + 1] = kv.Value;
                    break;
                }
            case "sp_execute":
                {
                    int h = (int)Values.ToLong(args[0].Value);
                    if (!prepared.ContainsKey(h)) throw new SqlError(8179, $"Could not find prepared statement with handle {h}.");
                    outs = eng.Call("sp_executesql", ExecArgs(h, args.Skip(1))).Where(k => k.Key >= 2).ToDictionary(k => k.Key - 1, k => k.Value);
                    break;
                }
            case "sp_unprepare": prepared.Remove((int)Values.ToLong(args[0].Value)); outs = new(); break;
            default: outs = eng.Call(name, args); break;
        }
        eng.Out.ReturnStatus(eng.ReturnStatus);
        for (int i = 0; i < ps.Count; i++)
            if (ps[i].Arg.Output)
                eng.Out.ReturnValue(i, ps[i].Arg.Name ?? "", Writable(ps[i].Type), outs.TryGetValue(i, out var v) ? v : Values.ToDb(ps[i].Arg.Value));
    }

    List<ProcArg> ExecArgs(int handle, IEnumerable<ProcArg> values)
    {
        var (sql, defs) = prepared[handle];
        var l = new List<ProcArg> { new() { Value = sql }, new() { Value = defs } };
        l.AddRange(values);
        return l;
    }

    /// <summary>The type a RETURNVALUE is sent as: the parameter's own type, in a form the stand-in can write.</summary>
    static TdsType Writable(TdsType t) => t.Id switch
    {
        TdsType.Int1 => TdsType.Int(1), TdsType.Int2 => TdsType.Int(2), TdsType.Int4 => TdsType.Int(4), TdsType.Int8 => TdsType.Int(8),
        TdsType.IntN => TdsType.Int(t.Len), TdsType.Bit or TdsType.BitN => TdsType.Bits(),
        TdsType.Flt4 => TdsType.Float(4), TdsType.Flt8 => TdsType.Float(8), TdsType.FltN => TdsType.Float(t.Len),
        TdsType.Money or TdsType.MoneyN => new TdsType { Id = TdsType.MoneyN, Len = 8 }, TdsType.Money4 => new TdsType { Id = TdsType.MoneyN, Len = 4 },
        TdsType.Decimal or TdsType.Numeric or TdsType.DecimalN or TdsType.NumericN => TdsType.Dec(t.Prec == 0 ? 38 : t.Prec, t.Scale),
        TdsType.DateTime or TdsType.DateTim4 or TdsType.DateTimN => TdsType.DateTimeT(),
        TdsType.DateN => TdsType.Date(), TdsType.DateTime2N => TdsType.DateTime2(t.Scale), TdsType.Guid => TdsType.GuidT(),
        TdsType.BigVarChr or TdsType.BigChar => new TdsType { Id = TdsType.BigVarChr, Len = t.Len, Collation = t.Collation },
        TdsType.BigVarBin or TdsType.BigBinary or TdsType.Image => TdsType.VarBin(t.Len == 0xFFFF || t.Id == TdsType.Image),
        TdsType.NVarChar or TdsType.NChar => new TdsType { Id = TdsType.NVarChar, Len = t.Len, Collation = t.Collation },
        _ => TdsType.NVar(true),
    };

    void TransMgr(byte[] d)
    {
        var r = new TdsReader(d); r.SkipAllHeaders();
        int type = r.U16();
        string Name() => r.More ? r.BVarChar() : null;
        switch (type)
        {
            case 5: if (r.More) r.U8(); Name(); eng.Tran("BEGIN"); break;                       // TM_BEGIN_XACT
            case 7: case 8:                                                                     // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                {
                    var name = Name(); byte flags = r.More ? r.U8() : (byte)0;
                    eng.EndTran(type == 7, name);
                    if ((flags & 1) != 0) eng.Tran("BEGIN");
                    break;
                }
            case 9: eng.Tran("SAVE", Name()); break;                                             // TM_SAVE_XACT
            default: throw new SqlError(8525, "The SQL Server stand-in does not support distributed transactions.");
        }
        eng.Out.Done(TdsWriter.TDone, (ushort)(eng.TranCount > 0 ? TdsWriter.DoneInXact : 0), 0, 0);
    }
}
