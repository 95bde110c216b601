using System.Globalization;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Account sets, rows and calls shared by the tests of D9App's phone reports on orders, bills, serial numbers,
/// classes and prices (D9PhoneReportClass through /D9Phone/Call). Each test makes an account set of its own.
/// </summary>
static class D9RepBills
{
    /// <summary>A new account-set catalog listed in D9Master.D9AccountList, with the rows every report here reads:
    /// users L1 (sees everything), L2 (sees only what operator 2 made) and L3 (sees everything, limits by role given
    /// per test), a department, clerks E1/E2, warehouses K1/K2, customer types C1/C2 with customers B1/B2,
    /// goods type T1 with goods G1 (罐, 箱 = 12 罐) and G2 (瓶), accounts 现金/银行 and the bill names.</summary>
    public static string NewAccountSet(AppHost host)
    {
        string id = Guid.NewGuid().ToString("N")[..8], db = "ZT_D9Rep2" + id;
        host.Sql("D9Master", "INSERT INTO D9AccountList(UserCode,FullName,DbName,d9phonecode,Deleted) VALUES(@u,@f,@d,@p,0)",
            ("@u", "R2" + id), ("@f", "报表二" + id), ("@d", db), ("@p", "R2PHONE" + id));
        host.Sql(db, @"INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted) VALUES('L1','admin','pw',1,'1',0);
            INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted) VALUES('L2','clerk','pw',0,'2',0);
            INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted) VALUES('L3','limited','pw',0,'3',0);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L1','LookAllUserSaleData',1);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L1','AllUserBillLimit',1);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L2','LookAllUserSaleData',0);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L2','AllUserBillLimit',0);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L3','LookAllUserSaleData',1);
            INSERT INTO MdD9_UserLimit(TypeID_,LimitType,LimitValue) VALUES('L3','AllUserBillLimit',1);
            INSERT INTO BD_Dept(DeptCode,DeptName,Path,ParID) VALUES('D1','销售部','00001',0);
            INSERT INTO BD_Employee(ElyCode,ElyName,DeptId) VALUES('E1','张三',1);
            INSERT INTO BD_Employee(ElyCode,ElyName,DeptId) VALUES('E2','李四',1);
            INSERT INTO BD_Employee(ElyCode,ElyName,DeptId) VALUES('E3','王五',1);
            INSERT INTO BD_Whs_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum) VALUES('W','仓库',0,1,'00001',2);
            INSERT INTO BD_Whs(WhsNO,WhsName,WhsTypeID,Stt) VALUES('K1','一号仓',1,1);
            INSERT INTO BD_Whs(WhsNO,WhsName,WhsTypeID,Stt) VALUES('K2','二号仓',1,1);
            INSERT INTO BD_Btype_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum,Stt) VALUES('ROOT','全部',0,0,'',2,1);
            INSERT INTO BD_Btype_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum,Stt) VALUES('C1','华东客户',1,1,'00001',0,1);
            INSERT INTO BD_Btype_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum,Stt) VALUES('C2','华南客户',1,1,'00002',0,1);
            INSERT INTO BD_Btype(BTypeCode,BTypeName,BtypeTypeID,Stt) VALUES('B1','甲公司',2,1);
            INSERT INTO BD_Btype(BTypeCode,BTypeName,BtypeTypeID,Stt) VALUES('B2','乙公司',3,1);
            INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('ROOT',0,'',2,1,'全部',0);
            INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('T1',1,'00001',0,1,'饮料',1);
            INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('T2',1,'00002',0,1,'零食',1);
            INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt,Spec,Model,Place) VALUES('G1','可乐',2,0,1,'330ml','罐装','上海');
            INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt,Spec,Model,Place) VALUES('G2','雪碧',2,0,1,'500ml','瓶装','广州');
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt,IsSaleDefaultUnit) VALUES(1,1,'罐',1,1,1);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt,IsSaleDefaultUnit) VALUES(1,2,'箱',12,1,0);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt,IsSaleDefaultUnit) VALUES(2,1,'瓶',1,1,1);
            INSERT INTO MdD9_Units(UnitID_,UserCode,FullName) VALUES('U-GUAN','01','罐');
            INSERT INTO MdD9_Units(UnitID_,UserCode,FullName) VALUES('U-XIANG','02','箱');
            INSERT INTO MdD9_Units(UnitID_,UserCode,FullName) VALUES('U-PING','03','瓶');
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Stt) VALUES('A1','现金',1);
            INSERT INTO BD_Finance(FinanceNO,FinanceName,Stt) VALUES('A2','银行',1);
            INSERT INTO SS_MonthProc(Period,StartDate,EndDate) VALUES(1,'2024-01-01','2024-01-31');
            INSERT INTO MdD9_BillName(BillTypeID,BillType,BillName) VALUES('100','BuyOrder','采购订单');
            INSERT INTO MdD9_BillName(BillTypeID,BillType,BillName) VALUES('200','SaleOrder','销售订单');
            INSERT INTO MdD9_BillName(BillTypeID,BillType,BillName) VALUES('101','Buy','采购入库单');
            INSERT INTO MdD9_BillName(BillTypeID,BillType,BillName) VALUES('102','BuyBack','采购退货单');
            INSERT INTO MdD9_BillName(BillTypeID,BillType,BillName) VALUES('201','Sale','销售出库单');
            INSERT INTO MdD9_BillName(BillTypeID,BillType,BillName) VALUES('202','SaleBack','销售退货单');
            INSERT INTO MdD9_BillName(BillTypeID,BillType,BillName) VALUES('402','CollectionBill','收款单');");
        return db;
    }

    /// <summary>Gives user L3 (operator 3) a role whose warehouse, customer and account tags are as given (2 = all)
    /// and the rights listed in the SQL that follows (SS_Whs_Jur, SS_Btype_Jur, SS_BtypeType_Jur... with RoleID 1).</summary>
    public static void LimitL3(AppHost host, string db, int whsTag, int btypeTag, string rights) =>
        host.Sql(db, $@"INSERT INTO SS_Role(RoleName,WhsLimitTag,BtypeLimitTag,FinanceLimitTag) VALUES('受限',{whsTag},{btypeTag},2);
            INSERT INTO SS_Oper_Role(OperID,RoleID) VALUES(3,1); {rights}");

    /// <summary>Calls a phone method with its JSON body (sent as text, as the phone does) and returns the answer.</summary>
    public static Task<JsonElement> Phone(AppHost host, string method, object body) => D9WebSession.Post(host.D9, "D9Phone/Call?method=" + method, body);

    /// <summary>The Data of a successful answer (Code "1").</summary>
    public static async Task<JsonElement> Data(AppHost host, string method, object body)
    {
        var result = await Phone(host, method, body);
        Assert.True(result.GetProperty("Code").GetString() == "1", method + ": " + result.GetRawText()[..Math.Min(result.GetRawText().Length, 1500)]);
        return result.GetProperty("Data");
    }

    /// <summary>A number that the answer gives as a number or as text (a rate keeps its '%').</summary>
    public static decimal Num(this JsonElement e, string name)
    {
        var v = e.GetProperty(name);
        return v.ValueKind == JsonValueKind.String ? decimal.Parse(v.GetString().TrimEnd('%'), CultureInfo.InvariantCulture) : v.GetDecimal();
    }

    /// <summary>A value as text (numbers as written, null as null).</summary>
    public static string Text(this JsonElement e, string name)
    {
        var v = e.GetProperty(name);
        return v.ValueKind switch { JsonValueKind.Null => null, JsonValueKind.String => v.GetString(), _ => v.GetRawText() };
    }

    /// <summary>One column of every row of a list.</summary>
    public static List<string> Column(this JsonElement rows, string name) => rows.EnumerateArray().Select(r => r.Text(name)).ToList();
}

/// <summary>
/// Bill reports of the phone: the bill list (posted, draft and order bills), a bill's head and lines, the bills a
/// collection settled, a customer's or supplier's bills with their balances, whether the user may view a bill, and
/// the edit rules (BillVerifyEditable, BillPubEdit, BillDeleteByAfterEdit).
/// </summary>
[Collection("apps")]
public class D9ReportBillsTests
{
    private readonly AppHost host;

    public D9ReportBillsTests(AppHost host) => this.host = host;

    /// <summary>March 2024: purchase CG-1 (500, 20 off, 300 paid on the bill from 现金, serials SN-001/SN-002),
    /// sale XS-1 (300, 100 received on the bill, 50 more by collection SK-1), draft sale XS-2 made by operator 2,
    /// sale return XT-1 (10), sale order XD-1 (36 罐 for 360, 120 delivered); customer B1 owes 140 in all.</summary>
    private string BillRows()
    {
        string db = D9RepBills.NewAccountSet(host);
        host.Sql(db, @"INSERT INTO PD_PchBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Privilege,PayRecTotal,PaidTotal,FinanceID,Creator,CreateTime,PosTime,Summary,Description,Stt,Red,IsDraft,AuditStatus)
                VALUES('CG-1','2024-03-02',1,1,1,1,2,500,20,300,0,1,1,'2024-03-02 09:00:00','2024-03-02 10:00:00','采购备注','',0,0,0,0);
            INSERT INTO PD_PchDetail(BillNo,BillDate,GoodsID,WhsID,WhsPtID,UnitID,Convfactor,Qty,BSQty,Price,DiscPrice,Total,DiscTotal,Discount,Gift,ComQty,OrdDID)
                VALUES(1,'2024-03-02',1,1,0,1,1,2,2,250,250,500,500,1,0,0,0);
            INSERT INTO PD_PchSerial(Serial,BillDID,CostPrice) VALUES('SN-001',1,250);
            INSERT INTO PD_PchSerial(Serial,BillDID,CostPrice) VALUES('SN-002',1,250);
            INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Privilege,PayRecTotal,PaidTotal,FinanceID,Creator,CreateTime,Summary,Stt,Red,IsDraft,AuditStatus)
                VALUES('XS-1','2024-03-06',1,1,1,1,1,300,0,100,50,1,1,'2024-03-06 09:00:00','销售备注',0,0,0,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,WhsPtID,UnitID,Convfactor,Qty,BSQty,Price,DiscPrice,Total,DiscTotal,GoodsCostTotal,Discount,Gift,ComQty)
                VALUES(1,'2024-03-06',1,1,0,1,1,1,1,300,300,300,300,250,1,0,0);
            INSERT INTO PD_SellSerial(Serial,BillDID,CostPrice) VALUES('SN-001',1,250);
            INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Privilege,PayRecTotal,PaidTotal,Creator,CreateTime,Stt,Red,IsDraft,AuditStatus)
                VALUES('XS-2','2024-03-08',2,1,2,2,3,30,0,0,0,2,'2024-03-08 09:00:00',0,0,1,1);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,WhsPtID,UnitID,Convfactor,Qty,BSQty,Price,DiscPrice,Total,DiscTotal,Discount,Gift,ComQty)
                VALUES(2,'2024-03-08',2,2,0,1,1,3,3,10,10,30,30,1,0,0);
            INSERT INTO PD_SellRetBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Privilege,PayRecTotal,PaidTotal,Creator,CreateTime,Stt,Red,IsDraft,AuditStatus)
                VALUES('XT-1','2024-03-09',1,1,1,1,1,10,0,0,0,1,'2024-03-09 09:00:00',0,0,0,0);
            INSERT INTO PD_SellRetDetail(BillNo,BillDate,GoodsID,WhsID,WhsPtID,UnitID,Convfactor,Qty,BSQty,Price,Total,DiscTotal,GoodsCostTotal,Gift)
                VALUES(1,'2024-03-09',2,1,0,1,1,1,1,10,10,10,8,0);
            INSERT INTO MF_PayRecBill(BillTypeID,BillCode,BillDate,BTypeID,DeptID,ElyID,BPTotal,Privilege,Total,Creator,CreateTime,Summary,Red,IsDraft,AuditStatus)
                VALUES(402,'SK-1','2024-03-12',1,1,1,0,0,50,1,'2024-03-12 09:00:00','收款',0,0,0);
            INSERT INTO MF_PayRecDetail(BillNo,FinanceID,Total) VALUES(1,2,50);
            INSERT INTO MF_PayRecList(PayRecBillNo,BillTypeID,BillNo,PaidTotal,Tag) VALUES(1,201,1,50,0);
            INSERT INTO PD_SellOrdBill(BillCode,BillDate,DlvDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Creator,CreateTime,Stt,StopTag,IsDraft,AuditStatus,Summary,Description)
                VALUES('XD-1','2024-03-05','2024-03-20',1,1,1,1,36,360,1,'2024-03-05 10:00:00',0,0,0,0,'订单备注','订单说明');
            INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Price,DiscTotal,TaxTotal,Total,ComQty,ComTotal,StopTag,Gift)
                VALUES(1,'2024-03-05',1,1,1,1,26,26,10,260,260,260,12,120,0,0);
            INSERT INTO PD_SellOrdDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Price,DiscTotal,TaxTotal,Total,ComQty,ComTotal,StopTag,Gift)
                VALUES(1,'2024-03-05',2,1,1,1,10,10,10,100,100,100,0,0,0,0);
            INSERT INTO BD_ARAP(BTypeID,QmAR,QmAP,QmBR,QmBP,QcAR,QcAP) VALUES(1,140,0,0,0,0,0);");
        return db;
    }

    private static object ListQuery(string db, string loginID, string isBusiness, string countNub = "1", string billType = "", string sortParam = "", string sortType = "",
        string btype = "", string hasGrossProfit = "0") =>
        new
        {
            DbName = db, LoginID = loginID, CountNub = countNub, IsBusiness = isBusiness, BillType = billType, SortParam = sortParam, SortType = sortType,
            PTypeID_ = "", KTypeID_ = "", BTypeID_ = btype, ETypeID_ = "", DTypeID_ = "", BillCode = "", Comment = "", BeginDate = "2024-03-01", EndDate = "2024-03-31",
            JHBeginDate = "", JHEndDate = "", ZT = "", BTypeSearchValue = "", HasGrossProfit = hasGrossProfit, GrossProfitincludePreferential = "0"
        };

    [Fact]
    public async Task Bill_list_gives_the_posted_bills_of_the_period_newest_first()
    {
        string db = BillRows();
        var rows = await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolprocess"));
        Assert.Equal(new[] { "SK-1", "XT-1", "XS-1", "CG-1" }, rows.Column("BillCode"));
        Assert.Equal(new[] { "CollectionBill", "SaleBack", "Sale", "Buy" }, rows.Column("BillType"));
        Assert.Equal(new[] { 50m, 10m, 300m, 500m }, rows.EnumerateArray().Select(r => r.Num("Total")));
        Assert.Equal("甲公司", rows[2].Text("BTypeName"));
        Assert.Equal("一号仓", rows[2].Text("KTypeName"));

        var orders = await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolorder"));
        var order = Assert.Single(orders.EnumerateArray());
        Assert.Equal(("XD-1", "0", 360m, 120m), (order.Text("BillCode"), order.Text("IsOver"), order.Num("Total"), order.Num("PassTotal")));
        Assert.Equal(new[] { "XS-2" }, (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Wooldraft"))).Column("BillCode"));
    }

    [Fact]
    public async Task Bill_list_sorts_filters_pages_by_twenty_and_keeps_to_the_users_bills_and_customers()
    {
        string db = BillRows();
        // Sort by total, ascending (SortType 1) or by date, descending (SortType 0); one bill type; gross profit.
        Assert.Equal(new[] { "XT-1", "SK-1", "XS-1", "CG-1" }, (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolprocess", sortParam: "Total", sortType: "1"))).Column("BillCode"));
        Assert.Equal(new[] { "SK-1", "XT-1", "XS-1", "CG-1" }, (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolprocess", sortParam: "BillDate", sortType: "0"))).Column("BillCode"));
        var sale = Assert.Single((await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolprocess", billType: "Sale", hasGrossProfit: "1"))).EnumerateArray());
        Assert.Equal(("XS-1", 50m), (sale.Text("BillCode"), sale.Num("GrossProfit")));
        // Customer B2 by its id.
        Assert.Equal(0, (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolprocess", btype: "2"))).GetArrayLength());

        // L2 has no right to all users' bills: only the drafts operator 2 made; L1 sees the other one too.
        host.Sql(db, @"INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Privilege,PayRecTotal,PaidTotal,Creator,Stt,Red,IsDraft,AuditStatus) VALUES('XS-3','2024-03-15',1,1,1,1,1,5,0,0,0,1,0,0,1,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES(3,'2024-03-15',2,1,1,1,1,1,5,0);");
        Assert.Equal(new[] { "XS-3", "XS-2" }, (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Wooldraft"))).Column("BillCode"));
        Assert.Equal(new[] { "XS-2" }, (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L2", "Wooldraft"))).Column("BillCode"));

        // L3 may only deal with customer B1: a posted sale to B2 is left out for L3, not for L1.
        D9RepBills.LimitL3(host, db, 2, 1, "INSERT INTO SS_Btype_Jur(RoleID,BtypeID,Flag) VALUES(1,1,0);");
        host.Sql(db, @"INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Privilege,PayRecTotal,PaidTotal,Creator,Stt,Red,IsDraft,AuditStatus) VALUES('XS-4','2024-03-20',2,1,2,2,1,7,0,0,0,1,0,0,0,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES(4,'2024-03-20',2,2,1,1,1,1,7,0);");
        Assert.Contains("XS-4", (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolprocess"))).Column("BillCode"));
        var limited = (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L3", "Woolprocess"))).Column("BillCode");
        Assert.DoesNotContain("XS-4", limited);
        Assert.Contains("XS-1", limited);

        // 25 posted bills: 20 on page 1, 5 on page 2.
        host.Sql(db, string.Concat(Enumerable.Range(5, 20).Select(i =>
            $@"INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Privilege,PayRecTotal,PaidTotal,Creator,Stt,Red,IsDraft,AuditStatus) VALUES('XS-{i}','2024-03-21',1,1,1,1,1,1,0,0,0,1,0,0,0,0);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES({i},'2024-03-21',2,1,1,1,1,1,1,0);")));
        Assert.Equal(20, (await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolprocess"))).GetArrayLength());
        var page2 = await D9RepBills.Data(host, "GetBillReportOfBillList", ListQuery(db, "L1", "Woolprocess", countNub: "2"));
        Assert.Equal(new[] { "XS-4", "SK-1", "XT-1", "XS-1", "CG-1" }, page2.Column("BillCode"));
    }

    private static object BillQuery(string db, string isBusiness, string billType, string billNo) =>
        new { DbName = db, IsBusiness = isBusiness, BillType = billType, BillNumberID = billNo, CountNub = "1" };

    [Fact]
    public async Task Bill_head_gives_totals_payment_accounts_and_order_state()
    {
        string db = BillRows();
        var buy = Assert.Single((await D9RepBills.Data(host, "GetBillReportOfBillHead", BillQuery(db, "Woolprocess", "Buy", "1"))).EnumerateArray());
        Assert.Equal(("CG-1", 500m, 20m, 480m), (buy.Text("BillCode"), buy.Num("SumTotal"), buy.Num("FreeTotal"), buy.Num("BillTotal")));
        Assert.Equal(("1", "现金", "300", "2"), (buy.Text("PayATypeID_"), buy.Text("PayMoneyAccount"), buy.Text("ReTotal"), buy.Text("AccountState")));
        Assert.Equal(("甲公司", "一号仓", "张三", "NoNeedForAudit"), (buy.Text("BTypeName"), buy.Text("KTypeName"), buy.Text("ETypeName"), buy.Text("AuditDetailState")));

        // A sale settled into two accounts lists them all; its balance adds the unpaid 200.
        host.Sql(db, "INSERT INTO PD_MulAccounts(BillTypeID,BillNo,FinanceID,Total) VALUES(201,1,1,60); INSERT INTO PD_MulAccounts(BillTypeID,BillNo,FinanceID,Total) VALUES(201,1,2,40);");
        var sale = Assert.Single((await D9RepBills.Data(host, "GetBillReportOfBillHead", BillQuery(db, "Woolprocess", "Sale", "1"))).EnumerateArray());
        Assert.Equal(("1,2", "现金,银行"), (sale.Text("PayATypeID_"), sale.Text("PayMoneyAccount")));
        Assert.Equal(new[] { 60m, 40m }, sale.Text("ReTotal").Split(',').Select(t => decimal.Parse(t, CultureInfo.InvariantCulture)));
        Assert.Equal(200m, sale.Num("ArApTotal"));
        // A draft is not found among posted bills, but is among drafts.
        Assert.Equal(0, (await D9RepBills.Data(host, "GetBillReportOfBillHead", BillQuery(db, "Woolprocess", "Sale", "2"))).GetArrayLength());
        Assert.Equal("1", (await D9RepBills.Data(host, "GetBillReportOfBillHead", BillQuery(db, "Wooldraft", "Sale", "2")))[0].Text("AccountState"));

        // The order: 120 delivered, partly called, customer balance 140 before and 500 with it.
        var order = Assert.Single((await D9RepBills.Data(host, "GetBillReportOfBillHead", BillQuery(db, "Woolorder", "SaleOrder", "1"))).EnumerateArray());
        Assert.Equal((120m, "0", "1", "1", "1"), (order.Num("PassTotal"), order.Text("OrderOver"), order.Text("OrderState"), order.Text("OrderUsed"), order.Text("OrderEffectiveState")));
        Assert.Equal((140m, 500m), (order.Num("BeforeArApTotal"), order.Num("ArApTotal")));
        // Wholly delivered: over; stopped and nothing delivered: state 3, unused.
        host.Sql(db, "UPDATE PD_SellOrdDetail SET ComQty=BSQty");
        order = (await D9RepBills.Data(host, "GetBillReportOfBillHead", BillQuery(db, "Woolorder", "SaleOrder", "1")))[0];
        Assert.Equal(("1", "2"), (order.Text("OrderOver"), order.Text("OrderState")));
        host.Sql(db, "UPDATE PD_SellOrdDetail SET ComQty=0; UPDATE PD_SellOrdBill SET StopTag=1");
        order = (await D9RepBills.Data(host, "GetBillReportOfBillHead", BillQuery(db, "Woolorder", "SaleOrder", "1")))[0];
        Assert.Equal(("0", "3", "0", "1"), (order.Text("OrderOver"), order.Text("OrderState"), order.Text("OrderUsed"), order.Text("UserOver")));
    }

    [Fact]
    public async Task Bill_body_gives_the_lines_with_units_and_serial_numbers()
    {
        string db = BillRows();
        var line = Assert.Single((await D9RepBills.Data(host, "GetBillReportOfBillBody", BillQuery(db, "Woolprocess", "Buy", "1"))).EnumerateArray());
        Assert.Equal(("G1", "U-GUAN", "罐", "SN-001,SN-002"), (line.Text("PTypeCode"), line.Text("UnitID_"), line.Text("Unit"), line.Text("Serial")));
        Assert.Equal((2m, 250m, 500m), (line.Num("UnitQty"), line.Num("Price"), line.Num("Total")));

        var orderLines = await D9RepBills.Data(host, "GetBillReportOfBillBody", BillQuery(db, "Woolorder", "SaleOrder", "1"));
        Assert.Equal(new[] { "G1", "G2" }, orderLines.Column("PTypeCode"));
        Assert.Equal((26m, 12m, 120m), (orderLines[0].Num("UnitQty"), orderLines[0].Num("PassQty"), orderLines[0].Num("PassTotal")));
    }

    [Fact]
    public async Task Collection_gather_data_gives_the_bills_it_settled_and_what_is_left()
    {
        string db = BillRows();
        var row = Assert.Single((await D9RepBills.Data(host, "GetBillGatherData", new { DbName = db, LoginID = "L1", BillType = "CollectionBill", BillNumberID = "1" })).EnumerateArray());
        Assert.Equal(("XS-1", "Sale", "甲公司", "张三"), (row.Text("BillCode"), row.Text("BillType"), row.Text("BTypeName"), row.Text("ETypeName")));
        Assert.Equal((300m, 50m, 150m, "0"), (row.Num("BillTotal"), row.Num("GatherTotal"), row.Num("BalanceTotal"), row.Text("AlreadyGather")));
        // A bill number that is not a number is refused.
        Assert.Equal("0", (await D9RepBills.Phone(host, "GetBillGatherData", new { DbName = db, BillType = "CollectionBill", BillNumberID = "SK-1" })).GetProperty("Code").GetString());
    }

    private static object GatherQuery(string db, string gatherType, string gatherState, string billCode = "") =>
        new { DbName = db, LoginID = "L1", BTypeID = "1", BeginDate = "2024-03-01", EndDate = "2024-03-31", GatherType = gatherType, GatherState = gatherState, CountNub = "1", BillCode = billCode };

    [Fact]
    public async Task Customer_and_supplier_bill_gather_lists_bills_with_balances_and_totals()
    {
        string db = BillRows();
        var customer = await D9RepBills.Data(host, "GetBTypeBillGatherList", GatherQuery(db, "1", ""));
        Assert.Equal((290m, 150m, 140m), (customer.Num("SumBillTotal"), customer.Num("SumGatherTotal"), customer.Num("SumBalanceTotal")));
        var rows = customer.GetProperty("BodyList");
        Assert.Equal(new[] { "InitialReceivableBill", "Sale", "SaleBack" }, rows.Column("BillType"));
        Assert.Equal(new[] { 0m, 150m, -10m }, rows.EnumerateArray().Select(r => r.Num("BalanceTotal")));
        Assert.Equal("2024-01-01", rows[0].Text("BillDate"));

        // Not settled / wholly settled / by bill code.
        Assert.Equal(new[] { "Sale", "SaleBack" }, (await D9RepBills.Data(host, "GetBTypeBillGatherList", GatherQuery(db, "1", "1"))).GetProperty("BodyList").Column("BillType"));
        Assert.Equal(new[] { "InitialReceivableBill" }, (await D9RepBills.Data(host, "GetBTypeBillGatherList", GatherQuery(db, "1", "2"))).GetProperty("BodyList").Column("BillType"));
        Assert.Equal(new[] { "InitialReceivableBill", "SaleBack" }, (await D9RepBills.Data(host, "GetBTypeBillGatherList", GatherQuery(db, "1", "", "XT"))).GetProperty("BodyList").Column("BillType"));

        var supplier = await D9RepBills.Data(host, "GetBTypeBillGatherList", GatherQuery(db, "2", "1"));
        Assert.Equal((500m, 320m, 180m), (supplier.Num("SumBillTotal"), supplier.Num("SumGatherTotal"), supplier.Num("SumBalanceTotal")));
        var buy = Assert.Single(supplier.GetProperty("BodyList").EnumerateArray());
        Assert.Equal(("CG-1", 180m), (buy.Text("BillCode"), buy.Num("BalanceTotal")));

        // Archived bills stay on their side: the sale in the customer list, the purchase out of it.
        host.Sql(db, @"INSERT INTO PD_SellBill_His(BillNo,BillCode,BillDate,BTypeID,BillQty,Total) VALUES(9,'XS-H','2024-03-09',1,1,40);
            INSERT INTO PD_PchBill_His(BillNo,BillCode,BillDate,BTypeID,BillQty,Total) VALUES(9,'CG-H','2024-03-09',1,1,60)");
        var codes = (await D9RepBills.Data(host, "GetBTypeBillGatherList", GatherQuery(db, "1", ""))).GetProperty("BodyList").Column("BillCode");
        Assert.Contains("XS-H", codes);
        Assert.DoesNotContain("CG-H", codes);

        // An adjustment bill is found by its code as the other bills are, in the list and the totals.
        host.Sql(db, "INSERT INTO MF_ARAPBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,Total) VALUES(501,'YS-1','2024-03-05',1,1,15)");
        var byCode = await D9RepBills.Data(host, "GetBTypeBillGatherList", GatherQuery(db, "1", "", "YS"));
        Assert.Equal(new[] { "InitialReceivableBill", "ReceivableAddBill" }, byCode.GetProperty("BodyList").Column("BillType"));
        Assert.Equal(15m, byCode.Num("SumBillTotal"));
    }

    private static object Permission(string db, string loginID, string billType, string billNo) =>
        new { DbName = db, LoginID = loginID, BillType = billType, BillNumberID = billNo };

    [Fact]
    public async Task Viewing_a_bill_needs_the_right_to_others_bills_and_to_its_customer()
    {
        string db = BillRows();
        async Task<string> Code(string user, string type, string no) =>
            (await D9RepBills.Data(host, "GetGraspBillBaseInfoPermission", Permission(db, user, type, no))).GetProperty("PermissionCode").GetString();
        Assert.Equal("AllowToView", await Code("L1", "Sale", "1"));
        Assert.Equal("AllowToView", await Code("L1", "CollectionBill", "1"));
        // L2 may see only the bills operator 2 made.
        Assert.Equal("CannotViewOfOtherBill", await Code("L2", "Sale", "1"));
        Assert.Equal("AllowToView", await Code("L2", "Sale", "2"));
        // Without a row for the right to others' bills the user has it not.
        host.Sql(db, "DELETE FROM MdD9_UserLimit WHERE TypeID_='L2' AND LimitType='AllUserBillLimit'");
        Assert.Equal("CannotViewOfOtherBill", await Code("L2", "Sale", "1"));
        // L3 may see all users' bills but deal only with customer B1: the sale to B2 is refused.
        D9RepBills.LimitL3(host, db, 2, 1, "INSERT INTO SS_Btype_Jur(RoleID,BtypeID,Flag) VALUES(1,1,0);");
        Assert.Equal("AllowToView", await Code("L3", "Sale", "1"));
        Assert.Equal("CannotViewOfNotBaseInfoLimit", await Code("L3", "Sale", "2"));
    }

    private static object Verify(string db, string billType, string billID) => new { DbName = db, LoginID = "L1", BillType = billType, BillID = billID };

    [Fact]
    public async Task Only_drafts_outside_the_audit_may_be_edited()
    {
        string db = BillRows();
        async Task<(string, string)> Check(string type, string id)
        {
            var data = await D9RepBills.Data(host, "BillVerifyEditable", Verify(db, type, id));
            return (data.Text("Editable"), data.Text("ErrorCode"));
        }
        Assert.Equal(("0", "BillDlyAccount"), await Check("Sale", "1"));
        Assert.Equal(("1", ""), await Check("Sale", "2"));
        Assert.Equal(("0", "BillNotExist"), await Check("Sale", "99"));
        Assert.Equal(("0", "BillDlyAccount"), await Check("CollectionBill", "1"));
        host.Sql(db, "UPDATE PD_SellBill SET AuditStatus=3 WHERE BillNo=2");
        Assert.Equal(("0", "InTheAuditProcess"), await Check("Sale", "2"));
        host.Sql(db, "UPDATE PD_SellBill SET AuditStatus=4 WHERE BillNo=2");
        Assert.Equal(("0", "AuditCompleted"), await Check("Sale", "2"));
        host.Sql(db, "UPDATE PD_SellBill SET Red=1 WHERE BillNo=2");
        Assert.Equal(("0", "BillRedAccount"), await Check("Sale", "2"));
        // Orders: an effective order may not be edited, a draft one may until it enters the audit.
        Assert.Equal(("0", "OrderBillEffective"), await Check("SaleOrder", "1"));
        host.Sql(db, "UPDATE PD_SellOrdBill SET IsDraft=1");
        Assert.Equal(("1", ""), await Check("SaleOrder", "1"));
        host.Sql(db, "UPDATE PD_SellOrdBill SET AuditStatus=3");
        Assert.Equal(("0", "InTheAuditProcess"), await Check("SaleOrder", "1"));

        // BillPubEdit takes the check itself.
        var pub = await D9RepBills.Data(host, "BillPubEdit", new { DbName = db, BillIDBeforeEdit = "1", BillType = "SaleBack", checktype = "Edit" });
        Assert.Equal(("0", "BillDlyAccount"), (pub.Text("Editable"), pub.Text("ErrorCode")));
    }

    [Fact]
    public async Task Delete_after_edit_replaces_the_edited_draft_with_its_new_copy()
    {
        string db = BillRows();
        host.Sql(db, @"INSERT INTO PD_SellBill(BillCode,BillDate,BTypeID,DeptID,ElyID,WhsID,BillQty,Total,Privilege,PayRecTotal,PaidTotal,Creator,Stt,Red,IsDraft,AuditStatus) VALUES('XS-2_Edit','2024-03-08',2,1,2,2,4,40,0,0,0,1,0,0,1,1);
            INSERT INTO PD_SellDetail(BillNo,BillDate,GoodsID,WhsID,UnitID,Convfactor,Qty,BSQty,Total,Gift) VALUES(3,'2024-03-08',2,2,1,1,4,4,40,0);
            INSERT INTO SS_BillPrintLog(BillNo) VALUES(2);");
        var data = await D9RepBills.Data(host, "BillDeleteByAfterEdit", new { DbName = db, LoginID = "L1", BillType = "Sale", BillCode = "XS-2_Edit", BillIDBeforeEdit = "2", BillIDAfterEdit = "3" });
        Assert.Equal("1", data.Text("Editable"));
        var bills = host.Sql(db, "SELECT BillNo,BillCode,Creator FROM PD_SellBill ORDER BY BillNo");
        Assert.Equal(new[] { "1|XS-1|1", "3|XS-2|2" }, bills.Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]}|{r[1]}|{r[2]}"));
        Assert.Equal(new[] { 1L, 3L }, host.Sql(db, "SELECT BillNo FROM PD_SellDetail ORDER BY DID").Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt64(r[0])));
        Assert.Equal(3L, Convert.ToInt64(host.Sql(db, "SELECT BillNo FROM SS_BillPrintLog").Rows[0][0]));

        // A posted original is not deleted.
        var posted = await D9RepBills.Data(host, "BillDeleteByAfterEdit", new { DbName = db, BillType = "Sale", BillCode = "XS-1_Edit", BillIDBeforeEdit = "1", BillIDAfterEdit = "3" });
        Assert.Equal(("0", "BillDlyAccount"), (posted.Text("Editable"), posted.Text("ErrorCode")));
        Assert.Equal(2, host.Sql(db, "SELECT BillNo FROM PD_SellBill").Rows.Count);
    }
}
