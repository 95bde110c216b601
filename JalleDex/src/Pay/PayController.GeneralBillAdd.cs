/*
 * Adds one general fee bill (bill type 404) from a posted JSON body and can then post it or submit
 * it for audit. GeneralBillAdd turns the dynamic payload into a FeeRecBillModel and a list of
 * MulAccountsModel. It checks the header, the detail rows, the multi-account rows and the
 * attachments in that order, and every failure is appended to one shared StringBuilder. Only when
 * that builder is empty does it insert the header, index definition, details, accounts and
 * attachments inside a single transaction. After that it optionally posts or audits the new bill,
 * using the identity returned by the insert.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.PD;
using JalleDex.Model.PD.PD_Bill;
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

namespace JalleDex.Controllers.Pay
{
    /// <summary>
    /// 业务控制制器：应收应付
    /// </summary>
    public partial class PayController : MasterController
    {
        #region 一般费用单
        /// <summary>
        /// 一般费用单的添加功能
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg GeneralBillAdd(dynamic data)
        {
           
            // result is replaced at several stages (attachment check, save, post/audit), so its
            // final value reflects the last stage that ran; billNo stays 0 until the header insert
            // returns an identity.
            ResultMsg result = new ResultMsg();
            StringBuilder sbError = new StringBuilder();
            int billNo = 0;
            try
            {
                LogHelper.Default.WriteInfo("开始执行一般费用单插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // IsPosting selects the follow-up step after a successful save: 1 runs posting, 2
                // submits for audit, and any other value (including a missing field, read as 0)
                // only saves.
                int IsPosting = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);//是否过账
                // Serializing the dynamic sub-object and deserializing it again converts it into
                // the typed model; a missing mulAccounts array becomes an empty list so later
                // Count checks need no null test.
                FeeRecBillModel feeRecBill = JsonConvert.DeserializeObject<FeeRecBillModel>(JsonConvert.SerializeObject(data.data.feeRecBill));
                List<MulAccountsModel> mulAccounts = JsonConvert.DeserializeObject<List<MulAccountsModel>>(JsonConvert.SerializeObject(data.data.mulAccounts)) ?? new List<MulAccountsModel>();

                // When feeRecBill is null, every validation and save step is skipped and result
                // remains the freshly constructed ResultMsg.
                if (feeRecBill != null)
                {
                    #region 检测主表
                    LogHelper.Default.WriteInfo("验证单据编号");

                    if (string.IsNullOrEmpty(feeRecBill.BillCode))
                    {
                        sbError.Append("单据编号不能为空;");
                    }
                    else
                    {
                        // The duplicate-code check runs with NoLock before any transaction starts,
                        // so it only sees bills that already exist at query time.
                        if (sqlContext.db.Queryable<FeeRecBillModel>().With(SqlWith.NoLock).Where(a => a.BillCode == feeRecBill.BillCode).Any())
                        {
                            sbError.Append("单据编号已存在;");
                        }
                    }

                    LogHelper.Default.WriteInfo("验证单据日期");

                    LogHelper.Default.WriteInfo("验证往来单位ID");
                    if (string.IsNullOrEmpty(feeRecBill.BTypeCode))
                    {
                        sbError.Append("往来单位不能为空;");
                    }
                    else
                    {
                        // A found business unit's code is replaced by its internal BTypeID on the
                        // model; the code itself is trimmed only for the lookup.
                        BtypeModel bType = sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).First(a => a.BTypeCode == feeRecBill.BTypeCode.Trim());
                        if (bType == null)
                        {
                            sbError.Append("往来单位不存在;");
                        }
                        else
                        {
                            feeRecBill.BTypeID = bType.BTypeID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证经手人");
                    // The employee is looked up only when ElyCode is present, so the branch below
                    // can tell an empty code ("cannot be empty") from an unknown one ("does not
                    // exist").
                    EmployeeModel employee = string.IsNullOrEmpty(feeRecBill.ElyCode) ? null : sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == feeRecBill.ElyCode.Trim());
                    if (string.IsNullOrEmpty(feeRecBill.ElyCode))
                    {
                        sbError.Append("经手人不能为空;");
                    }
                    else if (employee == null)
                    {
                        sbError.Append("经手人不存在;");
                    }
                    else
                    {
                        feeRecBill.ElyID = employee.ElyID;
                    }

                    LogHelper.Default.WriteInfo("验证部门");
                    // Without a department code, the department falls back to the handling
                    // employee's DeptId; with one, it must match an existing DeptModel.
                    if (string.IsNullOrEmpty(feeRecBill.DeptCode))
                    {
                        EmployeeModel employees = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == feeRecBill.ElyCode);
                        if (employees == null)
                        {
                            sbError.Append("未获取到部门;");
                        }
                        else
                        {
                            feeRecBill.DeptID = employees.DeptId;
                        }
                    }
                    else
                    {
                        DeptModel deptModel = sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == feeRecBill.DeptCode.Trim());
                        if (deptModel == null)
                        {
                            sbError.Append("部门不存在;");
                        }
                        else
                        {
                            feeRecBill.DeptID = deptModel.DeptID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证收付款账户");
                    // Payment account resolution has three cases: any multi-account rows set
                    // FinanceID to the marker -100 and the header FinanceCode is ignored; no code
                    // gives 0; otherwise the first FinanceID whose FinanceNO matches the trimmed
                    // code is used.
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
                        List<int> financeModel = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == feeRecBill.FinanceCode.Trim()).Select(a => a.FinanceID).ToList();
                        if (financeModel.Count == 0)
                        {
                            feeRecBill.FinanceID = 0;
                            sbError.Append("收款账户不存在;");
                        }
                        else
                        {
                            feeRecBill.FinanceID = financeModel[0];
                        }
                    }

                    // Any nonzero FinanceID, including the -100 multi-account marker, requires a
                    // nonzero PayRecTotal; for example two account rows with PayRecTotal 0 produce
                    // this error.
                    if (feeRecBill.FinanceID != 0 && (feeRecBill.PayRecTotal == null || feeRecBill.PayRecTotal == 0))
                    {
                        sbError.Append("当前填写了收付款账户，收付款金额不能为空;");
                    }

                    LogHelper.Default.WriteInfo("验证收付款金额");
                    // A null or zero PayRecTotal is normalised to 0; a nonzero one must equal the
                    // sum of the account rows when rows exist, e.g. rows of 300 and 200 require
                    // PayRecTotal 500.
                    if (feeRecBill.PayRecTotal == null || feeRecBill.PayRecTotal == 0)
                    {
                        feeRecBill.PayRecTotal = 0;
                    }
                    else
                    {
                        if (mulAccounts.Count > 0 && feeRecBill.PayRecTotal != mulAccounts.Sum(a => Convert.ToDecimal(a.Total)))
                        {
                            sbError.Append("当前账户为多账户收款，但多账户收款金额与主表收款金额不一致;");
                        }
                    }

                    LogHelper.Default.WriteInfo("验证合计金额");
                    if (feeRecBill.Total == null)
                    {
                        sbError.Append("合计金额不能为空;");
                    }
                    else
                    {
                        // Detail totals are summed, then passed through the "N2" format and parsed
                        // back, which rounds to two decimals (e.g. 99.994 becomes 99.99) before
                        // comparing with the header Total.
                        decimal? Total = feeRecBill.feeRecDetail.Sum(a => a.Total);
                        Total = decimal.Parse(string.Format("{0:N2}", Total));
                        if (feeRecBill.Total != Total)
                        {
                            sbError.Append("单据合计金额与明细表的合计金额合计不一致;");
                        }
                    }

                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(feeRecBill.CreatorNo))
                    {
                        sbError.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");

                        // The inner join with OperatorModel means the creator must be an employee
                        // who also has an operator record; the first match supplies Creator as an
                        // ElyID.
                        List<EmployeeModel> Operator = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(
                            JoinType.Inner, em.ElyID == om.ElyID
                        )).With(SqlWith.NoLock).Where(em => em.ElyCode == feeRecBill.CreatorNo.Trim()).ToList();
                        if (Operator.Count <= 0)
                        {
                            sbError.Append("制单人不存在;");
                        }
                        else
                        {
                            feeRecBill.Creator = Operator[0].ElyID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    // These fixed values make every new bill a draft of type 404 with zero paid
                    // amount and audit status 0; posting or audit submission, if requested,
                    // happens only after the insert.
                    feeRecBill.BillTypeID = 404;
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
                    #endregion  

                    #region 检测明细表
                    LogHelper.Default.WriteInfo("验证一般费用单明细");
                    // Detail rows are checked in order and each row collects its own errors in
                    // sbdError before they are merged into the shared sbError.
                    if (feeRecBill.feeRecDetail.Count > 0)
                    {
                        int index = 0;
                        foreach (FeeRecDetailModel item in feeRecBill.feeRecDetail)
                        {
                            StringBuilder sbdError = new StringBuilder();
                            index = index + 1;
                            LogHelper.Default.WriteInfo("验证第" + index + "行");

                            LogHelper.Default.WriteInfo("验证付款账户项目ID");
                            if (string.IsNullOrEmpty(item.FinanceCode))
                            {
                                item.FinanceID = 0;
                            }
                            else
                            {
                                // A detail account must match the trimmed code and sit strictly
                                // below the "0000300003" path node: the node itself is excluded,
                                // only paths starting with that prefix are accepted.
                                List<int> financeModel = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == item.FinanceCode.Trim() && a.Path.StartsWith("0000300003") && a.Path != "0000300003").Select(a => a.FinanceID).ToList();
                                if (financeModel.Count == 0)
                                {
                                    item.FinanceID = 0;
                                    sbdError.Append("费用项目编号【" + item.FinanceCode + "】在系统的财务费用项目下不存在;");
                                }
                                else
                                {
                                    item.FinanceID = financeModel[0];
                                }
                            }

                            LogHelper.Default.WriteInfo("验证金额");
                            // A null or zero amount is an error; any other amount is rounded to
                            // two decimals in place so the saved detail matches the rounded value
                            // used in the header check.
                            if (item.Total == null || item.Total == 0)
                            {
                                sbdError.Append("金额不能为0;");
                            } 
                            else
                            {
                                item.Total = decimal.Parse(string.Format("{0:N2}", item.Total));
                            }

                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;

                            // The loop stops at the first row with errors, so at most one row's
                            // messages appear, prefixed with its 1-based index.
                            if (!string.IsNullOrEmpty(sbdError.ToString()))
                            {
                                sbError.Append("明细表第【"+ index+ "】行:"+ sbdError.ToString());
                                break;
                            }
                        }
                    }
                    #endregion

                    #region 多账户表检测
                    if (mulAccounts.Count > 0)
                    {
                        LogHelper.Default.WriteInfo("验证付款多账户");
                        // Each account row is stamped with bill type 404 and resolves its
                        // FinanceCode the same way as the header account, without the path
                        // restriction used for detail rows.
                        foreach (MulAccountsModel item in mulAccounts)
                        {
                            StringBuilder sbdError = new StringBuilder();
                            item.BillTypeID = 404;

                            LogHelper.Default.WriteInfo("验证付款账户");
                            if (string.IsNullOrEmpty(item.FinanceCode))
                            {
                                sbdError.Append("付款账户不能为空;");
                            }
                            else
                            {
                                List<int> financeModel = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == item.FinanceCode.Trim()).Select(a => a.FinanceID).ToList();
                                if (financeModel.Count == 0)
                                {
                                    item.FinanceID = 0;
                                    sbdError.Append("多账户付款账户ID在系统的项目项目表里不存在;");
                                }
                                else
                                {
                                    item.FinanceID = financeModel[0];
                                }
                            }

                            LogHelper.Default.WriteInfo("验证各账户付款金额");
                            // The amount requirement applies only when FinanceID is positive,
                            // which follows a successful lookup of a nonempty code.
                            if (item.FinanceID > 0)
                            {
                                if (item.Total == null || item.Total == 0)
                                {
                                    sbdError.Append("付款账户存在，则必须存在付款金额;");
                                }
                            }
                            item.Total = decimal.Parse(string.Format("{0:N2}", item.Total));

                            // As with details, the first failing account row ends the loop; its
                            // message shows the FinanceID, which is 0 when the lookup failed.
                            if (sbdError.ToString() != "")
                            {
                                sbError.Append("收款多账户ID:【" + item.FinanceID + "】:" + sbdError);
                                break;
                            }
                        }
                    }
                    #endregion

                    #region 附件表验证
                    // The attachment check returns a ResultMsg whose message is added to the
                    // shared errors when it fails; on success this result is later replaced by the
                    // save result.
                    result = toolPublic.IsAttachment(feeRecBill.Attachments);
                    if (!result.Success)
                    {
                        sbError.Append(result.Message);
                    }
                    #endregion

                    #region 执行保存
                    LogHelper.Default.WriteInfo("执行保存数据");
                    // Saving happens only when no stage reported an error; otherwise the combined
                    // messages are returned behind the "主表:" prefix and nothing is written.
                    if (string.IsNullOrEmpty(sbError.ToString()))
                    {
                        // Header amounts are rounded to two decimals again right before the
                        // insert, so stored values match the format used in validation.
                        feeRecBill.Total = decimal.Parse(string.Format("{0:N2}", feeRecBill.Total));
                        feeRecBill.PayRecTotal = decimal.Parse(string.Format("{0:N2}", feeRecBill.PayRecTotal));
                        feeRecBill.PaidTotal = decimal.Parse(string.Format("{0:N2}", feeRecBill.PaidTotal));
                        
                        // The header, index definition, details, accounts and attachments are
                        // written in one transaction, and an exception at any point reaches the
                        // outer catch, which calls RollbackTran.
                        sqlContext.db.BeginTran();
                        // ExecuteReturnIdentity yields the new bill number; every child record
                        // below is keyed by it, so none is inserted unless it is positive.
                        billNo = sqlContext.db.Insertable<FeeRecBillModel>(feeRecBill).ExecuteReturnIdentity();
                        if (billNo > 0)
                        {
                            feeRecBill.BillNo = billNo;

                            #region 保存索引定义
                            if (feeRecBill.IndexDefined != null)
                            {
                                feeRecBill.IndexDefined.BillNo = billNo;
                                feeRecBill.IndexDefined.BillType = 404;
                                sqlContext.db.Insertable<BillIndexDefinedModel>(feeRecBill.IndexDefined).ExecuteCommand();
                            }
                            #endregion

                            #region 保存明细表
                            // SaveDeteil receives the already validated and rounded detail rows
                            // together with the new bill number and type 404.
                            toolPublic.SaveDeteil(feeRecBill.feeRecDetail, billNo, 404);
                            #endregion

                            #region 保存多账户表
                            // Account rows get the new BillNo before the batch insert; with no
                            // rows, an empty list is passed.
                            mulAccounts.ForEach(a => { a.BillNo = billNo; });
                            sqlContext.db.Insertable<MulAccountsModel>(mulAccounts).ExecuteCommand();
                            #endregion

                            #region 执行保存附件
                            if (feeRecBill.Attachments != null)
                            {
                                feeRecBill.Attachments.ForEach(a =>
                                {
                                    a.BillNo = billNo;
                                    a.BillType = 404;
                                    a.AttachmentTime = DateTime.Now;
                                    // Each attachment's AttachmentBase is decoded from Base64 into
                                    // AttachmentData; a string that is not valid Base64 throws and
                                    // ends in the outer catch.
                                    a.AttachmentData = Convert.FromBase64String(a.AttachmentBase);
                                });

                                sqlContext.db.Insertable<AttachmentModel>(feeRecBill.Attachments).ExecuteCommand();
                            }
                            #endregion
                        }
                        // The commit happens once the insert block finishes, and the success
                        // message is set after it.
                        sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功");
                    }
                    else
                    {
                        result = ToolHelper.GetResultMsg("主表:", sbError);
                        LogHelper.Default.WriteInfo("保存失败");
                    }
                    #endregion
                }

                #region 是否执行过账或提交审核
                // The post/audit step runs only after a successful save and uses
                // feeRecBill.Creator and billNo from that save.
                if (result.Success)
                {
                    if (IsPosting == 1)
                    {
                        LogHelper.Default.WriteInfo("执行过账");
                        try
                        {
                            // SavePostMsg posts the new bill as its creator; its ResultMsg
                            // replaces the save result, and an exception turns into a failure
                            // message that includes the exception text.
                            result = toolPublic.SavePostMsg(feeRecBill.Creator, billNo, 404);
                        }
                        catch (Exception e)
                        {
                            result = ToolHelper.GetResultMsg("过账失败:" + e.Message, none);
                            sqlContext.db.RollbackTran();
                            LogHelper.Default.WriteInfo("过账失败");
                        }
                    }
                    else if (IsPosting == 2)
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            string AuditIDs = "";
                            // toolAudit.Post receives the bill, its PayRecTotal, type 404, the
                            // NotAudit status and the header and detail table names; true reports
                            // audit success and false reports only a successful save.
                            if (toolAudit.Post(feeRecBill, feeRecBill.PayRecTotal, 404, (int)StockAuditStatus.NotAudit, "MF_FeeRecBill", "MF_FeeRecDetail", ref AuditIDs))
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
                            // A failure during audit submission replaces the result with its
                            // message; the bill inserted above stays saved.
                            result = ToolHelper.GetResultMsg("提交审核失败:" + e.Message, none);
                        }
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                // Any exception from parsing, validation queries or saving rolls back and returns
                // the exception message as a failed result.
                sqlContext.db.RollbackTran();
                result.Success = false;
                result.Data = "";
                result.Message = e.Message;
            }

            // Data is always overwritten with billNo, so callers get the new bill number on
            // success and 0 when nothing was inserted.
            result.Data = billNo;
            return result;
        }
        #endregion
    }
}
