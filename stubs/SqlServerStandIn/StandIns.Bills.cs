// Stand-ins for the host database's bill procedures that the JalleDex Web API calls (ToolPublic.SavePostMsg,
// BillController, AuditController): posting (过账) a saved bill of any type the API saves, reversing (红冲) a posted
// bill, listing draft and posted bills, deleting a draft, and the audit flow on the steps that ToolAudit saves
// (PD_AuditingBill / PD_BillAuditStep / PD_BillAuditEly). Plain C# on the stand-in's tables, each doing what its
// callers read back; messages for the user are in the product's language.
//
// Posting, in general for every type of BillKinds: the goods of the lines go into or out of stock by their base
// quantity (PD_GoodsStock per goods and warehouse, at moving average cost; PD_GoodsStock_Detail per position,
// properties and batch; serial numbers of the line in or out of BD_Goods_Serial and of PD_GoodsSerial, which D9App
// reads, Flag 1 = in stock); a transfer takes them out of the lines' OutWhsID/OutWhsPtID into InWhsID/InWhsPtID, a
// stock count moves them by PLQty; no goods may
// go below zero in a warehouse. The business unit's balance in BD_ARAP moves by the header's amounts (what is left to
// pay on sales and purchases, what a receipt or payment settles and its prepaid part, what a fee or income bill leaves
// unpaid). The bill then has IsDraft 0, PosElyID and PosTime. Red reversal undoes the same and marks the bill Red 1.
namespace SqlServerStandIn;

static partial class StandIns
{
    /// <summary>A bill type: header, line and serial tables; what posting does to stock (1 in, -1 out, 0 nothing,
    /// 2 transfer, 3 stock count); and to the business unit's BD_ARAP columns (sign, amount of the header).</summary>
    sealed class BillKind
    {
        public readonly string Bill, Detail, Serial; public readonly int Stock; public readonly (string Column, int Sign, string Amount)[] Arap;
        public BillKind(string bill, string detail, string serial, int stock, params (string, int, string)[] arap) { Bill = bill; Detail = detail; Serial = serial; Stock = stock; Arap = arap; }
    }

    const string Owed = "IFNULL(Total,0)-IFNULL(Privilege,0)-IFNULL(PayRecTotal,0)", Settled = "IFNULL(Total,0)-IFNULL(BPTotal,0)", Unpaid = "IFNULL(Total,0)-IFNULL(PayRecTotal,0)";

    static readonly Dictionary<long, BillKind> BillKinds = new()
    {
        [100] = new("PD_PchOrdBill", "PD_PchOrdDetail", null, 0),
        [101] = new("PD_PchBill", "PD_PchDetail", "PD_PchSerial", 1, ("QmAP", 1, Owed)),
        [102] = new("PD_PchRetBill", "PD_PchRetDetail", "PD_PchRetSerial", -1, ("QmAP", -1, Owed)),
        [200] = new("PD_SellOrdBill", "PD_SellOrdDetail", null, 0),
        [201] = new("PD_SellBill", "PD_SellDetail", "PD_SellSerial", -1, ("QmAR", 1, Owed)),
        [202] = new("PD_SellRetBill", "PD_SellRetDetail", "PD_SellRetSerial", 1, ("QmAR", -1, Owed)),
        [301] = new("PD_AllotBill", "PD_AllotDetail", "PD_AllotSerial", 2),
        [303] = new("PD_InOutWhsBill", "PD_InOutWhsDetail", "PD_InOutWhsSerial", 1),
        [304] = new("PD_InOutWhsBill", "PD_InOutWhsDetail", "PD_InOutWhsSerial", -1),
        [305] = new("PD_LossSpillBill", "PD_LossSpillDetail", "PD_LossSpillSerial", -1),
        [306] = new("PD_LossSpillBill", "PD_LossSpillDetail", "PD_LossSpillSerial", 1),
        [307] = new("PD_StockBill", "PD_StockDetail", "PD_StockSerial", 3),
        [401] = new("MF_PayRecBill", "MF_PayRecDetail", null, 0, ("QmAP", -1, Settled), ("QmBP", 1, "IFNULL(BPTotal,0)")),
        [402] = new("MF_PayRecBill", "MF_PayRecDetail", null, 0, ("QmAR", -1, Settled), ("QmBR", 1, "IFNULL(BPTotal,0)")),
        [403] = new("MF_FeeRecBill", "MF_FeeRecDetail", null, 0),
        [404] = new("MF_FeeRecBill", "MF_FeeRecDetail", null, 0, ("QmAP", 1, Unpaid)),
        [405] = new("MF_FeeRecBill", "MF_FeeRecDetail", null, 0, ("QmAR", 1, Unpaid)),
    };

    /// <summary>A refusal of posting: its PostingEnum code and the message.</summary>
    sealed class Refusal : Exception { public readonly int Code; public Refusal(int code, string message) : base(message) => Code = code; }

    sealed record Move(long Did, long Goods, long Whs, long Pt, long P1, long P2, string Batch, string Made, string Ends, decimal Qty, decimal? Cost);

    static HashSet<string> ColumnsOf(ProcCall call, string table) =>
        call.Query($"SELECT * FROM {table} WHERE 1=0").Columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

    static Dictionary<string, object> RowOf(ResultSet rs, int i) =>
        rs.Columns.Select((c, k) => (c.Name, rs.Rows[i][k])).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.OrdinalIgnoreCase);

    /// <summary>The header of bill billNo of the type (tables that hold several types are matched on BillTypeID too).</summary>
    static Dictionary<string, object> BillHead(ProcCall call, long type, BillKind kind, object billNo)
    {
        bool shared = BillKinds.Values.Count(k => k.Bill == kind.Bill) > 1;
        var rs = call.Query($"SELECT * FROM {kind.Bill} WHERE BillNo=@no" + (shared ? " AND BillTypeID=@t" : ""), ("@no", billNo), ("@t", type));
        return rs.Rows.Count == 0 ? null : RowOf(rs, 0);
    }

    static long Id(object v) => IdOf(v) is long l ? l : 0;
    static long IdIn(Dictionary<string, object> row, string column) => row.TryGetValue(column, out var v) ? Id(v) : 0;

    /// <summary>Moves stock, serial numbers and the business unit's balance for a bill: forwards (sign 1, posting) or back (-1, red).</summary>
    static void ApplyBill(ProcCall call, long type, BillKind kind, Dictionary<string, object> head, int sign)
    {
        long billNo = IdIn(head, "BillNo"), btype = IdIn(head, "BTypeID");
        if (kind.Stock != 0) MoveStock(call, type, kind, billNo, sign);
        foreach (var (column, s, amount) in btype == 0 ? Array.Empty<(string, int, string)>() : kind.Arap)
        {
            decimal value = AmountOf(call.Query($"SELECT {amount} FROM {kind.Bill} WHERE BillNo=@no", ("@no", billNo)).Rows[0][0]);
            if (call.Query("SELECT 1 FROM BD_ARAP WHERE BTypeID=@b", ("@b", btype)).Rows.Count == 0) call.Execute("INSERT INTO BD_ARAP(BTypeID) VALUES(@b)", ("@b", btype));
            call.Execute($"UPDATE BD_ARAP SET {column}={column}+@v WHERE BTypeID=@b", ("@v", sign * s * value), ("@b", btype));
        }
    }

    static void MoveStock(ProcCall call, long type, BillKind kind, long billNo, int sign)
    {
        var cols = ColumnsOf(call, kind.Detail);
        string C(string c, string dflt = "NULL") => cols.Contains(c) ? c : dflt;
        string qty = kind.Stock == 3 ? "IFNULL(PLQty,IFNULL(CheckQty,0)-IFNULL(StockQty,0))" : "IFNULL(BSQty,Qty)";
        string cost = type == 101 ? "IFNULL(DiscTotal,Total)" : $"COALESCE(NULLIF({C("GoodsCostTotal")},0),NULLIF({C("CostPrice")},0)*{qty})";
        var lines = call.Query($@"SELECT DID,GoodsID,{C("WhsID", "OutWhsID")},{C("WhsPtID", C("OutWhsPtID", "0"))},{C("Ppt1ID", "0")},{C("Ppt2ID", "0")},{C("BatchNumber")},{C("ProductDate")},{C("EndDate")},
            {qty},{cost},{C("InWhsID")},{C("InWhsPtID", "0")} FROM {kind.Detail} WHERE BillNo=@no ORDER BY DID", ("@no", billNo));
        var moves = new List<Move>();
        foreach (var r in lines.Rows)
        {
            decimal q = AmountOf(r[9]);
            Move M(object whs, object pt, decimal delta) => new(Id(r[0]), Id(r[1]), Id(whs), Id(pt), Id(r[4]), Id(r[5]),
                Values.ToText(r[6]) ?? "", Values.ToText(r[7]) ?? "", Values.ToText(r[8]) ?? "", sign * delta, r[10] == null ? null : Math.Abs(AmountOf(r[10])));
            if (kind.Stock == 2) { moves.Add(M(r[2], r[3], -q)); moves.Add(M(r[11], r[12], q)); }
            else moves.Add(M(r[2], r[3], kind.Stock == 3 ? q : kind.Stock * q));
        }
        foreach (var g in moves.GroupBy(m => (m.Goods, m.Whs)))
        {
            decimal net = g.Sum(m => m.Qty);
            if (net >= 0) continue;
            var have = call.Query("SELECT IFNULL(SUM(s.Qty),0), MAX(g.GoodsNo) FROM BD_Goods g LEFT JOIN PD_GoodsStock s ON s.GoodsID=g.GoodsID AND s.WhsID=@w WHERE g.GoodsID=@g",
                ("@g", g.Key.Goods), ("@w", g.Key.Whs)).Rows[0];
            if (AmountOf(have[0]) + net < 0) throw new Refusal(-13, "库存数量不能为负：" + Values.ToText(have[1]));
        }
        decimal? carried = null;
        foreach (var m in moves)
        {
            // A transfer's second move brings in what its first took out, at the same value.
            decimal value = MoveGoods(call, kind, m, kind.Stock == 2 && m.Qty * sign > 0 ? -carried : null);
            carried = value;
        }
    }

    /// <summary>One line's goods into (Qty &gt; 0) or out of a warehouse; returns the value moved.</summary>
    static decimal MoveGoods(ProcCall call, BillKind kind, Move m, decimal? value)
    {
        if (call.Query("SELECT 1 FROM PD_GoodsStock WHERE GoodsID=@g AND WhsID=@w", ("@g", m.Goods), ("@w", m.Whs)).Rows.Count == 0)
            call.Execute("INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(@w,@g,0,0,0)", ("@g", m.Goods), ("@w", m.Whs));
        var stock = call.Query("SELECT StockID, Qty, Price, Total FROM PD_GoodsStock WHERE GoodsID=@g AND WhsID=@w", ("@g", m.Goods), ("@w", m.Whs)).Rows[0];
        decimal oldQty = AmountOf(stock[1]), price = AmountOf(stock[2]), total = AmountOf(stock[3]);
        decimal v = value ?? (m.Cost is { } c ? Math.Sign(m.Qty) * c : Math.Round(m.Qty * price, 4));
        decimal newQty = oldQty + m.Qty, newTotal = newQty == 0 ? 0 : total + v, newPrice = newQty != 0 ? Math.Round(newTotal / newQty, 4) : price;
        call.Execute("UPDATE PD_GoodsStock SET Qty=@q,Price=@p,Total=@t WHERE StockID=@s", ("@q", newQty), ("@p", newPrice), ("@t", newTotal), ("@s", stock[0]));
        var key = new[] { ("@s", stock[0]), ("@pt", (object)m.Pt), ("@p1", m.P1), ("@p2", m.P2), ("@b", m.Batch), ("@pd", m.Made), ("@ed", m.Ends), ("@g", m.Goods), ("@q", m.Qty), ("@c", newPrice) };
        const string at = "StockID=@s AND WhsPtID=@pt AND Ppt1ID=@p1 AND Ppt2ID=@p2 AND IFNULL(BatchNumber,'')=@b AND IFNULL(ProductDate,'')=@pd AND IFNULL(EndDate,'')=@ed";
        if (call.Query("SELECT 1 FROM PD_GoodsStock_Detail WHERE " + at, key).Rows.Count == 0)
            call.Execute("INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Ppt1ID,Ppt2ID,Qty,CostPrice,BatchNumber,ProductDate,EndDate) VALUES(@s,@pt,@g,@p1,@p2,0,0,NULLIF(@b,''),NULLIF(@pd,''),NULLIF(@ed,''))", key);
        call.Execute("UPDATE PD_GoodsStock_Detail SET Qty=Qty+@q,CostPrice=@c WHERE " + at, key);
        if (kind.Serial != null)
            foreach (var s in call.Query($"SELECT Serial, CostPrice FROM {kind.Serial} WHERE BillDID=@d ORDER BY ID", ("@d", m.Did)).Rows)
            {
                var args = new[] { ("@s", s[0]), ("@g", (object)m.Goods), ("@w", m.Whs), ("@pt", m.Pt), ("@p1", m.P1), ("@p2", m.P2), ("@c", s[1]), ("@b", m.Batch), ("@pd", m.Made), ("@ed", m.Ends) };
                if (m.Qty < 0)
                {
                    call.Execute("UPDATE BD_Goods_Serial SET Flag=0,OutTime=GETDATE() WHERE Serial=@s AND GoodsID=@g AND Flag=1", args);
                    call.Execute("UPDATE PD_GoodsSerial SET Flag=0 WHERE Serial=@s AND GoodsID=@g AND Flag=1", args);
                    continue;
                }
                if (call.Query("SELECT 1 FROM BD_Goods_Serial WHERE Serial=@s AND GoodsID=@g AND Flag=1", args).Rows.Count > 0)
                    throw new Refusal(-4, "商品的序列号已经在库：" + Values.ToText(s[0]));
                if (call.Query("SELECT 1 FROM BD_Goods_Serial WHERE Serial=@s AND GoodsID=@g", args).Rows.Count == 0)
                    call.Execute("INSERT INTO BD_Goods_Serial(GoodsID,Serial,Flag) VALUES(@g,@s,0)", args);
                call.Execute("UPDATE BD_Goods_Serial SET Flag=1,WhsID=@w,WhsPtID=@pt,Ppt1ID=@p1,Ppt2ID=@p2,CostPrice=@c,BatchNumber=NULLIF(@b,''),InTime=GETDATE(),OutTime=NULL WHERE Serial=@s AND GoodsID=@g", args);
                if (call.Query("SELECT 1 FROM PD_GoodsSerial WHERE Serial=@s AND GoodsID=@g", args).Rows.Count == 0)
                    call.Execute("INSERT INTO PD_GoodsSerial(GoodsID,Serial) VALUES(@g,@s)", args);
                call.Execute("UPDATE PD_GoodsSerial SET Flag=1,WhsID=@w,WhsPtID=@pt,Ppt1ID=@p1,Ppt2ID=@p2,BatchNumber=NULLIF(@b,''),ProductDate=NULLIF(@pd,''),EndDate=NULLIF(@ed,''),InTime=GETDATE() WHERE Serial=@s AND GoodsID=@g", args);
            }
        return v;
    }

    /// <summary>The operator given as id or employee code.</summary>
    static long OperatorOf(ProcCall call, string name) => IdOf(call[name]) is long l ? l : Id(call.Query("SELECT ElyID FROM BD_Employee WHERE ElyCode=@c", ("@c", call.Str(name))).Rows.FirstOrDefault()?[0]);

    // ---------------- listing ----------------

    /// <summary>Bills of every type with the names of their business unit, department, employees, warehouse and type.</summary>
    static List<Dictionary<string, object>> BillsWithNames(ProcCall call, Func<long, bool> types, string where, params (string, object)[] args)
    {
        var all = new List<Dictionary<string, object>>();
        foreach (var (type, kind) in BillKinds.Where(k => types(k.Key)))
        {
            var cols = ColumnsOf(call, kind.Bill);
            string C(string c, string dflt = "NULL") => cols.Contains(c) ? "b." + c : dflt;
            string whs = cols.Contains("WhsID") ? "b.WhsID" : C("OutWhsID");
            bool shared = BillKinds.Values.Count(k => k.Bill == kind.Bill) > 1;
            var rs = call.Query($@"SELECT {type} AS BillTypeID, t.BillName, b.BillNo, b.BillCode, b.BillDate, {C("BTypeID")} AS BTypeID, bt.BTypeCode, bt.BTypeName, b.DeptID, d.DeptName,
                    b.ElyID, e.ElyName, b.Creator AS CreatorID, c.ElyName AS CreatorName, {whs} AS WhsID, w.WhsName, {C("InWhsID")} AS InWhsID, {C("OutWhsID")} AS OutWhsID, {C("FinanceID")} AS FinanceID,
                    {C("Total", "0")} AS Total, b.Summary, b.Description, {C("AuditStatus", "0")} AS AuditStatus, b.IsDraft, {C("PosElyID", "0")} AS PosElyID, p.ElyName AS PosElyName, {C("PosTime")} AS PosTime,
                    {C("Red", "0")} AS Red, {C("LogistBillNo")} AS LogistBillNo
                FROM {kind.Bill} b LEFT JOIN PD_BillType t ON t.BillTypeID={type} LEFT JOIN BD_Btype bt ON bt.BTypeID={C("BTypeID")} LEFT JOIN BD_Dept d ON d.DeptID=b.DeptID
                LEFT JOIN BD_Employee e ON e.ElyID=b.ElyID LEFT JOIN BD_Employee c ON c.ElyID=b.Creator LEFT JOIN BD_Employee p ON p.ElyID={C("PosElyID", "0")} LEFT JOIN BD_Whs w ON w.WhsID={whs}
                WHERE {where}" + (shared ? $" AND b.BillTypeID={type}" : "") + " ORDER BY b.BillNo", args);
            for (int i = 0; i < rs.Rows.Count; i++) all.Add(RowOf(rs, i));
        }
        return all;
    }

    /// <summary>An id list filter ('' = any): the value is one of the comma-separated ids.</summary>
    static bool InIds(object value, string list) => string.IsNullOrWhiteSpace(list)
        || list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(s => long.TryParse(s, out var id) && IdOf(value) is long v && v == id);

    /// <summary>A text filter ('' = any): match 1 is the whole text, otherwise a part of it.</summary>
    static bool Matches(object value, string text, long match) => string.IsNullOrEmpty(text)
        || (Values.ToText(value) ?? "") is var v && (match == 1 ? v.Equals(text, StringComparison.OrdinalIgnoreCase) : v.Contains(text, StringComparison.OrdinalIgnoreCase));

    static bool InDates(ProcCall call, object date) =>
        Values.TryDate(date, out var d) && (call.Date("@BeginDate") is not { } b || d >= b.Date) && (call.Date("@EndDate") is not { } e || d < e.Date.AddDays(1));

    /// <summary>The filters that the draft and posted bill queries share.</summary>
    static bool BillFilters(ProcCall call, Dictionary<string, object> b) => InDates(call, b["BillDate"])
        && InIds(b["BillTypeID"], call.Str("@BillTypeID")) && InIds(b["BTypeID"], call.Str("@BTypeID")) && InIds(b["DeptID"], call.Str("@DeptID")) && InIds(b["ElyID"], call.Str("@ElyID"))
        && InIds(b["WhsID"], call.Str("@WhsID")) && InIds(b["InWhsID"], call.Str("@InWhsID")) && InIds(b["OutWhsID"], call.Str("@OutWhsID")) && InIds(b["FinanceID"], call.Str("@FinanceID"))
        && Matches(b["BillCode"], call.Str("@BillCode"), call.Long("@BillCodeMatch")) && Matches(b["BTypeName"], call.Str("@FullName"), call.Long("@FullNameMatch"))
        && Matches(b["BTypeCode"], call.Str("@UserCode"), call.Long("@UserCodeMatch")) && Matches(b["LogistBillNo"], call.Str("@LogistBillNo"), call.Long("@LogistBillNoMatch"))
        && Matches(b["Summary"], call.Str("@Summary"), call.Long("@SummaryMatch")) && Matches(b["Description"], call.Str("@Description"), call.Long("@DescriptionMatch"));

    /// <summary>Rows sorted by BillDate (then BillNo; descending unless OrderSeq1 is 1 or ends in ASC), page PageNo of PageSize, as a result set with TotalCount.</summary>
    static ResultSet Page(ProcCall call, List<Dictionary<string, object>> rows, params string[] columns)
    {
        string seq = call.Str("@OrderSeq1") ?? "";
        bool asc = seq.Trim() == "1" || seq.TrimEnd().EndsWith("ASC", StringComparison.OrdinalIgnoreCase);
        var sorted = rows.OrderBy(r => Values.ToText(r["BillDate"])).ThenBy(r => Id(r["BillNo"])).ToList();
        if (!asc) sorted.Reverse();
        long size = Math.Max(1, call.Long("@PageSize", 50)), page = Math.Max(1, call.Long("@PageNo", 1));
        var rs = new ResultSet(columns.Append("TotalCount int").ToArray());
        foreach (var r in sorted.Skip((int)((page - 1) * size)).Take((int)size))
            rs.Add(columns.Select(c => r[c.Split(' ')[0]]).Append((long)rows.Count).ToArray());
        return rs;
    }

    static readonly string[] BillColumns = { "BillTypeID int", "BillName nvarchar(500)", "BillNo bigint", "BillCode nvarchar(500)", "BillDate datetime", "BTypeID int", "BTypeCode nvarchar(500)",
        "BTypeName nvarchar(500)", "DeptID int", "DeptName nvarchar(500)", "ElyID int", "ElyName nvarchar(500)", "CreatorID int", "CreatorName nvarchar(500)", "WhsID int", "WhsName nvarchar(500)",
        "Total decimal(18,4)", "Summary nvarchar(max)", "Description nvarchar(max)", "AuditStatus int" };

    // ---------------- audit ----------------

    /// <summary>The steps of bills in audit with their bill (AuditingID, BillNo, BillTypeID, IfAudit of PD_AuditingBill).</summary>
    static ResultSet AuditSteps(ProcCall call, string where, params (string, object)[] args) =>
        call.Query($@"SELECT s.*, a.BillNo, a.BillTypeID, a.IfAudit, (SELECT MIN(x.Level) FROM PD_BillAuditStep x WHERE x.AuditingID=s.AuditingID AND x.Status=0) AS CurrentLevel,
                e.ElyName AS AuditElyName, (SELECT group_concat(y.ElyName, ',') FROM PD_BillAuditEly z JOIN BD_Employee y ON y.ElyID=z.ElyID WHERE z.AuditStepID=s.ID) AS Elys
            FROM PD_BillAuditStep s JOIN PD_AuditingBill a ON a.ID=s.AuditingID LEFT JOIN BD_Employee e ON e.ElyID=s.AuditElyID WHERE {where} ORDER BY s.Level, s.StepID, s.ID", args);

    /// <summary>Whether the operator may audit the step now: one of its approvers, the step waiting at the bill's current level.</summary>
    static bool CanAudit(ProcCall call, Dictionary<string, object> step, long op) =>
        IdIn(step, "Status") == 0 && IdIn(step, "IfAudit") == 0 && IdIn(step, "Level") == IdIn(step, "CurrentLevel") && IsApprover(call, step, op);

    static bool IsApprover(ProcCall call, Dictionary<string, object> step, long op) =>
        call.Query("SELECT 1 FROM PD_BillAuditEly WHERE AuditStepID=@s AND ElyID=@o", ("@s", step["ID"]), ("@o", op)).Rows.Count > 0;

    static void RegisterBills()
    {
        // UP_PD_BatchPassBill: posts the saved bill @BillNo of type @BillType for the operator @OperatorId (see the top of
        // this file). RETURN 0 posted; else the PostingEnum code: -10 no such bill or already posted, -13 stock would go
        // below zero, -4 a serial number is in stock already, 9 a bill type the stand-in does not post; @Msg (when
        // asked for) says why stock or a serial number refused it.
        Procedure("UP_PD_BatchPassBill", "@OperatorId, @BillNo, @BillType, @Msg", call =>
        {
            long type = call.Long("@BillType");
            if (!BillKinds.TryGetValue(type, out var kind)) return 9;
            var head = BillHead(call, type, kind, IdOf(call["@BillNo"]));
            if (head == null || IdIn(head, "IsDraft") == 0) return -10;
            try
            {
                return Atomically(call, () =>
                {
                    ApplyBill(call, type, kind, head, 1);
                    var cols = ColumnsOf(call, kind.Bill);
                    call.Execute($"UPDATE {kind.Bill} SET IsDraft=0{(cols.Contains("PosElyID") ? ",PosElyID=@op" : "")}{(cols.Contains("PosTime") ? ",PosTime=GETDATE()" : "")} WHERE BillNo=@no",
                        ("@op", OperatorOf(call, "@OperatorId")), ("@no", head["BillNo"]));
                    return 0;
                });
            }
            catch (Refusal r) { call.Output("@Msg", r.Message); return r.Code; }
        });

        // UP_PD_BillRed: reverses (红冲) the posted bill @BillNo of type @BillTypeID: stock, serial numbers and the
        // business unit's balance go back, the bill gets Red 1 (and @Description when given). @Msg is '' when done,
        // else why not: no such bill, a draft, already red, orders, stock that would go below zero.
        Procedure("UP_PD_BillRed", "@BillNo, @BillTypeID, @OperatorID, @Description, @Msg", call =>
        {
            long type = call.Long("@BillTypeID");
            string Refuse(string msg) { call.Output("@Msg", msg); return msg; }
            if (!BillKinds.TryGetValue(type, out var kind) || type is 100 or 200 || !ColumnsOf(call, kind.Bill).Contains("Red")) { Refuse("该类型单据不能红冲"); return 0; }
            var head = BillHead(call, type, kind, IdOf(call["@BillNo"]));
            if (head == null) { Refuse("单据不存在"); return 0; }
            if (IdIn(head, "IsDraft") != 0) { Refuse("草稿单据不能红冲"); return 0; }
            if (IdIn(head, "Red") != 0) { Refuse("单据已红冲"); return 0; }
            try
            {
                Atomically(call, () =>
                {
                    ApplyBill(call, type, kind, head, -1);
                    string remark = call.Str("@Description");
                    call.Execute($"UPDATE {kind.Bill} SET Red=1{(string.IsNullOrEmpty(remark) ? "" : ",Description=@d")} WHERE BillNo=@no", ("@d", remark), ("@no", head["BillNo"]));
                    return 0;
                });
                call.Output("@Msg", "");
            }
            catch (Refusal r) { Refuse(r.Message); }
            return 0;
        });

        // UP_OT_QueryDraftBill: the draft bills (IsDraft 1) of every type, filtered (see BillFilters; @CreatorID and
        // @AuditStatus are id lists too), sorted by BillDate and paged.
        Procedure("UP_OT_QueryDraftBill", "@PageNo, @PageSize, @BeginDate, @EndDate, @BillTypeID, @BTypeID, @DeptID, @ElyID, @CreatorID, @WhsID, @InWhsID, @OutWhsID, @FinanceID, @BillCode, @BillCodeMatch, "
            + "@FullName, @FullNameMatch, @UserCode, @UserCodeMatch, @LogistBillNo, @LogistBillNoMatch, @Summary, @SummaryMatch, @Description, @DescriptionMatch, @AuditStatus, @OrderType1, @OrderSeq1, @UserID", call =>
        {
            var rows = BillsWithNames(call, _ => true, "b.IsDraft=1")
                .Where(b => BillFilters(call, b) && InIds(b["CreatorID"], call.Str("@CreatorID")) && InIds(b["AuditStatus"], call.Str("@AuditStatus"))).ToList();
            call.Send(Page(call, rows, BillColumns));
            return 0;
        });

        // UP_OT_QueryPostBill: the posted bills (IsDraft 0; orders are not posted) of every type, filtered (see
        // BillFilters; @OperatorID: the ids of who posted them), sorted by BillDate and paged.
        Procedure("UP_OT_QueryPostBill", "@PageNo, @PageSize, @PostLevel, @BeginDate, @EndDate, @BillTypeID, @BTypeID, @DeptID, @ElyID, @OperatorID, @WhsID, @InWhsID, @OutWhsID, @FinanceID, "
            + "@BillCode, @BillCodeMatch, @FullName, @FullNameMatch, @UserCode, @UserCodeMatch, @LogistBillNo, @LogistBillNoMatch, @Summary, @SummaryMatch, @Description, @DescriptionMatch, "
            + "@OrderType1, @LogtTypeID, @UserID, @TotalCount, @OrderSeq1", call =>
        {
            var rows = BillsWithNames(call, t => t is not (100 or 200), "b.IsDraft=0").Where(b => BillFilters(call, b) && InIds(b["PosElyID"], call.Str("@OperatorID"))).ToList();
            call.Send(Page(call, rows, BillColumns.Concat(new[] { "PosElyID int", "PosElyName nvarchar(500)", "PosTime datetime", "Red int" }).ToArray()));
            return 0;
        });

        // UP_OT_DeleteDraftBill: deletes the draft bill @BillNo / @BillCode of type @BillTypeID with its lines, serial
        // numbers, custom fields, accounts, settled bills, attachments and audit steps; an error if there is no such draft.
        Procedure("UP_OT_DeleteDraftBill", "@BillNo, @BillCode, @BillTypeID, @OperatorID", call => Atomically(call, () =>
        {
            long type = call.Long("@BillTypeID");
            var head = BillKinds.TryGetValue(type, out var kind) ? BillHead(call, type, kind, IdOf(call["@BillNo"])) : null;
            if (head == null || IdIn(head, "IsDraft") == 0 || !string.Equals(Values.ToText(head["BillCode"]), call.Str("@BillCode"), StringComparison.OrdinalIgnoreCase))
                throw new SqlError(50000, "草稿单据不存在：" + call.Str("@BillCode"));
            var no = ("@no", head["BillNo"]); var t = ("@t", (object)type);
            if (kind.Serial != null) call.Execute($"DELETE FROM {kind.Serial} WHERE BillDID IN (SELECT DID FROM {kind.Detail} WHERE BillNo=@no)", no);
            call.Execute($"DELETE FROM {kind.Detail} WHERE BillNo=@no", no);
            call.Execute(@"DELETE FROM SS_BillDetailDefined WHERE BillNo=@no AND BillType=@t; DELETE FROM SS_BillIndexDefined WHERE BillNo=@no AND BillType=@t;
                DELETE FROM PD_Attachment WHERE BillNo=@no AND BillType=@t; DELETE FROM PD_MulAccounts WHERE BillNo=@no AND BillTypeID=@t;
                DELETE FROM PD_BillAuditEly WHERE AuditStepID IN (SELECT s.ID FROM PD_BillAuditStep s JOIN PD_AuditingBill a ON a.ID=s.AuditingID WHERE a.BillNo=@no AND a.BillTypeID=@t);
                DELETE FROM PD_BillAuditStep WHERE AuditingID IN (SELECT ID FROM PD_AuditingBill WHERE BillNo=@no AND BillTypeID=@t); DELETE FROM PD_AuditingBill WHERE BillNo=@no AND BillTypeID=@t", no, t);
            if (kind.Bill == "MF_PayRecBill") call.Execute("DELETE FROM MF_PayRecList WHERE PayRecBillNo=@no", no);
            call.Execute($"DELETE FROM {kind.Bill} WHERE BillNo=@no", no);
            return 0;
        }));

        // UP_PD_AuditBillList: the steps of bills in audit that the operator @OperatorID may audit now (@IsAudited 0: one
        // of the step's approvers, the step waiting at its bill's lowest waiting level) or has audited (1), with their
        // bills, filtered like the bill queries (@CreatorID an id list), sorted by BillDate and paged.
        Procedure("UP_PD_AuditBillList", "@PageNo, @PageSize, @BeginDate, @EndDate, @BillTypeID, @CreatorID, @DeptID, @ElyID, @BillCode, @BillCodeMatch, @Summary, @SummaryMatch, @Description, @DescriptionMatch, @IsAudited, @OperatorID", call =>
        {
            long op = OperatorOf(call, "@OperatorID");
            bool audited = call.Long("@IsAudited") == 1;
            var steps = audited ? AuditSteps(call, "s.Status<>0 AND s.AuditElyID=@o", ("@o", op)) : AuditSteps(call, "s.Status=0 AND a.IfAudit=0");
            var rows = new List<Dictionary<string, object>>();
            for (int i = 0; i < steps.Rows.Count; i++)
            {
                var step = RowOf(steps, i);
                if (!audited && !CanAudit(call, step, op) || !BillKinds.TryGetValue(IdIn(step, "BillTypeID"), out var kind)) continue;
                var bill = BillsWithNames(call, t => t == IdIn(step, "BillTypeID"), "b.BillNo=@no", ("@no", step["BillNo"])).FirstOrDefault();
                if (bill == null || !BillFilters(call, bill) || !InIds(bill["CreatorID"], call.Str("@CreatorID"))) continue;
                foreach (var (to, from) in StepColumns) bill[to.Split(' ')[0]] = step[from];
                rows.Add(bill);
            }
            call.Send(Page(call, rows, StepColumns.Select(c => c.To).Concat(BillColumns).ToArray()));
            return 0;
        });

        // UP_PD_AuditBillDetail: the audit steps of bill @BillNo of type @BillTypeID that wait (@IsAudited 0) or are
        // audited (1; any other value: all), with their approvers (Elys) and whether @OperatorID may audit them now.
        Procedure("UP_PD_AuditBillDetail", "@PageNo, @PageSize, @BillNo, @BillTypeID, @OperatorID, @ProjectID, @IsAudited", call =>
        {
            long op = OperatorOf(call, "@OperatorID"), audited = call.Long("@IsAudited");
            var steps = AuditSteps(call, "a.BillNo=@no AND a.BillTypeID=@t" + (audited == 0 ? " AND s.Status=0" : audited == 1 ? " AND s.Status<>0" : ""), ("@no", call["@BillNo"]), ("@t", call["@BillTypeID"]));
            var rs = new ResultSet(StepColumns.Select(c => c.To).Concat(new[] { "AuditType int", "Elys nvarchar(max)", "AuditElyID int", "AuditElyName nvarchar(500)", "CanAudit int", "BillNo bigint", "BillTypeID int" }).ToArray());
            long size = Math.Max(1, call.Long("@PageSize", 50)), page = Math.Max(1, call.Long("@PageNo", 1));
            for (int i = (int)((page - 1) * size); i < steps.Rows.Count && i < page * size; i++)
            {
                var step = RowOf(steps, i);
                rs.Add(StepColumns.Select(c => step[c.From]).Concat(new[] { step["AuditType"], step["Elys"], step["AuditElyID"], step["AuditElyName"], CanAudit(call, step, op) ? 1L : 0L, step["BillNo"], step["BillTypeID"] }).ToArray());
            }
            call.Send(rs);
            return 0;
        });

        // UP_PD_AuditBill: the operator @OperatorID audits the step @BillStepID (@IsAudit 1) with the result @AuditResult,
        // 4 passed or 5 rejected, and the note @Explain; or (@IsAudit 0) takes back an audit of theirs that no later level
        // has followed. The bill (its AuditStatus, PD_AuditingBill.IfAudit) is passed (4) when no step waits any more,
        // rejected (5) when a step is rejected, else in audit (3). Selects the bill's AuditStatus; an error when the step
        // is not the operator's to audit (or take back) now.
        Procedure("UP_PD_AuditBill", "@BillStepID, @AuditResult, @Explain, @OperatorID, @IsAudit", call => Atomically(call, () =>
        {
            long op = OperatorOf(call, "@OperatorID"), result = call.Long("@AuditResult");
            var steps = AuditSteps(call, "s.ID=@s", ("@s", IdOf(call["@BillStepID"])));
            if (steps.Rows.Count == 0) throw new SqlError(50000, "审核步骤不存在");
            var step = RowOf(steps, 0);
            if (!BillKinds.TryGetValue(IdIn(step, "BillTypeID"), out var kind)) throw new SqlError(50000, "不支持的单据类型");
            long status;
            if (call.Long("@IsAudit", 1) == 0)
            {
                if (IdIn(step, "Status") == 0 || IdIn(step, "AuditElyID") != op) throw new SqlError(50000, "当前操作员没有审核该步骤，不能取消审核");
                if (call.Query("SELECT 1 FROM PD_BillAuditStep WHERE AuditingID=@a AND Level>@l AND Status<>0", ("@a", step["AuditingID"]), ("@l", step["Level"])).Rows.Count > 0)
                    throw new SqlError(50000, "下一级已审核，不能取消审核");
                call.Execute("UPDATE PD_BillAuditStep SET Status=0,AuditElyID=0,AuditDate=NULL,Explain=NULL WHERE ID=@s", ("@s", step["ID"]));
                status = 3;
            }
            else
            {
                if (result is not (4 or 5)) throw new SqlError(50000, "审核结果无效：" + result);
                if (IdIn(step, "IfAudit") != 0) throw new SqlError(50000, "单据审核已结束");
                if (IdIn(step, "Status") != 0) throw new SqlError(50000, "该步骤已审核");
                if (!IsApprover(call, step, op)) throw new SqlError(50000, "当前操作员不是该步骤的审核人");
                if (!CanAudit(call, step, op)) throw new SqlError(50000, "上一级审核尚未完成");
                call.Execute("UPDATE PD_BillAuditStep SET Status=@r,AuditElyID=@o,AuditDate=GETDATE(),Explain=@e WHERE ID=@s", ("@r", result), ("@o", op), ("@e", call.Str("@Explain")), ("@s", step["ID"]));
                bool waiting = call.Query("SELECT 1 FROM PD_BillAuditStep WHERE AuditingID=@a AND Status=0", ("@a", step["AuditingID"])).Rows.Count > 0;
                status = result == 5 ? 5 : waiting ? 3 : 4;
            }
            call.Execute("UPDATE PD_AuditingBill SET IfAudit=@i WHERE ID=@a", ("@i", status == 3 ? 0L : 1L), ("@a", step["AuditingID"]));
            call.Execute($"UPDATE {kind.Bill} SET AuditStatus=@st WHERE BillNo=@no", ("@st", status), ("@no", step["BillNo"]));
            call.Send(new ResultSet("AuditStatus int").Add(status));
            return 0;
        }));
    }

    /// <summary>The step columns of the audit lists (name and type out, column of AuditSteps in).</summary>
    static readonly (string To, string From)[] StepColumns = { ("BillStepID int", "ID"), ("StepID int", "StepID"), ("StepName nvarchar(500)", "SetpName"), ("Level int", "Level"),
        ("StepReason nvarchar(max)", "StepReason"), ("StepStatus int", "Status"), ("AuditDate datetime", "AuditDate"), ("Explain nvarchar(500)", "Explain") };
}
