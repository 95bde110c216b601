using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Serial-number reports of the phone (serials in stock, the stock report of serials, a serial's track through the
/// bills, the serials of a bill), the goods and customer class trees, and the price track of goods.
/// </summary>
[Collection("apps")]
public class D9ReportSerialsTests
{
    private readonly AppHost host;

    public D9ReportSerialsTests(AppHost host) => this.host = host;

    /// <summary>Serials of G1: SN-001 (sold), SN-002 in K1 (batch P1, from B1), SN-101 in K2 (batch P2, from B2);
    /// of G2: SN-201 in K1 (batch P3, from B1).</summary>
    private string SerialRows()
    {
        string db = D9RepBills.NewAccountSet(host);
        // Flag 1 marks a serial in stock. SN-001 has Flag 0 and is left out of every stock list.
        host.Sql(db, @"INSERT INTO PD_GoodsSerial(Serial,GoodsID,WhsID,BatchNumber,ProductDate,EndDate,InBTypeID,InTime,Flag) VALUES('SN-001',1,1,'P1','2024-01-01','2025-01-01',1,'2024-03-02 09:00:00',0);
            INSERT INTO PD_GoodsSerial(Serial,GoodsID,WhsID,BatchNumber,ProductDate,EndDate,InBTypeID,InTime,Flag) VALUES('SN-002',1,1,'P1','2024-01-01','2025-01-01',1,'2024-03-02 09:00:00',1);
            INSERT INTO PD_GoodsSerial(Serial,GoodsID,WhsID,BatchNumber,ProductDate,EndDate,InBTypeID,InTime,Flag) VALUES('SN-101',1,2,'P2','2024-02-01','2025-02-01',2,'2024-03-03 10:30:00',1);
            INSERT INTO PD_GoodsSerial(Serial,GoodsID,WhsID,BatchNumber,ProductDate,EndDate,InBTypeID,InTime,Flag) VALUES('SN-201',2,1,'P3','2024-02-15','2025-02-15',1,'2024-03-04 08:00:00',1);");
        return db;
    }

    /// <summary>
    /// The batch goes in GoodsNumber.
    /// </summary>
    private static object StockQuery(string db, string ptype = "", string ktype = "", string batch = "", string countNub = "1") =>
        new { DbName = db, LoginID = "L1", KTypeID = ktype, PTypeID = ptype, GoodsNumber = batch, ProduceDate = "", ValidDate = "", CargoID = "", CountNub = countNub };

    [Fact]
    public async Task Serial_stock_lists_the_serials_of_goods_in_stock()
    {
        string db = SerialRows();
        var rows = await D9RepBills.Data(host, "GetSerialStock", StockQuery(db, ptype: "1"));
        Assert.Equal(new[] { "SN-002", "SN-101" }, rows.Column("Serial"));
        // The time in stock comes back cut to the minute.
        Assert.Equal(new[] { "2024-03-02 09:00", "2024-03-03 10:30" }, rows.Column("InKtypeTime"));
        Assert.Equal(new[] { "SN-101" }, (await D9RepBills.Data(host, "GetSerialStock", StockQuery(db, ptype: "1", ktype: "2"))).Column("Serial"));
        // Batch P1 also holds SN-001, which is not in stock.
        Assert.Equal(new[] { "SN-002" }, (await D9RepBills.Data(host, "GetSerialStock", StockQuery(db, ptype: "1", batch: "P1", countNub: "0"))).Column("Serial"));
    }

    private static object ReportQuery(string db, string loginID, string serial = "", string countNub = "1") =>
        new { DbName = db, LoginID = loginID, KTypeID = "", PTypeID = "", CargoID = "", GoodsNumber = "", Serial = serial, CountNub = countNub };

    [Fact]
    public async Task Serial_stock_report_counts_and_describes_the_serials_in_stock()
    {
        string db = SerialRows();
        var data = await D9RepBills.Data(host, "GetSerialStockReport", ReportQuery(db, "L1"));
        // SN-001 is sold, so 3 of the 4 serials count.
        Assert.Equal(3m, data.Num("SumQty"));
        var rows = data.GetProperty("BodyList");
        Assert.Equal(new[] { "SN-002", "SN-101", "SN-201" }, rows.Column("Serial"));
        // rows[1] is SN-101, which lies in K2, belongs to G1, came from B2 and is in batch P2.
        Assert.Equal(("二号仓", "可乐", "乙公司", "P2", "2024-03-03 10:30"),
            (rows[1].Text("KTypeName"), rows[1].Text("PTypeName"), rows[1].Text("InBTypeName"), rows[1].Text("GoodsNumber"), rows[1].Text("InKTypeTime")));
        Assert.Equal(new[] { "雪碧" }, (await D9RepBills.Data(host, "GetSerialStockReport", ReportQuery(db, "L1", serial: "SN-201"))).GetProperty("BodyList").Column("PTypeName"));
    }

    [Fact]
    public async Task Serial_stock_report_keeps_to_the_users_warehouses_and_pages_by_twenty()
    {
        string db = SerialRows();
        // L3 limited to K1 sees SN-002 and SN-201 only.
        D9RepBills.LimitL3(host, db, 1, 2, "INSERT INTO SS_Whs_Jur(RoleID,WhsID,Flag) VALUES(1,1,0);");
        var limited = await D9RepBills.Data(host, "GetSerialStockReport", ReportQuery(db, "L3"));
        Assert.Equal(2m, limited.Num("SumQty"));
        Assert.Equal(new[] { "SN-002", "SN-201" }, limited.GetProperty("BodyList").Column("Serial"));

        // 25 more serials in K1 make 28. Page 1 takes SN-002, SN-101, SN-201 and SN-300 to SN-316,
        // so page 2 starts at SN-317.
        host.Sql(db, string.Concat(Enumerable.Range(300, 25).Select(i => $"INSERT INTO PD_GoodsSerial(Serial,GoodsID,WhsID,InTime,Flag) VALUES('SN-{i}',2,1,'2024-03-05',1);")));
        var first = await D9RepBills.Data(host, "GetSerialStockReport", ReportQuery(db, "L1"));
        Assert.Equal((28m, 20), (first.Num("SumQty"), first.GetProperty("BodyList").GetArrayLength()));
        var second = await D9RepBills.Data(host, "GetSerialStockReport", ReportQuery(db, "L1", countNub: "2"));
        // Unlike the order report, SumQty is repeated on every page.
        Assert.Equal((28m, 8), (second.Num("SumQty"), second.GetProperty("BodyList").GetArrayLength()));
        Assert.Equal("SN-317", second.GetProperty("BodyList")[0].Text("Serial"));
    }

    /// <summary>Purchase CG-1 (posted March 2nd) brought SN-001 and SN-002 (line 1, G1) and SN-201 (line 2, G2); sale
    /// XS-1 (posted March 6th) took SN-001 out; draft XS-2 and red XS-3 hold SN-001 too.</summary>
    private void BillSerialRows(string db) =>
        host.Sql(db, @"INSERT INTO PD_PchBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,Total,Creator,PosTime,Stt,Red,IsDraft,AuditStatus) VALUES('CG-1','2024-03-02',1,1,1,1,500,1,'2024-03-02 10:00:00',0,0,0,0);
            INSERT INTO PD_PchDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES(1,'2024-03-02',1,1,1,1,2,2,500,0);
            INSERT INTO PD_PchDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES(1,'2024-03-02',2,1,1,1,1,1,10,0);
            INSERT INTO PD_PchSerial(Serial,BillDID) VALUES('SN-001',1);
            INSERT INTO PD_PchSerial(Serial,BillDID) VALUES('SN-002',1);
            INSERT INTO PD_PchSerial(Serial,BillDID) VALUES('SN-201',2);
            INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,Total,Creator,PosTime,Stt,Red,IsDraft,AuditStatus) VALUES('XS-1','2024-03-06',2,1,2,1,300,1,'2024-03-06 10:00:00',0,0,0,0);
            INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,Total,Creator,PosTime,Stt,Red,IsDraft,AuditStatus) VALUES('XS-2','2024-03-07',2,1,2,1,300,1,NULL,0,0,1,0);
            INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,Total,Creator,PosTime,Stt,Red,IsDraft,AuditStatus) VALUES('XS-3','2024-03-08',2,1,2,1,300,1,'2024-03-08 10:00:00',0,1,0,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES(1,'2024-03-06',1,1,1,1,1,1,300,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES(2,'2024-03-07',1,1,1,1,1,1,300,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES(3,'2024-03-08',1,1,1,1,1,1,300,0);
            INSERT INTO PD_SellSerial(Serial,BillDID) VALUES('SN-001',1);
            INSERT INTO PD_SellSerial(Serial,BillDID) VALUES('SN-001',2);
            INSERT INTO PD_SellSerial(Serial,BillDID) VALUES('SN-001',3);");

    private static object TrackQuery(string db, string serial, string beginDate = "2024-03-01") =>
        new { DbName = db, LoginID = "L1", KTypeID = "", PTypeID = "", BeginDate = beginDate, EndDate = "2024-03-31", Serial = serial, CountNub = "1" };

    [Fact]
    public async Task Serial_track_follows_a_serial_through_its_posted_bills()
    {
        string db = SerialRows();
        BillSerialRows(db);
        var rows = await D9RepBills.Data(host, "GetSerialTrackReport", TrackQuery(db, "SN-001"));
        // Draft XS-2 and red XS-3 hold SN-001 too but are left out, so only posted bills that are
        // not red appear.
        Assert.Equal(new[] { "CG-1", "XS-1" }, rows.Column("BillCode"));
        Assert.Equal(new[] { "采购入库单", "销售出库单" }, rows.Column("BillName"));
        Assert.Equal(new[] { "甲公司", "乙公司" }, rows.Column("BTypeName"));
        // XS-1 was made by clerk E2, 李四.
        Assert.Equal(("2024-03-06", "一号仓", "可乐", "李四"), (rows[1].Text("BillDate"), rows[1].Text("KTypeName"), rows[1].Text("PTypeName"), rows[1].Text("ETypeName")));
        // CG-1, dated March 2nd, falls before the begin date.
        Assert.Equal(new[] { "XS-1" }, (await D9RepBills.Data(host, "GetSerialTrackReport", TrackQuery(db, "SN-001", beginDate: "2024-03-05"))).Column("BillCode"));
        Assert.Equal(new[] { "CG-1" }, (await D9RepBills.Data(host, "GetSerialTrackReport", TrackQuery(db, "SN-201"))).Column("BillCode"));
    }

    [Fact]
    public async Task Serial_bill_gives_the_serials_of_a_bill_or_of_one_of_its_lines()
    {
        string db = SerialRows();
        BillSerialRows(db);
        var rows = await D9RepBills.Data(host, "GetSerialBill", new { DbName = db, BillType = "Buy", BillNumberID = "1", DetailID = "" });
        // The rows are sorted here, so the checks do not rest on reply order.
        Assert.Equal(new[] { "1:SN-001", "1:SN-002", "2:SN-201" }, rows.EnumerateArray().Select(r => r.Text("DetailID") + ":" + r.Text("Serial")).OrderBy(s => s));
        Assert.Equal(new[] { "SN-201" }, (await D9RepBills.Data(host, "GetSerialBill", new { DbName = db, BillType = "Buy", BillNumberID = "1", DetailID = "2" })).Column("Serial"));
        // Leaving DetailID out behaves like an empty DetailID and returns all 3.
        Assert.Equal(3, (await D9RepBills.Data(host, "GetSerialBill", new { DbName = db, BillType = "Buy", BillNumberID = "1" })).GetArrayLength());
        // A sale order is refused with Code "0" and a message instead of data.
        var order = await D9RepBills.Phone(host, "GetSerialBill", new { DbName = db, BillType = "SaleOrder", BillNumberID = "1", DetailID = "" });
        Assert.Equal(("0", "当前单据不支持查看序列号"), (order.GetProperty("Code").GetString(), order.GetProperty("Msg").GetString()));
    }

    /// <summary>
    /// ParID "00000" is the root. CountNub "0" returns every row, as the 22-row check shows.
    /// </summary>
    private static object ClassQuery(string db, string loginID, string parID, string condition = "", string countNub = "0") =>
        new { DbName = db, LoginID = loginID, ParID = parID, Condition = condition, CountNub = countNub };

    [Fact]
    public async Task Goods_class_list_walks_the_tree_searches_leaves_and_pages_by_twenty()
    {
        string db = D9RepBills.NewAccountSet(host);
        // Path 0000100001 puts T11 under T1, whose SonNum is raised to match.
        host.Sql(db, "UPDATE BD_Goods_Type SET SonNum=1 WHERE TypeCode='T1'; INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('T11',2,'0000100001',0,1,'碳酸饮料',2);");
        var top = await D9RepBills.Data(host, "GetPTypeClassList", ClassQuery(db, "L1", "00000"));
        Assert.Equal(new[] { "T1", "T2" }, top.Column("PTypeCode"));
        // A class's ID is its path, and level-1 classes have 00000 as parent.
        Assert.Equal(("00001", "00000", "1"), (top[0].Text("PTypeID"), top[0].Text("ParID"), top[0].Text("Level")));
        var children = await D9RepBills.Data(host, "GetPTypeClassList", ClassQuery(db, "L1", "00001"));
        Assert.Equal(("碳酸饮料", "0000100001", "00001"), (children[0].Text("PTypeName"), children[0].Text("PTypeID"), children[0].Text("ParID")));
        // Searching from the root reaches the level-2 class.
        Assert.Equal(new[] { "碳酸饮料" }, (await D9RepBills.Data(host, "GetPTypeClassList", ClassQuery(db, "L1", "00000", condition: "饮料"))).Column("PTypeName"));

        // T2 gets 22 children with paths 0000200010 to 0000200031: 20 on page 1, T230 and T231 on
        // page 2, and all 22 with CountNub "0".
        host.Sql(db, "UPDATE BD_Goods_Type SET SonNum=22 WHERE TypeCode='T2';" + string.Concat(Enumerable.Range(10, 22).Select(i =>
            $"INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('T2{i}',3,'00002000{i}',0,1,'零食{i}',2);")));
        Assert.Equal(20, (await D9RepBills.Data(host, "GetPTypeClassList", ClassQuery(db, "L1", "00002", countNub: "1"))).GetArrayLength());
        Assert.Equal(new[] { "T230", "T231" }, (await D9RepBills.Data(host, "GetPTypeClassList", ClassQuery(db, "L1", "00002", countNub: "2"))).Column("PTypeCode"));
        Assert.Equal(22, (await D9RepBills.Data(host, "GetPTypeClassList", ClassQuery(db, "L1", "00002"))).GetArrayLength());
    }

    [Fact]
    public async Task Customer_class_list_walks_the_tree_and_keeps_to_the_users_customer_classes()
    {
        string db = D9RepBills.NewAccountSet(host);
        var top = await D9RepBills.Data(host, "GetBTypeClassList", ClassQuery(db, "L1", "00000"));
        Assert.Equal(new[] { "华东客户", "华南客户" }, top.Column("BTypeName"));
        Assert.Equal(("00002", "00000"), (top[1].Text("BTypeID"), top[1].Text("ParID")));
        Assert.Equal(new[] { "C2" }, (await D9RepBills.Data(host, "GetBTypeClassList", ClassQuery(db, "L1", "00000", condition: "华南"))).Column("BTypeCode"));
        // L3 is granted customer class row 2 only, which the result shows as 华东客户.
        D9RepBills.LimitL3(host, db, 2, 1, "INSERT INTO SS_BtypeType_Jur(RoleID,BtypeTypeID) VALUES(1,2);");
        Assert.Equal(new[] { "华东客户" }, (await D9RepBills.Data(host, "GetBTypeClassList", ClassQuery(db, "L3", "00000"))).Column("BTypeName"));
    }

    [Fact]
    public async Task Price_track_gives_the_last_prices_of_goods_by_unit_and_customer()
    {
        string db = D9RepBills.NewAccountSet(host);
        // The discounts are stored as text, yet they come back as numbers, so '0.9' reads as 0.9.
        host.Sql(db, @"INSERT INTO PD_PriceTrail(BtypeID,GoodsID,UnitID,PchPrice,SellPrice,PchDis,SellDis,PchDate,SellDate) VALUES(1,1,1,250,300,'1','0.9','2024-03-02','2024-03-06');
            INSERT INTO PD_PriceTrail(BtypeID,GoodsID,UnitID,PchPrice,SellPrice,PchDis,SellDis,PchDate,SellDate) VALUES(1,1,2,2900,3500,'1','1','2024-03-02','2024-03-06');
            INSERT INTO PD_PriceTrail(BtypeID,GoodsID,UnitID,PchPrice,SellPrice,PchDis,SellDis,PchDate,SellDate) VALUES(2,2,1,8,10,'1','1','2024-03-03','2024-03-07');");
        // The rows are put in sale-price order so the checks do not rest on reply order.
        var rows = (await D9RepBills.Data(host, "GetPriceTrackOnLine", new { DbName = db, PTypeID = "1", BTypeID = "1" })).EnumerateArray().OrderBy(r => r.Num("SalePrice")).ToList();
        Assert.Equal(new[] { "U-GUAN", "U-XIANG" }, rows.Select(r => r.Text("UnitID")));
        Assert.Equal((250m, 300m, 0.9m, 1m), (rows[0].Num("BuyPrice"), rows[0].Num("SalePrice"), rows[0].Num("SaleDiscount"), rows[0].Num("BuyDiscount")));
        Assert.Equal((2900m, 3500m), (rows[1].Num("BuyPrice"), rows[1].Num("SalePrice")));

        // A comma list of goods with no customer returns all 3 rows.
        Assert.Equal(3, (await D9RepBills.Data(host, "GetPriceTrackOnLine", new { DbName = db, PTypeID = "1,2", BTypeID = "" })).GetArrayLength());
        // With no goods given, customer B2 returns only its G2 row.
        var other = Assert.Single((await D9RepBills.Data(host, "GetPriceTrackOnLine", new { DbName = db, PTypeID = "", BTypeID = "2" })).EnumerateArray());
        Assert.Equal(("2", "U-PING", 10m), (other.Text("PTypeID"), other.Text("UnitID"), other.Num("SalePrice")));
    }
}
