/*
 * Validates a posted cash fee bill and saves it, and may then post it or submit it for audit. The
 * payload's header, detail rows and optional multi-account rows are checked against employees,
 * departments and finance accounts, and every problem found is added as text to one shared message
 * buffer. Only when that buffer is still empty are the header, optional index row, details,
 * account rows and attachments written inside a single transaction. After the save commits, the
 * IsPosting flag picks what comes next. The reply always carries the new bill number in Data,
 * which is 0 when nothing was inserted.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.PD;
using JalleDex.Model.PD.PayBill;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.Pay
{
    /// <summary>
    /// 应收应付接口
    /// </summary>
    public partial class PayController : MasterController
    {
        #region 现金费用单插入
        /// <summary>
        /// 现金费用单插入
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg FeeRecBillAdd([FromBody]dynamic data)
        {
            // result is replaced along the way by the attachment check, the save message and any
            // posting or audit outcome.
            ResultMsg result = new ResultMsg();
            // Every validation failure is appended here as a semicolon-ended message, and an empty
            // buffer is the only signal that the bill may be saved.
            StringBuilder tips = new StringBuilder();
            // Stays 0 until the header insert returns an identity, so a failed or skipped save
            // reports 0.
            int billNo = 0;              // 单据编号
            #region 数据插入
            try
            {
                LogHelper.Default.WriteInfo("开始执行现金费用单插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // A missing IsPosting counts as 0, meaning save only; 1 requests posting and 2
                // requests audit submission after the save.
                int IsPosting = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting); // 是否过账
                // Serializing the dynamic node and deserializing it again turns the loosely typed
                // payload into the typed bill model and its nested details.
                FeeRecBillModel feeRecBill = JsonConvert.DeserializeObject<FeeRecBillModel>(JsonConvert.SerializeObject(data.data.feeRecBill));
                // If mulAccounts is absent this can come back null, so an empty list is used
                // instead.
                List<MulAccountsModel> mulAccounts = JsonConvert.DeserializeObject<List<MulAccountsModel>>(JsonConvert.SerializeObject(data.data.mulAccounts)) ?? new List<MulAccountsModel>();
                // With no bill in the payload nothing is validated or saved, and result keeps its
                // freshly constructed state.
                if (feeRecBill != null)
                {
                    LogHelper.Default.WriteInfo("验证单据编号");
                    // An empty code is reported without querying, and the duplicate lookup only
                    // runs for a non-empty code.
                    if (string.IsNullOrEmpty(feeRecBill.BillCode))
                    {
                        tips.Append("单据编号不能为空;");
                    }
                    else if (sqlContext.db.Queryable<FeeRecBillModel>().With(SqlWith.NoLock).Where(a => a.BillCode == feeRecBill.BillCode).Any())
                    {
                        tips.Append("单据编号已存在;");
                    }
                    LogHelper.Default.WriteInfo("验证单据日期");
                    LogHelper.Default.WriteInfo("验证经手人");
                    // The lookup only runs when a handler code was given, and it uses the trimmed
                    // code; its result drives the three outcomes below.
                    var Ely = string.IsNullOrEmpty(feeRecBill.ElyCode) ? null : sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == feeRecBill.ElyCode.Trim());
                    if (string.IsNullOrEmpty(feeRecBill.ElyCode))
                    {
                        tips.Append("经手人不能为空;");
                    }
                    else if (Ely == null)
                    {
                        tips.Append("经手人不存在;");
                    }
                    else
                    {
                        feeRecBill.ElyID = Ely.ElyID;
                    }
                    LogHelper.Default.WriteInfo("验证部门");
                    // Without a department code, the department is taken from the handler's
                    // employee record instead of the department table.
                    if (string.IsNullOrEmpty(feeRecBill.DeptCode))
                    {
                        var Dept = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == feeRecBill.ElyCode);
                        if (Dept == null)
                        {
                            tips.Append("未获取到部门;");
                        }
                        else
                        {
                            feeRecBill.DeptID = Dept.DeptId;
                        }
                    }
                    else
                    {
                        var Dept = sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == feeRecBill.DeptCode.Trim());
                        if (Dept == null)
                        {
                            tips.Append("部门不存在;");
                        }
                        else
                        {
                            feeRecBill.DeptID = Dept.DeptID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证收付款账户");
                    // -100 marks the bill as paid through several accounts, and the per-account
                    // rows in mulAccounts carry the real accounts. 0 means no account, and any other
                    // value is a single account ID.
                    if (mulAccounts.Count > 0)
                    {
                        feeRecBill.FinanceID = -100;
                    }
                    else if (string.IsNullOrEmpty(feeRecBill.FinanceCode))
                    {
                        feeRecBill.FinanceID = 0;
                    }
                    else
                    {
                        var Finance = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == feeRecBill.FinanceCode.Trim()).Select(a => a.FinanceID).ToList();
                        if (Finance.Count == 0)
                        {
                            feeRecBill.FinanceID = 0;
                            tips.Append("收款账户不存在;");
                        }
                        else
                        {
                            feeRecBill.FinanceID = Finance[0];
                        }
                    }
                    // Any non-zero FinanceID, including -100 for multiple accounts, needs a
                    // payment amount; the check below may then add its own message for the same
                    // empty amount.
                    if (feeRecBill.FinanceID != 0 && (feeRecBill.PayRecTotal == null || feeRecBill.PayRecTotal == 0))
                    {
                        tips.Append("当前填写了收付款账户，收付款金额不能为空;");
                    }
                    LogHelper.Default.WriteInfo("验证收付款金额");
                    if (feeRecBill.PayRecTotal == null || feeRecBill.PayRecTotal == 0)
                    {
                        tips.Append("收付款金额不能为空且必须大于0;");
                    }
                    else
                    {
                        // With multiple accounts both rules must hold: for example, with a Total
                        // of 100 and a PayRecTotal of 100, rows of 60 and 40 pass, while rows of
                        // 60 and 30 fail the sum check.
                        if (mulAccounts.Count > 0)
                        {
                            var SumTotal = mulAccounts.Sum(a => Convert.ToDecimal(a.Total));
                            if (feeRecBill.PayRecTotal != SumTotal)
                            {
                                tips.Append("当前账户为多账户收款，但多账户收款金额与主表收款金额不一致;");
                            }
                            if (feeRecBill.PayRecTotal != feeRecBill.Total)
                            {
                                tips.Append("现金费用单不允许挂往来，付款金额必须等于单据合计金额;");
                            }
                        }
                        // A cash fee bill must name an account, so a missing or unknown account
                        // code, both of which leave FinanceID at 0, is rejected here once an
                        // amount is given.
                        if (feeRecBill.FinanceID == null || feeRecBill.FinanceID == 0)
                        {
                            tips.Append("现金费用单必须有付款账户及付款金额;");
                        }
                        
                    }
                    LogHelper.Default.WriteInfo("验证合计金额");
                    if (feeRecBill.Total == null)
                    {
                        tips.Append("合计金额不能为空;");
                    }
                    else
                    {
                        // The detail totals are summed and rounded to two places before the
                        // comparison: for example, rows of 10.004 and 5 give 15.00, so the header
                        // Total must be exactly 15.00.
                        var ExpTotal = feeRecBill.feeRecDetail.Sum(a => a.Total);
                        ExpTotal = decimal.Parse(string.Format("{0:N2}", ExpTotal));
                        if (feeRecBill.Total != ExpTotal)
                        {
                            tips.Append("单据合计金额与明细表的合计金额合计不一致;");
                        }
                    }
                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(feeRecBill.CreatorNo))
                    {
                        tips.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // Employees are left-joined to operators and matched on the trimmed
                        // creator code, and the first match's employee ID becomes the stored
                        // Creator.
                        var employee = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Left, em.ElyID == om.ElyID)).With(SqlWith.NoLock).Where((em) => em.ElyCode == feeRecBill.CreatorNo.Trim()).ToList();
                        if (employee.Count <= 0)
                        {
                            tips.Append("制单人不存在;");
                        }
                        else
                        {
                            feeRecBill.Creator = employee[0].ElyID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    // 403 is the bill type stamped on this header and reused for the index row,
                    // details, account rows, attachments, posting and audit, so all of them must
                    // change together.
                    feeRecBill.BillTypeID = 403;
                    feeRecBill.BTypeID = 0;
                    // The payload's paid amount is ignored, and every new bill starts with 0.00
                    // paid.
                    feeRecBill.PaidTotal = decimal.Parse(string.Format("{0:N2}", 0));
                    feeRecBill.CreateTime = DateTime.Now;
                    feeRecBill.PosElyID = 0;
                    // PosElyID 0 and this fixed 1900 date are stored as the posting fields, so
                    // they are never left null on a new bill.
                    feeRecBill.PosTime = DateTime.Parse("1900-01-01 00:00:00");
                    feeRecBill.Summary = string.IsNullOrEmpty(feeRecBill.Summary) ? "" : feeRecBill.Summary;
                    feeRecBill.Description = string.IsNullOrEmpty(feeRecBill.Description) ? "" : feeRecBill.Description;
                    feeRecBill.Red = 0;
                    feeRecBill.StlTag = 0;
                    // Every new bill is saved as a draft with audit status 0, whatever the payload
                    // sent.
                    feeRecBill.IsDraft = true;
                    feeRecBill.IsOS = 0;
                    feeRecBill.AuditStatus = 0;

                    LogHelper.Default.WriteInfo("验证出货单明细");
                    if (feeRecBill.feeRecDetail.Count > 0)
                    {
                        int i = 0;
                        // Rows are checked in order with a 1-based counter, and the loop stops at
                        // the first row that has any problem, so only that row is reported.
                        foreach (FeeRecDetailModel detail in feeRecBill.feeRecDetail)
                        {
                            StringBuilder sb = new StringBuilder();
                            i++;
                            LogHelper.Default.WriteInfo("验证第"+i+"行");
                            LogHelper.Default.WriteInfo("验证付款账户项目ID");
                            if (string.IsNullOrEmpty(detail.FinanceCode))
                            {
                                sb.Append("验证付款账户项目ID不能为空;");
                            }
                            else
                            {
                                // Detail items may only be finance entries whose Path starts with
                                // 0000300003 and is longer than that prefix, so the entry with
                                // exactly that Path is refused.
                                var FinanceCode = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == detail.FinanceCode.Trim() && a.Path.StartsWith("0000300003") && a.Path != "0000300003").Select(a => a.FinanceID).ToList();
                                if(FinanceCode.Count==0)
                                {
                                    detail.FinanceID = 0;
                                    sb.Append("费用项目编号【" + detail.FinanceCode + "】在系统的财务费用项目下不存在;");
                                }
                                else
                                {
                                    detail.FinanceID = FinanceCode[0];
                                }
                            }
                            LogHelper.Default.WriteInfo("验证金额");
                            if (detail.Total == null || detail.Total == 0)
                            {
                                sb.Append("金额不能为0;");
                            }
                            else
                            {
                                // Non-zero amounts are rounded to two decimals in place, so the
                                // saved details match the rounded sum used in the header check.
                                detail.Total = decimal.Parse(string.Format("{0:N2}", detail.Total));
                            }
                            detail.Remark = string.IsNullOrEmpty(detail.Remark) ? "" : detail.Remark;
                            if (!string.IsNullOrEmpty(sb.ToString()))
                            {
                                // The row number is prefixed so the caller can find the failing
                                // line, and the break skips the remaining rows.
                                tips.Append("明细表第【" + i + "】行:" + sb.ToString());
                                break;
                            }
                        }
                    }
                   
                    if (mulAccounts.Count > 0)
                    {
                        LogHelper.Default.WriteInfo("验证付款多账户");
                        // Each account row is stamped with the bill type before it is checked, and
                        // the loop stops at the first bad row.
                        foreach (MulAccountsModel mulAccount in mulAccounts)
                        {
                            StringBuilder sb = new StringBuilder();
                            mulAccount.BillTypeID = 403;
                            LogHelper.Default.WriteInfo("验证付款账户");
                            if (string.IsNullOrEmpty(mulAccount.FinanceCode))
                            {
                                sb.Append("付款账户不能为空;");
                            }
                            else
                            {
                                var Finance = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == mulAccount.FinanceCode.Trim()).Select(a => a.FinanceID).ToList();
                                if (Finance.Count == 0)
                                {
                                    mulAccount.FinanceID = 0;
                                    sb.Append("多账户付款账户ID在系统的项目项目表里不存在;");
                                }
                                else
                                {
                                    mulAccount.FinanceID = Finance[0];
                                }
                            }
                            LogHelper.Default.WriteInfo("验证各账户付款金额");
                            // An amount is required only when the account resolved to a positive
                            // ID, since unknown accounts were already set to 0.
                            if (mulAccount.FinanceID!=null && mulAccount.FinanceID > 0 && (mulAccount.Total==null|| mulAccount.Total == 0))
                            {
                                sb.Append("付款账户存在，则必须存在付款金额;");
                            }
                            mulAccount.Total = decimal.Parse(string.Format("{0:N2}", mulAccount.Total));
                            if (sb.ToString() != "")
                            {
                                // The message names the resolved account ID, which is 0 when the
                                // code lookup failed.
                                tips.Append("收款多账户ID:【" + mulAccount.FinanceID + "】:" + sb);
                                break;
                            }
                        }
                    }

                    // The attachment check overwrites result, and its message counts as a
                    // validation failure only when Success is false.
                    result = toolPublic.IsAttachment(feeRecBill.Attachments);
                    if (!result.Success)
                        tips.Append(result.Message);
                    // Every check above must have passed; otherwise nothing is written and all
                    // collected messages are returned together.
                    if (string.IsNullOrEmpty(tips.ToString()))
                    {
                        // Header amounts are rounded to two decimals just before the insert, so
                        // stored values never carry more precision.
                        feeRecBill.Total = decimal.Parse(string.Format("{0:N2}", feeRecBill.Total));
                        feeRecBill.PayRecTotal = decimal.Parse(string.Format("{0:N2}", feeRecBill.PayRecTotal));
                        feeRecBill.PaidTotal = decimal.Parse(string.Format("{0:N2}", feeRecBill.PaidTotal));
                        // The transaction covers the header and all child inserts, and an
                        // exception before the commit reaches the outer catch, which rolls it
                        // back.
                        sqlContext.db.BeginTran();
                        // SqlSugar returns the generated identity of the new header row, and this
                        // becomes the key written into every child row.
                        billNo = sqlContext.db.Insertable<FeeRecBillModel>(feeRecBill).ExecuteReturnIdentity();
                        if (billNo > 0)
                        {
                            // Child rows are written only when a positive identity came back.
                            feeRecBill.BillNo = billNo;
                            if (feeRecBill.IndexDefined != null)
                            {
                                feeRecBill.IndexDefined.BillNo = billNo;
                                feeRecBill.IndexDefined.BillType = 403;
                                sqlContext.db.Insertable<BillIndexDefinedModel>(feeRecBill.IndexDefined).ExecuteCommand();
                            }
                            // The details are handed over together with the new bill number and
                            // bill type 403, so they are tied to this header.
                            toolPublic.SaveDeteil(feeRecBill.feeRecDetail, billNo, 403);
                            // Each account row gets the new header key before the batch insert.
                            mulAccounts.ForEach(a =>
                            {
                                a.BillNo = (long)billNo;
                            });
                            // This runs even when mulAccounts is empty, for single-account or no-account
                            // bills.
                            sqlContext.db.Insertable<MulAccountsModel>(mulAccounts).ExecuteCommand();
                            if (feeRecBill.Attachments != null)
                            {
                                feeRecBill.Attachments.ForEach(a =>
                                {
                                    a.BillNo = billNo;
                                    a.BillType = 403;
                                    a.AttachmentTime = DateTime.Now;
                                    // Each attachment's base64 text is decoded into the stored
                                    // bytes, and text that is not valid base64 throws, which rolls
                                    // the whole save back.
                                    a.AttachmentData = Convert.FromBase64String(a.AttachmentBase);
                                });
                                sqlContext.db.Insertable<AttachmentModel>(feeRecBill.Attachments).ExecuteCommand();
                            }
                        }
                        sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", saveSuccess);
                    }
                    else
                    {
                        result = ToolHelper.GetResultMsg("主表:", tips);
                    }
                }
                // Posting or audit submission only follows a successful save, and it runs after
                // the commit, outside the save transaction.
                if (result.Success == true)
                {
                    #region 执行过账
                    // Failures during posting are caught here and turned into a "过账失败" result, so
                    // they do not reach the outer catch.
                    if (IsPosting == 1)
                    {
                        LogHelper.Default.WriteInfo("执行过账");
                        try
                        {
                            result = toolPublic.SavePostMsg(feeRecBill.Creator, billNo, 403);
                        }
                        catch (Exception e)
                        {
                            result = ToolHelper.GetResultMsg("过账失败:" + e.Message, none);
                            sqlContext.db.RollbackTran();
                            LogHelper.Default.WriteInfo("过账失败");
                        }
                    }
                    #endregion
                    #region 执行提交审核
                    if (IsPosting == 2)
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            var isShow = "";
                            // The audit helper is given the bill, its payment amount, bill type
                            // 403, the not-audited status and the header and detail table names;
                            // true reports audit success, and false still reports the bill as
                            // saved.
                            if (toolAudit.Post(feeRecBill, feeRecBill.PayRecTotal, 403, (int)StockAuditStatus.NotAudit, "MF_FeeRecBill", "MF_FeeRecDetail", ref isShow))
                            {
                                result = ToolHelper.GetResultMsg("", auditSuccess);
                            }
                            else
                            {
                                result = ToolHelper.GetResultMsg("", saveSuccess);
                            }
                        }
                        catch (Exception e)
                        {
                            // An audit submission error only changes the reply, and the saved bill
                            // is not rolled back here.
                            result = ToolHelper.GetResultMsg("提交审核失败:" + e.Message, none);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception e)
            {
                // Any unexpected exception, such as a failed insert or a malformed payload, rolls
                // back the open transaction and is returned as the failure message.
                sqlContext.db.RollbackTran();
                result.Success = false;
                result.Data = "";
                result.Message = e.Message;
            }
            #endregion
            // Data is always overwritten with the bill number, including the error path that
            // cleared it, so callers get 0 whenever no header was inserted.
            result.Data = billNo;
            return result;
        }
        #endregion

    }

}
