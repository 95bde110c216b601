using System.Data;
using System.Text.Json;
using Xunit;
using static Enterprise.Tests.JalleDexJobs;

namespace Enterprise.Tests;

/// <summary>
/// Rows and requests the purchase and warehouse bill tests share: an account set with the department D1, the employees
/// E1 Ann (an operator) and E2 Bob (not), the supplier S1, the warehouses W1/W2 with a default position each (P1, P2),
/// the goods G1 Bolt (pc, box of 10) and G2 Phone (serial numbers), and the account F1.
/// </summary>
internal static class JpBills
{
    /// <summary>
    /// The query parameter names the purchase list endpoints take, handed to JdBills.Url.
    /// </summary>
    public const string PchList = "pageIndex,pageSize,BillCode,BillStartDate,BillEndDate,PosStartTime,PosEndTime,BTypeID,IsDraft,Red,CreateStartTime,CreateEndTime";

    /// <summary>
    /// Rows are inserted in a fixed order, and the tests rely on the IDs this gives: D1, E1, S1,
    /// W1, P1, G1 and F1 are 1; E2 and G2 are 2. Only E1 is an operator.
    /// </summary>
    public static async Task<JalleDexSession> Open(AppHost app, string prefix)
    {
        var s = await JalleDexSession.Open(app, prefix);
        s.Sql(@"INSERT INTO BD_Dept (DeptCode, DeptName, Path, SonNum) VALUES ('D1', 'Buying', '00001', 0);
            INSERT INTO BD_Employee (ElyCode, ElyName, DeptId) VALUES ('E1', 'Ann', 1), ('E2', 'Bob', 1);
            INSERT INTO BD_Operator (ElyID) VALUES (1);
            INSERT INTO BD_Btype (BTypeCode, BTypeName, BtypeTypeID) VALUES ('S1', 'Supplier', 1);
            INSERT INTO BD_Whs (WhsNO, WhsName, Stt) VALUES ('W1', 'Main', 1), ('W2', 'Second', 1);
            INSERT INTO BD_Whs_Position (WhsPtNO, WhsPtName, WhsID, WhsPtType) VALUES ('P1', 'Shelf', 1, 1), ('P2', 'Shelf', 2, 1);
            INSERT INTO BD_Goods (GoodsNo, GoodsName, IsSerial, DateType, PptGroupID) VALUES ('G1', 'Bolt', 0, 0, 0), ('G2', 'Phone', 1, 0, 0);
            INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, BarCode) VALUES (1, 1, 'pc', 1, 'B1'), (1, 2, 'box', 10, 'B10'), (2, 1, 'pc', 1, 'B2');
            INSERT INTO BD_Finance (FinanceNO, FinanceName) VALUES ('F1', 'Cash')");
        return s;
    }

    /// <summary>
    /// mulAccounts is added only when extra is not null. Without it the request carries no account
    /// list at all.
    /// </summary>
    public static Task<JsonElement> Post(JalleDexSession s, string url, string member, object bill, int isPosting = 0, object extra = null)
    {
        var data = new Dictionary<string, object> { ["IsPosting"] = isPosting, [member] = bill };
        if (extra != null) data["mulAccounts"] = extra;
        return s.PostExact(url, new { data });
    }

    /// <summary>
    /// Data must be the new BillNo, so it has to be above 0.
    /// </summary>
    public static void Saved(JsonElement r, string message = "保存成功")
    {
        Assert.Equal(message, JdBills.Text(r));
        Assert.True(r.GetProperty("Success").GetBoolean());
        Assert.True(r.GetProperty("Data").GetInt32() > 0);
    }

    public static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();
    public static decimal Dec(object v) => Convert.ToDecimal(v);
    /// <summary>
    /// Single throws unless exactly one row matches.
    /// </summary>
    public static DataRow Row(JalleDexSession s, string sql, params (string, object)[] p) => s.Sql(sql, p).Rows.Cast<DataRow>().Single();

    /// <summary>A header with its lines; BillQty and each named total are the sums of the lines' Qty and named fields.</summary>
    public static Dictionary<string, object> Head(string code, string lineMember, IEnumerable<Dictionary<string, object>> lines, params (string Head, string Line)[] totals)
    {
        // The lines are materialised once, so the sums and the line member share one list. For
        // lines with Qty 2 and 1, BillQty is 3.
        var list = lines.ToList();
        var head = new Dictionary<string, object> { ["BillCode"] = code, ["BillDate"] = "2024-03-01", ["ElyCode"] = "E1", ["WhsNO"] = "W1", ["CreatorNo"] = "E1",
            ["BillQty"] = list.Sum(l => Dec(l["Qty"])), [lineMember] = list };
        // Each pair sets a header field to the sum of a line field. For example ("Total",
        // "TaxTotal") over 20 and 15 gives 35.
        foreach (var (h, l) in totals) head[h] = list.Sum(x => Dec(x[l]));
        return head;
    }

    /// <summary>
    /// The dictionary itself is changed and returned, so later uses of the same bill see the new
    /// values.
    /// </summary>
    public static Dictionary<string, object> With(this Dictionary<string, object> d, params (string Key, object Value)[] values)
    {
        foreach (var (k, v) in values) d[k] = v;
        return d;
    }

    public static object Serials(params string[] serials) => serials.Select(x => new { Serial = x }).ToList();
}

/// <summary>
/// JalleDex purchase jobs (api/PurChase): purchase bills and orders added with their lines, serial numbers and accounts,
/// posted or sent to audit, and the purchase, order and return queries.
/// </summary>
[Collection("apps")]
public class JalleDexPurchaseJobsTests
{
    private readonly AppHost app;

    public JalleDexPurchaseJobsTests(AppHost app) => this.app = app;

    /// <summary>
    /// No discount, no tax and a unit factor of 1: all prices are equal, every total is qty *
    /// price, and BSQty = qty. PchSerial is always sent, empty when no serials are given.
    /// </summary>
    private static Dictionary<string, object> Line(string goods, decimal qty, decimal price, params string[] serials) => new()
    {
        ["GoodsNo"] = goods, ["Qty"] = qty, ["BSQty"] = qty, ["Price"] = price, ["DiscPrice"] = price, ["TaxPrice"] = price, ["Total"] = qty * price,
        ["DiscTotal"] = qty * price, ["TaxTotal"] = qty * price, ["Tax"] = 0, ["Gift"] = 0, ["PchSerial"] = JpBills.Serials(serials)
    };

    /// <summary>
    /// BTDTotal sums the lines' Total and the header Total sums their TaxTotal. The supplier is S1.
    /// </summary>
    private static Dictionary<string, object> Bill(string code, params Dictionary<string, object>[] lines) =>
        JpBills.Head(code, "pchDetail", lines, ("BTDTotal", "Total"), ("Total", "TaxTotal")).With(("BTypeCode", "S1"));

    /// <summary>
    /// Accounts default to an empty array, so purchase bills always send mulAccounts.
    /// </summary>
    private static Task<JsonElement> Add(JalleDexSession s, Dictionary<string, object> bill, int isPosting = 0, object accounts = null) =>
        JpBills.Post(s, "api/PurChase/PchBillAdd", "pchBill", bill, isPosting, accounts ?? new object[0]);

    [Fact]
    public async Task PchBillAdd_SavesLinesSerialsAndAccounts_ThatTheQueriesReturn()
    {
        var s = await JpBills.Open(app, "JP");
        // PayRecTotal 5 matches the single account line of 5; a mismatch is refused.
        var r = await Add(s, Bill("PB-1", Line("G1", 2, 10), Line("G2", 1, 15, "SN-1")).With(("PayRecTotal", 5)), 0, new[] { new { FinanceCode = "F1", Total = 5 } });
        JpBills.Saved(r);
        long no = r.GetProperty("Data").GetInt64();

        var head = JpBills.Row(s, "SELECT * FROM PD_PchBill WHERE BillNo = @n", ("@n", no));
        // FinanceID -100 marks payment from the account list. The bill is a draft because it was
        // not posted.
        Assert.Equal(("PB-1", true, 1, 1, 1, -100), ((string)head["BillCode"], (bool)head["IsDraft"], (int)head["BTypeID"], (int)head["WhsID"], (int)head["Creator"], (int)head["FinanceID"]));
        Assert.Equal(35m, JpBills.Dec(head["Total"]));
        var lines = s.Sql("SELECT DID, GoodsID, WhsPtID, BarCode, CostPrice, InTotal FROM PD_PchDetail WHERE BillNo = @n ORDER BY DID", ("@n", no)).Rows;
        // Lines without a position get W1's default position P1. BarCode comes from the line's
        // unit, and InTotal is qty * price, here 2 * 10 = 20.
        Assert.Equal(new[] { "1|1|B1|10.0000|20.0000", "2|1|B2|15.0000|15.0000" },
            lines.Cast<DataRow>().Select(l => $"{l["GoodsID"]}|{l["WhsPtID"]}|{l["BarCode"]}|{l["CostPrice"]}|{l["InTotal"]}"));
        var serial = JpBills.Row(s, "SELECT BillDID, CostPrice FROM PD_PchSerial WHERE Serial = 'SN-1'");
        Assert.Equal(Convert.ToInt64(lines[1]["DID"]), Convert.ToInt64(serial["BillDID"]));
        Assert.Equal(15m, JpBills.Dec(serial["CostPrice"]));
        var account = JpBills.Row(s, "SELECT BillTypeID, FinanceID, Total FROM PD_MulAccounts WHERE BillNo = @n", ("@n", no));
        // The account row is tagged 101, the purchase bill type.
        Assert.Equal((101, 1, 5m), ((int)account["BillTypeID"], (int)account["FinanceID"], JpBills.Dec(account["Total"])));

        var bill = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/PurChase/GetPchBill", JpBills.PchList, ("BillCode", "PB-1")))));
        Assert.Equal(("S1", "W1", "Ann"), (JpBills.Str(bill, "BTypeCode"), JpBills.Str(bill, "WhsNO"), JpBills.Str(bill, "Ely2Name")));
        Assert.Equal(new[] { "G1:P1:20", "G2:P1:15" }, bill.GetProperty("Detail").EnumerateArray()
            .Select(d => $"{JpBills.Str(d, "GoodsNo")}:{JpBills.Str(d, "WhsPtNO")}:{d.GetProperty("TaxTotal").GetDecimal():0}"));
        var serials = JdBills.Rows(await s.Get($"api/PurChase/GetPurSellSerial?BillCode=&BillNo={no}&Serial="));
        Assert.Equal("SN-1/G2/PB-1", string.Join(",", serials.Select(x => $"{JpBills.Str(x, "Serial")}/{JpBills.Str(x, "GoodsNo")}/{JpBills.Str(x, "BillCode")}")));
        var accounts = JdBills.Rows(await s.Get("api/PurChase/GetPurMulAccounts?BillCode=PB-1&BillNo="));
        Assert.Equal("F1:5", string.Join(",", accounts.Select(a => $"{JpBills.Str(a, "FinanceNO")}:{a.GetProperty("Total").GetDecimal():0}")));
    }

    [Fact]
    public async Task PchBillAdd_Posting_PutsGoodsAndSerialsInStockAndOwesTheSupplier()
    {
        var s = await JpBills.Open(app, "JP");
        var r = await Add(s, Bill("PB-P", Line("G1", 2, 10), Line("G2", 1, 15, "SN-P")), 1);
        JpBills.Saved(r, "过账成功");

        var head = JpBills.Row(s, "SELECT IsDraft, PosElyID FROM PD_PchBill WHERE BillCode = 'PB-P'");
        Assert.Equal((false, 1), ((bool)head["IsDraft"], (int)head["PosElyID"]));
        // Stock is kept per warehouse and goods; G1 holds 2 pieces worth 20.
        Assert.Equal(new[] { "1:1:2.0000:20.0000", "1:2:1.0000:15.0000" }, s.Sql("SELECT WhsID, GoodsID, Qty, Total FROM PD_GoodsStock ORDER BY GoodsID").Rows
            .Cast<DataRow>().Select(x => $"{x["WhsID"]}:{x["GoodsID"]}:{x["Qty"]}:{x["Total"]}"));
        var serial = JpBills.Row(s, "SELECT Flag, WhsID, WhsPtID FROM BD_Goods_Serial WHERE Serial = 'SN-P'");
        Assert.Equal((1, 1, 1), ((int)serial["Flag"], (int)serial["WhsID"], (int)serial["WhsPtID"]));
        Assert.Equal(35m, JpBills.Dec(s.Scalar("SELECT QmAP FROM BD_ARAP WHERE BTypeID = 1")));

        // The serial number is in stock now: another purchase of it is refused before anything is saved.
        Refused(await Add(s, Bill("PB-Q", Line("G2", 1, 15, "SN-P")), 1),
            "主表:入库单序列号【SN-P】:当前所传入的序列号【SN-P】，序列号库里已经处于在库状态，不能再次入库，请确认仓库、货位、商品维度是否准确;");
        // The refusal saved no header.
        Assert.Equal(0L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM PD_PchBill WHERE BillCode = 'PB-Q'")));
    }

    [Fact]
    public async Task PchBillAdd_SubmitAudit_SavesStepsForTheRulesTheBillMeets()
    {
        var s = await JpBills.Open(app, "JP");
        // Rules for purchase bills: amounts from 100 to 1000, and a supplier with open posted sales past its
        // payment cycle (PaidCircle 3).
        s.Sql(@"INSERT INTO BD_Btype (BTypeCode, BTypeName, BtypeTypeID, PaidCircle, StatementPeriod, PaidDeadline) VALUES ('S2', 'Late', 1, 3, 0, 0);
            INSERT INTO PD_SellBill (BillCode, BillDate, BTypeID, DeptID, ElyID, WhsID, Creator, StlTag, Red, IsDraft) VALUES ('SB-1', '2024-01-01', 2, 1, 1, 1, 1, 0, 0, 0);
            INSERT INTO SS_AuditSet (BillTypeID, DeptID, IfUse) VALUES (101, '', 1);
            INSERT INTO SS_AuditSetDetail (SetID, StepID, StepName, Level, ElyID) VALUES (1, 1, 'Boss', 1, '1');
            INSERT INTO SS_AuditStepReason (SetDID, ItemsID, Value) VALUES (1, 2, '100,1000'), (1, 8, '')");

        // 20 * 10 = 200 lies in the 100-1000 range.
        JpBills.Saved(await Add(s, Bill("PB-BIG", Line("G1", 20, 10)), 2), "提交审核成功");
        // 10 is below the range; the supplier rule (item 8) picks this bill up instead.
        JpBills.Saved(await Add(s, Bill("PB-LATE", Line("G1", 1, 10)).With(("BTypeCode", "S2")), 2), "提交审核成功");
        // No rule applies, so the bill is only saved and gets no steps.
        JpBills.Saved(await Add(s, Bill("PB-SMALL", Line("G1", 1, 10)), 2));

        // LEFT JOINs keep bills without steps, with empty fields.
        var steps = s.Sql(@"SELECT b.BillCode, b.AuditStatus, a.BillTypeID, st.SetpName, st.StepReason, e.ElyID FROM PD_PchBill b
            LEFT JOIN PD_AuditingBill a ON a.BillNo = b.BillNo LEFT JOIN PD_BillAuditStep st ON st.AuditingID = a.ID LEFT JOIN PD_BillAuditEly e ON e.AuditStepID = st.ID ORDER BY b.BillNo").Rows;
        Assert.Equal(new[] { "PB-BIG|3|101|Boss|单据金额200在审核金额范围内；|1", "PB-LATE|3|101|Boss|往来单位没有交易记录；|1", "PB-SMALL|2||||" },
            steps.Cast<DataRow>().Select(x => string.Join("|", x.ItemArray)));
    }

    [Fact]
    public async Task PchBillAdd_RefusesMissingUnknownAndInconsistentData()
    {
        var s = await JpBills.Open(app, "JP");
        // BillQty 3 against the lines' 2, and Total 21 against 20.
        Refused(await Add(s, Bill("", Line("G1", 2, 10)).With(("BTypeCode", "NO"), ("WhsNO", "W9"), ("BillQty", 3), ("Total", 21))),
            "主表:单据编号不能为空;往来单位不存在;仓库不存在;数量合计与明细表的数量合计不一致;折后含税金额合计与明细表的折后含税金额合计不一致;");
        Refused(await Add(s, Bill("PB-E", Line("G1", 1, 10)).With(("ElyCode", null), ("DeptCode", "D1"), ("CreatorNo", "E2"))), "主表:经手人不能为空;制单人不存在;");
        Refused(await Add(s, Bill("PB-E", Line("GX", 1, 10))), "主表:明细表商品编号【GX】:商品不存在;单位不存在;");
        // 2 * 10 = 20 is 5 away from 25, beyond ±0.5.
        Refused(await Add(s, Bill("PB-E", Line("G1", 2, 10).With(("Total", 25)))),
            "主表:明细表商品编号【G1】:数量*单价与金额的差值超过约定的±0.5;");
        // Unit 2 is a box of 10, so BSQty must be 1 * 10 = 10; 3 is refused.
        Refused(await Add(s, Bill("PB-E", Line("G1", 1, 10).With(("UnitID", 2), ("BSQty", 3)))), "主表:明细表商品编号【G1】:单位换算关系≠1时，基本单位数量必须等于数量*单位换算关系;");
        // G1 is not a serial item yet has a serial. G2 repeats "A" and has 2 serials for qty 1.
        Refused(await Add(s, Bill("PB-E", Line("G1", 1, 10, "X"), Line("G2", 1, 10, "A", "A"))),
            "主表:序列号中存在重复序列号;商品编号为【G1】的商品不是序列号商品，不能有序列号;基本数量与序列号商品的序列号个数不等;");
        // The accounts total 5 but PayRecTotal is 8.
        Refused(await Add(s, Bill("PB-E", Line("G1", 1, 10)).With(("PayRecTotal", 8)), 0, new[] { new { FinanceCode = "F1", Total = 5 } }),
            "主表:当前账户为多账户收款，但多账户收款金额与主表收款金额不一致;");
        // A zero account amount is refused, and the unknown F9 shows up as ID 0.
        Refused(await Add(s, Bill("PB-E", Line("G1", 1, 10)), 0, new[] { new { FinanceCode = "F9", Total = 0 } }), "主表:当前填写了收付款账户，收付款金额不能为空;收款多账户ID:【0】:多账户收款账户ID在系统的项目项目表里不存在;");
        Assert.Equal(0L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM PD_PchBill")));
    }

    [Fact]
    public async Task PchOrdBillAdd_SavesAnOrder_ThatBillsDrawOnOnceItsStoppedLineIsResumed()
    {
        var s = await JpBills.Open(app, "JP");
        // The second line is 1 box at 100, which is 10 pieces. The total is 5 * 10 + 100 = 150.
        var order = JpBills.Head("PO-1", "pchOrdDetail", new[] { Line("G1", 5, 10), Line("G1", 1, 100).With(("UnitID", 2), ("BSQty", 10)) }, ("BTDTotal", "Total"), ("Total", "TaxTotal"))
            .With(("BTypeCode", "S1"), ("DeptCode", "D1"));
        var r = await JpBills.Post(s, "api/PurChase/PchOrdBillAdd", "pchOrdBill", order);
        JpBills.Saved(r);
        long no = r.GetProperty("Data").GetInt64();
        // Convfactor and BarCode come from each line's unit. ComQty starts at 0 because nothing
        // has been drawn on the order yet.
        Assert.Equal(new[] { "1|1.0000|0.0000|0|B1", "2|10.0000|0.0000|0|B10" }, s.Sql("SELECT UnitID, Convfactor, ComQty, StopTag, BarCode FROM PD_PchOrdDetail ORDER BY DID").Rows
            .Cast<DataRow>().Select(x => $"{x["UnitID"]}|{x["Convfactor"]}|{x["ComQty"]}|{x["StopTag"]}|{x["BarCode"]}"));

        var listed = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/PurChase/GetPurOrdBill", "pageIndex,pageSize,BillCode,BillStartDate,BillEndDate,CreateStartTime,CreateEndTime,BTypeID,IsDraft,StopTag",
            ("BillStartDate", "2024-03-01"), ("BillEndDate", "2024-03-01"), ("StopTag", "0")))));
        Assert.Equal(("PO-1", 150m), (JpBills.Str(listed, "BillCode"), listed.GetProperty("Total").GetDecimal()));
        Assert.Equal(new[] { "pc", "box" }, listed.GetProperty("Detail").EnumerateArray().Select(d => JpBills.Str(d, "Unit1")));

        // A stopped order line cannot be drawn on; cancelling the stop opens the line and the order again.
        s.Sql("UPDATE PD_PchOrdDetail SET StopTag = 1 WHERE DID = 1; UPDATE PD_PchOrdBill SET StopTag = 1");
        var drawing = Bill("PB-1", Line("G1", 2, 10).With(("OrdDIDState", 1), ("OrdDID", 1)));
        Refused(await Add(s, drawing), "主表:明细表商品编号【G1】:销售订单明细不存在;");
        // id is the order line's DID; the assertion below shows the cancel clears the stop on both
        // the line and the order.
        var cancel = await s.Put($"api/PurChase/PchBillDetailStopCancel?BillNo={no}&id=1");
        Assert.Equal("取消中止明细订单成功;", JdBills.Text(cancel));
        Assert.Equal("0,0", string.Join(",", s.Sql("SELECT StopTag FROM PD_PchOrdBill UNION ALL SELECT StopTag FROM PD_PchOrdDetail WHERE DID = 1").Rows.Cast<DataRow>().Select(x => x[0])));
        JpBills.Saved(await Add(s, drawing));
        Assert.Equal(1L, Convert.ToInt64(s.Scalar("SELECT OrdDID FROM PD_PchDetail")));

        // Orders need a department, a known warehouse and matching totals; one sent to audit gets its steps.
        Refused(await JpBills.Post(s, "api/PurChase/PchOrdBillAdd", "pchOrdBill", JpBills.Head("PO-2", "pchOrdDetail", new[] { Line("G1", 1, 10) }, ("BTDTotal", "Total"))
            .With(("BTypeCode", "S1"), ("WhsNO", "W9"), ("Total", 11))), "主表错误:部门不能为空;系统不存在当前采购订单仓库;合计金额合计与明细表折后含税金额合计不一致;");
        // BillTypeID 100 covers purchase orders, and DeptID '1' matches D1. The item 0 rule gives
        // the reason "单据需要审核".
        s.Sql(@"INSERT INTO SS_AuditSet (BillTypeID, DeptID, IfUse) VALUES (100, '1', 1); INSERT INTO SS_AuditSetDetail (SetID, StepID, StepName, Level, ElyID) VALUES (1, 1, 'Boss', 1, '1');
            INSERT INTO SS_AuditStepReason (SetDID, ItemsID, Value) VALUES (1, 0, '')");
        // With changes order itself, so from here on order carries the code PO-3.
        r = await JpBills.Post(s, "api/PurChase/PchOrdBillAdd", "pchOrdBill", order.With(("BillCode", "PO-3")), 2);
        JpBills.Saved(r, "提交审核成功");
        Assert.Equal(3, (int)JpBills.Row(s, "SELECT AuditStatus FROM PD_PchOrdBill WHERE BillCode = 'PO-3'")["AuditStatus"]);
        Assert.Equal("100|单据需要审核；", string.Join("|", JpBills.Row(s, "SELECT a.BillTypeID, st.StepReason FROM PD_AuditingBill a JOIN PD_BillAuditStep st ON st.AuditingID = a.ID WHERE a.BillNo = @n",
            ("@n", r.GetProperty("Data").GetInt64())).ItemArray));
    }

    [Fact]
    public async Task PurchaseReturnQueries_FilterPageAndSortReturns_WithTheirSerialsAndAccounts()
    {
        var s = await JpBills.Open(app, "JP");
        // PR-1 is an unposted draft with PosTime 1900-01-01; PR-2 was posted on 2024-04-02. Only
        // the 102 account row belongs to PR-1; the 101 row has the same BillNo but a purchase bill
        // type.
        s.Sql(@"INSERT INTO PD_PchRetBill (BillCode, BillDate, BTypeID, DeptID, ElyID, WhsID, BillQty, Total, Creator, CreateTime, PosElyID, PosTime, IsDraft, Summary, Description)
                VALUES ('PR-1', @d1, 1, 1, 1, 1, 1, 15, 1, @d1, 0, @d0, 1, 'damaged box', ''), ('PR-2', @d2, 1, 1, 1, 1, 2, 20, 1, @d2, 1, @p2, 0, '', '');
            INSERT INTO PD_PchRetDetail (BillNo, GoodsID, WhsID, WhsPtID, UnitID, Convfactor, Qty, BSQty, Price, Total) VALUES (1, 2, 1, 1, 1, 1, 1, 1, 15, 15), (2, 1, 1, 1, 1, 1, 2, 2, 10, 20);
            INSERT INTO PD_PchRetSerial (Serial, BillDID, CostPrice) VALUES ('SN-R1', 1, 15);
            INSERT INTO PD_MulAccounts (BillTypeID, BillNo, FinanceID, Total) VALUES (102, 1, 1, 4), (101, 1, 1, 9)",
            ("@d0", new DateTime(1900, 1, 1)), ("@d1", new DateTime(2024, 3, 5)), ("@d2", new DateTime(2024, 4, 1)), ("@p2", new DateTime(2024, 4, 2)));

        // A fixed BillCode sort keeps the paging result predictable.
        async Task<string> Codes(params (string, object)[] filters) => string.Join(",", JdBills.Rows(await s.Get(JdBills.Url("api/PurChase/GetPchRetBill", JpBills.PchList,
            filters.Append(("SortingWay", "BillCode ASC")).ToArray()))).Select(b => JpBills.Str(b, "BillCode")));
        Assert.Equal("PR-1,PR-2", await Codes(("BillCode", "PR-1,PR-2")));
        Assert.Equal("PR-1", await Codes(("BillStartDate", "2024-03-05"), ("BillEndDate", "2024-03-05")));
        Assert.Equal("PR-2", await Codes(("IsDraft", "0"), ("PosStartTime", "2024-04-02")));
        Assert.Equal("PR-1", await Codes(("Summary", "damaged")));
        // With one bill per page, page 2 is the second code.
        Assert.Equal("PR-2", await Codes(("pageIndex", 2), ("pageSize", 1)));

        var ret = JdBills.Rows(await s.Get(JdBills.Url("api/PurChase/GetPchRetBill", JpBills.PchList, ("BillCode", "PR-1"))))[0];
        Assert.Equal(("Ann", "G2", "P1"), (JpBills.Str(ret, "ElyName1"), JpBills.Str(ret.GetProperty("Detail")[0], "GoodsNo"), JpBills.Str(ret.GetProperty("Detail")[0], "WhsPtNO")));
        var serial = Assert.Single(JdBills.Rows(await s.Get("api/PurChase/GetPurRetSerial?BillCode=PR-1&BillNo=&Serial=SN-R1")));
        Assert.Equal(("SN-R1", "Phone"), (JpBills.Str(serial, "Serial"), JpBills.Str(serial, "GoodsName")));
        // PR-2 has no serial rows.
        Assert.Empty(JdBills.Rows(await s.Get("api/PurChase/GetPurRetSerial?BillCode=PR-2&BillNo=&Serial=")));
        var account = Assert.Single(JdBills.Rows(await s.Get("api/PurChase/GetPurRetMulAccounts?BillCode=&BillNo=1")));
        Assert.Equal(("PR-1", "Cash", 4m), (JpBills.Str(account, "BillCode"), JpBills.Str(account, "FinanceName"), account.GetProperty("Total").GetDecimal()));
    }
}
