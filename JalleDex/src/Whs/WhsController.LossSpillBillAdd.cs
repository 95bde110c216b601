/*
 * Validates a JSON loss bill (header plus detail lines with optional serial numbers), saves it in
 * one database transaction, and then can post it or submit it for audit. Header checks resolve
 * codes for handler, department, warehouse and creator into IDs and write them back onto the
 * model. Each detail line is then checked in turn. Errors from both stages collect in
 * StringBuilders, and the bill is inserted only when no message was gathered. The identity from
 * that insert becomes the bill number used for the index record, the details, the serials and the
 * posting or audit step.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.UI.WebControls;
using JalleDex.Log;
using Newtonsoft.Json;
using SqlSugar;
using System.Data;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Data;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using JalleDex.Model.SS;
using JalleDex.Model.PD;
using JalleDex.Common;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 仓库管理
    /// </summary>
    public partial class WhsController : MasterController
    {
        #region 报损单

        /// <summary>
        /// 报损单插入
        /// </summary>
        /// <param name="data">Json数据</param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg LossSpillBillAdd(dynamic data)
        {
            // rm is replaced by each outcome below. sbx collects header errors and billBodySbx
            // collects detail and serial errors. getid keeps the inserted bill identity and stays
            // 0 if the insert is never reached.
            ResultMsg rm = new ResultMsg();
            StringBuilder sbx = new StringBuilder();
            StringBuilder billBodySbx = new StringBuilder();
            int getid = 0;
            try
            {
                LogHelper.Default.WriteInfo("开始执行报损单插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // A missing IsPosting becomes 0. Its value decides later whether the saved bill is
                // posted, submitted for audit or left alone.
                int IsPosting = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);
                // The nested LossSpillBill object is round-tripped through JSON so the dynamic
                // payload binds to the typed model. A missing object gives null, which skips
                // validation and saving entirely.
                LossSpillBillModel LossSpillBill = JsonConvert.DeserializeObject<LossSpillBillModel>(JsonConvert.SerializeObject(data.data.LossSpillBill));
                if (LossSpillBill != null)
                {
                    //1.验证主表
                    LogHelper.Default.WriteInfo("验证单据编号");
                    #region 验证验证单据编号
                    // Validation never stops at the first header error. Each check appends a
                    // message ending in ";" to sbx, so one response can report every header
                    // problem at once.
                    if (string.IsNullOrEmpty(LossSpillBill.BillCode))
                    {
                        sbx.Append("单据编号不能为空;");
                    }
                    else
                    {
                        // Bill codes must be unique. Any existing row with the same BillCode, read
                        // without locks, rejects the bill.
                        if (sqlContext.db.Queryable<LossSpillBillModel>().With(SqlWith.NoLock).Where(a => a.BillCode == LossSpillBill.BillCode).Any())
                        {
                            sbx.Append("单据编号已存在;");
                        }
                    }
                    #endregion

                    LogHelper.Default.WriteInfo("验证单据日期");

                    LogHelper.Default.WriteInfo("验证经手人");
                    #region 验证经手人
                    if (string.IsNullOrEmpty(LossSpillBill.ElyCode))
                    {
                        sbx.Append("经手人不能为空;");
                    }
                    else
                    {
                        // The code is trimmed before lookup. The matched employee's ElyID is
                        // stored on the header in place of the code.
                        EmployeeModel Ely = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == LossSpillBill.ElyCode.Trim());
                        if (Ely == null)
                        {
                            sbx.Append("经手人不存在;");
                        }
                        else
                        {
                            LossSpillBill.ElyID = Ely.ElyID;
                        }
                    }
                    #endregion

                    LogHelper.Default.WriteInfo("验证部门");
                    #region 验证部门
                    // When no department code is sent, the department is taken from the handler
                    // employee's own DeptId. That lookup uses the untrimmed ElyCode, unlike the
                    // trimmed lookup above.
                    if (string.IsNullOrEmpty(LossSpillBill.DeptCode))
                    {
                        var deptid = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == LossSpillBill.ElyCode);
                        if (deptid == null)
                        {
                            sbx.Append("未获取到部门;");
                        }
                        else
                        {
                            LossSpillBill.DeptID = deptid.DeptId;
                        }
                    }
                    else
                    {
                        var deptid = sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == LossSpillBill.DeptCode.Trim());
                        if (deptid == null)
                        {
                            sbx.Append("部门不存在;");
                        }
                        else
                        {
                            LossSpillBill.DeptID = deptid.DeptID;
                        }
                    }
                    #endregion

                    LogHelper.Default.WriteInfo("验证出库仓库");
                    #region 验证出库仓库
                    if (string.IsNullOrEmpty(LossSpillBill.WhsNO))
                    {
                        sbx.Append("出库仓库不能为空;");
                    }
                    else
                    {
                        // The header warehouse ID set here is also the default for any detail line
                        // that gives no warehouse of its own.
                        WhsModel whs = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).First(a => a.WhsNO == LossSpillBill.WhsNO.Trim());
                        if (whs == null)
                        {
                            sbx.Append("仓库不存在;");
                        }
                        else
                        {
                            LossSpillBill.WhsID = whs.WhsID;
                        }
                    }
                    #endregion

                    LogHelper.Default.WriteInfo("验证制单人");
                    #region 验证制单人
                    if (string.IsNullOrEmpty(LossSpillBill.CreatorNo))
                    {
                        sbx.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // The creator must be an employee who also has an operator row; the inner
                        // join drops employees without one. The first match's ElyID becomes
                        // Creator, which is later passed to posting.
                        var query = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID))
                             .With(SqlWith.NoLock).Where((em) => em.ElyCode == LossSpillBill.CreatorNo.Trim()).ToList();
                        if (query.Count <= 0)
                        {
                            sbx.Append("制单人不存在;");
                        }
                        else
                        {
                            LossSpillBill.Creator = query[0].ElyID;

                        }
                    }
                    #endregion

                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    #region 验证常规字段赋值
                    // These header fields are always overwritten, whatever the client sent. The
                    // bill is stored as an unaudited draft of the loss-bill type, with no poster
                    // and a minimum posting time.
                    LossSpillBill.StockBillNo = 0;
                    LossSpillBill.BillTypeID = (int)BillTypeEnum.ElyLossSpill;
                    LossSpillBill.CreateTime = DateTime.Now;
                    LossSpillBill.PosElyID = 0;
                    LossSpillBill.PosTime = System.DateTime.MinValue;
                    LossSpillBill.Summary = string.IsNullOrEmpty(LossSpillBill.Summary) ? "" : LossSpillBill.Summary;
                    LossSpillBill.Description = string.IsNullOrEmpty(LossSpillBill.Description) ? "" : LossSpillBill.Description;
                    LossSpillBill.Red = 0;
                    LossSpillBill.IsDraft = true;
                    LossSpillBill.AuditStatus = 0;
                    LossSpillBill.IsOS = 0;
                    LossSpillBill.InPutPrice = 1;
                    #endregion


                    //2.验证子表
                    LogHelper.Default.WriteInfo("验证报损单明细");
                    // A null detail list throws here, and the outer catch turns that into a failed
                    // result.
                    if (LossSpillBill.LossSpillDetail.Count > 0)
                    {
                        foreach (var item in LossSpillBill.LossSpillDetail)
                        {
                            // sb holds only this line's errors, so each message in billBodySbx can
                            // be prefixed with the line's goods number.
                            StringBuilder sb = new StringBuilder();
                            item.BillDate = LossSpillBill.BillDate;

                            LogHelper.Default.WriteInfo("验证商品ID");
                            #region  验证商品ID
                            if (string.IsNullOrEmpty(item.GoodsNo))
                            {
                                sb.Append("商品不能为空;");
                            }
                            else
                            {
                                // When the goods number is unknown, GoodsID keeps whatever value
                                // the client sent, and later lookups by GoodsID use that value.
                                var goodid = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsNo == item.GoodsNo);
                                if (goodid == null)
                                {
                                    sb.Append("商品不存在;");
                                }
                                else
                                {
                                    item.GoodsID = goodid.GoodsID;
                                }
                            }
                            #endregion

                            LogHelper.Default.WriteInfo("验证单位及单位换算关系");
                            #region 验证单位及单位换算关系
                            if (item.UnitID == null)
                            {
                                // A missing unit defaults to unit 1.
                                item.UnitID = 1;
                            }
                            // The unit must have a price row for this goods number. That row also
                            // supplies the conversion factor.
                            var src = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) =>
                            new JoinQueryInfos(
                                JoinType.Inner, gp.GoodsID == gm.GoodsID))
                                .With(SqlWith.NoLock).Where((gp, gm) => gp.UnitID == item.UnitID && gm.GoodsNo == item.GoodsNo).ToList();
                            if (src.Count == 0)
                            {
                                sb.Append("单位不存在;");
                            }
                            // Unit 1 always forces a factor of 1. Units 2 and 3 take the factor
                            // from the first matching price row. Any other unit keeps the factor
                            // sent by the client.
                            if (item.UnitID == 1)
                            {
                                item.Convfactor = Decimal.One;
                            }
                            else if (item.UnitID == 2 || item.UnitID == 3)
                            {
                                if (src.Count > 0)
                                {
                                    item.Convfactor = Convert.ToDecimal(src[0].Convfactor);
                                }
                            }
                            #endregion

                            LogHelper.Default.WriteInfo("处理条码");
                            #region 处理条码
                            // The barcode comes from the price row for the resolved goods and
                            // unit. When there is none, the barcode is stored as an empty string.
                            string barcode = sqlContext.db.Queryable<GoodsPriceModel>().Where(a => a.GoodsID == item.GoodsID && a.UnitID == item.UnitID).Select(a => a.BarCode).First();
                            item.BarCode = barcode == null ? "" : barcode;
                            #endregion

                            LogHelper.Default.WriteInfo("验证属性");
                            #region 验证属性
                            if (item.Ppt1ID == null)
                            {
                                item.Ppt1ID = 0;
                            }
                            if (item.Ppt2ID == null)
                            {
                                item.Ppt2ID = 0;
                            }
                            // The PropertyM setting chooses the property mode. If it is missing or
                            // 0, both property IDs are cleared. If it is 1, they are checked
                            // against the goods' property group. Any other value leaves them as
                            // sent.
                            SysCfgModel Property = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "PropertyM");

                            if (Property == null || Property.CfgValue == 0)
                            {
                                item.Ppt1ID = 0;
                                item.Ppt2ID = 0;
                            }
                            else if (Property.CfgValue == 1)
                            {
                               // A goods with no property group (null, folded to 0) may not carry
                               // property IDs greater than 0.
                               var pptid = sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First() ?? 0;
                            if (pptid == 0)
                                {
                                    if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                    {
                                        sb.Append("当前商品未启用属性管理;");
                                    }
                                }
                                else
                                {
                                    var pptGroup = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.PptGroupID == gm.PptGroupID)).With(SqlWith.NoLock).Where((gp, gm) => gm.GoodsNo == item.GoodsNo).Select((gp, gm) => new
                                    {
                                        Ppt1ID = gp.Ppt1ID,
                                        Ppt2ID = gp.Ppt2ID
                                    }).First();
                                    if (pptGroup != null)
                                    {
                                        // A line fails when either property ID differs from the
                                        // group; both must match to pass.
                                        if (item.Ppt1ID != pptGroup.Ppt1ID || item.Ppt2ID != pptGroup.Ppt2ID)
                                        {
                                            sb.Append("属性值不存在;");
                                        }
                                    }
                                    else
                                    {
                                        sb.Append("属性值不存在;");
                                    }
                                }
                            }

                            #endregion

                            LogHelper.Default.WriteInfo("验证仓库");
                            #region 验证仓库
                            // Lines without their own warehouse inherit the header warehouse.
                            if (string.IsNullOrEmpty(item.WhsNO))
                            {
                                item.WhsID = LossSpillBill.WhsID;
                            }
                            else
                            {
                                int whsid = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.WhsNO.Trim()).Select(a => a.WhsID).First();
                                // The multi-warehouse switch for this bill type is read with a raw
                                // query. A null scalar converts to 0, which means single-warehouse
                                // mode.
                                var isMultiWhs = sqlContext.db.Ado.GetScalar("select IsUseMultiWhs from SS_BillMultiWhsSet(NOLOCK) where billtypeid=" + (int)BillTypeEnum.ElyLossSpill + "");
                                item.WhsID = Convert.ToInt32(whsid);
                                // In multi-warehouse mode a line may use a different existing
                                // warehouse. Otherwise, any line warehouse that differs from the
                                // header is rejected.
                                if (Convert.ToInt32(isMultiWhs) == 1)
                                {
                                    if (item.WhsID != LossSpillBill.WhsID)
                                    {
                                        if (sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.WhsNO.Trim()).ToList().Count == 0)
                                        {
                                            sb.Append("仓库不存在;");
                                        }
                                    }
                                }
                                else
                                {
                                    if (item.WhsID != LossSpillBill.WhsID)
                                    {
                                        sb.Append("报损单未启用多仓库业务，明细仓库必须与主表仓库一致;");
                                    }
                                }
                            }
                            #endregion

                            LogHelper.Default.WriteInfo("验证货位");
                            #region 验证货位
                            //默认取出仓库的收发货区货位传入
                            int? whspt = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtType == 1 && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                            // A null position converts to 0 through Convert.ToInt32.
                            item.WhsPtID = Convert.ToInt32(whspt);
                            //判断系统参数开关，如果为打开状态，则必须按照传入的货位
                            SysCfgModel HasWhsPt = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "HasWhsPt");
                            // The default position is replaced only when HasWhsPt is 1 and a
                            // position number is given. That position must belong to the line's
                            // warehouse, and a lookup result of 0 counts as no match.
                            if (HasWhsPt != null && HasWhsPt.CfgValue == 1)
                            {
                                if (!string.IsNullOrEmpty(item.WhsPtNO))
                                {
                                    var wptid = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtNO == item.WhsPtNO.Trim() && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                                    if (Convert.ToInt32(wptid) == 0)
                                    {
                                        sb.Append("货位与仓库不匹配;");
                                    }
                                    else
                                    {
                                        item.WhsPtID = Convert.ToInt32(wptid);
                                    }
                                }
                            }
                            #endregion

                            // This check fails both when cost price is missing and when it is
                            // negative.
                            if (item.CostPrice == null || item.CostPrice <0)
                            {
                                sb.Append("成本单价不能为空;");
                            }
                            else
                            {
                                if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.CostPrice)) > 8)
                                {
                                    sb.Append("成本单价小数位最多允许8位;");
                                }
                                // The product of base quantity and cost price is rounded to 6
                                // places. The gap to the sent amount is rounded to 1 place and
                                // must stay within ±0.5. Example: BSQty 3 × 2.10 = 6.30 against a
                                // total of 6.70 gives 0.4, which passes; a total of 6.90 gives
                                // 0.6, which fails.
                                decimal ss2 =Math.Round( Convert.ToDecimal(item.BSQty * item.CostPrice),6);
                                var senk = Math.Round(Convert.ToDecimal(item.GoodsCostTotal)- ss2, 1);
                                if (senk > Convert.ToDecimal(0.5) || senk < Convert.ToDecimal(-0.5))
                                {
                                    sb.Append("数量*成本单价与成本金额的差值超过约定的±0.5;");
                                }
                            }
                            LogHelper.Default.WriteInfo("验证数量");
                            #region 验证数量
                            if (item.Qty == null || item.Qty ==0)
                            {
                                sb.Append("数量不能为空或为0;");
                            }
                            else
                            {
                                // Math.Round with no mode uses banker's rounding, so 1.23465
                                // becomes 1.2346.
                                item.Qty = Math.Round(Convert.ToDecimal(item.Qty), 4);
                            }
                            #endregion

                            LogHelper.Default.WriteInfo("验证基本数量");
                            #region  验证基本数量
                            if (item.BSQty == null || item.BSQty == 0)
                            {
                                sb.Append("基本数量不能为空或为0;");
                            }
                            else if (item.Convfactor != Decimal.One)
                            {

                                decimal? ss = item.Qty * item.Convfactor;
                                decimal ss1 =Math.Round( Convert.ToDecimal(ss),6);
                                var sen = Math.Round(Convert.ToDecimal(item.BSQty)- ss1, 1);
                                if (sen > Convert.ToDecimal(0.5) || sen < Convert.ToDecimal(-0.5))
                                {
                                    sb.Append("单位换算关系≠1时，基本单位数量必须等于数量*单位换算关系;");
                                }
                            }
                            #endregion

                            // When the setting requires sub-unit quantities, a missing one is an
                            // error. Otherwise a missing value is stored as 0.
                            if (toolPublic.GetMustRecordedSubUnit())
                            {
                                //判断是否必须录入辅助单位数量
                                if (item.DeputyUnitQty == null)
                                {
                                    sb.Append("副单位数量不能为空;");
                                }
                            }
                            else
                            {
                                item.DeputyUnitQty = item.DeputyUnitQty != null ? item.DeputyUnitQty : 0;
                            }

                            #region 验证金额
                            if (item.GoodsCostTotal == null)
                            {
                                sb.Append("成本金额不能为空;");
                            }
                            else
                            {
                                // The amount is rounded to 2 places before the relation check, and
                                // that rounded value is also what the header total is later
                                // compared against.
                                item.GoodsCostTotal = Math.Round(Convert.ToDecimal(item.GoodsCostTotal), 2);
                                if (GetDifferences(item.GoodsCostTotal, item.BSQty, item.CostPrice))
                                {
                                    sb.Append("数量*单价与金额的差值超过约定的±0.5;");
                                }
                            }

                            #endregion

                            #region 验证数量和金额的关系
                            // Quantity and amount must not have opposite signs. A zero on either
                            // side passes these two checks.
                            if (item.BSQty < 0 && item.GoodsCostTotal > 0)
                            {
                                sb.Append("数量小于0时,金额不能大于0;");
                            }
                            if (item.BSQty > 0 && item.GoodsCostTotal < 0)
                            {
                                sb.Append("数量大于0时,金额不能小于0;");
                            }
                            #endregion

                            LogHelper.Default.WriteInfo("验证批号、生产日期、到期日期");
                            #region 验证批号、生产日期、到期日期
                            // When any of batch, production date or end date is given, all three
                            // together with goods, warehouse, properties and position must match
                            // an existing stock detail row exactly. When none is given, all three
                            // are stored as empty strings.
                            if (!string.IsNullOrEmpty(item.BatchNumber) || !string.IsNullOrEmpty(item.ProductDate) || !string.IsNullOrEmpty(item.EndDate))
                            {
                                var query = sqlContext.db.Queryable<GoodsStockDetailModel, GoodsStockModel>((sd, sm) => new JoinQueryInfos(JoinType.Inner, sd.GoodsID == sm.GoodsID && sd.StockID == sm.StockID)).With(SqlWith.NoLock).Where((sd, sm) => sd.GoodsID == item.GoodsID && sm.WhsID == item.WhsID && sd.Ppt1ID == item.Ppt1ID && sd.Ppt2ID == item.Ppt2ID && sd.WhsPtID == item.WhsPtID && sd.BatchNumber == item.BatchNumber && sd.ProductDate == item.ProductDate && sd.EndDate == item.EndDate).ToList();
                                if (query.Count <= 0)
                                {
                                    sb.Append("所传入的批号、生产日期、有效期至在系统库存里未找到相关的记录;");
                                }
                            }
                            else
                            {
                                item.BatchNumber = string.IsNullOrEmpty(item.BatchNumber) ? "" : item.BatchNumber;
                                item.ProductDate = string.IsNullOrEmpty(item.ProductDate) ? "" : DateTime.Parse(item.ProductDate).ToString("yyyy-MM-dd");
                                item.EndDate = string.IsNullOrEmpty(item.EndDate) ? "" : DateTime.Parse(item.EndDate).ToString("yyyy-MM-dd");
                            }
                            #endregion

                            LogHelper.Default.WriteInfo("验证明细表常规字段");
                            #region 明细表常规字段赋值
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            // Every line is marked with the default input-price mode and as
                            // batch-selected.
                            item.InPutPrice = (int)InPutPriceEnum.DefaultPricel;
                            item.IsSelectBatch = true;
                            // The N4 format round-trip limits quantities to 4 decimal places, and
                            // a null quantity becomes 0.
                            item.Qty = decimal.Parse(string.Format("{0:N4}", item.Qty ?? 0));
                            item.BSQty = decimal.Parse(string.Format("{0:N4}", item.BSQty ?? 0));
                            #endregion

                            // The loop stops at the first line with errors. Lines after it are
                            // neither validated nor normalised, and the serial check below runs
                            // only for lines that passed.
                            if (!string.IsNullOrEmpty(sb.ToString()))
                            {
                                billBodySbx.Append("明细表商品编号【" + item.GoodsNo + "】:" + sb.ToString());
                                break;
                            }


                            LogHelper.Default.WriteInfo("验证报损单序列号");
                            #region  报损单序列号
                            StringBuilder Serialsb = new StringBuilder();
                            // The goods is reloaded by the resolved GoodsID to read its serial
                            // flag.
                            GoodsModel good = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsID == item.GoodsID);
                            if (good.IsSerial == false)
                            {
                                // Non-serial goods must send no serial numbers.
                                if (item.LossSpillSerial.Count > 0)
                                {
                                    Serialsb.Append("商品编号为【" + good.GoodsNo + "】的商品不是序列号商品，不能有序列号;");
                                    billBodySbx.Append(Serialsb.ToString());
                                }
                            }
                            else
                            {
                                // For serial goods, the number of serials must equal the base
                                // quantity. Example: BSQty 3 needs exactly three entries.
                                if (item.BSQty != item.LossSpillSerial.Count)
                                {
                                    Serialsb.Append("序列号商品的序列号个数与基本数量不等");
                                    billBodySbx.Append(Serialsb.ToString());
                                }
                                else
                                {
                                    // Serialsb is not cleared between serials. Each later serial's
                                    // entry in billBodySbx therefore repeats the messages of the
                                    // serials before it.
                                    foreach (var sell in item.LossSpillSerial)
                                    {
                                        sell.BillTypeID = (int)BillTypeEnum.ElyLossSpill;

                                        if (string.IsNullOrEmpty(sell.Serial))
                                        {
                                            Serialsb.Append("序列号不能为空;");
                                        }
                                        // A serial is accepted only when it is currently in stock
                                        // (Flag In) for this goods, warehouse and position.
                                        GoodsSerialModel model = sqlContext.db.Queryable<GoodsSerialModel>().First(p => p.Flag == (int)SerialFlagEnum.In && p.Serial == sell.Serial && p.GoodsID == item.GoodsID && p.WhsID == item.WhsID && p.WhsPtID == item.WhsPtID);

                                        LogHelper.Default.WriteInfo("验证序列号");
                                        if (string.IsNullOrEmpty(sell.Serial))
                                        {
                                            Serialsb.Append("当前明细行商品已启用序列号管理，当前序列号不能为空;");
                                        }
                                        else if (model == null)
                                        {
                                            Serialsb.Append("当前所传入的序列号【" + sell.Serial + "】，在序列号库里不存在，请确认仓库、货位、商品维度是否准确;");
                                        }

                                        LogHelper.Default.WriteInfo("验证成本单价");
                                        // The serial's cost and remark are copied from the stock
                                        // serial record. When there is no record, they fall back
                                        // to zero and an empty string.
                                        sell.CostPrice = model == null ? decimal.Zero : model.CostPrice;
                                        LogHelper.Default.WriteInfo("处理备注");
                                        sell.Remark = model == null ? "" : model.Remark;
                                        if (Serialsb.ToString() != "")
                                        {
                                            billBodySbx.Append("报损单序列号【" + sell.Serial + "】:" + Serialsb.ToString());
                                        }
                                    }
                                }
                            }

                            #endregion
                        }
                    }

                    #region 验证单据数量
                    LogHelper.Default.WriteInfo("验证数量合计");
                    // The header quantity must equal the sum of detail Qty, not BSQty, using the
                    // values rounded above.
                    if (LossSpillBill.BillQty == null || LossSpillBill.BillQty == 0)
                    {
                        sbx.Append("数量合计不能为空或为0;");
                    }
                    else
                    {
                        if (LossSpillBill.BillQty != LossSpillBill.LossSpillDetail.Sum(a => a.Qty))
                        {
                            sbx.Append("数量合计与明细表的数量合计不一致;");
                        }
                    }
                    #endregion
                    LogHelper.Default.WriteInfo("验证合计金额");
                    #region 验证合计金额
                    if (LossSpillBill.Total == null)
                    {
                        sbx.Append("合计金额不能为空;");
                    }
                    else
                    {
                        // The header total must equal the sum of the detail amounts after each
                        // amount was rounded to 2 places.
                        if (LossSpillBill.Total != LossSpillBill.LossSpillDetail.Sum(a => a.GoodsCostTotal))
                        {
                            sbx.Append("折前金额合计与明细表折前金额合计不一致;");
                        }
                    }
                    #endregion

                    // Header errors come first, then detail errors. Any text at all blocks the
                    // save.
                    sbx.Append(billBodySbx);
                    if (string.IsNullOrEmpty(sbx.ToString()))
                    {
                        // The header totals are normalised the same way as the lines: quantity to
                        // 4 places and amount to 2.
                        LossSpillBill.BillQty = decimal.Parse(string.Format("{0:N4}", LossSpillBill.BillQty));
                        LossSpillBill.Total = decimal.Parse(string.Format("{0:N2}", LossSpillBill.Total));

                        LogHelper.Default.WriteInfo("保存报损单;");
                        // The header insert, the index record, and the details with their serials
                        // share this transaction.
                        sqlContext.db.BeginTran();
                        // The returned identity becomes BillNo and is also returned to the caller
                        // through rm.Data.
                        getid = sqlContext.db.Insertable(LossSpillBill).ExecuteReturnIdentity();

                        if (getid > 0)
                        {
                            LossSpillBill.BillNo = getid;

                            if (LossSpillBill.IndexDefined != null)
                            {
                                LossSpillBill.IndexDefined.BillNo = getid;
                                // 305 is the bill type number used here, for saving details, for
                                // posting and for audit submission.
                                LossSpillBill.IndexDefined.BillType = 305;
                                sqlContext.db.Insertable(LossSpillBill.IndexDefined).ExecuteCommand();
                            }
                            
                            // Details and their LossSpillSerial lists are saved under the new bill
                            // ID.
                            toolPublic.SaveDeteilAndSerial<LossSpillSerialModel>(LossSpillBill.LossSpillDetail,getid, 305, "LossSpillSerial");

                        }
                        // The commit runs whether or not getid was positive.
                        sqlContext.db.CommitTran();
                        rm = ToolHelper.GetResultMsg("", saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功;");
                    }
                    else
                    {
                        rm = ToolHelper.GetResultMsg("主表:", sbx);
                        sqlContext.db.RollbackTran();
                        LogHelper.Default.WriteInfo("保存失败;");
                    }
                }
                // Only a successfully saved bill goes on to posting or audit submission.
                if (rm.Success)
                {
                    if (IsPosting == (int)SaveStateEnum.Posting)
                    {
                        sbx.Append("执行过账;");
                        try
                        {
                            // Posting replaces the save result with its own message, using the
                            // creator ID resolved during validation.
                            rm = toolPublic.SavePostMsg(LossSpillBill.Creator, getid, 305);
                        }
                        catch (Exception ex)
                        {
                            rm = ToolHelper.GetResultMsg("过账失败:" + ex.Message, none);
                            sqlContext.db.RollbackTran();
                        }
                        
                    }
                    else if (IsPosting == (int)SaveStateEnum.SubmitAudit)
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            string msg = "";
                            // When submission succeeds, the reply reports audit success. When it
                            // returns false, the reply still reports a successful save, because
                            // the bill stays stored as a draft.
                            if (toolAudit.Post(LossSpillBill, 0, 305, (int)StockAuditStatus.NotAudit, "PD_LossSpillBill", "PD_LossSpillDetail", ref msg))
                            {
                                rm = ToolHelper.GetResultMsg("", auditSuccess);
                            }
                            else
                            {
                                rm = ToolHelper.GetResultMsg("", saveSuccess);
                            }
                        }
                        catch (Exception ex)
                        {
                            rm = ToolHelper.GetResultMsg("提交审核失败:" + ex.Message, none);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a null detail list or a failed date parse, rolls back
                // and returns the exception message.
                sqlContext.db.RollbackTran();
                rm.Success = false;
                rm.Data = "";
                rm.Message = ex.Message;
                LogHelper.Default.WriteInfo("保存异常:" + ex.Message);
            }

            // Data is overwritten with the bill ID in every path. It is 0 when nothing was
            // inserted.
            rm.Data = getid;
            return rm;
        }
        #endregion
    }
}
