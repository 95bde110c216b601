/*
 * Validates a JSON payment bill and saves it, then optionally posts it or submits it for audit.
 * The header, detail rows and settlement rows are checked one after another, and each failed check
 * adds a message to one shared buffer. Lookups against partner, employee, department, operator and
 * account tables also fill in the IDs that the header and details store. The header and its
 * related rows are written in one transaction only when that buffer stays empty. After that,
 * IsPosting decides whether the saved bill is posted (1), submitted for audit (2) or left as a
 * draft.
 */
using JalleDex.Model.PD.PayBill;
using JalleDex.Model.Token;
using JalleDex.Model.SS;
using JalleDex.Data;
using JalleDex.Model.BD.BD_BasicData;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using JalleDex.Log;

namespace JalleDex.Controllers.Pay
{
    /// <summary>
    /// 付款单控制器
    /// </summary>
    public partial class PayController : MasterController
    {
        #region 插入单据

        /// <summary>
        /// 付款单插入
        /// </summary>
        /// <param name="data">
        /// {
        /// "data":
        /// {
        /// "IsPosting": 0,           //状态 1：执行过账、2：提交审核、其他：只保存单据
        /// "payRecBill": {//单据主表
        /// "BillNo": 0,//单据内码
        /// "BillCode": "FPD3.194.07.0013",//自定义编号
        /// "BillTypeID": null,//单据类型ID(401)
        /// "BillDate": "2018-08-07 00:00:00",//录单日期
        /// "BankNo": "",//银行账号
        /// "BTypeCode": "PP3.07.09",//往来单位 必须存在
        /// "Total": 10000,//合计金额
        /// "CreateTime": "2018-07-11 14:10:35",//创建日期(不写)
        /// "ElyCode": "D+R",//经手人
        /// "DeptCode": "D.001001007001",//部门
        /// "CreatorNo": "BT",//制单人
        /// "PosTime": null,//过账日期
        /// "PosElyID": "0",//过账员(不写)
        /// "Summary": "",//摘要
        /// "Description": "",//备注
        /// "Red": false,//红单标志
        /// "STLTag": 0,//结算标志0：不是按单结算 1：按单结算
        /// "ILSChecked": false,//账务核对
        /// "StdReceived": 0.00
        /// },
        /// "Details": [//单据明细
        /// {
        /// "BillNo": 19,
        /// "EntryID": 10,
        /// "FinanceCode": "100202008",//多账户付款账户ID、PrjCode（多账户）：明细表里多账户金额必须大于0。 必须存在
        /// "Total": 1,//金额
        /// "Remark": ""//备注
        /// },
        /// {
        /// "BillNo": 19,
        /// "EntryID": 11,
        /// "FinanceCode": "10030902",//
        /// "Total": 9999,//
        /// "Remark": ""
        /// }
        /// ],
        /// "payRecList": [//按单结算表
        /// {
        /// "BillNo": 19,
        /// "LSNO": 13,
        /// "ENo": 1, //(不写)
        /// "PayRecBillNo": 19, //(不写)
        /// "BillType": 152,// 传值:118付款单(出仓单)112采购退货单102其他出库单(按单结算) 传值:218收款单(入仓单)212销售退货单202其他入库单(按单结算)
        /// "TimeStamp":"",   //时间戳（不写）
        /// "BillNO":"CGTH18.194.07.0106",//单据编号 必须存在
        /// "PaidTotal": 127.2000,// '本次付款,必须存在
        /// "BFTotalRP": 135.8379, // 预收款付款合计  (不写)
        /// "BillDate": "2018-08-08 00:00:00", // 单据日期(不写)
        /// "BillTotal": 145.9200, // 原单金额(不写)
        /// "PaidWTotal": 18. 61792843, // 未付金额(不写)
        /// "Discount": 1.00 // 折扣(0-100)(不写）
        /// }
        /// ]
        /// }
        /// }
        /// </param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg PayOrderBillAdd(dynamic data)
        {
            // Collects every validation message in order. An empty buffer is the one condition
            // that lets the save run.
            StringBuilder sb = new StringBuilder();
            // Stays 0 until the header insert returns its identity. It is always copied into the
            // returned Data, so a caller can tell a saved bill from one that was not saved.
            int billNo = 0;
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行付款单插入");

                LogHelper.Default.WriteInfo("接收参数:"+ JsonConvert.SerializeObject(data.data));
                // A missing IsPosting becomes 0, which means save only, with no posting or audit
                // step.
                int isPost = Convert.ToInt32(data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting));
                // Serializing the dynamic node and deserializing it again turns the loosely typed
                // request into the typed header model. The settlement list below is read the same
                // way from its own node.
                PayRecBillModel payRecBill = JsonConvert.DeserializeObject<PayRecBillModel>(JsonConvert.SerializeObject(data.data.payRecBill));
                List<PayRecListModel> payRecList = JsonConvert.DeserializeObject<List<PayRecListModel>>(JsonConvert.SerializeObject(data.data.payRecList));

                if (payRecBill != null)
                {
                    #region 验证主表
                    LogHelper.Default.WriteInfo("验证自定义编号");
                    if (string.IsNullOrEmpty(payRecBill.BillCode))
                    {
                        sb.Append("自定义编号不能为空;");
                    }
                    else
                    {
                        // The custom bill code must be unique across existing payment bills. The
                        // check reads with NOLOCK, so it does not wait on other transactions.
                        if (this.sqlContext.db.Queryable<PayRecBillModel>().With(SqlWith.NoLock).Where(a => a.BillCode == payRecBill.BillCode).Any())
                        {
                            sb.Append("自定义编号已存在;");
                        }
                    }

                    LogHelper.Default.WriteInfo("验证录单日期");
                    if (payRecBill.BillDate == null)
                    {
                        sb.Append("录单日期不能为空;");
                    }

                    LogHelper.Default.WriteInfo("验证付款单位ID");
                    // Only null is rejected here. An empty code goes on to the lookup and fails
                    // there with the "does not exist" message instead.
                    if (payRecBill.BTypeCode == null)
                    {
                        sb.Append("付款单位不能为空;");
                    }
                    else
                    {
                        // The partner is matched on the trimmed code. On a match its ID is copied
                        // onto the header, which stores IDs rather than codes.
                        BtypeModel btypeModel = this.sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).First(a => a.BTypeCode == payRecBill.BTypeCode.Trim());
                        if (btypeModel == null)
                        {
                            sb.Append("付款单位不存在;");
                        }
                        else
                        {
                            payRecBill.BTypeID = btypeModel.BTypeID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证经手人");
                    // The handler lookup runs only for a non-empty code. The branches below test
                    // emptiness first, so a null result from this line means "not found".
                    EmployeeModel employeeModel = string.IsNullOrEmpty(payRecBill.ElyCode) ? null : this.sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == payRecBill.ElyCode.Trim());
                    if ( string.IsNullOrEmpty(payRecBill.ElyCode))
                    {
                        sb.Append("经手人不能为空;");
                    }
                    else if (employeeModel == null)
                    {
                        sb.Append("经手人不存在;");
                    }
                    else
                    {
                        payRecBill.ElyID = employeeModel.ElyID;
                    }

                    LogHelper.Default.WriteInfo("验证部门");
                    // With no department code given, the department falls back to the handler's
                    // own department. The handler is found again by ElyCode exactly as sent.
                    if (string.IsNullOrEmpty(payRecBill.DeptCode))
                    {
                        EmployeeModel employee = this.sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == payRecBill.ElyCode);
                        if (employee == null)
                        {
                            sb.Append("未获取到部门;");
                        }
                        else
                        {
                            payRecBill.DeptID = employee.DeptId;
                        }
                    }
                    else
                    {
                        DeptModel dtm = this.sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == payRecBill.DeptCode.Trim());
                        if (dtm == null)
                        {
                            sb.Append("部门不存在;");
                        }
                        else
                        {
                            payRecBill.DeptID = dtm.DeptID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证预收款金额");
                    // A missing advance amount counts as 0. The settlement balance check and the
                    // final rounding both use this field.
                    if (payRecBill.BPTotal == null)
                    {
                        payRecBill.BPTotal = 0;
                    }

                    LogHelper.Default.WriteInfo("验证优惠金额");
                    // A missing discount counts as 0, and a negative discount is rejected. The
                    // value feeds the total check just below.
                    if (payRecBill.Privilege == null)
                    {
                        payRecBill.Privilege = 0;
                    }
                    else if (payRecBill.Privilege < 0)
                    {
                        sb.Append("优惠金额必须>=0;");
                    }

                    LogHelper.Default.WriteInfo("验证合计金额");
                    if (payRecBill.Total == null)
                    {
                        sb.Append("合计金额不能为空;");
                    }
                    else
                    {
                        // The expected total is the sum of the detail amounts plus the discount,
                        // rounded to two places through N2 formatting. For example, details 1 and
                        // 9999 with a discount of 0 give 10000, which matches a Total of 10000.
                        // The sum uses the detail amounts as sent, because the rows are rounded
                        // only later in the detail loop.
                        decimal? total = payRecBill.payRecDetail.Sum(a => a.Total) + payRecBill.Privilege;
                        total = decimal.Parse(string.Format("{0:N2}", total));

                        if (payRecBill.Total != total)
                        {
                            sb.Append("单据合计金额必须等于所有付款账户金额合计+优惠金额;");
                        }
                    }

                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(payRecBill.CreatorNo))
                    {
                        sb.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // Employees are left-joined to operators and filtered on the trimmed
                        // CreatorNo. An employee with no operator row still yields a row, and the
                        // first row's ElyID becomes the Creator.
                        var model = this.sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Left, em.ElyID == om.ElyID)).With(SqlWith.NoLock).Where(em => em.ElyCode == payRecBill.CreatorNo.Trim()).ToList();
                        if (model.Count <= 0)
                        {
                            sb.Append("制单人不存在;");
                        }
                        else
                        {
                            payRecBill.Creator = model[0].ElyID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    // These fields are fixed on the server and replace any client values. Type 401
                    // is the same bill type later written to the index row, the details and the
                    // attachments. The bill starts as an unposted draft with audit status 0, and
                    // its post time is set to 1900-01-01.
                    payRecBill.BillTypeID = 401;
                    payRecBill.CreateTime = DateTime.Now;
                    payRecBill.PosElyID = 0;
                    payRecBill.PosTime = DateTime.Parse("1900-01-01 00:00:00");
                    payRecBill.Summary = string.IsNullOrEmpty(payRecBill.Summary) ? "" : payRecBill.Summary;
                    payRecBill.Description = string.IsNullOrEmpty(payRecBill.Description) ? "" : payRecBill.Description;
                    payRecBill.Red = 0;
                    payRecBill.StlTag = 0;
                    payRecBill.IsDraft = true;
                    payRecBill.AuditStatus = 0;
                    #endregion

                    #region 验证明细表
                    LogHelper.Default.WriteInfo("验证付款单明细表");
                    // Rows are numbered from 1 for the messages. Each row gathers its own errors,
                    // and the first row with any error stops the loop, so at most one row is
                    // reported.
                    if (payRecBill.payRecDetail.Count > 0)
                    {
                        int idx = 0;
                        foreach (PayRecDetailModel item in payRecBill.payRecDetail)
                        {
                            StringBuilder sbDetail = new StringBuilder();
                            idx++;
                            LogHelper.Default.WriteInfo("验证第" + idx + "行");
                            LogHelper.Default.WriteInfo("验证付款账户项目ID");
                            // An empty account code is allowed and stores FinanceID 0 without an
                            // error.
                            if (string.IsNullOrEmpty(item.FinanceCode))
                            {
                                item.FinanceID = 0;
                            }
                            else
                            {
                                // The account number must match, and the account must fall under
                                // one of the listed Path prefixes or be FinanceID 34. Account
                                // number 100302 is excluded from the third prefix. When several
                                // accounts match, the first ID is used.
                                var ids1 = this.sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock)
                                    .Where(a => a.FinanceNO == item.FinanceCode.Trim() &&
                                    (a.Path.StartsWith("0000100001") || a.Path.StartsWith("0000100002") ||
                                    (a.Path.StartsWith("0000100003") && a.FinanceNO != "100302") || a.FinanceID == 34))
                                    .Select(a => a.FinanceID).ToList();
                                if (ids1.Count == 0)
                                {
                                    sbDetail.Append("多账户付款账户ID在系统的项目项目表里不存在;");
                                }
                                else
                                {
                                    item.FinanceID = ids1[0];
                                }
                            }

                            LogHelper.Default.WriteInfo("验证金额");
                            if (item.Total == 0)
                            {
                                sbDetail.Append("金额不能为0;");
                            }
                            else
                            {
                                // Non-zero amounts are rounded to two decimals before they are
                                // saved. For example, 18.61792843 becomes 18.62.
                                item.Total = decimal.Parse(string.Format("{0:N2}", item.Total));
                            }

                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;

                            if (!string.IsNullOrEmpty(sbDetail.ToString()))
                            {
                                sb.Append("明细表第【" + idx + "】行:" + sbDetail.ToString());
                                break;
                            }
                        }
                    }
                    #endregion

                    #region 验证按单结算
                    LogHelper.Default.WriteInfo("验证按单结算表");
                    // The settlement check runs only when the AccountType setting has the value 1.
                    SysCfgModel cfg = this.sqlContext.db.Queryable<SysCfgModel>().First(a => a.CfgName == "AccountType");
                    if (cfg.CfgValue == 1)
                    {
                        decimal? settleTotal = 0;
                        for (int i = 0; i < payRecList.Count; i++)
                        {
                            // Settlement rows of type 202 or 102 reduce the settled amount, and
                            // all other rows add to it. For example, rows of 10127.20 (type 112)
                            // and 127.20 (type 102) with an advance of 0 settle 10000, which must
                            // equal Total.
                            if (payRecList[i].BillTypeID == 202 || payRecList[i].BillTypeID == 102)
                            {
                                settleTotal = settleTotal + (-payRecList[i].PaidTotal);
                            }
                            else
                            {
                                settleTotal = settleTotal + payRecList[i].PaidTotal;
                            }
                        }

                        if (payRecBill.BPTotal + settleTotal != payRecBill.Total)
                        {
                            sb.Append("按单结算的单据结算金额+预收款金额必须等于付款单合计金额;");
                        }
                    }
                    #endregion

                    #region 附件验证
                    // The attachment check's result is kept in result. If it fails, its message
                    // joins the others, and the next step blocks the save.
                    result = this.toolPublic.IsAttachment(payRecBill.Attachments);
                    if (!result.Success)
                    {
                        sb.Append(result.Message);
                    }
                    #endregion

                    #region 执行保存
                    LogHelper.Default.WriteInfo("执行保存数据");
                    if (string.IsNullOrEmpty(sb.ToString()))
                    {
                        // The header amounts are rounded to two decimals just before the insert,
                        // after all checks have compared them.
                        payRecBill.BPTotal = decimal.Parse(string.Format("{0:N2}", payRecBill.BPTotal));
                        payRecBill.Privilege = decimal.Parse(string.Format("{0:N2}", payRecBill.Privilege));
                        payRecBill.Total = decimal.Parse(string.Format("{0:N2}", payRecBill.Total));
                        // The header and every related row are written inside this one
                        // transaction, so they are committed together.
                        this.sqlContext.db.BeginTran();
                        // The returned identity becomes the bill number. It is stamped onto the
                        // index row, the details, the settlement rows and the attachments.
                        billNo = this.sqlContext.db.Insertable(payRecBill).ExecuteReturnIdentity();
                        if (billNo > 0)
                        {
                            payRecBill.BillNo = billNo;
                            if (payRecBill.IndexDefined != null)
                            {
                                payRecBill.IndexDefined.BillNo = billNo;
                                payRecBill.IndexDefined.BillType = 401;
                                this.sqlContext.db.Insertable(payRecBill.IndexDefined).ExecuteCommand();
                            }

                            // The detail rows are saved through the shared helper, using the new
                            // bill number and bill type 401.
                            this.toolPublic.SaveDeteil(payRecBill.payRecDetail, billNo, 401);
                            if (payRecList != null)
                            {
                                // Each settlement row is linked to the new bill before a single
                                // batch insert.
                                payRecList.ForEach(a => a.PayRecBillNo = billNo);

                                this.sqlContext.db.Insertable(payRecList).ExecuteCommand();
                            }

                            if (payRecBill.Attachments != null)
                            {
                                payRecBill.Attachments.ForEach(a =>
                                {
                                    a.BillNo = billNo;
                                    a.BillType = 401;
                                    a.AttachmentTime = DateTime.Now;
                                    // The Base64 text sent by the client is decoded into the
                                    // stored attachment bytes.
                                    a.AttachmentData = Convert.FromBase64String(a.AttachmentBase);
                                });

                                this.sqlContext.db.Insertable(payRecBill.Attachments).ExecuteCommand();
                            }
                        }

                        // The commit also runs when the header insert returned 0. In that case no
                        // related rows were written.
                        this.sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功");
                    }
                    else
                    {
                        // Every collected message is returned together, behind a "主表:" prefix.
                        result = ToolHelper.GetResultMsg("主表:", sb);
                        this.sqlContext.db.RollbackTran();
                        LogHelper.Default.WriteInfo("保存失败");
                    }
                    #endregion
                }

                #region 过账或提交审核
                // Posting or audit runs only after a successful save. A failed validation skips
                // both steps.
                if (result.Success)
                {
                    if (isPost == 1)
                    {
                        LogHelper.Default.WriteInfo("执行过账");
                        try
                        {
                            // Posting uses the resolved creator ID and the new bill number. Its
                            // result replaces the save message.
                            result = this.toolPublic.SavePostMsg(payRecBill.Creator, billNo, 401);
                        }
                        catch (Exception ex)
                        {
                            // On a posting error, the exception text is reported as a failure.
                            result = ToolHelper.GetResultMsg("过账失败:" + ex.Message, none);
                            this.sqlContext.db.RollbackTran();
                            LogHelper.Default.WriteInfo("过账失败");
                        }
                    }
                    else if (isPost == 2)
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");string msgStr = "";
                            // The bill is submitted with the header and detail table names and the
                            // NotAudit status. A false return keeps the plain save-success
                            // message, so the bill stays a saved draft.
                            if (this.toolAudit.Post(payRecBill, 0, 401, (int)StockAuditStatus.NotAudit, "MF_PayRecBill", "MF_PayRecDetail", ref msgStr))
                            {
                                result = ToolHelper.GetResultMsg("", auditSuccess);
                            }
                            else
                            {
                                result = ToolHelper.GetResultMsg("", saveSuccess);
                            }
                        }
                        catch (Exception ex)
                        {
                            // On a submission error, only the returned message changes. The bill
                            // saved above stays in place.
                            result = ToolHelper.GetResultMsg("提交审核失败:" + ex.Message, none);
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any unexpected exception is turned into a failure result that carries the
                // exception message, instead of escaping to the caller.
                this.sqlContext.db.RollbackTran();
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }

            // This line overwrites Data in every path, including the catch above. The caller
            // receives the new bill number, or 0 when nothing was saved.
            result.Data = billNo;
            return result;
        }
        #endregion
    }
}
