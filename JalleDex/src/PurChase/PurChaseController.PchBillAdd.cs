/*
 * Creates a purchase stock-in bill from a posted JSON payload. The header, its detail lines with
 * serial numbers, optional multi-account payments and attachments are validated, resolved from
 * codes to database IDs, defaulted and rounded, then saved in one transaction. Header problems
 * collect in headerMsg and detail or serial problems in errorMsg, which is appended to headerMsg
 * after the line loop; the save runs only when headerMsg is still empty. The detail loop stops at
 * the first line whose field checks fail, so one request reports field errors for at most one
 * line. After a successful save, an IsPosting value of 1 posts the bill and 2 submits it for
 * audit, both through helper services that receive the new bill number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using JalleDex.Data;
using SqlSugar;
using Autofac.Integration.WebApi;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using log4net;
using JalleDex.Log;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.PD;
using System.Diagnostics.CodeAnalysis;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.SS;

namespace JalleDex.Controllers.PurChase
{
    public partial class PurChaseController : MasterController
    {
        #region 审核
        /// <summary>
        /// Expects data.data to carry pchBill, mulAccounts and IsPosting. Each validation step
        /// appends a semicolon-terminated message instead of returning early, so one response can
        /// list many problems. The result's Data is set to the inserted bill number just before
        /// returning, and stays 0 when the insert did not run.
        /// </summary>
        [HttpPost]
        public ResultMsg PchBillAdd(dynamic data)
        {
            // Replaced later by the attachment check, the save result or the posting/audit result,
            // so its Success flag at the post-save check depends on the last of these that ran.
            ResultMsg resultMsg = new ResultMsg();
            // Header-level messages; an empty builder at the save step is the only condition that
            // allows the insert.
            StringBuilder headerMsg = new StringBuilder();
            // Detail-line and serial messages, kept apart so they can be added after all header
            // messages.
            StringBuilder errorMsg = new StringBuilder();
            // Serials from every line the loop reaches, used after the loop to find duplicates
            // across lines.
            List<PchSerialModel> allSerial = new List<PchSerialModel>();
            // Set only by the header insert; also used by posting and audit submission after the
            // save.
            int billNo = 0;
            try
            {
                LogHelper.Default.WriteInfo("开始执行采购入库单插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // A missing IsPosting becomes 0, which saves without posting or audit; 1 posts and
                // 2 submits for audit after the save. A value that cannot be converted throws and
                // lands in the outer catch.
                int paymentAmounts = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);//过账
                // Serializing the dynamic node and deserializing it again turns the loosely typed
                // JSON into the typed bill model, including its detail lines and their serial
                // lists.
                PchBillModel pchBillModel = JsonConvert.DeserializeObject<PchBillModel>(JsonConvert.SerializeObject(data.data.pchBill));
                // Converted the same way; whether this list has entries decides how the payment
                // account is resolved below and whether the account rows are validated and saved.
                List<MulAccountsModel> mulAccount = JsonConvert.DeserializeObject<List<MulAccountsModel>>(JsonConvert.SerializeObject(data.data.mulAccounts));




                // With no header in the payload, no validation or save happens and the method
                // falls through to the post-save check.
                if (pchBillModel != null)
                {
                    LogHelper.Default.WriteInfo("验证单据编号");
                    // The bill code must be present and unused; the uniqueness query reads with
                    // NOLOCK, so it does not wait on locks held by other transactions.
                    if (string.IsNullOrEmpty(pchBillModel.BillCode))
                    {
                        headerMsg.Append("单据编号不能为空;");
                    }
                    else if (sqlContext.db.Queryable<PchBillModel>().With(SqlWith.NoLock).Any(a => a.BillCode == pchBillModel.BillCode))
                    {
                        headerMsg.Append("单据编号已存在;");
                    }



                    LogHelper.Default.WriteInfo("验证单据日期");
                    // Only presence is checked here; each detail line copies this date later.
                    if (pchBillModel.BillDate == null)
                    {
                        headerMsg.Append("单据日期不能为空;");
                    }


                    LogHelper.Default.WriteInfo("验证往来单位ID");
                    // The partner code is trimmed before lookup; the resolved BTypeID is also the
                    // key for the payable balance summed into BeforeAPTotal.
                    if (string.IsNullOrEmpty(pchBillModel.BTypeCode))
                    {
                        headerMsg.Append("往来单位不能为空;");
                    }
                    else
                    {
                        // First returns null when no row matches, which is turned into a message
                        // rather than an exception.
                        BtypeModel btypeModel = sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).First(a => a.BTypeCode == pchBillModel.BTypeCode.Trim());
                        if (btypeModel == null)
                        {
                            headerMsg.Append("往来单位不存在;");
                        }
                        else
                        {
                            pchBillModel.BTypeID = btypeModel.BTypeID;
                        }
                    }


                    LogHelper.Default.WriteInfo("验证部门");
                    // Without a department code the department comes from the handler's employee
                    // record (looked up by the untrimmed ElyCode); with a code, the trimmed code
                    // is looked up directly.
                    if (string.IsNullOrEmpty(pchBillModel.DeptCode))
                    {
                        EmployeeModel employee = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == pchBillModel.ElyCode);
                        if (employee == null)
                        {
                            headerMsg.Append("未获取到部门;");
                        }
                        else
                        {
                            pchBillModel.DeptID = employee.DeptId;
                        }
                    }
                    else
                    {
                        DeptModel department = sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == pchBillModel.DeptCode.Trim());
                        if (department == null)
                        {
                            headerMsg.Append("部门不存在;");
                        }
                        else
                        {
                            pchBillModel.DeptID = department.DeptID;
                        }
                    }



                    LogHelper.Default.WriteInfo("验证经手人");
                    // The lookup is skipped for an empty code so Trim is never called on null; the
                    // checks below then separate a missing code from an unknown one.
                    EmployeeModel employees = string.IsNullOrEmpty(pchBillModel.ElyCode) ? null : sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == pchBillModel.ElyCode.Trim());
                    if (string.IsNullOrEmpty(pchBillModel.ElyCode))
                    {
                        headerMsg.Append("经手人不能为空;");
                    }
                    else if (employees == null)
                    {
                        headerMsg.Append("经手人不存在;");
                    }
                    else
                    {
                        pchBillModel.ElyID = employees.ElyID;
                    }

                    LogHelper.Default.WriteInfo("验证出库仓库");
                    // The header warehouse resolved here is also the default for detail lines
                    // without their own warehouse and the reference for the multi-warehouse rule
                    // in the line loop.
                    if (string.IsNullOrEmpty(pchBillModel.WhsNO))
                    {
                        headerMsg.Append("出库仓库不能为空;");
                    }
                    else
                    {
                        var outboundWarehouse = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).First(a => a.WhsNO == pchBillModel.WhsNO);
                        if (outboundWarehouse == null)
                        {
                            headerMsg.Append("仓库不存在;");
                        }
                        else
                        {
                            pchBillModel.WhsID = outboundWarehouse.WhsID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证物流公司");
                    // Without a logistics code the partner ID is 0, and a message is added only
                    // when paid freight is below the freight amount, e.g. Freight 100 and
                    // FreightTotal 60. A null on either side makes the comparison false, so no
                    // message is added.
                    if (string.IsNullOrEmpty(pchBillModel.LogistBTypeCode))
                    {
                        pchBillModel.LogistBtypeID = 0;
                        if (pchBillModel.FreightTotal < pchBillModel.Freight)
                        {
                            headerMsg.Append("当运费存在未付款金额时，物流公司不能为空;");
                        }
                    }
                    else
                    {
                        // With a code present the lookup is limited to BTypes whose BtypeTypeID is
                        // 4, so a code belonging to another partner type counts as not found.
                        if (pchBillModel.FreightTotal < pchBillModel.Freight && string.IsNullOrEmpty(pchBillModel.LogistBTypeCode))
                        {
                            headerMsg.Append("当运费存在未付款金额时，物流公司不能为空;");
                        }
                        else
                        {
                            BtypeModel logistics = sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).First(a => a.BtypeTypeID == 4 && a.BTypeCode == pchBillModel.LogistBTypeCode);
                            if (logistics == null)
                            {
                                headerMsg.Append("物流公司不存在;");
                            }
                            else
                            {
                                pchBillModel.LogistBtypeID = logistics.BTypeID;
                            }
                        }
                    }

                    LogHelper.Default.WriteInfo("验证运费付款账户");
                    // The freight payment account is optional; an empty code stores 0 as its ID.
                    if (string.IsNullOrEmpty(pchBillModel.FreightFinanceCode))
                    {
                        pchBillModel.FreightFinanceID = 0;
                    }
                    else
                    {
                        FinanceModel FreightFinance = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).First(a => a.FinanceNO == pchBillModel.FreightFinanceCode);
                        if (FreightFinance == null)
                        {
                            headerMsg.Append("运费付款账户不存在;");
                        }
                        else
                        {
                            pchBillModel.FreightFinanceID = FreightFinance.FinanceID;
                        }
                    }



                    LogHelper.Default.WriteInfo("验证数量合计");
                    // BillQty must be nonzero and exactly equal the sum of the line quantities as
                    // sent, before per-line rounding; lines of 2 and 3.5 require a BillQty of 5.5.
                    if (pchBillModel.BillQty == null || pchBillModel.BillQty == 0)
                    {
                        headerMsg.Append("数量合计不能为空或为0;");
                    }
                    else
                    {
                        decimal billQty = (decimal)pchBillModel.pchDetail.Sum(a => a.Qty);
                        if (pchBillModel.BillQty != billQty)
                        {
                            headerMsg.Append("数量合计与明细表的数量合计不一致;");
                        }
                    }




                    LogHelper.Default.WriteInfo("验证收付款账户");
                    // With multi-account rows the header stores the fixed value -100 instead of a
                    // looked-up account, and FinanceCode is ignored.
                    if (mulAccount.Count > 0)
                    {
                        pchBillModel.FinanceID = -100;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(pchBillModel.FinanceCode))
                        {
                            pchBillModel.FinanceID = 0;
                        }
                        else
                        {
                            // Only the first matching account ID is used when several rows share
                            // the trimmed code.
                            List<int> financeList = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == pchBillModel.FinanceCode.Trim()).Select(a => a.FinanceID).ToList();
                            if (financeList.Count == 0)
                            {
                                pchBillModel.FinanceID = 0;
                                headerMsg.Append("收款账户不存在;");
                            }
                            else
                            {
                                pchBillModel.FinanceID = financeList[0];
                            }
                        }
                    }
                    // Any nonzero account ID, including the -100 set for multi-account payments,
                    // requires a nonzero payment total.
                    if (pchBillModel.FinanceID != 0)
                    {
                        if (pchBillModel.PayRecTotal == null || pchBillModel.PayRecTotal == 0)
                        {
                            headerMsg.Append("当前填写了收付款账户，收付款金额不能为空;");
                        }
                    }




                    LogHelper.Default.WriteInfo("验证收付款金额");
                    // A null total becomes 0 and skips the multi-account check; otherwise with
                    // account rows the row totals must add up exactly, e.g. rows of 30 and 70
                    // require a PayRecTotal of 100.
                    if (pchBillModel.PayRecTotal == null)
                    {
                        pchBillModel.PayRecTotal = 0;
                    }
                    else if (mulAccount.Count > 0)
                    {
                        var mulAccountTotal = mulAccount.Sum(a => Convert.ToDecimal(a.Total));
                        if (pchBillModel.PayRecTotal != mulAccountTotal)
                        {
                            headerMsg.Append("当前账户为多账户收款，但多账户收款金额与主表收款金额不一致;");
                        }
                        if (pchBillModel.PayRecTotal > 0)
                        {
                            if (pchBillModel.FinanceID == null || pchBillModel.FinanceID == 0)
                            {
                                headerMsg.Append("当前传入了收款金额，但未传入收款账户;");
                            }
                        }
                    }




                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(pchBillModel.CreatorNo))
                    {
                        headerMsg.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // The creator may be given either as an employee code or as an employee ID
                        // in text form, and must also have an operator record because of the inner
                        // join; the first match supplies Creator.
                        List<EmployeeModel> operatorModel = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).With("WITH(NOLOCK) ").Where((em, om) => em.ElyCode == pchBillModel.CreatorNo || em.ElyID.ToString() == pchBillModel.CreatorNo).ToList();
                        if (operatorModel.Count <= 0)
                        {
                            headerMsg.Append("制单人不存在;");
                        }
                        else
                        {
                            pchBillModel.Creator = operatorModel[0].ElyID;
                        }
                    }




                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    // From here on, fields the client does not control get defaults: delivery time
                    // now, null or negative freight amounts become 0, paid and invoiced amounts 0,
                    // and status fields reset.
                    pchBillModel.DlvDate = DateTime.Now;
                    pchBillModel.Freight = pchBillModel.Freight == null || pchBillModel.Freight <0 ? 0 : pchBillModel.Freight;
                    pchBillModel.FreightTotal = pchBillModel.FreightTotal == null || pchBillModel.FreightTotal < 0? 0 : pchBillModel.FreightTotal;
                    pchBillModel.Privilege = pchBillModel.Privilege == null? 0 : pchBillModel.Privilege;
                    pchBillModel.IsAccounts = false;
                    // Formatting 0 with N2 and parsing it back yields a plain 0 decimal.
                    pchBillModel.PaidTotal = decimal.Parse(0.ToString("N2"));//实付金额
                    pchBillModel.FreightPaidTotal = decimal.Parse(0.ToString("N2"));  //实付运费
                    pchBillModel.CreateTime = DateTime.Now;
                    pchBillModel.PosElyID = 0;
                    // Unposted bills carry a fixed 1900-01-01 posting time and poster 0; the
                    // posting service fills these in later.
                    pchBillModel.PosTime = DateTime.Parse("1900-01-01 00:00:00");
                    pchBillModel.Summary = string.IsNullOrEmpty(pchBillModel.Summary) ? "" : pchBillModel.Summary;
                    pchBillModel.Description = string.IsNullOrEmpty(pchBillModel.Description) ? "" : pchBillModel.Description;
                    pchBillModel.Stt = 0;
                    pchBillModel.Red = 0;
                    pchBillModel.StlTag = 0;
                    pchBillModel.FreightStlTag = 0;
                    // The bill is stored as a draft; posting or audit submission after the save
                    // acts on it.
                    pchBillModel.IsDraft = true;
                    pchBillModel.InvoiceMode = 0;
                    pchBillModel.InvoiceTotal = decimal.Parse(0.ToString("N2"));
                    pchBillModel.AuditStatus = 0;
                    pchBillModel.VerifyElyID = 0;
                    pchBillModel.VerifyDate = null;
                    // A missing invoice flag defaults to true.
                    pchBillModel.IsInvoice = pchBillModel.IsInvoice == null ? true : pchBillModel.IsInvoice;  //是否需要发票
                    // Sums QmAR over every ARAP row joined to the resolved partner, giving the
                    // partner's balance before this bill; rounded to two places just before the
                    // insert.
                    pchBillModel.BeforeAPTotal = sqlContext.db.Queryable<BtypeModel, ARAPModel>((bm, am) => new JoinQueryInfos(JoinType.Inner, bm.BTypeID == am.BTypeID)).Where(bm => bm.BTypeID == pchBillModel.BTypeID).Sum((bm, am) => am.QmAR);





                    LogHelper.Default.WriteInfo("验证入库单明细");
                    // Each line gets its own message builder; the first line with field errors
                    // writes its messages and ends the loop, so later lines are neither checked
                    // nor normalised.
                    if (pchBillModel.pchDetail.Count > 0)
                    {
                        foreach (PchDetailModel item in pchBillModel.pchDetail)
                        {
                            StringBuilder errorMsgBuilder = new StringBuilder();
                            // Lines carry the header date rather than their own.
                            item.BillDate = pchBillModel.BillDate;
                            if (item.PchSerial.Count > 0)
                            {
                                // Serials are collected before the line is validated, so a failing
                                // line's serials still take part in the duplicate check.
                                allSerial.AddRange(item.PchSerial);
                            }
                            LogHelper.Default.WriteInfo("验证对应订单明细行ID");
                            // A null order-line link becomes 0; a state of null or 0 clears the
                            // link, state 1 keeps it only if it exists, and any other state keeps
                            // the value as sent.
                            item.OrdDID = item.OrdDID == null ? 0 : item.OrdDID;
                            if (item.OrdDIDState == null || item.OrdDIDState == 0)
                            {
                                item.OrdDID = 0;
                            }
                            else if (item.OrdDIDState == 1)
                            {
                                // The linked order line must belong to a non-draft order and have
                                // StopTag 0.
                                if (sqlContext.db.Queryable<PchOrdBillModel, PchOrdDetailModel>((pb, pd) => new JoinQueryInfos(JoinType.Inner, pb.BillNo == pd.BillNo)).
                                                  Where((pb, pd) => pb.IsDraft == false && pd.DID == item.OrdDID && pd.StopTag == 0).Count() <= 0)
                                {
                                    errorMsgBuilder.Append("销售订单明细不存在;");
                                }
                            }



                            LogHelper.Default.WriteInfo("验证商品ID");
                            if (string.IsNullOrEmpty(item.GoodsNo))
                            {
                                errorMsgBuilder.Append("商品不能为空;");
                            }
                            else
                            {
                                // The resolved GoodsID is the key for the barcode, date type and
                                // serial lookups further down this iteration.
                                GoodsModel goodsInfo = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsNo == item.GoodsNo);
                                if (goodsInfo == null)
                                {
                                    errorMsgBuilder.Append("商品不存在;");
                                }
                                else
                                {
                                    item.GoodsID = goodsInfo.GoodsID;
                                }
                            }




                            LogHelper.Default.WriteInfo("验证属性");
                            // Null property IDs become 0 before the configuration decides whether
                            // they are kept.
                            if (item.Ppt1ID == null)
                            {
                                item.Ppt1ID = 0;
                            }
                            if (item.Ppt2ID == null)
                            {
                                item.Ppt2ID = 0;
                            }
                            // The PropertyM setting is read for every line; missing or 0 clears
                            // both properties, 1 enforces the goods' property group, and any other
                            // value leaves them unchecked.
                            SysCfgModel attribute = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "PropertyM");
                            if (attribute == null || attribute.CfgValue == 0)
                            {
                                item.Ppt1ID = 0;
                                item.Ppt2ID = 0;
                            }
                            else if (attribute.CfgValue == 1)
                            {
                                // A property group of 0 means the goods have no properties, so any
                                // positive property ID is rejected.
                                int PptGroupID = Convert.ToInt32(sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First());
                                if (PptGroupID == 0)
                                {
                                    if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                    {
                                        errorMsgBuilder.Append("当前商品未启用属性管理;");
                                    }
                                }
                                else
                                {
                                    // Both supplied IDs must match the goods' group pair exactly,
                                    // e.g. a group with Ppt1ID 5 and Ppt2ID 0 accepts only 5 and
                                    // 0.
                                    var pptGroup = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>(
                                        (gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.PptGroupID == gm.PptGroupID)).With("WITH(NOLOCK) ")
                                        .Where((gp, gm) => gm.GoodsNo == item.GoodsNo).
                                        Select((gp, gm) => new { gp.Ppt1ID, gp.Ppt2ID }).First();
                                    if (pptGroup != null)
                                    {
                                        if (item.Ppt1ID != pptGroup.Ppt1ID || item.Ppt2ID != pptGroup.Ppt2ID)
                                        {
                                            errorMsgBuilder.Append("属性值不存在;");
                                        }
                                    }
                                    else
                                    {
                                        errorMsgBuilder.Append("属性值不存在;");
                                    }

                                }

                            }



                            LogHelper.Default.WriteInfo("验证仓库");
                            // A line without its own warehouse inherits the header's warehouse and
                            // skips the multi-warehouse rule.
                            if (string.IsNullOrEmpty(item.WhsNO))
                            {
                                item.WhsID = pchBillModel.WhsID;
                            }
                            else
                            {

                                int WhsID = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.WhsNO).Select(a => a.WhsID).First();
                                // The per-bill-type multi-warehouse switch is read for bill type
                                // 101; a missing row converts to 0, which is treated as disabled.
                                object isUsMultiWhs = sqlContext.db.Ado.GetScalar("select IsUseMultiWhs from SS_BillMultiWhsSet(NOLOCK) where billtypeid=101");
                                item.WhsID = Convert.ToInt32(WhsID);
                                // When multi-warehouse is enabled a line may use another warehouse
                                // that exists; when disabled it must resolve to the header
                                // warehouse.
                                if (Convert.ToInt32(isUsMultiWhs) == 1)
                                {
                                    if (item.WhsID != pchBillModel.WhsID)
                                    {
                                        if (sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.WhsNO).ToList().Count == 0)
                                        {
                                            errorMsgBuilder.Append("仓库不存在;");
                                        }
                                    }
                                }
                                else if (item.WhsID != pchBillModel.WhsID)
                                {
                                    errorMsgBuilder.Append("采购入库单未启用多仓库业务，明细仓库必须与主表仓库一致;");
                                }
                            }





                            LogHelper.Default.WriteInfo("验证货位");
                            // Starts from the ID of the first position with WhsPtType 1 in the
                            // line's warehouse; this stays the line's position unless an explicit
                            // position number replaces it.
                            int count = sqlContext.db.Queryable<WhsPositionModel>().With("WITH(NOLOCK) ").Where(a => a.WhsPtType == 1 && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                            item.WhsPtID = Convert.ToInt32(count);
                            // An explicit position number is checked only when the HasWhsPt
                            // setting is 1; it must belong to the line's warehouse, otherwise a
                            // mismatch message is added.
                            SysCfgModel hasWhsPt = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "HasWhsPt");
                            if (hasWhsPt != null && hasWhsPt.CfgValue == 1 && !string.IsNullOrEmpty(item.WhsPtNO))
                            {
                                int WhsPtID = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtNO == item.WhsPtNO && a.WhsID == item.WhsID)
                                                                                  .Select(a => a.WhsPtID).First();
                                if (Convert.ToInt32(WhsPtID) == 0)
                                {
                                    errorMsgBuilder.Append("货位与仓库不匹配;");
                                }
                                else
                                {
                                    item.WhsPtID = Convert.ToInt32(WhsPtID);
                                }
                            }



                            LogHelper.Default.WriteInfo("验证单位及单位换算关系");
                            // A null unit defaults to 1; the unit must have a price row for these
                            // goods, found by joining price rows to goods on GoodsNo.
                            if (item.UnitID == null)
                            {
                                item.UnitID = 1;
                            }
                            var unitList = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>
                                          ((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.GoodsID == gm.GoodsID)).
                                          With("WITH(NOLOCK) ").Where((gp, gm) => gp.UnitID == item.UnitID && gm.GoodsNo == item.GoodsNo).ToList();
                            if (unitList.Count == 0)
                            {
                                errorMsgBuilder.Append("单位不存在;");
                            }
                            // Unit 1 has factor 1, units 2 and 3 take the factor from their price
                            // row, and any other unit keeps the factor sent by the client.
                            if (item.UnitID == 1 || item.UnitID == null)
                            {
                                item.Convfactor = 1;
                            }
                            else if (item.UnitID == 2 || item.UnitID == 3)
                            {
                                if (unitList.Count > 0)
                                {
                                    item.Convfactor = Convert.ToDecimal(unitList[0].Convfactor);
                                }
                            }



                            LogHelper.Default.WriteInfo("处理条码");
                            // The barcode comes from the price row for the resolved GoodsID and
                            // unit; no row gives an empty string.
                            string BarCode = sqlContext.db.Queryable<GoodsPriceModel>().Where(a => a.GoodsID == item.GoodsID && a.UnitID == item.UnitID).
                                             Select(a => a.BarCode).First();
                            item.BarCode = BarCode == null ? "" : BarCode;




                            LogHelper.Default.WriteInfo("验证数量");
                            // Quantity must be nonzero and is rounded to four places, e.g. 1.23456
                            // becomes 1.2346.
                            if (item.Qty == null || item.Qty == 0)
                            {
                                errorMsgBuilder.Append("数量不能为空或为0;");
                            }
                            else
                            {
                                item.Qty = Math.Round(Convert.ToDecimal(item.Qty), 4);
                            }




                            LogHelper.Default.WriteInfo("验证基本数量");
                            // The base quantity must be nonzero; with a factor other than 1 it
                            // must match Qty times the factor within ±0.5 after rounding the
                            // difference to one place. Qty 3 with factor 12 gives 36: 36.4 passes,
                            // 36.6 fails.
                            if (item.BSQty == null || item.BSQty == 0)
                            {
                                errorMsgBuilder.Append("基本数量不能为空或为0;");
                            }
                            else
                            {
                                if (item.Convfactor != 1)
                                {
                                    decimal bsQty = Math.Round(Convert.ToDecimal(item.Qty * item.Convfactor), 6);
                                    decimal difference = Math.Round(Convert.ToDecimal(item.BSQty) - bsQty, 1);
                                    if (difference > Convert.ToDecimal(0.5) || difference < Convert.ToDecimal(-0.5))
                                    {
                                        errorMsgBuilder.Append("单位换算关系≠1时，基本单位数量必须等于数量*单位换算关系;");
                                    }
                                }
                            }




                            LogHelper.Default.WriteInfo("验证税率");
                            // A missing tax rate becomes 0, which also skips the tax-inclusive
                            // price check below.
                            if (item.TaxRate == null)
                            {
                                item.TaxRate = 0;
                            }






                            LogHelper.Default.WriteInfo("验证批号、生产日期、到期日期");
                            // DateType 1 clears both dates; 2 or 3 normalises the production date
                            // to yyyy-MM-dd (today when empty) and derives a missing end date by
                            // adding ValidDays. Other types keep the dates as sent. An unparsable
                            // date throws into the outer catch.
                            item.BatchNumber = string.IsNullOrEmpty(item.BatchNumber) ? "" : item.BatchNumber;
                            int? dateType = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsID == item.GoodsID).Select(a => a.DateType).First();
                            if (dateType == 1)
                            {
                                item.ProductDate = "";
                                item.EndDate = "";
                            }
                            if (dateType == 2 || dateType == 3)
                            {
                                item.ProductDate = !string.IsNullOrEmpty(item.ProductDate) ? DateTime.Parse(item.ProductDate).ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
                                if (string.IsNullOrEmpty(item.EndDate))
                                {
                                    int? validDate = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsID == item.GoodsID).Select(a => a.ValidDays).First();
                                    // A production date plus ValidDays 30 gives an end date 30
                                    // days later; a null ValidDays converts to 0, making the end
                                    // date equal to the production date.
                                    item.EndDate = DateTime.Parse(item.ProductDate).AddDays(Convert.ToInt32(validDate)).ToString("yyyy-MM-dd");
                                }
                            }




                            LogHelper.Default.WriteInfo("验证赠品");
                            // A null gift flag is an error; Gift 1 zeroes every price and amount,
                            // and any other value runs the full price and amount checks.
                            if (item.Gift == null)
                            {
                                errorMsgBuilder.Append("赠品状态不能为空;");
                            }
                            else
                            {
                                if (item.Gift == 1)
                                {
                                    item.Price = 0;
                                    item.DiscPrice = 0;
                                    item.TaxPrice = 0;
                                    item.GoodsCostTotal = 0;
                                    item.Total = decimal.Parse(0.ToString("N2"));
                                    item.DiscTotal = decimal.Parse(0.ToString("N2"));
                                    item.TaxTotal = decimal.Parse(0.ToString("N2"));
                                    item.Discount = 0;
                                    item.Tax = 0;
                                }
                                else
                                {
                                    // Prices may have at most eight decimal places, as counted by
                                    // ToolHelper.DecimalPlaces.
                                    if (item.Price == null)
                                    {
                                        errorMsgBuilder.Append("单价不能为空;");
                                    }
                                    else if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.Price)) > 8)
                                    {
                                        errorMsgBuilder.Append("单价小数位最多允许8位;");
                                    }



                                    if (item.DiscPrice == null)
                                    {
                                        errorMsgBuilder.Append("折后单价不能为空;");
                                    }
                                    else
                                    {
                                        if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.DiscPrice)) > 8)
                                        {
                                            errorMsgBuilder.Append("折后单价小数位最多允许8位;");
                                        }
                                        // The discounted price is checked only when a discount
                                        // other than 1 is given: Price 10 with Discount 0.9
                                        // expects 9, so 9.3 passes and 9.6 fails the ±0.5 rule.
                                        if (item.Discount != 1)
                                        {
                                            if (item.Discount != null)
                                            {
                                                decimal price = Math.Round(Convert.ToDecimal(item.Price * item.Discount), 6);
                                                decimal difference = Math.Round(Convert.ToDecimal(item.DiscPrice) - price, 1);
                                                if (difference > Convert.ToDecimal(0.5) || difference < Convert.ToDecimal(-0.5))
                                                {
                                                    errorMsgBuilder.Append("单价*折扣与折后单价的差值超过约定的±0.5;");
                                                }
                                            }
                                        }
                                    }


                                    if (item.TaxPrice == null)
                                    {
                                        errorMsgBuilder.Append("含税单价不能为空;");
                                    }
                                    else
                                    {
                                        if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.TaxPrice)) > 8)
                                        {
                                            errorMsgBuilder.Append("含税单价小数位最多允许8位;");
                                        }

                                        // The tax rate is a percentage: DiscPrice 100 with TaxRate
                                        // 13 expects a tax-inclusive price of 113, within ±0.5
                                        // after rounding the difference to one place.
                                        if (item.TaxRate != 0)
                                        {
                                            decimal price = Math.Round(Convert.ToDecimal(item.DiscPrice * (1 + item.TaxRate / 100)), 6);
                                            decimal difference = Math.Round(Convert.ToDecimal(item.TaxPrice) - price, 1);
                                            if (difference > Convert.ToDecimal(0.5) || difference < Convert.ToDecimal(-0.5))
                                            {
                                                errorMsgBuilder.Append("折后单价*（1+税率/100）与含税单价的差值超过约定的±0.5;");
                                            }
                                        }
                                    }


                                    if (item.Total == null)
                                    {
                                        errorMsgBuilder.Append("金额不能为空;");
                                    }
                                    else
                                    {
                                        // The amount is rounded to two places before
                                        // GetDifferences compares it with Qty times Price; a true
                                        // result adds the ±0.5 message.
                                        item.Total = Math.Round(Convert.ToDecimal(item.Total), 2);//转型
                                        if (GetDifferences(item.Total, item.Qty, item.Price))
                                        {
                                            errorMsgBuilder.Append("数量*单价与金额的差值超过约定的±0.5;");
                                        }
                                    }

                                    // An amount must not have the opposite sign to the quantity; a
                                    // zero amount is accepted either way.
                                    if (item.Qty < 0 && item.Total > 0)
                                    {
                                        errorMsgBuilder.Append("数量小于0时,金额不能大于0;");
                                    }
                                    if (item.Qty > 0 && item.Total < 0)
                                    {
                                        errorMsgBuilder.Append("数量大于0时,金额不能小于0;");
                                    }



                                    if (item.DiscTotal == null)
                                    {
                                        errorMsgBuilder.Append("折后金额不能为空;");
                                    }
                                    else
                                    {
                                        // Same rounding and GetDifferences check as the amount,
                                        // using the discounted price.
                                        item.DiscTotal = Math.Round(Convert.ToDecimal(item.DiscTotal), 2);//转型
                                        if (GetDifferences(item.DiscTotal, item.Qty, item.DiscPrice))
                                        {
                                            errorMsgBuilder.Append("数量*折后单价与折后金额的差值超过约定的±0.5;");
                                        }
                                    }

                                    if (item.Qty < 0 && item.DiscTotal > 0)
                                    {
                                        errorMsgBuilder.Append("数量小于0时,折后金额不能大于0;");
                                    }
                                    if (item.Qty > 0 && item.DiscTotal < 0)
                                    {
                                        errorMsgBuilder.Append("数量大于0时,折后金额不能小于0;");
                                    }




                                    if (item.TaxTotal == null)
                                    {
                                        errorMsgBuilder.Append("含税金额不能为空;");
                                    }
                                    else
                                    {
                                        // Same rounding and GetDifferences check again, using the
                                        // tax-inclusive price.
                                        item.TaxTotal = Math.Round(Convert.ToDecimal(item.TaxTotal), 2);//转型
                                        if (GetDifferences(item.TaxTotal, item.Qty, item.TaxPrice))
                                        {
                                            errorMsgBuilder.Append("数量*含税单价与含税金额的差值超过约定的±0.5;");
                                        }
                                    }

                                    if (item.Qty < 0 && item.TaxTotal > 0)
                                    {
                                        errorMsgBuilder.Append("数量小于0时,含税金额不能大于0;");
                                    }
                                    if (item.Qty > 0 && item.TaxTotal < 0)
                                    {
                                        errorMsgBuilder.Append("数量大于0时,含税金额不能小于0;");
                                    }

                                    // A missing discount is set to 1 only after the discount
                                    // check, which skips null discounts.
                                    if (item.Discount == null)  
                                    {
                                        item.Discount = 1;
                                    }


                                    if (item.Tax == null)
                                    {
                                        errorMsgBuilder.Append("税额不能为空;");
                                    }
                                    else
                                    {
                                        // The tax must match TaxTotal minus DiscTotal within ±0.5:
                                        // DiscTotal 100 and TaxTotal 113 expect Tax 13.
                                        item.Tax = Math.Round(Convert.ToDecimal(item.Tax), 2);//转型
                                        decimal decimalSubtraction = Math.Round(Convert.ToDecimal(item.TaxTotal - item.DiscTotal), 2);
                                        decimal mathTool = Math.Round(Convert.ToDecimal(item.Tax - decimalSubtraction), 1);
                                        if (mathTool > Convert.ToDecimal(0.5) || mathTool < Convert.ToDecimal(-0.5))
                                        {
                                            errorMsgBuilder.Append("含税金额减去折后金额与税额相差超过约定的±0.5;");
                                        }
                                    }

                                }
                            }
                            // Whether the secondary-unit quantity is required comes from
                            // toolPublic.GetMustRecordedSubUnit; when not required a null becomes
                            // 0. This applies to gift lines too.
                            if (toolPublic.GetMustRecordedSubUnit())
                            {
                                if (item.DeputyUnitQty == null)
                                {
                                    errorMsgBuilder.Append("副单位数量不能为空;");
                                }
                            }
                            else
                            {
                                item.DeputyUnitQty = item.DeputyUnitQty == null ? 0 : item.DeputyUnitQty;
                            }




                            LogHelper.Default.WriteInfo("验证明细表常规字段");
                            // Cost is the discounted amount plus line freight, so a gift line's
                            // cost is its freight. With DiscTotal 90, Freight 10, Qty 4 and BSQty
                            // 48, cost is 100, InPrice 25 and CostPrice 2.083333.
                            item.GoodsCostTotal = Math.Round(Convert.ToDecimal((item.DiscTotal + item.Freight)), 6);
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            item.InTotal = item.GoodsCostTotal;
                            item.InPrice = Math.Round(Convert.ToDecimal((item.GoodsCostTotal / item.Qty)), 6);
                            item.IsReconciled = false;  
                            item.PriceID = 21;
                            item.InPutPrice = 1;
                            item.VerifyQty = 0;
                            item.ComQty = decimal.Parse(0.ToString("N4"));
                            item.ComTotal = decimal.Parse(0.ToString("N2"));
                            item.CostPrice = Math.Round(Convert.ToDecimal(item.GoodsCostTotal / item.BSQty), 6);
                            item.GoodsNO = "";
                            // Formatting with N4 or N2 and parsing back rounds to four or two
                            // places before the values are stored.
                            item.Qty = decimal.Parse(string.Format("{0:N4}", item.Qty ?? 0));
                            item.BSQty = decimal.Parse(string.Format("{0:N4}", item.BSQty ?? 0));
                            item.DiscTotal = decimal.Parse(string.Format("{0:N2}", item.DiscTotal));
                            item.TaxTotal = decimal.Parse(string.Format("{0:N2}", item.TaxTotal));

                            // The first line with field errors is reported under its goods number
                            // and ends the loop, so its serials are not checked.
                            if (!string.IsNullOrEmpty(errorMsgBuilder.ToString()))
                            {
                                errorMsg.Append($"明细表商品编号【{item.GoodsNo}】:{errorMsgBuilder.ToString()}");
                                break;
                            }


                            LogHelper.Default.WriteInfo("验证销售单序列号");
                            // Serial checks use a fresh builder and report through errorMsg with
                            // continue rather than break, so later lines are still processed.
                            errorMsgBuilder = new StringBuilder();
                            var goods = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsID == item.GoodsID);
                            // Goods not managed by serial must arrive without serials; otherwise a
                            // message is recorded and the serial checks are skipped.
                            if (goods.IsSerial == false)
                            {
                                if (item.PchSerial.Count > 0)
                                {
                                    errorMsgBuilder.Append($"商品编号为【{goods.GoodsNo}】的商品不是序列号商品，不能有序列号;");
                                    errorMsg.Append(errorMsgBuilder.ToString());
                                }
                                continue;
                            }
                            // A serial-managed line needs exactly one serial per base unit, e.g.
                            // BSQty 3 needs three serials.
                            if (item.BSQty != item.PchSerial.Count)
                            {
                                errorMsgBuilder.Append("基本数量与序列号商品的序列号个数不等;");
                                errorMsg.Append(errorMsgBuilder.ToString());
                                continue;
                            }

                            foreach (var pchSerial in item.PchSerial)
                            {
                                // A serial already present with Flag 1 is rejected as already in
                                // stock; an empty serial is rejected as missing.
                                var goodsSerial = sqlContext.db.Queryable<GoodsSerialModel>().With(SqlWith.NoLock).First(a => a.Flag == 1 && a.Serial == pchSerial.Serial);
                                LogHelper.Default.WriteInfo("验证序列号");
                                if (string.IsNullOrEmpty(pchSerial.Serial))
                                {
                                    errorMsgBuilder.Append("当前明细行商品已启用序列号管理，当前序列号不能为空;");
                                }
                                else if (goodsSerial != null)
                                {
                                    errorMsgBuilder.Append($"当前所传入的序列号【{pchSerial.Serial}】，序列号库里已经处于在库状态，不能再次入库，请确认仓库、货位、商品维度是否准确;");
                                }
                                LogHelper.Default.WriteInfo("验证成本单价");
                                // Each serial takes the line's computed cost price, so CostPrice
                                // must be set before this loop.
                                pchSerial.CostPrice = item.CostPrice;
                                LogHelper.Default.WriteInfo("处理备注");
                                pchSerial.Remark = string.IsNullOrEmpty(pchSerial.Remark) ? "" : pchSerial.Remark;
                                if (errorMsgBuilder.ToString() != "")
                                {
                                    errorMsg.Append($"入库单序列号【{pchSerial.Serial}】:{errorMsgBuilder.ToString()}");
                                }
                            }
                        }
                    }




                    LogHelper.Default.WriteInfo("验证折前金额");
                    // The pre-discount total must equal the exact sum of the line amounts after
                    // their two-place rounding; gift lines contribute 0.
                    if (pchBillModel.BTDTotal == null)
                    {
                        headerMsg.Append("折前金额不能为空;");
                    }
                    else
                    {
                        decimal? btdTotal = (decimal?)pchBillModel.pchDetail.Sum(a => a.Total);
                        if (pchBillModel.BTDTotal != btdTotal)
                        {
                            headerMsg.Append("折前金额合计与明细表的折前金额合计不一致;");
                        }
                    }





                    LogHelper.Default.WriteInfo("验证合计金额");
                    // The bill total is compared with the sum of the lines' tax-inclusive amounts,
                    // not their pre-discount amounts.
                    if (pchBillModel.Total == null)
                    {
                        headerMsg.Append("合计金额不能为空;");
                    }
                    else
                    {
                        decimal? totalQty = (decimal?)pchBillModel.pchDetail.Sum(a => a.TaxTotal);
                        if (pchBillModel.Total != totalQty)
                        {
                            headerMsg.Append("折后含税金额合计与明细表的折后含税金额合计不一致;");
                        }

                    }




                    LogHelper.Default.WriteInfo("验证序列号是否重复");
                    // Grouping by serial text finds any value sent more than once, within one line
                    // or across lines.
                    if (allSerial.GroupBy(g => g.Serial).Where(s => s.Count() > 1).ToList().Count > 0)
                    {
                        headerMsg.Append("序列号中存在重复序列号;");
                    }
                    headerMsg.Append(errorMsg);//切勿放置在开头。防止之后需要截取明细行与该行错误提示内容的字符串增加识别难度



                    // Each account row is tagged with bill type 101; the first row with errors is
                    // reported under its resolved account ID (0 when not found) and ends the loop.
                    if (mulAccount.Count > 0)
                    {
                        LogHelper.Default.WriteInfo("验证收款多账户");
                        foreach (MulAccountsModel item in mulAccount)
                        {
                            StringBuilder errorMsgBuilder = new StringBuilder();
                            item.BillTypeID = 101;
                            LogHelper.Default.WriteInfo("验证收款账户");
                            if (string.IsNullOrEmpty(item.FinanceCode))
                            {
                                errorMsgBuilder.Append("收款账户不能为空;");
                            }
                            else
                            {
                                List<int> financeList = sqlContext.db.Queryable<FinanceModel>().With(SqlWith.NoLock).Where(a => a.FinanceNO == item.FinanceCode.Trim()).Select(a => a.FinanceID).ToList();
                                if (financeList.Count == 0)
                                {
                                    item.FinanceID = 0;
                                    errorMsgBuilder.Append("多账户收款账户ID在系统的项目项目表里不存在;");
                                }
                                else
                                {
                                    item.FinanceID = financeList[0];
                                }
                            }


                            LogHelper.Default.WriteInfo("验证各账户收款金额");
                            // Only a resolved account, with an ID above 0, requires a nonzero
                            // amount.
                            if (item.FinanceID > 0)
                            {
                                if (item.Total == null || item.Total == 0)
                                {
                                    errorMsgBuilder.Append("收款账户存在，则必须存在收款金额;");
                                }
                            }
                            if (errorMsgBuilder.ToString() != "")
                            {
                                headerMsg.Append($"收款多账户ID:【{item.FinanceID}】:{errorMsgBuilder}");
                                break;
                            }
                        }
                    }


                    // The attachment check overwrites resultMsg; its failure message joins the
                    // header messages and therefore blocks the save.
                    resultMsg = toolPublic.IsAttachment(pchBillModel.Attachments);
                    if (!resultMsg.Success)
                    {
                        headerMsg.Append(resultMsg.Message);
                    }




                    if (string.IsNullOrEmpty(headerMsg.ToString()))
                    {
                        // Header amounts are rounded to four places (quantity) or two places
                        // (money) just before the insert.
                        pchBillModel.BillQty = decimal.Parse(string.Format("{0:N4}", pchBillModel.BillQty));
                        pchBillModel.BTDTotal = decimal.Parse(string.Format("{0:N2}", pchBillModel.BTDTotal));
                        pchBillModel.Total = decimal.Parse(string.Format("{0:N2}", pchBillModel.Total));
                        pchBillModel.Privilege = decimal.Parse(string.Format("{0:N2}", pchBillModel.Privilege));
                        pchBillModel.PayRecTotal = decimal.Parse(string.Format("{0:N2}", pchBillModel.PayRecTotal));
                        pchBillModel.FreightTotal = decimal.Parse(string.Format("{0:N2}", pchBillModel.FreightTotal));
                        pchBillModel.Freight = decimal.Parse(string.Format("{0:N2}", pchBillModel.Freight));
                        pchBillModel.BeforeAPTotal = decimal.Parse(string.Format("{0:N2}", pchBillModel.BeforeAPTotal));
                        // The header, index, details, serials, attachments and account rows are
                        // inserted in one transaction; an exception inside it reaches the outer
                        // catch, which rolls back.
                        sqlContext.db.BeginTran();
                        // ExecuteReturnIdentity returns the new row's identity, which becomes the
                        // key for every dependent insert below.
                        billNo = sqlContext.db.Insertable<PchBillModel>(pchBillModel).ExecuteReturnIdentity();
                        if (billNo > 0)
                        {
                            pchBillModel.BillNo = billNo;
                            //保存单据索引
                            if (pchBillModel.IndexDefined != null)
                            {
                                // The optional index record is tied to the new bill with bill type
                                // 101.
                                pchBillModel.IndexDefined.BillNo = billNo;
                                pchBillModel.IndexDefined.BillType = 101;
                                sqlContext.db.Insertable<BillIndexDefinedModel>(pchBillModel.IndexDefined).ExecuteCommand();
                            }
                            //保存单据商品明细表和序列号
                            toolPublic.SaveDeteilAndSerial<PchSerialModel>(pchBillModel.pchDetail, billNo, 101, "PchSerial");


                            if (pchBillModel.Attachments != null)
                            {
                                pchBillModel.Attachments.ForEach(a =>
                                {
                                    a.BillNo = billNo;
                                    a.BillType = 101;
                                    a.AttachmentTime = DateTime.Now;
                                    // Attachment content arrives as base64 text; invalid base64
                                    // throws a FormatException, which rolls back the whole save
                                    // through the outer catch.
                                    a.AttachmentData = Convert.FromBase64String(a.AttachmentBase);
                                });
                                sqlContext.db.Insertable<AttachmentModel>(pchBillModel.Attachments).ExecuteCommand();
                            }

                            // Account rows receive the new bill number; the insert runs whether or
                            // not the list has entries.
                            mulAccount.ForEach(a =>
                            {
                                a.BillNo = billNo;
                            });
                            //保存收款多账户
                            sqlContext.db.Insertable<MulAccountsModel>(mulAccount).ExecuteCommand();
                        }
                        sqlContext.db.CommitTran();
                        resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
                    }
                    else
                    {
                        // On validation failure the collected messages, header first and then
                        // detail, are returned and nothing is written.
                        resultMsg = ToolHelper.GetResultMsg("主表:", headerMsg);
                    }
                }
                // Posting or audit submission runs only after a successful save; any other
                // IsPosting value returns the save result unchanged.
                if (resultMsg.Success)
                {
                    if (paymentAmounts == 1)
                    {
                        headerMsg.Append("执行过账;");
                        try
                        {
                            // Posting receives the creator, the new bill number and bill type 101;
                            // an exception becomes a failure result instead of reaching the outer
                            // catch.
                            resultMsg = toolPublic.SavePostMsg(pchBillModel.Creator, billNo, 101);
                        }
                        catch (Exception ex)
                        {
                            resultMsg = ToolHelper.GetResultMsg("过账失败:" + ex.Message, none);
                            sqlContext.db.RollbackTran();
                        }
                    }
                    else if (paymentAmounts == 2)
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            string auditStatus = "";
                            // Audit submission passes the saved bill, its payment total, bill type
                            // 101, the NotAudit status and the header and detail table names. True
                            // returns the audit message and false the plain save message; in both
                            // cases the bill stays saved.
                            if (toolAudit.Post(pchBillModel, pchBillModel.PayRecTotal, 101, (int)StockAuditStatus.NotAudit, "PD_PchBill", "PD_PchDetail", ref auditStatus))
                            {
                                resultMsg = ToolHelper.GetResultMsg("", auditSuccess);
                            }
                            else
                            {
                                resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
                            }

                        }
                        catch (Exception ex)
                        {
                            // A failed submission is reported, but the saved bill is left in place
                            // because no rollback runs here.
                            resultMsg = ToolHelper.GetResultMsg("提交审核失败:" + ex.Message, none);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unhandled exception during validation or saving rolls back the transaction
                // and returns the exception message with Success false.
                sqlContext.db.RollbackTran();
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = ex.Message;
            }
            // Set last so that success, failure and exception results all carry the bill number.
            resultMsg.Data = billNo;
            return resultMsg;
        }
        #endregion
    }
}
