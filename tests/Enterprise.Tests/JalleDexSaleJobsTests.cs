using System.Data;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Rows and requests the JalleDex bill job tests share: an account set with a department (D01, its leaf D0101), the
/// employees E01 Ann, E02 Bob, E03 Cid (operators) and E04 Dan (no operator), the customer C01, the warehouses W01/W02
/// with a default position each, the goods G01 (pc, box of 12) and G02, the settings, finance accounts and bill types.
/// </summary>
internal static class JdBills
{
    /// <summary>
    /// Url sends every name listed here, empty unless a test gives a value. Names given that are
    /// not listed are appended at the end.
    /// </summary>
    public const string SellParams = "pageIndex,pageSize,BillCode,BillStartDate,BillEndDate,PosStartTime,PosEndTime,BTypeID,IsDraft,Red,CreateStartTime,CreateEndTime";
    public const string ListParams = "PageNo,PageSize,BeginDate,EndDate,BillTypeID,BTypeID,DeptID,ElyID,WhsID,InWhsID,OutWhsID,FinanceID,BillCode,BillCodeMatch,FullName,FullNameMatch,"
        + "UserCode,UserCodeMatch,LogistBillNo,LogistBillNoMatch,Summary,SummaryMatch,Description,DescriptionMatch,UserID";

    /// <summary>
    /// Ids follow insert order: D0101 is department 2, Ann to Dan are 1 to 4, and only 1 to 3 are
    /// operators. W01/W02 are 1/2 with positions P1/P2. G01 pc, G01 box and G02 pc are price rows 1
    /// to 3. Cash and Bank are finance accounts 1 and 2.
    /// </summary>
    public static async Task<JalleDexSession> Open(AppHost app, string prefix)
    {
        var s = await JalleDexSession.Open(app, prefix);
        s.Sql(@"INSERT INTO BD_Dept (DeptCode, DeptName, Path, ParID, Stt, SonNum, Lvl) VALUES ('D01','Sales','00001',0,1,1,1), ('D0101','Retail','0000100001',1,1,0,2);
            INSERT INTO BD_Employee (ElyCode, DeptId, ElyName, Stt) VALUES ('E01',2,'Ann',1), ('E02',2,'Bob',1), ('E03',2,'Cid',1), ('E04',2,'Dan',1);
            INSERT INTO BD_Operator (ElyID) VALUES (1), (2), (3);
            INSERT INTO BD_Btype (BTypeCode, BTypeName, Stt) VALUES ('C01','Acme',1);
            INSERT INTO BD_Whs (WhsNO, WhsName, Stt) VALUES ('W01','Main',1), ('W02','Second',1);
            INSERT INTO BD_Whs_Position (WhsPtNO, WhsPtName, WhsID, WhsPtType, Stt) VALUES ('P1','Shelf',1,1,1), ('P2','Shelf',2,1,1);
            INSERT INTO BD_Goods (GoodsNo, GoodsName, PptGroupID, Stt) VALUES ('G01','Widget',0,1), ('G02','Gadget',0,1);
            INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, BarCode, Stt) VALUES (1,1,'pc',1,'B001',1), (1,2,'box',12,'B012',1), (2,1,'pc',1,'B002',1);
            INSERT INTO SS_SysCfg (CfgName, CfgValue) VALUES ('PropertyM',0), ('HasWhsPt',0), ('AccountType',0);
            INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, Stt, Lvl) VALUES ('1001','Cash','000010000100001',1,'3'), ('1002','Bank','000010000200001',1,'3'),
                ('6601','Rent','000030000300001',1,'3'), ('5101','Interest','000020000300001',1,'3'), ('9901','Other','000090000100001',1,'3');
            INSERT INTO PD_BillType (BillTypeID, BillName) VALUES (200,'销售订单'), (201,'销售出库单'), (202,'销售退货单'), (401,'付款单'), (402,'收款单'),
                (403,'现金费用单'), (404,'一般费用单'), (405,'其它收入'), (407,'代付费用单')");
        return s;
    }

    /// <summary>action?name=value&amp;... with every listed parameter (empty unless given) and the other values given.</summary>
    public static string Url(string action, string names, params (string Name, object Value)[] values) => action + "?" + string.Join("&",
        names.Split(',').Concat(values.Select(v => v.Name)).Distinct().Select(n => n + "=" + Uri.EscapeDataString(Convert.ToString(values.FirstOrDefault(v => v.Name == n).Value, System.Globalization.CultureInfo.InvariantCulture) ?? "")));

    public static bool Ok(JsonElement r) => r.GetProperty("Success").GetBoolean();
    public static string Text(JsonElement r) => r.GetProperty("Message").GetString();

    /// <summary>The rows of a successful result (Data itself, or the Data of a ResultMsg).</summary>
    public static JsonElement[] Rows(JsonElement r)
    {
        // A bare array carries no Success flag and is returned unchecked.
        if (r.ValueKind == JsonValueKind.Array) return r.EnumerateArray().ToArray();
        // The server's message becomes the failure text.
        Assert.True(Ok(r), Text(r));
        return r.GetProperty("Data").EnumerateArray().ToArray();
    }

    /// <summary>A sales order line: qty of unit 1 (pc) or 2 (box) at price, 13% tax.</summary>
    public static Dictionary<string, object> Line(string goods = "G01", decimal qty = 2, decimal price = 10, int unit = 1, string whs = null) => new()
    {
        ["GoodsNo"] = goods, ["UnitID"] = unit, ["WhsNO"] = whs, ["Qty"] = qty, ["BSQty"] = unit == 2 ? qty * 12 : qty, ["Price"] = price, ["DiscPrice"] = price,
        ["TaxPrice"] = price * 1.13m, ["Total"] = qty * price, ["DiscTotal"] = qty * price, ["TaxTotal"] = Math.Round(qty * price * 1.13m, 2),
        ["Discount"] = 1, ["TaxRate"] = 13, ["Tax"] = Math.Round(qty * price * 0.13m, 2), ["Gift"] = 0, ["Remark"] = "line",
    };

    /// <summary>A sales order of the lines (default: one line G01 2 x 10) with totals that match them.</summary>
    public static Dictionary<string, object> Order(string code, params Dictionary<string, object>[] lines)
    {
        lines = lines.Length > 0 ? lines : new[] { Line() };
        // Header totals are the sums of the lines: BillQty sums Qty, BTDTotal the pre-tax Total
        // and Total the TaxTotal. G01 2 x 10 plus a box 1 x 110 gives 3, 130 and 20 x 1.13 + 110 x
        // 1.13 = 22.6 + 124.3 = 146.9.
        return new()
        {
            ["BillCode"] = code, ["BillDate"] = "2024-05-01", ["BTypeCode"] = "C01", ["DeptCode"] = "D0101", ["ElyCode"] = "E01", ["WhsNO"] = "W01", ["CreatorNo"] = "E01",
            ["BillQty"] = lines.Sum(l => (decimal)l["Qty"]), ["BTDTotal"] = lines.Sum(l => (decimal)l["Total"]), ["Total"] = lines.Sum(l => (decimal)l["TaxTotal"]),
            ["Summary"] = "spring", ["sellOrdDetail"] = lines,
        };
    }

    /// <summary>
    /// The order is posted as data.sellOrdBill. Posting 0 saves it without posting.
    /// </summary>
    public static Task<JsonElement> AddOrder(JalleDexSession s, Dictionary<string, object> order, int posting = 0) =>
        s.PostExact("api/Bill/SellOrdBillAdd", new { data = new { IsPosting = posting, sellOrdBill = order } });
}

/// <summary>
/// JalleDex sales jobs (api/Bill): sales, return and order queries with their lines, serial numbers, accounts and
/// attachments; adding a sales order; stopping orders and lines; bill layout (custom field) settings; draft and posted
/// bill lists, deleting a draft and reversing (红冲) a posted bill.
/// </summary>
[Collection("apps")]
public class JalleDexSaleJobsTests
{
    private readonly AppHost app;
    public JalleDexSaleJobsTests(AppHost app) => this.app = app;

    [Fact]
    public async Task SalesQueries_ReturnBillsWithLinesSerialsAccountsAndAttachments()
    {
        var s = await JdBills.Open(app, "JS");
        s.Sql(@"INSERT INTO PD_SellBill (BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,BTDTotal,Total,Privilege,PayRecTotal,Creator,CreateTime,PosElyID,PosTime,Summary,Description,Red,IsDraft,AuditStatus)
                VALUES ('XC-1','2024-05-05',1,2,1,1,3,30,30,0,30,1,'2024-05-05',2,'2024-05-05','spring','',0,0,0), ('XC-2','2024-06-01',1,2,1,1,1,10,10,0,0,1,'2024-06-01',0,NULL,'','',0,1,0);
            INSERT INTO PD_SellDetail (BillNo,GoodsID,Ppt1ID,Ppt2ID,WhsID,WhsPtID,UnitID,Convfactor,Qty,BSQty,Price,Total,CostPrice,Gift)
                VALUES (1,1,0,0,1,1,1,1,2,2,10,20,4,0), (1,2,0,0,1,1,1,1,1,1,10,10,3,1), (2,1,0,0,1,1,1,1,1,1,10,10,4,0);
            INSERT INTO PD_SellSerial (Serial,BillDID,CostPrice) VALUES ('SN-1',1,4), ('SN-2',1,4), ('SN-3',2,3), ('SN-4',3,4);
            INSERT INTO PD_SellRetBill (BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,CreateTime,Summary,Description,IsDraft) VALUES ('XT-1','2024-05-06',1,2,1,1,1,10,1,'2024-05-06','back','',0);
            INSERT INTO PD_SellRetDetail (BillNo,GoodsID,WhsID,WhsPtID,UnitID,Convfactor,Qty,BSQty,Price,Total,SellDID) VALUES (1,1,1,1,1,1,1,1,10,10,1);
            INSERT INTO PD_SellRetSerial (Serial,BillDID) VALUES ('SN-1',1);
            INSERT INTO PD_MulAccounts (BillTypeID,BillNo,FinanceID,Total) VALUES (201,1,1,20), (201,1,2,10), (202,1,1,5);
            INSERT INTO PD_Attachment (AttachmentName,AttachmentSize,AttachmentUser,AttachmentTime,BillNo,BillType,AttachmentData,AttachmentType) VALUES ('a.txt','3',1,'2024-05-05',1,201,@data,'txt')",
            ("@data", "abc"u8.ToArray()));

        // BillCode takes a comma-separated list.
        var both = JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetSellBill", JdBills.SellParams, ("BillCode", "XC-1,XC-2"))));
        Assert.Equal(new[] { "XC-2", "XC-1" }, both.Select(b => b.GetProperty("BillCode").GetString()));    // default order BillCode DESC
        Assert.Equal(JsonValueKind.Null, both[0].GetProperty("Ely3ID").ValueKind);                        // not posted: no poster
        // XC-1 is the only bill with IsDraft 0 and Red 0.
        var posted = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetSellBill", JdBills.SellParams, ("IsDraft", "0"), ("Red", "0")))));
        Assert.Equal("Bob", posted.GetProperty("Ely3Name").GetString());
        Assert.Equal(new[] { "G01", "G02" }, posted.GetProperty("Detail").EnumerateArray().Select(d => d.GetProperty("GoodsNo").GetString()).Order());

        var serials = JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetSellSerial", "BillCode,BillNo,Serial", ("BillCode", "XC-1"), ("Serial", "SN-1,SN-3,SN-4"))));
        Assert.Equal(new[] { "SN-1", "SN-3" }, serials.Select(r => r.GetProperty("Serial").GetString()).OrderBy(x => x));
        var back = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetRetSellSerial", "BillCode,BillNo,Serial", ("BillNo", 1)))));
        Assert.Equal(("XT-1", "Widget"), (back.GetProperty("BillCode").GetString(), back.GetProperty("GoodsName").GetString()));

        // Only the rows of bill type 201 are read. The 202 row of bill 1 is left out.
        var accounts = JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetMulAccounts", "BillCode,BillNo", ("BillCode", "XC-1"))));
        Assert.Equal(new[] { ("Bank", 10m), ("Cash", 20m) }, accounts.Select(a => (a.GetProperty("FinanceName").GetString(), a.GetProperty("Total").GetDecimal())).OrderBy(a => a.Item1));
        // With no filter only the return's account row (type 202) is found.
        var retAccount = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetRetMulAccounts", "BillCode,BillNo"))));
        Assert.Equal(5m, retAccount.GetProperty("Total").GetDecimal());
        // Summary is not in SellParams, so Url appends it.
        var ret = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetSellRetBill", JdBills.SellParams, ("Summary", "back")))));
        Assert.Equal(1, Assert.Single(ret.GetProperty("Detail").EnumerateArray()).GetProperty("SellDID").GetInt32());

        var file = Assert.Single(JdBills.Rows(await s.Get("api/Bill/GetAttachments?billNo=1&billType=201")));
        // The stored bytes come back Base64-encoded. AttachmentUser 1 is Ann.
        Assert.Equal(("YWJj", "Ann"), (file.GetProperty("AttachmentBase").GetString(), file.GetProperty("AttachmentUserName").GetString()));
        Assert.Empty(JdBills.Rows(await s.Get("api/Bill/GetAttachments?billNo=1&billType=202")));
        Assert.Equal("查询参数必须传入单据类型", JdBills.Text(await s.Get("api/Bill/GetAttachments?billNo=1&billType=")));
    }

    [Fact]
    public async Task SellOrdBillAdd_SavesOrderLinesCustomFieldsAndAttachments()
    {
        var s = await JdBills.Open(app, "JS");
        // One box is 12 pieces, so BSQty is 12 and the total 110.
        var box = JdBills.Line(qty: 1, price: 110, unit: 2);
        box["DetailDefined"] = new { TaxtDefined1 = "fragile" };
        var order = JdBills.Order("SO-1", JdBills.Line(), box);
        order["IndexDefined"] = new { TaxtDefined1 = "rush", NumberDefined1 = 2.5 };
        order["Attachments"] = new[] { new { AttachmentName = "po.pdf", AttachmentSize = "3", AttachmentUser = 2, AttachmentBase = "YWJj", AttachmentType = "pdf" } };
        var added = await JdBills.AddOrder(s, order);
        Assert.True(JdBills.Ok(added), JdBills.Text(added));
        Assert.Equal(("保存成功", 1), (JdBills.Text(added), added.GetProperty("Data").GetInt32()));

        var head = s.Sql("SELECT BTypeID, DeptID, ElyID, WhsID, Creator, BillQty, BTDTotal, Total, IsDraft, StopTag, AuditStatus, DlvDate FROM PD_SellOrdBill").Rows[0];
        // Codes come back as ids: C01 to 1, D0101 to 2, E01 to 1, W01 to 1. DlvDate is left out
        // here and checked below.
        Assert.Equal(new object[] { 1, 2, 1, 1, 1, 3m, 130m, 146.9m, false, 0, 0 }, head.ItemArray[..11]);
        Assert.NotEqual(DBNull.Value, head["DlvDate"]);                                                           // filled in when not sent
        var lines = s.Sql("SELECT GoodsID, WhsID, WhsPtID, UnitID, Convfactor, BSQty, BarCode, PriceID, ComQty, StopTag FROM PD_SellOrdDetail ORDER BY DID");
        // The line sent no warehouse, so it takes the header's W01 and that warehouse's position
        // P1.
        Assert.Equal(new object[] { 1L, 1, 1, 1, 1m, 2m, "B001", 21, 0m, 0 }, lines.Rows[0].ItemArray);
        Assert.Equal(new object[] { 1L, 1, 1, 2, 12m, 12m, "B012", 21, 0m, 0 }, lines.Rows[1].ItemArray);    // the box's factor and barcode
        Assert.Equal(new object[] { 200, 1, "rush", 2.5m }, s.Sql("SELECT BillType, BillNo, TaxtDefined1, NumberDefined1 FROM SS_BillIndexDefined").Rows[0].ItemArray);
        // DetailID 2 is the box line's DID. DetailType is 0.
        Assert.Equal(new object[] { 200, 1, 0, 2, "fragile" }, s.Sql("SELECT BillType, BillNo, DetailType, DetailID, TaxtDefined1 FROM SS_BillDetailDefined").Rows[0].ItemArray);
        // AttachmentBase is stored as its decoded bytes under bill type 200.
        Assert.Equal(new object[] { 200, "po.pdf", "abc"u8.ToArray() }, s.Sql("SELECT BillType, AttachmentName, AttachmentData FROM PD_Attachment WHERE BillNo = 1").Rows[0].ItemArray);

        var read = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetSellOrdBill", "pageIndex,pageSize,BillCode,BillStartDate,BillEndDate,CreateStartTime,CreateEndTime,BTypeID,IsDraft,StopTag",
            ("BillCode", "SO-1"), ("StopTag", "0")))));
        Assert.Equal(("Acme", "Retail", "Ann"), (read.GetProperty("BTypeName").GetString(), read.GetProperty("DeptName").GetString(), read.GetProperty("ElyName2").GetString()));
        Assert.Equal(new[] { "box", "pc" }, read.GetProperty("Detail").EnumerateArray().Select(d => d.GetProperty("Unit1").GetString()).Order());
    }

    [Fact]
    public async Task SellOrdBillAdd_RefusesMissingFieldsUsedCodeWrongTotalsAndForeignLineWarehouse()
    {
        var s = await JdBills.Open(app, "JS");
        // SO-1 is saved first so that the next order finds its code in use.
        Assert.True(JdBills.Ok(await JdBills.AddOrder(s, JdBills.Order("SO-1"))));

        var empty = JdBills.Order("SO-1");
        foreach (var key in new[] { "BTypeCode", "DeptCode", "ElyCode", "WhsNO", "CreatorNo" }) empty[key] = "";
        empty.Remove("BillDate");
        // All header faults are listed in one message, each ending with ';'.
        Assert.Equal("主表错误:单据编号已存在;单据日期不能为空;往来单位不能为空;部门不能为空;经手人不能为空;销售订单仓库不能为空;制单人不能为空;", JdBills.Text(await JdBills.AddOrder(s, empty)));
        var unknown = JdBills.Order("SO-2");
        (unknown["BTypeCode"], unknown["CreatorNo"]) = ("C99", "E04");                                               // Dan is no operator
        // Dan exists as an employee but is not an operator, so he is refused as creator.
        Assert.Equal("主表错误:系统不存在当前往来单位;制单人不存在;", JdBills.Text(await JdBills.AddOrder(s, unknown)));

        // The full sums would be 3, 25 and 22.6 + 5.65 = 28.25. Each of the three totals is
        // checked and reported on its own.
        var totals = JdBills.Order("SO-2", JdBills.Line(), JdBills.Line("G02", 1, 5));
        (totals["BillQty"], totals["BTDTotal"], totals["Total"]) = (2m, 20m, 22.6m);                                // the header leaves out the second line
        Assert.Equal("主表错误:数量合计与明细表数量合计不一致;折前金额合计与明细表折前金额合计不一致;合计金额合计与明细表折后含税金额合计不一致;",
            JdBills.Text(await JdBills.AddOrder(s, totals)));

        var bad = JdBills.Line("G02", 1, 5);
        // Qty x price is 1 x 5 = 5, so the total of 5.6 is 0.6 off and over the ±0.5 allowed.
        bad["Total"] = 5.6m;                                                                                          // 1 x 5 is 5: 0.6 off
        var missing = JdBills.Line("G09");
        var lines = JdBills.Order("SO-2", JdBills.Line(), bad, missing);
        // G09 is left out of the message, so checking stops at the first failing line.
        Assert.Equal("主表错误:明细表商品编号【G02】:数量*单价与金额的差值超过约定的±0.5;", JdBills.Text(await JdBills.AddOrder(s, lines)));   // the first bad line only
        Assert.Equal("主表错误:明细表商品编号【G09】:商品不存在;单位不存在;", JdBills.Text(await JdBills.AddOrder(s, JdBills.Order("SO-2", missing))));

        var other = JdBills.Order("SO-2", JdBills.Line(whs: "W02"));
        Assert.Equal("主表错误:明细表商品编号【G01】:销售订单未启用多仓库业务，明细仓库必须与主表仓库一致;", JdBills.Text(await JdBills.AddOrder(s, other)));
        // No refused order left a row behind.
        Assert.Equal(1, s.Scalar("SELECT COUNT(*) FROM PD_SellOrdBill"));
        Assert.Equal(1, s.Scalar("SELECT COUNT(*) FROM PD_SellOrdDetail"));
        // Enabling multiple warehouses for bill type 200 lets a line's warehouse differ from the
        // header's.
        s.Sql("INSERT INTO SS_BillMultiWhsSet (BillTypeID, IsUseMultiWhs) VALUES (200, 1)");
        Assert.True(JdBills.Ok(await JdBills.AddOrder(s, other)));
        Assert.Equal(2, s.Scalar("SELECT WhsID FROM PD_SellOrdDetail WHERE BillNo = 2"));
    }

    [Fact]
    public async Task StopAndRestart_OrdersAndTheirLines()
    {
        var s = await JdBills.Open(app, "JS");
        Assert.True(JdBills.Ok(await JdBills.AddOrder(s, JdBills.Order("SO-1", JdBills.Line(), JdBills.Line("G02", 1, 5), JdBills.Line(qty: 3)))));
        var draft = JdBills.Order("SO-2");
        draft["IsDraft"] = true;
        Assert.True(JdBills.Ok(await JdBills.AddOrder(s, draft)));
        // Setting ComQty equal to BSQty marks the line fully delivered.
        s.Sql("UPDATE PD_SellOrdDetail SET ComQty = BSQty WHERE DID = 3");                                            // the third line is delivered
        string Stops() => string.Concat(s.Sql("SELECT StopTag, 0 AS DID FROM PD_SellOrdBill WHERE BillNo = 1 UNION ALL SELECT StopTag, DID FROM PD_SellOrdDetail WHERE BillNo = 1 ORDER BY DID").Rows.Cast<DataRow>().Select(r => r[0]));

        Assert.Equal("订单中止成功;", JdBills.Text(await s.Put("api/Bill/UpdateBillStop?BillNo=1")));
        Assert.Equal("1110", Stops());                                                                                // a delivered line is not stopped
        Assert.Equal("取消中止订单成功;", JdBills.Text(await s.Put("api/Bill/UpdateBillStopCancel?BillNo=1")));
        Assert.Equal("0000", Stops());

        Assert.Equal("订单明细中止成功;", JdBills.Text(await s.Put("api/Bill/BillDetailStop?BillNo=1&id=1")));
        Assert.Equal("0100", Stops());
        s.Sql("UPDATE PD_SellOrdDetail SET StopTag = 1 WHERE DID = 3");
        Assert.True(JdBills.Ok(await s.Put("api/Bill/BillDetailStop?BillNo=1&id=2")));
        Assert.Equal("1111", Stops());                                                                                // no open line left: the order stops
        Assert.Equal("取消中止明细订单成功;", JdBills.Text(await s.Put("api/Bill/BillDetailStopCancel?BillNo=1&id=1")));
        Assert.Equal("0011", Stops());

        foreach (var (url, message) in new[] { ("UpdateBillStop?BillNo=2", "订单为未生效状态，不允许中止;"), ("BillDetailStop?BillNo=2&id=4", "订单为未生效状态，不允许中止;"),
            ("UpdateBillStop?BillNo=9", "未查询到当前订单;"), ("BillDetailStop?BillNo=1&id=99", "当前明细已全部发货完成，不允许中止;") })
        {
            var refused = await s.Put("api/Bill/" + url);
            Assert.False(JdBills.Ok(refused));
            Assert.Equal(message, JdBills.Text(refused));
        }
        // The refused stops leave the draft's line untouched.
        Assert.Equal(0, s.Scalar("SELECT SUM(StopTag) FROM PD_SellOrdDetail WHERE BillNo = 2"));
    }

    [Fact]
    public async Task BillLayoutSettings_SaveAddsThenUpdatesAndReadsBack()
    {
        var s = await JdBills.Open(app, "JS");
        Task<JsonElement> SaveIndex(object row) => s.PostExact("api/Bill/SaveBillIndexDefined", new { data = new { billIndexDefined = row } });
        Task<JsonElement> SaveDetail(params object[] rows) => s.PostExact("api/Bill/SaveBillDetailDefined", new { data = new { billDetailDefined = rows } });

        Assert.Equal("保存成功", JdBills.Text(await SaveIndex(new { BillNo = 7, BillType = 200, TaxtDefined1 = "a", TaxtDefined2 = "b" })));
        // Saving again for the same bill updates the row: TaxtDefined1 keeps "a" and only the
        // fields sent change.
        Assert.True(JdBills.Ok(await SaveIndex(new { BillNo = 7, BillType = 200, TaxtDefined2 = "B", DateDefined1 = "2024-01-02" })));
        var index = Assert.Single(JdBills.Rows(await s.Get("api/Bill/GetBillIndexDefined?billNo=7&billType=200")));
        Assert.Equal(("a", "B", "2024-01-02T00:00:00"), (index.GetProperty("TaxtDefined1").GetString(), index.GetProperty("TaxtDefined2").GetString(), index.GetProperty("DateDefined1").GetString()));
        Assert.Equal("未获取到更新字段", JdBills.Text(await SaveIndex(new { BillNo = 7, BillType = 200 })));
        // A BillNo of 0 counts as empty. Both faults are reported together.
        Assert.Equal("单据ID不能为空;单据类型不能为空;", JdBills.Text(await SaveIndex(new { BillNo = 0, TaxtDefined1 = "x" })));
        // This read uses '!' as its separator, where the save uses ';'.
        Assert.Equal("单据ID不能为空!单据类型不能为空!", JdBills.Text(await s.Get("api/Bill/GetBillIndexDefined?billNo=&billType=")));

        Assert.True(JdBills.Ok(await SaveDetail(new { BillNo = 7, BillType = 200, DetailID = 1, TaxtDefined1 = "x" }, new { BillNo = 7, BillType = 200, DetailID = 2, NumberDefined1 = 3 })));
        // The first row updates only TaxtDefined2 of DetailID 1. The second, with DetailType 1, is
        // a new row, which makes three.
        Assert.True(JdBills.Ok(await SaveDetail(new { BillNo = 7, BillType = 200, DetailID = 1, TaxtDefined2 = "y" }, new { BillNo = 7, BillType = 200, DetailID = 1, DetailType = 1, TaxtDefined1 = "z" })));
        // Only the two DetailType 0 rows come back, in DetailID order. The DetailType 1 row of
        // DetailID 1 is not among them.
        var details = JdBills.Rows(await s.Get("api/Bill/GetBillDetailDefined?billNo=7&billType=200&detailID=&detailType="));
        Assert.Equal(new[] { "1:x:y", "2::" }, details.Select(d => $"{d.GetProperty("DetailID")}:{d.GetProperty("TaxtDefined1").GetString()}:{d.GetProperty("TaxtDefined2").GetString()}"));
        var typed = Assert.Single(JdBills.Rows(await s.Get("api/Bill/GetBillDetailDefined?billNo=7&billType=200&detailID=1&detailType=1")));
        Assert.Equal("z", typed.GetProperty("TaxtDefined1").GetString());
        Assert.Equal("明细表2: 单据类型不能为空;单据明细ID不能为空;\n",
            JdBills.Text(await SaveDetail(new { BillNo = 7, BillType = 200, DetailID = 3, TaxtDefined1 = "w" }, new { BillNo = 7 })));
        // Errors are counted per row from 1. The whole batch is refused, so the count stays at the
        // three rows saved before.
        Assert.Equal(3, s.Scalar("SELECT COUNT(*) FROM SS_BillDetailDefined"));                                     // the valid first row is not saved either
    }

    [Fact]
    public async Task DraftAndPostedBills_ListDeleteAndReverse()
    {
        var s = await JdBills.Open(app, "JS");
        async Task<int> Receipt(string code, int posting, decimal total)
        {
            var r = await s.PostExact("api/Pay/PayRecBillAdd", new { data = new { IsPosting = posting, payRecList = Array.Empty<object>(), payRecBill = new {
                BillCode = code, BillDate = "2024-05-02", BTypeCode = "C01", ElyCode = "E01", CreatorNo = "E02", Total = total, payRecDetail = new[] { new { FinanceCode = "1001", Total = total } } } } });
            Assert.True(JdBills.Ok(r), JdBills.Text(r));
            return r.GetProperty("Data").GetInt32();
        }
        // Receipts are bill type 402. Posting 1 posts; 0 leaves a draft.
        int draft = await Receipt("SK-D", 0, 40), posted = await Receipt("SK-P", 1, 100);
        // Only the posted receipt of 100 reaches the customer balance. The draft of 40 does not.
        Assert.Equal(-100m, s.Scalar("SELECT QmAR FROM BD_ARAP WHERE BTypeID = 1"));

        // CreatorID 2 is Bob, who created both receipts. Only the draft is listed.
        var drafts = JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetQueryDraftBill", JdBills.ListParams + ",CreatorID,AuditStatus,OrderType1,OrderSeq1", ("UserID", 1), ("BeginDate", "2024-01-01"), ("CreatorID", "2"))));
        Assert.Equal(("SK-D", 402, "收款单", "Bob"), (drafts.Single().GetProperty("BillCode").GetString(), drafts[0].GetProperty("BillTypeID").GetInt32(),
            drafts[0].GetProperty("BillName").GetString(), drafts[0].GetProperty("CreatorName").GetString()));
        // Without the match flags, code and name match partly and ignore case ("acm" finds Acme).
        var postedRows = JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetQueryPostBill", JdBills.ListParams + ",OperatorID", ("UserID", 1), ("BeginDate", "2024-01-01"), ("BillCode", "SK"), ("FullName", "acm"))));
        Assert.Equal(("SK-P", 2, "Bob"), (postedRows.Single().GetProperty("BillCode").GetString(), postedRows[0].GetProperty("PosElyID").GetInt32(), postedRows[0].GetProperty("PosElyName").GetString()));
        // With BillCodeMatch 1, "SK" must equal the whole code, so nothing is found.
        Assert.Empty(JdBills.Rows(await s.Get(JdBills.Url("api/Bill/GetQueryPostBill", JdBills.ListParams + ",OperatorID", ("UserID", 1), ("BeginDate", "2024-01-01"), ("BillCode", "SK"), ("BillCodeMatch", 1)))));
        Assert.Equal("查询参数必须传入操作员ID", JdBills.Text(await s.Get(JdBills.Url("api/Bill/GetQueryDraftBill", JdBills.ListParams + ",CreatorID,AuditStatus,OrderType1,OrderSeq1"))));

        Assert.Equal("单据编号不能为空", JdBills.Text(await s.PostExact($"api/Bill/DeleteBusinessDraft?BillNo={draft}&BillCode=&BillTypeID=402&OperatorID=1", new { })));
        var refused = await s.PostExact($"api/Bill/DeleteBusinessDraft?BillNo={posted}&BillCode=SK-P&BillTypeID=402&OperatorID=1", new { });
        // The posted receipt is not a draft, so it cannot be deleted this way.
        Assert.StartsWith("草稿单据不存在：SK-P", JdBills.Text(refused));
        Assert.Equal("删除成功", JdBills.Text(await s.PostExact($"api/Bill/DeleteBusinessDraft?BillNo={draft}&BillCode=SK-D&BillTypeID=402&OperatorID=1", new { })));
        // The draft's head and detail are gone. The posted receipt's head and its one detail
        // remain.
        Assert.Equal(new object[] { 1, 1 }, s.Sql("SELECT COUNT(*), (SELECT COUNT(*) FROM MF_PayRecDetail) FROM MF_PayRecBill").Rows[0].ItemArray);

        Task<JsonElement> Red(int billNo, int type) => s.PostExact("api/Bill/BillRed", new { data = new { billNo, billTypeID = type, operatorID = 1, remark = "wrong customer" } });
        Assert.Equal("单据红冲成功", JdBills.Text(await Red(posted, 402)));
        // The reversal marks the bill red and stores the remark in Description.
        Assert.Equal(new object[] { 1, "wrong customer" }, s.Sql("SELECT Red, Description FROM MF_PayRecBill").Rows[0].ItemArray);
        Assert.Equal(0m, s.Scalar("SELECT QmAR FROM BD_ARAP WHERE BTypeID = 1"));
        Assert.Equal("单据红冲失败:单据已红冲", JdBills.Text(await Red(posted, 402)));
        // The draft was deleted above, so it no longer exists to reverse.
        Assert.Equal("单据红冲失败:单据不存在", JdBills.Text(await Red(draft, 402)));
    }

    [Fact]
    public async Task BillRed_PutsASoldBillsGoodsAndSerialsBackUnlessStockWouldGoNegative()
    {
        var s = await JdBills.Open(app, "JS");
        // XC-1 owes 50 less 10 paid, which is the balance of 40. XC-2 is a draft. The stock holds
        // 10 at 4 each.
        s.Sql(@"INSERT INTO PD_SellBill (BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,Red,IsDraft) VALUES ('XC-1','2024-05-05',1,2,1,1,50,0,10,1,0,0), ('XC-2','2024-05-05',1,2,1,1,9,0,0,1,0,1);
            INSERT INTO PD_SellDetail (BillNo,GoodsID,Ppt1ID,Ppt2ID,WhsID,WhsPtID,Qty,BSQty,GoodsCostTotal) VALUES (1,1,0,0,1,1,5,5,20), (2,1,0,0,1,1,1,1,4);
            INSERT INTO PD_SellSerial (Serial,BillDID) VALUES ('SN-1',1);
            INSERT INTO BD_Goods_Serial (GoodsID,WhsID,WhsPtID,Ppt1ID,Ppt2ID,Flag,Serial) VALUES (1,1,1,0,0,0,'SN-1');
            INSERT INTO PD_GoodsStock (WhsID,GoodsID,Qty,Price,Total) VALUES (1,1,10,4,40);
            INSERT INTO BD_ARAP (BTypeID, QmAR) VALUES (1, 40);
            INSERT INTO PD_SellRetBill (BillCode,BillDate,BTypeID,WhsID,Total,PayRecTotal,Red,IsDraft) VALUES ('XT-1','2024-05-06',1,2,30,0,0,0);
            INSERT INTO PD_SellRetDetail (BillNo,GoodsID,Ppt1ID,Ppt2ID,WhsID,WhsPtID,Qty,BSQty) VALUES (1,2,0,0,2,2,3,3)");
        Task<JsonElement> Red(int billNo, int type) => s.PostExact("api/Bill/BillRed", new { data = new { billNo, billTypeID = type, operatorID = 1, remark = "" } });

        Assert.Equal("单据红冲成功", JdBills.Text(await Red(1, 201)));
        // The stock gets back the 5 sold at their cost: 10 + 5 = 15 and 40 + 20 = 60.
        Assert.Equal(new object[] { 15m, 60m }, s.Sql("SELECT Qty, Total FROM PD_GoodsStock WHERE GoodsID = 1").Rows[0].ItemArray);
        // There was no position row before, so the reversal creates one with the 5 returned.
        Assert.Equal(5m, s.Scalar("SELECT Qty FROM PD_GoodsStock_Detail WHERE GoodsID = 1 AND WhsPtID = 1"));
        // The sold serial is flagged back into stock.
        Assert.Equal(1, s.Scalar("SELECT Flag FROM BD_Goods_Serial WHERE Serial = 'SN-1'"));
        Assert.Equal(0m, s.Scalar("SELECT QmAR FROM BD_ARAP"));                                                       // 50 owed less 10 paid, back out
        Assert.Equal(1, s.Scalar("SELECT Red FROM PD_SellBill WHERE BillNo = 1"));

        // Reversing the return would take 3 of G02 out of W02, which has no stock row, so it is
        // refused.
        Assert.Equal("单据红冲失败:库存数量不能为负：G02", JdBills.Text(await Red(1, 202)));                           // the returned goods are gone
        // A refused reversal changes neither the bill nor the balance.
        Assert.Equal(0, s.Scalar("SELECT Red FROM PD_SellRetBill"));
        Assert.Equal(0m, s.Scalar("SELECT QmAR FROM BD_ARAP"));
        Assert.Equal("单据红冲失败:草稿单据不能红冲", JdBills.Text(await Red(2, 201)));
        // Sales orders (type 200) cannot be reversed.
        Assert.Equal("单据红冲失败:该类型单据不能红冲", JdBills.Text(await Red(1, 200)));
        Assert.Equal("单据ID不能为空", JdBills.Text(await s.PostExact("api/Bill/BillRed", new { data = new { billNo = "", billTypeID = 201, operatorID = 1 } })));
    }
}
