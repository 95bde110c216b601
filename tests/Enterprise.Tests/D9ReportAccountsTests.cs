using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>D9App phone reports on receivables, payables, accounts (report group 3) and expenses (group 4) over /D9Phone/Call.</summary>
[Collection("apps")]
public class D9ReportAccountsTests : D9ReportTestBase
{
    public D9ReportAccountsTests(AppHost host) : base(host) { }

    /// <summary>Balances: C1 receivable 100, received in advance 10, opening receivable 30; C2 payable 40, paid in advance 5; C3 none.</summary>
    private string BalanceAccountSet()
    {
        string db = NewAccountSet();
        host.Sql(db, @"INSERT INTO BD_ARAP(BTypeID,QmAR,QmAP,QmBR,QmBP,QcAR,QcAP) VALUES(1,100,0,10,0,30,0);
            INSERT INTO BD_ARAP(BTypeID,QmAR,QmAP,QmBR,QmBP,QcAR,QcAP) VALUES(2,0,40,0,5,0,0);");
        return db;
    }

    /// <summary>
    /// Finance accounts: 资产 00001 (1) with 现金 0000100001 (2) and 银行存款 0000100002 (3), the bank holding 工行 (4)
    /// and 农行 (5); 费用 00003 (6) with 办公费 5501 (7), 运费 5502 (8) and 成本 5401 (9). Balances: 现金 100,
    /// 工行 250.5, 农行 49.5.
    /// </summary>
    private void FinanceRows(string db) => host.Sql(db, @"
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1','资产','00001',1,'1',0,2);
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1001','现金','0000100001',1,'2',1,0);
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('1002','银行存款','0000100002',1,'2',1,2);
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('100201','工行','000010000200001',1,'3',3,0);
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('100202','农行','000010000200002',1,'3',3,0);
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('5','费用','00003',1,'1',0,3);
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('5501','办公费','0000300001',1,'2',6,0);
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('5502','运费','0000300002',1,'2',6,0);
        INSERT INTO BD_Finance(FinanceNO,FinanceName,Path,Stt,Lvl,ParID,SonNum) VALUES('5401','成本','0000300003',1,'2',6,0);
        INSERT INTO BD_Funds(FinanceID,QmBalances) VALUES(2,100);
        INSERT INTO BD_Funds(FinanceID,QmBalances) VALUES(4,250.5);
        INSERT INTO BD_Funds(FinanceID,QmBalances) VALUES(5,49.5);");

    /// <summary>
    /// L1 sees every customer and account in these tests; L2 is limited by its role.
    /// </summary>
    private static object BalanceQuery(string db, string btype, string reportType, string filter = "", string condition = "", string login = "L1") =>
        new { DbName = db, LoginID = login, BTypeID_ = btype, ReportType = reportType, BalanceFilterType = filter, Condition = condition, CountNub = "1" };

    [Fact]
    public async Task Customer_balance_report_totals_receivables_payables_and_advances()
    {
        string db = BalanceAccountSet();
        var data = (await Phone("GetBTypeAPTotalReport", BalanceQuery(db, "0000100001", "StatisticsReport"))).GetProperty("Data");
        // Net: receivable less payable (100 - 40), less advances received plus advances paid (10 - 5).
        Assert.Equal(60m, Num(data, "SumARAPTotal"));
        Assert.Equal(5m, Num(data, "SumYRYPTotal"));
        Assert.Equal(55m, Num(data, "SumTotal"));
        Assert.Equal(40m, Num(data, "SumAPTotal"));
        var rows = By(data.GetProperty("BodyList"), "BTypeCode");
        Assert.Equal(new[] { "C1", "C2", "C3" }, rows.Keys);
        // 100 receivable less 10 received in advance; the opening receivable of 30 does not enter
        // this total.
        Assert.Equal(90m, Num(rows["C1"], "Total"));
        Assert.Equal(-40m, Num(rows["C2"], "ARAPTotal"));
        // -40 payable plus the 5 paid in advance.
        Assert.Equal(-35m, Num(rows["C2"], "Total"));
        // C3 has no BD_ARAP row and still appears, with zeros.
        Assert.Equal(0m, Num(rows["C3"], "Total"));

        // The parent type rolls its child type up.
        var parent = Assert.Single((await Phone("GetBTypeAPTotalReport", BalanceQuery(db, "00001", "StatisticsReport"))).GetProperty("Data").GetProperty("BodyList").EnumerateArray());
        Assert.Equal("批发", parent.GetProperty("BTypeName").GetString());
        Assert.Equal(55m, Num(parent, "Total"));
        // GetString requires Sonnum to be a JSON string; a numeric value would throw.
        Assert.Equal("1", parent.GetProperty("Sonnum").GetString());
    }

    [Fact]
    public async Task Customer_balance_report_filters_by_balance_keyword_and_the_customers_of_the_role()
    {
        string db = BalanceAccountSet();
        var payable = (await Phone("GetBTypeAPTotalReport", BalanceQuery(db, "", "LinearReport", "PAYABLE_NOT_ZERO"))).GetProperty("Data");
        Assert.Equal(new[] { "C2" }, Column(payable.GetProperty("BodyList"), "BTypeCode"));
        // With C2 alone left, the sum is just its net -35.
        Assert.Equal(-35m, Num(payable, "SumTotal"));
        var net = (await Phone("GetBTypeAPTotalReport", BalanceQuery(db, "", "LinearReport", "NET_AMOUNT_NOT_ZERO"))).GetProperty("Data");
        // C3 drops out because all its balances are zero.
        Assert.Equal(new[] { "C1", "C2" }, Column(net.GetProperty("BodyList"), "BTypeCode"));
        // A keyword (code, name or spelling) lists matching customers.
        var keyword = (await Phone("GetBTypeAPTotalReport", BalanceQuery(db, "", "StatisticsReport", condition: "ygs"))).GetProperty("Data");
        Assert.Equal(new[] { "C2" }, Column(keyword.GetProperty("BodyList"), "BTypeCode"));
        // L2's role may see C1 only.
        var limited = (await Phone("GetBTypeAPTotalReport", BalanceQuery(db, "0000100001", "StatisticsReport", login: "L2"))).GetProperty("Data");
        Assert.Equal(new[] { "C1" }, Column(limited.GetProperty("BodyList"), "BTypeCode"));
        Assert.Equal(90m, Num(limited, "SumTotal"));
        // The root class "00000" lists every customer.
        var root = (await Phone("GetBTypeAPTotalReport", BalanceQuery(db, "00000", "LinearReport"))).GetProperty("Data");
        Assert.Equal(new[] { "C1", "C2", "C3" }, Column(root.GetProperty("BodyList"), "BTypeCode"));
        // Every customer sits under the root, so the sum matches the class total of 55 (90 - 35).
        Assert.Equal(55m, Num(root, "SumTotal"));
    }

    [Fact]
    public async Task Customer_balance_linear_report_lists_the_customers_of_a_class_with_their_balances()
    {
        string db = BalanceAccountSet();
        var rows = await D9RepBills.Data(host, "GetBTypeAPTotalLinerReport", new { DbName = db, LoginID = "L1", BTypeID_ = "0000100001", CountNub = "1" });
        Assert.Equal(new[] { "甲公司", "乙公司", "丙公司" }, Column(rows, "BTypeName"));
        // ARAPTotal keeps the full 100 receivable; only Total nets out the 10 received in advance
        // (100 - 10 = 90).
        Assert.Equal((100m, 10m, 100m), (Num(rows[0], "ARTotal"), Num(rows[0], "YRTotal"), Num(rows[0], "ARAPTotal")));
        // YRYPTotal is advances received less advances paid, so C2 shows 0 - 5 = -5, and Total =
        // ARAPTotal - YRYPTotal gives -40 - (-5) = -35.
        Assert.Equal((40m, -40m, -5m), (Num(rows[1], "APTotal"), Num(rows[1], "ARAPTotal"), Num(rows[1], "YRYPTotal")));
    }

    [Fact]
    public async Task Customer_balances_are_given_for_a_list_of_customers()
    {
        string db = BalanceAccountSet();
        var rows = By((await Phone("GetBTypeARAPTotalBalance", new { DbName = db, LoginID = "L1", BTypeIDs = "1,2,3" })).GetProperty("Data"), "BTypeID");
        // Unlike the class reports, a customer without a balance row is left out here, so C3 is
        // missing.
        Assert.Equal(new[] { "1", "2" }, rows.Keys);
        Assert.Equal(100m, Num(rows["1"], "ARTotal"));
        Assert.Equal(10m, Num(rows["1"], "YRTotal"));
        // ARTotal is the net receivable less payable (0 - 40), while APTotal reports the payable
        // itself as positive.
        Assert.Equal(-40m, Num(rows["2"], "ARTotal"));
        Assert.Equal(40m, Num(rows["2"], "APTotal"));
        Assert.Equal(5m, Num(rows["2"], "YPTotal"));
    }

    [Fact]
    public async Task Customer_statement_gives_the_balance_before_and_after_and_the_bills_between()
    {
        string db = BalanceAccountSet();
        MonthBills(db);
        host.Sql(db, $@"INSERT INTO MF_PayRecBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,BPTotal,Privilege,Total,Creator,Red,IsDraft,AuditStatus,Summary) VALUES(402,'SK-1','{Month}-10',1,1,0,2,30,7,0,0,0,'收');
            INSERT INTO MF_ARAPBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,Total,Red,IsDraft,AuditStatus,Summary) VALUES(501,'YS-1','{Month}-11',1,1,15,0,0,0,'增');
            INSERT INTO MF_FeeRecBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,FinanceID,PayRecTotal,Total,Creator,Red,IsDraft,AuditStatus,Summary) VALUES(405,'QT-1','{Month}-12',1,1,1,0,8,7,0,0,0,'其他');");
        var data = (await Phone("GetAPARTotalDetailReport", new { DbName = db, LoginID = "L1", BTypeID = "1", BeginDate = Month + "-06", EndDate = Month + "-31", CountNub = "1" })).GetProperty("Data");
        // Before the 6th: opening 30 + XS-1 (100 - 5 privilege - 60 received); then -20 return, -30 receipt, +15, +8.
        Assert.Equal(65m, Num(data, "BeforeApArTotal"));
        // 65 - 20 - 30 + 15 + 8 = 38, so the after balance is the before balance plus every listed
        // BillTotal.
        Assert.Equal(38m, Num(data, "AfterApArTotal"));
        var list = data.GetProperty("BodyList");
        Assert.Equal(new[] { "TH-1", "SK-1", "YS-1", "QT-1" }, Column(list, "BillCode"));
        Assert.Equal(new[] { -20m, -30m, 15m, 8m }, list.EnumerateArray().Select(r => Num(r, "BillTotal")));
        // Each bill table's type id is named here: 402 CollectionBill, 501 ARAddBill, 405
        // OtherIncomeBill.
        Assert.Equal(new[] { "SaleBack", "CollectionBill", "ARAddBill", "OtherIncomeBill" }, Column(list, "BillType"));
    }

    [Fact]
    public async Task Balance_board_gives_the_net_total_and_the_largest_customers_the_user_may_see()
    {
        string db = BalanceAccountSet();
        var all = (await Phone("GetMainBoardOfARAPTotalReport", new { DbName = db, LoginID = "L1" })).GetProperty("Data");
        Assert.Equal(55m, Num(all, "SumARTotal"));
        // C3, with nothing owed either way, is left off the board; C1's 90 comes first.
        Assert.Equal(new[] { "C1", "C2" }, Column(all.GetProperty("BodyList"), "BTypeCode"));
        Assert.Equal(90m, Num(all.GetProperty("BodyList")[0], "ARTotal"));
        var limited = (await Phone("GetMainBoardOfARAPTotalReport", new { DbName = db, LoginID = "L2" })).GetProperty("Data");
        // Only C1 is visible to L2, so the net sum is its 90 rather than 55.
        Assert.Equal(90m, Num(limited, "SumARTotal"));
        Assert.Equal(new[] { "C1" }, Column(limited.GetProperty("BodyList"), "BTypeCode"));
    }

    [Fact]
    public async Task Account_report_totals_the_balances_under_each_account_the_user_may_see()
    {
        string db = NewAccountSet();
        FinanceRows(db);
        var top = (await Phone("GetATypeTotalReport", new { DbName = db, LoginID = "L1", ATypeID_ = "", CountNub = "1" })).GetProperty("Data");
        // 100 cash + 250.5 + 49.5 at the banks; the 费用 branch holds no fund balances.
        Assert.Equal(400m, Num(top, "SumTotal"));
        var rows = By(top.GetProperty("BodyList"), "ATypeName");
        // The top level lists the children of 资产, not 资产 itself.
        Assert.Equal(new[] { "现金", "银行存款" }, rows.Keys);
        // 银行存款 rolls up its children: 250.5 + 49.5.
        Assert.Equal(300m, Num(rows["银行存款"], "Total"));
        // ATypeID_ carries the path, which is the key used to drill into the bank below.
        Assert.Equal("0000100002", rows["银行存款"].GetProperty("ATypeID_").GetString());

        var bank = (await Phone("GetATypeTotalReport", new { DbName = db, LoginID = "L1", ATypeID_ = "0000100002", CountNub = "1" })).GetProperty("Data");
        Assert.Equal(300m, Num(bank, "SumTotal"));
        Assert.Equal(new[] { 250.5m, 49.5m }, bank.GetProperty("BodyList").EnumerateArray().Select(r => Num(r, "Total")));

        // L2's role may see 资产 and 现金 only.
        host.Sql(db, "INSERT INTO SS_Finance_Jur(RoleID,FinanceID,Flag) VALUES(1,1,0); INSERT INTO SS_Finance_Jur(RoleID,FinanceID,Flag) VALUES(1,2,0);");
        var limited = (await Phone("GetATypeTotalReport", new { DbName = db, LoginID = "L2", ATypeID_ = "", CountNub = "1" })).GetProperty("Data");
        // Only 现金 is granted to L2, so 银行存款 and its 300 drop out.
        Assert.Equal(100m, Num(limited, "SumTotal"));
        Assert.Equal(new[] { "现金" }, Column(limited.GetProperty("BodyList"), "ATypeName"));
    }

    /// <summary>
    /// Expense bills: FY-1 (general expense 404, C1, E1) on the 10th: 办公费 50, 运费 30 less 5, 成本 70; FY-2 (cash
    /// expense 403, C2, E2) on 2020-02-10: 办公费 20. Their lines in the account ledger PD_ListTable.
    /// </summary>
    private string ExpenseAccountSet()
    {
        string db = NewAccountSet();
        FinanceRows(db);
        // FY-1 totals 145 = 50 + (30 - 5) + 70, matching its PD_ListTable lines with BillNo 1.
        host.Sql(db, $@"INSERT INTO MF_FeeRecBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,FinanceID,PayRecTotal,Total,Creator,Red,IsDraft,AuditStatus,Summary,Description) VALUES(404,'FY-1','{Month}-10',1,1,2,0,145,7,0,0,0,'纸','说明');
            INSERT INTO MF_FeeRecBill(BillTypeID,BillCode,BillDate,BTypeID,ElyID,FinanceID,PayRecTotal,Total,Creator,Red,IsDraft,AuditStatus,Summary) VALUES(403,'FY-2','2020-02-10',2,2,2,0,20,7,0,0,0,'早');
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,404,'{Month}-10',7,50,0);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,404,'{Month}-10',8,30,5);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(1,404,'{Month}-10',9,70,0);
            INSERT INTO PD_ListTable(BillNo,BillTypeID,BillDate,FinanceID,JTotal,DTotal) VALUES(2,403,'2020-02-10',7,20,0);");
        return db;
    }

    [Fact]
    public async Task Expense_report_gives_each_expense_account_in_the_period_and_up_to_its_end()
    {
        string db = ExpenseAccountSet();
        var data = (await Phone("GetExpenseReport", new { DbName = db, LoginID = "L1", BeginDate = Month + "-01", EndDate = Month + "-31", SortParam = "", SortType = "0", CountNub = "1" })).GetProperty("Data");
        // 50 for 办公费 plus 25 for 运费; 成本 is not counted.
        Assert.Equal(75m, Num(data.GetProperty("SummarizedData"), "PeriodChangeTotal"));
        // The running total also takes FY-2's earlier 20: 75 + 20.
        Assert.Equal(95m, Num(data.GetProperty("SummarizedData"), "SumChangeTotal"));
        var list = data.GetProperty("BodyList");
        // Sorted by account code, descending; 5401 is never an expense account here.
        Assert.Equal(new[] { "5502", "5501" }, Column(list, "ATypeCode"));
        var rows = By(list, "ATypeName");
        Assert.Equal(50m, Num(rows["办公费"], "PeriodChangeTotal"));
        // 50 in the period plus FY-2's 20 before it.
        Assert.Equal(70m, Num(rows["办公费"], "SumChangeTotal"));
        // JTotal less DTotal: 30 - 5.
        Assert.Equal(25m, Num(rows["运费"], "PeriodChangeTotal"));
    }

    [Fact]
    public async Task Expense_detail_report_lists_the_bills_of_an_expense_account()
    {
        string db = ExpenseAccountSet();
        // "7" is the BD_Finance id of 办公费, the seventh row inserted by FinanceRows.
        var list = (await Phone("GetExpenseDetailReport", new { DbName = db, LoginID = "L1", ATypeID = "7", BeginDate = "2020-01-01", EndDate = Month + "-31", SortParam = "", SortType = "0", CountNub = "1" }))
            .GetProperty("Data").GetProperty("BodyList");
        Assert.Equal(new[] { "FY-1", "FY-2" }, Column(list, "BillCode"));
        // Bill type 404 is reported as MoneyBill and 403 as CashBill.
        Assert.Equal(new[] { "MoneyBill", "CashBill" }, Column(list, "BillType"));
        Assert.Equal(new[] { 50m, 20m }, list.EnumerateArray().Select(r => Num(r, "ATypeTotal")));
        Assert.Equal("甲公司", list[0].GetProperty("BTypeName").GetString());
        Assert.Equal("李四", list[1].GetProperty("ETypeName").GetString());
        // Replacing 'T' lets the check pass whether the date is serialized in ISO form or with a
        // space.
        Assert.StartsWith(Month + "-10", list[0].GetProperty("BillDate").GetString().Replace('T', ' '));
        // Only the period: February's bill drops out.
        var march = (await Phone("GetExpenseDetailReport", new { DbName = db, LoginID = "L1", ATypeID = "7", BeginDate = Month + "-01", EndDate = Month + "-31", SortParam = "", SortType = "1", CountNub = "1" }))
            .GetProperty("Data").GetProperty("BodyList");
        Assert.Equal(new[] { "FY-1" }, Column(march, "BillCode"));
    }
}
