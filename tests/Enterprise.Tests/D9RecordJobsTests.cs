using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// D9App's phone records over the phone entry (/D9Phone/Call): adding goods, business units and units, bills from the
/// phone (upload, posting, serial and stock look-ups) and the data for the phone (the SQLite file, the sync), each on an
/// account set of the test's own (ZT_D9Rec...), listed in D9Master.D9AccountList.
/// </summary>
[Collection("apps")]
public class D9RecordJobsTests
{
    private readonly AppHost host;

    public D9RecordJobsTests(AppHost host) => this.host = host;

    /// <summary>A listed account set with user L1 (operator 7), warehouses 1 and 2, goods class T1 (00001, a leaf) and
    /// T2 (00002, a parent), customer class C (00001, a leaf) and S (00002, a parent), area 华东 (00001), account 现金
    /// (FinanceID 1), customer K001 (BTypeID 1) and goods G1 可乐 (GoodsID 1: 瓶 and 箱 of 12) with 100 in warehouse 1 at 2.</summary>
    private (string Db, string PhoneCode) NewAccountSet()
    {
        string id = Guid.NewGuid().ToString("N")[..8], db = "ZT_D9Rec" + id;
        host.Sql("D9Master", "INSERT INTO D9AccountList(UserCode,FullName,DbName,d9phonecode,Deleted) VALUES(@u,@f,@d,@p,0)",
            ("@u", "UR" + id), ("@f", "记录账套" + id), ("@d", db), ("@p", "PHONE" + id));
        host.Sql(db, @"INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted,IsStop) VALUES('L1','admin','pw1',1,'7',0,0);
            INSERT INTO BD_Whs_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum,Stt) VALUES('W','全部仓库',0,0,'',2,1);
            INSERT INTO BD_Whs(WhsNO,WhsName,WhsTypeID,Stt) VALUES('K1','一号仓',1,1);
            INSERT INTO BD_Whs(WhsNO,WhsName,WhsTypeID,Stt) VALUES('K2','二号仓',1,1);
            INSERT INTO BD_Goods_Type(TypeCode,TypeName,ParID,Path,Lvl,SonNum,Stt) VALUES('ALL','全部商品',0,'',0,2,1);
            INSERT INTO BD_Goods_Type(TypeCode,TypeName,ParID,Path,Lvl,SonNum,Stt) VALUES('T1','饮料',1,'00001',1,0,1);
            INSERT INTO BD_Goods_Type(TypeCode,TypeName,ParID,Path,Lvl,SonNum,Stt) VALUES('T2','食品',1,'00002',1,1,1);
            INSERT INTO BD_Btype_Type(TypeCode,TypeName,ParID,Path,Lvl,SonNum,Stt) VALUES('ALL','全部单位',0,'',0,2,1);
            INSERT INTO BD_Btype_Type(TypeCode,TypeName,ParID,Path,Lvl,SonNum,Stt) VALUES('C','客户',1,'00001',1,0,1);
            INSERT INTO BD_Btype_Type(TypeCode,TypeName,ParID,Path,Lvl,SonNum,Stt) VALUES('S','供应商',1,'00002',1,1,1);
            INSERT INTO BD_Area(AreaNO,AreaName,Path,Lvl,SonNum,Stt) VALUES('ALL','全部地区','',0,1,1);
            INSERT INTO BD_Area(AreaNO,AreaName,Path,Lvl,SonNum,Stt) VALUES('A1','华东','00001',1,0,1);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Lvl,SonNum,Stt) VALUES('1001','现金','00001',1,0,1);
            INSERT INTO BD_Btype(BTypeCode,BTypeName,BtypeTypeID,Stt,UpdateDate) VALUES('K001','老客户',2,1,'2026-01-01');
            INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,CostMethod,Del,Stt,UpdateDate) VALUES('G1','可乐',2,1,0,1,'2026-01-01');
            INSERT INTO BD_Goods_UnitCommon(UnitCode,UnitName) VALUES('瓶','瓶');
            INSERT INTO BD_Goods_UnitCommon(UnitCode,UnitName) VALUES('箱','箱');
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,BarCode,Price1,Price_Rtl,IsSaleDefaultUnit,Stt) VALUES(1,1,'瓶',1,'6900001',3,3.5,1,1);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,BarCode,Price1,Price_Rtl,Stt) VALUES(1,2,'箱',12,'6900012',33,40,1);
            INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(1,1,100,2,200);
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice) VALUES(1,0,1,100,2);");
        return (db, "PHONE" + id);
    }

    private decimal Dec(string db, string sql) => Convert.ToDecimal(host.Sql(db, sql).Rows[0][0]);
    private long Count(string db, string sql) => Convert.ToInt64(host.Sql(db, sql).Rows[0][0]);

    // ---------------- 9. goods, business units and units ----------------

    private static object Goods(string db, string parID, string code, string name, object[] images = null) => new
    {
        DbName = db, LoginID = "L1", ParID = parID, ParCode = "T1", ParName = "饮料", PTypeCode = code, PTypeName = name, NamePy = "CZ",
        Standard = "500ml", Type = "X1", Area = "广州", Weight = "0.5", Comment = "鲜榨", Brand = "阳光",
        UnitList = new object[]
        {
            new { UnitName = "瓶", UnitRate = "1", BarCode = "6911", PriceData = new object[] { new { PriceType = "Price1", PriceValue = "3.5" }, new { PriceType = "Price3", PriceValue = "4" } } },
            new { UnitName = "箱", UnitRate = "12", BarCode = "6912", PriceData = new object[] { new { PriceType = "Price1", PriceValue = "40" } } },
        },
        ImageList = images ?? Array.Empty<object>(),
    };

    [Fact]
    public async Task Phone_adds_a_goods_with_its_units_prices_and_picture()
    {
        var (db, _) = NewAccountSet();
        byte[] picture = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var result = await D9RepBills.Phone(host, "AddPTypeInfo", Goods(db, "00001", "P100", "橙汁", new object[] { new { ImageNum = "1", Image = Convert.ToBase64String(picture) } }));
        Assert.Equal("1", result.Code());
        Assert.Equal("SUC", result.Msg());
        string goodsID = result.GetProperty("Data").GetProperty("PTypeID").GetString();

        var goods = host.Sql(db, "SELECT GoodsNo,GoodsName,GoodsTypeID,Spec,Model,Place,Spell,KG,Brand,Remark,Stt,Del,Graph1 FROM BD_Goods WHERE GoodsID=@g", ("@g", goodsID)).Rows[0];
        Assert.Equal(new object[] { "P100", "橙汁", 2L, "500ml", "X1", "广州", "CZ", 0.5m, "阳光", "【手机新增】鲜榨", true, false },
            goods.ItemArray[..12].Select(v => v is int i ? (long)i : v).ToArray());
        Assert.Equal(picture, (byte[])host.Sql(db, "SELECT Graph FROM BD_Goods_Graph WHERE GraphID=@id", ("@id", goods["Graph1"])).Rows[0][0]);

        // One price row a unit, in the order sent, the first the default unit of buying, selling and stock.
        var units = host.Sql(db, "SELECT UnitID,Unit,Convfactor,BarCode,Price1,Price3,IsSaleDefaultUnit FROM BD_Goods_Price WHERE GoodsID=@g ORDER BY UnitID", ("@g", goodsID)).Rows;
        Assert.Equal(2, units.Count);
        Assert.Equal(new object[] { 1, "瓶", 1m, "6911", 3.5m, 4m, 1 }, units[0].ItemArray);
        Assert.Equal(new object[] { 2, "箱", 12m, "6912", 40m, 0m }, units[1].ItemArray[..6]);

        // A code and name sent with spaces around them are kept trimmed, and the goods is found by them.
        var spaced = await D9RepBills.Phone(host, "AddPTypeInfo", Goods(db, "00001", " P101 ", " 苹果汁 "));
        Assert.Equal("1", spaced.Code());
        Assert.Equal("P101", host.Sql(db, "SELECT GoodsNo FROM BD_Goods WHERE GoodsID=@g", ("@g", spaced.GetProperty("Data").GetProperty("PTypeID").GetString())).Rows[0][0]);
    }

    [Fact]
    public async Task Adding_goods_refuses_a_taken_code_a_class_with_subclasses_and_goods_without_a_name()
    {
        var (db, _) = NewAccountSet();
        var taken = await D9RepBills.Phone(host, "AddPTypeInfo", Goods(db, "00001", "G1", "另一种可乐"));
        Assert.Equal(("0", "相同编号的商品已存在"), (taken.Code(), taken.Msg()));
        var parent = await D9RepBills.Phone(host, "AddPTypeInfo", Goods(db, "00002", "P200", "饼干"));
        Assert.Equal(("0", "新增失败,请重新选择非父类节点的类别"), (parent.Code(), parent.Msg()));
        // Without a name the call adds a class (here T1, which exists) instead of goods.
        var nameless = await D9RepBills.Phone(host, "AddPTypeInfo", Goods(db, "00001", "P300", ""));
        Assert.Equal(("0", "大类信息已存在"), (nameless.Code(), nameless.Msg()));
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM BD_Goods"));
        Assert.Equal(2, Count(db, "SELECT COUNT(*) FROM BD_Goods_Price"));
        Assert.Equal(3, Count(db, "SELECT COUNT(*) FROM BD_Goods_Type"));
    }

    private static object Customer(string db, string parID, string code, string areaID) => new
    {
        DbName = db, LoginID = "L1", ParID = parID, ParCode = "C", ParName = "客户", BTypeCode = code, BTypeName = "张三商行", NamePy = "ZSSH",
        PriceType = "Price2", Person = "张三", Mobile = "13800000000", Tel = "021-1234", BankName = "工行", BankAcntNo = "6222", TaxNo = "91310000",
        Email = "z@example.com", Address = "上海南京路1号", Longitude = "121.47", Latitude = "31.23", Comment = "新店", AreaID = areaID,
        PaidCircle = "30", StatementPeriod = "", PriceTrack = "", PaidDeadline = "",
    };

    [Fact]
    public async Task Phone_adds_a_customer_with_its_area_price_level_and_position()
    {
        var (db, _) = NewAccountSet();
        var result = await D9RepBills.Phone(host, "AddBTypeInfo", Customer(db, "00001", "K002", "2"));
        Assert.Equal(("1", "SUC"), (result.Code(), result.Msg()));
        string id = result.GetProperty("Data").GetProperty("BTypeID").GetString();
        var row = host.Sql(db, "SELECT BTypeCode,BTypeName,BtypeTypeID,AreaID,PriceLvl,LinkMan,MTel,Tel,Bank,BankAcntNo,TaxNo,Email,Adress,Remark,PaidCircle,PriceTrack,Stt FROM BD_Btype WHERE BTypeID=@b", ("@b", id)).Rows[0];
        Assert.Equal(new object[] { "K002", "张三商行", 2, 2, 2, "张三", "13800000000", "021-1234", "工行", "6222", "91310000", "z@example.com", "上海南京路1号", "【手机新增】新店", 30, 1m, true }, row.ItemArray);
        var position = host.Sql(db, "SELECT Longitude,Latitude FROM MdD9_Latitude WHERE BTypeID=@b", ("@b", id)).Rows;
        Assert.Equal(new object[] { "121.47", "31.23" }, Assert.Single(position.Cast<System.Data.DataRow>()).ItemArray);
    }

    [Fact]
    public async Task Adding_a_customer_refuses_a_taken_code_an_unknown_area_and_a_class_with_subclasses()
    {
        var (db, _) = NewAccountSet();
        var taken = await D9RepBills.Phone(host, "AddBTypeInfo", Customer(db, "00001", "K001", "0"));
        Assert.Equal(("0", "相同编号的往来单位已存在"), (taken.Code(), taken.Msg()));
        var area = await D9RepBills.Phone(host, "AddBTypeInfo", Customer(db, "00001", "K003", "9"));
        Assert.Equal(("0", "地区信息不存在"), (area.Code(), area.Msg()));
        var parent = await D9RepBills.Phone(host, "AddBTypeInfo", Customer(db, "00002", "K004", "0"));
        Assert.Equal(("0", "新增失败,请重新选择非父类节点的类别"), (parent.Code(), parent.Msg()));
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM BD_Btype"));
        Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM MdD9_Latitude"));
    }

    [Fact]
    public async Task Phone_adds_a_unit_once_by_its_name()
    {
        var (db, _) = NewAccountSet();
        var first = await D9RepBills.Phone(host, "SubmitAddUnit", new { DbName = db, LoginID = "L1", UnitName = "袋" });
        var again = await D9RepBills.Phone(host, "SubmitAddUnit", new { DbName = db, LoginID = "L1", UnitName = "袋" });
        Assert.Equal("1", first.Code());
        Assert.Equal("3", first.GetProperty("Data").GetProperty("UnitID").GetString());
        Assert.Equal("袋", first.GetProperty("Data").GetProperty("FullName").GetString());
        Assert.Equal("3", again.GetProperty("Data").GetProperty("UnitID").GetString());
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM BD_Goods_UnitCommon WHERE UnitName='袋' AND UnitCode='袋'"));
    }

    // ---------------- 10. bills from the phone ----------------

    /// <summary>A sale from the phone: 6 瓶 at 3.5, and 2 箱 (of 12) at 40 less 10% (72); 50 paid into account 1.</summary>
    private static object Sale(string db, string number, string dlyAccount, string head = null) => new
    {
        DbName = db, LoginID = "L1", BillNumberID = number,
        BillIndex = new
        {
            BillNumberID = head ?? number, LoginId = "L1", LoginName = "admin", UserTypeID = "1", BTypeID_ = "1", BillDate = "2026-12-01", BillCode = "PH-" + number,
            BillType = "Sale", Comment = "手机开单", DTypeID_ = "", ETypeID_ = "", KTypeID2_ = "", KTypeID_ = "1", PriceTrack = "", UserFullName = "", ArriveDate = "",
            PreferenceMoney = "0", PayATypeID_ = "1", PayATypeName = "现金", PayMoney = "50", sumQty = "8", sumTotal = "93", OrderCode = "", VipCardID = "", DlyAccount = dlyAccount,
        },
        BillList = new object[]
        {
            Line(number, "1", "1", "1", "6", "3.5", "1", "3.5", "21", ""),
            Line(number, "2", "2", "12", "2", "40", "0.9", "36", "72", "整箱"),
        },
        BillPayList = new object[] { new { BillID = number, PayID = "1", PayTotal = "50", Comment = "" } },
    };

    private static object Line(string number, string row, string unitNum, string rate, string qty, string price, string discount, string discountPrice, string distTotal, string comment) => new
    {
        BillNumberID = number, DetailRowID = row, PTypeID_ = "1", KTypeID_ = "1", KTypeID2_ = "", UnitID_ = "", UnitNum = unitNum, UnitName = "", UnitRate = rate,
        PDAQty = qty, PDAPrice = price, PDADiscount = discount, PDADiscountPrice = discountPrice, Validdate = "", Serial = "", StockQty = "0", DetailType = "1",
        UsedType = "1", Comment = comment, DistTotal = distTotal,
    };

    [Fact]
    public async Task Phone_bill_becomes_a_draft_sale_with_its_lines_totals_and_accounts()
    {
        var (db, _) = NewAccountSet();
        var result = await D9RepBills.Phone(host, "UpLoadD9BillServer", Sale(db, "B-1", "0"));
        Assert.Equal(("1", "单据提交成功!"), (result.Code(), result.Msg()));
        Assert.Equal("Success", result.GetProperty("Data").GetString());

        var phoneBill = host.Sql(db, "SELECT State,Vchcode FROM MdD9_BillIndex WHERE BillNumberID='B-1'").Rows[0];
        Assert.Equal(3, phoneBill["State"]);
        var bill = host.Sql(db, "SELECT BillCode,BTypeID,WhsID,BillQty,BTDTotal,Total,PayRecTotal,FinanceID,IsAccounts,IsDraft,Red,Creator,Summary FROM PD_SellBill WHERE BillNo=@no", ("@no", phoneBill["Vchcode"])).Rows[0];
        Assert.Equal(new object[] { "PH-B-1", 1, 1, 8m, 101m, 93m, 50m, 1, true, true, 0, 7, "手机开单" }, bill.ItemArray);
        var lines = host.Sql(db, "SELECT GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Price,Discount,DiscPrice,Total,DiscTotal,TaxTotal,Remark FROM PD_SellDetail WHERE BillNo=@no ORDER BY DID", ("@no", phoneBill["Vchcode"])).Rows;
        Assert.Equal(new object[] { 1L, 1, 1, 1m, 6m, 6m, 3.5m, 1m, 3.5m, 21m, 21m, 21m, "" }, lines[0].ItemArray);
        Assert.Equal(new object[] { 1L, 1, 2, 12m, 2m, 24m, 40m, 0.9m, 36m, 80m, 72m, 72m, "整箱" }, lines[1].ItemArray);
        var account = Assert.Single(host.Sql(db, "SELECT BillTypeID,BillNo,FinanceID,Total FROM PD_MulAccounts").Rows.Cast<System.Data.DataRow>());
        Assert.Equal(new object[] { 201, Convert.ToInt64(phoneBill["Vchcode"]), 1, 50m }, account.ItemArray);
        // A draft leaves the stock alone; the same bill sent again is known as sent.
        Assert.Equal(100m, Dec(db, "SELECT Qty FROM PD_GoodsStock WHERE GoodsID=1 AND WhsID=1"));
        var again = await D9RepBills.Phone(host, "UpLoadD9BillServer", Sale(db, "B-1", "0"));
        Assert.Equal(("1", "单据已存在已提交成功"), (again.Code(), again.Msg()));
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM PD_SellBill"));
    }

    [Fact]
    public async Task Phone_bill_sent_for_posting_takes_its_goods_out_of_stock()
    {
        var (db, _) = NewAccountSet();
        var result = await D9RepBills.Phone(host, "UpLoadD9BillServer", Sale(db, "B-2", "1"));
        Assert.Equal(("1", "过账成功!"), (result.Code(), result.Msg()));
        var bill = host.Sql(db, "SELECT IsDraft,PosElyID FROM PD_SellBill").Rows[0];
        Assert.Equal(new object[] { false, 7 }, bill.ItemArray);
        // 6 瓶 and 2 箱 of 12: 30 out of 100, at the average price of 2.
        Assert.Equal(new object[] { 70m, 2m, 140m }, host.Sql(db, "SELECT Qty,Price,Total FROM PD_GoodsStock WHERE GoodsID=1 AND WhsID=1").Rows[0].ItemArray);
        Assert.Equal(70m, Dec(db, "SELECT Qty FROM PD_GoodsStock_Detail WHERE StockID=1 AND WhsPtID=0"));
    }

    [Fact]
    public async Task Phone_bill_upload_refuses_a_number_in_use_and_keeps_nothing_of_a_bill_it_cannot_save()
    {
        var (db, _) = NewAccountSet();
        host.Sql(db, "INSERT INTO MdD9_BillIndex(BillNumberID,BillType,State) VALUES('B-OLD','Sale',1)");
        var inUse = await D9RepBills.Phone(host, "UpLoadD9BillServer", Sale(db, "B-OLD", "0"));
        Assert.Equal(("0", "本单据已存在"), (inUse.Code(), inUse.Msg()));
        // The head repeats the number of a bill already sent: the head, lines and accounts are all refused.
        var clash = await D9RepBills.Phone(host, "UpLoadD9BillServer", Sale(db, "B-NEW", "0", head: "B-OLD"));
        Assert.Equal(("0", "数据有误,数据保存失败!"), (clash.Code(), clash.Msg()));
        Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM MdD9_Billindex_List") + Count(db, "SELECT COUNT(*) FROM MdD9_BillPayData"));
        // A bill head without its code is an error of the call.
        var body = JsonSerializer.SerializeToNode(Sale(db, "B-3", "0"));
        body["BillIndex"].AsObject().Remove("BillCode");
        var missing = await D9RepBills.Phone(host, "UpLoadD9BillServer", body);
        Assert.Equal("0", missing.Code());
        Assert.StartsWith("接口有误：", missing.Msg());
        Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM MdD9_BillIndex WHERE BillNumberID='B-3'"));
        Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM PD_SellBill"));
    }

    /// <summary>Draft sale 1 of 5 G1 from warehouse 1 at 3 a 瓶.</summary>
    private void DraftSale(string db, decimal qty, int red = 0, int draft = 1, int audit = 0) =>
        host.Sql(db, @"INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,WhsID,BillQty,BTDTotal,Total,IsDraft,Red,AuditStatus,Creator) VALUES('XC-1','2026-12-01',1,1,@q,@t,@t,@d,@r,@a,7);
            INSERT INTO PD_SellDetail(BillNo,GoodsID,WhsID,UnitID,Convfactor,Price,Qty,BSQty,Total,DiscTotal,TaxTotal) VALUES(SCOPE_IDENTITY(),1,1,1,1,3,@q,@q,@t,@t,@t)",
            ("@q", qty), ("@t", qty * 3), ("@d", draft), ("@r", red), ("@a", audit));

    private static object Posting(string db, string billNo) => new { DbName = db, LoginId = "L1", UserTypeID = "1", BillType = "Sale", GraspBillID = billNo };

    [Fact]
    public async Task Phone_posts_a_draft_sale()
    {
        var (db, _) = NewAccountSet();
        DraftSale(db, 5);
        var result = await D9RepBills.Phone(host, "GraspD9BillDlyAccount", Posting(db, "1"));
        Assert.Equal(("1", "过账成功！"), (result.Code(), result.Msg()));
        Assert.False((bool)host.Sql(db, "SELECT IsDraft FROM PD_SellBill WHERE BillNo=1").Rows[0][0]);
        Assert.Equal(95m, Dec(db, "SELECT Qty FROM PD_GoodsStock WHERE GoodsID=1 AND WhsID=1"));
    }

    [Fact]
    public async Task Phone_posts_a_draft_sale_order()
    {
        var (db, _) = NewAccountSet();
        var saved = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "D-1", "SaleOrder", "0", new[] { Row("D-1", "1", "4", "3", "12") }, btype: "1"));
        Assert.Equal(("1", "单据提交成功!"), (saved.Code(), saved.Msg()));
        var posted = await D9RepBills.Phone(host, "GraspD9BillDlyAccount", new { DbName = db, LoginId = "L1", UserTypeID = "1", BillType = "SaleOrder", GraspBillID = "1" });
        Assert.Equal(("1", "过账成功！"), (posted.Code(), posted.Msg()));
        Assert.False((bool)host.Sql(db, "SELECT IsDraft FROM PD_SellOrdBill WHERE BillNo=1").Rows[0][0]);
    }

    [Fact]
    public async Task Posting_refuses_red_audited_posted_and_deleted_bills_and_stock_below_zero()
    {
        var (db, _) = NewAccountSet();
        DraftSale(db, 5, red: 1);
        DraftSale(db, 5, audit: 3);
        DraftSale(db, 5, draft: 0);
        DraftSale(db, 101);
        Assert.Equal("该单据已红冲，不允许过账", (await D9RepBills.Phone(host, "GraspD9BillDlyAccount", Posting(db, "1"))).Msg());
        Assert.Equal("该单据已进入审核流程，不允许过账", (await D9RepBills.Phone(host, "GraspD9BillDlyAccount", Posting(db, "2"))).Msg());
        Assert.Equal("该单据已过账，不允许过账", (await D9RepBills.Phone(host, "GraspD9BillDlyAccount", Posting(db, "3"))).Msg());
        Assert.Equal("该单据已删除，不允许过账", (await D9RepBills.Phone(host, "GraspD9BillDlyAccount", Posting(db, "9"))).Msg());
        var short_ = await D9RepBills.Phone(host, "GraspD9BillDlyAccount", Posting(db, "4"));
        Assert.Equal(("0", "库存数量不能为负：G1"), (short_.Code(), short_.Msg()));
        Assert.True((bool)host.Sql(db, "SELECT IsDraft FROM PD_SellBill WHERE BillNo=4").Rows[0][0]);
        Assert.Equal(100m, Dec(db, "SELECT Qty FROM PD_GoodsStock WHERE GoodsID=1 AND WhsID=1"));
    }

    /// <summary>A phone bill of the type from warehouse 1 (to warehouse2 on a transfer) for business unit btype, with its
    /// lines and the accounts paid into.</summary>
    private static object PhoneBill(string db, string number, string type, string dlyAccount, object[] lines, string btype = "", string whs2 = "",
        string preference = "0", string paid = "0", object[] pays = null) => new
    {
        DbName = db, LoginID = "L1", BillNumberID = number,
        BillIndex = new
        {
            BillNumberID = number, LoginId = "L1", LoginName = "admin", UserTypeID = "1", BTypeID_ = btype, BillDate = "2026-12-02", BillCode = "PH-" + number,
            BillType = type, Comment = "手机", DTypeID_ = "", ETypeID_ = "", KTypeID2_ = whs2, KTypeID_ = "1", PriceTrack = "", UserFullName = "", ArriveDate = "",
            PreferenceMoney = preference, PayATypeID_ = pays == null ? "" : "1", PayATypeName = "", PayMoney = paid, sumQty = "0", sumTotal = "0", OrderCode = "", VipCardID = "", DlyAccount = dlyAccount,
        },
        BillList = lines,
        BillPayList = pays ?? Array.Empty<object>(),
    };

    /// <summary>A line of item (goods id, or account path) in 瓶, or in 箱 of 12 when box, with its amount, serials and the stock the phone knew.</summary>
    private static object Row(string number, string item, string qty, string price, string amount, string serial = "", string stockQty = "0", bool box = false) => new
    {
        BillNumberID = number, DetailRowID = "1", PTypeID_ = item, KTypeID_ = "", KTypeID2_ = "", UnitID_ = "", UnitNum = box ? "2" : "1", UnitName = "", UnitRate = box ? "12" : "1",
        PDAQty = qty, PDAPrice = price, PDADiscount = "1", PDADiscountPrice = price, Validdate = "", Serial = serial, StockQty = stockQty, DetailType = "1", UsedType = "1", Comment = "", DistTotal = amount,
    };

    private object[] Stock(string db, int whs) => host.Sql(db, "SELECT Qty,Total FROM PD_GoodsStock WHERE GoodsID=1 AND WhsID=@w", ("@w", whs)).Rows[0].ItemArray;

    [Fact]
    public async Task Phone_other_in_and_out_bills_move_goods_and_serials_at_their_amounts()
    {
        var (db, _) = NewAccountSet();
        var inBill = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "I-1", "OtherInBill", "1", new[] { Row("I-1", "1", "10", "2.5", "25", "S1,S2") }));
        Assert.Equal(("1", "过账成功!"), (inBill.Code(), inBill.Msg()));
        var head = host.Sql(db, "SELECT BillTypeID,BillCode,WhsID,BillQty,Total,IsDraft,PosElyID FROM PD_InOutWhsBill").Rows[0];
        Assert.Equal(new object[] { 303, "PH-I-1", 1, 10m, 25m, false, 7 }, head.ItemArray);
        Assert.Equal(new object[] { 1L, 1, 10m, 10m, 2.5m, 2.5m, 25m }, host.Sql(db, "SELECT GoodsID,WhsID,Qty,BSQty,Price,CostPrice,GoodsCostTotal FROM PD_InOutWhsDetail").Rows[0].ItemArray);
        Assert.Equal(new object[] { "S1", "S2" }, host.Sql(db, "SELECT Serial FROM PD_InOutWhsSerial WHERE BillTypeID=303 AND BillDID=1 ORDER BY ID").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
        Assert.Equal(new object[] { 110m, 225m }, Stock(db, 1));

        // Other out, saved as a draft and posted afterwards: 5 at 2 and serial S1 out.
        var outBill = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "O-1", "OtherOutBill", "0", new[] { Row("O-1", "1", "5", "2", "10", "S1") }));
        Assert.Equal(("1", "单据提交成功!"), (outBill.Code(), outBill.Msg()));
        var posted = await D9RepBills.Phone(host, "GraspD9BillDlyAccount", new { DbName = db, LoginId = "L1", UserTypeID = "1", BillType = "OtherOutBill", GraspBillID = "2" });
        Assert.Equal(("1", "过账成功！"), (posted.Code(), posted.Msg()));
        Assert.Equal(304, host.Sql(db, "SELECT BillTypeID FROM PD_InOutWhsBill WHERE BillNo=2").Rows[0][0]);
        Assert.Equal(new object[] { 105m, 215m }, Stock(db, 1));
        Assert.Equal(new object[] { "S1:0", "S2:1" }, host.Sql(db, "SELECT Serial+':'+CAST(Flag AS VARCHAR(2)) FROM BD_Goods_Serial ORDER BY Serial").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
    }

    [Fact]
    public async Task Phone_transfer_moves_boxes_out_of_the_second_warehouse_into_the_first_as_the_bill_reports_read_them()
    {
        var (db, _) = NewAccountSet();
        host.Sql(db, @"INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(2,1,30,2,60);
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice) VALUES(2,0,1,30,2);");
        var result = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "M-1", "SameMove", "1", new[] { Row("M-1", "1", "2", "24", "48", box: true) }, whs2: "2"));
        Assert.Equal(("1", "过账成功!"), (result.Code(), result.Msg()));
        Assert.Equal(new object[] { 301, 2, 1, 2m, 48m, 1, false }, host.Sql(db, "SELECT BillTypeID,OutWhsID,InWhsID,BillQty,Total,InspectTag,IsDraft FROM PD_AllotBill").Rows[0].ItemArray);
        Assert.Equal(new object[] { 2, 1, 2, 12m, 2m, 24m, 2m, 48m },
            host.Sql(db, "SELECT OutWhsID,InWhsID,UnitID,Convfactor,Qty,BSQty,CostPrice,GoodsCostTotal FROM PD_AllotDetail").Rows[0].ItemArray);
        var head = Assert.Single((await D9RepBills.Data(host, "GetBillReportOfBillHead", new { DbName = db, IsBusiness = "Woolprocess", BillType = "SameMove", BillNumberID = "1", CountNub = "1" })).EnumerateArray());
        Assert.Equal(("2", "1"), (head.Text("KTypeID2_"), head.Text("KTypeID_")));
        Assert.Equal(new object[] { 6m, 12m }, Stock(db, 2));
        Assert.Equal(new object[] { 124m, 248m }, Stock(db, 1));
    }

    [Fact]
    public async Task A_posted_phone_sale_takes_its_serial_out_of_the_serial_stock_report()
    {
        var (db, _) = NewAccountSet();
        await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "I-1", "OtherInBill", "1", new[] { Row("I-1", "1", "2", "2", "4", "S1,S2") }));
        var sale = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "S-1", "Sale", "1", new[] { Row("S-1", "1", "1", "3", "3", "S1") }, btype: "1"));
        Assert.Equal(("1", "过账成功!"), (sale.Code(), sale.Msg()));
        var report = await D9RepBills.Data(host, "GetSerialStockReport", new { DbName = db, LoginID = "L1", KTypeID = "", PTypeID = "", CargoID = "", GoodsNumber = "", Serial = "", CountNub = "1" });
        Assert.Equal(new[] { "S2" }, report.GetProperty("BodyList").Column("Serial"));
    }

    [Fact]
    public async Task Phone_loss_and_overflow_bills_take_out_and_bring_in_stock_and_a_loss_beyond_it_stays_a_draft()
    {
        var (db, _) = NewAccountSet();
        Assert.Equal("过账成功!", (await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "L-1", "LoseBill", "1", new[] { Row("L-1", "1", "3", "2", "6") }))).Msg());
        Assert.Equal("过账成功!", (await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "F-1", "OverFlowBill", "1", new[] { Row("F-1", "1", "5", "2", "10") }))).Msg());
        var bills = host.Sql(db, "SELECT BillTypeID,BillQty,Total,IsDraft FROM PD_LossSpillBill ORDER BY BillNo").Rows;
        Assert.Equal(new object[] { 305, 3m, 6m, false }, bills[0].ItemArray);
        Assert.Equal(new object[] { 306, 5m, 10m, false }, bills[1].ItemArray);
        Assert.Equal(new object[] { 102m, 204m }, Stock(db, 1));

        var beyond = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "L-2", "LoseBill", "1", new[] { Row("L-2", "1", "200", "2", "400") }));
        Assert.Equal(("1", "过账失败！库存数量不能为负：G1"), (beyond.Code(), beyond.Msg()));
        Assert.True((bool)host.Sql(db, "SELECT IsDraft FROM PD_LossSpillBill WHERE BillNo=3").Rows[0][0]);
        Assert.Equal(new object[] { 102m, 204m }, Stock(db, 1));
    }

    [Fact]
    public async Task Phone_receipt_and_expense_bills_keep_their_accounts_and_move_the_customers_balance()
    {
        var (db, _) = NewAccountSet();
        host.Sql(db, "INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Lvl,SonNum,Stt) VALUES('6601','办公费','000030000300001',3,0,1)");
        // A receipt of 80 in cash (account path 00001) with 5 off: the customer owes 85 less.
        var receipt = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "R-1", "CollectionBill", "1", new[] { Row("R-1", "00001", "1", "80", "80") }, btype: "1", preference: "5"));
        Assert.Equal(("1", "过账成功!"), (receipt.Code(), receipt.Msg()));
        Assert.Equal(new object[] { 402, 1, 85m, 5m, 0m, false }, host.Sql(db, "SELECT BillTypeID,BTypeID,Total,Privilege,BPTotal,IsDraft FROM MF_PayRecBill").Rows[0].ItemArray);
        Assert.Equal(new object[] { 1, 80m }, host.Sql(db, "SELECT FinanceID,Total FROM MF_PayRecDetail").Rows[0].ItemArray);
        // An expense of 30 for office costs (account 2), 20 of it paid in cash: 10 is left to pay the unit.
        var expense = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "E-1", "MoneyBill", "1", new[] { Row("E-1", "000030000300001", "1", "30", "30") }, btype: "1",
            paid: "20", pays: new object[] { new { BillID = "E-1", PayID = "1", PayTotal = "20", Comment = "" } }));
        Assert.Equal(("1", "过账成功!"), (expense.Code(), expense.Msg()));
        Assert.Equal(new object[] { 404, 1, 30m, 20m, 1, false }, host.Sql(db, "SELECT BillTypeID,BTypeID,Total,PayRecTotal,FinanceID,IsDraft FROM MF_FeeRecBill").Rows[0].ItemArray);
        Assert.Equal(new object[] { 2, 30m }, host.Sql(db, "SELECT FinanceID,Total FROM MF_FeeRecDetail").Rows[0].ItemArray);
        Assert.Equal(new object[] { 404, 1L, 1, 20m }, host.Sql(db, "SELECT BillTypeID,BillNo,FinanceID,Total FROM PD_MulAccounts").Rows[0].ItemArray);
        Assert.Equal(new object[] { -85m, 10m }, host.Sql(db, "SELECT QmAR,QmAP FROM BD_ARAP WHERE BTypeID=1").Rows[0].ItemArray);
    }

    [Fact]
    public async Task Phone_stock_count_records_the_difference_and_posting_sets_the_stock_to_the_count()
    {
        var (db, _) = NewAccountSet();
        var result = await D9RepBills.Phone(host, "UpLoadD9BillServer", PhoneBill(db, "C-1", "StockCheck", "1", new[] { Row("C-1", "1", "95", "0", "0", stockQty: "100") }));
        Assert.Equal(("1", "过账成功!"), (result.Code(), result.Msg()));
        Assert.Equal(new object[] { "PH-C-1", 1, false }, host.Sql(db, "SELECT BillCode,WhsID,IsDraft FROM PD_StockBill").Rows[0].ItemArray);
        Assert.Equal(new object[] { 1L, 1, 100m, 95m, -5m }, host.Sql(db, "SELECT GoodsID,WhsID,StockQty,CheckQty,PLQty FROM PD_StockDetail").Rows[0].ItemArray);
        Assert.Equal(new object[] { 95m, 190m }, Stock(db, 1));
    }

    [Fact]
    public async Task Bill_head_finds_goods_by_serial_in_the_warehouse_and_out_bills_only_serials_in_stock()
    {
        var (db, _) = NewAccountSet();
        host.Sql(db, @"INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(2,1,2,2.5,5);
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice,BatchNumber,ProductDate,EndDate) VALUES(2,0,1,2,2.4,'B1','2026-01-01','2027-01-01');
            INSERT INTO PD_GoodsSerial(Serial,GoodsID,WhsID,WhsPtID,BatchNumber,ProductDate,EndDate,Flag) VALUES('SN1',1,2,0,'B1','2026-01-01','2027-01-01',1);
            INSERT INTO PD_GoodsSerial(Serial,GoodsID,WhsID,WhsPtID,BatchNumber,ProductDate,EndDate,Flag) VALUES('SN2',1,2,0,'B1','2026-01-01','2027-01-01',0);");
        object Ask(string billType, string warehouse, string serial) => new { DbName = db, CodeWord = "", KTypeID = warehouse, BillType = billType, Serial = serial };

        var found = await D9RepBills.Phone(host, "BillHeadGetPTypeBySerial", Ask("Sale", "2", "SN1"));
        var row = Assert.Single(found.GetProperty("Data").EnumerateArray());
        Assert.Equal(("G1", "B1", "2027-01-01", "SN1"), (row.GetProperty("PTypeCode").GetString(), row.GetProperty("GoodsNumber").GetString(), row.GetProperty("ValidDate").GetString(), row.GetProperty("Serial").GetString()));
        Assert.Equal(2.5m, decimal.Parse(row.GetProperty("CostPrice").GetString()));   // cost method 1: the stock's average price
        // A serial already out is found for bills that bring goods in, not for those that take them out.
        Assert.Empty((await D9RepBills.Phone(host, "BillHeadGetPTypeBySerial", Ask("Sale", "2", "SN2"))).GetProperty("Data").EnumerateArray());
        Assert.Single((await D9RepBills.Phone(host, "BillHeadGetPTypeBySerial", Ask("SaleBack", "2", "SN2"))).GetProperty("Data").EnumerateArray());
        Assert.Empty((await D9RepBills.Phone(host, "BillHeadGetPTypeBySerial", Ask("Sale", "1", "SN1"))).GetProperty("Data").EnumerateArray());
        // Cost method 2: the batch's own cost.
        host.Sql(db, "UPDATE BD_Goods SET CostMethod=2 WHERE GoodsID=1");
        row = (await D9RepBills.Phone(host, "BillHeadGetPTypeBySerial", Ask("Sale", "2", "SN1"))).GetProperty("Data")[0];
        Assert.Equal(2.4m, decimal.Parse(row.GetProperty("CostPrice").GetString()));
        Assert.Equal("请传入单据类型", (await D9RepBills.Phone(host, "BillHeadGetPTypeBySerial", Ask("", "2", "SN1"))).Msg());
    }

    [Fact]
    public async Task Stock_quantity_is_given_by_warehouse_and_position_and_an_empty_list_is_refused()
    {
        var (db, _) = NewAccountSet();
        host.Sql(db, @"INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(2,1,7,2,14);
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice) VALUES(2,0,1,4,2);
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice) VALUES(2,3,1,3,2);");
        var result = await D9RepBills.Phone(host, "GetPTypeStockQty", new
        {
            DbName = db,
            PTypeList = new[] { new { PTypeID = "1", KTypeID = "2", CargoID = "3" }, new { PTypeID = "1", KTypeID = "", CargoID = "" } },
        });
        var rows = result.GetProperty("Data").EnumerateArray()
            .Select(r => (r.GetProperty("KTypeID").GetInt32(), r.GetProperty("CargoID").GetInt32(), decimal.Parse(r.GetProperty("BaseQty").GetString()))).OrderBy(x => x).ToList();
        // With warehouse 2 and position 3: that one; without a warehouse (after it): one row a warehouse and position.
        Assert.Equal(new[] { (1, 0, 100m), (2, 0, 4m), (2, 3, 3m), (2, 3, 3m) }, rows);
        var empty = await D9RepBills.Phone(host, "GetPTypeStockQty", new { DbName = db, PTypeList = Array.Empty<object>() });
        Assert.Equal(("0", "APP请求PTypeList为空"), (empty.Code(), empty.Msg()));
    }

    // ---------------- 11. data for the phone ----------------

    /// <summary>A second user L2 (operator 8) whose role may see warehouse 1 only, and two price names, one shown.</summary>
    private void LimitsAndPrices(string db) =>
        host.Sql(db, @"INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted,IsStop) VALUES('L2','clerk','pw2',0,'8',0,0);
            INSERT INTO SS_Role(RoleName,WhsLimitTag,BtypeLimitTag,FinanceLimitTag) VALUES('一号仓',1,2,2);
            INSERT INTO SS_Oper_Role(OperID,RoleID) VALUES(8,1);
            INSERT INTO SS_Whs_Jur(RoleID,WhsID,Flag) VALUES(1,1,0);
            INSERT INTO BD_PriceName(ColName,PriceName,IsDisplay,DisplayName) VALUES('Price1','批发价',1,'批发价');
            INSERT INTO BD_PriceName(ColName,PriceName,IsDisplay,DisplayName) VALUES('Price2','会员价',0,'会员价');");

    /// <summary>Downloads the zip the phone is given and opens the SQLite file in it.</summary>
    private async Task<SqliteConnection> OpenPhoneFile(string zipName)
    {
        var zip = await host.D9.GetAsync("D9DB/" + zipName);
        Assert.Equal(200, (int)zip.StatusCode);
        using var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync());
        var entry = Assert.Single(archive.Entries.Where(e => e.Name == Path.ChangeExtension(zipName, ".db")));
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        entry.ExtractToFile(file);
        var conn = new SqliteConnection($"Data Source={file};Pooling=False");
        conn.Open();
        return conn;
    }

    private static List<object[]> Rows(SqliteConnection conn, string sql)
    {
        using var cmd = new SqliteCommand(sql, conn);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read()) { var row = new object[reader.FieldCount]; reader.GetValues(row); rows.Add(row); }
        return rows;
    }

    [Fact]
    public async Task Phone_downloads_its_database_filled_from_the_account_set()
    {
        var (db, phoneCode) = NewAccountSet();
        LimitsAndPrices(db);
        host.Sql(db, "INSERT INTO MdD9_Sysdata(TypeName,TypeValues) VALUES('UpdateDBTimer','')");
        var result = await D9RepBills.Phone(host, "DownLoadD9DB", new { DbName = db, D9PhoneCode = phoneCode });
        Assert.Equal("1", result.Code());
        string zipName = result.GetProperty("Data").GetString();
        Assert.Equal(db + phoneCode[^5..] + ".zip", zipName);

        using var conn = await OpenPhoneFile(zipName);
        Assert.Equal(new object[] { "1", "00001", "G1", "可乐", "0" }, Rows(conn, "SELECT TypeID_,ParID,UserCode,FullName,IsStop FROM PType WHERE Sonnum='0'").Single());
        Assert.Equal(new object[] { "T1", "T2" }, Rows(conn, "SELECT UserCode FROM PType WHERE Sonnum='99' ORDER BY UserCode").Select(r => r[0]));
        Assert.Equal(new object[] { 1L, 1L, 100.0, 2.0, 200.0 }, Rows(conn, "SELECT KTypeID_,PTypeID_,Qty,Price,Total FROM GoodsStocks").Single());
        // The units of the goods, matched to the phone's unit list, with their barcodes.
        var units = Rows(conn, "SELECT u.UnitNum,u.UnitName,u.UnitRate,u.IsDefault,u.UnitPrice,b.FullBarCode FROM PTypeUnit u JOIN PTypeBarCode b ON b.UnitID_=u.UnitID_ ORDER BY u.UnitNum");
        Assert.Equal(new object[] { 1L, "瓶", 1.0, 1L, 3.5, "6900001" }, units[0]);
        Assert.Equal(new object[] { 2L, "箱", 12.0, 0L, 40.0, "6900012" }, units[1]);
        Assert.Equal(new object[] { "瓶", "箱" }, Rows(conn, "SELECT FullName FROM Units ORDER BY FullName").Select(r => r[0]));
        Assert.Equal(new object[] { "Price1", "StockPrice" }, Rows(conn, "SELECT PriceTypeID FROM PriceType ORDER BY SortNum").Select(r => r[0]));
        Assert.Equal(new object[] { "K001", "老客户" }, Rows(conn, "SELECT UserCode,FullName FROM BType WHERE Sonnum='0'").Single());
        Assert.Equal(new object[] { "K1", "K2" }, Rows(conn, "SELECT UserCode FROM Stock ORDER BY UserCode").Select(r => r[0]));
        // The users and the limits of their roles: L2 may see warehouse 1 only; L1 has no role and so no limit.
        var users = Rows(conn, "SELECT LoginID,RoleID,StockLimitTag,BTypeLimitTag FROM MdD9_User ORDER BY LoginID");
        Assert.Equal(new object[] { "L1", null, 2L, 2L }, users[0].Select(v => v is DBNull ? null : v));
        Assert.Equal(new object[] { "L2", 1L, 1L, 2L }, users[1]);
        Assert.Equal(new object[] { 1L, "1", 2L, "0" }, Rows(conn, "SELECT RoleID,RightID,RState,ClassTag FROM MdD9_KTypeRight").Single());
        Assert.Equal(new object[] { 1L, "00000", 2L, "1" }, Rows(conn, "SELECT RoleID,RightID,RState,ClassTag FROM MdD9_BTypeRight").Single());
        Assert.NotEqual("", host.Sql(db, "SELECT TypeValues FROM MdD9_Sysdata WHERE TypeName='UpdateDBTimer'").Rows[0][0]);
    }

    [Fact]
    public async Task Download_within_a_minute_of_the_last_build_names_the_zip_without_building_it_again()
    {
        var (db, phoneCode) = NewAccountSet();
        host.Sql(db, "INSERT INTO MdD9_Sysdata(TypeName,TypeValues) VALUES('DbDateTimer',CONVERT(VARCHAR(20),GETDATE(),120))");
        var recent = await D9RepBills.Phone(host, "DownLoadD9DB", new { DbName = db, D9PhoneCode = phoneCode });
        Assert.Equal(("1", db + phoneCode[^5..] + ".zip"), (recent.Code(), recent.GetProperty("Data").GetString()));
        Assert.Equal(404, (int)(await host.D9.GetAsync("D9DB/" + db + phoneCode[^5..] + ".zip")).StatusCode);

        host.Sql(db, "UPDATE MdD9_Sysdata SET TypeValues=CONVERT(VARCHAR(20),DATEADD(minute,-2,GETDATE()),120) WHERE TypeName='DbDateTimer'");
        var before = DateTime.Now.AddSeconds(-5);
        var built = await D9RepBills.Phone(host, "DownLoadD9DB", new { DbName = db, D9PhoneCode = phoneCode });
        using var conn = await OpenPhoneFile(built.GetProperty("Data").GetString());
        Assert.Single(Rows(conn, "SELECT * FROM PType WHERE Sonnum='0'"));
        Assert.True(DateTime.Parse((string)host.Sql(db, "SELECT TypeValues FROM MdD9_Sysdata WHERE TypeName='DbDateTimer'").Rows[0][0]) >= before);
    }

    private static object Team(string name, object tags) => new { TableTeam = name, TableMaxTag = tags };

    [Fact]
    public async Task Sync_sends_each_team_the_rows_changed_after_its_tags()
    {
        var (db, _) = NewAccountSet();
        LimitsAndPrices(db);
        host.Sql(db, @"INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt,UpdateDate) VALUES('G2','雪碧',2,0,1,'2026-06-01');
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,BarCode,Stt) VALUES(2,1,'瓶',1,'6900002',1);");
        var result = await D9RepBills.Phone(host, "SyncRenewalData", new
        {
            DbName = db, D9PhoneCode = "PHONE", LoginID = "L1",
            SyncTeamList = new[]
            {
                Team("PTypeTeam", new { Units_MaxTime = "", PriceType_MaxTime = "", PType_MaxNumber = "2026-03-01 00:00:00" }),
                Team("StockTeam", new { Stock_MaxNumber = "" }),
                Team("UserTeam", new { User_MaxTime = "" }),
            },
        });
        Assert.Equal("1", result.Code());
        var teams = result.GetProperty("Data").EnumerateArray().ToList();
        Assert.Equal(new[] { "PTypeTeam", "StockTeam", "UserTeam" }, teams.Select(t => t.GetProperty("TableTeam").GetString()));
        // Goods, their units and barcodes: only G2, changed after the tag; the classes always.
        var goods = teams[0].GetProperty("TableData");
        Assert.Equal(new[] { "G2", "T1", "T2" }, goods.GetProperty("PType").EnumerateArray().Select(r => r.GetProperty("UserCode").GetString()).OrderBy(c => c));
        Assert.Equal("2", goods.GetProperty("PTypeUnit").EnumerateArray().Single().GetProperty("PTypeID_").GetString());
        Assert.Equal("6900002", goods.GetProperty("PTypeBarCode").EnumerateArray().Single().GetProperty("FullBarCode").GetString());
        Assert.Equal(new[] { "Price1", "StockPrice" }, goods.GetProperty("PriceType").EnumerateArray().Select(r => r.GetProperty("PriceTypeID").GetString()));
        // Warehouses with the warehouse rights of each role, users with their roles' limits.
        var stock = teams[1].GetProperty("TableData");
        Assert.Equal(2, stock.GetProperty("Stock").EnumerateArray().Count(r => r.GetProperty("Sonnum").GetString() == "0"));
        Assert.Equal("1", stock.GetProperty("MdD9_KTypeRight").EnumerateArray().Single().GetProperty("RightID").GetString());
        var l2 = teams[2].GetProperty("TableData").GetProperty("MdD9_User").EnumerateArray().Single(u => u.GetProperty("LoginId").GetString() == "L2");
        Assert.Equal("1", l2.GetProperty("StockLimitTag").ToString());
    }
}
