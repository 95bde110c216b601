using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Rows and calls shared by the D9App phone report tests: each test makes an account set of its own (ZT_D9Rep + 8 hex
/// digits, listed in D9Master.D9AccountList), fills it through SQL and calls D9PhoneReportClass through /D9Phone/Call.
/// </summary>
public abstract class D9ReportTestBase
{
    protected readonly AppHost host;

    protected D9ReportTestBase(AppHost host) => this.host = host;

    /// <summary>The past month the fixed-date bills fall in.</summary>
    protected const string Month = "2020-03";

    /// <summary>
    /// A new account set with three phone users, warehouses, goods, employees and customers:
    /// L1 admin (operator 7, sees every user's sales), L2 (operator 8, a role that may see warehouse K1, customer C1 and
    /// the finance accounts of SS_Finance_Jur only), L3 (operator 9, LookAllUserSaleData 0: its own bills only).
    /// Warehouses K1 (1), K2 (2) of type 00001. Goods types 饮料 00001 with children 碳酸 0000100001 and 果汁 0000100002;
    /// goods G1 可乐 (1: 瓶, 箱 = 12 瓶, cost method 1), G2 雪碧 (2: 瓶, cost method 2), G3 冰茶 (3), all 碳酸.
    /// Employees E1 张三 (1), E2 李四 (2). Customer types 客户 00001 with child 批发 0000100001 holding C1 甲公司 (1),
    /// C2 乙公司 (2), C3 丙公司 (3).
    /// </summary>
    protected string NewAccountSet()
    {
        string id = Guid.NewGuid().ToString("N")[..8], db = "ZT_D9Rep" + id;
        host.Sql("D9Master", "INSERT INTO D9AccountList(UserCode,FullName,DbName,d9phonecode,Deleted) VALUES(@u,@f,@d,@p,0)",
            ("@u", "UR" + id), ("@f", "报表" + id), ("@d", db), ("@p", "PR" + id));
        host.Sql(db, @"INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,ETypeID_,IsStop,Deleted) VALUES('L1','admin','pw',1,'7','7',0,0);
            INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,ETypeID_,IsStop,Deleted) VALUES('L2','limited','pw',0,'8','8',0,0);
            INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,ETypeID_,IsStop,Deleted) VALUES('L3','own','pw',0,'9','9',0,0);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L1','LookAllUserSaleData',1);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L2','LookAllUserSaleData',1);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L3','LookAllUserSaleData',0);
            INSERT INTO SS_Role(RoleName,WhsLimitTag,BtypeLimitTag,FinanceLimitTag) VALUES('限定',1,1,1);
            INSERT INTO SS_Oper_Role(OperID,RoleID) VALUES(8,1);
            INSERT INTO SS_Whs_Jur(RoleID,WhsID,Flag) VALUES(1,1,0);
            INSERT INTO SS_Btype_Jur(RoleID,BtypeID,Flag) VALUES(1,1,0);
            INSERT INTO BD_Whs_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum) VALUES('W','仓库',0,1,'00001',0);
            INSERT INTO BD_Whs(WhsNO,WhsName,WhsTypeID,Stt) VALUES('K1','一号仓',1,1);
            INSERT INTO BD_Whs(WhsNO,WhsName,WhsTypeID,Stt) VALUES('K2','二号仓',1,1);
            INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('T1',0,'00001',2,1,'饮料',1);
            INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('T11',1,'0000100001',0,1,'碳酸',2);
            INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('T12',1,'0000100002',0,1,'果汁',2);
            INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt,CostMethod) VALUES('G1','可乐',2,0,1,1);
            INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt,CostMethod) VALUES('G2','雪碧',2,0,1,2);
            INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt,CostMethod) VALUES('G3','冰茶',2,0,1,1);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt) VALUES(1,1,'瓶',1,1);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt) VALUES(1,2,'箱',12,1);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt) VALUES(2,1,'瓶',1,1);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt) VALUES(3,1,'瓶',1,1);
            INSERT INTO MdD9_Units(UnitID_,FullName) VALUES('U1','瓶');
            INSERT INTO MdD9_Units(UnitID_,FullName) VALUES('U2','箱');
            INSERT INTO BD_Employee(ElyCode,ElyName,Stt) VALUES('E1','张三',1);
            INSERT INTO BD_Employee(ElyCode,ElyName,Stt) VALUES('E2','李四',1);
            INSERT INTO BD_Btype_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum,Stt) VALUES('C','客户',0,1,'00001',1,1);
            INSERT INTO BD_Btype_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum,Stt) VALUES('CW','批发',1,2,'0000100001',0,1);
            INSERT INTO BD_Btype(BTypeCode,BTypeName,BtypeTypeID,Stt,Spell) VALUES('C1','甲公司',2,1,'jgs');
            INSERT INTO BD_Btype(BTypeCode,BTypeName,BtypeTypeID,Stt,Spell) VALUES('C2','乙公司',2,1,'ygs');
            INSERT INTO BD_Btype(BTypeCode,BTypeName,BtypeTypeID,Stt,Spell) VALUES('C3','丙公司',2,1,'bgs');");
        return db;
    }

    /// <summary>
    /// Bills of the past month <see cref="Month"/> (BillNo 1, 2, ... in each table in this order):
    /// sale XS-1 on the 5th (C1, E1, K1, operator 7): G1 10 瓶 for 100, cost 20, privilege 5, 60 received;
    /// sale XS-2 on the 6th (C2, E2, K2, operator 9): G1 3 for 36, cost 6, and G2 2 for 10, cost 4;
    /// draft sale XS-3 on the 6th (C1, K1): G1 99 for 999, never counted;
    /// sale return TH-1 on the 7th (C1, E1, K1, operator 7): G1 2 for 20, cost 4;
    /// purchase JH-1 on the 8th (C2, K1): G1 20 for 40; transfer DB-1 on the 9th: G1 4 from K1 to K2;
    /// sale order XD-1 on the 9th (C1, K1): G1 8, 3 of them delivered (80, 30 done); a stopped sale order of G1 100;
    /// purchase order JD-1 on the 9th (C2, K2): G2 6 for 12, none received.
    /// </summary>
    protected void MonthBills(string db) => host.Sql(db, $@"
        INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,IsDraft,Red,IsAccounts,AuditStatus,Summary) VALUES('XS-1','{Month}-05',1,1,1,100,5,60,7,0,0,0,0,'一');
        INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscPrice,DiscTotal,TaxTotal,Total,GoodsCostTotal,Gift) VALUES(1,'{Month}-05',1,1,1,10,10,10,100,100,100,20,0);
        INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,IsDraft,Red,IsAccounts,AuditStatus,Summary) VALUES('XS-2','{Month}-06',2,2,2,46,0,0,9,0,0,0,0,'二');
        INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscPrice,DiscTotal,TaxTotal,Total,GoodsCostTotal,Gift) VALUES(2,'{Month}-06',1,2,1,3,3,12,36,36,36,6,0);
        INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscPrice,DiscTotal,TaxTotal,Total,GoodsCostTotal,Gift) VALUES(2,'{Month}-06',2,2,1,2,2,5,10,10,10,4,0);
        INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,IsDraft,Red,IsAccounts,AuditStatus,Summary) VALUES('XS-3','{Month}-06',1,1,1,999,0,0,7,1,0,0,0,'草稿');
        INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscPrice,DiscTotal,TaxTotal,Total,GoodsCostTotal,Gift) VALUES(3,'{Month}-06',1,1,1,99,99,10,999,999,999,1,0);
        INSERT INTO PD_SellRetBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,IsDraft,Red,IsAccounts,AuditStatus,Summary) VALUES('TH-1','{Month}-07',1,1,1,20,0,0,7,0,0,0,0,'退');
        INSERT INTO PD_SellRetDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscPrice,DiscTotal,TaxTotal,Total,GoodsCostTotal,Gift) VALUES(1,'{Month}-07',1,1,1,2,2,10,20,20,20,4,0);
        INSERT INTO PD_PchBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,IsDraft,Red,IsAccounts,AuditStatus) VALUES('JH-1','{Month}-08',2,1,1,40,0,0,7,0,0,0,0);
        INSERT INTO PD_PchDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscTotal,Total,CostPrice,GoodsCostTotal) VALUES(1,'{Month}-08',1,1,1,20,20,40,40,2,40);
        INSERT INTO PD_AllotBill(BillCode,BillDate,OutWhsID,InWhsID,BillTypeID,InspectTag,IsDraft,Red,ElyID) VALUES('DB-1','{Month}-09',1,2,301,1,0,0,1);
        INSERT INTO PD_AllotDetail(BillNo,BillDate,GoodsID,OutWhsID,InWhsID,Qty,BSQty,CostPrice,GoodsCostTotal) VALUES(1,'{Month}-09',1,1,2,4,4,2,8);
        INSERT INTO PD_SellOrdBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Creator,IsDraft,StopTag,AuditStatus) VALUES('XD-1','{Month}-09',1,1,1,80,7,0,0,0);
        INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,ComQty,StopTag,TaxTotal,DiscTotal,ComTotal) VALUES(1,'{Month}-09',1,1,1,8,8,3,0,80,80,30);
        INSERT INTO PD_SellOrdBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Creator,IsDraft,StopTag,AuditStatus) VALUES('XD-2','{Month}-09',1,1,1,1000,7,0,1,0);
        INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,ComQty,StopTag,TaxTotal,DiscTotal,ComTotal) VALUES(2,'{Month}-09',1,1,1,100,100,0,1,1000,1000,0);
        INSERT INTO PD_PchOrdBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Creator,IsDraft,StopTag,AuditStatus) VALUES('JD-1','{Month}-09',2,1,2,12,7,0,0,0);
        INSERT INTO PD_PchOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,ComQty,StopTag,DiscTotal,ComTotal) VALUES(1,'{Month}-09',2,2,1,6,6,0,0,12,0);");

    protected Task<JsonElement> Phone(string method, object body) => D9RepBills.Phone(host, method, body);

    protected static decimal Num(JsonElement row, string name) => row.Num(name);

    /// <summary>The rows of a list, keyed by one of their columns.</summary>
    protected static Dictionary<string, JsonElement> By(JsonElement list, string key) =>
        list.EnumerateArray().ToDictionary(r => r.GetProperty(key).ValueKind == JsonValueKind.Number ? r.GetProperty(key).GetRawText() : r.GetProperty(key).GetString());

    protected static string[] Column(JsonElement list, string name) => list.Column(name).ToArray();
}

/// <summary>D9App phone reports on stock (report group 1) over /D9Phone/Call.</summary>
[Collection("apps")]
public class D9ReportStockTests : D9ReportTestBase
{
    public D9ReportStockTests(AppHost host) : base(host) { }

    /// <summary>
    /// Stock: G1 30 in K1 (60) and 5 in K2 (10), batches B1 (20, cost 2, to 2027-01-01) and B2 (10, cost 2.5, to
    /// 2026-12-01) in K1; G2 4 in K2 (12), batch B3 (4, cost 3.5); G3 0 in K1. Opening stock of G1 in K1: 25.
    /// </summary>
    private string StockAccountSet()
    {
        string db = NewAccountSet();
        host.Sql(db, @"INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(1,1,30,2,60);
            INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(2,1,5,2,10);
            INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(2,2,4,3,12);
            INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(1,3,0,0,0);
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice,BatchNumber,ProductDate,EndDate) VALUES(1,0,1,20,2,'B1','2026-01-01','2027-01-01');
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice,BatchNumber,ProductDate,EndDate) VALUES(1,0,1,10,2.5,'B2','2026-02-01','2026-12-01');
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice,BatchNumber,ProductDate,EndDate) VALUES(3,0,2,4,3.5,'B3','2026-03-01','2027-05-01');
            INSERT INTO BD_OpeningStock(WhsID,GoodsID,Qty) VALUES(1,1,25);");
        return db;
    }

    private static object StockQuery(string db, string ptype, string sortParam = "", string sortType = "", int notZero = 0, string ktype = "", string login = "L1", string page = "1", int linear = 0, string sortId = "") =>
        new { DbName = db, LoginID = login, KTypeID_ = ktype, PTypeID_ = ptype, CountNub = page, SortParam = sortParam, SortType = sortType, SortID = sortId, NotZero = notZero, classLinear = linear };

    [Fact]
    public async Task Stock_report_drills_down_from_goods_types_to_goods()
    {
        string db = StockAccountSet();
        // A type with child types lists the child types, each with the stock of the goods under it.
        var types = (await Phone("GetStockReport", StockQuery(db, "00001", "Default"))).GetProperty("Data");
        Assert.Equal(39m, Num(types, "SumQty"));
        Assert.Equal(82m, Num(types, "SumTotal"));
        var rows = By(types.GetProperty("BodyList"), "PTypeID_");
        Assert.Equal(new[] { "0000100001", "0000100002" }, rows.Keys.Order());
        Assert.Equal(39m, Num(rows["0000100001"], "Qty"));
        Assert.Equal(82m, Num(rows["0000100001"], "Total"));
        Assert.Equal("1", rows["0000100001"].GetProperty("Sonnum").GetString());
        Assert.Equal(0m, Num(rows["0000100002"], "Qty"));

        // A type without child types lists its goods, the quantity also in the larger unit.
        var goods = By((await Phone("GetStockReport", StockQuery(db, "0000100001", "Default"))).GetProperty("Data").GetProperty("BodyList"), "PTypeCode");
        Assert.Equal(new[] { "G1", "G2", "G3" }, goods.Keys.Order());
        Assert.Equal(35m, Num(goods["G1"], "Qty"));
        Assert.Equal("2箱11瓶", goods["G1"].GetProperty("AuxUnitQty").GetString());
        Assert.Equal(3m, Num(goods["G2"], "Price"));
        Assert.Equal("00001", goods["G1"].GetProperty("ParID_").GetString());
    }

    [Fact]
    public async Task Stock_report_of_all_stock_sums_each_child_class_each_goods_of_a_class_or_one_goods()
    {
        string db = StockAccountSet();
        async Task<Dictionary<string, JsonElement>> Rows(string ptype, string login = "L1") =>
            By((await D9RepBills.Data(host, "GetStockReport", StockQuery(db, ptype, "Default", login: login, linear: 1))).GetProperty("BodyList"), "PTypeCode");
        var classes = await Rows("00001");
        Assert.Equal((39m, 0m), (Num(classes["T11"], "Qty"), Num(classes["T12"], "Qty")));
        // A goods in two warehouses comes once, with its quantities summed.
        var goods = await Rows("0000100001");
        Assert.Equal(new[] { "G1", "G2", "G3" }, goods.Keys.Order());
        Assert.Equal((35m, 70m, 2m, 4m), (Num(goods["G1"], "Qty"), Num(goods["G1"], "Total"), Num(goods["G1"], "Price"), Num(goods["G2"], "Qty")));
        Assert.Equal(30m, Num((await Rows("0000100001", "L2"))["G1"], "Qty"));
        Assert.Equal(35m, Num(Assert.Single(await Rows("1")).Value, "Qty"));
    }

    [Fact]
    public async Task Stock_report_hides_zero_stock_sorts_keeps_to_a_warehouse_or_the_users_warehouses_and_pages_by_twenty()
    {
        string db = StockAccountSet();
        async Task<JsonElement> Data(object query) => (await Phone("GetStockReport", query)).GetProperty("Data");
        // No sort asked: largest quantity first.
        Assert.Equal(new[] { "G1", "G2", "G3" }, Column((await Data(StockQuery(db, ""))).GetProperty("BodyList"), "PTypeCode"));
        // "Hide zero stock" leaves G3 out, in the goods list and when drilling down.
        Assert.Equal(new[] { "G1", "G2" }, Column((await Data(StockQuery(db, "", notZero: 1))).GetProperty("BodyList"), "PTypeCode"));
        Assert.Equal(new[] { "G1", "G2" }, Column((await Data(StockQuery(db, "0000100001", "Default", notZero: 1))).GetProperty("BodyList"), "PTypeCode"));
        // A named sort column: SortType 1 ascending, 0 descending.
        Assert.Equal(new[] { "G3", "G2", "G1" }, Column((await Data(StockQuery(db, "", "Total", "1"))).GetProperty("BodyList"), "PTypeCode"));
        Assert.Equal(new[] { "G1", "G2", "G3" }, Column((await Data(StockQuery(db, "", "Qty", "0"))).GetProperty("BodyList"), "PTypeCode"));
        // No sort column but a sort ID: 6 is the lowest price first.
        Assert.Equal(new[] { "G3", "G1", "G2" }, Column((await Data(StockQuery(db, "", sortId: "6"))).GetProperty("BodyList"), "PTypeCode"));

        // One warehouse by its ID, or all warehouses of a warehouse type by its path.
        var k2 = await Data(StockQuery(db, "", ktype: "2"));
        Assert.Equal(9m, Num(k2, "SumQty"));
        Assert.Equal(22m, Num(k2, "SumTotal"));
        var k2Rows = By(k2.GetProperty("BodyList"), "PTypeCode");
        Assert.Equal(5m, Num(k2Rows["G1"], "Qty"));
        Assert.Equal(4m, Num(k2Rows["G2"], "Qty"));
        Assert.Equal(39m, Num(await Data(StockQuery(db, "", ktype: "00001")), "SumQty"));

        // L2's role may see K1 only: G1's 30 there.
        var limited = await Data(StockQuery(db, "", login: "L2"));
        Assert.Equal(30m, Num(limited, "SumQty"));
        Assert.Equal(30m, Num(By(limited.GetProperty("BodyList"), "PTypeCode")["G1"], "Qty"));

        // 23 goods in all: page 1 holds 20 of them, page 2 the other 3.
        host.Sql(db, string.Concat(Enumerable.Range(4, 20).Select(i => $"INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt) VALUES('G{i}','商品{i}',2,0,1);")));
        Assert.Equal(20, (await Data(StockQuery(db, ""))).GetProperty("BodyList").GetArrayLength());
        Assert.Equal(3, (await Data(StockQuery(db, "", page: "2"))).GetProperty("BodyList").GetArrayLength());
    }

    [Fact]
    public async Task Stock_area_report_splits_a_goods_by_warehouse_within_the_users_warehouses()
    {
        string db = StockAccountSet();
        var data = await D9RepBills.Data(host, "GetStockAreaReport", new { DbName = db, LoginID = "L1", PTypeID_ = "1", KTypeID_ = "", CountNub = "1" });
        Assert.Equal(35m, Num(data, "SumQty"));
        var rows = By(data.GetProperty("BodyList"), "KTypeName");
        Assert.Equal(30m, Num(rows["一号仓"], "Qty"));
        Assert.Equal(60m, Num(rows["一号仓"], "Total"));
        Assert.Equal(5m, Num(rows["二号仓"], "Qty"));
        Assert.Equal("2箱6瓶", rows["一号仓"].GetProperty("AuxUnitQty").GetString());

        // L2's role may see K1 only: the list and the sums keep to it.
        var limited = (await Phone("GetStockAreaReport", new { DbName = db, LoginID = "L2", PTypeID_ = "1", KTypeID_ = "", CountNub = "1" })).GetProperty("Data");
        Assert.Equal(30m, Num(limited, "SumQty"));
        Assert.Equal(new[] { "一号仓" }, Column(limited.GetProperty("BodyList"), "KTypeName"));
    }

    [Fact]
    public async Task Stock_detail_report_gives_the_opening_quantity_and_the_bills_of_the_period()
    {
        string db = StockAccountSet();
        MonthBills(db);
        var data = (await Phone("GetStockDetailReport", new { DbName = db, PTypeID = "1", KTypeID = "1", BeginDate = Month + "-06", EndDate = Month + "-31", SortParam = "BillDate", SortType = "1", CountNub = "1" })).GetProperty("Data");
        // Opening stock 25 less the sale of the 5th (10); the draft sale of the 6th never counts.
        Assert.Equal(15m, Num(data, "BeforeBaseQty"));
        var list = data.GetProperty("BodyList");
        Assert.Equal(new[] { "DB-1", "JH-1", "TH-1" }, Column(list, "BillCode"));
        var rows = By(list, "BillCode");
        Assert.Equal("同价调拨单(出库)", rows["DB-1"].GetProperty("BillName").GetString());
        Assert.Equal(20m, Num(rows["JH-1"], "BaseQty"));
        Assert.Equal("乙公司", rows["JH-1"].GetProperty("BTypeName").GetString());
        Assert.Equal(2m, Num(rows["TH-1"], "BaseQty"));
        Assert.Equal(Month + "-07", rows["TH-1"].GetProperty("BillDate").GetString());
        Assert.Equal("张三", rows["TH-1"].GetProperty("ETypeName").GetString());

        // A price adjustment takes its quantity out at the old cost and brings it back in at the new one.
        host.Sql(db, $"INSERT INTO PD_AdjPriceBill(BillCode,BillDate,ElyID,WhsID,IsDraft,Red) VALUES('TJ-1','{Month}-10',1,1,0,0); INSERT INTO PD_AdjPriceDetail(BillNo,BillDate,GoodsID,WhsID,Qty,BSQty,CostPrice,GoodsCostTotal) VALUES(1,'{Month}-10',1,1,30,30,3,90)");
        var adjusted = (await Phone("GetStockDetailReport", new { DbName = db, PTypeID = "1", KTypeID = "1", BeginDate = Month + "-10", EndDate = Month + "-31", SortParam = "BillDate", SortType = "1", CountNub = "1" })).GetProperty("Data").GetProperty("BodyList");
        Assert.Equal(new[] { -30m, 30m }, adjusted.EnumerateArray().Where(r => r.GetProperty("BillCode").GetString() == "TJ-1").Select(r => Num(r, "BaseQty")).OrderBy(q => q));
    }

    [Fact]
    public async Task Virtual_stock_adds_open_purchase_orders_and_takes_off_open_sale_orders()
    {
        string db = StockAccountSet();
        MonthBills(db);
        object Query(string ktype, string notZero, string sortParam, string sortType) =>
            new { DbName = db, LoginID = "L1", KTypeID = ktype, PTypeID = "", NotZero = notZero, SortParam = sortParam, SortType = sortType, CountNub = "1" };
        var data = (await Phone("GetVirtualStockReport", Query("", "0", "Qty", "0"))).GetProperty("Data");
        // G1: 35 in stock less 5 still to deliver on XD-1 (the stopped order does not count); G2: 4 + 6 ordered.
        Assert.Equal(new[] { "G1", "G2", "G3" }, Column(data.GetProperty("BodyList"), "GoodsNo"));
        var rows = By(data.GetProperty("BodyList"), "GoodsNo");
        Assert.Equal(30m, Num(rows["G1"], "VQty"));
        Assert.Equal(60m, Num(rows["G1"], "Total"));
        Assert.Equal(10m, Num(rows["G2"], "VQty"));
        Assert.Equal(30m, Num(rows["G2"], "Total"));
        Assert.Equal(40m, Num(data, "SumQty"));
        Assert.Equal(90m, Num(data, "SumTotal"));

        // K2 only, zero quantities left out, sorted by goods number descending.
        var k2 = (await Phone("GetVirtualStockReport", Query("2", "1", "Default", "0"))).GetProperty("Data");
        Assert.Equal(new[] { "G2", "G1" }, Column(k2.GetProperty("BodyList"), "GoodsNo"));
        Assert.Equal(15m, Num(k2, "SumQty"));
    }

    [Fact]
    public async Task Stock_cost_price_is_given_per_warehouse_and_goods()
    {
        string db = StockAccountSet();
        var list = (await Phone("GetPTypeStockCostPrice", new { DbName = db, LoginID = "L1", PTypeList = new[] { new { KTypeID = "2", PTypeID = "2" }, new { KTypeID = "1", PTypeID = "2" } } }))
            .GetProperty("Data").GetProperty("PTypeList").EnumerateArray().ToArray();
        Assert.Equal(2, list.Length);
        Assert.Equal(3m, Num(list[0], "CostPrice"));
        Assert.Equal(2, list[0].GetProperty("KTypeID").GetInt32());
        // No stock of G2 in K1: cost 0 and no warehouse.
        Assert.Equal(0m, Num(list[1], "CostPrice"));
        Assert.Equal(JsonValueKind.Null, list[1].GetProperty("KTypeID").ValueKind);
    }

    [Fact]
    public async Task Goods_batches_come_soonest_expiry_first_with_the_cost_of_the_goods_cost_method()
    {
        string db = StockAccountSet();
        var g1 = (await Phone("GetGoodsNumber", new { DbName = db, LoginID = "L1", KTypeID = "", PTypeID = "1", CargoID = "", CountNub = "1" })).GetProperty("Data");
        Assert.Equal(new[] { "B2", "B1" }, Column(g1, "GoodsNumber"));
        // G1 costs by the warehouse's average price (cost method 1), G2 by its batch (cost method 2).
        Assert.Equal(new[] { 2m, 2m }, g1.EnumerateArray().Select(r => Num(r, "CostPrice")));
        Assert.Equal(10m, Num(g1[0], "Qty"));
        Assert.Equal("一号仓", g1[0].GetProperty("KTypeName").GetString());
        var g2 = (await Phone("GetGoodsNumber", new { DbName = db, LoginID = "L1", KTypeID = "2", PTypeID = "2", CargoID = "", CountNub = "0" })).GetProperty("Data");
        Assert.Equal(3.5m, Num(Assert.Single(g2.EnumerateArray()), "CostPrice"));
        // A warehouse without that goods has no batches.
        Assert.Empty((await Phone("GetGoodsNumber", new { DbName = db, LoginID = "L1", KTypeID = "1", PTypeID = "2", CargoID = "", CountNub = "1" })).GetProperty("Data").EnumerateArray());
    }
}

/// <summary>D9App phone reports on sales (report group 2) over /D9Phone/Call.</summary>
[Collection("apps")]
public class D9ReportSalesTests : D9ReportTestBase
{
    public D9ReportSalesTests(AppHost host) : base(host) { }

    private static object SaleQuery(string db, string login = "L1", string ptype = "", string btype = "", string etype = "", string sortParam = "", string sortType = "") =>
        new { DbName = db, LoginID = login, STypeID = "", KTypeID = "", PTypeID = ptype, BTypeID = btype, ETypeID = etype, BeginDate = Month + "-01", EndDate = Month + "-31", SortParam = sortParam, SortType = sortType, CountNub = "1" };

    [Fact]
    public async Task Goods_sales_report_nets_returns_and_drills_down_from_types_to_goods()
    {
        string db = NewAccountSet();
        MonthBills(db);
        var types = (await Phone("GetPTypeSaleReport", SaleQuery(db, ptype: "00001"))).GetProperty("Data");
        // 10 + 3 + 2 sold less 2 returned; 100 + 36 + 10 - 20; margin 80 + 30 + 6 - 16 = 100, 100 / 126.
        Assert.Equal(13m, Num(types, "SumQty"));
        Assert.Equal(126m, Num(types, "SumTotal"));
        Assert.Equal(100m, Num(types, "SumMTotal"));
        Assert.Equal(79.37m, Num(types, "SumMlRate"));
        var type = Assert.Single(types.GetProperty("BodyList").EnumerateArray());
        Assert.Equal("碳酸", type.GetProperty("PTypeName").GetString());
        Assert.Equal(13m, Num(type, "Qty"));

        var goods = By((await Phone("GetPTypeSaleReport", SaleQuery(db, ptype: "0000100001", sortParam: "Total", sortType: "0"))).GetProperty("Data").GetProperty("BodyList"), "PTypeCode");
        Assert.Equal(new[] { "G1", "G2" }, goods.Keys);
        Assert.Equal(11m, Num(goods["G1"], "Qty"));
        Assert.Equal(116m, Num(goods["G1"], "Total"));
        Assert.Equal(94m, Num(goods["G1"], "MTotal"));
        Assert.Equal(10.55m, Num(goods["G1"], "Price"));
        Assert.Equal(6m, Num(goods["G2"], "MTotal"));

        // One goods by its ID.
        var g2 = (await Phone("GetPTypeSaleReport", SaleQuery(db, ptype: "2"))).GetProperty("Data");
        Assert.Equal(2m, Num(g2, "SumQty"));
        Assert.Equal(60m, Num(g2, "SumMlRate"));
        Assert.Equal("G2", Assert.Single(g2.GetProperty("BodyList").EnumerateArray()).GetProperty("PTypeCode").GetString());
    }

    [Fact]
    public async Task Customer_sales_report_lists_the_customers_of_a_type_or_one_customer()
    {
        string db = NewAccountSet();
        MonthBills(db);
        var data = (await Phone("GetBTypeSaleReport", SaleQuery(db, btype: "0000100001", sortParam: "Total", sortType: "0"))).GetProperty("Data");
        Assert.Equal(126m, Num(data, "SumTotal"));
        Assert.Equal(new[] { "C1", "C2" }, Column(data.GetProperty("BodyList"), "BTypeCode"));
        var rows = By(data.GetProperty("BodyList"), "BTypeCode");
        Assert.Equal(8m, Num(rows["C1"], "Qty"));
        Assert.Equal(80m, Num(rows["C1"], "Total"));
        Assert.Equal(64m, Num(rows["C1"], "MTotal"));
        Assert.Equal(46m, Num(rows["C2"], "Total"));

        var one = (await Phone("GetBTypeSaleReport", SaleQuery(db, btype: "2"))).GetProperty("Data");
        Assert.Equal(5m, Num(one, "SumQty"));
        Assert.Equal(36m, Num(Assert.Single(one.GetProperty("BodyList").EnumerateArray()), "MTotal"));
    }

    [Fact]
    public async Task Employee_sales_report_totals_each_handler()
    {
        string db = NewAccountSet();
        MonthBills(db);
        var data = (await Phone("GetEmployeeSaleReport", SaleQuery(db, etype: "00000", sortParam: "Qty", sortType: "0"))).GetProperty("Data");
        Assert.Equal(new[] { "E1", "E2" }, Column(data.GetProperty("BodyList"), "ETypeCode"));
        var rows = By(data.GetProperty("BodyList"), "ETypeCode");
        Assert.Equal(80m, Num(rows["E1"], "Total"));
        Assert.Equal(9.2m, Num(rows["E2"], "Price"));
        Assert.Equal(126m, Num(data, "SumTotal"));

        var e2 = (await Phone("GetEmployeeSaleReport", SaleQuery(db, etype: "2"))).GetProperty("Data");
        Assert.Equal(46m, Num(e2, "SumTotal"));
        Assert.Equal("李四", Assert.Single(e2.GetProperty("BodyList").EnumerateArray()).GetProperty("ETypeName").GetString());
    }

    [Fact]
    public async Task Sale_detail_report_lists_sold_and_returned_lines_newest_first()
    {
        string db = NewAccountSet();
        MonthBills(db);
        var data = (await Phone("GetSaleDetailReport", SaleQuery(db))).GetProperty("Data");
        Assert.Equal(13m, Num(data, "SumQty"));
        Assert.Equal(126m, Num(data, "SumTotal"));
        var list = data.GetProperty("BodyList");
        Assert.Equal(new[] { "TH-1", "XS-2", "XS-2", "XS-1" }, Column(list, "BillCode"));
        Assert.Equal("SaleBack", list[0].GetProperty("BillType").GetString());
        Assert.Equal(-2m, Num(list[0], "UnitQty"));
        Assert.Equal(-20m, Num(list[0], "Total"));
        Assert.Equal(Month + "-07", list[0].GetProperty("BillDate").GetString());
        Assert.Equal("瓶", list[0].GetProperty("UnitName").GetString());

        var c2 = (await Phone("GetSaleDetailReport", SaleQuery(db, btype: "2"))).GetProperty("Data");
        Assert.Equal(46m, Num(c2, "SumTotal"));
        Assert.Equal(new[] { "G1", "G2" }, Column(c2.GetProperty("BodyList"), "PTypeCode").Order());
    }

    [Fact]
    public async Task Sales_reports_keep_to_the_users_own_bills_or_to_the_warehouses_and_customers_of_the_role()
    {
        string db = NewAccountSet();
        MonthBills(db);
        // L3 may see its own bills only (LookAllUserSaleData 0): XS-2, made by operator 9.
        foreach (var (method, query) in new[] { ("GetPTypeSaleReport", SaleQuery(db, "L3", ptype: "0000100001")), ("GetBTypeSaleReport", SaleQuery(db, "L3", btype: "0000100001")), ("GetEmployeeSaleReport", SaleQuery(db, "L3")), ("GetSaleDetailReport", SaleQuery(db, "L3")) })
        {
            var own = (await Phone(method, query)).GetProperty("Data");
            Assert.True(46m == Num(own, "SumTotal"), method);
            Assert.True(5m == Num(own, "SumQty"), method);
        }
        // L2's role: warehouse K1 and customer C1 only, so XS-1 less TH-1.
        foreach (var (method, query) in new[] { ("GetPTypeSaleReport", SaleQuery(db, "L2", ptype: "0000100001")), ("GetBTypeSaleReport", SaleQuery(db, "L2", btype: "0000100001")), ("GetEmployeeSaleReport", SaleQuery(db, "L2")) })
        {
            var limited = (await Phone(method, query)).GetProperty("Data");
            Assert.True(80m == Num(limited, "SumTotal"), method);
            Assert.Single(limited.GetProperty("BodyList").EnumerateArray());
        }
    }

    [Fact]
    public async Task Sales_reports_page_by_twenty_rows()
    {
        string db = NewAccountSet();
        // One sale of 21 goods (G1 to G3 and 18 more of type 碳酸), one line each.
        host.Sql(db, string.Concat(Enumerable.Range(4, 18).Select(i => $"INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt) VALUES('G{i:00}','商品{i}',2,0,1); INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt) VALUES({i},1,'个',1,1);"))
            + $"INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Creator,IsDraft,Red) VALUES('XS-P','{Month}-15',1,1,1,21,7,0,0);"
            + string.Concat(Enumerable.Range(1, 21).Select(i => $"INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscTotal,GoodsCostTotal,Gift) VALUES(1,'{Month}-15',{i},1,1,1,1,1,0,0);")));
        foreach (var method in new[] { "GetPTypeSaleReport", "GetSaleDetailReport" })
        {
            object Page(string page) => new { DbName = db, LoginID = "L1", STypeID = "", KTypeID = "", PTypeID = method == "GetPTypeSaleReport" ? "0000100001" : "", BTypeID = "", ETypeID = "", BeginDate = Month + "-01", EndDate = Month + "-31", SortParam = "", SortType = "", CountNub = page };
            var first = (await Phone(method, Page("1"))).GetProperty("Data");
            Assert.True(21m == Num(first, "SumQty"), method);
            Assert.True(20 == first.GetProperty("BodyList").GetArrayLength(), method);
            var second = (await Phone(method, Page("2"))).GetProperty("Data").GetProperty("BodyList");
            Assert.True(21 == Num(Assert.Single(second.EnumerateArray()), "Row"), method);
        }
    }

    [Fact]
    public async Task History_sales_of_a_customer_net_returns_per_goods()
    {
        string db = NewAccountSet();
        MonthBills(db);
        object Query(string btype, string begin) => new { DbName = db, LoginID = "L1", BTypeID = btype, BeginDate = begin, EndDate = Month + "-31", SortParam = "Total", SortType = "0", CountNub = "1" };
        var c2 = By((await Phone("GetHistorySalePTypeReport", Query("2", Month + "-01"))).GetProperty("Data"), "PTypeCode");
        Assert.Equal(new[] { "G1", "G2" }, c2.Keys);   // largest total first
        Assert.Equal(3m, Num(c2["G1"], "SaleQty"));
        Assert.Equal(36m, Num(c2["G1"], "SaleTotal"));
        Assert.Equal(12m, Num(c2["G1"], "SalePrice"));
        Assert.Equal("3瓶", c2["G1"].GetProperty("SaleAuxUnitQty").GetString());
        Assert.Equal("瓶", c2["G1"].GetProperty("UnitName").GetString());
        // From the 7th on, C1 only returned goods: a negative line.
        var c1 = Assert.Single((await Phone("GetHistorySalePTypeReport", Query("1", Month + "-07"))).GetProperty("Data").EnumerateArray());
        Assert.Equal(-2m, Num(c1, "SaleQty"));
        Assert.Equal(-20m, Num(c1, "SaleTotal"));
        Assert.Equal("-2瓶", c1.GetProperty("SaleAuxUnitQty").GetString());
    }

    /// <summary>
    /// Bills of today: sale XS-T1 (C1, K1, operator 7): G1 6 for 60, cost 12, privilege 4, 50 received in cash;
    /// sale XS-T2 (C2, K2, operator 9): G2 6 for 30, 10 received; return TH-T1 (C1, K1, operator 7): G1 1 for 10,
    /// 10 paid back in cash; receipt SK-T1 (C1, operator 7): 20, privilege 1, 19 into the cash account.
    /// Finance: 现金 (5) holds the account 现金帐户 (7).
    /// </summary>
    private string TodayAccountSet()
    {
        string db = NewAccountSet(), today = DateTime.Today.ToString("yyyy-MM-dd");
        host.Sql(db, $@"
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1','资产','00001',1,'1',0,2);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('2','负债','00002',1,'1',0,0);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('5','费用','00003',1,'1',0,0);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('4','权益','00004',1,'1',0,0);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1001','现金','0000100001',1,'2',1,1);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1002','银行存款','0000100002',1,'2',1,0);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('100101','现金帐户','000010000100001',1,'3',5,0);
            INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,IsDraft,Red,IsAccounts,AuditStatus) VALUES('XS-T1','{today}',1,1,1,60,4,50,7,0,0,0,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscPrice,DiscTotal,TaxTotal,Total,GoodsCostTotal,Gift) VALUES(1,'{today}',1,1,1,6,6,10,60,60,60,12,0);
            INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,IsDraft,Red,IsAccounts,AuditStatus) VALUES('XS-T2','{today}',2,2,2,30,0,10,9,0,0,0,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscPrice,DiscTotal,TaxTotal,Total,GoodsCostTotal,Gift) VALUES(2,'{today}',2,2,1,6,6,5,30,30,30,12,0);
            INSERT INTO PD_SellRetBill(BillCode,BillDate,BTypeID,ElyID,WhsID,Total,Privilege,PayRecTotal,Creator,IsDraft,Red,IsAccounts,AuditStatus) VALUES('TH-T1','{today}',1,1,1,10,0,10,7,0,0,0,0);
            INSERT INTO PD_SellRetDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Qty,BSQty,DiscPrice,DiscTotal,TaxTotal,Total,GoodsCostTotal,Gift) VALUES(1,'{today}',1,1,1,1,1,10,10,10,10,2,0);
            INSERT INTO MF_PayRecBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,BPTotal,Privilege,Total,Creator,Red,IsDraft,AuditStatus) VALUES(402,'SK-T1','{today}',1,1,0,1,20,7,0,0,0);
            INSERT INTO MF_PayRecDetail(BillNo,FinanceID,Total) VALUES(1,7,19);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,201,'{today}',7,50,0);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,202,'{today}',7,0,10);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,402,'{today}',7,19,0);");
        return db;
    }

    [Fact]
    public async Task Month_sales_of_a_user_take_off_returns_and_add_receipts()
    {
        string db = TodayAccountSet();
        var data = (await Phone("GetUserMonthSaleMainData", new { DbName = db, LoginID = "L1", D9UserID = "7" })).GetProperty("Data");
        // 60 sold less 10 returned; receipt 20 - 1 + 50 received on sales - 10 paid back on returns.
        Assert.Equal(50m, Num(data, "SaleTotal"));
        Assert.Equal(59m, Num(data, "CollectionTotal"));
        var other = (await Phone("GetUserMonthSaleMainData", new { DbName = db, LoginID = "L1", D9UserID = "9" })).GetProperty("Data");
        Assert.Equal(30m, Num(other, "SaleTotal"));
        Assert.Equal(10m, Num(other, "CollectionTotal"));
    }

    [Fact]
    public async Task My_sales_board_sums_today_ranks_staff_and_answers_code_0_for_an_unknown_user()
    {
        string db = TodayAccountSet();
        foreach (var dateType in new[] { "Day", "Month", "Year" })
        {
            var all = (await Phone("GetMainBoardOfMySaleReport", new { DbName = db, LoginID = "L1", DateType = dateType })).GetProperty("Data");
            Assert.Equal(80m, Num(all, "SumTaxTotal"));
            Assert.Equal(5m, Num(all, "SumPreferenceTotal"));
            Assert.Equal(75m, Num(all, "SumTotalAfterPreferential"));
            Assert.Equal(69m, Num(all, "SumGatherTotal"));
            Assert.Equal(59m, Num(all, "SumCashCollectionTotal"));
            Assert.Equal("-", all.GetProperty("SaleRanking").GetString());
        }
        // A staff user (system type 0) sees its own bills and its place among the sellers it may see.
        var own = (await Phone("GetMainBoardOfMySaleReport", new { DbName = db, LoginID = "L3", DateType = "Day" })).GetProperty("Data");
        Assert.Equal(30m, Num(own, "SumTaxTotal"));
        Assert.Equal(10m, Num(own, "SumGatherTotal"));
        Assert.Equal("1", own.GetProperty("SaleRanking").GetString());
        // Without a stored limit row the user sees its own bills only.
        host.Sql(db, "DELETE FROM MdD9_UserLimit WHERE TypeID_='L3'");
        Assert.Equal(30m, Num((await Phone("GetMainBoardOfMySaleReport", new { DbName = db, LoginID = "L3", DateType = "Day" })).GetProperty("Data"), "SumTaxTotal"));

        var unknown = await Phone("GetMainBoardOfMySaleReport", new { DbName = db, LoginID = "nobody", DateType = "Day" });
        Assert.Equal("0", unknown.GetProperty("Code").GetString());
    }

    [Fact]
    public async Task Sale_trend_board_lists_the_last_seven_days_and_the_months_of_the_year()
    {
        string db = TodayAccountSet();
        var week = (await Phone("GetMainBoardOfSaleTrendReport", new { DbName = db, LoginID = "L1", DateType = "SevenDay" })).GetProperty("Data");
        Assert.Equal(80m, Num(week, "SumTaxTotal"));
        var days = week.GetProperty("BodyList").EnumerateArray().ToArray();
        Assert.Equal(7, days.Length);
        Assert.Equal(DateTime.Today.Day.ToString(), days[6].GetProperty("ItemName").GetString());
        Assert.Equal(80m, Num(days[6], "ItemValue"));
        Assert.Equal(0m, days.Take(6).Sum(d => Num(d, "ItemValue")));

        var year = (await Phone("GetMainBoardOfSaleTrendReport", new { DbName = db, LoginID = "L1", DateType = "Year" })).GetProperty("Data").GetProperty("BodyList").EnumerateArray().ToArray();
        Assert.Equal(12, year.Length);
        Assert.Equal(DateTime.Today.ToString("yyyy-MM"), year[DateTime.Today.Month - 1].GetProperty("ItemName").GetString());
        Assert.Equal(80m, Num(year[DateTime.Today.Month - 1], "ItemValue"));
    }

    [Fact]
    public async Task Business_day_report_sums_sales_purchases_orders_payments_and_cash()
    {
        string db = NewAccountSet();
        MonthBills(db);
        host.Sql(db, $@"
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1','资产','00001',1,'1',0,2);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('2','负债','00002',1,'1',0,0);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('5','费用','00003',1,'1',0,1);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('5501','办公费','0000300001',1,'2',3,0);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1001','现金','0000100001',1,'2',1,1);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1002','银行存款','0000100002',1,'2',1,1);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('100101','现金帐户','000010000100001',1,'3',5,0);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('100201','工行','000010000200001',1,'3',6,0);
            INSERT INTO PD_BillType(BillTypeID,BillName) VALUES(403,'现金费用单');
            INSERT INTO PD_BillType(BillTypeID,BillName) VALUES(404,'一般费用单');
            INSERT INTO MF_PayRecBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,BPTotal,Privilege,Total,Creator,Red,IsDraft,AuditStatus) VALUES(402,'SK-1','{Month}-10',1,1,0,2,30,7,0,0,0);
            INSERT INTO MF_PayRecDetail(BillNo,FinanceID,Total) VALUES(1,8,28);
            INSERT INTO MF_ARAPBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,Total,Red,IsDraft,AuditStatus) VALUES(501,'YS-1','{Month}-11',1,1,15,0,0,0);
            INSERT INTO MF_FeeRecBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,FinanceID,PayRecTotal,Total,Creator,Red,IsDraft,AuditStatus) VALUES(404,'FY-1','{Month}-10',1,1,7,50,50,7,0,0,0);
            INSERT INTO MF_FeeRecBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,FinanceID,PayRecTotal,Total,Creator,Red,IsDraft,AuditStatus) VALUES(405,'QT-1','{Month}-12',1,1,7,0,8,7,0,0,0);
            INSERT INTO MF_FeeRecDetail(BillNo,FinanceID,Total) VALUES(2,7,8);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,201,'{Month}-05',7,60,0);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,402,'{Month}-10',8,28,0);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,404,'{Month}-10',7,0,50);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,404,'{Month}-10',4,50,0);");
        var data = (await Phone("GetBusinessDayReport", new { DbName = db, LoginID = "L1", BeginDate = Month + "-01", EndDate = Month + "-31" })).GetProperty("Data");
        var business = data.GetProperty("BusinessReport");
        Assert.Equal(126m, Num(business, "SaleTotal"));
        Assert.Equal(26m, Num(business, "SaleCost"));
        Assert.Equal(95m, Num(business, "ProfitTotal"));   // 100 margin less the privilege of 5
        Assert.Equal(75.4m, Num(business, "ProfitRate"));
        Assert.Equal(15m, Num(business, "SaleQty"));
        Assert.Equal(50m, Num(business, "CostTotal"));
        Assert.Equal(28m, Num(business, "CollectionTotal"));
        Assert.Equal(20m, Num(business, "BuyQty"));
        Assert.Equal(8m, Num(business, "OtherIncomeTotal"));

        var buy = data.GetProperty("BuyReport");
        Assert.Equal(1m, Num(buy, "BuyOrderBills"));
        Assert.Equal(12m, Num(buy, "BuyOrderUnfinishedTotal"));
        Assert.Equal(40m, Num(buy, "BuyTotal"));
        var sale = data.GetProperty("SaleReport");
        Assert.Equal(1m, Num(sale, "SaleOrderBills"));   // the stopped order does not count
        Assert.Equal(50m, Num(sale, "SaleOrderUnfinishedTotal"));
        Assert.Equal(2m, Num(sale, "SaleBills"));
        Assert.Equal(146m, Num(sale, "SaleTotal"));
        Assert.Equal(20m, Num(sale, "SaleBackTotal"));
        var payments = data.GetProperty("PayCollectionReport");
        Assert.Equal(28m, Num(payments, "CollectionBillTotal"));
        Assert.Equal(15m, Num(payments, "ARTotalAdd"));

        var cash = data.GetProperty("CashBankReport");
        Assert.Equal(88m, Num(cash, "SumCollectionTotal"));
        Assert.Equal(50m, Num(cash, "SumPayTotal"));
        Assert.Equal(38m, Num(cash, "SumTotal"));
        var accounts = By(cash.GetProperty("BodyList"), "ATypeName");
        Assert.Equal(10m, Num(accounts["现金帐户"], "Total"));
        Assert.Equal(28m, Num(accounts["工行"], "Total"));

        // L3 may see its own bills only: XS-2.
        var own = (await Phone("GetBusinessDayReport", new { DbName = db, LoginID = "L3", BeginDate = Month + "-01", EndDate = Month + "-31" })).GetProperty("Data");
        Assert.Equal(46m, Num(own.GetProperty("BusinessReport"), "SaleTotal"));
        Assert.Equal(0m, Num(own.GetProperty("BusinessReport"), "BuyQty"));
        Assert.Equal(1m, Num(own.GetProperty("SaleReport"), "SaleBills"));
    }
}
