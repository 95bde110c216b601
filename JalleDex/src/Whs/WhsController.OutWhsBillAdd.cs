/*
 * Validates a posted outbound warehouse bill (a header, its detail lines and their serial
 * numbers), saves it in one transaction, and can then post it or submit it for audit. The header
 * in data.data.OutWhsBill is turned into InOutWhsBillModel by serializing and deserializing it.
 * Each header code is checked against master data and replaced by its database ID, and fixed
 * defaults are filled in. Detail lines are then checked one by one, and the first line with errors
 * stops the loop. Header totals are compared with the line sums. Only when no error text has been
 * collected are the header, the optional index row, the details and the serials inserted. After
 * that the IsPosting flag picks posting (1), audit submission (2) or no further step.
 */
using Carpa.Web;
using JalleDex.Common;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Linq;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 仓库库存类
    /// </summary>
    public partial class WhsController : MasterController
    {
        #region 其他出库单
        /// <summary>
        /// 添加其他出库单
        /// </summary>
        [HttpPost]
        public ResultMsg OutWhsBillAdd(dynamic data)
        {
            // If the header deserializes to null, nothing below reassigns this object, so the
            // posting/audit block further down acts on whatever Success value a fresh ResultMsg
            // carries.
            ResultMsg result = new ResultMsg();
            // strErr collects header and total errors, and errSeria collects per-line and serial
            // errors. errSeria is appended to strErr just before the save decision, so one empty
            // check on strErr covers both.
            StringBuilder strErr = new StringBuilder();
            StringBuilder errSeria = new StringBuilder();
            // Stays 0 unless the header insert returns an identity. It is written to result.Data
            // on every exit, including failures.
            int id = 0;
            try
            {
                LogHelper.Default.WriteInfo("开始执行其他出库单插入");
                // The raw payload is logged before any validation, so rejected requests can still
                // be traced.
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                //1.判断当前用户是否启用自动审核与自动过账 switch-true
                //  1.当自动审核时：除保存外自动提交审核
                //  2.当自动过账时：提交审核后，自动过账
                //  3.当自动过账与自动审核均未启用：只执行保存操作
                int auto = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);
                //接收主表数据
                InOutWhsBillModel OutWhsBill = JsonConvert.DeserializeObject<InOutWhsBillModel>(JsonConvert.SerializeObject(data.data.OutWhsBill));

                // Header checks do not stop at the first failure. Each one appends its message, so
                // the caller receives every header problem in one response.
                if (OutWhsBill != null)
                {
                    #region 验证主表值
                    LogHelper.Default.WriteInfo("验证单据编号");
                    // BillCode must be present and unused: any existing bill with the same code
                    // rejects the request, whatever its type or state.
                    if (string.IsNullOrEmpty(OutWhsBill.BillCode))
                    {
                        strErr.Append("单据编号不能为空;");
                    }
                    else if (sqlContext.db.Queryable<InOutWhsBillModel>().With(SqlWith.NoLock).Any(a => a.BillCode == OutWhsBill.BillCode))
                    {
                        strErr.Append("单据编号已存在;");
                    }

                    LogHelper.Default.WriteInfo("验证单据日期");
                    // Only a missing date is rejected; no range is enforced.
                    if (OutWhsBill.BillDate == null)
                    {
                        strErr.Append("单据日期不能为空;");
                    }

                    LogHelper.Default.WriteInfo("验证往来单位ID");
                    // The counterparty is optional. A blank code stores BTypeID 0, while a code
                    // that is given but unknown (matched after Trim) is an error.
                    if (!string.IsNullOrEmpty(OutWhsBill.BTypeCode))
                    {
                        var btype = sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).First(a => a.BTypeCode == OutWhsBill.BTypeCode.Trim());
                        if (btype == null)
                            strErr.Append("往来单位不存在;");
                        else
                            OutWhsBill.BTypeID = btype.BTypeID;
                    }
                    else
                    {
                        OutWhsBill.BTypeID = 0;
                    }

                    LogHelper.Default.WriteInfo("验证经手人");
                    // The lookup runs only for a non-empty ElyCode, so Trim is never called on a
                    // null code. The result feeds both the existence check and ElyID.
                    var eleModel = string.IsNullOrEmpty(OutWhsBill.ElyCode) ? null : sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == OutWhsBill.ElyCode.Trim());
                    if (string.IsNullOrEmpty(OutWhsBill.ElyCode))
                    {
                        strErr.Append("经手人不能为空;");
                    }
                    else if (eleModel == null)
                    {
                        strErr.Append("经手人不存在;");
                    }
                    else
                    {
                        OutWhsBill.ElyID = eleModel.ElyID;
                    }

                    LogHelper.Default.WriteInfo("验证部门");
                    // With no DeptCode, the department is taken from the handler employee's
                    // DeptId. This second lookup matches ElyCode as received, without the Trim
                    // used in the lookup above.
                    if (string.IsNullOrEmpty(OutWhsBill.DeptCode))
                    {
                        var eleModel1 = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == OutWhsBill.ElyCode);
                        if (eleModel1 == null)
                        {
                            strErr.Append("未获取到部门;");
                        }
                        else
                        {
                            OutWhsBill.DeptID = eleModel1.DeptId;
                        }
                    }
                    else
                    {
                        var eledeptModel = sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == OutWhsBill.DeptCode.Trim());
                        if (eledeptModel == null)
                        {
                            strErr.Append("部门不存在;");
                        }
                        else
                        {
                            OutWhsBill.DeptID = eledeptModel.DeptID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证出库仓库");
                    // WhsID is set only when the trimmed warehouse number is found. This header
                    // WhsID is the fallback and reference value for every detail line's warehouse.
                    if (string.IsNullOrEmpty(OutWhsBill.WhsNO))
                    {
                        strErr.Append("出库仓库不能为空;");
                    }
                    else
                    {
                        var srcWhsModel = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).First(a => a.WhsNO == OutWhsBill.WhsNO.Trim());
                        if (srcWhsModel == null)
                        {
                            strErr.Append("仓库不存在;");
                        }
                        else
                        {
                            OutWhsBill.WhsID = srcWhsModel.WhsID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(OutWhsBill.CreatorNo))
                    {
                        strErr.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // The creator must be an employee who also has an operator record (inner
                        // join on ElyID). Creator takes the ElyID of the first match, and that
                        // value is later passed to posting.
                        var l = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(
                            JoinType.Inner, em.ElyID == om.ElyID
                            )).With(SqlWith.NoLock).Where(em => em.ElyCode == OutWhsBill.CreatorNo.Trim()).ToList();
                        if (l.Count <= 0)
                        {
                            strErr.Append("制单人不存在;");
                        }
                        else
                        {
                            OutWhsBill.Creator = l[0].ElyID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    // Every saved bill starts as a draft of type 304. It is unposted (PosElyID 0,
                    // PosTime DateTime.MinValue), not red-flagged, has audit status 0 and no VIP
                    // card, and null Summary or Description is stored as an empty string.
                    OutWhsBill.BillTypeID = 304;
                    OutWhsBill.CreateTime = DateTime.Now;
                    OutWhsBill.PosElyID = 0;
                    OutWhsBill.PosTime = DateTime.MinValue;
                    OutWhsBill.Summary = string.IsNullOrEmpty(OutWhsBill.Summary) ? "" : OutWhsBill.Summary;
                    OutWhsBill.Description = string.IsNullOrEmpty(OutWhsBill.Description) ? "" : OutWhsBill.Description;
                    OutWhsBill.Red = 0;
                    OutWhsBill.IsDraft = true;
                    OutWhsBill.AuditStatus = 0;
                    OutWhsBill.VipCardID = 0;
                    OutWhsBill.ExchangeCent = 0.0M;
                    #endregion

                    #region 验证其他出库单明细
                    LogHelper.Default.WriteInfo("验证其他出库单明细");
                    // An empty detail list skips all line checks. The header quantity check below
                    // then sees a line sum of 0 and rejects any non-zero BillQty.
                    if (OutWhsBill.InOutWhsDetail.Count > 0)
                    {
                        foreach (var item in OutWhsBill.InOutWhsDetail)
                        {
                            var error = new StringBuilder();
                            // et keeps the goods' CostMethod. It stays 0 when the goods number is
                            // missing or unknown, and that value later decides InPutPrice.
                            int et = 0; //成本计算方式
                            // Every line takes the header's bill date, whatever date the caller
                            // sent for the line.
                            item.BillDate = OutWhsBill.BillDate;

                            LogHelper.Default.WriteInfo("验证商品ID");
                            if (string.IsNullOrEmpty(item.GoodsNo))
                            {
                                error.Append("商品不能为空;");
                            }
                            else
                            {
                                // GoodsID is filled here. Later barcode, stock, position and
                                // serial lookups all key on it, so they match nothing useful when
                                // this lookup fails.
                                var goodsId = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsNo == item.GoodsNo);
                                if (goodsId == null)
                                {
                                    error.Append("商品不存在;");
                                }
                                else
                                {
                                    item.GoodsID = goodsId.GoodsID;
                                    et = Convert.ToInt32(goodsId.CostMethod);
                                }
                            }
                            LogHelper.Default.WriteInfo("验证单位及单位换算关系");
                            // A missing unit defaults to 1, the base unit, which the factor logic
                            // below forces to a factor of 1.
                            if (item.UnitID == null)
                            {
                                item.UnitID = 1;
                            }
                            // Loads the price rows defined for this goods number and unit. An
                            // empty list means the unit is not set up for the goods.
                            var unitList = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) => new JoinQueryInfos(
                                    JoinType.Inner, gp.GoodsID == gm.GoodsID
                                    )).With(SqlWith.NoLock).Where((gp, gm) => gp.UnitID == item.UnitID && gm.GoodsNo == item.GoodsNo).Select((gp, gm) => new GoodsPriceModel
                                    {
                                        Convfactor = gp.Convfactor,
                                        UnitID = gp.UnitID
                                    }).ToList();
                            if (unitList.Count == 0)
                                error.Append("单位不存在;");
                            // The factor is chosen by unit. Unit 1 is forced to 1.0, and units 2
                            // and 3 take the first price row's factor (for example unit 2 with a
                            // stored factor of 12 gives Convfactor 12). Any other unit ID keeps
                            // the factor sent by the caller.
                            if (item.UnitID == 1)//基本单位
                            {
                                item.Convfactor = 1.0M;
                            }
                            else if (item.UnitID == 2 || item.UnitID == 3)//副单位
                            {
                                if (unitList.Count > 0)
                                    item.Convfactor = Convert.ToDecimal(unitList[0].Convfactor); //Convfactor = GoodsPriceModel.Convfactor（BD_GoodsPrice）
                            }

                            LogHelper.Default.WriteInfo("处理条码");
                            // The barcode comes from the price row for this goods and unit; when
                            // there is no row the line stores an empty string.
                            string barcode = sqlContext.db.Queryable<GoodsPriceModel>().Where(a => a.GoodsID == item.GoodsID && a.UnitID == item.UnitID).Select(a => a.BarCode).First();
                            item.BarCode = barcode == null ? "" : barcode;

                            LogHelper.Default.WriteInfo("验证属性");
                            // Null attribute IDs become 0, which the checks below treat as "no
                            // attribute".
                            if (item.Ppt1ID == null)
                            {
                                item.Ppt1ID = 0;
                            }
                            if (item.Ppt2ID == null)
                            {
                                item.Ppt2ID = 0;
                            }
                            // System setting PropertyM controls attribute handling. If it is
                            // missing or 0, both attributes are cleared. If it is 1, they are
                            // checked against the goods' attribute group. Any other value leaves
                            // them exactly as sent.
                            var pptmCfg = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "PropertyM");
                            if (pptmCfg == null || pptmCfg.CfgValue == 0)
                            {
                                item.Ppt1ID = 0;
                                item.Ppt2ID = 0;
                            }
                            else if (pptmCfg.CfgValue == 1)
                            {
                                // A PptGroupID of 0 means the goods has no attribute group. Such
                                // goods accept a line only when both attribute IDs are 0.
                                var pgId = sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First();
                                if (Convert.ToInt32(pgId) == 0)
                                {
                                    if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                    {
                                        error.Append("当前商品未启用属性管理;");
                                    }
                                }
                                else
                                {
                                    // Joins the attribute group rows to the goods by PptGroupID
                                    // and keeps only the first row's two attribute IDs for
                                    // comparison.
                                    var pptGroup = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>((gp, gm) => new JoinQueryInfos(
                                        JoinType.Inner, gp.PptGroupID == gm.PptGroupID
                                        )).With(SqlWith.NoLock).Where((gp, gm) => gm.GoodsNo == item.GoodsNo).Select((gp, gm) => new
                                        {
                                            Ppt1ID = gp.Ppt1ID, //属性值1ID
                                            Ppt2ID = gp.Ppt2ID  //属性值2ID
                                        }).First();

                                    if (pptGroup != null)
                                    {
                                        // The line is rejected when either attribute ID differs
                                        // from the group's first row.
                                        if (item.Ppt1ID != pptGroup.Ppt1ID || item.Ppt2ID != pptGroup.Ppt2ID)
                                        {
                                            error.Append("属性值不存在;");
                                        }
                                    }
                                    else
                                    {
                                        error.Append("属性值不存在;");
                                    }
                                }
                            }

                            LogHelper.Default.WriteInfo("验证仓库");
                            // A line without its own warehouse number inherits the header
                            // warehouse ID and skips the multi-warehouse checks.
                            if (string.IsNullOrEmpty(item.WhsNO))
                            {
                                //当明细表传入的可否填的为空时，用主表仓库ID赋值
                                item.WhsID = OutWhsBill.WhsID;
                            }
                            else
                            {
                                // An unknown line warehouse gives WhsID 0. With multi-warehouse
                                // switched on, the existence check below rejects it.
                                var whsId = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.WhsNO.Trim()).Select(a => a.WhsID).First();
                                // Convert.ToInt32 turns a missing row (null) into 0, so
                                // multi-warehouse mode counts as enabled only when the stored flag
                                // is exactly 1.
                                object obj = sqlContext.db.Ado.GetScalar("select IsUseMultiWhs from SS_BillMultiWhsSet(NOLOCK) where billtypeid=304");//获取多仓库业务是否启用
                                item.WhsID = Convert.ToInt32(whsId);
                                if (Convert.ToInt32(obj) == 1)
                                {
                                    if (item.WhsID != OutWhsBill.WhsID)
                                    {
                                        var l = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.WhsNO.Trim()).ToList();
                                        if (l.Count == 0)
                                        {
                                            error.Append("仓库不存在;");
                                        }

                                    }
                                }
                                else
                                {
                                    // With multi-warehouse off, a line warehouse must equal the
                                    // header's. For example, header warehouse 5 and a line
                                    // resolving to 7 is rejected.
                                    if (item.WhsID != OutWhsBill.WhsID)
                                    {
                                        error.Append("其他出库单未启用多仓库业务，明细仓库必须与主表仓库一致;");
                                    }
                                }
                            }
                            //货位
                            LogHelper.Default.WriteInfo("验证货位");
                            // The default position is the first type-1 position of the line's
                            // warehouse. It becomes 0 when that warehouse has none.
                            var ptNo = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtType == 1 && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                            item.WhsPtID = Convert.ToInt32(ptNo);

                            // An explicit position number is used only when setting HasWhsPt is 1.
                            // It must belong to the line's warehouse and then replaces the
                            // default; otherwise WhsPtNO is ignored.
                            var hasPt = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "HasWhsPt");
                            if (hasPt != null && hasPt.CfgValue == 1 && !string.IsNullOrEmpty(item.WhsPtNO))
                            {
                                var ptId = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtNO == item.WhsPtNO && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                                if (Convert.ToInt32(ptId) == 0)
                                {
                                    error.Append("货位与仓库不匹配;");
                                }
                                else
                                {
                                    item.WhsPtID = Convert.ToInt32(ptId);
                                }
                            }

                            LogHelper.Default.WriteInfo("验证成本单价");
                            // Zero is an accepted cost price; only null and negative values are
                            // rejected.
                            if (item.CostPrice == null || item.CostPrice < 0)
                            {
                                error.Append("成本单价不能为空;");
                            }
                            else
                            {
                                // A price with more than 8 decimal places is rejected, but
                                // checking continues with the remaining rules.
                                if (ToolHelper.DecimalPlaces((Convert.ToDecimal(item.CostPrice))) > 8)
                                {
                                    error.Append("成本单价小数位最多允许8位;");
                                }
                                // Tolerance check on the total as sent, before the 2-place
                                // rounding further down. For example, BSQty 10 at price 2.34 gives
                                // 23.4: a total of 23.9 differs by 0.5 and passes, while 24.0
                                // differs by 0.6 and fails.
                                decimal temp1 = Math.Round(Convert.ToDecimal(item.BSQty * item.CostPrice), 6);
                                decimal temp2 = Math.Round(Convert.ToDecimal(item.GoodsCostTotal) - temp1, 1);
                                if (temp2 > Convert.ToDecimal(0.5) || temp2 < Convert.ToDecimal(-0.5))
                                {
                                    error.Append("数量*成本单价与成本金额的差值超过约定的±0.5;");
                                }
                            }
                            LogHelper.Default.WriteInfo("验证数量");
                            // Negative quantities pass this check; only null and zero are
                            // rejected. Valid values are rounded to 4 decimal places.
                            if (item.Qty == null || item.Qty == 0)
                            {
                                error.Append("数量不能为空或为0;");
                            }
                            else
                            {
                                item.Qty = Math.Round(Convert.ToDecimal(item.Qty), 4);
                            }
                            LogHelper.Default.WriteInfo("验证基本数量");
                            if (item.BSQty == null || item.BSQty == 0)
                            {
                                error.Append("基本数量不能为空或为0;");
                            }
                            else
                            {
                                // The base quantity is checked only for non-base factors. For
                                // example, Qty 3 at factor 12 gives 36: a BSQty of 36.4 passes,
                                // while 37 differs by 1.0 and fails.
                                if (item.Convfactor != 1)
                                {
                                    decimal temp = Math.Round(Convert.ToDecimal(item.Qty * item.Convfactor), 6);
                                    decimal temp2 = Math.Round(Convert.ToDecimal(item.BSQty) - temp, 1);
                                    if (temp2 > Convert.ToDecimal(0.5) || temp2 < Convert.ToDecimal(-0.5))
                                    {
                                        error.Append("单位换算关系≠1时，基本单位数量必须等于数量*单位换算关系;");
                                    }
                                }
                            }
                            //判断副单位必填属性
                            if (toolPublic.GetMustRecordedSubUnit())
                            {
                                // When the setting requires sub-unit quantities, a null one is an
                                // error. Otherwise a null value is stored as 0.
                                if (item.DeputyUnitQty == null)
                                {
                                    error.Append("副单位数量不能为空;");
                                }
                            }
                            else
                            {
                                item.DeputyUnitQty = item.DeputyUnitQty == null ? 0 : item.DeputyUnitQty;
                            }
                            if (item.GoodsCostTotal == null)
                            {
                                error.Append("成本金额不能为空;");
                            }
                            else
                            {
                                // The total is rounded to 2 places first. GetDifferences then
                                // receives the total, base quantity and price, and a true result
                                // is recorded as a tolerance error.
                                item.GoodsCostTotal = Math.Round(Convert.ToDecimal(item.GoodsCostTotal), 2);
                                //判断金额是否等于数量*单价
                                if (GetDifferences(item.GoodsCostTotal, item.BSQty, item.CostPrice))
                                {
                                    error.Append("数量*单价与金额的差值超过约定的±0.5;");
                                }
                            }

                            // Quantity and amount must not have opposite signs. A zero amount
                            // passes with any quantity.
                            if (item.BSQty < 0 && item.GoodsCostTotal > 0)//判断数量金额相反的情况
                            {
                                error.Append("数量小于0时,金额不能大于0;");
                            }
                            if (item.BSQty > 0 && item.GoodsCostTotal < 0)
                            {
                                error.Append("数量大于0时,金额不能小于0;");
                            }

                            LogHelper.Default.WriteInfo("验证批号、生产日期、到期日期");
                            // If any of batch, production date or expiry date is supplied, the
                            // stock detail must contain an exact match on goods, warehouse, both
                            // attributes, position and all three values as sent. Otherwise all
                            // three are empty and each is stored as an empty string.
                            if (!string.IsNullOrEmpty(item.BatchNumber) || !string.IsNullOrEmpty(item.ProductDate) || !string.IsNullOrEmpty(item.EndDate))
                            {
                                var a = sqlContext.db.Queryable<GoodsStockDetailModel, GoodsStockModel>((sd, sm) => new JoinQueryInfos(
                                    JoinType.Inner, sd.GoodsID == sm.GoodsID && sd.StockID == sm.StockID)).With(SqlWith.NoLock).
                                    Where((sd, sm) => sd.GoodsID == item.GoodsID && sm.WhsID == item.WhsID && sd.Ppt1ID == item.Ppt1ID
                                    && sd.Ppt2ID == item.Ppt2ID && sd.WhsPtID == item.WhsPtID
                                    && sd.BatchNumber == item.BatchNumber && sd.ProductDate == item.ProductDate && sd.EndDate == item.EndDate)
                                    .ToList();
                                if (a.Count <= 0)
                                {
                                    error.Append("所传入的批号、生产日期、有效期至在系统库存里未找到相关的记录;");
                                }
                            }
                            else
                            {
                                item.BatchNumber = string.IsNullOrEmpty(item.BatchNumber) ? "" : item.BatchNumber;
                                item.ProductDate = string.IsNullOrEmpty(item.ProductDate) ? "" : DateTime.Parse(item.ProductDate).ToString("yyyy-MM-dd");
                                item.EndDate = string.IsNullOrEmpty(item.EndDate) ? "" : DateTime.Parse(item.EndDate).ToString("yyyy-MM-dd");
                            }

                            LogHelper.Default.WriteInfo("验证明细表常规字段");
                            // The line's price mirrors the cost price. The next line sets
                            // InPutPrice to 1 when the cost method is 1 or 0 (0 also covers
                            // unknown goods) and to 0 for any other method.
                            item.Price = item.CostPrice;
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            //成本计算方式（1移动平均2全月平均3先进先出）
                            item.InPutPrice = et == 1 ? 1 : et == 0 ? 1 : 0;//根据成本计算方式定输入成本价
                            // Every line is saved with IsSelectBatch set, whether or not batch
                            // data was supplied.
                            item.IsSelectBatch = true;
                            // Formatting with N4 and parsing back rounds both quantities to 4
                            // places and turns null into 0, so the header quantity sum below uses
                            // these rounded values.
                            item.Qty = decimal.Parse(string.Format("{0:N4}", item.Qty ?? 0));
                            item.BSQty = decimal.Parse(string.Format("{0:N4}", item.BSQty ?? 0));
                            #region 验证序列号，GoodsSerialModel.Flag == 1 表示已入库的序列号记录 0表示未入/或已出
                            // The first line with any error adds its messages, prefixed with the
                            // goods number, to errSeria and ends the loop. Later lines are then
                            // neither validated nor normalized, and this line's serials are not
                            // checked.
                            if (!string.IsNullOrEmpty(error.ToString()))
                            {
                                errSeria.Append("明细表商品编号【" + item.GoodsNo + "】:" + error.ToString());
                                break;
                            }
                            else
                            {
                                LogHelper.Default.WriteInfo("验证入库单序列号");
                                error = new StringBuilder();
                                // Reaching this branch means the goods lookup above succeeded, so
                                // this reload by GoodsID finds the record.
                                var gm = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsID == item.GoodsID);
                                // Goods not managed by serial number must not carry any serials.
                                if (gm.IsSerial == false)
                                {
                                    if (item.InOutWhsSerial.Count > 0)
                                    {
                                        error.Append("商品编号为【" + gm.GoodsNo + "】的商品不是序列号商品，不能有序列号;");
                                        errSeria.Append(error.ToString());
                                    }
                                }
                                else
                                {
                                    // For serial goods the serial count must equal the base
                                    // quantity exactly. For example, BSQty 3 needs exactly 3
                                    // entries, and 2.5 can never match.
                                    if (item.BSQty == item.InOutWhsSerial.Count)
                                    {
                                        foreach (var sell in item.InOutWhsSerial)
                                        {
                                            sell.BillTypeID = 304;//序列号商品根据数量存储入库产生的序列表(其他出库)
                                            if (string.IsNullOrEmpty(sell.Serial))
                                            {
                                                error.Append("序列号不能为空;");
                                            }
                                            // A serial is valid only when a record with Flag 1
                                            // exists for the same serial, goods, warehouse and
                                            // position.
                                            var serial = sqlContext.db.Queryable<GoodsSerialModel>().First(a => a.Flag == 1 && a.Serial == sell.Serial && a.GoodsID == item.GoodsID && a.WhsID == item.WhsID && a.WhsPtID == item.WhsPtID);
                                            LogHelper.Default.WriteInfo("验证序列号");
                                            if (string.IsNullOrEmpty(sell.Serial))
                                            {
                                                error.Append("当前明细行商品已启用序列号管理，当前序列号不能为空;");
                                            }
                                            else
                                            {
                                                if (serial == null)
                                                {
                                                    error.Append("当前所传入的序列号【" + sell.Serial + "】，在序列号库里不存在，请确认仓库、货位、商品维度是否准确;");
                                                }

                                            }
                                            LogHelper.Default.WriteInfo("验证成本单价");
                                            // Cost price and remark are copied from the stored
                                            // serial record, or set to 0 and an empty string when
                                            // none was found.
                                            sell.CostPrice = serial == null ? 0.0M : serial.CostPrice;
                                            LogHelper.Default.WriteInfo("处理备注");
                                            sell.Remark = serial == null ? "" : serial.Remark;
                                            // Serial errors are recorded without breaking the
                                            // outer loop, so later lines are still checked.
                                            if (error.ToString() != "")
                                            {
                                                errSeria.Append("其他出库单序列号【" + sell.Serial + "】:" + error.ToString());
                                            }
                                        }
                                    }
                                    else
                                    {
                                        error.Append("序列号商品的序列号个数与基本数量不等");
                                        errSeria.Append(error.ToString());
                                    }
                                }
                            }
                            #endregion


                        }
                    }
                    #endregion

                    #region 验证合计数量与金额
                    LogHelper.Default.WriteInfo("验证数量合计");
                    // BillQty must be non-zero and equal the exact sum of the line quantities as
                    // they stand after the loop. For example, lines of 1.5 and 2.25 require 3.75.
                    if (OutWhsBill.BillQty == null || OutWhsBill.BillQty == 0)
                    {
                        strErr.Append("数量合计不能为空或为0;");
                    }
                    else
                    {
                        var tempNum = OutWhsBill.InOutWhsDetail.Sum(a => a.Qty); //主表的数量合计字段与明细表数量合计字段不匹配
                        if (OutWhsBill.BillQty != tempNum)
                        {
                            strErr.Append("数量合计与明细表的数量合计不一致;");
                        }
                    }


                    LogHelper.Default.WriteInfo("验证合计金额");
                    // Total must equal the exact sum of the line cost totals. Lines checked above
                    // already hold totals rounded to 2 places.
                    if (OutWhsBill.Total == null)
                    {
                        strErr.Append("合计金额不能为空;");
                    }
                    else
                    {
                        var tempMon = OutWhsBill.InOutWhsDetail.Sum(a => a.GoodsCostTotal);     //主表的折前金额合计与明细表折前金额合计不匹配
                        if (OutWhsBill.Total != tempMon)
                        {
                            strErr.Append("折前金额合计与明细表折前金额合计不一致;");
                        }
                    }
                    // Line and serial errors are appended after the header and total errors, so
                    // they appear last in the returned message.
                    strErr.Append(errSeria);
                    #endregion

                    #region 其他出库单插入数据库

                    if (string.IsNullOrEmpty(strErr.ToString()))
                    {
                        // The header quantity and total are stored rounded to 4 and 2 places. They
                        // are rounded only after the equality checks have passed.
                        OutWhsBill.BillQty = decimal.Parse(string.Format("{0:N4}", OutWhsBill.BillQty));
                        OutWhsBill.Total = decimal.Parse(string.Format("{0:N2}", OutWhsBill.Total));
                        LogHelper.Default.WriteInfo("保存其他出库单;");
                        // The transaction starts only when no errors were collected. It covers the
                        // header, the index row, and the details and serials.
                        sqlContext.db.BeginTran();
                        // The returned identity becomes BillNo for the header and links the index
                        // row, details and serials to this bill.
                        id = sqlContext.db.Insertable(OutWhsBill).ExecuteReturnIdentity();

                        if (id > 0)
                        {
                            OutWhsBill.BillNo = id;
                            // The index row is optional. When present it is tied to the new bill
                            // with the same BillNo and bill type 304.
                            if (OutWhsBill.IndexDefined != null)
                            {
                                OutWhsBill.IndexDefined.BillNo = id;
                                OutWhsBill.IndexDefined.BillType = 304;
                                sqlContext.db.Insertable(OutWhsBill.IndexDefined).ExecuteCommand();
                            }
                            // Details and their serials are saved under the new bill ID, with bill
                            // type 304 and the serial collection name InOutWhsSerial.
                            toolPublic.SaveDeteilAndSerial<InOutWhsSerialModel>(OutWhsBill.InOutWhsDetail, id, 304, "InOutWhsSerial");
                        }
                        // The commit runs whether or not id is above 0. With an id of 0 the child
                        // rows are not inserted.
                        sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功;");
                    }
                    else
                    {
                        // Every collected message is returned in one result, prefixed with "主表:".
                        result = ToolHelper.GetResultMsg("主表:", strErr);
                        sqlContext.db.RollbackTran();
                        LogHelper.Default.WriteInfo("保存失败;");
                    }

                    #endregion
                }
                #region 根据当前用户的过账/审核 选择执行方式（做嵌套保存审核验证成功调用最优）

                // Further steps run only after a successful save. IsPosting 1 posts the bill and 2
                // submits it for audit. Any other value, including the 0 used when IsPosting is
                // missing, ends after the save.
                if (result.Success)
                {
                    if (auto == 1)//auto == 1时 执行过账 (保存+审核)
                    {
                        strErr.Append("执行过账;");
                        try
                        {
                            // Posting receives the creator resolved above and the new bill ID. Its
                            // result replaces the save result.
                            result = toolPublic.SavePostMsg(OutWhsBill.Creator, id, 304);
                        }
                        catch (Exception e)
                        {
                            // A posting failure replaces the result with the error text, while the
                            // saved bill stays in the database.
                            result = ToolHelper.GetResultMsg("过账失败:" + e.Message, none);
                            sqlContext.db.RollbackTran();
                        }
                    }
                    else if (auto == 2)//auto == 2 执行审核 （保存）
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            string tabName = "";
                            // The header is sent for audit with status NotAudit and the header and
                            // detail table names. True reports audit success; false leaves a
                            // result that reports the save as successful.
                            if (toolAudit.Post(OutWhsBill, 0M, 304, (int)StockAuditStatus.NotAudit, "PD_InOutWhsBill", "PD_InOutWhsDetail", ref tabName))//修改其他出库单主表中的AuditStatus字段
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
                            // An audit exception is reported as a failure even though the bill
                            // itself was already saved.
                            result = ToolHelper.GetResultMsg("提交审核失败:" + e.Message, none);
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any unexpected exception rolls back, marks the result as failed and returns the
                // exception message. The Data value set here is overwritten below.
                sqlContext.db.RollbackTran();
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
                LogHelper.Default.WriteInfo("保存异常:" + ex.Message);
            }
            // The new bill ID goes into Data on every path, or 0 when nothing was inserted.
            result.Data = id;
            return result;
        }
        #endregion

    }
}
