using System.Data;
using System.Text.Json;
using Xunit;
using static Enterprise.Tests.JalleDexJobs;

namespace Enterprise.Tests;

/// <summary>
/// JalleDex warehouse bill jobs (api/Whs): goods in and out, loss and overflow, transfers and stock counts, added with
/// their lines and serial numbers, posted, and read back with their details and serial numbers. Rows as in JpBills.
/// </summary>
[Collection("apps")]
public class JalleDexWhsBillJobsTests
{
    private const string InOutList = "pageIndex,pageSize,BillCode,BillStartDate,BillEndDate,BTypeID,IsDraft,Red,CreateStartTime,CreateEndTime";
    private const string LossList = "pageIndex,pageSize,BillCode,BillStartDate,BillEndDate,IsDraft,Red,CreateStartTime,CreateEndTime";
    private readonly AppHost app;

    public JalleDexWhsBillJobsTests(AppHost app) => this.app = app;

    /// <summary>In W1 (position 1): 5 G1 at 10 and the G2 serial number SN-9 at 40.</summary>
    private static void Stock(JalleDexSession s) => s.Sql(@"INSERT INTO PD_GoodsStock (WhsID, GoodsID, Qty, Price, Total) VALUES (1, 1, 5, 10, 50), (1, 2, 1, 40, 40);
        INSERT INTO PD_GoodsStock_Detail (StockID, WhsPtID, GoodsID, Qty, CostPrice) VALUES (1, 1, 1, 5, 10), (2, 1, 2, 1, 40);
        INSERT INTO BD_Goods_Serial (GoodsID, WhsID, WhsPtID, Ppt1ID, Ppt2ID, Flag, Serial, CostPrice, Remark) VALUES (2, 1, 1, 0, 0, 1, 'SN-9', 40, 'boxed')");

    private static Dictionary<string, object> Line(string serialMember, string goods, decimal qty, decimal cost, params string[] serials) => new()
    {
        ["GoodsNo"] = goods, ["Qty"] = qty, ["BSQty"] = qty, ["Price"] = cost, ["CostPrice"] = cost, ["GoodsCostTotal"] = qty * cost, [serialMember] = JpBills.Serials(serials)
    };

    private static Dictionary<string, object> Bill(string code, string lineMember, params Dictionary<string, object>[] lines) =>
        JpBills.Head(code, lineMember, lines, ("Total", "GoodsCostTotal")).With(("BTypeCode", "S1"));

    private static Dictionary<string, object> Io(string goods, decimal qty, decimal cost, params string[] serials) => Line("InOutWhsSerial", goods, qty, cost, serials);
    private static Dictionary<string, object> Ls(string goods, decimal qty, decimal cost, params string[] serials) => Line("LossSpillSerial", goods, qty, cost, serials);

    private static string Stocks(JalleDexSession s) => string.Join(",", s.Sql("SELECT WhsID, GoodsID, Qty FROM PD_GoodsStock WHERE Qty <> 0 ORDER BY WhsID, GoodsID").Rows
        .Cast<DataRow>().Select(r => $"W{r[0]}G{r[1]}:{JpBills.Dec(r[2]):0}"));

    private static string Serial(JalleDexSession s, string serial) =>
        string.Join(":", JpBills.Row(s, "SELECT Flag, WhsID, WhsPtID FROM BD_Goods_Serial WHERE Serial = @s", ("@s", serial)).ItemArray);

    /// <summary>The bill listed by its query with its lines (goods:position:base quantity), its detail query and its serial query.</summary>
    private static async Task<string> ReadBack(JalleDexSession s, string list, string names, string details, string serials, string code)
    {
        var bill = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url(list, names, ("BillCode", code)))));
        long no = bill.GetProperty("BillNo").GetInt64();
        string Lines(IEnumerable<JsonElement> rows) => string.Join(",", rows.Select(d => $"{JpBills.Str(d, "GoodsNo")}:{JpBills.Str(d, "WhsPtNO")}:{d.GetProperty("BSQty").GetDecimal():0}"));
        string lines = Lines(bill.GetProperty("Detail").EnumerateArray());
        Assert.Equal(lines, Lines(JdBills.Rows(await s.Get($"{details}?billNo={no}"))));
        var numbers = JdBills.Rows(await s.Get($"{serials}?BillCode=&BillNo={no}&Serial="));
        return $"{JpBills.Str(bill, "WhsNO")} {JpBills.Str(bill, "Ely1Name")} {lines} " + string.Join(",", numbers.Select(x => $"{JpBills.Str(x, "Serial")}@{x.GetProperty("CostPrice").GetDecimal():0}"));
    }

    [Fact]
    public async Task InWhsBillAdd_PostedBillPutsGoodsInStock_AndItsQueriesReturnIt()
    {
        var s = await JpBills.Open(app, "JW");
        var r = await JpBills.Post(s, "api/Whs/InWhsBillAdd", "InWhsBill", Bill("IN-1", "InOutWhsDetail", Io("G1", 3, 10), Io("G2", 1, 50, "SN-IN")), 1);
        JpBills.Saved(r, "过账成功");

        Assert.Equal("303|1|False|80.0000", string.Join("|", JpBills.Row(s, "SELECT BillTypeID, BTypeID, IsDraft, Total FROM PD_InOutWhsBill").ItemArray));
        Assert.Equal("303|50.0000", string.Join("|", JpBills.Row(s, "SELECT BillTypeID, CostPrice FROM PD_InOutWhsSerial WHERE Serial = 'SN-IN'").ItemArray));
        Assert.Equal("W1G1:3,W1G2:1", Stocks(s));
        Assert.Equal("1:1:1", Serial(s, "SN-IN"));
        Assert.Equal("W1 Ann G1:P1:3,G2:P1:1 SN-IN@50", await ReadBack(s, "api/Whs/GetInWhsBill", InOutList, "api/Whs/GetInDetails", "api/Whs/GetInSerial", "IN-1"));
        Assert.Empty(JdBills.Rows(await s.Get(JdBills.Url("api/Whs/GetOutWhsBill", InOutList))));
    }

    [Fact]
    public async Task OutWhsBillAdd_TakesGoodsAndSerialsOutOfStock_AndRefusesWhatIsNotThere()
    {
        var s = await JpBills.Open(app, "JW");
        Stock(s);
        JpBills.Saved(await JpBills.Post(s, "api/Whs/OutWhsBillAdd", "OutWhsBill", Bill("OUT-1", "InOutWhsDetail", Io("G1", 2, 10), Io("G2", 1, 40, "SN-9")), 1), "过账成功");

        Assert.Equal("304|40.0000|boxed", string.Join("|", JpBills.Row(s, "SELECT BillTypeID, CostPrice, Remark FROM PD_InOutWhsSerial").ItemArray));
        Assert.Equal("W1G1:3", Stocks(s));
        Assert.Equal("0:1:1", Serial(s, "SN-9"));
        Assert.Equal("W1 Ann G1:P1:2,G2:P1:1 SN-9@40", await ReadBack(s, "api/Whs/GetOutWhsBill", InOutList, "api/Whs/GetOutDetails", "api/Whs/GetOutSerial", "OUT-1"));

        Refused(await JpBills.Post(s, "api/Whs/OutWhsBillAdd", "OutWhsBill", Bill("OUT-2", "InOutWhsDetail", Io("G2", 1, 40, "SN-9"))),
            "主表:其他出库单序列号【SN-9】:当前所传入的序列号【SN-9】，在序列号库里不存在，请确认仓库、货位、商品维度是否准确;");
        Refused(await JpBills.Post(s, "api/Whs/OutWhsBillAdd", "OutWhsBill", Bill("OUT-2", "InOutWhsDetail", Io("G1", 1, 10).With(("BatchNumber", "B9")))),
            "主表:明细表商品编号【G1】:所传入的批号、生产日期、有效期至在系统库存里未找到相关的记录;");
        // More than is in stock: the bill is saved, but posting it is refused and it stays a draft.
        var r = await JpBills.Post(s, "api/Whs/OutWhsBillAdd", "OutWhsBill", Bill("OUT-3", "InOutWhsDetail", Io("G1", 4, 10)), 1);
        Refused(r, "过账失败:库存数量不能为负");
        Assert.True((bool)JpBills.Row(s, "SELECT IsDraft FROM PD_InOutWhsBill WHERE BillNo = @n", ("@n", r.GetProperty("Data").GetInt64()))["IsDraft"]);
        Assert.Equal("W1G1:3", Stocks(s));
    }

    [Fact]
    public async Task LossSpillBillAdd_WritesOffStock_AndItsQueriesReturnIt()
    {
        var s = await JpBills.Open(app, "JW");
        Stock(s);
        JpBills.Saved(await JpBills.Post(s, "api/Whs/LossSpillBillAdd", "LossSpillBill", Bill("LS-1", "LossSpillDetail", Ls("G1", 1, 10), Ls("G2", 1, 40, "SN-9")), 1), "过账成功");

        Assert.Equal("305|0|1|False|50.0000", string.Join("|", JpBills.Row(s, "SELECT BillTypeID, StockBillNo, InPutPrice, IsDraft, Total FROM PD_LossSpillBill").ItemArray));
        Assert.Equal("W1G1:4", Stocks(s));
        Assert.Equal("0:1:1", Serial(s, "SN-9"));
        Assert.Equal("W1 Ann G1:P1:1,G2:P1:1 SN-9@40", await ReadBack(s, "api/Whs/GetLossSpillBill", LossList, "api/Whs/GetLossSpillDetails", "api/Whs/GetLossSpillSerial", "LS-1"));
        Assert.Empty(JdBills.Rows(await s.Get(JdBills.Url("api/Whs/GetOverFlowBill", LossList))));
        Refused(await JpBills.Post(s, "api/Whs/LossSpillBillAdd", "LossSpillBill", Bill("LS-2", "LossSpillDetail", Ls("G1", 1, 10)).With(("Total", 12), ("BillQty", 0))),
            "主表:数量合计不能为空或为0;折前金额合计与明细表折前金额合计不一致;");
    }

    [Fact]
    public async Task OverFlowBillAdd_AddsFoundStock_AndItsQueriesReturnIt()
    {
        var s = await JpBills.Open(app, "JW");
        Stock(s);
        JpBills.Saved(await JpBills.Post(s, "api/Whs/OverFlowBillAdd", "OverFlowBill", Bill("OF-1", "LossSpillDetail", Ls("G1", 2, 10), Ls("G2", 1, 30, "SN-NEW")), 1), "过账成功");

        Assert.Equal("306|False|50.0000", string.Join("|", JpBills.Row(s, "SELECT BillTypeID, IsDraft, Total FROM PD_LossSpillBill").ItemArray));
        Assert.Equal("W1G1:7,W1G2:2", Stocks(s));
        Assert.Equal("1:1:1", Serial(s, "SN-NEW"));
        Assert.Equal("W1 Ann G1:P1:2,G2:P1:1 SN-NEW@30", await ReadBack(s, "api/Whs/GetOverFlowBill", LossList, "api/Whs/GetOverFlowDetails", "api/Whs/GetOverFlowSerial", "OF-1"));
        Assert.Empty(JdBills.Rows(await s.Get(JdBills.Url("api/Whs/GetLossSpillBill", LossList))));
        Refused(await JpBills.Post(s, "api/Whs/OverFlowBillAdd", "OverFlowBill", Bill("OF-2", "LossSpillDetail", Ls("G2", 1, 30, "SN-9"))),
            "主表:报溢单序列号【SN-9】:当前所传入的序列号【SN-9】，在序列号库里已经是在库状态，不能再次入库，请确认仓库、货位、商品维度是否准确;");
    }

    [Fact]
    public async Task AllotBillAdd_ListsDraftTransfers_AndPostingMovesGoodsAndSerials()
    {
        var s = await JpBills.Open(app, "JW");
        Stock(s);
        Dictionary<string, object> Al(string goods, decimal qty, params string[] serials) =>
            Line("AllotSerial", goods, qty, 10, serials).With(("AllotTotal", qty * 10));
        Dictionary<string, object> Allot(string code, params Dictionary<string, object>[] lines) =>
            JpBills.Head(code, "AllotDetail", lines, ("Total", "AllotTotal")).With(("OutWhsCode", "W1"), ("InWhsCode", "W2"));
        const string names = "pageIndex,pageSize,BillType,BillCode,BillStartDate,BillEndDate,IsDraft,Red,PostStartTime,PostEndTime,CreateStartTime,CreateEndTime";

        JpBills.Saved(await JpBills.Post(s, "api/Whs/AllotBillAdd", "AllotBill", Allot("AL-1", Al("G1", 2))));
        var draft = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Whs/GetAllotBill", names, ("BillType", 0), ("IsDraft", "1")))));
        var line = draft.GetProperty("Detail")[0];
        Assert.Equal("AL-1 W1>W2 Ann G1 W1>W2 20", $"{JpBills.Str(draft, "BillCode")} {JpBills.Str(draft, "WhsNO1")}>{JpBills.Str(draft, "WhsNO2")} {JpBills.Str(draft, "ElyName1")} "
            + $"{JpBills.Str(line, "GoodsNo")} {JpBills.Str(line, "OutWhsNO")}>{JpBills.Str(line, "InWhsNO")} {line.GetProperty("AllotTotal").GetDecimal():0}");
        Assert.Equal("W1G1:5,W1G2:1", Stocks(s));
        Refused(await s.Get(JdBills.Url("api/Whs/GetAllotBill", names)), "查询参数必须传入单据类型");

        JpBills.Saved(await JpBills.Post(s, "api/Whs/AllotBillAdd", "AllotBill", Allot("AL-2", Al("G1", 1), Al("G2", 1, "SN-9")), 1), "过账成功");
        Assert.Equal("W1G1:4,W2G1:1,W2G2:1", Stocks(s));
        Assert.Equal("1:2:2", Serial(s, "SN-9"));
        Assert.Equal("301|SN-9|40.0000|40.0000|boxed", string.Join("|", JpBills.Row(s, "SELECT BillTypeID, Serial, CostPrice, AllotPrice, Remark FROM PD_AllotSerial").ItemArray));
        var posted = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Whs/GetAllotBill", names, ("BillType", 0), ("IsDraft", "0")))));
        Assert.Equal(("AL-2", "Ann"), (JpBills.Str(posted, "BillCode"), JpBills.Str(posted, "ElyName3")));

        Refused(await JpBills.Post(s, "api/Whs/AllotBillAdd", "AllotBill", Allot("AL-3", Al("G1", 0)).With(("InWhsCode", "W9"), ("BillQty", 1))),
            "主表:调入仓库不存在;数量合计与明细表的数量合计不一致;明细表商品编号【G1】:数量不能为空或小于等于0;基本数量不能为空或为0;");
        Refused(await JpBills.Post(s, "api/Whs/AllotBillAdd", "AllotBill", Allot("AL-3", Al("G2", 1, "SN-9"))),
            "主表:调拨单序列号【SN-9】:在序列号库里不存在，请确认仓库、货位、商品维度是否准确;");
    }

    [Fact]
    public async Task StockBillAdd_SavesCountsPerWarehouse_ThatGetStockBillFiltersByWarehouse()
    {
        var s = await JpBills.Open(app, "JW");
        s.Sql("UPDATE BD_Goods SET CostMethod = 1 WHERE GoodsNo = 'G2'");
        Dictionary<string, object> Count(string goods, string whs, decimal stock, decimal check, params string[] serials) => new()
        {
            ["GoodsNo"] = goods, ["WhsNO"] = whs, ["StockQty"] = stock, ["CheckQty"] = check, ["CostPrice"] = 10, ["StockSerial"] = JpBills.Serials(serials)
        };
        Task<JsonElement> Add(string code, string whs, string ely, params Dictionary<string, object>[] lines) =>
            JpBills.Post(s, "api/Whs/StockBillAdd", "StockBill", new Dictionary<string, object> { ["BillCode"] = code, ["BillDate"] = "2024-03-01", ["WhsNO"] = whs,
                ["ElyCode"] = ely, ["CreatorNo"] = "E1", ["StockDetail"] = lines });

        var r = await Add("ST-1", "W1", "E1", Count("G1", "W1", 5, 3), Count("G2", "W1", 1, 2, "SN-A", "SN-B"));
        JpBills.Saved(r);
        JpBills.Saved(await Add("ST-2", "W2", "E1", Count("G1", "W2", 0, 4)));
        Assert.Equal("-2.0000|10,1.0000|0", string.Join(",", s.Sql("SELECT PLQty, CostPrice FROM PD_StockDetail WHERE BillNo = 1 ORDER BY DID").Rows
            .Cast<DataRow>().Select(x => $"{x[0]}|{JpBills.Dec(x[1]):0}")));
        Assert.Equal("SN-A:0,SN-B:0", string.Join(",", s.Sql("SELECT Serial, CostPrice FROM PD_StockSerial WHERE BillDID = 2 ORDER BY ID").Rows.Cast<DataRow>().Select(x => $"{x[0]}:{JpBills.Dec(x[1]):0}")));

        async Task<string> Codes(string whs) => string.Join(",", JdBills.Rows(await s.Get(JdBills.Url("api/Whs/GetStockBill",
            "pageIndex,pageSize,BillCode,BillStartDate,BillEndDate,WhsID,CreateStartTime,CreateEndTime", ("WhsID", whs), ("SortingWay", "BillCode ASC")))).Select(b => JpBills.Str(b, "BillCode")));
        Assert.Equal(("ST-2", "ST-1,ST-2", ""), (await Codes("2"), await Codes("1,2"), await Codes("12")));
        var bill = JdBills.Rows(await s.Get(JdBills.Url("api/Whs/GetStockBill", "pageIndex,pageSize,BillCode,BillStartDate,BillEndDate,WhsID,CreateStartTime,CreateEndTime", ("BillCode", "ST-1"))))[0];
        string Lines(IEnumerable<JsonElement> rows) => string.Join(",", rows.Select(d => $"{JpBills.Str(d, "GoodsNo")}:{JpBills.Str(d, "WhsPtNO")}:{d.GetProperty("PLQty").GetDecimal():0}"));
        Assert.Equal("G1:P1:-2,G2:P1:1", Lines(bill.GetProperty("Detail").EnumerateArray()));
        Assert.Equal("G1:P1:-2,G2:P1:1", Lines(JdBills.Rows(await s.Get($"api/Whs/GetStockBillDetails?billNo={r.GetProperty("Data").GetInt64()}"))));

        Refused(await Add("ST-1", "W9", null, Count("G1", "W1", 1, 1)), "主表:单据编号已存在;盘点仓库不存在;未获取到部门;经手人不能为空;明细表商品编号【G1】:盘点单明细仓库必须与主表仓库一致;");
    }

    [Fact]
    public async Task InWhsBillAdd_RefusesMissingAndInconsistentData_AndKeepsLinesInTheBillsWarehouse()
    {
        var s = await JpBills.Open(app, "JW");
        Task<JsonElement> In(Dictionary<string, object> bill) => JpBills.Post(s, "api/Whs/InWhsBillAdd", "InWhsBill", bill);
        Refused(await In(Bill("IN-E", "InOutWhsDetail", Io("G1", 1, 10)).With(("ElyCode", null), ("WhsNO", null), ("CreatorNo", "E2"))),
            "主表:经手人不能为空;未获取到部门;出库仓库不能为空;制单人不存在;");
        Refused(await In(Bill("IN-E", "InOutWhsDetail", Io("GX", 1, 10))), "主表:明细表商品编号【GX】:商品不存在;单位不存在;");
        Refused(await In(Bill("IN-E", "InOutWhsDetail", Io("G1", 2, 10).With(("GoodsCostTotal", 25)))),
            "主表:明细表商品编号【G1】:数量*成本单价与成本金额的差值超过约定的±0.5;数量*单价与金额的差值超过约定的±0.5;");
        var noQty = await In(Bill("IN-E", "InOutWhsDetail", Io("G1", 1, 10).With(("Qty", null), ("BSQty", null))));
        Assert.Contains("数量不能为空或为0;基本数量不能为空或为0;", JpBills.Str(noQty, "Message"));
        Refused(await In(Bill("IN-E", "InOutWhsDetail", Io("G2", 2, 10, "SN-1"), Io("G1", 1, 10, "SN-2"))),
            "主表:序列号商品的序列号个数与基本数量不等商品编号为【G1】的商品不是序列号商品，不能有序列号;");
        var other = Bill("IN-2", "InOutWhsDetail", Io("G1", 1, 10).With(("WhsNO", "W2")));
        Refused(await In(other), "主表:明细表商品编号【G1】:其他入库单未启用多仓库业务，明细仓库必须与主表仓库一致;");
        Assert.Equal(0L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM PD_InOutWhsBill")));

        // With several warehouses allowed on the bill, the line keeps its own warehouse and that warehouse's position.
        s.Sql("INSERT INTO SS_BillMultiWhsSet (BillTypeID, IsUseMultiWhs) VALUES (303, 1)");
        Refused(await In(Bill("IN-3", "InOutWhsDetail", Io("G1", 1, 10).With(("WhsNO", "W9")))), "主表:明细表商品编号【G1】:仓库不存在;");
        JpBills.Saved(await In(other));
        Assert.Equal("1|2|2", string.Join("|", JpBills.Row(s, "SELECT b.WhsID, d.WhsID, d.WhsPtID FROM PD_InOutWhsBill b JOIN PD_InOutWhsDetail d ON d.BillNo = b.BillNo").ItemArray));

        // Goods kept by production date: a line without an end date expires its valid days after the production date.
        s.Sql("UPDATE BD_Goods SET DateType = 2, ValidDays = 30 WHERE GoodsNo = 'G1'");
        JpBills.Saved(await In(Bill("IN-4", "InOutWhsDetail", Io("G1", 1, 10).With(("ProductDate", "2026-01-01")))));
        Assert.Equal("2026-01-31", s.Scalar("SELECT d.EndDate FROM PD_InOutWhsBill b JOIN PD_InOutWhsDetail d ON d.BillNo = b.BillNo WHERE b.BillCode = 'IN-4'"));
    }
}
