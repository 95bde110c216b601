using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Order reports of the phone: sale orders by goods, customer and clerk (ordered, delivered and open quantities and
/// totals), the orders and bills that may still be called into a new bill, and the open lines of one of them.
/// </summary>
[Collection("apps")]
public class D9ReportOrdersTests
{
    private readonly AppHost host;

    public D9ReportOrdersTests(AppHost host) => this.host = host;

    /// <summary>Sale orders: XD-1 (March 5th, B1, K1, E1, by operator 1) for 26 罐 G1 (260, 12 delivered for 120) and
    /// 10 G2 (100); XD-2 (March 10th, B2, K2, E2, by operator 2) for 5 G1 (60); XD-3 in May for 100 G1.</summary>
    private string OrderRows()
    {
        string db = D9RepBills.NewAccountSet(host);
        host.Sql(db, @"INSERT INTO PD_SellOrdBill(BillCode,BillDate,DlvDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,Stt,StopTag,IsDraft,AuditStatus,Summary) VALUES('XD-1','2024-03-05','2024-03-20',1,1,1,1,36,360,1,0,0,0,0,'急单');
            INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Price,DiscTotal,TaxTotal,Total,ComQty,ComTotal,StopTag,Gift) VALUES(1,'2024-03-05',1,1,1,1,26,26,10,260,260,260,12,120,0,0);
            INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Price,DiscTotal,TaxTotal,Total,ComQty,ComTotal,StopTag,Gift) VALUES(1,'2024-03-05',2,1,1,1,10,10,10,100,100,100,0,0,0,0);
            INSERT INTO PD_SellOrdBill(BillCode,BillDate,DlvDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,Stt,StopTag,IsDraft,AuditStatus) VALUES('XD-2','2024-03-10','2024-03-25',2,1,2,2,5,60,2,0,0,0,0);
            INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Price,DiscTotal,TaxTotal,Total,ComQty,ComTotal,StopTag,Gift) VALUES(2,'2024-03-10',1,2,1,1,5,5,12,60,60,60,0,0,0,0);
            INSERT INTO PD_SellOrdBill(BillCode,BillDate,DlvDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,Stt,StopTag,IsDraft,AuditStatus) VALUES('XD-3','2024-05-01','2024-05-10',1,1,1,1,100,1000,1,0,0,0,0);
            INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Price,DiscTotal,TaxTotal,Total,ComQty,ComTotal,StopTag,Gift) VALUES(3,'2024-05-01',1,1,1,1,100,100,10,1000,1000,1000,0,0,0,0);");
        return db;
    }

    private static object ReportQuery(string db, string loginID, string countNub = "1", string hasUserOver = "1", string ptype = "", string ktype = "", string btype = "", string etype = "") =>
        new { DbName = db, LoginID = loginID, PTypeID = ptype, KTypeID = ktype, BTypeID = btype, ETypeID = etype, BeginDate = "2024-03-01", EndDate = "2024-03-31", HasUserOver = hasUserOver, CountNub = countNub };

    [Fact]
    public async Task Order_report_by_goods_gives_ordered_delivered_and_open_quantities_in_units()
    {
        string db = OrderRows();
        var data = await D9RepBills.Data(host, "GetOrderReportOfPType", ReportQuery(db, "L1"));
        Assert.Equal((41m, 12m, 29m), (data.Num("SumOrderQty"), data.Num("SumReachQty"), data.Num("SumUnQty")));
        Assert.Equal((420m, 120m, 300m), (data.Num("SumOrderTotal"), data.Num("SumReachTotal"), data.Num("SumUnTotal")));
        var rows = data.GetProperty("BodyList");
        Assert.Equal(new[] { "G1", "G2" }, rows.Column("PTypeCode"));
        Assert.Equal((31m, 320m, 200m, "罐"), (rows[0].Num("BaseQty"), rows[0].Num("Total"), rows[0].Num("UnTotal"), rows[0].Text("BaseUnit")));
        Assert.Equal(("2箱7罐", "1箱", "1箱7罐"), (rows[0].Text("AuxUnitQty"), rows[0].Text("ReachAuxUnitQty"), rows[0].Text("UnAuxUnitQty")));
        Assert.Equal(("10瓶", "", "10瓶"), (rows[1].Text("AuxUnitQty"), rows[1].Text("ReachAuxUnitQty"), rows[1].Text("UnAuxUnitQty")));
    }

    [Fact]
    public async Task Order_report_by_customer_totals_each_customers_orders()
    {
        string db = OrderRows();
        var data = await D9RepBills.Data(host, "GetOrderReportOfBType", ReportQuery(db, "L1"));
        Assert.Equal((41m, 420m), (data.Num("SumOrderQty"), data.Num("SumOrderTotal")));
        var rows = data.GetProperty("BodyList");
        Assert.Equal(new[] { "甲公司", "乙公司" }, rows.Column("BTypeName"));
        Assert.Equal((36m, 360m, 12m, 120m, 24m, 240m), (rows[0].Num("Qty"), rows[0].Num("Total"), rows[0].Num("ReachQty"), rows[0].Num("ReachTotal"), rows[0].Num("UnQty"), rows[0].Num("UnTotal")));
        Assert.Equal((5m, 60m, 0m), (rows[1].Num("Qty"), rows[1].Num("Total"), rows[1].Num("ReachQty")));
    }

    [Fact]
    public async Task Order_report_by_clerk_totals_each_clerks_orders()
    {
        string db = OrderRows();
        var rows = (await D9RepBills.Data(host, "GetOrderReportOfEType", ReportQuery(db, "L1"))).GetProperty("BodyList");
        Assert.Equal(new[] { "张三", "李四" }, rows.Column("ETypeName"));
        Assert.Equal((36m, 360m, 240m), (rows[0].Num("Qty"), rows[0].Num("Total"), rows[0].Num("UnTotal")));
        Assert.Equal((5m, 60m), (rows[1].Num("Qty"), rows[1].Num("Total")));
    }

    [Fact]
    public async Task Order_reports_keep_to_the_users_orders_warehouses_customers_and_filters()
    {
        string db = OrderRows();
        async Task<decimal> Sum(string method, object query) => (await D9RepBills.Data(host, method, query)).Num("SumOrderQty");
        // L2 may see only the orders operator 2 made.
        var own = await D9RepBills.Data(host, "GetOrderReportOfPType", ReportQuery(db, "L2"));
        Assert.Equal(5m, own.Num("SumOrderQty"));
        Assert.Equal(new[] { "G1" }, own.GetProperty("BodyList").Column("PTypeCode"));
        Assert.Equal(new[] { "李四" }, (await D9RepBills.Data(host, "GetOrderReportOfEType", ReportQuery(db, "L2"))).GetProperty("BodyList").Column("ETypeName"));
        // Filters: warehouse, clerk, goods, customer type (by its path).
        Assert.Equal(5m, await Sum("GetOrderReportOfPType", ReportQuery(db, "L1", ktype: "2")));
        Assert.Equal(36m, await Sum("GetOrderReportOfBType", ReportQuery(db, "L1", etype: "1")));
        Assert.Equal(10m, await Sum("GetOrderReportOfEType", ReportQuery(db, "L1", ptype: "2")));
        Assert.Equal(5m, await Sum("GetOrderReportOfPType", ReportQuery(db, "L1", btype: "00002")));
        // Stopped lines are left out unless asked for.
        host.Sql(db, "UPDATE PD_SellOrdDetail SET StopTag=1 WHERE GoodsID=2");
        var open = await D9RepBills.Data(host, "GetOrderReportOfPType", ReportQuery(db, "L1", hasUserOver: "0"));
        Assert.Equal(31m, open.Num("SumOrderQty"));
        Assert.Equal(new[] { "G1" }, open.GetProperty("BodyList").Column("PTypeCode"));
        Assert.Equal(41m, await Sum("GetOrderReportOfPType", ReportQuery(db, "L1")));
        // L3 may use warehouse K1 and customer B1 only.
        D9RepBills.LimitL3(host, db, 1, 1, "INSERT INTO SS_Whs_Jur(RoleID,WhsID,Flag) VALUES(1,1,0); INSERT INTO SS_Btype_Jur(RoleID,BtypeID,Flag) VALUES(1,1,0);");
        Assert.Equal(36m, await Sum("GetOrderReportOfPType", ReportQuery(db, "L3")));
        Assert.Equal(new[] { "甲公司" }, (await D9RepBills.Data(host, "GetOrderReportOfBType", ReportQuery(db, "L3"))).GetProperty("BodyList").Column("BTypeName"));
        Assert.Equal(new[] { "张三" }, (await D9RepBills.Data(host, "GetOrderReportOfEType", ReportQuery(db, "L3"))).GetProperty("BodyList").Column("ETypeName"));
    }

    [Fact]
    public async Task Order_report_pages_by_fifty_goods_and_totals_only_on_the_first_page()
    {
        string db = OrderRows();
        host.Sql(db, string.Concat(Enumerable.Range(3, 51).Select(i =>
            $@"INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt) VALUES('G{i}','商品{i}',2,0,1);
            INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,DiscTotal,TaxTotal,Total,ComQty,ComTotal,StopTag) VALUES(1,'2024-03-05',{i},1,1,1,1,1,1,1,1,0,0,0);")));
        var first = await D9RepBills.Data(host, "GetOrderReportOfPType", ReportQuery(db, "L1"));
        Assert.Equal(50, first.GetProperty("BodyList").GetArrayLength());
        Assert.Equal((92m, 471m), (first.Num("SumOrderQty"), first.Num("SumOrderTotal")));
        var second = await D9RepBills.Data(host, "GetOrderReportOfPType", ReportQuery(db, "L1", countNub: "2"));
        Assert.Equal(new[] { "G51", "G52", "G53" }, second.GetProperty("BodyList").Column("PTypeCode"));
        Assert.Equal((0m, 0m), (second.Num("SumOrderQty"), second.Num("SumOrderTotal")));
    }

    private static object CallQuery(string db, string loginID, string billType, string countNub = "1", string btype = "", string etype = "", string billCode = "",
        string btypeCondition = "", string ptype = "") =>
        new
        {
            DbName = db, LoginID = loginID, BillType = billType, CountNub = countNub, BeginDate = "2024-03-01", EndDate = "2024-03-31", JHBeginDate = "", JHEndDate = "",
            BTypeID = btype, DTypeID = "", ETypeID = etype, PTypeID = ptype, BillCode = billCode, BTypeCondition = btypeCondition, Comment = ""
        };

    [Fact]
    public async Task Call_list_gives_the_effective_orders_not_wholly_called_newest_first()
    {
        string db = OrderRows();
        var rows = await D9RepBills.Data(host, "GetOrderCallList", CallQuery(db, "L1", "SaleOrder"));
        Assert.Equal(new[] { "XD-2", "XD-1" }, rows.Column("BillCode"));
        Assert.Equal(("乙公司", "二号仓", "李四", "销售订单"), (rows[0].Text("BTypeName"), rows[0].Text("KTypeName"), rows[0].Text("ETypeName"), rows[0].Text("BillName")));
        Assert.Equal((36m, 360m, "急单"), (rows[1].Num("BillQty"), rows[1].Num("BillTotal"), rows[1].Text("Comment")));
    }

    [Fact]
    public async Task Call_list_leaves_out_called_draft_and_stopped_orders_and_keeps_to_filters_limits_and_pages()
    {
        string db = OrderRows();
        async Task<List<string>> Codes(object query) => (await D9RepBills.Data(host, "GetOrderCallList", query)).Column("BillCode");
        Assert.Equal(new[] { "XD-1" }, await Codes(CallQuery(db, "L1", "SaleOrder", btype: "1")));
        Assert.Equal(new[] { "XD-2" }, await Codes(CallQuery(db, "L1", "SaleOrder", etype: "2")));
        Assert.Equal(new[] { "XD-2", "XD-1" }, await Codes(CallQuery(db, "L1", "SaleOrder", etype: "00001")));
        Assert.Equal(new[] { "XD-2" }, await Codes(CallQuery(db, "L1", "SaleOrder", billCode: "D-2")));
        Assert.Equal(new[] { "XD-2" }, await Codes(CallQuery(db, "L1", "SaleOrder", btypeCondition: "乙")));
        // L3 may use warehouse K2 only.
        D9RepBills.LimitL3(host, db, 1, 2, "INSERT INTO SS_Whs_Jur(RoleID,WhsID,Flag) VALUES(1,2,0);");
        Assert.Equal(new[] { "XD-2" }, await Codes(CallQuery(db, "L3", "SaleOrder")));
        // L2 sees only the orders operator 2 made.
        Assert.Equal(new[] { "XD-2" }, await Codes(CallQuery(db, "L2", "SaleOrder")));

        // Wholly delivered, draft or stopped orders cannot be called.
        host.Sql(db, "UPDATE PD_SellOrdDetail SET ComQty=BSQty WHERE BillNo=2");
        Assert.Equal(new[] { "XD-1" }, await Codes(CallQuery(db, "L1", "SaleOrder")));
        host.Sql(db, "UPDATE PD_SellOrdDetail SET ComQty=0; UPDATE PD_SellOrdBill SET IsDraft=1 WHERE BillNo=1");
        Assert.Equal(new[] { "XD-2" }, await Codes(CallQuery(db, "L1", "SaleOrder")));
        host.Sql(db, "UPDATE PD_SellOrdBill SET StopTag=1 WHERE BillNo=2");
        Assert.Empty(await Codes(CallQuery(db, "L1", "SaleOrder")));

        // Sale bills not wholly returned, by the goods they hold.
        host.Sql(db, @"INSERT INTO PD_SellBill(BillNo,BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,Stt,Red,IsDraft,AuditStatus) VALUES(101,'XS-101','2024-03-06',1,1,1,1,3,30,1,0,0,0,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift,ComQty,ComTotal) VALUES(101,'2024-03-06',1,1,1,1,3,3,30,0,0,0);
            INSERT INTO PD_SellBill(BillNo,BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,Stt,Red,IsDraft,AuditStatus) VALUES(102,'XS-102','2024-03-07',1,1,1,1,2,20,1,0,0,0,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift,ComQty,ComTotal) VALUES(102,'2024-03-07',2,1,1,1,2,2,20,0,0,0);");
        Assert.Equal(new[] { "XS-102", "XS-101" }, await Codes(CallQuery(db, "L1", "Sale")));
        Assert.Equal(new[] { "XS-102" }, await Codes(CallQuery(db, "L1", "Sale", ptype: "2")));
        host.Sql(db, "UPDATE PD_SellDetail SET ComQty=BSQty WHERE BillNo=102");
        Assert.Equal(new[] { "XS-101" }, await Codes(CallQuery(db, "L1", "Sale")));
        // Purchase bills by the goods they hold.
        host.Sql(db, @"INSERT INTO PD_PchBill(BillNo,BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,Stt,Red,IsDraft,AuditStatus) VALUES(201,'CG-201','2024-03-06',1,1,1,1,3,30,1,0,0,0,0);
            INSERT INTO PD_PchDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift,ComQty) VALUES(201,'2024-03-06',1,1,1,1,3,3,30,0,0);
            INSERT INTO PD_PchBill(BillNo,BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,Stt,Red,IsDraft,AuditStatus) VALUES(202,'CG-202','2024-03-07',1,1,1,1,2,20,1,0,0,0,0);
            INSERT INTO PD_PchDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift,ComQty) VALUES(202,'2024-03-07',2,1,1,1,2,2,20,0,0);");
        Assert.Equal(new[] { "CG-202", "CG-201" }, await Codes(CallQuery(db, "L1", "Buy")));
        Assert.Equal(new[] { "CG-202" }, await Codes(CallQuery(db, "L1", "Buy", ptype: "2")));

        // 22 orders in March: 20 on page 1, 2 on page 2.
        host.Sql(db, "UPDATE PD_SellOrdBill SET StopTag=0, IsDraft=0;" + string.Concat(Enumerable.Range(10, 20).Select(i =>
            $"INSERT INTO PD_SellOrdBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,Stt,StopTag,IsDraft,AuditStatus) VALUES('XD-{i}','2024-03-{i}',1,1,1,1,1,1,1,0,0,0,0);")));
        Assert.Equal(20, (await Codes(CallQuery(db, "L1", "SaleOrder"))).Count);
        Assert.Equal(new[] { "XD-29", "XD-28" }, await Codes(CallQuery(db, "L1", "SaleOrder", countNub: "2")));
    }

    [Fact]
    public async Task Call_body_list_gives_the_open_lines_of_an_order()
    {
        string db = OrderRows();
        host.Sql(db, "UPDATE PD_SellOrdDetail SET TaxRate=13 WHERE BillNo=1 AND GoodsID=1");
        var rows = await D9RepBills.Data(host, "GetOrderCallBodyList", new { DbName = db, LoginID = "L1", BillType = "SaleOrder", BillID = "1" });
        Assert.Equal(new[] { "G1", "G2" }, rows.Column("PTypeCode"));
        Assert.Equal(13m, rows[0].Num("TaxRate"));
        Assert.Equal(("U-GUAN", "罐", "一号仓"), (rows[0].Text("UnitID_"), rows[0].Text("UnitName"), rows[0].Text("KTypeName")));
        Assert.Equal((26m, 12m, 14m, 140m), (rows[0].Num("BaseQty"), rows[0].Num("PassBaseQty"), rows[0].Num("UnfinishedBaseQty"), rows[0].Num("UnfinishedTotal")));
        Assert.Equal((10m, 100m), (rows[1].Num("UnfinishedBaseQty"), rows[1].Num("UnfinishedTotal")));
        // A wholly delivered line is left out.
        host.Sql(db, "UPDATE PD_SellOrdDetail SET ComQty=BSQty, ComTotal=Total WHERE GoodsID=2");
        Assert.Equal(new[] { "G1" }, (await D9RepBills.Data(host, "GetOrderCallBodyList", new { DbName = db, LoginID = "L1", BillType = "SaleOrder", BillID = "1" })).Column("PTypeCode"));
    }
}
