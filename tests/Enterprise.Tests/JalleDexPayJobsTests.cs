using System.Data;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// JalleDex payment jobs (api/Pay): receipts and payments, cash fee, general fee and other income bills saved with
/// their lines, accounts, settled bills and custom fields, and posted (IsPosting 1) to the business unit's balance;
/// the receipt/payment and fee queries.
/// </summary>
[Collection("apps")]
public class JalleDexPayJobsTests
{
    private readonly AppHost app;
    public JalleDexPayJobsTests(AppHost app) => this.app = app;

    /// <summary>
    /// Each detail line gets its account code, its amount and the remark "r". The header Total is
    /// passed apart from the lines so a test can make the two disagree.
    /// </summary>
    private static Dictionary<string, object> Bill(string code, decimal total, string lines, params (string Code, decimal Total)[] details) => new()
    {
        ["BillCode"] = code, ["BillDate"] = "2024-05-02", ["BTypeCode"] = "C01", ["ElyCode"] = "E01", ["CreatorNo"] = "E01", ["Total"] = total,
        [lines] = details.Select(d => new { FinanceCode = d.Code, d.Total, Remark = "r" }).ToArray(),
    };

    /// <summary>
    /// IsPosting 0 saves a draft and 1 posts. payRecList holds the bills this receipt settles, and
    /// is sent as an empty array when none is given.
    /// </summary>
    private static Task<JsonElement> AddPay(JalleDexSession s, string action, Dictionary<string, object> bill, int posting = 0, object list = null) =>
        s.PostExact("api/Pay/" + action, new { data = new { IsPosting = posting, payRecBill = bill, payRecList = list ?? Array.Empty<object>() } });

    private static Task<JsonElement> AddFee(JalleDexSession s, string action, Dictionary<string, object> bill, int posting = 0, params (string Code, decimal Total)[] accounts) =>
        s.PostExact("api/Pay/" + action, new { data = new { IsPosting = posting, feeRecBill = bill, mulAccounts = accounts.Select(a => new { FinanceCode = a.Code, a.Total }).ToArray() } });

    /// <summary>
    /// Rows are joined by ";" and columns by ",". Decimals are printed with "0.##", so 30.0000
    /// reads as 30 and the expected strings stay short.
    /// </summary>
    private static string Rows(DataTable t) => string.Join(";", t.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray.Select(v => v is decimal d ? d.ToString("0.##") : v))));

    [Fact]
    public async Task ReceiptsAndPayments_SaveAndPost_ThenGetPayRecBillListsThem()
    {
        var s = await JdBills.Open(app, "JP");
        var receipt = Bill("SK-1", 105, "payRecDetail", ("1001", 60), ("1002", 40));
        (receipt["Privilege"], receipt["BPTotal"], receipt["IndexDefined"]) = (5m, 30m, new { TaxtDefined1 = "cheque" });
        // 105 = accounts 60 + 40 + discount 5. It also splits as 75 settled against sale 201/7
        // plus 30 prepaid (BPTotal).
        var posted = await AddPay(s, "PayRecBillAdd", receipt, posting: 1, list: new[] { new { BillTypeID = 201, BillNo = 7, PaidTotal = 75 } });
        Assert.Equal(("过账成功", 1), (JdBills.Text(posted), posted.GetProperty("Data").GetInt32()));
        Assert.Equal("402,1,2,1,1,30,5,105,False,0,1,0", Rows(s.Sql("SELECT BillTypeID, BTypeID, DeptID, ElyID, Creator, BPTotal, Privilege, Total, IsDraft, Red, PosElyID, AuditStatus FROM MF_PayRecBill")));
        Assert.Equal("1,1,60,r;1,2,40,r", Rows(s.Sql("SELECT BillNo, FinanceID, Total, Remark FROM MF_PayRecDetail ORDER BY DID")));
        Assert.Equal("1,201,7,75", Rows(s.Sql("SELECT PayRecBillNo, BillTypeID, BillNo, PaidTotal FROM MF_PayRecList")));
        Assert.Equal("402,1,cheque", Rows(s.Sql("SELECT BillType, BillNo, TaxtDefined1 FROM SS_BillIndexDefined")));
        Assert.Equal("-75,30", Rows(s.Sql("SELECT QmAR, QmBR FROM BD_ARAP WHERE BTypeID = 1")));          // 75 settled, 30 prepaid

        // Posting 2 on a payment only saves a draft. Data is still the new BillNo, here 2.
        var saved = await AddPay(s, "PayOrderBillAdd", Bill("FK-1", 50, "payRecDetail", ("1002", 50)), posting: 2);
        Assert.Equal(("保存成功", 2), (JdBills.Text(saved), saved.GetProperty("Data").GetInt32()));              // payments are not audited:
        Assert.Equal("401,True,7", Rows(s.Sql("SELECT BillTypeID, IsDraft, AuditStatus FROM MF_PayRecBill WHERE BillNo = 2")));   // no audit needed (7)
        // The payment is a draft, so it has not touched the balance.
        Assert.Equal("0", Rows(s.Sql("SELECT QmAP FROM BD_ARAP")));

        var both = JdBills.Rows(await s.Get(JdBills.Url("api/Pay/GetPayRecBill", JdBills.SellParams)));
        Assert.Equal(new[] { "SK-1:收款单:2", "FK-1:付款单:1" }, both.Select(b => $"{b.GetProperty("BillCode").GetString()}:{b.GetProperty("BillName").GetString()}:{b.GetProperty("Detail").GetArrayLength()}"));
        // Only FK-1 is a draft; its single account 1002 comes back by name.
        var draft = Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Pay/GetPayRecBill", JdBills.SellParams, ("IsDraft", "1")))));
        Assert.Equal("Bank", Assert.Single(draft.GetProperty("Detail").EnumerateArray()).GetProperty("FinanceName").GetString());
    }

    [Fact]
    public async Task FeeBills_SaveWithAccountsAndPost_ThenGetFeeRecBillAndFeeAccounts()
    {
        var s = await JdBills.Open(app, "JP");
        var cash = Bill("XF-1", 30, "feeRecDetail", ("6601", 30));
        cash["PayRecTotal"] = 30m;
        // A cash fee bill may not leave anything owing, so PayRecTotal equals Total (30). The
        // accounts add up to it: 20 + 10.
        Assert.Equal("过账成功", JdBills.Text(await AddFee(s, "FeeRecBillAdd", cash, 1, ("1001", 20), ("1002", 10))));
        var general = Bill("FY-1", 30, "feeRecDetail", ("6601", 30));
        (general["FinanceCode"], general["PayRecTotal"]) = ("1001", 10m);
        Assert.Equal("过账成功", JdBills.Text(await AddFee(s, "GeneralBillAdd", general, 1)));
        Assert.Equal("保存成功", JdBills.Text(await AddFee(s, "OtherBillAdd", Bill("QS-1", 15, "feeRecDetail", ("5101", 15)))));

        // The cash fee bill stores FinanceID -100 because it pays from several accounts. The
        // general fee keeps its single account 1001 (ID 1). The unposted other-income bill stays a
        // draft.
        Assert.Equal("403,0,-100,30,30,False;404,1,1,10,30,False;405,1,0,0,15,True", Rows(s.Sql("SELECT BillTypeID, BTypeID, FinanceID, PayRecTotal, Total, IsDraft FROM MF_FeeRecBill ORDER BY BillNo")));
        Assert.Equal("403,1,1,20;403,1,2,10", Rows(s.Sql("SELECT BillTypeID, BillNo, FinanceID, Total FROM PD_MulAccounts")));
        Assert.Equal("1,3,30;2,3,30;3,4,15", Rows(s.Sql("SELECT BillNo, FinanceID, Total FROM MF_FeeRecDetail ORDER BY DID")));
        // The general fee pays 10 of 30, so 20 stays owing.
        Assert.Equal("20,0", Rows(s.Sql("SELECT QmAP, QmAR FROM BD_ARAP")));                               // the general fee leaves 20 to pay

        var fees = JdBills.Rows(await s.Get(JdBills.Url("api/Pay/GetFeeRecBill", JdBills.SellParams)));                 // BillCode DESC
        // The cash fee bill has no single account, so its FinanceName is empty. Sorting BillCode
        // descending gives XF-1, QS-1, FY-1.
        Assert.Equal(new[] { "现金费用单::Rent", "其它收入::Interest", "一般费用单:Cash:Rent" },
            fees.Select(f => $"{f.GetProperty("BillName").GetString()}:{f.GetProperty("FinanceName").GetString()}:{f.GetProperty("Detail")[0].GetProperty("FinanceName").GetString()}"));
        Assert.Single(JdBills.Rows(await s.Get(JdBills.Url("api/Pay/GetFeeRecBill", JdBills.SellParams, ("IsDraft", "1")))));

        // These bills are written straight to the tables. They get BillNo 4 and 5 after the three
        // fee bills above, and the account rows point at those numbers.
        s.Sql(@"INSERT INTO MF_FeeRecBill (BillTypeID, BillCode, BillDate, BTypeID, DeptID, ElyID, FinanceID, PayRecTotal, Total, Creator, IsDraft) VALUES (407,'DF-1','2024-05-04',1,2,1,-100,50,50,1,0), (407,'DF-2','2024-05-05',1,2,1,-100,9,9,1,0);
            INSERT INTO PD_MulAccounts (BillTypeID, BillNo, FinanceID, Total) VALUES (407,4,1,30), (407,4,2,20), (407,5,1,9)");
        var agency = JdBills.Rows(await s.Get("api/Pay/GetFeeMulAccounts?BillCode=&BillNo="));            // default order BillCode DESC
        // The query returns one row per account, so DF-1 with two accounts appears twice.
        Assert.Equal(new[] { "DF-2", "DF-1", "DF-1" }, agency.Select(a => a.GetProperty("BillCode").GetString()));
        Assert.Equal("代付费用单", Assert.Single(JdBills.Rows(await s.Get("api/Pay/GetFeeMulAccounts?BillCode=DF-2&BillNo="))).GetProperty("BillName").GetString());

        // A single-account bill may leave the account list out.
        var single = Bill("FY-2", 10, "feeRecDetail", ("6601", 10));
        (single["FinanceCode"], single["PayRecTotal"]) = ("1001", 10m);
        // This request has no mulAccounts key at all.
        Assert.Equal("保存成功", JdBills.Text(await s.PostExact("api/Pay/GeneralBillAdd", new { data = new { IsPosting = 0, feeRecBill = single } })));
    }

    [Fact]
    public async Task PayBills_RefuseWrongTotalsAccountsUsedCodesAndUnsettledBills()
    {
        var s = await JdBills.Open(app, "JP");
        Assert.True(JdBills.Ok(await AddPay(s, "PayRecBillAdd", Bill("SK-1", 10, "payRecDetail", ("1001", 10)))));
        var wrong = Bill("SK-1", 98, "payRecDetail", ("9901", 100), ("1001", 0));
        (wrong["Privilege"], wrong["ElyCode"]) = (-1m, "E99");
        // Every header and line error is gathered into one message. 98 is not 100 + 0 + (-1), and
        // 9901 is not an account.
        Assert.Equal("主表:自定义编号已存在;经手人不存在;未获取到部门;优惠金额必须>=0;单据合计金额必须等于所有收款账户金额合计+优惠金额;明细表第【1】行:多账户收款账户ID在系统的项目项目表里不存在;",
            JdBills.Text(await AddPay(s, "PayRecBillAdd", wrong)));
        // The code SK-1 is refused on a payment too, so codes are checked across receipts and
        // payments.
        Assert.Equal("主表:自定义编号已存在;明细表第【1】行:金额不能为0;", JdBills.Text(await AddPay(s, "PayOrderBillAdd", Bill("SK-1", 0, "payRecDetail", ("1002", 0)))));

        s.Sql("UPDATE SS_SysCfg SET CfgValue = 1 WHERE CfgName = 'AccountType'");                          // receipts settle bills one by one
        var settled = Bill("SK-2", 100, "payRecDetail", ("1001", 100));
        // Once bills are settled one by one, settled 50 + prepaid 0 must equal the total 100.
        Assert.Equal("主表:按单结算的单据结算金额+预收款金额必须等于收款单合计金额;",
            JdBills.Text(await AddPay(s, "PayRecBillAdd", settled, list: new[] { new { BillTypeID = 201, BillNo = 7, PaidTotal = 50 } })));
        // The return's 30 is subtracted: 130 - 30 = 100.
        var sales = new[] { new { BillTypeID = 201, BillNo = 7, PaidTotal = 130 }, new { BillTypeID = 202, BillNo = 3, PaidTotal = 30 } };   // a return counts against
        Assert.True(JdBills.Ok(await AddPay(s, "PayRecBillAdd", settled, list: sales)));
        // The two rows are SK-1 from the start and SK-2; none of the refused bills left a row.
        Assert.Equal(2, s.Scalar("SELECT COUNT(*) FROM MF_PayRecBill"));

        var cash = Bill("XF-1", 40, "feeRecDetail", ("1001", 40));
        cash["PayRecTotal"] = 30m;
        // The accounts add up to 25, not 30; the paid 30 is not the total 40; and 1001 is an
        // account, not a fee item.
        Assert.Equal("主表:当前账户为多账户收款，但多账户收款金额与主表收款金额不一致;现金费用单不允许挂往来，付款金额必须等于单据合计金额;明细表第【1】行:费用项目编号【1001】在系统的财务费用项目下不存在;",
            JdBills.Text(await AddFee(s, "FeeRecBillAdd", cash, 0, ("1001", 20), ("1002", 5))));
        var general = Bill("FY-1", 31, "feeRecDetail", ("6601", 30));
        (general["FinanceCode"], general["PayRecTotal"]) = ("X9", 10m);
        // The header total 31 does not match the lines' 30.
        Assert.Equal("主表:收款账户不存在;单据合计金额与明细表的合计金额合计不一致;", JdBills.Text(await AddFee(s, "GeneralBillAdd", general)));
        Assert.Equal("主表:单据编号不能为空;明细表第【1】行:费用项目编号【6601】在系统的财务费用项目下不存在;", JdBills.Text(await AddFee(s, "OtherBillAdd", Bill("", 30, "feeRecDetail", ("6601", 30)))));
        // Refused fee bills leave neither headers nor account rows.
        Assert.Equal(0, s.Scalar("SELECT COUNT(*) FROM MF_FeeRecBill"));
        Assert.Equal(0, s.Scalar("SELECT COUNT(*) FROM PD_MulAccounts"));
    }
}
