/*
 * Creates one other-income receipt bill from a posted JSON payload. The payload is split into a
 * header with its detail rows and a list of multi-account rows. Each header field, detail row and
 * account row is checked against lookup tables, and each failure is appended to one shared error
 * text rather than stopping the request. Only when that text is empty are the header, its index
 * definition, details, account rows and attachments inserted in one database transaction, all
 * keyed by the identity returned for the header. After a successful save, the IsPosting flag can
 * ask for posting or for audit submission, and the response's Data is set to the new bill number,
 * or 0 when no header was inserted.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.PD;
using JalleDex.Model.PD.PayBill;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using JalleDex.Model.PD.PD_Bill;

namespace JalleDex.Controllers.Pay
{
    public partial class PayController : MasterController
    {

        #region 其他收入单

        /// <summary>
        /// 其他收入单插入
        /// </summary>
        /// <param name="data">接口参数</param>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public ResultMsg OtherBillAdd([System.Web.Http.FromBody]dynamic data)
        {
            // Replaced several times below, by the attachment check, the save or failure result,
            // and the post or audit result; posting and audit only run when its Success is true at
            // that point.
            var resultMsg = new ResultMsg();
            // Collects every validation error as semicolon-terminated text; the database is
            // written only when this builder is still empty at the save step.
            StringBuilder message = new StringBuilder();
            // Stays 0 unless the header insert returns an identity; it is then both the BillNo of
            // every child row and the Data of the response.
            int billNo = 0;
            try
            {
                LogHelper.Default.WriteInfo("开始执行其他收入单插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // 0 when IsPosting is absent; after a successful save, 1 triggers posting, 2
                // triggers audit submission, and any other value only saves.
                int type = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);

                //收款单
                FeeRecBillModel feeRecBill = JsonConvert.DeserializeObject<FeeRecBillModel>(JsonConvert.SerializeObject(data.data.feeRecBill));
                // Serializing the dynamic parts and deserializing them again turns the loosely
                // typed payload into the typed models used below.
                List<MulAccountsModel> mulAccounts = JsonConvert.DeserializeObject<List<MulAccountsModel>>(JsonConvert.SerializeObject(data.data.mulAccounts));

                // With no header object, no validation or save happens and resultMsg keeps its
                // initial value.
                if (feeRecBill != null)
                {
                    LogHelper.Default.WriteInfo("验证单据编号");
                    if (string.IsNullOrEmpty(feeRecBill.BillCode))
                    {
                        message.Append("单据编号不能为空;");
                    }
                    else
                    {
                        //验证编号是否重复
                        if (sqlContext.db.Queryable<FeeRecBillModel>().With(SqlWith.NoLock).Any(a => a.BillCode == feeRecBill.BillCode))
                        {
                            // Existing codes are matched exactly as sent, without the trimming
                            // used by the lookups below.
                            message.Append("单据编号已存在;");
                        }
                    }

                    LogHelper.Default.WriteInfo("验证单据日期");

                    LogHelper.Default.WriteInfo("验证往来单位ID");
                    if (string.IsNullOrEmpty(feeRecBill.BTypeCode))
                    {
                        message.Append("往来单位不能为空;");
                    }
                    else
                    {
                        // Codes are trimmed before lookup, and on success the resolved ID
                        // overwrites the payload's, so stored keys come from the lookup tables.
                        BtypeModel btype = sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).First(a => a.BTypeCode == feeRecBill.BTypeCode.Trim());
                        if (btype == null)
                        {
                            message.Append("往来单位不存在;");
                        }
                        else
                        {
                            feeRecBill.BTypeID = btype.BTypeID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证经手人");
                    // 经手人
                    if (string.IsNullOrEmpty(feeRecBill.ElyCode))
                    {
                        message.Append("经手人不能为空;");
                    }
                    else
                    {
                        EmployeeModel emp = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == feeRecBill.ElyCode.Trim());

                        if (emp == null)
                        {
                            message.Append("经手人不存在;");
                        }
                        else
                        {
                            feeRecBill.ElyID = emp.ElyID;

                        }
                    }

                    LogHelper.Default.WriteInfo("验证部门");
                    //部门                                                        
                    if (string.IsNullOrEmpty(feeRecBill.DeptCode))
                    {
                        // With no department code, the department comes from the handler's own
                        // employee record, matched here on the untrimmed handler code.
                        EmployeeModel em = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == feeRecBill.ElyCode);
                        if (em == null)
                        {
                            message.Append("未获取到部门;");
                        }
                        else
                        {
                            feeRecBill.DeptID = em.DeptId;
                        }
                    }
                    else
                    {
                        DeptModel dep = sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == feeRecBill.DeptCode.Trim());
                        if (dep == null)
                        {
                            message.Append("部门不存在;");
                        }
                        else
                        {
                            feeRecBill.DeptID = dep.DeptID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证收付款账户");
                    //收付款账户,为0虚拟账户
                    if (mulAccounts.Count > 0)//多账户
                    {
                        // The account ID encodes the case: -100 when multi-account rows exist, 0
                        // when no account code is given, otherwise the first account whose number
                        // equals the trimmed code.
                        feeRecBill.FinanceID = -100;
                    }
                    else if (string.IsNullOrEmpty(feeRecBill.FinanceCode))
                    {
                        feeRecBill.FinanceID = 0;
                    }
                    else
                    {
                        var finance = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == feeRecBill.FinanceCode.Trim()).Select(a => a.FinanceID).ToList();
                        if (finance.Count == 0)
                        {
                            feeRecBill.FinanceID = 0;
                            message.Append("收款账户不存在;");
                        }
                        else
                        {
                            feeRecBill.FinanceID = finance[0];
                        }
                    }
                    // -100 also passes this test, so multi-account bills need a header amount too;
                    // an unknown account code has already reset the ID to 0 and logged its own
                    // error.
                    if (feeRecBill.FinanceID != 0)
                    {
                        if (feeRecBill.PayRecTotal == null || feeRecBill.PayRecTotal == 0)
                        {
                            message.Append("当前填写了收付款账户，收付款金额不能为空;");
                        }
                    }

                    LogHelper.Default.WriteInfo("验证收付款金额");
                    //收付款金额
                    if (feeRecBill.PayRecTotal == null || feeRecBill.PayRecTotal == 0)
                    {
                        // A missing amount is normalised to 0 so the later rounding and the insert
                        // have a value.
                        feeRecBill.PayRecTotal = 0;
                    }
                    else
                    {
                        if (mulAccounts.Count > 0)//多账户
                        {
                            // The header amount must equal the exact sum of the row totals as
                            // sent. For example, a header of 300 with rows of 100 and 200 passes,
                            // but rows of 100 and 199.99 fail. Row totals are rounded only later.
                            if (feeRecBill.PayRecTotal != mulAccounts.Sum(a => Convert.ToDecimal(a.Total)))
                            {
                                message.Append("当前账户为多账户收款，但多账户收款金额与主表收款金额不一致;");
                            }
                        }
                    }

                    LogHelper.Default.WriteInfo("验证合计金额");
                    //合计
                    if (!feeRecBill.Total.HasValue)
                    {
                        message.Append("合计金额不能为空;");

                    }
                    else
                    {
                        // The sum uses the detail totals as sent, because rows are rounded only in
                        // the loop below. The "N2" format then rounds to two places: rows of
                        // 10.004 and 5.002 sum to 15.006, which formats as 15.01 and matches a
                        // header Total of 15.01.
                        decimal? tot = feeRecBill.feeRecDetail.Sum(a => a.Total);
                        tot = decimal.Parse(string.Format("{0:N2}", tot));
                        if (feeRecBill.Total != tot)
                        {
                            message.Append("单据合计金额与明细表的合计金额合计不一致;");
                        }

                    }

                    LogHelper.Default.WriteInfo("验证制单人");
                    if (String.IsNullOrEmpty(feeRecBill.CreatorNo))
                    {
                        message.Append("制单人不能为空;");
                    }
                    else
                    {
                        //制单人
                        LogHelper.Default.WriteInfo("验证制单人");
                        var operatorList = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).
                            With(SqlWith.NoLock).Where((em, om) => em.ElyCode == feeRecBill.CreatorNo.Trim()).ToList();
                        if (operatorList.Count <= 0)
                        {
                            message.Append("制单人不存在;");
                        }
                        else
                        {
                            feeRecBill.Creator = operatorList[0].ElyID;
                        }
                    }

                    //字段赋值
                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    // Whatever the payload holds, the header is forced into a fixed initial state.
                    // It gets bill type 405, nothing paid, poster 0 with post time 1900-01-01,
                    // draft, unaudited and not red. Null texts become empty strings.
                    feeRecBill.BillTypeID = 405;
                    feeRecBill.PaidTotal = decimal.Parse(string.Format("{0:N2}", 0));
                    feeRecBill.CreateTime = DateTime.Now;
                    feeRecBill.PosElyID = 0;
                    feeRecBill.PosTime = DateTime.Parse("1900-01-01 00:00:00");
                    feeRecBill.Summary = string.IsNullOrEmpty(feeRecBill.Summary) ? "" : feeRecBill.Summary;
                    feeRecBill.Description = string.IsNullOrEmpty(feeRecBill.Description) ? "" : feeRecBill.Description;
                    feeRecBill.Red = 0;
                    feeRecBill.StlTag = 0;
                    feeRecBill.IsDraft = true;
                    feeRecBill.IsOS = 0;
                    feeRecBill.AuditStatus = 0;

                    LogHelper.Default.WriteInfo("验证其他收入单明细");
                    // Rows are checked in order and numbered from 1; the loop stops at the first
                    // row with an error, so later rows are not reported in the same response.
                    if (feeRecBill.feeRecDetail.Count > 0)
                    {
                        int i = 0;
                        foreach (var item in feeRecBill.feeRecDetail)
                        {
                            StringBuilder detailsMsg = new StringBuilder();

                            i++;
                            //收款账户
                            LogHelper.Default.WriteInfo("验证第" + i + "行");
                            LogHelper.Default.WriteInfo("验证收款账户项目ID");
                            if (String.IsNullOrEmpty(item.FinanceCode))
                            {
                                detailsMsg.Append("收款账户不能为空;");

                            }
                            else
                            {
                                // An income item must be an account whose Path starts with
                                // 0000200003 but is not that node itself, that is, a descendant of
                                // it; the first match supplies the ID.
                                var fee = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == item.FinanceCode.Trim() && a.Path.StartsWith("0000200003") && a.Path != "0000200003").Select(a => a.FinanceID).ToList();
                                if (fee.Count == 0)
                                {
                                    detailsMsg.Append("费用项目编号【" + item.FinanceCode + "】在系统的财务费用项目下不存在;");
                                }
                                else
                                {
                                    item.FinanceID = fee[0];
                                }
                            }
                            LogHelper.Default.WriteInfo("验证金额");
                            //金额
                            if (item.Total == null || item.Total == 0)
                            {
                                detailsMsg.Append("金额不能为0;");
                            }
                            else
                            {
                                // Each valid row total is rounded to two places here, after the
                                // header sum was already compared. For example, 12.345 is stored
                                // as 12.35.
                                item.Total = decimal.Parse(string.Format("{0:N2}", item.Total));
                            }
                            // Null remarks become empty strings before the row is saved.
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            if (!String.IsNullOrEmpty(detailsMsg.ToString()))
                            {
                                message.Append("明细表第【" + i + "】行:" + detailsMsg.ToString());
                                break;
                            }
                        }
                    }

                    //附件
                    resultMsg = toolPublic.IsAttachment(feeRecBill.Attachments);
                    if (!resultMsg.Success)
                    {
                        message.Append(resultMsg.Message);
                    }

                    // Each account row gets bill type 405 and the ID of its first matching
                    // account; an unknown code sets the ID to 0, which also skips that row's
                    // amount check. The loop stops at the first failing row.
                    if (mulAccounts.Count > 0)//多账户明细
                    {

                        LogHelper.Default.WriteInfo("验证付款多账户");
                        foreach (var item in mulAccounts)
                        {
                            StringBuilder detailsMsg = new StringBuilder();

                            item.BillTypeID = 405;
                            //付款账户
                            LogHelper.Default.WriteInfo("验证付款账户");
                            if (String.IsNullOrEmpty(item.FinanceCode))
                            {
                                detailsMsg.Append("付款账户不能为空;");

                            }
                            else
                            {
                                var fee = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == item.FinanceCode.Trim()).Select(a => a.FinanceID).ToList();
                                if (fee.Count == 0)
                                {
                                    item.FinanceID = 0;
                                    detailsMsg.Append("多账户付款账户ID在系统的项目项目表里不存在;");
                                }
                                else
                                {
                                    item.FinanceID = fee[0];
                                }
                            }

                            LogHelper.Default.WriteInfo("验证各账户付款金额");
                            if (item.FinanceID > 0)
                            {
                                if (item.Total == null || item.Total == 0)
                                {
                                    detailsMsg.Append("付款账户存在，则必须存在付款金额;");
                                }
                            }
                            // Row totals are rounded here, after the header comparison above used
                            // the values as sent.
                            item.Total = decimal.Parse(string.Format("{0:N2}", item.Total));

                            if (detailsMsg.ToString() != "")
                            {
                                message.Append("收款多账户ID:【" + item.FinanceCode + "】:" + detailsMsg);
                                break;
                            }
                        }
                    }

                    //验证通过，保存数据
                    if (String.IsNullOrEmpty(message.ToString()))
                    {
                        // Header amounts are rounded only now, after all comparisons, so the
                        // stored values have two decimals even when the client sent more.
                        feeRecBill.Total = decimal.Parse(string.Format("{0:N2}", feeRecBill.Total));
                        feeRecBill.PayRecTotal = decimal.Parse(string.Format("{0:N2}", feeRecBill.PayRecTotal));
                        feeRecBill.PaidTotal = decimal.Parse(string.Format("{0:N2}", feeRecBill.PaidTotal));
                       
                       
                        // All inserts run in one transaction; the header goes first because its
                        // identity is the BillNo that every child row refers to.
                        sqlContext.db.BeginTran();
                        billNo = sqlContext.db.Insertable(feeRecBill).ExecuteReturnIdentity();

                        // If no identity comes back, no child rows are written, yet the
                        // transaction still commits and the save is reported as successful.
                        if (billNo > 0)
                        {
                            feeRecBill.BillNo = billNo;
                            //索引定义数据处理
                            if (feeRecBill.IndexDefined != null)
                            {
                                feeRecBill.IndexDefined.BillNo = billNo;
                                // The index definition row gets the same bill number and type as
                                // the header.
                                feeRecBill.IndexDefined.BillType = 405;
                                sqlContext.db.Insertable(feeRecBill.IndexDefined).ExecuteCommand();
                            }
                            //其他收入单明细表
                            toolPublic.SaveDeteil(feeRecBill.feeRecDetail, billNo, 405);
                            //多账户收款
                            mulAccounts.ForEach(a => a.BillNo = billNo);
                            sqlContext.db.Insertable(mulAccounts).ExecuteCommand();

                            // 附件处理
                            if (feeRecBill.Attachments != null)
                            {
                                feeRecBill.Attachments.ForEach(a =>
                                {
                                    a.BillNo = billNo;
                                    a.BillType = 405;
                                    a.AttachmentTime = DateTime.Now;
                                    // Attachment content arrives as Base64 text and is stored as
                                    // decoded bytes; invalid Base64 throws, which leads to the
                                    // outer catch and its rollback.
                                    a.AttachmentData = Convert.FromBase64String(a.AttachmentBase);
                                });
                                sqlContext.db.Insertable(feeRecBill.Attachments).ExecuteCommand();
                            }
                        }
                        sqlContext.db.CommitTran();
                        // Success here replaces the attachment-check result from above and opens
                        // the way to posting or audit.
                        resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
                    }
                    else
                    {
                        // The collected errors are returned under a header prefix, and nothing is
                        // written.
                        resultMsg = ToolHelper.GetResultMsg("主表:", message);
                    }
                }

                //保存成功执行过账
                if (resultMsg.Success)
                {
                    // Posting starts only after the save transaction has committed, using the
                    // creator's resolved employee ID and the new bill number.
                    if (type == 1)//保存并过账
                    {
                        LogHelper.Default.WriteInfo("执行过账");
                        try
                        {
                            resultMsg = toolPublic.SavePostMsg(feeRecBill.Creator, billNo, 405);
                        }
                        catch (Exception exPost)
                        {
                            // A posting failure replaces the save result, so the response reports
                            // failure even though the bill row was committed.
                            resultMsg = ToolHelper.GetResultMsg("过账失败:" + exPost.Message, none);
                            sqlContext.db.RollbackTran();
                            LogHelper.Default.WriteInfo("过账失败");
                        }
                    }
                    else if (type == 2)//提交审核
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            string errorStr = "";
                            // The audit call reports its outcome through its return value: true
                            // answers with the audit-success message, and false still answers with
                            // the save-success message.
                            if (toolAudit.Post(feeRecBill, feeRecBill.PayRecTotal, 401, (int)StockAuditStatus.NotAudit, "MF_FeeRecBill", "MF_FeeRecDetail", ref errorStr))
                            {
                                resultMsg = ToolHelper.GetResultMsg("", auditSuccess);
                            }
                            else
                            {
                                resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
                            }
                        }
                        catch (Exception exAudit)
                        {
                            // An exception during audit submission becomes a failure message that
                            // carries the exception text.
                            resultMsg = ToolHelper.GetResultMsg("提交审核失败:" + exAudit.Message, none);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during validation or saving ends here, and the response message
                // becomes the exception text.
                sqlContext.db.RollbackTran();
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = ex.Message;
            }
            // Set on every path that reaches the return, overriding the empty Data from the catch
            // block; 0 means no bill header was inserted.
            resultMsg.Data = billNo;
            return resultMsg;
        }
        #endregion

    }
}
