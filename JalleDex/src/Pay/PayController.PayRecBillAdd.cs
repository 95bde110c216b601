/*
 * Validates a posted receipt bill, saves it with its detail rows, settlement list and attachments,
 * then optionally posts it or submits it for audit. The header and lists arrive as dynamic JSON
 * and are turned into typed models by serialising and deserialising them again. Every check
 * appends a message to one shared builder, and nothing is written unless that builder stays empty
 * after all checks. The inserts share one transaction on the shared sqlContext. Posting or audit
 * runs only after a successful save and uses the new identity kept in billNo, which is also
 * returned in result.Data on every path.
 */
using JalleDex.Common;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.PD;
using JalleDex.Model.PD.PayBill;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using JWT;
using log4net;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.Pay
{
    public partial class PayController : MasterController
    {

        /// <summary>
        /// 收款单保存过账
        /// </summary>
        [HttpPost]
        public ResultMsg PayRecBillAdd(dynamic data)
        {
            // Collects every validation message. Checks keep running after a failure, so the
            // caller receives all header problems at once, but only the first failing detail row.
            StringBuilder builder = new StringBuilder();
            // Stays 0 unless the header insert returns an identity. It is copied into result.Data
            // at the end, even when an exception occurred.
            int billNo = 0;
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行收款单插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // A missing IsPosting becomes 0, so the bill is only saved. 1 requests posting and
                // 2 requests submission for audit after the save.
                int isPosting = (data.data.IsPosting == null) ? 0 : Convert.ToInt32(data.data.IsPosting);
                // Round-tripping the dynamic value through JSON gives a typed model. A missing
                // payRecBill gives null and skips validation and saving.
                PayRecBillModel payRecBill = JsonConvert.DeserializeObject<PayRecBillModel>(JsonConvert.SerializeObject(data.data.payRecBill));

                List<PayRecListModel> payRecList = JsonConvert.DeserializeObject<List<PayRecListModel>>(JsonConvert.SerializeObject(data.data.payRecList));
                if (payRecBill != null)
                {
                    DateTime? billDate;
                    LogHelper.Default.WriteInfo("验证自定义编号");
                    if (string.IsNullOrEmpty(payRecBill.BillCode))
                    {
                        builder.Append("自定义编号不能为空;");
                    }
                    else if (base.sqlContext.db.Queryable<PayRecBillModel>().With("WITH(NOLOCK) ").Where(a => a.BillCode == payRecBill.BillCode).Any())
                    {
                        // The uniqueness check compares the code as sent, without trimming. Bill
                        // codes differing only by spaces are treated as distinct.
                        builder.Append("自定义编号已存在;");
                    }
                    LogHelper.Default.WriteInfo("验证录单日期");
                    billDate = payRecBill.BillDate;
                    if (!billDate.HasValue)
                    {
                        builder.Append("录单日期不能为空;");
                    }
                    LogHelper.Default.WriteInfo("验证收款单位ID");
                    if (payRecBill.BTypeCode == null)
                    {
                        builder.Append("收款单位不能为空;");
                    }
                    else
                    {
                        // Codes are trimmed before lookup. The matched record's ID replaces
                        // whatever ID the client sent.
                        BtypeModel btype = base.sqlContext.db.Queryable<BtypeModel>().With("WITH(NOLOCK) ")
                            .First(a => a.BTypeCode == payRecBill.BTypeCode.Trim());
                        if (btype == null)
                        {
                            builder.Append("收款单位不存在;");
                        }
                        else
                        {
                            payRecBill.BTypeID = btype.BTypeID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证经手人");
                    // The database is queried only when a handler code is present, so an empty
                    // code never triggers a lookup.
                    EmployeeModel handler = string.IsNullOrEmpty(payRecBill.ElyCode) ? null : base.sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ")
                    .First(a => a.ElyCode == payRecBill.ElyCode.Trim());
                    if (string.IsNullOrEmpty(payRecBill.ElyCode))
                    {
                        builder.Append("经手人不能为空;");
                    }
                    else if (handler == null)
                    {
                        builder.Append("经手人不存在;");
                    }
                    else
                    {
                        payRecBill.ElyID = handler.ElyID;
                    }
                    LogHelper.Default.WriteInfo("验证部门");
                    // When no department code is given, the department is taken from the employee
                    // matching ElyCode, untrimmed here unlike the handler lookup above.
                    if (string.IsNullOrEmpty(payRecBill.DeptCode))
                    {
                        EmployeeModel employeeModel = base.sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ")
                            .First(a => a.ElyCode == payRecBill.ElyCode);
                        if (employeeModel == null)
                        {
                            builder.Append("未获取到部门;");
                        }
                        else
                        {
                            payRecBill.DeptID = employeeModel.DeptId;
                        }
                    }
                    else
                    {

                        DeptModel d = base.sqlContext.db.Queryable<DeptModel>().With("WITH(NOLOCK) ")
                            .First(a => a.DeptCode == payRecBill.DeptCode.Trim());
                        if (d == null)
                        {
                            builder.Append("部门不存在;");
                        }
                        else
                        {
                            payRecBill.DeptID = d.DeptID;
                        }
                    }
                    // BPTotal defaults to 0 so that the settlement sum and the final rounding
                    // always work on a value.
                    decimal? amount = payRecBill.BPTotal;
                    if (!amount.HasValue)
                    {
                        payRecBill.BPTotal = new decimal?(0M);
                    }
                    LogHelper.Default.WriteInfo("验证优惠金额");
                    // A missing discount becomes 0, which also keeps the expected total below
                    // non-null.
                    amount = payRecBill.Privilege;
                    if (!amount.HasValue)
                    {
                        payRecBill.Privilege = new decimal?(0M);
                    }
                    else
                    {
                        amount = payRecBill.Privilege;
                        decimal zero = 0M;
                        if (amount.GetValueOrDefault() < zero)
                        {
                            builder.Append("优惠金额必须>=0;");
                        }
                    }
                    LogHelper.Default.WriteInfo("验证合计金额");
                    amount = payRecBill.Total;
                    if (!amount.HasValue)
                    {
                        builder.Append("合计金额不能为空;");
                    }
                    else
                    {
                        // A null detail list throws here, and the error is returned through the
                        // outer catch.
                        decimal detailTotal = payRecBill.payRecDetail.Sum<PayRecDetailModel>(a => a.Total);
                        amount = payRecBill.Privilege;
                        // Example: detail totals 100.004 and 50 with discount 5 give 155.004. N2
                        // formatting rounds this to "155.00", so Total must be exactly 155.00.
                        // Total itself is compared unrounded, so 155.001 fails.
                        decimal? expectedTotal = amount.HasValue ? new decimal?(detailTotal + amount.GetValueOrDefault()) : null;
                        expectedTotal = new decimal?(decimal.Parse(string.Format("{0:N2}", expectedTotal)));
                        amount = payRecBill.Total;
                        if (amount != expectedTotal)
                        {
                            builder.Append("单据合计金额必须等于所有收款账户金额合计+优惠金额;");
                        }
                    }
                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(payRecBill.CreatorNo))
                    {
                        builder.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // Only an employee who also has an operator row, through the inner join,
                        // qualifies as creator. The first match's ElyID is stored.
                        List<EmployeeModel> creators = base.sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(
                        JoinType.Inner, em.ElyID == om.ElyID)).With("WITH(NOLOCK) ")
                        .Where(em => em.ElyCode == payRecBill.CreatorNo.Trim()).ToList();
                        if (creators.Count <= 0)
                        {
                            builder.Append("制单人不存在;");
                        }
                        else
                        {
                            payRecBill.Creator = creators[0].ElyID;
                        }
                    }


                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    // Fixed values for a new bill: bill type 402, unposted (poster 0 and a fixed
                    // 1900 posting time), draft, audit status 0. Null texts become empty strings.
                    payRecBill.BillTypeID = 402;
                    payRecBill.CreateTime = DateTime.Now;
                    payRecBill.PosElyID = 0;
                    payRecBill.PosTime = DateTime.Parse("1900-01-01 00:00:00");
                    payRecBill.Summary = string.IsNullOrEmpty(payRecBill.Summary) ? "" : payRecBill.Summary;
                    payRecBill.Description = string.IsNullOrEmpty(payRecBill.Description) ? "" : payRecBill.Description;
                    payRecBill.Red = 0;
                    payRecBill.StlTag = 0;
                    payRecBill.IsDraft = true;
                    payRecBill.AuditStatus = 0;
                    LogHelper.Default.WriteInfo("验证收款单明细表");
                    if (payRecBill.payRecDetail.Count > 0)
                    {
                        // One-based row counter, used only in log and error messages.
                        int rowIndex = 0;

                        foreach (PayRecDetailModel item in payRecBill.payRecDetail)
                        {
                            // A separate builder per row lets its messages be prefixed with that
                            // row's number.
                            StringBuilder rowBuilder = new StringBuilder();
                            rowIndex++;
                            LogHelper.Default.WriteInfo("验证第" + rowIndex + "行");
                            LogHelper.Default.WriteInfo("验证收款账户项目ID");
                            if (string.IsNullOrEmpty(item.FinanceCode))
                            {
                                // An empty account code is accepted and stored as FinanceID 0 with
                                // no error.
                                item.FinanceID = new int?(0);
                            }
                            else
                            {
                                // The code must match an account whose Path starts with one of the
                                // listed prefixes (FinanceNO 100302 excluded under the third), or
                                // the account with FinanceID 38. The first match is used.
                                List<int> financeIds = base.sqlContext.db.Queryable<FinanceModel>().With("WITH(NOLOCK) ")
                                    .Where(a => (a.FinanceNO == item.FinanceCode.Trim()) && (a.Path.StartsWith("0000100001") || a.Path.StartsWith("0000100002") || (a.Path.StartsWith("0000100003") && a.FinanceNO != "100302") || (a.FinanceID == 38)))
                                    .Select(a => a.FinanceID)
                                    .ToList();
                                if (financeIds.Count == 0)
                                {
                                    rowBuilder.Append("多账户收款账户ID在系统的项目项目表里不存在;");
                                }
                                else
                                {
                                    item.FinanceID = new int?(financeIds[0]);
                                }
                            }
                            LogHelper.Default.WriteInfo("验证金额");
                            if (item.Total == 0M)
                            {
                                rowBuilder.Append("金额不能为0;");
                            }
                            else
                            {
                                // Nonzero amounts are rounded to two decimals in place, before the
                                // header total check at save time.
                                item.Total = decimal.Parse(string.Format("{0:N2}", item.Total));
                            }
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            if (!string.IsNullOrEmpty(rowBuilder.ToString()))
                            {
                                // Validation stops at the first bad row. Later rows are neither
                                // checked nor normalised.
                                builder.Append("明细表第【" + rowIndex + "】行:" + rowBuilder.ToString());
                                break;
                            }
                        }

                    }
                    LogHelper.Default.WriteInfo("验证按单结算表");
                    // The AccountType setting is read without NOLOCK. A missing row throws, and
                    // the outer catch reports it.
                    SysCfgModel sysCfg = base.sqlContext.db.Queryable<SysCfgModel>().First(a => a.CfgName == "AccountType");
                    // Settlement rows are checked only when AccountType is 1. Otherwise payRecList
                    // is still saved without the balance check.
                    if (sysCfg.CfgValue == 1)
                    {
                        decimal? settleTotal = new decimal?(0M);
                        // A null payRecList throws on Count and is handled by the outer catch.
                        for (int i = 0; i < payRecList.Count; i++)
                        {
                            int? billTypeID = payRecList[i].BillTypeID;
                            // Rows of bill type 202 or 102 count negatively. Example: a 102 row
                            // paying 30 and another row paying 50 give 20. Adding BPTotal 20 gives
                            // 40, so Total must be 40. A null PaidTotal makes the sum null, so the
                            // check fails.
                            if (billTypeID == 202 || billTypeID == 102)
                            {
                                settleTotal = settleTotal + (-payRecList[i].PaidTotal);
                            }
                            else
                            {
                                settleTotal = settleTotal + payRecList[i].PaidTotal;
                            }
                        }
                        decimal? BPTotal = payRecBill.BPTotal;
                        settleTotal = BPTotal + settleTotal;
                        decimal? Total = payRecBill.Total;
                        if (settleTotal != Total)
                        {
                            builder.Append("按单结算的单据结算金额+预收款金额必须等于收款单合计金额;");
                        }
                    }
                    // The attachment check's result replaces result. On success it is overwritten
                    // again by the save result below.
                    result = this.toolPublic.IsAttachment(payRecBill.Attachments);
                    if (!result.Success)
                    {
                        builder.Append(result.Message);
                    }
                    LogHelper.Default.WriteInfo("保存收款单数据");
                    if (string.IsNullOrEmpty(builder.ToString()))
                    {
                        // Header amounts are rounded to two decimals only after validation, right
                        // before the insert.
                        payRecBill.BPTotal = new decimal?(decimal.Parse(string.Format("{0:N2}", payRecBill.BPTotal)));
                        payRecBill.Privilege = new decimal?(decimal.Parse(string.Format("{0:N2}", payRecBill.Privilege)));
                        payRecBill.Total = new decimal?(decimal.Parse(string.Format("{0:N2}", payRecBill.Total)));
                        // The header, index, details, settlement rows and attachments all go into
                        // one transaction, so a failure in any of them undoes the rest.
                        base.sqlContext.db.BeginTran();
                        // ExecuteReturnIdentity gives the new bill number. Child rows are written
                        // only when it is positive.
                        billNo = base.sqlContext.db.Insertable<PayRecBillModel>(payRecBill).ExecuteReturnIdentity();
                        if (billNo > 0)
                        {
                            payRecBill.BillNo = billNo;
                            if (payRecBill.IndexDefined != null)
                            {
                                // The optional index row is tied to the new bill with the same
                                // type 402 as the header.
                                payRecBill.IndexDefined.BillNo = new int?(billNo);
                                payRecBill.IndexDefined.BillType = new int?(402);
                                base.sqlContext.db.Insertable<BillIndexDefinedModel>(payRecBill.IndexDefined).ExecuteCommand();
                            }
                            // Detail rows are saved through toolPublic, keyed by the new bill
                            // number and type 402.
                            this.toolPublic.SaveDeteil(payRecBill.payRecDetail, billNo, 402);
                            // Every settlement row is linked to the new bill before the bulk
                            // insert.
                            payRecList.ForEach(a => a.PayRecBillNo = (long)billNo);
                            base.sqlContext.db.Insertable<PayRecListModel>(payRecList).ExecuteCommand();
                            if (payRecBill.Attachments != null)
                            {
                                payRecBill.Attachments.ForEach(delegate (AttachmentModel a)
                                {
                                    a.BillNo = billNo;
                                    a.BillType = 402;
                                    a.AttachmentTime = DateTime.Now;
                                    // Attachments travel as Base64 text. Invalid Base64 throws
                                    // here, inside the transaction, and the outer catch rolls it
                                    // back.
                                    a.AttachmentData = Convert.FromBase64String(a.AttachmentBase);
                                });
                                base.sqlContext.db.Insertable<AttachmentModel>(payRecBill.Attachments).ExecuteCommand();
                            }
                        }
                        // The commit comes before posting or audit, so those steps run against a
                        // saved bill.
                        base.sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", this.saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功");
                    }
                    else
                    {
                        // The message is built from all collected validation errors and returned
                        // as the failure result.
                        result = ToolHelper.GetResultMsg("主表:", builder);
                        base.sqlContext.db.RollbackTran();
                        LogHelper.Default.WriteInfo("保存失败");
                    }
                }
                // Posting or audit runs only after a successful save. A null header leaves result
                // as initially constructed.
                if (result.Success)
                {
                    if (isPosting == 1)
                    {
                        LogHelper.Default.WriteInfo("执行过账");
                        try
                        {
                            // Posting uses the creator's employee ID resolved during validation
                            // and the new bill number.
                            result = this.toolPublic.SavePostMsg(payRecBill.Creator, billNo, 402);
                        }
                        catch (Exception exception)
                        {
                            // A posting exception becomes the returned message. The saved bill is
                            // reported through billNo in Data.
                            result = ToolHelper.GetResultMsg("过账失败:" + exception.Message, this.none);
                            base.sqlContext.db.RollbackTran();
                            LogHelper.Default.WriteInfo("过账失败");
                        }
                    }
                    else if (isPosting == 2)
                    {
                        try
                        {
                            string msg = "";
                            LogHelper.Default.WriteInfo("执行提交审核");
                            // The bill is submitted with amount 0, type 402, status NotAudit and
                            // the header and detail table names. msg is filled by reference but
                            // not used afterwards.
                            if (this.toolAudit.Post(payRecBill, new decimal?(0M), 402, (int)StockAuditStatus.NotAudit, "MF_PayRecBill", "MF_PayRecDetail", ref msg))
                            {
                                result = ToolHelper.GetResultMsg("", this.auditSuccess);
                            }
                            else
                            {
                                // A false return from Post still reports a plain save success,
                                // since the bill was already stored.
                                result = ToolHelper.GetResultMsg("", this.saveSuccess);
                            }
                        }
                        catch (Exception exception2)
                        {
                            // An audit exception is reported with its message. The bill stays
                            // saved.
                            result = ToolHelper.GetResultMsg("提交审核失败:" + exception2.Message, this.none);
                        }
                    }
                }
            }
            catch (Exception exception3)
            {
                // Any exception in validation or saving rolls back the transaction and returns the
                // exception message as a failure.
                base.sqlContext.db.RollbackTran();
                result.Success = false;
                result.Data = "";
                result.Message = exception3.Message;
            }
            // Data always carries the bill number: 0 when nothing was inserted, otherwise the new
            // identity. This also replaces the empty Data set in the catch.
            result.Data = billNo;
            return result;
        }
    }
}
