/*
 * Accepts a purchase-order payload posted to the web API, checks its header and detail lines
 * against master data and system settings, and inserts the bill, its index record, details and
 * attachments in one database transaction. Header codes are resolved to IDs, and header totals
 * must match the sums of the detail lines. Each detail line is defaulted, cross-checked for unit
 * conversion and price and amount arithmetic within ±0.5, and rounded to fixed precision. All
 * errors are collected as text, and the insert runs only when none were found. When IsPosting is 2
 * and the save succeeded, the saved bill is passed to ToolAudit.Post for auditing.
 */
using JalleDex.Common;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.PD;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;

namespace JalleDex.Controllers.PurChase
{
    public partial class PurChaseController : MasterController
    {

        #region 采购订单单据新增

        /// <summary>
        /// 采购订单单据新增
        /// </summary>
        [HttpPost]
        public ResultMsg PchOrdBillAdd(dynamic data)
        {

            // The value 1 serves as the neutral discount and as the "1 +" term of the
            // tax-inclusive price formula. A line whose Discount equals it skips the
            // discounted-price check, and a null Discount is later defaulted to it.
            int intSelect = 1;
            // Divisor 100 that turns the tax rate into a fraction in the tax-inclusive price
            // check.
            int dateSelect = 100;
            // Collects every header error and the errors of at most one detail line as
            // semicolon-terminated text. The bill is inserted only if this stays empty; otherwise
            // its text becomes the failure message.
            StringBuilder messageInfo = new StringBuilder();

            // Identity of the inserted header row. It stays 0 unless the insert runs, and it is
            // returned in result.Data on every path, including failures.
            int billNO = 0;

            // Later replaced by the attachment check, the save outcome or the audit outcome. If
            // the payload carries no pchOrdBill, it is returned as constructed here.
            ResultMsg result = new ResultMsg();

            // Used only in the save-and-audit step after the insert.
            ToolAudit tool = new ToolAudit();
            // Any exception during validation or insertion lands in the outer catch, which rolls
            // back the transaction and returns the exception message.
            try
            {
                // Declares the anonymous type up front so the variable can be reassigned below. C#
                // gives anonymous objects with the same property names and types, in the same
                // order, one shared type, and that is what lets the later assignment compile.
                var thisData = new
                {
                    pchOrdBill = new PchOrdBillModel()
                };

                LogHelper.Default.WriteInfo("开始执行采购订单插入");
                // Logs the raw incoming payload as JSON before any validation runs.
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                //操作类型
                int type = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);
                // The line above stores IsPosting in type, with 0 when it is absent; only the
                // value 2 triggers the audit step. Here the dynamic pchOrdBill is round-tripped
                // through JSON into a typed PchOrdBillModel. The header and details are validated
                // and mutated in place on this object, which is then what gets inserted.
                thisData = new
                {
                    pchOrdBill = (PchOrdBillModel)JsonConvert.DeserializeObject<PchOrdBillModel>(JsonConvert.SerializeObject(data.data.pchOrdBill))
                };
                // When the payload has no pchOrdBill, validation and insert are skipped entirely
                // and nothing is written.
                if (thisData.pchOrdBill != null)
                {
                    LogHelper.Default.WriteInfo("验证单据编号");
                    // The bill code must be present and not already used by an existing
                    // purchase-order row. The existence query runs only when a code is given.
                    if (string.IsNullOrEmpty(thisData.pchOrdBill.BillCode))
                    {
                        messageInfo.Append("单据编号不能为空;");
                    }
                    else if (sqlContext.db.Queryable<PchOrdBillModel>().With(SqlWith.NoLock).Where(a => a.BillCode == thisData.pchOrdBill.BillCode).Any())
                    {
                        messageInfo.Append("单据编号已存在;");
                    }

                    // BillDate is required, and it is later copied onto every detail line.
                    if (!thisData.pchOrdBill.BillDate.HasValue)
                    {
                        messageInfo.Append("单据日期不能为空;");
                    }

                    // A missing delivery date is not an error; it is filled with the current time.
                    if (!thisData.pchOrdBill.DlvDate.HasValue)
                    {
                        thisData.pchOrdBill.DlvDate = DateTime.Now;
                    }

                    //验证往来单位

                    if (string.IsNullOrEmpty(thisData.pchOrdBill.BTypeCode))
                    {
                        messageInfo.Append("往来单位不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证往来单位");
                        // The code is trimmed and resolved to an ID stored on the model, or a "not
                        // found" message is added. Department, handler and warehouse follow the
                        // same pattern.
                        BtypeModel btype = sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).First(a => a.BTypeCode == thisData.pchOrdBill.BTypeCode.Trim());
                        if (btype == null)
                        {
                            messageInfo.Append("系统不存在当前往来单位;");
                        }
                        else
                        {
                            thisData.pchOrdBill.BTypeID = btype.BTypeID;
                        }
                    }

                    //验证部门

                    if (string.IsNullOrEmpty(thisData.pchOrdBill.DeptCode))
                    {
                        messageInfo.Append("部门不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证部门");
                        DeptModel dept = sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == thisData.pchOrdBill.DeptCode.Trim());
                        if (dept == null)
                        {
                            messageInfo.Append("系统不存在当前部门;");
                        }
                        else
                        {
                            thisData.pchOrdBill.DeptID = dept.DeptID;
                        }
                    }

                    //验证经手人
                    if (string.IsNullOrEmpty(thisData.pchOrdBill.ElyCode))
                    {
                        messageInfo.Append("经手人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证经手人名称");
                        EmployeeModel ely = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == thisData.pchOrdBill.ElyCode.Trim());
                        if (ely == null)
                        {
                            messageInfo.Append("系统不存在当前职员;");
                        }
                        else
                        {
                            thisData.pchOrdBill.ElyID = ely.ElyID;
                        }
                    }

                    //验证仓库


                    if (string.IsNullOrEmpty(thisData.pchOrdBill.WhsNO))
                    {
                        messageInfo.Append("采购订单仓库不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证采购订单仓库");
                        // Unlike the other lookups, an unknown warehouse code also resets WhsID to
                        // 0. Detail lines without their own warehouse later inherit that value.
                        WhsModel whs = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).First(a => a.WhsNO == thisData.pchOrdBill.WhsNO.Trim());
                        if (whs == null)
                        {
                            messageInfo.Append("系统不存在当前采购订单仓库;");
                            thisData.pchOrdBill.WhsID = 0;
                        }
                        else
                        {
                            thisData.pchOrdBill.WhsID = whs.WhsID;
                        }
                    }

                    //验证数量合计
                    if (thisData.pchOrdBill.BillQty == null || thisData.pchOrdBill.BillQty == 0)
                    {
                        messageInfo.Append("数量合计不能为空或为0;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证数量合计");
                        // Sum over the nullable Qty skips null entries and returns 0 for an empty
                        // list, so .Value does not fail there. For example, lines with Qty 2 and 3
                        // require BillQty 5. Because a zero BillQty is rejected above, a bill
                        // whose lines sum to 0 cannot pass.
                        decimal QtyTotal = thisData.pchOrdBill.pchOrdDetail.Sum(a => a.Qty).Value;
                        if (thisData.pchOrdBill.BillQty != QtyTotal)
                        {
                            messageInfo.Append("数量合计与明细表数量合计不一致;");
                        }
                    }
                    //验证折前含税金额合计
                    if (thisData.pchOrdBill.BTDTotal == null)
                    {
                        messageInfo.Append("折前金额不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证折前金额");
                        // BTDTotal must equal the sum of detail Total. Unlike the quantity, a zero
                        // value is accepted here.
                        decimal TotalTotal = thisData.pchOrdBill.pchOrdDetail.Sum(a => a.Total).Value;
                        if (thisData.pchOrdBill.BTDTotal != TotalTotal)
                        {
                            messageInfo.Append("折前金额合计与明细表折前金额合计不一致;");
                        }
                    }


                    if (thisData.pchOrdBill.Total == null)
                    {
                        messageInfo.Append("合计金额不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证合计金额");
                        // Header Total is compared with the sum of detail TaxTotal, not detail
                        // Total. All three sums use the detail values as sent, before the per-line
                        // rounding below, so a line carrying more than two decimals is compared
                        // unrounded here.
                        decimal TaxTotalTotal = thisData.pchOrdBill.pchOrdDetail.Sum(a => a.TaxTotal).Value;
                        if (thisData.pchOrdBill.Total != TaxTotalTotal)
                        {
                            messageInfo.Append("合计金额合计与明细表折后含税金额合计不一致;");
                        }
                    }


                    if (string.IsNullOrEmpty(thisData.pchOrdBill.CreatorNo))
                    {
                        messageInfo.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // The creator must be an employee who also has an operator record (inner
                        // join on ElyID). The first match's ElyID becomes Creator.
                        List<EmployeeModel> employee = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(
                                JoinType.Inner, em.ElyID == om.ElyID)).With(SqlWith.NoLock).Where((em, om) => em.ElyCode == thisData.pchOrdBill.CreatorNo.Trim()).ToList();
                        if (employee.Count <= 0)
                        {
                            messageInfo.Append("制单人不存在;");
                        }
                        else
                        {
                            thisData.pchOrdBill.Creator = employee[0].ElyID;
                        }
                    }

                    LogHelper.Default.WriteInfo("常规字段赋值");
                    // These defaults are applied whatever the validation outcome. Empty Summary
                    // and Description become "", IsDraft becomes false and AuditStatus 0 when
                    // absent, and Stt and StopTag are forced to 0.
                    thisData.pchOrdBill.CreateTime = DateTime.Now;
                    thisData.pchOrdBill.Summary = string.IsNullOrEmpty(thisData.pchOrdBill.Summary) ? "" : thisData.pchOrdBill.Summary;
                    thisData.pchOrdBill.Description = string.IsNullOrEmpty(thisData.pchOrdBill.Description) ? "" : thisData.pchOrdBill.Description;
                    thisData.pchOrdBill.IsDraft = !thisData.pchOrdBill.IsDraft.HasValue ? false : thisData.pchOrdBill.IsDraft;
                    thisData.pchOrdBill.AuditStatus = !thisData.pchOrdBill.AuditStatus.HasValue ? 0 : thisData.pchOrdBill.AuditStatus;
                    thisData.pchOrdBill.Stt = 0;
                    thisData.pchOrdBill.StopTag = 0;



                    // Each detail line gets its own error builder, and missing optional values are
                    // defaulted on the item itself. The later SaveDeteil call therefore stores the
                    // normalised values.
                    if (thisData.pchOrdBill.pchOrdDetail.Count > 0)
                    {
                        LogHelper.Default.WriteInfo("验证采购订单明细");
                        foreach (var item in thisData.pchOrdBill.pchOrdDetail)
                        {
                            // Holds errors for this line only. If it is non-empty at the end of
                            // the iteration, the text is prefixed with the line's GoodsNo and the
                            // loop stops, so at most one bad line is reported per request.
                            StringBuilder isErrMsg = new StringBuilder();

                            LogHelper.Default.WriteInfo("验证商品ID");
                            if (item.GoodsNo == null)
                            {
                                isErrMsg.Append("商品ID不能为空;");
                            }
                            else
                            {
                                // Resolves GoodsNo to GoodsID. A null or 0 result counts as
                                // unknown goods, and GoodsID is then left as sent.
                                long? goodsID = sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.GoodsID).First();
                                if (goodsID == null || goodsID == 0)
                                {
                                    isErrMsg.Append("商品不存在;");
                                }
                                else
                                {
                                    item.GoodsID = goodsID;
                                }
                            }

                            LogHelper.Default.WriteInfo("验证属性");
                            // Missing property IDs default to 0 before the PropertyM setting is
                            // read.
                            if (!item.Ppt1ID.HasValue)
                            {
                                item.Ppt1ID = 0;
                            }
                            if (!item.Ppt2ID.HasValue)
                            {
                                item.Ppt2ID = 0;
                            }
                            // PropertyM is read for every line. A missing row or 0 clears both
                            // property IDs, 1 enforces them against the goods' property group, and
                            // any other value leaves them as sent.
                            SysCfgModel sys = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "PropertyM");
                            if (sys == null || sys.CfgValue == 0)
                            {
                                item.Ppt1ID = 0;
                                item.Ppt2ID = 0;
                            }
                            else if (sys.CfgValue == 1)
                            {
                                // A goods with PptGroupID 0 has no property group, so any positive
                                // property ID on the line is an error, while zeros pass.
                                int pptGroupID = Convert.ToInt32(sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First());
                                if (pptGroupID == 0)
                                {
                                    if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                    {
                                        isErrMsg.Append("当前商品未启用属性管理;");
                                    }
                                }
                                else
                                {
                                    // Otherwise the line's Ppt1ID and Ppt2ID must both equal the
                                    // pair held by the goods' property group. For example, a group
                                    // with (3, 7) accepts only 3 and 7, so a line sent with 3 and
                                    // 0 fails. A goods whose group row is not found also fails.
                                    var pptGroup = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>((gp, gm) => new JoinQueryInfos(
                                     JoinType.Inner, gp.PptGroupID == gm.PptGroupID)).With(SqlWith.NoLock).Where((gp, gm) => gm.GoodsNo == item.GoodsNo).Select((gp, gm) => new
                                     {
                                         gp.Ppt1ID,
                                         gp.Ppt2ID
                                     }).First();
                                    if (pptGroup != null)
                                    {
                                        if (item.Ppt1ID != pptGroup.Ppt1ID || item.Ppt2ID != pptGroup.Ppt2ID)
                                        {
                                            isErrMsg.Append("属性值不存在;");
                                        }
                                    }
                                    else
                                    {
                                        isErrMsg.Append("属性值不存在;");
                                    }
                                }
                            }

                            //验证仓库

                            LogHelper.Default.WriteInfo("验证仓库");
                            // A line without its own warehouse code inherits the header's WhsID
                            // without further checks.
                            if (string.IsNullOrEmpty(item.WhsNO))
                            {
                                item.WhsID = thisData.pchOrdBill.WhsID;
                            }
                            else
                            {
                                // The line's warehouse code is resolved to an ID and assigned
                                // without a not-found check at this point. The SS_BillMultiWhsSet
                                // row for bill type 100 then decides whether line and header
                                // warehouses may differ.
                                int WhsID = sqlContext.db.Queryable<WhsModel>().Where(a => a.WhsNO == item.WhsNO.Trim()).Select(a => a.WhsID).First();
                                object objMultiWhs = sqlContext.db.Ado.GetScalar(@"select IsUseMultiWhs from SS_BillMultiWhsSet(NOLOCK) where billtypeid=100");
                                item.WhsID = WhsID;

                                // With multi-warehouse enabled, a line warehouse that differs from
                                // the header's is checked for existence by its code. One equal to
                                // the header's passes directly.
                                if (Convert.ToInt32(objMultiWhs) == 1)//启用多仓库业务
                                {
                                    if (item.WhsID != thisData.pchOrdBill.WhsID)
                                    {
                                        if (sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.WhsNO.Trim()).ToList().Count == 0)
                                        {
                                            isErrMsg.Append("仓库不存在;");
                                        }
                                    }
                                }
                                else//否则明细上的仓库应跟主表的仓库一致
                                {
                                    // With multi-warehouse disabled, the resolved line warehouse
                                    // must equal the header's WhsID.
                                    if (item.WhsID != thisData.pchOrdBill.WhsID)
                                    {
                                        isErrMsg.Append("采购订单未启用多仓库业务，明细仓库必须与主表仓库一致;");
                                    }
                                }
                            }
                            //验证货位

                            LogHelper.Default.WriteInfo("验证货位");
                            // Defaults the bin to the line warehouse's bin of type 1. The HasWhsPt
                            // setting below may replace it.
                            int WhsPtID = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtType == 1 && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                            item.WhsPtID = Convert.ToInt32(WhsPtID);
                            SysCfgModel syscfg = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "HasWhsPt");
                            // When HasWhsPt is 1 and a bin code is sent, the bin must belong to
                            // the line's warehouse, and a lookup result of 0 is reported as a
                            // mismatch. With the setting off, any sent bin code is ignored and the
                            // default bin stays.
                            if (syscfg != null && syscfg.CfgValue == 1 && !string.IsNullOrEmpty(item.WhsPtNO))
                            {
                                int wPtID = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtNO == item.WhsPtNO.Trim() && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                                if (Convert.ToInt32(wPtID) == 0)
                                {
                                    isErrMsg.Append("货位与仓库不匹配;");
                                }
                                else
                                {
                                    item.WhsPtID = Convert.ToInt32(wPtID);
                                }
                            }

                            //验证单位和换算关系

                            LogHelper.Default.WriteInfo("验证单位及单位换算关系");
                            // Price rows for this goods and unit are queried before UnitID is
                            // defaulted. A line without UnitID therefore gets unit 1 and skips the
                            // "unit does not exist" check.
                            List<GoodsPriceModel> goodsPrice = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) => new JoinQueryInfos(
                            JoinType.Inner, gp.GoodsID == gm.GoodsID)).With(SqlWith.NoLock).Where((gp, gm) => gp.UnitID == item.UnitID && gm.GoodsNo == item.GoodsNo).ToList();
                            if (!item.UnitID.HasValue)
                            {
                                item.UnitID = 1;
                            }
                            else if (goodsPrice.Count == 0)
                            {
                                isErrMsg.Append("单位不存在;");
                            }
                            LogHelper.Default.WriteInfo("验证单位换算关系");
                            // Unit 1 is the base unit with factor 1. Units 2 and 3 take the factor
                            // from the first matching price row, or keep the sent value if there
                            // is none. Other unit IDs also keep the sent factor.
                            if (item.UnitID == 1) //商品基本单位对应的换算关系恒为1
                            {
                                item.Convfactor = 1;
                            }
                            else if (item.UnitID == 2 || item.UnitID == 3)
                            {
                                if (goodsPrice.Count > 0)
                                {
                                    item.Convfactor = Convert.ToDecimal(goodsPrice[0].Convfactor);
                                }
                            }

                            LogHelper.Default.WriteInfo("获取商品价格体系信息");
                            // GoodsID falls back to 0 when it could not be resolved, so the
                            // price-row lookup finds nothing and the barcode is left empty.
                            int goodId = item.GoodsID == null ? 0 : Convert.ToInt32(item.GoodsID);
                            GoodsPriceModel goodprice = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) => new JoinQueryInfos(
                            JoinType.Inner, gp.GoodsID == gm.GoodsID)).With(SqlWith.NoLock).Where((gp, gm) => gp.GoodsID == goodId && gp.UnitID == item.UnitID).First();

                            LogHelper.Default.WriteInfo("验证条码");
                            // The barcode comes from the goods' price row for the line's unit, or
                            // is empty.
                            if (goodprice != null)
                            {
                                item.BarCode = goodprice.BarCode;
                            }
                            else
                            {
                                item.BarCode = "";
                            }

                            LogHelper.Default.WriteInfo("验证数量");
                            // Qty must be non-zero and is rounded to 4 decimals before the
                            // base-quantity check uses it.
                            if (item.Qty == null || item.Qty == 0)
                            {
                                isErrMsg.Append("数量不能为空或0;");
                            }
                            else
                            {
                                item.Qty = Math.Round(Convert.ToDecimal(item.Qty), 4);
                            }

                            LogHelper.Default.WriteInfo("验证基本单位数量");
                            if (item.BSQty == null || item.BSQty == 0)
                            {
                                isErrMsg.Append("基本数量不能为空或为0;");
                            }
                            else
                            {
                                // When the factor is not 1, BSQty must equal Qty × Convfactor
                                // within ±0.5 after the gap is rounded to one decimal. For
                                // example, Qty 2 with factor 12 gives 24, so BSQty 24.4 passes and
                                // BSQty 25 fails with a gap of 1.0. A factor of 1 skips the check
                                // entirely.
                                if (item.Convfactor != 1)//当商品中设置的多计量单位为1时，单据中不显示换算率，所见的单据中的换算率为1，则不判断
                                {
                                    decimal reductValue = Math.Round(Convert.ToDecimal(item.Qty * item.Convfactor), 6);
                                    decimal bsqtyjz = Math.Round(Convert.ToDecimal(item.BSQty) - reductValue, 1);
                                    if (bsqtyjz > Convert.ToDecimal(0.5) || bsqtyjz < Convert.ToDecimal(-0.5))
                                    {
                                        isErrMsg.Append("单位换算关系≠1时，基本单位数量必须等于数量*单位换算关系;");
                                    }
                                }
                            }

                            LogHelper.Default.WriteInfo("验证税率");
                            // A null tax rate becomes 0. That later skips both the tax-inclusive
                            // price check and the non-zero tax rule.
                            if (item.TaxRate == null)
                            {
                                item.TaxRate = 0;
                            }

                            LogHelper.Default.WriteInfo("验证赠品");
                            // Gift is required. A value of 1 zeroes every price and amount field
                            // and skips all price checks; any other value goes through full price
                            // validation.
                            if (!item.Gift.HasValue)
                            {
                                isErrMsg.Append("赠品状态不能为空;");
                            }
                            else if (item.Gift == 1)  //选择赠品时，将价格、折扣等相关字段均清零
                            {
                                LogHelper.Default.WriteInfo("进入赠品验证");
                                item.Price = 0;        //单价
                                item.DiscPrice = 0;    //折后单价
                                item.TaxPrice = 0;     //含税单价
                                item.Total = 0;        //金额
                                item.DiscTotal = 0;    //折后金额
                                item.TaxTotal = 0;     //含税金额
                                item.Discount = 0;     //折扣
                                item.Tax = 0;          //税额
                            }
                            else
                            {
                                #region 基本单价校验
                                LogHelper.Default.WriteInfo("进入非赠品验证");
                                LogHelper.Default.WriteInfo("验证单价");
                                // Each unit price must be present and carry at most 8 decimals,
                                // the same precision the later N8 normalisation keeps.
                                if (item.Price == null)
                                {
                                    isErrMsg.Append("单价不能为空;");
                                }
                                else if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.Price)) > 8)
                                {
                                    isErrMsg.Append("单价小数位最多允许8位;");
                                }

                                LogHelper.Default.WriteInfo("验证折后单价");
                                if (item.DiscPrice == null)
                                {
                                    isErrMsg.Append("折后单价不能为空;");
                                }
                                else
                                {
                                    if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.DiscPrice)) > 8)
                                    {
                                        isErrMsg.Append("折后单价小数位最多允许8位;");
                                    }
                                    // Price × Discount must match DiscPrice within ±0.5 after the
                                    // gap is rounded to one decimal. For example, Price 10 and
                                    // Discount 0.9 give 9, so DiscPrice 9.3 passes and 9.6 fails.
                                    // A Discount of 1 or null skips the check, and null is only
                                    // defaulted to 1 further down.
                                    if (item.Discount != intSelect)
                                    {
                                        if (item.Discount != null)
                                        {
                                            decimal reductValue = Math.Round(Convert.ToDecimal(item.Price * item.Discount), 6);
                                            decimal dJz = Math.Round(Convert.ToDecimal(item.DiscPrice) - reductValue, 1);
                                            if (dJz > Convert.ToDecimal(0.5) || dJz < Convert.ToDecimal(-0.5))
                                            {
                                                isErrMsg.Append("单价*折扣与折后单价的差值超过约定的±0.5;");
                                            }
                                        }
                                    }
                                }

                                LogHelper.Default.WriteInfo("验证含税单价");
                                if (item.TaxPrice == null)
                                {
                                    isErrMsg.Append("含税单价不能为空;");
                                }
                                else
                                {
                                    if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.TaxPrice)) > 8)
                                    {
                                        isErrMsg.Append("含税单价小数位最多允许8位;");
                                    }
                                    // A non-zero tax rate requires TaxPrice to match DiscPrice ×
                                    // (TaxRate / 100 + 1) within the same ±0.5 tolerance. A zero
                                    // rate skips this check.
                                    if (item.TaxRate != 0)
                                    {
                                        decimal reductValue = Math.Round(Convert.ToDecimal(item.DiscPrice * (item.TaxRate / dateSelect + intSelect)), 6);
                                        decimal taxJz = Math.Round(Convert.ToDecimal(item.TaxPrice) - reductValue, 1);
                                        if (taxJz > Convert.ToDecimal(0.5) || taxJz < Convert.ToDecimal(-0.5))
                                        {
                                            isErrMsg.Append("折后单价*（1+税率/100）与含税单价的差值超过约定的±0.5;");
                                        }
                                    }

                                }
                                LogHelper.Default.WriteInfo("验证金额");
                                if (item.Total == null)
                                {
                                    isErrMsg.Append("金额不能为空;");
                                }
                                else
                                {
                                    // Amounts are rounded to 2 decimals before they are compared.
                                    // A true result from GetDifferences, given Total, Qty and
                                    // Price, is reported as exceeding the ±0.5 tolerance.
                                    item.Total = Math.Round(Convert.ToDecimal(item.Total), 2);
                                    if (GetDifferences(item.Total, item.Qty, item.Price))
                                    {
                                        isErrMsg.Append("数量*单价与金额的差值超过约定的±0.5;");
                                    }
                                }

                                LogHelper.Default.WriteInfo("验证折后金额");
                                if (item.DiscTotal == null)
                                {
                                    isErrMsg.Append("折后金额不能为空;");
                                }
                                else
                                {
                                    item.DiscTotal = Math.Round(Convert.ToDecimal(item.DiscTotal), 2);
                                    // DiscTotal is checked against Qty and DiscPrice in the same
                                    // way.
                                    if (GetDifferences(item.DiscTotal, item.Qty, item.DiscPrice))
                                    {
                                        isErrMsg.Append("数量*折后单价与折后金额的差值超过约定的±0.5;");
                                    }
                                }

                                LogHelper.Default.WriteInfo("验证含税金额");
                                if (item.TaxTotal == null)
                                {
                                    isErrMsg.Append("含税金额不能为空;");
                                }
                                else
                                {
                                    item.TaxTotal = Math.Round(Convert.ToDecimal(item.TaxTotal), 2);
                                    // TaxTotal is checked against Qty and TaxPrice in the same
                                    // way.
                                    if (GetDifferences(item.TaxTotal, item.Qty, item.TaxPrice))
                                    {
                                        isErrMsg.Append("数量*含税单价与含税金额的差值超过约定的±0.5;");
                                    }
                                }

                                LogHelper.Default.WriteInfo("验证折扣");
                                // Discount defaults to 1 only after the discounted-price check has
                                // already run without it.
                                if (item.Discount == null)
                                {
                                    item.Discount = intSelect;
                                }

                                LogHelper.Default.WriteInfo("验证税额");
                                if (item.Tax == null)
                                {
                                    isErrMsg.Append("税额不能为空;");
                                }
                                else
                                {
                                    // A non-zero tax rate demands a non-zero tax amount.
                                    if (item.TaxRate != 0)
                                    {
                                        if (item.Tax == 0)
                                        {
                                            isErrMsg.Append("税率不为0时，税额也不能为0;");
                                        }

                                    }

                                    item.Tax = Math.Round(Convert.ToDecimal(item.Tax), 2);
                                    // Tax must equal TaxTotal − DiscTotal within ±0.5 after the
                                    // gap is rounded to one decimal. For example, TaxTotal 113.00
                                    // and DiscTotal 100.00 give 13.00, so Tax 13.40 passes and Tax
                                    // 13.60 fails. This check runs even when TaxRate is 0.
                                    decimal reductValue = Math.Round(Convert.ToDecimal(item.TaxTotal - item.DiscTotal), 2);
                                    decimal taxJz = Math.Round(Convert.ToDecimal(item.Tax - reductValue), 1);
                                    if (taxJz > Convert.ToDecimal(0.5) || taxJz < Convert.ToDecimal(-0.5))
                                    {
                                        isErrMsg.Append("含税金额减去折后金额与税额相差超过约定的±0.5;");
                                    }
                                }
                                #endregion
                            }

                            //验证副单位

                            if (toolPublic.GetMustRecordedSubUnit())//强制录入副单位
                            {
                                // GetMustRecordedSubUnit decides whether the deputy-unit quantity
                                // is required or defaulted to 0.
                                if (!item.DeputyUnitQty.HasValue)
                                {
                                    isErrMsg.Append("副单位数量不能为空;");
                                }
                            }
                            else  //不强制录入副单位
                            {
                                item.DeputyUnitQty = item.DeputyUnitQty != null ? item.DeputyUnitQty : 0;
                            }

                            LogHelper.Default.WriteInfo("验证明细表常规字段赋值");
                            // These fields are set by the server, not the client. BillDate is
                            // copied from the header, completed quantity and total are zeroed,
                            // status and stop flags are set to 0, GoodsNO (distinct from GoodsNo)
                            // is blanked, and PriceID is fixed at 21.
                            item.BillDate = thisData.pchOrdBill.BillDate;
                            item.ComQty = decimal.Parse(string.Format("{0:N4}", 0));
                            item.ComTotal = decimal.Parse(string.Format("{0:N2}", 0));
                            item.Stt = 0;
                            item.StopTag = 0;
                            item.GoodsNO = "";
                            item.PriceID = 21;
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            // Formatting with N4, N8 or N2 and parsing back rounds each value to
                            // that many decimals; for example, 1.23456 with N4 becomes 1.2346.
                            // Both steps use the current culture, and the default decimal.Parse
                            // style accepts the group separators the N format writes.
                            item.Qty = decimal.Parse(string.Format("{0:N4}", item.Qty ?? 0));
                            item.BSQty = decimal.Parse(string.Format("{0:N4}", item.BSQty ?? 0));
                            item.Price = decimal.Parse(string.Format("{0:N8}", item.Price));
                            item.DiscPrice = decimal.Parse(string.Format("{0:N8}", item.DiscPrice));
                            item.TaxPrice = decimal.Parse(string.Format("{0:N8}", item.TaxPrice));
                            item.Total = decimal.Parse(string.Format("{0:N2}", item.Total));
                            item.DiscTotal = decimal.Parse(string.Format("{0:N2}", item.DiscTotal));
                            item.TaxTotal = decimal.Parse(string.Format("{0:N2}", item.TaxTotal));


                            // The first line with any error ends the loop, so later lines are
                            // neither validated nor normalised. Header errors already collected
                            // stay in messageInfo.
                            if (!string.IsNullOrEmpty(isErrMsg.ToString()))
                            {
                                messageInfo.Append("明细表商品编号【" + item.GoodsNo + "】:" + isErrMsg.ToString());
                                break;
                            }
                        }

                    }
                    //验证附件
                    result = toolPublic.IsAttachment(thisData.pchOrdBill.Attachments);
                    // The attachment check is delegated to IsAttachment. Its result replaces
                    // result, and a failure adds its message to the collected errors.
                    if (!result.Success)
                    {
                        messageInfo.Append(result.Message);
                    }

                    // The insert happens only when no errors were collected. The header quantity
                    // and pre-discount total first get the same format-and-parse rounding as the
                    // lines, to 4 and 2 decimals.
                    if (string.IsNullOrEmpty(messageInfo.ToString()))
                    {
                        LogHelper.Default.WriteInfo("插入主表数据");

                        thisData.pchOrdBill.BillQty = decimal.Parse(string.Format("{0:N4}", thisData.pchOrdBill.BillQty));
                        thisData.pchOrdBill.BTDTotal = decimal.Parse(string.Format("{0:N2}", thisData.pchOrdBill.BTDTotal));
                        // Header, index record, details and attachments are written inside one
                        // transaction. An exception from any of these writes goes to the outer
                        // catch, which rolls the transaction back.
                        sqlContext.db.BeginTran();
                        // ExecuteReturnIdentity returns the new header identity. That value is
                        // then stamped on the header model, the index record, the details and the
                        // attachments.
                        billNO = sqlContext.db.Insertable<PchOrdBillModel>(thisData.pchOrdBill).ExecuteReturnIdentity();
                        if (billNO > 0)
                        {
                            thisData.pchOrdBill.BillNo = billNO;
                            if (thisData.pchOrdBill.IndexDefined != null)
                            {
                                thisData.pchOrdBill.IndexDefined.BillNo = billNO;
                                thisData.pchOrdBill.IndexDefined.BillType = 100;
                                // The index record is stored with the new bill number and bill
                                // type 100.
                                sqlContext.db.Insertable<BillIndexDefinedModel>(thisData.pchOrdBill.IndexDefined).ExecuteCommand();
                            }
                            // Details are saved through toolPublic.SaveDeteil with the same bill
                            // number and bill type.
                            toolPublic.SaveDeteil(thisData.pchOrdBill.pchOrdDetail, billNO, 100);
                            if (thisData.pchOrdBill.Attachments != null)
                            {
                                // Each attachment is linked to the bill, timestamped, and has its
                                // AttachmentBase text decoded from Base64 into AttachmentData.
                                // Invalid Base64 throws, which rolls the whole save back.
                                thisData.pchOrdBill.Attachments.ForEach(a =>
                                {
                                    a.BillNo = billNO;
                                    a.BillType = 100;
                                    a.AttachmentTime = DateTime.Now;
                                    a.AttachmentData = Convert.FromBase64String(a.AttachmentBase);
                                });
                                sqlContext.db.Insertable<AttachmentModel>(thisData.pchOrdBill.Attachments).ExecuteCommand();
                            }
                        }
                        // After the commit, the result reports a successful save.
                        sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", saveSuccess);
                    }
                    else
                    {
                        // On validation failure, the collected text is returned with a
                        // header-error prefix and nothing is written.
                        result = ToolHelper.GetResultMsg("主表错误:", messageInfo);
                    }
                }



                //保存并审核
                if (result.Success && type == 2)
                {
                    // The audit runs only after a successful save and only when IsPosting was 2.
                    // It happens outside the transaction, so a failed audit leaves the saved bill
                    // in place.
                    try
                    {
                        string errInfo = "";
                        // Post receives the saved model with BillNo already set, bill type 100,
                        // NotAudit as the current status, and the header and detail table names. A
                        // false return reports the plain save success rather than an error.
                        if (tool.Post(thisData.pchOrdBill, 0, 100, (int)StockAuditStatus.NotAudit, "PD_PchOrdBill", "PD_PchOrdDetail", ref errInfo))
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
                        // An exception during the audit is reported as a failed submission while
                        // the bill stays saved.
                        result = ToolHelper.GetResultMsg("提交审核失败:" + ex.Message, none);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rollback is attempted for any exception raised during validation or save.
                sqlContext.db.RollbackTran();
                result = ToolHelper.GetResultMsg(ex.Message, none);
            }

            // billNO is returned in Data on every path, and it is 0 when no insert took place.
            result.Data = billNO;
            return result;
        }

        #endregion
    }
}
