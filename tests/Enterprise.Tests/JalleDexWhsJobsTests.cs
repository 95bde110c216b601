using System.Text.Json;
using Xunit;
using static Enterprise.Tests.JalleDexJobs;

namespace Enterprise.Tests;

/// <summary>Helpers of the JalleDex job tests.</summary>
internal static class JalleDexJobs
{
    /// <summary>One column of a successful query's rows, as text.</summary>
    internal static List<string> Column(JsonElement result, string name)
    {
        Assert.True(result.GetProperty("Success").GetBoolean(), result.GetProperty("Message").GetString());
        return result.GetProperty("Data").EnumerateArray().Select(r => r.GetProperty(name).ToString()).ToList();
    }

    /// <summary>POST with the body's member names exactly as written (the actions read them case-sensitively).</summary>
    internal static Task<JsonElement> PostExact(this JalleDexSession s, string url, object body) => s.Post(url, JsonSerializer.SerializeToElement(body));

    internal static void Ok(JsonElement r) => Assert.True(r.GetProperty("Success").GetBoolean(), r.GetProperty("Message").GetString());

    internal static void Refused(JsonElement r, string message)
    {
        Assert.False(r.GetProperty("Success").GetBoolean());
        Assert.Equal(message, r.GetProperty("Message").GetString());
    }
}

/// <summary>
/// JalleDex Web API warehouse and statistics jobs (api/Whs: GetWhs with the operator's warehouse limits,
/// GetWhsPosition, GetGoodsStockDetail; api/Statistical: GetStockSerial, GetCashBankTotal), each on its own
/// account set with rows put in through SQL.
/// </summary>
[Collection("apps")]
public class JalleDexWhsJobsTests
{
    private readonly AppHost app;

    public JalleDexWhsJobsTests(AppHost app) => this.app = app;

    /// <summary>Warehouses K01..K03 (WhsID 1..3), positions P1 (K01), P2 (K02) and goods G1, G2.</summary>
    private static void WarehousesAndGoods(JalleDexSession s)
    {
        s.Sql(@"INSERT INTO BD_Whs (WhsNO, WhsName, Stt, IsDefaultWhs) VALUES ('K01', 'Main store', 1, 1);
                INSERT INTO BD_Whs (WhsNO, WhsName, Stt, IsDefaultWhs) VALUES ('K02', 'North store', 1, 0);
                INSERT INTO BD_Whs (WhsNO, WhsName, Stt, IsDefaultWhs) VALUES ('K03', 'South store', 1, 0);
                INSERT INTO BD_Whs_Position (WhsPtNO, WhsPtName, WhsID, WhsPtType, Stt) VALUES ('P1', 'Shelf A', 1, 0, 1);
                INSERT INTO BD_Whs_Position (WhsPtNO, WhsPtName, WhsID, WhsPtType, Stt) VALUES ('P2', 'Shelf B', 2, 1, 1);
                INSERT INTO BD_Goods (GoodsNo, GoodsName, GoodsTypeID, Stt) VALUES ('G1', 'Bolt', 1, 1);
                INSERT INTO BD_Goods (GoodsNo, GoodsName, GoodsTypeID, Stt) VALUES ('G2', 'Nut', 1, 1);
                INSERT INTO BD_Goods_Ppt1 (PptNO, Value) VALUES ('C1', 'Red');
                INSERT INTO BD_Goods_Ppt2 (PptNO, Value) VALUES ('S1', 'Large')");
    }

    [Fact]
    public async Task GetWhs_OperatorWithLimitedRoleSeesOnlyItsWarehouses()
    {
        var s = await JalleDexSession.Open(app, "JW");
        WarehousesAndGoods(s);
        // Operator 7: role 1 limits warehouses (WhsLimitTag 1) to K02 and K03; a Flag 1 row grants nothing.
        // Operator 8: role 2 does not limit (WhsLimitTag 2). Operator 9 has no role.
        s.Sql(@"INSERT INTO SS_Role (RoleName, WhsLimitTag) VALUES ('Limited', 1);
                INSERT INTO SS_Role (RoleName, WhsLimitTag) VALUES ('All', 2);
                INSERT INTO SS_Oper_Role (OperID, RoleID) VALUES (7, 1);
                INSERT INTO SS_Oper_Role (OperID, RoleID) VALUES (8, 2);
                INSERT INTO SS_Whs_Jur (RoleID, WhsID, Flag) VALUES (1, 2, 0);
                INSERT INTO SS_Whs_Jur (RoleID, WhsID, Flag) VALUES (1, 3, 0);
                INSERT INTO SS_Whs_Jur (RoleID, WhsID, Flag) VALUES (1, 1, 1)");
        string Url(int op, string name = "") => $"api/Whs/GetWhs?whsNO=&whsName={name}&pageIndex=1&pageSize=10&operatorID={op}";

        Assert.Equal(new[] { "K02", "K03" }, Column(await s.Get(Url(7)), "WhsNO").OrderBy(n => n));
        Assert.Equal(new[] { "K03" }, Column(await s.Get(Url(7, "South")), "WhsNO"));
        Assert.Empty(Column(await s.Get(Url(7, "Main")), "WhsNO"));
        Assert.Equal(new[] { "K01", "K02", "K03" }, Column(await s.Get(Url(8)), "WhsNO").OrderBy(n => n));
        Assert.Equal(new[] { "K01", "K02", "K03" }, Column(await s.Get(Url(9)), "WhsNO").OrderBy(n => n));
    }

    [Fact]
    public async Task GetWhsPosition_JoinsItsWarehouseAndFiltersByEitherSide()
    {
        var s = await JalleDexSession.Open(app, "JW");
        WarehousesAndGoods(s);
        const string url = "api/Whs/GetWhsPosition?WhsPtNO={0}&WhsPtName={1}&WhsNO={2}&WhsName={3}";

        var all = await s.Get(string.Format(url, "", "", "", ""));
        Assert.Equal(new[] { "P1", "P2" }, Column(all, "WhsPtNO").OrderBy(n => n));
        var p2 = all.GetProperty("Data").EnumerateArray().Single(r => r.GetProperty("WhsPtNO").GetString() == "P2");
        Assert.Equal("K02", p2.GetProperty("WhsNO").GetString());
        Assert.Equal("North store", p2.GetProperty("WhsName").GetString());
        Assert.Equal(1, p2.GetProperty("WhsPtType").GetInt32());

        Assert.Equal(new[] { "P1" }, Column(await s.Get(string.Format(url, "", "", "K01", "")), "WhsPtNO"));
        Assert.Equal(new[] { "P2" }, Column(await s.Get(string.Format(url, "", "Shelf B", "", "store")), "WhsPtNO"));
        Assert.Single(Column(await s.Get(string.Format(url, "", "", "", "") + "&pageIndex=2&pageSize=1"), "WhsPtNO"));
    }

    [Fact]
    public async Task GetGoodsStockDetail_ListsStockRowsOfTheGivenWarehousesPositionsAndGoods()
    {
        var s = await JalleDexSession.Open(app, "JW");
        WarehousesAndGoods(s);
        // Stock 1: G1 in K01 at price 2, stock 2: G1 in K02 at price 3, stock 3: G2 in K01.
        // The last detail row names position 99, which does not exist: the inner join leaves it out.
        s.Sql(@"INSERT INTO PD_GoodsStock (WhsID, GoodsID, Qty, Price, Total) VALUES (1, 1, 5, 2, 10);
                INSERT INTO PD_GoodsStock (WhsID, GoodsID, Qty, Price, Total) VALUES (2, 1, 7, 3, 21);
                INSERT INTO PD_GoodsStock (WhsID, GoodsID, Qty, Price, Total) VALUES (1, 2, 1, 4, 4);
                INSERT INTO PD_GoodsStock_Detail (StockID, WhsPtID, GoodsID, Ppt1ID, Ppt2ID, Qty, CostPrice, BatchNumber) VALUES (1, 1, 1, 1, 0, 5, 2, 'B1');
                INSERT INTO PD_GoodsStock_Detail (StockID, WhsPtID, GoodsID, Ppt1ID, Ppt2ID, Qty, CostPrice, BatchNumber) VALUES (2, 2, 1, 0, 1, 7, 3, 'B2');
                INSERT INTO PD_GoodsStock_Detail (StockID, WhsPtID, GoodsID, Ppt1ID, Ppt2ID, Qty, CostPrice, BatchNumber) VALUES (3, 1, 2, 0, 0, 1, 4, 'B3');
                INSERT INTO PD_GoodsStock_Detail (StockID, WhsPtID, GoodsID, Ppt1ID, Ppt2ID, Qty, CostPrice, BatchNumber) VALUES (3, 99, 2, 0, 0, 9, 4, 'B4')");
        const string url = "api/Whs/GetGoodsStockDetail?WhsID={0}&WhsPtID={1}&GoodsID={2}";

        var g1 = await s.Get(string.Format(url, "1,2", "", "1"));
        Assert.Equal(new[] { "B1", "B2" }, Column(g1, "BatchNumber").OrderBy(n => n));
        var rows = g1.GetProperty("Data").EnumerateArray().OrderBy(r => r.GetProperty("BatchNumber").GetString()).ToList();
        Assert.Equal(("K01", "P1", 5m, 2m, "Red"), (rows[0].GetProperty("WhsNO").GetString(), rows[0].GetProperty("WhsPtNO").GetString(),
            rows[0].GetProperty("Qty").GetDecimal(), rows[0].GetProperty("Price").GetDecimal(), rows[0].GetProperty("Value1").GetString()));
        Assert.Equal(JsonValueKind.Null, rows[0].GetProperty("Value2").ValueKind);
        Assert.Equal(("K02", "Large", 3m), (rows[1].GetProperty("WhsNO").GetString(), rows[1].GetProperty("Value2").GetString(), rows[1].GetProperty("Price").GetDecimal()));

        Assert.Equal(new[] { "B1", "B3" }, Column(await s.Get(string.Format(url, "", "1", "")), "BatchNumber").OrderBy(n => n));
        Assert.Equal(new[] { "B1", "B2", "B3" }, Column(await s.Get(string.Format(url, "", "", "")), "BatchNumber").OrderBy(n => n));
        Assert.Equal(2, Column(await s.Get(string.Format(url, "", "", "") + "&pageIndex=1&pageSize=2"), "BatchNumber").Count);
    }

    [Fact]
    public async Task GetStockSerial_CountsSerialsWithBothPropertiesByGoodsWarehouseBatchAndSerial()
    {
        var s = await JalleDexSession.Open(app, "JW");
        WarehousesAndGoods(s);
        // The last serial has no size (Ppt2ID 0): the count's inner joins leave it out.
        s.Sql(@"INSERT INTO BD_Goods_Serial (GoodsID, WhsID, WhsPtID, Ppt1ID, Ppt2ID, Serial, BatchNumber) VALUES (1, 1, 1, 1, 1, 'SN-001', 'B1');
                INSERT INTO BD_Goods_Serial (GoodsID, WhsID, WhsPtID, Ppt1ID, Ppt2ID, Serial, BatchNumber) VALUES (1, 2, 2, 1, 1, 'SN-002', 'B1');
                INSERT INTO BD_Goods_Serial (GoodsID, WhsID, WhsPtID, Ppt1ID, Ppt2ID, Serial, BatchNumber) VALUES (2, 1, 1, 1, 1, 'XN-003', 'B2');
                INSERT INTO BD_Goods_Serial (GoodsID, WhsID, WhsPtID, Ppt1ID, Ppt2ID, Serial, BatchNumber) VALUES (1, 1, 1, 1, 0, 'SN-004', 'B1')");
        async Task<int> Count(string query) => (await s.Get("api/Statistical/GetStockSerial?" + query)).GetProperty("Data").GetInt32();

        Assert.Equal(3, await Count("GoodsID=&WhsID=&BatchNumber=&Serial="));
        Assert.Equal(2, await Count("GoodsID=1&WhsID=&BatchNumber=&Serial="));
        Assert.Equal(1, await Count("GoodsID=1&WhsID=2&BatchNumber=&Serial="));
        Assert.Equal(2, await Count("GoodsID=&WhsID=&BatchNumber=B1&Serial="));
        Assert.Equal(2, await Count("GoodsID=&WhsID=&BatchNumber=&Serial=SN"));
    }

    [Fact]
    public async Task GetCashBankTotal_NetsReceiptsAndPaymentsOfEachAccountAndItsSubAccounts()
    {
        var s = await JalleDexSession.Open(app, "JW");
        // 1: cash and bank (0001); 2: cash, 3: bank with sub-account 4; 5 is outside the cash/bank paths.
        s.Sql(@"INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, ParID, Stt) VALUES ('0001', 'Cash and bank', '00001', 0, 1);
                INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, ParID, Stt) VALUES ('1001', 'Cash', '0000100001', 1, 1);
                INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, ParID, Stt) VALUES ('1002', 'Bank', '0000100002', 1, 1);
                INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, ParID, Stt) VALUES ('100201', 'Bank A', '000010000200001', 3, 1);
                INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, ParID, Stt) VALUES ('2001', 'Payables', '0000100009', 1, 1)");
        // Receipts (402) of 500 to cash and 300 to bank A, a payment (401) of 120 from cash, a draft receipt of 999.
        foreach (var (type, draft, finance, total) in new[] { (402, 0, 2, 500), (401, 0, 2, 120), (402, 0, 4, 300), (402, 1, 2, 999), (402, 0, 5, 50) })
            s.Sql("INSERT INTO MF_PayRecBill (BillTypeID, IsDraft) VALUES (@t, @d); INSERT INTO MF_PayRecDetail (BillNo, FinanceID, Total) VALUES (SCOPE_IDENTITY(), @f, @v)",
                ("@t", type), ("@d", draft), ("@f", finance), ("@v", total));

        var top = (await s.Get("api/Statistical/GetCashBankTotal?financeId=")).GetProperty("Data");
        Assert.Equal("680.00", top.GetProperty("TotalPrice").GetString());
        var totals = top.GetProperty("Rows").EnumerateArray().ToDictionary(r => r.GetProperty("FinanceNO").GetString(), r => r.GetProperty("Total").GetDecimal());
        Assert.Equal(new Dictionary<string, decimal> { ["1001"] = 380, ["1002"] = 300 }, totals);

        var bank = (await s.Get("api/Statistical/GetCashBankTotal?financeId=3")).GetProperty("Data");
        Assert.Equal("300.00", bank.GetProperty("TotalPrice").GetString());
        Assert.Equal("100201", bank.GetProperty("Rows")[0].GetProperty("FinanceNO").GetString());
    }
}
