// The T-SQL side of the SQL Server stand-in (see Program.cs for what it supports): a tokenizer, a statement
// splitter that knows T-SQL's control flow (IF/ELSE, BEGIN/END, DECLARE, SET, EXEC, transactions, TRY/CATCH,
// WHILE, RETURN, THROW/RAISERROR), and a fixed list of token rewrites that turn one T-SQL statement into SQLite SQL.
// It is not a T-SQL parser: each rewrite is a local pattern on the token tree (parentheses make sub-lists).
using System.Text;

namespace SqlServerStandIn;

enum K { Word, QIdent, Str, Num, Var, Op, Comma, Semi, Dot, Blob, Group }

/// <summary>A token; a parenthesised part of the text is one Group token whose Kids are its contents.</summary>
sealed class Tok
{
    public K Kind; public string Text; public List<Tok> Kids;
    public Tok(K kind, string text) { Kind = kind; Text = text; }
    public static Tok Group(List<Tok> kids) => new(K.Group, "()") { Kids = kids };
    public bool Is(string word) => Kind == K.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    public bool IsAny(params string[] words) => Kind == K.Word && words.Any(w => string.Equals(Text, w, StringComparison.OrdinalIgnoreCase));
    public bool IsOp(string op) => Kind == K.Op && Text == op;
    public bool IsName => Kind is K.Word or K.QIdent;
    public override string ToString() => TSql.Render(new List<Tok> { this });
}

// ---- statements ----
abstract class Stmt { }
sealed class SqlStmt : Stmt { public List<Tok> Toks; public string Verb; }
sealed class BlockStmt : Stmt { public List<Stmt> Body = new(); }
sealed class IfStmt : Stmt { public List<Tok> Cond; public Stmt Then, Else; }
sealed class WhileStmt : Stmt { public List<Tok> Cond; public Stmt Body; }
sealed class DeclareStmt : Stmt { public List<(string Name, string Type, List<Tok> Init, Tok TableDef)> Vars = new(); }
sealed class SetVarStmt : Stmt { public string Name, Op; public List<Tok> Expr; }
sealed class OptionStmt : Stmt { public string Name; public bool On; }
sealed class TranStmt : Stmt { public string Kind, Name; }
sealed class ExecStmt : Stmt { public string RetVar, Proc; public List<Tok> Dynamic; public List<ExecArg> Args = new(); }
sealed class ExecArg { public string Name; public List<Tok> Value; public bool Output; }
sealed class ReturnStmt : Stmt { public List<Tok> Expr; }
sealed class RaiseStmt : Stmt { public bool IsThrow; public List<List<Tok>> Args = new(); }
sealed class TryStmt : Stmt { public BlockStmt Try, Catch; }
sealed class UseStmt : Stmt { public string Db; }
sealed class FlowStmt : Stmt { public string Kind; } // BREAK, CONTINUE, PRINT (ignored), GO
sealed class UnsupportedStmt : Stmt { public string What; }

/// <summary>What the rewriter asks of the session that runs the statement.</summary>
interface IRewriteContext
{
    /// <summary>The SQLite schema name under which a catalog is reached ("main" for the current one); attaches it if needed.</summary>
    string SchemaFor(string catalog);
    bool IsTableVar(string name);
    /// <summary>Runs a registered table-valued function and returns the temp table holding its rows, or null if none is registered.</summary>
    string TableFunction(string name, List<List<Tok>> args);
    /// <summary>The value of @@ROWCOUNT, @@TRANCOUNT and such, as SQL literal text.</summary>
    string GlobalVar(string name);
    /// <summary>The columns of a table other than its IDENTITY column, or null if it has none (INSERT without a column list skips it).</summary>
    List<string> InsertColumns(string table);
}

static class TSql
{
    // ===================== tokenizer =====================

    public static List<Tok> Tokenize(string sql)
    {
        var flat = new List<Tok>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (i < n && depth > 0);
                continue;
            }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder(); i++;
                while (i < n) { if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(sql[i++]); }
                flat.Add(new Tok(K.Str, sb.ToString()));
                continue;
            }
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"'; var sb = new StringBuilder(); i++;
                while (i < n) { if (sql[i] == close) { if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; } sb.Append(sql[i++]); }
                flat.Add(new Tok(K.QIdent, sb.ToString()));
                continue;
            }
            if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
            {
                int s = i; i += 2; while (i < n && Uri.IsHexDigit(sql[i])) i++;
                flat.Add(new Tok(K.Blob, sql.Substring(s + 2, i - s - 2)));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                int s = i; while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || ((sql[i + 1] == '-' || sql[i + 1] == '+') && i + 2 < n && char.IsDigit(sql[i + 2]))))
                { i += 2; while (i < n && char.IsDigit(sql[i])) i++; }
                flat.Add(new Tok(K.Num, sql[s..i]));
                continue;
            }
            if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
            {
                int s = i; i++;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                flat.Add(new Tok(c == '@' ? K.Var : K.Word, sql[s..i]));
                continue;
            }
            switch (c)
            {
                case ',': flat.Add(new Tok(K.Comma, ",")); i++; continue;
                case ';': flat.Add(new Tok(K.Semi, ";")); i++; continue;
                case '.': flat.Add(new Tok(K.Dot, ".")); i++; continue;
                case '(': flat.Add(new Tok(K.Op, "(")); i++; continue;
                case ')': flat.Add(new Tok(K.Op, ")")); i++; continue;
            }
            string two = i + 1 < n ? sql.Substring(i, 2) : "";
            if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||" or "+=" or "-=" or "*=" or "/=" or "%=" or "|=" or "&=" or "==")
            { flat.Add(new Tok(K.Op, two)); i += 2; continue; }
            flat.Add(new Tok(K.Op, c.ToString())); i++;
        }
        int pos = 0;
        var tree = Nest(flat, ref pos);
        if (pos < flat.Count) throw new SqlError(102, "Incorrect syntax near ')'.");
        return tree;
    }

    static List<Tok> Nest(List<Tok> flat, ref int pos)
    {
        var list = new List<Tok>();
        while (pos < flat.Count)
        {
            var t = flat[pos];
            if (t.IsOp(")")) return list;
            pos++;
            if (t.IsOp("("))
            {
                var kids = Nest(flat, ref pos);
                if (pos >= flat.Count) throw new SqlError(102, "Incorrect syntax: a '(' is not closed.");
                pos++;
                list.Add(Tok.Group(kids));
            }
            else list.Add(t);
        }
        return list;
    }

    /// <summary>Tokens back to text, for SQLite (string literals '...', identifiers "...", blobs X'..').</summary>
    public static string Render(List<Tok> toks)
    {
        var sb = new StringBuilder();
        Tok prev = null;
        foreach (var t in toks)
        {
            bool glue = prev != null && (t.Kind is K.Dot or K.Comma || prev.Kind == K.Dot || (t.Kind == K.Group && prev.Kind is K.Word or K.QIdent));
            if (sb.Length > 0 && !glue) sb.Append(' ');
            switch (t.Kind)
            {
                case K.Str: sb.Append('\'').Append(t.Text.Replace("'", "''")).Append('\''); break;
                case K.QIdent: sb.Append('"').Append(t.Text.Replace("\"", "\"\"")).Append('"'); break;
                case K.Blob: sb.Append("X'").Append(t.Text.Length % 2 == 1 ? "0" + t.Text : t.Text).Append('\''); break;
                case K.Group: sb.Append('(').Append(Render(t.Kids)).Append(')'); break;
                default: sb.Append(t.Text); break;
            }
            prev = t;
        }
        return sb.ToString();
    }

    // ===================== statements =====================

    static readonly HashSet<string> StmtStart = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "IF", "WHILE", "BEGIN", "END", "ELSE", "DECLARE", "SET", "EXEC", "EXECUTE",
        "RETURN", "PRINT", "RAISERROR", "THROW", "COMMIT", "ROLLBACK", "SAVE", "CREATE", "ALTER", "DROP", "TRUNCATE", "USE", "BREAK",
        "CONTINUE", "GO", "WITH", "GRANT" };

    /// <summary>Splits a batch into statements.</summary>
    public static List<Stmt> ParseBatch(string sql)
    {
        var p = new Parser(Tokenize(sql));
        var list = new List<Stmt>();
        while (p.More) { var s = p.Statement(); if (s != null) list.Add(s); }
        return list;
    }

    sealed class Parser
    {
        readonly List<Tok> t; int i;
        public Parser(List<Tok> toks) { t = toks; }
        public bool More { get { while (i < t.Count && t[i].Kind == K.Semi) i++; return i < t.Count; } }
        Tok Peek(int k = 0) => i + k < t.Count ? t[i + k] : null;
        bool PeekIs(string w, int k = 0) => Peek(k)?.Is(w) == true;
        Tok Next() => t[i++];
        bool Accept(string w) { if (PeekIs(w)) { i++; return true; } return false; }
        void Expect(string w) { if (!Accept(w)) throw new SqlError(102, $"Incorrect syntax near '{Peek()?.Text ?? "end of batch"}' (expected {w})."); }

        public Stmt Statement()
        {
            if (!More) return null;
            var w = Peek();
            if (w.Kind != K.Word) return Generic(null);
            switch (w.Text.ToUpperInvariant())
            {
                case "IF":
                    {
                        Next(); var s = new IfStmt { Cond = Expr(false) };
                        if (!More) throw new SqlError(102, "Incorrect syntax near IF: no statement follows the condition.");
                        s.Then = Statement();
                        while (i < t.Count && t[i].Kind == K.Semi) i++;
                        if (Accept("ELSE")) s.Else = Statement();
                        return s;
                    }
                case "WHILE": { Next(); var s = new WhileStmt { Cond = Expr(false) }; s.Body = Statement(); return s; }
                case "BEGIN":
                    if (PeekIs("TRAN", 1) || PeekIs("TRANSACTION", 1)) { Next(); Next(); return new TranStmt { Kind = "BEGIN", Name = TranName() }; }
                    // BEGIN DISTRIBUTED TRANSACTION becomes a plain local transaction, unlike SQL
                    // Server, which enlists it in a distributed transaction.
                    if (PeekIs("DISTRIBUTED", 1)) { Next(); Next(); Next(); return new TranStmt { Kind = "BEGIN", Name = TranName() }; }
                    if (PeekIs("TRY", 1))
                    {
                        Next(); Next(); var tr = new TryStmt { Try = Block("TRY") };
                        Expect("BEGIN"); Expect("CATCH"); tr.Catch = Block("CATCH"); return tr;
                    }
                    Next(); return Block(null);
                case "COMMIT": case "ROLLBACK":
                    {
                        var kind = Next().Text.ToUpperInvariant();
                        if (!Accept("TRAN") && !Accept("TRANSACTION")) Accept("WORK");
                        return new TranStmt { Kind = kind, Name = TranName() };
                    }
                case "SAVE": Next(); if (!Accept("TRAN")) Expect("TRANSACTION"); return new TranStmt { Kind = "SAVE", Name = TranName() };
                case "DECLARE": return Declare();
                case "SET": return Set();
                case "EXEC": case "EXECUTE": return Exec();
                case "RETURN":
                    {
                        Next();
                        var nx = Peek();
                        bool bare = nx == null || nx.Kind == K.Semi || (nx.Kind == K.Word && StmtStart.Contains(nx.Text) && !nx.Is("SELECT"));
                        return new ReturnStmt { Expr = bare ? null : Expr(false) };
                    }
                case "THROW":
                    {
                        Next(); var s = new RaiseStmt { IsThrow = true };
                        var nx = Peek();
                        if (nx != null && nx.Kind != K.Semi && !(nx.Kind == K.Word && StmtStart.Contains(nx.Text))) s.Args = SplitCommas(Expr(false));
                        return s;
                    }
                case "RAISERROR":
                    {
                        Next(); var g = Next();
                        var s = new RaiseStmt { Args = g.Kind == K.Group ? SplitCommas(g.Kids) : new() };
                        // The options after WITH are read past and have no effect here, unlike SQL
                        // Server, where LOG, NOWAIT and SETERROR change how the error is logged,
                        // sent and reported.
                        if (Accept("WITH")) { do Next(); while (Peek()?.Kind == K.Comma && Next() != null); }
                        return s;
                    }
                // The message is evaluated for its tokens only and never reaches the client,
                // unlike SQL Server, which sends PRINT text as an informational message.
                case "PRINT": Next(); Expr(false); return new FlowStmt { Kind = "PRINT" };
                case "BREAK": case "CONTINUE": return new FlowStmt { Kind = Next().Text.ToUpperInvariant() };
                // A count after GO is read past and the batch is not repeated, unlike SQL Server's
                // client tools, which run the batch before GO n that many times.
                case "GO": Next(); if (Peek()?.Kind == K.Num) Next(); return new FlowStmt { Kind = "GO" };
                case "USE": { Next(); var db = Next(); return new UseStmt { Db = db.Text }; }
                case "END": case "ELSE": throw new SqlError(156, $"Incorrect syntax near the keyword '{w.Text}'.");
                case "CREATE": case "ALTER":
                    // The rest of the batch becomes this one statement and no object is created,
                    // unlike SQL Server, which creates the procedure, function or trigger.
                    if (Peek(1) is { } kw && kw.IsAny("PROC", "PROCEDURE", "FUNCTION", "TRIGGER"))
                    { i = t.Count; return new UnsupportedStmt { What = $"{w.Text} {kw.Text} (procedures and functions are registered in C#: see StandIns.cs)" }; }
                    return Generic(w.Text.ToUpperInvariant());
                default: return Generic(w.Text.ToUpperInvariant());
            }
        }

        string TranName()
        {
            var nx = Peek();
            if (nx != null && (nx.Kind is K.Var or K.QIdent || nx.Kind == K.Word && !StmtStart.Contains(nx.Text))) { Next(); return nx.Text; }
            return null;
        }

        BlockStmt Block(string tryOrCatch)
        {
            var b = new BlockStmt();
            while (true)
            {
                while (i < t.Count && t[i].Kind == K.Semi) i++;
                if (i >= t.Count) throw new SqlError(102, "Incorrect syntax: BEGIN without END.");
                if (PeekIs("END")) { Next(); if (tryOrCatch != null) Expect(tryOrCatch); return b; }
                b.Body.Add(Statement());
            }
        }

        Stmt Declare()
        {
            Next(); var d = new DeclareStmt();
            do
            {
                var name = Next();
                if (name.Kind != K.Var) throw new SqlError(102, $"Incorrect syntax near '{name.Text}' in DECLARE.");
                Accept("AS");
                if (PeekIs("TABLE")) { Next(); d.Vars.Add((name.Text, "table", null, Next())); continue; }
                var type = new List<Tok>();
                while (Peek() is { } x && !x.IsOp("=") && x.Kind != K.Comma && x.Kind != K.Semi && !(x.Kind == K.Word && StmtStart.Contains(x.Text) && type.Count > 0)) type.Add(Next());
                List<Tok> init = null;
                if (Peek()?.IsOp("=") == true) { Next(); init = Expr(true); }
                d.Vars.Add((name.Text, Render(type), init, null));
            } while (Peek()?.Kind == K.Comma && Next() != null);
            return d;
        }

        Stmt Set()
        {
            Next();
            var v = Peek();
            if (v?.Kind == K.Var && Peek(1) is { Kind: K.Op } op && op.Text is "=" or "+=" or "-=" or "*=" or "/=")
            { Next(); Next(); return new SetVarStmt { Name = v.Text, Op = op.Text, Expr = Expr(false) }; }
            // SET option: words up to ON/OFF, or one value for options such as DATEFORMAT / ISOLATION LEVEL.
            var name = Next().Text.ToUpperInvariant();
            // The isolation level words are read past and not kept in the statement, unlike SQL
            // Server, where they set the session's isolation level.
            if (name == "TRANSACTION")
            {
                while (Peek() is { Kind: K.Word } x && x.IsAny("ISOLATION", "LEVEL", "READ", "COMMITTED", "UNCOMMITTED", "REPEATABLE", "SERIALIZABLE", "SNAPSHOT")) Next();
                return new OptionStmt { Name = name };
            }
            while (Peek() is { } x && (x.Kind == K.Comma || x.Kind == K.Word && !x.IsAny("ON", "OFF") && !StmtStart.Contains(x.Text))) Next();
            if (Accept("ON")) return new OptionStmt { Name = name, On = true };
            if (Accept("OFF")) return new OptionStmt { Name = name, On = false };
            if (Peek() is { Kind: K.Num or K.Str or K.Var }) Next();
            return new OptionStmt { Name = name };
        }

        Stmt Exec()
        {
            Next();
            var e = new ExecStmt();
            if (Peek()?.Kind == K.Group) { e.Dynamic = Next().Kids; return e; }
            if (Peek()?.Kind == K.Var && Peek(1)?.IsOp("=") == true) { e.RetVar = Next().Text; Next(); }
            if (Peek()?.Kind == K.Var) { e.Dynamic = new List<Tok> { Next() }; return e; }
            if (Peek()?.IsName != true) throw new SqlError(102, $"Incorrect syntax near '{Peek()?.Text ?? "EXEC"}'.");
            e.Proc = Next().Text;
            while (Peek()?.Kind == K.Dot) { Next(); if (Peek()?.IsName == true) e.Proc = Next().Text; }
            var args = Expr(new List<Tok>(), false, "EXEC");
            foreach (var a in SplitCommas(args))
            {
                if (a.Count == 0) continue;
                var arg = new ExecArg();
                int s = 0;
                if (a.Count > 2 && a[0].Kind == K.Var && a[1].IsOp("=")) { arg.Name = a[0].Text; s = 2; }
                int end = a.Count;
                if (end > s && a[end - 1].IsAny("OUTPUT", "OUT")) { arg.Output = true; end--; }
                arg.Value = a.GetRange(s, end - s);
                e.Args.Add(arg);
            }
            return e;
        }

        Stmt Generic(string verb) => new SqlStmt { Verb = verb, Toks = Expr(new List<Tok> { Next() }, false, verb) };

        List<Tok> Expr(bool stopAtComma) => Expr(new List<Tok>(), stopAtComma, null);

        /// <summary>Takes tokens up to the end of the current statement (or of an expression, with stopAtComma), after those in r.</summary>
        List<Tok> Expr(List<Tok> r, bool stopAtComma, string verb)
        {
            int caseDepth = 0; bool sawSelect = false, sawSet = false, cteMain = verb != "WITH";
            while (i < t.Count)
            {
                var x = t[i];
                if (x.Kind == K.Semi) { if (verb != null) i++; break; }
                if (stopAtComma && caseDepth == 0 && x.Kind == K.Comma) break;
                if (x.Kind == K.Word)
                {
                    if (x.Is("CASE")) caseDepth++;
                    else if (x.Is("END") && caseDepth > 0) { caseDepth--; r.Add(x); i++; continue; }
                    if (caseDepth == 0 && StmtStart.Contains(x.Text) && StartsStatement(r, x, verb, ref sawSelect, ref sawSet, ref cteMain))
                        break;
                    if (x.IsAny("VALUES", "SELECT")) sawSelect = true;
                }
                r.Add(x); i++;
            }
            return r;
        }

        bool StartsStatement(List<Tok> r, Tok x, string verb, ref bool sawSelect, ref bool sawSet, ref bool cteMain)
        {
            var prev = r.Count > 0 ? r[^1] : null;
            string w = x.Text.ToUpperInvariant();
            switch (w)
            {
                case "SELECT":
                    if (prev != null && prev.IsAny("UNION", "ALL", "EXCEPT", "INTERSECT")) return false;
                    if (verb == "INSERT" && !sawSelect) return false;
                    if (verb == "CREATE" && prev != null && prev.Is("AS")) return false;
                    if (!cteMain) { cteMain = true; return false; }
                    return true;
                case "SET":
                    if (verb == "UPDATE" && !sawSet) { sawSet = true; return false; }
                    if (!cteMain) { cteMain = true; return false; }
                    return true;
                case "INSERT": case "UPDATE": case "DELETE": case "MERGE":
                    if (!cteMain) { cteMain = true; return false; }
                    if (prev != null && prev.Is("ON") && verb == "CREATE") return false;
                    return true;
                case "WITH":
                    {
                        int j = i + 1;
                        if (j < t.Count && t[j].Kind == K.Group) return false;                 // table hint / index options
                        if (j < t.Count && t[j].IsAny("TIES", "NOWAIT", "LOG", "SETERROR", "CHECK", "NOCHECK")) return false;
                        return j + 1 < t.Count && t[j].IsName && (t[j + 1].Is("AS") || t[j + 1].Kind == K.Group);
                    }
                case "EXEC": case "EXECUTE":
                    return !(verb == "INSERT" && !sawSelect);
                case "END": case "ELSE": return true;
                default: return true;
            }
        }
    }

    public static List<List<Tok>> SplitCommas(List<Tok> toks)
    {
        var r = new List<List<Tok>> { new() };
        int caseDepth = 0;
        foreach (var x in toks)
        {
            if (x.Is("CASE")) caseDepth++; else if (x.Is("END") && caseDepth > 0) caseDepth--;
            if (x.Kind == K.Comma && caseDepth == 0) r.Add(new()); else r[^1].Add(x);
        }
        if (r.Count == 1 && r[0].Count == 0) r.Clear();
        return r;
    }

    /// <summary>Splits a script at lines that hold only GO.</summary>
    public static IEnumerable<string> SplitGo(string script) =>
        System.Text.RegularExpressions.Regex.Split(script, @"^\s*GO\s*(?:\d+\s*)?;?\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Where(b => b.Trim().Length > 0);

    // ===================== rewrites: one T-SQL statement -> SQLite =====================

    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase) {
        "NOLOCK", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK", "READUNCOMMITTED",
        "READCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE", "NOWAIT", "INDEX", "FORCESEEK", "NOEXPAND", "READCOMMITTEDLOCK", "SNAPSHOT" };

    static readonly HashSet<string> NotTerm = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "FULL", "CROSS", "GROUP",
        "ORDER", "BY", "HAVING", "UNION", "ALL", "DISTINCT", "TOP", "WHEN", "THEN", "ELSE", "END", "IS", "IN", "LIKE", "BETWEEN",
        "EXISTS", "INSERT", "INTO", "VALUES", "UPDATE", "SET", "DELETE", "LIMIT", "OFFSET", "ASC", "DESC", "WITH", "OVER", "PARTITION",
        "ESCAPE", "COLLATE", "IF", "BEGIN", "DECLARE", "RETURN", "EXEC", "EXCEPT", "INTERSECT", "ROWS", "FETCH", "NEXT", "ONLY",
        "PERCENT", "CREATE", "TABLE", "DROP", "PRIMARY", "KEY", "DEFAULT", "FOR", "GLOB", "REGEXP", "MATCH", "USING", "NATURAL" };

    /// <summary>One T-SQL statement (tokens) to SQLite statements (usually one; CREATE TABLE may add triggers).</summary>
    public static List<string> ToSqlite(List<Tok> toks, IRewriteContext ctx)
    {
        bool ddl = toks.Count > 0 && toks[0].IsAny("CREATE", "ALTER");
        toks = Rewrite(toks, ctx, top: true);
        if (toks.Count == 0) return new();
        var first = toks[0];
        if (ddl) return Ddl.Translate(toks);
        // TRUNCATE becomes a plain DELETE, so an IDENTITY column keeps counting from where it was,
        // unlike SQL Server, where TRUNCATE TABLE resets the identity to its seed.
        if (first.Is("TRUNCATE") && toks.Count > 2 && toks[1].Is("TABLE")) return new() { "DELETE FROM " + Render(toks.GetRange(2, toks.Count - 2)) };
        if (first.Is("DROP") && toks.Count > 2 && toks[1].Is("INDEX") && toks.FindIndex(x => x.Is("ON")) is var on && on > 0)
            return new() { "DROP INDEX " + Render(toks.GetRange(2, on - 2)) };
        return new() { Render(toks) };
    }

    /// <summary>The rewrites, applied to a token list and (first) to every group inside it.</summary>
    public static List<Tok> Rewrite(List<Tok> toks, IRewriteContext ctx, bool top = false)
    {
        var r = new List<Tok>(toks.Count);
        foreach (var x in toks) r.Add(x.Kind == K.Group ? Tok.Group(Rewrite(x.Kids, ctx)) : x);
        Names(r, ctx);
        Hints_(r);
        Functions(r, ctx);
        ForXmlPath(r);
        TopToLimit(r);
        SelectAliasEquals(r);
        OffsetFetch(r);
        if (top) StatementForms(r, ctx);
        r = Plus(r);
        NumericLiterals(r);
        return r;
    }

    static readonly System.Text.RegularExpressions.Regex NumericText = new(@"^\s*[+-]?(\d+\.?\d*|\.\d+)\s*$");

    /// <summary>x = '0' (and &lt;&gt;, !=, &lt;, &gt;, &lt;=, &gt;=) where x is an expression: T-SQL compares as numbers when x is a number,
    /// SQLite never finds a number equal to a text, so the literal becomes TSQL_LIT(x, '0'), the literal in x's kind.</summary>
    static void NumericLiterals(List<Tok> r)
    {
        for (int i = 0; i < r.Count; i++)
        {
            if (i > 0 && (r[i - 1].Kind == K.Dot || r[i - 1].Kind == K.Op && r[i - 1].Text is "+" or "-" or "*" or "/" or "%" or "~")) continue;
            int e = Term(r, i);
            while (e > 0 && e + 1 < r.Count && r[e].Kind == K.Op && r[e].Text is "+" or "-" && Term(r, e + 1) is var e2 && e2 > 0) e = e2;
            if (e < 0 || e + 1 >= r.Count || r[e].Kind != K.Op || !(r[e].Text is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=")) continue;
            if (r[e + 1].Kind != K.Str || !NumericText.IsMatch(r[e + 1].Text)) continue;
            if (e + 2 < r.Count && r[e + 2].Kind == K.Op && r[e + 2].Text is "+" or "-" or "*" or "/" or "%") continue;
            if (e - i == 1 && r[i].Kind == K.Var) continue; // SELECT @v = '0' assigns
            var literal = r[e + 1];
            r[e + 1] = new Tok(K.Word, "TSQL_LIT");
            r.Insert(e + 2, Tok.Group(r.GetRange(i, e - i).Append(new Tok(K.Comma, ",")).Append(literal).ToList()));
        }
    }

    static bool IsHintGroup(Tok g) => g.Kind == K.Group && g.Kids.Count > 0
        && g.Kids.All(k => k.Kind == K.Comma || k.Kind == K.Group || k.Kind == K.Word && Hints.Contains(k.Text) || k.IsOp("="))
        && g.Kids.Any(k => k.Kind == K.Word && Hints.Contains(k.Text));

    /// <summary>db.dbo.table, db..table, dbo.table, #temp, @tablevar, @@globals, COLLATE x.</summary>
    static void Names(List<Tok> r, IRewriteContext ctx)
    {
        for (int i = 0; i < r.Count; i++)
        {
            var x = r[i];
            bool afterDot = i > 0 && r[i - 1].Kind == K.Dot;
            if (x.IsName && !afterDot && i + 2 < r.Count && r[i + 1].Kind == K.Dot)
            {
                // db.dbo.t or db..t
                int j = -1;
                if (r[i + 2].Kind == K.Dot && i + 3 < r.Count && r[i + 3].IsName) j = i + 3;
                else if (r[i + 2].IsName && r[i + 2].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 4 < r.Count && r[i + 3].Kind == K.Dot && r[i + 4].IsName) j = i + 4;
                if (j > 0)
                {
                    string db = x.Text;
                    if (db.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) { r.RemoveRange(i, j - i); i--; continue; }
                    r[i] = new Tok(K.QIdent, ctx.SchemaFor(db));
                    r.RemoveRange(i + 1, j - i - 1);
                    r.Insert(i + 1, new Tok(K.Dot, "."));
                    continue;
                }
            }
            if (x.IsName && !afterDot && x.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 2 < r.Count && r[i + 1].Kind == K.Dot && r[i + 2].IsName)
            { r.RemoveRange(i, 2); i--; continue; }
            if (x.Kind == K.Word && x.Text.StartsWith('#')) { r[i] = new Tok(K.QIdent, x.Text); continue; }
            if (x.Kind == K.Var && x.Text.StartsWith("@@")) { r[i] = new Tok(K.Num, ctx.GlobalVar(x.Text.ToUpperInvariant())); continue; }
            if (x.Kind == K.Var && ctx.IsTableVar(x.Text)) { r[i] = new Tok(K.QIdent, "#" + x.Text); continue; }
            // COLLATE and its collation name are dropped, so the comparison uses the column's own
            // collation, unlike SQL Server, which compares under the named collation.
            if (x.Is("COLLATE") && i + 1 < r.Count && r[i + 1].Kind == K.Word) { r.RemoveRange(i, 2); i--; }
        }
    }

    /// <summary>WITH (NOLOCK, ...) and the old (NOLOCK) form are dropped; so is OPTION (...).</summary>
    static void Hints_(List<Tok> r)
    {
        for (int i = 0; i < r.Count; i++)
        {
            if (r[i].Is("WITH") && i + 1 < r.Count && IsHintGroup(r[i + 1])) { r.RemoveRange(i, 2); i--; }
            else if (IsHintGroup(r[i]) && i > 0 && r[i - 1].IsName) { r.RemoveAt(i); i--; }
            else if (r[i].Is("OPTION") && i + 1 < r.Count && r[i + 1].Kind == K.Group) { r.RemoveRange(i, 2); i--; }
        }
    }

    static readonly HashSet<string> DateParts = new(StringComparer.OrdinalIgnoreCase) { "DATEADD", "DATEDIFF", "DATEPART", "DATENAME", "DATEDIFF_BIG", "DATETRUNC" };

    /// <summary>Function-call rewrites: ISNULL, LEFT/RIGHT, CONVERT/CAST, DATEADD(part...), OBJECT_ID, table-valued functions.</summary>
    static void Functions(List<Tok> r, IRewriteContext ctx)
    {
        for (int i = 0; i + 1 < r.Count; i++)
        {
            var f = r[i]; var g = r[i + 1];
            if (f.Kind != K.Word || g.Kind != K.Group) continue;
            string name = f.Text.ToUpperInvariant();
            switch (name)
            {
                // IFNULL returns the second value as it is, unlike SQL Server's ISNULL, which
                // converts it to the first argument's type and can truncate it.
                case "ISNULL": r[i] = new Tok(K.Word, "IFNULL"); break;
                case "LEFT": case "RIGHT": r[i] = new Tok(K.Word, "TSQL_" + name); break;
                case "LEN": r[i] = new Tok(K.Word, "TSQL_LEN"); break;
                case "COUNT_BIG": r[i] = new Tok(K.Word, "COUNT"); break;
                case "CONVERT": case "TRY_CONVERT":
                    {
                        var args = SplitCommas(g.Kids);
                        if (args.Count < 2) break;
                        var kids = new List<Tok> { new(K.Str, RenderType(args[0])) };
                        for (int a = 1; a < args.Count; a++) { kids.Add(new Tok(K.Comma, ",")); kids.AddRange(args[a]); }
                        r[i] = new Tok(K.Word, name == "CONVERT" ? "TSQL_CONVERT" : "TSQL_TRY_CONVERT"); r[i + 1] = Tok.Group(kids);
                        break;
                    }
                case "CAST": case "TRY_CAST":
                    {
                        int asAt = g.Kids.FindLastIndex(k => k.Is("AS"));
                        if (asAt < 0) break;
                        var kids = new List<Tok> { new(K.Str, RenderType(g.Kids.GetRange(asAt + 1, g.Kids.Count - asAt - 1))), new(K.Comma, ",") };
                        kids.AddRange(g.Kids.GetRange(0, asAt));
                        r[i] = new Tok(K.Word, name == "CAST" ? "TSQL_CONVERT" : "TSQL_TRY_CONVERT"); r[i + 1] = Tok.Group(kids);
                        break;
                    }
                // The result is the rowid of a sqlite_master row, not a SQL Server object id, and
                // only tables, views and triggers are found. A second argument naming the object
                // type is ignored. SQL Server also finds procedures, functions and constraints.
                case "OBJECT_ID":
                    {
                        var args = SplitCommas(g.Kids);
                        if (args.Count == 0 || args[0].Count != 1 || args[0][0].Kind != K.Str) break;
                        var obj = args[0][0].Text.Replace("[", "").Replace("]", "");
                        bool temp = obj.StartsWith("tempdb", StringComparison.OrdinalIgnoreCase) || obj.StartsWith('#');
                        obj = obj[(obj.LastIndexOf('.') + 1)..];
                        var sub = Tokenize($"SELECT rowid FROM {(temp ? "temp." : "")}sqlite_master WHERE type IN ('table','view','trigger') AND name = '{obj.Replace("'", "''")}' COLLATE NOCASE");
                        r[i] = Tok.Group(sub); r.RemoveAt(i + 1);
                        break;
                    }
                default:
                    if (DateParts.Contains(name) && g.Kids.Count > 0 && g.Kids[0].Kind is K.Word or K.Str)
                        g.Kids[0] = new Tok(K.Str, g.Kids[0].Text.ToLowerInvariant());
                    else if (i > 0 && r[i - 1].IsAny("FROM", "JOIN", "APPLY") || i > 0 && r[i - 1].Kind == K.Comma)
                    {
                        var tmp = ctx.TableFunction(f.Text, SplitCommas(g.Kids));
                        if (tmp != null) { r[i] = tmp.StartsWith('(') ? Tokenize(tmp)[0] : new Tok(K.QIdent, tmp); r.RemoveAt(i + 1); }
                    }
                    break;
            }
        }
    }

    static string RenderType(List<Tok> t) =>
        string.Concat(t.Select(k => k.Kind == K.Group ? "(" + Render(k.Kids) + ")" : k.Kind == K.QIdent ? k.Text : k.Text));

    /// <summary>(SELECT ',' + x FROM ... FOR XML PATH('')) -> (SELECT group_concat(',' + x, '') FROM ...), for STUFF(...).</summary>
    static void ForXmlPath(List<Tok> r)
    {
        // group_concat joins the values as they are, unlike FOR XML PATH in SQL Server, which
        // escapes characters such as &, < and > as XML entities.
        int forAt = r.FindIndex(x => x.Is("FOR"));
        if (forAt < 0 || forAt + 2 >= r.Count || !r[forAt + 1].Is("XML") || !r[forAt + 2].Is("PATH") || r.Count == 0 || !r[0].Is("SELECT")) return;
        int from = r.FindIndex(x => x.Is("FROM"));
        r.RemoveRange(forAt, r.Count - forAt);
        if (from < 0 || from > forAt) from = r.Count;
        var expr = r.GetRange(1, from - 1);
        if (expr.Count > 2 && expr[^2].Is("AS")) expr.RemoveRange(expr.Count - 2, 2);
        var kids = new List<Tok>(Plus(expr)) { new(K.Comma, ","), new(K.Str, "") };
        r.RemoveRange(1, from - 1);
        r.Insert(1, new Tok(K.Word, "group_concat")); r.Insert(2, Tok.Group(kids));
    }

    /// <summary>SELECT [DISTINCT] TOP n [PERCENT] [WITH TIES] ... -> SELECT ... LIMIT n (at the end of the same list).</summary>
    static void TopToLimit(List<Tok> r)
    {
        for (int i = 0; i < r.Count; i++)
        {
            if (!r[i].Is("SELECT")) continue;
            int j = i + 1;
            if (j < r.Count && r[j].IsAny("DISTINCT", "ALL")) j++;
            if (j + 1 >= r.Count || !r[j].Is("TOP")) continue;
            var n = r[j + 1];
            int len = 2; bool percent = false;
            // With PERCENT no LIMIT is added, so every row comes back, unlike SQL Server, which
            // returns that percentage of the rows.
            if (j + len < r.Count && r[j + len].Is("PERCENT")) { len++; percent = true; }
            // WITH TIES is dropped, so only n rows come back, unlike SQL Server, which adds the
            // rows that tie with the last one on the ORDER BY columns.
            if (j + len + 1 < r.Count && r[j + len].Is("WITH") && r[j + len + 1].Is("TIES")) len += 2;
            r.RemoveRange(j, len);
            if (!percent) { r.Add(new Tok(K.Word, "LIMIT")); r.Add(n); }
        }
    }

    /// <summary>SELECT alias = expr, ... -> SELECT expr AS alias, ... (T-SQL's other way of naming a select-list column).</summary>
    static void SelectAliasEquals(List<Tok> r)
    {
        for (int i = 0; i < r.Count; i++)
        {
            if (!r[i].Is("SELECT")) continue;
            int s = i + 1 < r.Count && r[i + 1].IsAny("DISTINCT", "ALL") ? i + 2 : i + 1, e = s, caseDepth = 0;
            for (; e < r.Count; e++)
            {
                if (r[e].Is("CASE")) caseDepth++;
                else if (r[e].Is("END") && caseDepth > 0) caseDepth--;
                else if (caseDepth == 0 && r[e].IsAny("FROM", "INTO", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "LIMIT", "SELECT")) break;
            }
            bool IsAlias(List<Tok> it) => it.Count > 2 && it[0].IsName && !(it[0].Kind == K.Word && NotTerm.Contains(it[0].Text)) && it[1].IsOp("=");
            var items = SplitCommas(r.GetRange(s, e - s));
            if (!items.Any(IsAlias)) { i = e - 1; continue; }
            var list = new List<Tok>();
            foreach (var it in items)
            {
                if (list.Count > 0) list.Add(new Tok(K.Comma, ","));
                if (IsAlias(it)) { list.AddRange(it.GetRange(2, it.Count - 2)); list.Add(new Tok(K.Word, "AS")); list.Add(it[0]); }
                else list.AddRange(it);
            }
            r.RemoveRange(s, e - s);
            r.InsertRange(s, list);
            i = s + list.Count - 1;
        }
    }

    /// <summary>OFFSET x ROWS FETCH NEXT y ROWS ONLY -> LIMIT y OFFSET x.</summary>
    static void OffsetFetch(List<Tok> r)
    {
        int o = r.FindIndex(x => x.Is("OFFSET"));
        if (o < 0) return;
        int rows = r.FindIndex(o, x => x.IsAny("ROWS", "ROW"));
        if (rows < 0) return;
        var off = r.GetRange(o + 1, rows - o - 1);
        List<Tok> lim = new() { new Tok(K.Num, "-1") };
        int end = rows + 1;
        if (end + 1 < r.Count && r[end].Is("FETCH") && r[end + 1].IsAny("NEXT", "FIRST"))
        {
            int rows2 = r.FindIndex(end + 2, x => x.IsAny("ROWS", "ROW"));
            if (rows2 < 0) return;
            lim = r.GetRange(end + 2, rows2 - end - 2);
            end = rows2 + 1;
            if (end < r.Count && r[end].Is("ONLY")) end++;
        }
        r.RemoveRange(o, end - o);
        var add = new List<Tok> { new(K.Word, "LIMIT"), Tok.Group(Plus(lim)), new(K.Word, "OFFSET"), Tok.Group(Plus(off)) };
        r.InsertRange(o, add);
    }

    /// <summary>Statement-level forms: SELECT ... INTO t FROM, INSERT t (no INTO), DELETE t WHERE (no FROM), UPDATE SET a.col =.</summary>
    static void StatementForms(List<Tok> r, IRewriteContext ctx)
    {
        if (r.Count == 0) return;
        if (r[0].Is("SELECT"))
        {
            ColumnNames(r);
            int into = r.FindIndex(x => x.Is("INTO"));
            int from = r.FindIndex(x => x.Is("FROM"));
            if (into > 0 && into + 1 < r.Count && (from < 0 || into < from))
            {
                var target = r[into + 1];
                r.RemoveRange(into, 2);
                bool temp = target.Text.StartsWith('#');
                r.InsertRange(0, new[] { new Tok(K.Word, "CREATE"), new Tok(K.Word, temp ? "TEMP TABLE" : "TABLE"), target, new Tok(K.Word, "AS") });
            }
        }
        else if (r[0].Is("INSERT") && r.Count > 1)
        {
            if (!r[1].Is("INTO")) r.Insert(1, new Tok(K.Word, "INTO"));
            // INSERT INTO t SELECT/VALUES ... without a column list: T-SQL leaves out t's IDENTITY column
            if (r.Count > 3 && r[2].IsName && r[3].IsAny("SELECT", "VALUES") && ctx.InsertColumns(r[2].Text) is { } cols)
                r.Insert(3, Tok.Group(cols.SelectMany((c, i) => i == 0 ? new[] { new Tok(K.QIdent, c) } : new[] { new Tok(K.Comma, ","), new Tok(K.QIdent, c) }).ToList()));
        }
        else if (r[0].Is("DELETE") && r.Count > 1 && !r[1].Is("FROM") && !r[1].Is("TOP"))
        {
            // DELETE a FROM T a JOIN ... WHERE ... -> DELETE FROM T WHERE rowid IN (SELECT a.rowid FROM T a JOIN ... WHERE ...)
            int from = r.FindIndex(2, x => x.Is("FROM"));
            if (from > 0 && FindEntry(r, from + 1, r.Count, r[1].Text) is { } e)
            {
                var sub = new List<Tok> { new(K.Word, "SELECT"), new(K.QIdent, r[1].Text), new(K.Dot, "."), new(K.Word, "rowid") };
                sub.AddRange(r.GetRange(from, r.Count - from));
                var table = r.GetRange(e.TableStart, e.TableEnd - e.TableStart);
                r.Clear();
                r.Add(new Tok(K.Word, "DELETE")); r.Add(new Tok(K.Word, "FROM")); r.AddRange(table);
                r.Add(new Tok(K.Word, "WHERE")); r.Add(new Tok(K.Word, "rowid")); r.Add(new Tok(K.Word, "IN")); r.Add(Tok.Group(sub));
            }
            else r.Insert(1, new Tok(K.Word, "FROM"));
        }
        else if (r[0].Is("UPDATE"))
        {
            UpdateFrom(r);
            int set = r.FindIndex(x => x.Is("SET"));
            for (int i = set + 1; set > 0 && i + 3 < r.Count; i++)
            {
                if (r[i].IsAny("FROM", "WHERE")) break;
                if ((r[i - 1].Is("SET") || r[i - 1].Kind == K.Comma) && r[i].IsName && r[i + 1].Kind == K.Dot && r[i + 2].IsName && r[i + 3].IsOp("="))
                    r.RemoveRange(i, 2);
            }
        }
    }

    /// <summary>SELECT t.Col, Col FROM ...: SQL Server names such a result column as the query spells it, SQLite as the table
    /// does, so each plain column of the top-level select list gets AS "Col" (spelled as in the query).</summary>
    static void ColumnNames(List<Tok> r)
    {
        int start = r.Count > 1 && r[1].IsAny("DISTINCT", "ALL") ? 2 : 1, depth = 0;
        for (int i = start; i <= r.Count; i++)
        {
            if (i < r.Count && r[i].Is("CASE")) depth++; else if (i < r.Count && r[i].Is("END") && depth > 0) depth--;
            if (i < r.Count && !(depth == 0 && (r[i].Kind == K.Comma || r[i].IsAny("FROM", "INTO", "WHERE", "UNION", "EXCEPT", "INTERSECT", "ORDER", "GROUP", "HAVING", "LIMIT")))) continue;
            int n = i - start;
            if (n % 2 == 1 && Enumerable.Range(0, n).All(k => k % 2 == 0 ? r[start + k].IsName && !r[start + k].Is("NULL") : r[start + k].Kind == K.Dot))
            {
                r.Insert(i, new Tok(K.Word, "AS")); r.Insert(i + 1, new Tok(K.QIdent, r[i - 1].Text)); i += 2;
            }
            if (i >= r.Count || r[i].Kind != K.Comma) break;
            start = i + 1;
        }
    }

    static readonly HashSet<string> JoinWords = new(StringComparer.OrdinalIgnoreCase) { "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "JOIN" };

    /// <summary>The FROM-list entry "Table [AS] alias" (or "Table" named alias) between from and end.</summary>
    static (int Start, int End, int TableStart, int TableEnd)? FindEntry(List<Tok> r, int from, int end, string alias)
    {
        for (int p = from; p < end; p++)
        {
            if (!r[p].IsName || p > 0 && r[p - 1].Kind == K.Dot || r[p].Kind == K.Word && (NotTerm.Contains(r[p].Text) || JoinWords.Contains(r[p].Text))) continue;
            int q = p + 1;
            while (q + 1 < end && r[q].Kind == K.Dot && r[q + 1].IsName) q += 2;
            if (q < end && r[q].Kind == K.Group) continue; // a function call
            int a = q < end && r[q].Is("AS") ? q + 1 : q;
            bool hasAlias = a < end && r[a].IsName && !(r[a].Kind == K.Word && (NotTerm.Contains(r[a].Text) || JoinWords.Contains(r[a].Text)));
            string name = hasAlias ? r[a].Text : r[q - 1].Text;
            if (name.Equals(alias, StringComparison.OrdinalIgnoreCase)) return (p, hasAlias ? a + 1 : q, p, q);
            p = hasAlias ? a : q - 1;
        }
        return null;
    }

    /// <summary>UPDATE a SET ... FROM T a JOIN U b ON c WHERE w -> UPDATE T AS a SET ... FROM U b WHERE (c) AND (w) (SQLite's UPDATE FROM).</summary>
    static void UpdateFrom(List<Tok> r)
    {
        int set = r.FindIndex(x => x.Is("SET"));
        int from = set < 0 ? -1 : r.FindIndex(set, x => x.Is("FROM"));
        if (set != 2 || from < 0) return;
        int whereAt = r.FindIndex(from, x => x.Is("WHERE"));
        int end = whereAt < 0 ? r.Count : whereAt;
        if (FindEntry(r, from + 1, end, r[1].Text) is not { } e) return;
        var alias = r[1]; var table = r.GetRange(e.TableStart, e.TableEnd - e.TableStart);
        var cond = new List<Tok>();
        // the entry's join words before it and its ON condition after it leave the FROM list
        int s = e.Start, t = e.End;
        while (s - 1 > from && JoinWords.Contains(r[s - 1].Text) && r[s - 1].Kind == K.Word) s--;
        if (t < end && r[t].Is("ON"))
        {
            int c = t + 1; while (c < end && !(r[c].Kind == K.Word && JoinWords.Contains(r[c].Text))) c++;
            cond.AddRange(r.GetRange(t + 1, c - t - 1)); t = c;
        }
        if (s == from + 1)
        {
            // the target was first: the next join's words go, its ON condition moves to WHERE
            int j = t; while (j < end && r[j].Kind == K.Word && JoinWords.Contains(r[j].Text)) j++;
            if (t < end && r[t].Kind == K.Comma) j = t + 1;
            int on = r.FindIndex(j, end - j, x => x.Is("ON"));
            if (on > 0)
            {
                int c = on + 1; while (c < end && !(r[c].Kind == K.Word && JoinWords.Contains(r[c].Text))) c++;
                if (cond.Count > 0) cond.Add(new Tok(K.Word, "AND"));
                cond.Add(Tok.Group(r.GetRange(on + 1, c - on - 1)));
                r.RemoveRange(on, c - on); end -= c - on; if (whereAt >= 0) whereAt -= c - on;
            }
            t = j;
        }
        r.RemoveRange(s, t - s);
        int removed = t - s;
        if (whereAt >= 0) whereAt -= removed;
        if (s == from + 1 && (s >= r.Count || r[s].Is("WHERE"))) { r.RemoveAt(from); if (whereAt >= 0) whereAt--; }
        if (cond.Count > 0)
        {
            if (whereAt >= 0) { r.Insert(whereAt + 1, Tok.Group(cond)); r.Insert(whereAt + 2, new Tok(K.Word, "AND")); }
            else { r.Add(new Tok(K.Word, "WHERE")); r.Add(Tok.Group(cond)); }
        }
        r.RemoveAt(1);
        r.InsertRange(1, table.Append(new Tok(K.Word, "AS")).Append(alias));
    }

    // ---- '+' : numeric addition or string concatenation, decided per value by TSQL_ADD ----

    static List<Tok> Plus(List<Tok> r)
    {
        if (!r.Any(x => x.IsOp("+") || x.Is("CASE"))) return r;
        var o = new List<Tok>();
        int i = 0;
        while (i < r.Count)
        {
            int e = Term(r, i);
            if (e < 0) { o.Add(r[i]); i++; continue; }
            var acc = Inner(r.GetRange(i, e - i));
            int j = e; bool plus = false;
            var chain = new List<Tok>(acc);
            while (j < r.Count && r[j].Kind == K.Op && r[j].Text is "+" or "-")
            {
                int e2 = Term(r, j + 1);
                if (e2 < 0) break;
                var term = Inner(r.GetRange(j + 1, e2 - j - 1));
                if (r[j].Text == "+") { acc = new List<Tok> { new(K.Word, "TSQL_ADD"), Tok.Group(acc.Concat(new[] { new Tok(K.Comma, ",") }).Concat(term).ToList()) }; plus = true; }
                else acc = new List<Tok> { Tok.Group(acc.Concat(new[] { new Tok(K.Op, "-") }).Concat(term).ToList()) };
                chain.Add(r[j]); chain.AddRange(term);
                j = e2;
            }
            o.AddRange(plus ? acc : chain);
            i = j;
        }
        return o;
    }

    /// <summary>A term's CASE ... END body gets the '+' rewrite too.</summary>
    static List<Tok> Inner(List<Tok> term)
    {
        int c = term.FindIndex(x => x.Is("CASE"));
        if (c < 0) return term;
        int end = MatchEnd(term, c);
        var body = term.GetRange(c + 1, end - c - 1);
        var parts = new List<Tok>();
        // rewrite each piece between CASE keywords separately
        var cur = new List<Tok>();
        int depth = 0;
        foreach (var x in body)
        {
            if (x.Is("CASE")) depth++; else if (x.Is("END")) depth--;
            if (depth == 0 && x.IsAny("WHEN", "THEN", "ELSE")) { parts.AddRange(Plus(cur)); parts.Add(x); cur = new(); }
            else cur.Add(x);
        }
        parts.AddRange(Plus(cur));
        var res = term.GetRange(0, c + 1); res.AddRange(parts); res.AddRange(term.GetRange(end, term.Count - end));
        return res;
    }

    static int MatchEnd(List<Tok> r, int caseAt)
    {
        int d = 0;
        for (int k = caseAt; k < r.Count; k++) { if (r[k].Is("CASE")) d++; else if (r[k].Is("END") && --d == 0) return k; }
        return r.Count - 1;
    }

    static int Term(List<Tok> r, int i)
    {
        int j = i;
        while (j < r.Count && r[j].Kind == K.Op && r[j].Text is "-" or "+" or "~") j++;
        j = Primary(r, j);
        if (j < 0) return -1;
        while (j < r.Count && r[j].Kind == K.Op && r[j].Text is "*" or "/" or "%")
        {
            int k = j + 1;
            while (k < r.Count && r[k].Kind == K.Op && r[k].Text is "-" or "+") k++;
            int e = Primary(r, k);
            if (e < 0) break;
            j = e;
        }
        return j;
    }

    static int Primary(List<Tok> r, int j)
    {
        if (j >= r.Count) return -1;
        var x = r[j];
        switch (x.Kind)
        {
            case K.Str: case K.Num: case K.Var: case K.Blob: case K.Group: return j + 1;
            case K.Word when x.Is("CASE"): return MatchEnd(r, j) + 1;
            case K.Word when x.Is("NULL"): return j + 1;
            case K.Word when NotTerm.Contains(x.Text) || StmtStart.Contains(x.Text): return -1;
            case K.Word: case K.QIdent:
                {
                    int k = j + 1;
                    while (k + 1 < r.Count && r[k].Kind == K.Dot && r[k + 1].IsName) k += 2;
                    if (k < r.Count && r[k].Kind == K.Group)
                    {
                        k++;
                        if (k + 1 < r.Count && r[k].Is("OVER") && r[k + 1].Kind == K.Group) k += 2;
                    }
                    return k;
                }
        }
        return -1;
    }
}

/// <summary>CREATE TABLE / CREATE INDEX / ALTER TABLE in T-SQL form to SQLite (after the common rewrites).</summary>
static class Ddl
{
    public static List<string> Translate(List<Tok> t)
    {
        bool create = t[0].Is("CREATE");
        int i = 1;
        bool unique = false;
        while (i < t.Count && t[i].IsAny("UNIQUE", "CLUSTERED", "NONCLUSTERED")) { unique |= t[i].Is("UNIQUE"); i++; }
        if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near CREATE.");
        var what = t[i];
        if (create && what.Is("TABLE")) return CreateTable(t, i + 1);
        if (create && what.Is("INDEX")) return CreateIndex(t, i + 1, unique);
        if (!create && what.Is("TABLE")) return AlterTable(t, i + 1);
        if (what.Is("VIEW"))
        {
            var body = TSql.Render(t.GetRange(i, t.Count - i));
            int asAt = t.FindIndex(i, x => x.Is("AS"));
            var name = TSql.Render(t.GetRange(i + 1, asAt - i - 1));
            return create ? new() { "CREATE " + body } : new() { "DROP VIEW IF EXISTS " + name, "CREATE " + body };
        }
        // These give no SQLite statement at all, unlike SQL Server, which creates the database,
        // schema, type, login, user or statistics.
        if (what.IsAny("DATABASE", "SCHEMA", "TYPE", "LOGIN", "USER", "STATISTICS")) return new();
        throw new SqlError(102, $"The stand-in does not support {t[0].Text} {what.Text}.");
    }

    /// <summary>A T-SQL column type to the SQLite declared type the stand-in reads back (see Values.ParseType).</summary>
    static string ColumnType(List<Tok> type)
    {
        var text = string.Concat(type.Select(k => k.Kind == K.Group ? "(" + TSql.Render(k.Kids) + ")" : k.Text));
        var (b, a, s) = Values.ParseType(text);
        string args = a == 0 ? "" : a == -1 ? "(-1)" : s > 0 || b is "decimal" or "numeric" ? $"({a},{s})" : $"({a})";
        return b switch
        {
            "decimal" or "numeric" or "dec" => $"REAL_DECIMAL{(a == 0 ? "(18,0)" : args)}",
            "money" or "smallmoney" => "REAL_" + b.ToUpperInvariant(),
            "real" => "REAL_FLOAT(24)",
            "char" or "varchar" or "nchar" or "nvarchar" or "sysname" or "text" or "ntext" or "xml" or "uniqueidentifier" =>
                b.ToUpperInvariant() + args + " COLLATE NOCASE",
            "" => "",
            _ => b.ToUpperInvariant() + args,
        };
    }

    static List<string> CreateTable(List<Tok> t, int i)
    {
        int g = t.FindIndex(i, x => x.Kind == K.Group);
        if (g < 0) throw new SqlError(102, "Incorrect syntax in CREATE TABLE: no column list.");
        var nameToks = t.GetRange(i, g - i);
        string fullName = TSql.Render(nameToks);
        string bare = TSql.Render(nameToks.GetRange(nameToks.Count - 1, 1));
        string schema = nameToks.Count >= 3 ? TSql.Render(nameToks.GetRange(0, 1)) + "." : "";
        bool temp = nameToks[^1].Text.StartsWith('#');
        var cols = new List<string>(); var after = new List<string>();
        List<string> pkCols = null; string identity = null; long seed = 1; bool identityPk = false;
        var defs = TSql.SplitCommas(t[g].Kids);
        // table-level primary key first, to know whether the identity column is the key
        foreach (var d in defs)
        {
            var x = d; if (x.Count > 2 && x[0].Is("CONSTRAINT")) x = x.GetRange(2, x.Count - 2);
            if (x.Count > 1 && x[0].Is("PRIMARY") && x.Find(k => k.Kind == K.Group) is { } pg)
                pkCols = TSql.SplitCommas(pg.Kids).Select(c => c[0].Text).ToList();
        }
        foreach (var d in defs)
        {
            var x = d; if (x.Count > 2 && x[0].Is("CONSTRAINT")) x = x.GetRange(2, x.Count - 2);
            if (x.Count == 0) continue;
            if (x[0].IsAny("PRIMARY", "UNIQUE"))
            {
                var cg = x.Find(k => k.Kind == K.Group);
                if (cg == null) continue;
                var names = TSql.SplitCommas(cg.Kids).Select(c => c[0]).ToList();
                if (x[0].Is("PRIMARY") && names.Count == 1 && identity != null && names[0].Text.Equals(identity, StringComparison.OrdinalIgnoreCase) && identityPk) continue;
                after.Add((x[0].Is("PRIMARY") ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", names.Select(n => TSql.Render(new List<Tok> { new(K.QIdent, n.Text) }))) + ")");
                continue;
            }
            // Foreign keys, checks and inline indexes are dropped, and so are column-level
            // REFERENCES and CHECK below, so SQLite never enforces them, unlike SQL Server.
            if (x[0].IsAny("FOREIGN", "CHECK", "INDEX", "PERIOD")) continue;
            // a column
            var col = new Tok(K.QIdent, x[0].Text);
            int k = 1;
            if (k < x.Count && x[k].Is("AS")) { cols.Add(TSql.Render(new List<Tok> { col }) + " AS " + TSql.Render(x.GetRange(k + 1, x.Count - k - 1).Where(z => !z.IsAny("PERSISTED")).ToList())); continue; }
            var type = new List<Tok>();
            while (k < x.Count && (x[k].Kind == K.QIdent || x[k].Kind == K.Word && !IsAttr(x[k])) && type.Count == 0) { type.Add(x[k]); k++; }
            if (k < x.Count && x[k].Kind == K.Group && type.Count > 0) { type.Add(x[k]); k++; }
            bool ident = false, notNull = false, pk = false, uniq = false; string def = null;
            while (k < x.Count)
            {
                var a = x[k++];
                // Only the seed is read. The increment, the second argument, is never used, so ids
                // step by one, unlike SQL Server, which steps by the increment.
                if (a.Is("IDENTITY")) { ident = true; if (k < x.Count && x[k].Kind == K.Group) { var sg = TSql.SplitCommas(x[k].Kids); if (sg.Count > 0 && sg[0].Count == 1 && long.TryParse(sg[0][0].Text, out var sd)) seed = sd; k++; } }
                else if (a.Is("NOT") && k < x.Count && x[k].Is("NULL")) { notNull = true; k++; }
                else if (a.Is("NOT") && k + 2 < x.Count && x[k].Is("FOR")) k += 2;
                else if (a.Is("PRIMARY")) { pk = true; if (k < x.Count && x[k].Is("KEY")) k++; }
                else if (a.Is("UNIQUE")) uniq = true;
                else if (a.Is("CONSTRAINT")) k++;
                else if (a.Is("DEFAULT") && k < x.Count)
                {
                    var dv = new List<Tok> { x[k++] };
                    if (dv[0].IsOp("-") && k < x.Count) dv.Add(x[k++]);
                    else if (dv[0].IsName && k < x.Count && x[k].Kind == K.Group) dv.Add(x[k++]);
                    def = "DEFAULT " + (dv.Count == 1 && dv[0].Kind == K.Group ? TSql.Render(dv) : "(" + TSql.Render(dv) + ")");
                }
                else if (a.IsAny("REFERENCES", "CHECK")) { while (k < x.Count && !x[k].IsAny("NOT", "DEFAULT", "PRIMARY", "UNIQUE", "CONSTRAINT", "NULL", "IDENTITY")) k++; }
            }
            string cname = TSql.Render(new List<Tok> { col });
            if (ident && (pk || pkCols != null && pkCols.Count == 1 && pkCols[0].Equals(col.Text, StringComparison.OrdinalIgnoreCase)))
            {
                identity = col.Text; identityPk = true;
                cols.Add($"{cname} INTEGER PRIMARY KEY AUTOINCREMENT");
                if (seed != 1) after.Add($"--seed {seed}");
                continue;
            }
            // An IDENTITY column that is not the key is filled from rowid by the trigger built
            // below, and its seed is not applied, unlike SQL Server, which starts it at the seed.
            if (ident) { identity = col.Text; notNull = false; }
            var sb = new StringBuilder(cname);
            var ct = ColumnType(type); if (ct.Length > 0) sb.Append(' ').Append(ct);
            if (pk) sb.Append(" PRIMARY KEY");
            if (uniq) sb.Append(" UNIQUE");
            if (notNull) sb.Append(" NOT NULL");
            if (def != null) sb.Append(' ').Append(def);
            cols.Add(sb.ToString());
        }
        var seedNote = after.FirstOrDefault(a => a.StartsWith("--seed "));
        after.RemoveAll(a => a.StartsWith("--"));
        // primary keys stated at the table level and already put on the identity column are dropped above
        var res = new List<string> { $"CREATE {(temp ? "TEMP " : "")}TABLE {fullName} ({string.Join(", ", cols.Concat(after))})" };
        if (seedNote != null) res.Add($"INSERT INTO {(temp ? "temp." : schema)}sqlite_sequence(name, seq) VALUES ('{nameToks[^1].Text.Replace("'", "''")}', {seed - 1})");
        if (identity != null && !identityPk)
        {
            var ic = TSql.Render(new List<Tok> { new(K.QIdent, identity) });
            var trg = TSql.Render(new List<Tok> { new(K.QIdent, nameToks[^1].Text + "_identity") });
            res.Add($"CREATE {(temp ? "TEMP " : "")}TRIGGER {schema}{trg} AFTER INSERT ON {bare} FOR EACH ROW WHEN NEW.{ic} IS NULL " +
                    $"BEGIN UPDATE {bare} SET {ic} = NEW.rowid WHERE rowid = NEW.rowid; END");
        }
        return res;
    }

    static bool IsAttr(Tok x) => x.IsAny("IDENTITY", "NOT", "NULL", "PRIMARY", "UNIQUE", "DEFAULT", "CONSTRAINT", "REFERENCES", "CHECK", "ROWGUIDCOL", "SPARSE");

    static List<string> CreateIndex(List<Tok> t, int i, bool unique)
    {
        int on = t.FindIndex(i, x => x.Is("ON"));
        int g = t.FindIndex(on, x => x.Kind == K.Group);
        if (on < 0 || g < 0) throw new SqlError(102, "Incorrect syntax in CREATE INDEX.");
        var name = t.GetRange(i, on - i); var table = t.GetRange(on + 1, g - on - 1);
        if (table.Count >= 3) { name.InsertRange(0, table.GetRange(0, 2)); table = table.GetRange(2, table.Count - 2); }
        var sql = $"CREATE {(unique ? "UNIQUE " : "")}INDEX {TSql.Render(name)} ON {TSql.Render(table)} ({TSql.Render(t[g].Kids)})";
        int w = t.FindIndex(g, x => x.Is("WHERE"));
        if (w > 0)
        {
            int end = t.FindIndex(w, x => x.IsAny("WITH", "ON"));
            sql += " " + TSql.Render(t.GetRange(w, (end < 0 ? t.Count : end) - w));
        }
        return new() { sql };
    }

    static List<string> AlterTable(List<Tok> t, int i)
    {
        int verb = t.FindIndex(i, x => x.IsAny("ADD", "DROP", "ALTER", "WITH", "NOCHECK", "CHECK", "SET", "ENABLE", "DISABLE"));
        if (verb < 0) return new();
        var table = TSql.Render(t.GetRange(i, verb - i));
        if (t[verb].Is("ADD") && verb + 1 < t.Count && !t[verb + 1].IsAny("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "DEFAULT", "INDEX"))
        {
            var res = new List<string>();
            foreach (var d in TSql.SplitCommas(t.GetRange(verb + 1, t.Count - verb - 1)))
            {
                var one = new List<Tok> { new(K.Word, "CREATE"), new(K.Word, "TABLE"), new(K.Word, "x"), Tok.Group(d) };
                var created = CreateTable(one, 2)[0];
                var col = created[(created.IndexOf('(') + 1)..^1];
                res.Add($"ALTER TABLE {table} ADD COLUMN {col}");
            }
            return res;
        }
        if (t[verb].Is("DROP") && verb + 1 < t.Count && t[verb + 1].Is("COLUMN"))
            return TSql.SplitCommas(t.GetRange(verb + 2, t.Count - verb - 2)).Select(c => $"ALTER TABLE {table} DROP COLUMN {TSql.Render(c)}").ToList();
        // ALTER COLUMN and constraint changes give no statement, so the column keeps its old type
        // and nullability, unlike SQL Server, which changes them.
        return new(); // constraints, ALTER COLUMN and such: no-op
    }
}
