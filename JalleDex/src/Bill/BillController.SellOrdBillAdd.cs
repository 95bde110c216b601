/*
 * Validates a sales-order bill sent as JSON, resolves its codes to database IDs, saves the header,
 * its detail lines and its attachments in one transaction, and can then post the bill for audit.
 * Header checks add messages to nullList and detail-line checks add them to sbError. Nothing is
 * inserted unless both are empty after every check has run. The request flag IsPosting decides
 * whether toolAudit.Post runs after a successful save. The returned ResultMsg carries the new
 * header identity in Data, or 0 when no insert took place.
 */
using JalleDex.Common;
using JalleDex.Data;
using JalleDex.Model.PD;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.Token;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.SS;

namespace JalleDex.Controllers.Bill
{
    public partial class BillController : MasterController
    {
        #region 销售订单
        /// <summary>
        /// 销售订单添加
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg SellOrdBillAdd(dynamic data)
        {
            // cessCountQty (1) is the neutral discount and the "1" in the tax factor 1 + TaxRate /
            // cessCountPrice. cessCountPrice (100) turns a percentage rate into a fraction.
            int cessCountQty = 1;
            int cessCountPrice = 100;

            // nullList gathers header errors and sbError gathers detail-line errors. The two are
            // joined before the insert decision, so one response lists both kinds.
            StringBuilder nullList = new StringBuilder();
            StringBuilder sbError = new StringBuilder();
            ResultMsg resultMsg = new ResultMsg();
            // Holds the identity of the inserted header. It stays 0 when validation fails or
            // nothing is inserted, and it is returned in resultMsg.Data.
            int result = 0;
            try
            {
                #region 数据验证

                LogHelper.Default.WriteInfo("开始执行销售订单插入");

                LogHelper.Default.WriteInfo("接收参数:" + Newtonsoft.Json.JsonConvert.SerializeObject(data.data));

                // A missing IsPosting becomes 0. Only the value 2 triggers posting after the save,
                // further down.
                int code = data.data.IsPosting == null ? 0 : System.Convert.ToInt32(data.data.IsPosting);


                // Serializing the dynamic payload and deserializing it again turns the untyped
                // JSON into a typed SellOrdBillModel, with its detail list, index and attachments.
                SellOrdBillModel dtos = Newtonsoft.Json.JsonConvert.DeserializeObject<SellOrdBillModel> (Newtonsoft.Json.JsonConvert.SerializeObject(data.data.sellOrdBill));

                if (dtos != null)
                {
                    
                    LogHelper.Default.WriteInfo("验证单据编号");
                    // WITH(NOLOCK) reads without taking shared locks. A bill code that already
                    // exists in the table is reported, but checking continues so that every error
                    // is collected.
                    if (sqlContext.db.Queryable<SellOrdBillModel>().With("WITH(NOLOCK) ").Where(a => a.BillCode == dtos.BillCode).Any())
                    {
                        nullList.Append("单据编号已存在;");
                    }

                    if (!dtos.BillDate.HasValue)
                    {
                        nullList.Append("单据日期不能为空;");
                    }

                    // A missing delivery date is filled with the current time rather than
                    // rejected, unlike BillDate above.
                    if (!dtos.DlvDate.HasValue)
                    {
                        dtos.DlvDate =DateTime.Now;
                    }

                    if (string.IsNullOrEmpty(dtos.BTypeCode))
                    {
                        nullList.Append("往来单位不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证往来单位");
                        // Codes are trimmed before lookup. A match copies the resolved ID onto the
                        // header, and a miss only records an error. The department, handler and
                        // warehouse lookups below follow the same pattern.
                        BtypeModel bTypeModel = sqlContext.db.Queryable<BtypeModel>().With("WITH(NOLOCK) ").First(a => a.BTypeCode == dtos.BTypeCode.Trim());
                        if (bTypeModel == null)
                        {
                            nullList.Append("系统不存在当前往来单位;");
                        }
                        else
                        {
                            dtos.BTypeID = bTypeModel.BTypeID;
                        }
                    }
                        if (string.IsNullOrEmpty(dtos.DeptCode))
                    {
                        nullList.Append("部门不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证部门");
                        DeptModel deptModel = sqlContext.db.Queryable<DeptModel>().With("WITH(NOLOCK) ").First(a => a.DeptCode == dtos.DeptCode.Trim());
                        if (deptModel == null)
                        {
                            nullList.Append("系统不存在当前部门;");
                        }
                        else
                        {
                            dtos.DeptID = deptModel.DeptID;
                        }
                    }

                    if (string.IsNullOrEmpty(dtos.ElyCode))
                    {
                        nullList.Append("经手人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证经手人名称");
                        EmployeeModel employeeModel = sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").First(a => a.ElyCode == dtos.ElyCode.Trim());
                        if (employeeModel == null)
                        {
                            nullList.Append("系统不存在当前职员;");
                        }
                        else
                        {
                            dtos.ElyID = employeeModel.ElyID;
                        }
                    }

                    if (string.IsNullOrEmpty(dtos.WhsNO))
                    {
                        nullList.Append("销售订单仓库不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证销售订单仓库");
                        WhsModel whsModel = sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").First(a => a.WhsNO == dtos.WhsNO.Trim());
                        if (whsModel == null)
                        {
                            nullList.Append("系统不存在当前销售订单仓库;");
                            // WhsID is set to 0 on a miss. Detail lines without their own
                            // warehouse code inherit this value later.
                            dtos.WhsID = 0;
                        }
                        else
                        {
                            dtos.WhsID =  whsModel.WhsID;
                        }
                    }

                    // A header quantity must be present and non-zero, and must equal the sum of
                    // the detail Qty values exactly. The sum skips null quantities and uses the
                    // values as received, before per-line rounding. Example: lines of 2 and 3.5
                    // sum to 5.5, so BillQty 5.5 passes and 5.50001 fails.
                    if (!dtos.BillQty.HasValue || (dtos.BillQty == 0))
                    {
                        nullList.Append("数量合计不能为空或为0;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证数量合计");
                        decimal? billQty = dtos.sellOrdDetail.Sum(a => a.Qty);
                        if (dtos.BillQty != billQty)
                        {
                            nullList.Append("数量合计与明细表数量合计不一致;");
                        }

                    }

                    

                    if (string.IsNullOrEmpty(dtos.CreatorNo))
                    {
                        nullList.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // The creator must be an employee who also has an operator row, because of
                        // the inner join on ElyID. The first match's ElyID becomes Creator.
                        List<EmployeeModel> employeeModels = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).With("WITH(NOLOCK) ").Where((em, om) => em.ElyCode == dtos.CreatorNo.Trim()).ToList();
                        if (employeeModels.Count <= 0)
                        {
                            nullList.Append("制单人不存在;");
                        }
                        else
                        {
                            dtos.Creator = employeeModels[0].ElyID;
                        }
                    }
                    // Optional text fields are normalised to empty strings and missing flags to
                    // false or 0. Status and stop tags always start at 0 for a new bill.
                    LogHelper.Default.WriteInfo("常规字段赋值");
                    dtos.CreateTime = DateTime.Now;
                    dtos.Summary = string.IsNullOrEmpty(dtos.Summary) ? "" : dtos.Summary;
                    dtos.Description = string.IsNullOrEmpty(dtos.Description) ? "" : dtos.Description;
                    dtos.IsDraft = !dtos.IsDraft.HasValue ? false : dtos.IsDraft;
                    dtos.AuditStatus = !dtos.AuditStatus.HasValue ? 0 : dtos.AuditStatus;
                    dtos.Stt = 0;
                    dtos.StopTag = 0;
                    #region 明细
                    // Each detail line is checked into its own nullListDetail. Lookups write
                    // resolved IDs back onto the line so that SaveDeteil receives them later.
                    if (dtos.sellOrdDetail.Count > 0)
                    {
                        LogHelper.Default.WriteInfo("验证销售订单明细");
                        foreach (var item in dtos.sellOrdDetail)
                        {
                            StringBuilder nullListDetail = new StringBuilder();

                            #region 商品
                            LogHelper.Default.WriteInfo("验证商品ID");
                            // A GoodsNo that is merely empty, not null, still goes on to the
                            // lookup.
                            if (item.GoodsNo == null)
                            {
                                nullListDetail.Append("商品ID不能为空;");
                            }
                            else
                            {
                                // A GoodsNo with no match yields null (GoodsID is nullable), which
                                // is treated as "goods not found", as 0 is.
                                var goodsId = sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ").Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.GoodsID).First();
                                if (goodsId == null || goodsId == 0)
                                {
                                    nullListDetail.Append("商品不存在;");
                                    item.GoodsID = 0;
                                }
                                else
                                {
                                    item.GoodsID = goodsId;
                                }
                            }
                            #endregion
                            #region 商品属性
                            LogHelper.Default.WriteInfo("验证属性");
                            // Missing property IDs default to 0 before the PropertyM setting
                            // decides whether they are kept, cleared or validated.
                            if (!item.Ppt1ID.HasValue)
                            {
                                item.Ppt1ID = 0;
                            }

                            if (!item.Ppt2ID.HasValue)
                            {
                                item.Ppt2ID = 0;
                            }
                                // If PropertyM is missing or 0, both property IDs are cleared. If
                                // it is 1, they are checked against the goods' property group. Any
                                // other value leaves them as sent, with no check.
                                SysCfgModel sysCfgModel = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "PropertyM");
                                if (sysCfgModel == null || sysCfgModel.CfgValue == 0)
                                {
                                    item.Ppt1ID = 0;
                                    item.Ppt2ID = 0;
                                }
                                else if (sysCfgModel.CfgValue == 1)
                                {
                                    // Convert.ToInt32 turns a null PptGroupID, or an unmatched
                                    // GoodsNo, into 0, so such goods count as having no property
                                    // group. Then any non-zero property ID is an error.
                                    if (System.Convert.ToInt32(sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ").Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First()) == 0)
                                    {
                                        if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                        {
                                            nullListDetail.Append("当前商品未启用属性管理;");
                                        }
                                    }
                                    else
                                    {
                                        // The goods' group supplies the single allowed Ppt1ID and
                                        // Ppt2ID pair. If no group row joins, the line is rejected
                                        // as having an unknown property value.
                                        var pptGroup = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.PptGroupID == gm.PptGroupID)).With("WITH(NOLOCK) ").Where((gp, gm) => gm.GoodsNo == item.GoodsNo).Select((gp, gm) => new { gp.Ppt1ID, gp.Ppt2ID }).First();
                                        if (pptGroup != null)
                                        {
                                            // An error is raised when either Ppt1ID or Ppt2ID
                                            // differs from the group's values. Both must match
                                            // to pass.
                                            if (item.Ppt1ID != pptGroup.Ppt1ID || item.Ppt2ID != pptGroup.Ppt2ID)
                                            {
                                                nullListDetail.Append("属性值不存在;");
                                            }
                                        }
                                        else
                                        {
                                            nullListDetail.Append("属性值不存在;");
                                        }
                                    }
                                }

                            #endregion
                            #region 仓库
                            LogHelper.Default.WriteInfo("验证仓库");
                            // A line without its own warehouse code inherits the header WhsID,
                            // which may be 0 if the header warehouse failed to resolve.
                            if (string.IsNullOrEmpty(item.WhsNO))
                            {
                                item.WhsID = dtos.WhsID;
                            }
                            else
                            {
                                // This lookup has no NOLOCK hint, unlike the others. Its result is
                                // stored on the line whether or not a row matched.
                                var whs = (sqlContext.db.Queryable<WhsModel>().Where(a => a.WhsNO == item.WhsNO).Select(a => a.WhsID).First());
                               
                                // Reads the multi-warehouse switch for bill type 200 with raw SQL.
                                // A null result converts to 0, which selects the single-warehouse
                                // branch.
                                var isw = sqlContext.db.Ado.GetScalar("select IsUseMultiWhs from SS_BillMultiWhsSet(NOLOCK) where billtypeid=200");


                                item.WhsID = whs;
                                // In multi-warehouse mode, a line warehouse that differs from the
                                // header only has to exist. In single-warehouse mode, any
                                // difference from the header is an error.
                                if (System.Convert.ToInt32(isw) == 1)
                                {
                                    if (item.WhsID != dtos.WhsID)
                                    {
                                        if (sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").Where(a => a.WhsNO == item.WhsNO).ToList().Count == 0)
                                        {
                                            nullListDetail.Append("仓库不存在;");
                                        }
                                    }
                                }
                                else
                                {
                                    if (item.WhsID != dtos.WhsID)
                                    {
                                        nullListDetail.Append("销售订单未启用多仓库业务，明细仓库必须与主表仓库一致;");
                                    }
                                }
                            }
                            #endregion
                            #region 货位
                            LogHelper.Default.WriteInfo("验证货位");
                            // Every line first gets the warehouse's position of type 1. If the
                            // warehouse has none, the null result converts to 0.
                            var whsPositionModel = sqlContext.db.Queryable<WhsPositionModel>().With("WITH(NOLOCK) ").Where(a => a.WhsPtType == 1 && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                            item.WhsPtID = System.Convert.ToInt32(whsPositionModel);
                            SysCfgModel syss = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "HasWhsPt");
                            // When the HasWhsPt setting is 1 and a position code is given, that
                            // code must belong to the line's warehouse. A match replaces the
                            // default position and a miss (ID 0) is an error. If the setting is
                            // off, any position code sent is ignored.
                            if (syss != null && syss.CfgValue == 1)
                            {
                                if (!string.IsNullOrEmpty(item.WhsPtNO))
                                {
                                    int type = System.Convert.ToInt32(sqlContext.db.Queryable<WhsPositionModel>().With("WITH(NOLOCK) ").Where(a => a.WhsPtNO == item.WhsPtNO && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First());
                                    if (System.Convert.ToInt32(type) == 0)
                                    {
                                        nullListDetail.Append("货位与仓库不匹配;");
                                    }
                                    else
                                    {
                                        item.WhsPtID = System.Convert.ToInt32(type);
                                    }
                                }
                            }
                           
                            #endregion
                            #region 单位及换算
                            LogHelper.Default.WriteInfo("验证单位及单位换算关系");
                            // The price rows are fetched with the UnitID as sent, before the null
                            // default below. So a line with no unit gets unit 1 without the "unit
                            // not found" check.
                            List<GoodsPriceModel> goodsPriceModels = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.GoodsID == gm.GoodsID)).With("WITH(NOLOCK) ").Where((gp, gm) => gp.UnitID == item.UnitID && gm.GoodsNo == item.GoodsNo).ToList();
                            if (item.UnitID == null)
                            {
                                item.UnitID = 1;
                            }
                            else if (goodsPriceModels.Count == 0)
                            {
                                nullListDetail.Append("单位不存在;");
                            }
                            LogHelper.Default.WriteInfo("验证单位换算关系");
                            // Unit 1 always has factor 1. Units 2 and 3 take the factor from the
                            // first matching price row when there is one. Any other unit keeps the
                            // Convfactor sent by the caller.
                            if (item.UnitID == 1)
                            {
                                item.Convfactor = 1;
                            }
                            if (item.UnitID == 2 || item.UnitID == 3)
                            {
                                if (goodsPriceModels.Count > 0)
                                {
                                    item.Convfactor = System.Convert.ToDecimal(goodsPriceModels[0].Convfactor);
                                }
                            }
                            #endregion
                            #region 价格体系
                            LogHelper.Default.WriteInfo("获取商品价格体系信息");
                            // The price row is looked up by the resolved GoodsID and the final
                            // UnitID. It is used only to fill BarCode, which becomes empty when
                            // there is no row.
                            int goodId = item.GoodsID == null ? 0 : Convert.ToInt32(item.GoodsID);
                            GoodsPriceModel goodscpmodel = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.GoodsID == gm.GoodsID)).With("WITH(NOLOCK) ").Where((gp, gm) => gp.GoodsID == (long)goodId && gp.UnitID == item.UnitID).First();
                            #endregion

                            #region 条码
                            LogHelper.Default.WriteInfo("验证条码");
                            if (goodscpmodel != null)
                            {
                                item.BarCode = goodscpmodel.BarCode;
                            }
                            else
                            {
                                item.BarCode = "";
                            }
                            #endregion
                            #region 数量
                            LogHelper.Default.WriteInfo("验证数量");
                            // A quantity must be present and non-zero, and is rounded to 4
                            // decimals. Example: 2.123456 becomes 2.1235.
                            if (!item.Qty.HasValue || (item.Qty == 0))
                            {
                                nullListDetail.Append("数量不能为空;");
                            }
                            else
                            {
                                item.Qty = Math.Round(Convert.ToDecimal(item.Qty), 4);
                            }
                            #endregion
                            #region 基本单位数量
                            LogHelper.Default.WriteInfo("验证基本单位数量");
                            if (!item.BSQty.HasValue || (item.BSQty == 0))
                            {
                                nullListDetail.Append("基本单位数量不能为空或为0;");
                            }
                            else
                            {
                                item.BSQty = Math.Round(Convert.ToDecimal(item.BSQty), 4);
                            }
                            #endregion
                            #region 副单位数量
                            // toolPublic.GetMustRecordedSubUnit decides whether a deputy-unit
                            // quantity is required. When it is not required, a missing value
                            // becomes 0.
                            if (toolPublic.GetMustRecordedSubUnit())
                            {
                                if (!(item.DeputyUnitQty.HasValue))
                                {
                                    nullListDetail.Append("副单位数量不能为空;");
                                }
                            }
                            else
                            {
                                item.DeputyUnitQty = (item.DeputyUnitQty.HasValue ? item.DeputyUnitQty : 0);
                            }
                            #endregion
                            #region 税率
                            LogHelper.Default.WriteInfo("验证税率");
                            // Defaulting TaxRate to 0 here means the tax-price check below is
                            // skipped for lines sent without a rate.
                            if (!item.TaxRate.HasValue)
                            {
                                item.TaxRate = 0;
                            }
                            #endregion
                            #region 单价 
                            LogHelper.Default.WriteInfo("验证赠品");
                            if (!item.Gift.HasValue)
                            {
                                nullListDetail.Append("赠品状态不能为空;");
                            }
                            else
                            {
                                // Gift lines (Gift == 1) have every price, amount, discount and
                                // tax forced to 0. So none of the price and amount checks in the
                                // other branch apply to them.
                                if (item.Gift == 1)
                                {
                                    LogHelper.Default.WriteInfo("进入赠品验证");
                                    item.Price = 0;
                                    item.DiscPrice = 0;
                                    item.TaxPrice = 0;
                                    item.Total = 0;
                                    item.DiscTotal = 0;
                                    item.TaxTotal = 0;
                                    item.Discount =0;
                                    item.Tax = 0;
                                }
                                else
                                {
                                    LogHelper.Default.WriteInfo("进入非赠品验证");
                                    LogHelper.Default.WriteInfo("验证单价");
                                    if (!item.Price.HasValue)
                                    {
                                        nullListDetail.Append("单价不能为空;");
                                    }
                                    else if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.Price)) > 8)
                                    {
                                        nullListDetail.Append("单价小数位最多允许8位;");
                                    }

                                    LogHelper.Default.WriteInfo("验证折后单价");
                                    if (!item.DiscPrice.HasValue)
                                    {
                                        nullListDetail.Append("折后单价不能为空;");
                                    }
                                    else
                                    {
                                        if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.DiscPrice)) > 8)
                                        {
                                            nullListDetail.Append("折后单价小数位最多允许8位;");
                                        }
                                        // The discount comparison runs only when a discount other
                                        // than 1 is supplied. Because the default of 1 is assigned
                                        // later, a missing discount skips the check.
                                        if (item.Discount != cessCountQty || item.Discount == null)
                                        {
                                            if (item.Discount != null)
                                            {
                                                // Price × Discount is rounded to 6 places, and the
                                                // difference from DiscPrice is rounded to 1 place
                                                // before the ±0.5 test. Example: Price 10 and
                                                // Discount 0.9 give 9. DiscPrice 9.3 leaves 0.3 and
                                                // passes, while 9.6 leaves 0.6 and fails.
                                                var dis = Math.Round(Convert.ToDecimal(item.Price * item.Discount), 6);
                                                var discount = Math.Round(Convert.ToDecimal(item.DiscPrice) - dis, 1);
                                                if (discount > Convert.ToDecimal(0.5) || discount < Convert.ToDecimal(-0.5))
                                                {
                                                    nullListDetail.Append("单价*折扣与折后单价的差值超过约定的±0.5;");
                                                }
                                            }

                                        }
                                    }

                                    LogHelper.Default.WriteInfo("验证含税单价");
                                    if (!item.TaxPrice.HasValue)
                                    {
                                        nullListDetail.Append("含税单价不能为空;");
                                    }
                                    else
                                    {
                                        if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.TaxPrice)) > 8)
                                        {
                                            nullListDetail.Append("含税单价小数位最多允许8位;");
                                        }

                                        // The expected tax-inclusive price is DiscPrice × (1 +
                                        // TaxRate / 100). It is rounded to 6 places, and the
                                        // difference from TaxPrice is rounded to 1 place and must
                                        // lie within ±0.5.
                                        if (item.TaxRate != 0 || item.TaxRate == null)
                                        {
                                            var dis = item.DiscPrice * (cessCountQty + (item.TaxRate / cessCountPrice));
                                            var disSum = Math.Round(Convert.ToDecimal(dis), 6);
                                            var taxSum = Math.Round(Convert.ToDecimal(item.TaxPrice) - disSum, 1);
                                            if (taxSum > Convert.ToDecimal(0.5) || taxSum < Convert.ToDecimal(-0.5))
                                            {
                                                nullListDetail.Append("折后单价*（1+税率/100）与含税单价的差值超过约定的±0.5;");
                                            }
                                        }

                                    }

                                    LogHelper.Default.WriteInfo("验证金额");
                                    if (!item.Total.HasValue)
                                    {
                                        nullListDetail.Append("金额不能为空;");
                                    }
                                    else
                                    {
                                        // Amounts are rounded to 2 decimals before GetDifferences
                                        // compares them with quantity × price. A true result from
                                        // GetDifferences rejects the line. The same pattern
                                        // applies to DiscTotal and TaxTotal below.
                                        item.Total = Math.Round(Convert.ToDecimal(item.Total), 2);
                                        if (GetDifferences(item.Total, item.Qty, item.Price))
                                        {
                                            nullListDetail.Append("数量*单价与金额的差值超过约定的±0.5;");
                                        }
                                    }

                                    LogHelper.Default.WriteInfo("验证折后金额");
                                    if (!item.DiscTotal.HasValue)
                                    {
                                        nullListDetail.Append("折后金额不能为空;");
                                    }
                                    else
                                    {
                                        item.DiscTotal = Math.Round(Convert.ToDecimal(item.DiscTotal), 2);
                                        if (GetDifferences(item.DiscTotal, item.Qty, item.DiscPrice))
                                        {
                                            nullListDetail.Append("数量*折后单价与折后金额的差值超过约定的±0.5;");
                                        }
                                    }

                                    LogHelper.Default.WriteInfo("验证含税金额");
                                    if (!item.TaxTotal.HasValue)
                                    {
                                        nullListDetail.Append("含税金额不能为空;");
                                    }
                                    else
                                    {
                                        item.TaxTotal = Math.Round(Convert.ToDecimal(item.TaxTotal), 2);
                                        if (GetDifferences(item.TaxTotal, item.Qty, item.TaxPrice))
                                        {
                                            nullListDetail.Append("数量*含税单价与含税金额的差值超过约定的±0.5;");
                                        }
                                    }

                                    LogHelper.Default.WriteInfo("验证折扣");
                                    // A missing discount becomes 1 (cessCountQty) only after the
                                    // discount comparison above has already run.
                                    if (!item.Discount.HasValue)
                                    {
                                        item.Discount = cessCountQty;
                                    }

                                    LogHelper.Default.WriteInfo("验证税额");
                                    if (!item.Tax.HasValue)
                                    {
                                        nullListDetail.Append("税额不能为空;");
                                    }
                                    else
                                    {
                                        // Tax must agree with TaxTotal − DiscTotal within ±0.5
                                        // after rounding to 1 place. Example: TaxTotal 113.00 and
                                        // DiscTotal 100.00 give 13.00. Tax 13.40 passes and 13.60
                                        // fails.
                                        item.Tax = Math.Round(Convert.ToDecimal(item.Tax), 2);
                                        var a = Math.Round(Convert.ToDecimal((item.TaxTotal - item.DiscTotal)), 2);
                                        var tax = Math.Round(Convert.ToDecimal(item.Tax - a), 1);
                                        if ( tax > Convert.ToDecimal(0.5) || tax < Convert.ToDecimal(-0.5))
                                        {
                                            nullListDetail.Append("含税金额减去折后金额与税额相差超过约定的±0.5;");
                                        }
                                    }
                                }

                            }
                            #endregion

                            LogHelper.Default.WriteInfo("验证明细表常规字段赋值");
                            #region 赋值
                            // These assignments run even for a line that has just failed
                            // validation. Each line takes the header BillDate, zero completed
                            // quantity and amount, and zero status. PriceID is set to 21.
                            item.BillDate = dtos.BillDate;
                            // Formatting with N4 or N2 and parsing back in the same culture fixes
                            // the value's decimal places. Example: 1234.56789 becomes "1,234.5679"
                            // and then 1234.5679. Prices keep 8 places and amounts keep 2.
                            item.ComQty = decimal.Parse(string.Format("{0:N4}", 0));
                            item.ComTotal = decimal.Parse(string.Format("{0:N2}", 0));
                            item.Stt = 0;
                            item.StopTag = 0;
                            // GoodsNO is blanked. GoodsNo, which is used for lookups and the error
                            // text, is left as it is.
                            item.GoodsNO = "";
                            item.PriceID = 21;
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            item.Qty = Decimal.Parse(string.Format("{0:N4}", item.Qty ?? 0));
                            item.BSQty = Decimal.Parse(string.Format("{0:N4}", item.BSQty ?? 0));
                            item.Price = Decimal.Parse(string.Format("{0:N8}", item.Price));

                            item.DiscPrice = Decimal.Parse(string.Format("{0:N8}", item.DiscPrice));

                            item.TaxPrice = Decimal.Parse(string.Format("{0:N8}", item.TaxPrice));

                            item.Total = Decimal.Parse(string.Format("{0:N2}", item.Total));

                            item.DiscTotal = Decimal.Parse(string.Format("{0:N2}", item.DiscTotal));

                            item.TaxTotal = Decimal.Parse(string.Format("{0:N2}", item.TaxTotal));
                            #endregion
                            #region 拼接错误信息
                            // The first line with errors adds its goods code and messages to
                            // sbError. The loop then stops, so later lines are not checked or
                            // normalised and only one line's errors are reported.
                            if (!string.IsNullOrEmpty(nullListDetail.ToString()))
                            {
                                sbError.Append("明细表商品编号【" + item.GoodsNo + "】:" + nullListDetail.ToString());
                                break;
                            }
                            #endregion
                        }


                    }
                    #endregion

                    #region 合计金额
                    // The header's pre-discount total must equal the exact sum of the detail Total
                    // values, which are already rounded to 2 places. Example: lines of 10.00 and
                    // 5.50 require BTDTotal 15.50.
                    if (!(dtos.BTDTotal.HasValue))
                    {
                        nullList.Append("折前金额不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证折前金额");
                        decimal? billQty = dtos.sellOrdDetail.Sum(a => a.Total);
                        if (dtos.BTDTotal != billQty)
                        {
                            nullList.Append("折前金额合计与明细表折前金额合计不一致;");
                        }
                    }
                    #endregion

                    #region 折前合计金额
                    // The header Total is compared with the sum of the detail TaxTotal values, not
                    // with their Total values.
                    if (!(dtos.Total.HasValue))
                    {
                        nullList.Append("合计金额不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证合计金额");
                        decimal? billQty = dtos.sellOrdDetail.Sum(a => a.TaxTotal);
                        if (dtos.Total != billQty)
                        {
                            nullList.Append("合计金额合计与明细表折后含税金额合计不一致;");
                        }
                    }
                    #endregion

                    // toolPublic.IsAttachment returns a ResultMsg. Only its failure message is
                    // kept as a header error, and resultMsg itself is overwritten by the outcome
                    // below.
                    resultMsg = toolPublic.IsAttachment(dtos.Attachments);
                    if (!resultMsg.Success)
                    {
                        nullList.Append(resultMsg.Message);

                    }





                    #region 错误信息与数据插入


                    // Detail errors are appended after header errors. Only when the combined text
                    // is empty are the header, index, details and attachments written.
                    nullList.Append(sbError);
                    if (string.IsNullOrEmpty(nullList.ToString()))
                    {
                        LogHelper.Default.WriteInfo("插入主表数据");
                        // The header quantity and pre-discount total get the same format-and-parse
                        // normalisation as the detail lines, with 4 and 2 decimals.
                        dtos.BillQty = decimal.Parse(string.Format("{0:N4}", dtos.BillQty));
                        dtos.BTDTotal = decimal.Parse(string.Format("{0:N2}", dtos.BTDTotal));
                        // Every insert from here to CommitTran shares one transaction. An
                        // exception in any of them reaches the outer catch, which rolls it back.
                        sqlContext.db.BeginTran();
                        // ExecuteReturnIdentity gives the new header's identity. Child rows are
                        // written only when it is positive, and it becomes their BillNo.
                        result = sqlContext.db.Insertable(dtos).ExecuteReturnIdentity();
                        if (result > 0)
                        {
                            dtos.BillNo = result;

                            // The optional index row is linked to the new bill with bill type 200
                            // before it is inserted.
                            if (dtos.IndexDefined != null)
                            {
                                dtos.IndexDefined.BillNo = result;
                                dtos.IndexDefined.BillType = 200;

                                sqlContext.db.Insertable<BillIndexDefinedModel>(dtos.IndexDefined).ExecuteCommand();
                            }

                            // Detail lines are saved by toolPublic.SaveDeteil with the new bill
                            // number and bill type 200.
                            toolPublic.SaveDeteil(dtos.sellOrdDetail, result, 200);

                            if (dtos.Attachments != null)
                            {
                                dtos.Attachments.ForEach(a =>
                                {
                                    a.BillNo = result;
                                    a.BillType = 200;
                                    a.AttachmentTime = DateTime.Now;
                                    // Each attachment's base64 text is decoded into
                                    // AttachmentData. Invalid base64 makes
                                    // Convert.FromBase64String throw, and the catch then rolls
                                    // back the whole save.
                                    a.AttachmentData = Convert.FromBase64String(a.AttachmentBase);
                                });

                                sqlContext.db.Insertable(dtos.Attachments).ExecuteCommand();
                            }
                        }
                        sqlContext.db.CommitTran();


                        resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
                    }
                    else
                    {
                        resultMsg = ToolHelper.GetResultMsg("主表错误:", nullList);
                    }
                    #endregion
                }

                // Posting runs only after a successful save with IsPosting set to 2. Its outcome
                // replaces the save message.
                if (resultMsg.Success && code == 2)
                {
                    try
                    {
                        string msg = "";
                        // A false return from toolAudit.Post still reports the save message,
                        // because the bill stays saved and only the posting did not happen. msg is
                        // filled by reference but not used afterwards.
                        if (toolAudit.Post(dtos, 0, 200, (int)StockAuditStatus.NotAudit, "PD_SellOrdBill", "PD_SellOrdDetail", ref msg))
                        {
                            resultMsg = ToolHelper.GetResultMsg("", auditSuccess);
                        }
                        else
                        {
                            resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
                        }
                    }
                    catch (Exception err)
                    {
                        // A posting exception is reported with its message. The save has already
                        // been committed by this point, so it stays.
                        resultMsg = ToolHelper.GetResultMsg("提交审核失败:" + err.Message, none);
                    }
                }



                #endregion


            }
            catch (Exception err)
            {

                // Any exception from validation or saving rolls back the transaction, and the
                // exception text becomes the response message.
                sqlContext.db.RollbackTran();
                resultMsg = ToolHelper.GetResultMsg(err.Message, none);

            }
            // Data carries the identity held in result, which stays 0 when validation failed.
            resultMsg.Data = result;
            return resultMsg;

        }
        #endregion
    }
}
