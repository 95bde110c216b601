using System.Data;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// JalleDex audit jobs (api/Audit and ToolAudit): a sales order sent to audit (IsPosting 2) gets the steps that the
/// audit set (SS_AuditSet, its steps and their rules) asks for; the operators list the steps theirs to audit, read a
/// bill's steps and audit them level by level.
/// </summary>
[Collection("apps")]
public class JalleDexAuditJobsTests
{
    /// <summary>
    /// Every list parameter is sent, empty unless given a value.
    /// </summary>
    private const string ListParams = "PageNo,PageSize,BeginDate,EndDate,BillTypeID,CreatorID,DeptID,ElyID,BillCode,BillCodeMatch,Summary,SummaryMatch,Description,DescriptionMatch,IsAudited,OperatorID";
    private readonly AppHost app;
    public JalleDexAuditJobsTests(AppHost app) => this.app = app;

    /// <summary>An audit set for sales orders of the departments given: Manager (level 1, Bob) when the total reaches
    /// 100, then Boss (level 2, Ann and Cid each on their own step: audit type 1) always.</summary>
    private static void AuditSet(JalleDexSession s, string depts, string bound = "100") => s.Sql(@"
        INSERT INTO SS_AuditSet (BillTypeID, DeptID, SignElyID, SpecElyID, Range, IfUse) VALUES (200, @d, 0, 0, 0, 1);
        INSERT INTO SS_AuditSetDetail (SetID, StepID, StepName, Type, Level, ElyID, AuditType) VALUES (1, 1, 'Manager', 0, 1, '2', 0), (1, 2, 'Boss', 0, 2, '1,3', 1);
        INSERT INTO SS_AuditStepReason (SetDID, ItemsID, Value) VALUES (1, 5, @b), (2, 0, '')", ("@d", depts), ("@b", bound));

    /// <summary>
    /// Result 4 passes a step and 5 rejects it; other values are refused. IsAudit 0 takes an audit
    /// back. The operator is given by ID or by employee code.
    /// </summary>
    private static Task<JsonElement> Audit(JalleDexSession s, object step, object op, int result = 4, int isAudit = 1) =>
        s.PostExact("api/Audit/AuditBill", new { data = new { BillStepID = step, AuditResult = result, IsAudit = isAudit, OperatorID = op, Explain = "seen" } });

    private static async Task<JalleDexSession> OrderInAudit(AppHost app)
    {
        var s = await JdBills.Open(app, "JA");
        AuditSet(s, "1");                                                                       // D01: the order's D0101 is its leaf
        // Posting 2 sends the order to audit as it is saved.
        var sent = await JdBills.AddOrder(s, JdBills.Order("SO-1", JdBills.Line(qty: 10)), posting: 2);
        Assert.Equal("提交审核成功", JdBills.Text(sent));
        return s;
    }

    [Fact]
    public async Task SellOrderSentToAudit_GetsStepsFromTheAuditSet_AndPassesLevelByLevel()
    {
        var s = await OrderInAudit(app);
        Assert.Equal(new object[] { 1L, 200, 1, "00", 0, 2 }, s.Sql("SELECT BillNo, BillTypeID, AuditSetID, AuditingLevels, IfAudit, SignStatus FROM PD_AuditingBill").Rows[0].ItemArray);
        var steps = s.Sql("SELECT s.StepID, s.SetpName, s.Level, s.AuditType, s.StepReason, s.Status, e.ElyID FROM PD_BillAuditStep s JOIN PD_BillAuditEly e ON e.AuditStepID = s.ID ORDER BY s.ID");
        // Audit type 1 gives each Boss operator a step of his own, so the bill has steps 1 to 3,
        // which later calls use as BillStepID.
        Assert.Equal(new[] { "1 Manager 1 0 单据金额达到100； 0 2", "2 Boss 2 1 单据需要审核； 0 1", "2 Boss 2 1 单据需要审核； 0 3" },
            steps.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
        // AuditStatus is 3 while steps remain, 4 once all pass, 5 on a rejection.
        Assert.Equal(3, s.Scalar("SELECT AuditStatus FROM PD_SellOrdBill"));

        async Task<JsonElement[]> Waiting(int op, int audited = 0) => JdBills.Rows(await s.Get(JdBills.Url("api/Audit/GetAuditBillList", ListParams,
            ("BeginDate", "2024-01-01"), ("EndDate", "2024-12-31"), ("IsAudited", audited), ("OperatorID", op))));
        var bobs = Assert.Single(await Waiting(2));
        Assert.Equal(("SO-1", 1, "Manager", 113m), (bobs.GetProperty("BillCode").GetString(), bobs.GetProperty("BillStepID").GetInt32(), bobs.GetProperty("StepName").GetString(), bobs.GetProperty("Total").GetDecimal()));
        Assert.Empty(await Waiting(1));                                                          // level 2 waits for level 1

        // IsAudited=2 lists every step; CanAudit is 1 only for the asking operator's step at the
        // current level.
        var detail = JdBills.Rows(await s.Get("api/Audit/GetAuditBillDetail?PageNo=&PageSize=&BillNo=1&BillTypeID=200&OperatorID=2&IsAudited=2"));
        Assert.Equal(new[] { "Bob:1", "Ann:0", "Cid:0" }, detail.Select(d => d.GetProperty("Elys").GetString() + ":" + d.GetProperty("CanAudit").GetInt32()));

        Assert.Equal(3, (await Audit(s, 1, "E02")).GetProperty("Data").GetInt32());                 // Bob by his employee code
        Assert.Equal(2, Assert.Single(await Waiting(1)).GetProperty("BillStepID").GetInt32());
        // Both level-2 steps must pass: after the first the bill stays at 3, after the second it
        // is 4.
        Assert.Equal(3, (await Audit(s, 2, 1)).GetProperty("Data").GetInt32());
        var last = await Audit(s, 3, 3);
        Assert.Equal(("审核完成", 4), (JdBills.Text(last), last.GetProperty("Data").GetInt32()));
        Assert.Equal(new object[] { 4, 1 }, s.Sql("SELECT AuditStatus, (SELECT IfAudit FROM PD_AuditingBill) FROM PD_SellOrdBill").Rows[0].ItemArray);
        var done = Assert.Single(await Waiting(2, audited: 1));
        Assert.Equal((4, "seen"), (done.GetProperty("StepStatus").GetInt32(), done.GetProperty("Explain").GetString()));
        var audited = JdBills.Rows(await s.Get("api/Audit/GetAuditBillDetail?PageNo=&PageSize=&BillNo=1&BillTypeID=200&OperatorID=2&IsAudited=1"));
        Assert.Equal(new[] { "Bob", "Ann", "Cid" }, audited.Select(d => d.GetProperty("AuditElyName").GetString()));
    }

    [Fact]
    public async Task AuditBill_RefusesStepsNotTheOperatorsOrOutOfTurn_RejectsAndTakesBack()
    {
        var s = await OrderInAudit(app);
        async Task Refused(Task<JsonElement> call, string message)
        {
            var r = await call;
            Assert.False(JdBills.Ok(r));
            Assert.StartsWith(message, JdBills.Text(r));
        }
        await Refused(Audit(s, 1, 1), "当前操作员不是该步骤的审核人");                                // Bob's step
        await Refused(Audit(s, 2, 1), "上一级审核尚未完成");
        await Refused(Audit(s, 1, 2, result: 9), "审核结果无效：9");
        await Refused(Audit(s, 99, 2), "审核步骤不存在");
        await Refused(Audit(s, 1, 4), "操作员不存在");                                                // Dan is no operator
        await Refused(Audit(s, "", 2), "查询参数必须传入审核流程步骤ID");
        // No refused call changed any step.
        Assert.Equal(0, s.Scalar("SELECT SUM(Status) FROM PD_BillAuditStep"));

        Assert.True(JdBills.Ok(await Audit(s, 1, 2)));
        await Refused(Audit(s, 1, 2), "该步骤已审核");
        await Refused(Audit(s, 1, 1, isAudit: 0), "当前操作员没有审核该步骤，不能取消审核");
        Assert.Equal(3, (await Audit(s, 1, 2, isAudit: 0)).GetProperty("Data").GetInt32());          // Bob takes his audit back
        // Taking back clears the step's status and its auditor.
        Assert.Equal(new object[] { 0, 0 }, s.Sql("SELECT Status, AuditElyID FROM PD_BillAuditStep WHERE ID = 1").Rows[0].ItemArray);
        Assert.True(JdBills.Ok(await Audit(s, 1, 2)));

        Assert.Equal(5, (await Audit(s, 2, 1, result: 5)).GetProperty("Data").GetInt32());           // Ann rejects
        Assert.Equal(new object[] { 5, 1 }, s.Sql("SELECT AuditStatus, (SELECT IfAudit FROM PD_AuditingBill) FROM PD_SellOrdBill").Rows[0].ItemArray);
        // After a rejection the bill is closed, so the remaining steps are refused.
        await Refused(Audit(s, 3, 3), "单据审核已结束");
        // A lower level cannot take back once a higher level has acted.
        await Refused(Audit(s, 1, 2, isAudit: 0), "下一级已审核，不能取消审核");

        var list = "api/Audit/GetAuditBillList?" + ListParams.Replace(",", "=&") + "=";
        // The begin date is checked before the bill state.
        Assert.Equal("查询参数必须传入开始日期", JdBills.Text(await s.Get(list)));
        Assert.Equal("查询参数必须传入单据状态", JdBills.Text(await s.Get(list.Replace("BeginDate=", "BeginDate=2024-01-01").Replace("EndDate=&", "EndDate=2024-12-31&"))));
        Assert.Equal("查询参数必须传入单据类型ID", JdBills.Text(await s.Get("api/Audit/GetAuditBillDetail?PageNo=&PageSize=&BillNo=1&BillTypeID=&OperatorID=2&IsAudited=0")));
    }

    [Fact]
    public async Task SentToAudit_NeedsStepsOnlyForTheSetsDepartmentsAndRules()
    {
        var s = await JdBills.Open(app, "JA");
        // Only departments 3 and 4, with a bound of 1000.
        AuditSet(s, "3,4", "1000");
        async Task<string> Send(string code)
        {
            var r = await JdBills.AddOrder(s, JdBills.Order(code), posting: 2);
            Assert.True(JdBills.Ok(r), JdBills.Text(r));
            return JdBills.Text(r) + s.Scalar("SELECT AuditStatus FROM PD_SellOrdBill WHERE BillCode = @c", ("@c", code));
        }
        // 7: the set's departments do not include the order's, so no audit.
        Assert.Equal("保存成功7", await Send("SO-1"));                                               // no set for this department: no audit
        // An empty DeptID covers every department. Without its rule Boss needs no step, leaving
        // only Manager's bound.
        s.Sql("UPDATE SS_AuditSet SET DeptID = ''; DELETE FROM SS_AuditStepReason WHERE SetDID = 2");
        Assert.Equal("保存成功2", await Send("SO-2"));                                               // a set, but 22.6 is below 1000: to be reviewed
        // At a bound of 20 the order reaches it, so only Manager's step is added.
        s.Sql("UPDATE SS_AuditStepReason SET Value = '20'");
        Assert.Equal("提交审核成功3", await Send("SO-3"));
        Assert.Equal("3:Manager", string.Join(",", s.Sql("SELECT a.BillNo, s.SetpName FROM PD_AuditingBill a JOIN PD_BillAuditStep s ON s.AuditingID = a.ID").Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1])));
        // A set not in use is ignored, as if there were none.
        s.Sql("UPDATE SS_AuditSet SET IfUse = 0");
        Assert.Equal("保存成功7", await Send("SO-4"));
    }
}
