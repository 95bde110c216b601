/*
 * Validates and stores a same-price transfer bill sent as a dynamic JSON payload, then optionally
 * posts it or submits it for audit. The header under data.data.AllotBill is checked field by
 * field, and its codes are turned into database IDs. Each detail line and its serial numbers are
 * checked and filled with defaults and derived amounts. Header problems collect in errormsg and
 * line problems in detailmsg, and only when both are empty is anything written: one transaction
 * inserts the header, its optional index record and then the lines and serials. The IsPosting
 * flag, read first, picks the step that runs after a successful save, and the new identity is
 * returned in result.Data.
 */
using JalleDex.Common;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.AllotBill;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.PD;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 仓库相关
    /// </summary>
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 同价调拨单插入
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ResultMsg AllotBillAdd(dynamic data)
        {
            ResultMsg result = new ResultMsg();
            // Header-level messages. Detail messages are appended to this builder just before the
            // save decision, so any text in it blocks the save.
            StringBuilder errormsg = new StringBuilder();
            // Line and serial messages, kept apart until they are merged into errormsg after all
            // lines are checked.
            StringBuilder detailmsg = new StringBuilder();
            // Identity of the inserted header. It stays 0 unless the insert runs, and it is copied
            // into result.Data on every return path, including after an exception.
            int id = 0;
            try
            {
                LogHelper.Default.WriteInfo("开始执行同价调拨单插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // An absent IsPosting means 0, which only saves. A value of 1 posts the bill after
                // saving and 2 submits it for audit. Non-numeric text makes Convert.ToInt32 throw,
                // which ends in the outer catch.
                int postOrCheck = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);
                // The JSON round trip turns the dynamic sub-object into a typed model. A missing
                // AllotBill gives null, which skips all validation and saving.
                AllotBillModel AllotBill = JsonConvert.DeserializeObject<AllotBillModel>(JsonConvert.SerializeObject(data.data.AllotBill));
                if (AllotBill != null)
                {
                    LogHelper.Default.WriteInfo("验证单据编号");
                    // An empty code and an already stored code are reported separately. The
                    // duplicate lookup reads with NOLOCK.
                    if (string.IsNullOrEmpty(AllotBill.BillCode))
                    {
                        errormsg.Append("单据编号不能为空;");
                    }
                    else if (sqlContext.db.Queryable<AllotBillModel>().With(SqlWith.NoLock).Where(a => a.BillCode == AllotBill.BillCode).Any())
                    {
                        errormsg.Append("单据编号已存在;");
                    }
                    LogHelper.Default.WriteInfo("验证单据日期");
                    if (AllotBill.BillDate == null)
                    {
                        errormsg.Append("单据日期不能为空;");
                    }
                    LogHelper.Default.WriteInfo("验证调出仓库");
                    if (string.IsNullOrEmpty(AllotBill.OutWhsCode))
                    {
                        errormsg.Append("调出仓库不能为空;");
                    }
                    else
                    {
                        // First gives null when no warehouse has this number. The resolved WhsID
                        // is written onto the header so that detail lines without their own
                        // warehouse can inherit it.
                        var outwhs = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).First(a => a.WhsNO == AllotBill.OutWhsCode);
                        if (outwhs == null)
                        {
                            errormsg.Append("出仓库不存在;");
                        }
                        else
                        {
                            AllotBill.OutWhsID = outwhs.WhsID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证调入仓库");
                    if (string.IsNullOrEmpty(AllotBill.InWhsCode))
                    {
                        errormsg.Append("调入仓库不能为空;");
                    }
                    else
                    {
                        var inwhs = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).First(a => a.WhsNO == AllotBill.InWhsCode);
                        if (inwhs == null)
                        {
                            errormsg.Append("调入仓库不存在;");
                        }
                        else
                        {
                            AllotBill.InWhsID = inwhs.WhsID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证部门");
                    // Without a department code, the department comes from the employee whose code
                    // equals ElyCode, compared untrimmed. With a code, the trimmed value must
                    // match a department.
                    if (string.IsNullOrEmpty(AllotBill.DeptCode))
                    {
                        var dept = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == AllotBill.ElyCode);
                        if (dept == null)
                        {
                            errormsg.Append("未获取到部门;");
                        }
                        else
                        {
                            AllotBill.DeptID = dept.DeptId;
                        }
                    }
                    else
                    {
                        var dept = sqlContext.db.Queryable<DeptModel>().With(SqlWith.NoLock).First(a => a.DeptCode == AllotBill.DeptCode.Trim());
                        if (dept == null)
                        {
                            errormsg.Append("部门不存在;");
                        }
                        else
                        {
                            AllotBill.DeptID = dept.DeptID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证经手人");
                    // The handler is looked up only when a code is given, and the code is trimmed
                    // first. The three branches below tell apart a missing, an unknown and a found
                    // handler.
                    var _ely = string.IsNullOrEmpty(AllotBill.ElyCode) ? null : sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).First(a => a.ElyCode == AllotBill.ElyCode.Trim());
                    if (string.IsNullOrEmpty(AllotBill.ElyCode))
                    {
                        errormsg.Append("经手人不能为空;");
                    }
                    else if (_ely == null)
                    {
                        errormsg.Append("经手人不存在;");
                    }
                    else
                    {
                        AllotBill.ElyID = _ely.ElyID;
                    }
                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(AllotBill.CreatorNo))
                    {
                        errormsg.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // The creator must be an employee that also has an operator row joined on
                        // ElyID. The first match's ElyID becomes Creator, and Creator is later
                        // passed to posting.
                        var elyList = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).With(SqlWith.NoLock).Where(em => em.ElyCode == AllotBill.CreatorNo).ToList();
                        if (elyList.Count <= 0)
                        {
                            errormsg.Append("制单人不存在;");
                        }
                        else
                        {
                            AllotBill.Creator = elyList[0].ElyID;
                        }
                    }
                    // A missing config or a value of 0 means no separate inspection: the bill gets
                    // InspectTag 1, and each line's InspectQty later equals its BSQty. Any other
                    // value sets InspectTag to 0, and InspectQty then stays 0.
                    var InspectTagCfg = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "AllotWithInspect");
                    if (InspectTagCfg == null || InspectTagCfg.CfgValue == 0)
                    {
                        AllotBill.InspectTag = 1;
                    }
                    else
                    {
                        AllotBill.InspectTag = 0;
                    }
                    // These are server-side defaults. The bill is stored as an unposted,
                    // unaudited, non-red draft of bill type 301, with a placeholder post time and
                    // a null verify date. Summary and Description become empty strings when
                    // missing.
                    AllotBill.CreateTime = DateTime.Now;
                    AllotBill.PosElyID = 0;
                    AllotBill.PosTime = Convert.ToDateTime("1900-01-01 00:00:00");
                    AllotBill.Summary = string.IsNullOrEmpty(AllotBill.Summary) ? "" : AllotBill.Summary;
                    AllotBill.Description = string.IsNullOrEmpty(AllotBill.Description) ? "" : AllotBill.Description;
                    AllotBill.Red = 0;
                    AllotBill.IsDraft = true;
                    AllotBill.BillTypeID = 301;
                    AllotBill.AuditStatus = 0;
                    AllotBill.VerifyElyID = 0;
                    AllotBill.VerifyDate = null;
                    LogHelper.Default.WriteInfo("验证同价调拨单明细");
                    // A null AllotDetail throws here and ends in the outer catch. An empty list
                    // skips the line checks, but it is still rejected by the quantity-total check,
                    // because BillQty 0 fails and any other BillQty differs from the sum 0.
                    if (AllotBill.AllotDetail.Count > 0)
                    {
                        foreach (AllotDetailModel item in AllotBill.AllotDetail)
                        {
                            // Per-line messages. As soon as any check below fails, the line is
                            // reported and the loop stops.
                            StringBuilder addmsg = new StringBuilder();
                            // Each line takes the header's bill date.
                            item.BillDate = AllotBill.BillDate;
                            if (item.ReqDID == null)
                            {
                                item.ReqDID = 0;
                            }
                            LogHelper.Default.WriteInfo("验证商品ID");
                            if (string.IsNullOrEmpty(item.GoodsNo))
                            {
                                addmsg.Append("商品不能为空;");
                            }
                            else
                            {
                                // The found GoodsID is used later by the barcode, batch-stock and
                                // serial queries.
                                var goods = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsNo == item.GoodsNo);
                                if (goods == null)
                                {
                                    addmsg.Append("商品不存在;");
                                }
                                else
                                {
                                    item.GoodsID = goods.GoodsID;
                                }
                            }
                            LogHelper.Default.WriteInfo("验证属性");
                            // Null property IDs become 0 so that the comparisons and the stock
                            // match below work on numbers.
                            if (item.Ppt1ID == null)
                            {
                                item.Ppt1ID = 0;
                            }
                            if (item.Ppt2ID == null)
                            {
                                item.Ppt2ID = 0;
                            }
                            // PropertyM is read once per line. A missing config or 0 discards any
                            // property IDs sent, and 1 validates them. Any other value keeps the
                            // IDs without checking them.
                            var PropertyManagement = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "PropertyM");
                            if (PropertyManagement == null || PropertyManagement.CfgValue == 0)
                            {
                                item.Ppt1ID = 0;
                                item.Ppt2ID = 0;
                            }
                            else if (PropertyManagement.CfgValue == 1)
                            {
                                // The goods is matched by GoodsNo or by its numeric ID as text. A
                                // PptGroupID of 0 means the goods has no property group, so any
                                // non-zero property ID is an error.
                                if (Convert.ToInt32(sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsID.ToString() == item.GoodsNo || a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First()) == 0)
                                {
                                    if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                    {
                                        addmsg.Append("当前商品未启用属性管理;");
                                    }
                                }
                                else
                                {
                                    // The join with the goods' property group fetches the group's
                                    // pair of IDs. When no row is found, the line is also reported
                                    // as an unknown property value.
                                    var pptGroup = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.PptGroupID == gm.PptGroupID)).With(SqlWith.NoLock).Where((gp, gm) => gm.GoodsID.ToString() == item.GoodsNo || gm.GoodsNo == item.GoodsNo).Select((gp, gm) => new { gp.Ppt1ID, gp.Ppt2ID }).First();
                                    if (pptGroup != null)
                                    {
                                        // The line is rejected when either property ID differs
                                        // from the group's values.
                                        if (item.Ppt1ID != pptGroup.Ppt1ID || item.Ppt2ID != pptGroup.Ppt2ID)
                                        {
                                            addmsg.Append("属性值不存在;");
                                        }
                                    }
                                    else
                                    {
                                        addmsg.Append("属性值不存在;");
                                    }
                                }
                            }
                            LogHelper.Default.WriteInfo("验证调入仓库和调出仓库");
                            int inWhsID = 0;
                            int OutWhsID = 0;
                            // This setting decides whether bill type 301 allows a different
                            // warehouse on each line. It is re-read for every line, and any value
                            // other than 1 selects the single-warehouse rule.
                            var multiple = sqlContext.db.Ado.GetScalar("select IsUseMultiWhs from SS_BillMultiWhsSet(NOLOCK) where billtypeid=301");
                            // A line without its own code inherits the header's resolved ID, but
                            // the local inWhsID then stays 0. An unknown code also yields 0 from
                            // First.
                            if (string.IsNullOrEmpty(item.InWhsCode))
                            {
                                item.InWhsID = AllotBill.InWhsID;
                            }
                            else
                            {
                                inWhsID = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.InWhsCode).Select(a => a.WhsID).First();
                                item.InWhsID = Convert.ToInt32(inWhsID);
                            }
                            if (string.IsNullOrEmpty(item.OutWhsCode))
                            {
                                item.OutWhsID = AllotBill.OutWhsID;
                            }
                            else
                            {
                                OutWhsID = sqlContext.db.Queryable<WhsModel>().With(SqlWith.NoLock).Where(a => a.WhsNO == item.OutWhsCode).Select(a => a.WhsID).First();
                                item.OutWhsID = Convert.ToInt32(OutWhsID);
                            }
                            // In multi-warehouse mode the local lookups are checked, so each line
                            // must name both warehouses itself and both must exist. Otherwise the
                            // line's resolved IDs must equal the header's.
                            if (Convert.ToInt32(multiple) == 1)
                            {
                                if (inWhsID == 0)
                                {
                                    addmsg.Append("调入仓库不存在;");
                                }
                                if (OutWhsID == 0)
                                {
                                    addmsg.Append("调出仓库不存在;");
                                }
                            }
                            else
                            {
                                if (item.InWhsID != AllotBill.InWhsID || item.OutWhsID != AllotBill.OutWhsID)
                                {
                                    addmsg.Append("同价调拨单未启用多仓库业务，明细仓库必须与主表仓库一致;");
                                }
                            }
                            LogHelper.Default.WriteInfo("验证货位");
                            // Each side defaults to the warehouse's position of type 1, or to 0
                            // when there is none. Explicit position codes below can replace this
                            // default.
                            var inWhsPt = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtType == 1 && a.WhsID == item.InWhsID).Select(a => a.WhsPtID).First();
                            item.InWhsPtID = Convert.ToInt32(inWhsPt);
                            var OutWhsPt = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtType == 1 && a.WhsID == item.OutWhsID).Select(a => a.WhsPtID).First();
                            item.OutWhsPtID = Convert.ToInt32(OutWhsPt);
                            var HasWhsPt = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "HasWhsPt");
                            // Position codes are honoured only when HasWhsPt is 1, and each code
                            // must belong to the line's own warehouse on that side. Without that
                            // config, codes are ignored and the defaults stay.
                            if (HasWhsPt != null && HasWhsPt.CfgValue == 1)
                            {
                                if (!string.IsNullOrEmpty(item.InWhsPtCode))
                                {
                                    var inWhsPtID = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtNO == item.InWhsPtCode && a.WhsID == item.InWhsID).Select(a => a.WhsPtID).First();

                                    if (Convert.ToInt32(inWhsPtID) == 0)
                                    {
                                        addmsg.Append("调入货位与仓库不匹配;");
                                    }
                                    else
                                    {
                                        item.InWhsPtID = Convert.ToInt32(inWhsPtID);
                                    }
                                }
                                if (!string.IsNullOrEmpty(item.OutWhsPtCode))
                                {
                                    var outWhsPtID = sqlContext.db.Queryable<WhsPositionModel>().With(SqlWith.NoLock).Where(a => a.WhsPtNO == item.OutWhsPtCode && a.WhsID == item.OutWhsID).Select(a => a.WhsPtID).First();
                                    if (Convert.ToInt32(outWhsPtID) == 0)
                                    {
                                        addmsg.Append("调出货位与仓库不匹配;");
                                    }
                                    else
                                    {
                                        item.OutWhsPtID = Convert.ToInt32(outWhsPtID);
                                    }
                                }
                            }
                            LogHelper.Default.WriteInfo("验证单位及单位换算关系");
                            if (item.UnitID == null)
                            {
                                // Unit 1 is assumed when no unit is sent.
                                item.UnitID = 1;
                            }
                            // These are the price rows for this goods in this unit, and none means
                            // the goods has no such unit. Unit 1 always gets factor 1 and units 2
                            // and 3 take the first row's Convfactor. Other unit IDs keep whatever
                            // factor was sent.
                            var ConvfactoryList = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.GoodsID == gm.GoodsID)).With(SqlWith.NoLock).Where((gp, gm) => gp.UnitID == item.UnitID && (gm.GoodsID.ToString() == item.GoodsNo || gm.GoodsNo == item.GoodsNo)).ToList();
                            if (ConvfactoryList.Count == 0)
                            {
                                addmsg.Append("单位不存在;");
                            }
                            if (item.UnitID == 1)
                            {
                                item.Convfactor = 1;
                            }
                            else if (item.UnitID == 2 || item.UnitID == 3)
                            {
                                if (ConvfactoryList.Count > 0)
                                {
                                    item.Convfactor = Convert.ToDecimal(ConvfactoryList[0].Convfactor);
                                }
                            }
                            // A missing cost price becomes 0, which makes the line's amounts 0.
                            if (item.CostPrice == null)
                            {
                                item.CostPrice = 0;
                            }
                            LogHelper.Default.WriteInfo("验证数量");
                            // Qty must be positive. It is rounded to 4 decimals here, before it
                            // feeds the base-quantity check and the BillQty total.
                            if (item.Qty == null || item.Qty <= 0)
                            {
                                addmsg.Append("数量不能为空或小于等于0;");
                            }
                            else
                            {
                                item.Qty = Math.Round(Convert.ToDecimal(item.Qty), 4);
                            }
                            LogHelper.Default.WriteInfo("验证基本数量");
                            if (item.BSQty == null || item.BSQty <= 0)
                            {
                                addmsg.Append("基本数量不能为空或为0;");
                            }
                            else
                            {
                                // For non-base units, BSQty must be close to Qty × Convfactor: the
                                // difference is rounded to one decimal and may be at most 0.5
                                // either way. Example: Qty 2 with Convfactor 12 gives 24. BSQty
                                // 24.4 gives 0.4 and passes, while BSQty 24.6 gives 0.6 and fails.
                                if (item.Convfactor != 1)
                                {
                                    decimal? math = Math.Round(Convert.ToDecimal(item.Qty * item.Convfactor), 6);
                                    decimal c = Math.Round(Convert.ToDecimal(item.BSQty - math), 1);
                                    if (c > Convert.ToDecimal(0.5) || c < Convert.ToDecimal(-0.5))
                                    {
                                        addmsg.Append("单位换算关系≠1时，基本单位数量必须等于数量*单位换算关系;");
                                    }
                                }
                            }
                            //验证副单位数量
                            if (toolPublic.GetMustRecordedSubUnit())
                            {
                                if (item.DeputyUnitQty == null)
                                {
                                    addmsg.Append("副单位数量不能为空;");
                                }
                            }
                            else
                            {
                                // When the sub-unit is not mandatory, a missing DeputyUnitQty
                                // defaults to 0. When it is mandatory, the branch above rejects
                                // null instead.
                                item.DeputyUnitQty = item.DeputyUnitQty != null ? item.DeputyUnitQty : 0;
                            }
                            LogHelper.Default.WriteInfo("验证验货数量");
                            // This reuses the header's inspection config, so without separate
                            // inspection the whole base quantity counts as inspected.
                            if (InspectTagCfg == null || InspectTagCfg.CfgValue == 0)
                            {
                                item.InspectQty = item.BSQty;
                            }
                            else
                            {
                                item.InspectQty = 0;
                            }
                            LogHelper.Default.WriteInfo("验证批号、生产日期、到期日期");
                            // Any one of batch number, production date or expiry date triggers a
                            // match of all three against stock detail for the outbound warehouse,
                            // outbound position, goods and properties. A blank field among them
                            // must therefore also be blank in stock.
                            if (!string.IsNullOrEmpty(item.BatchNumber) || !string.IsNullOrEmpty(item.ProductDate) || !string.IsNullOrEmpty(item.EndDate))
                            {
                                var batchs = sqlContext.db.Queryable<GoodsStockDetailModel, GoodsStockModel>((sd, sm) => new JoinQueryInfos(JoinType.Inner, sd.GoodsID == sm.GoodsID && sd.StockID == sm.StockID)).With(SqlWith.NoLock).Where((sd, sm) => sd.GoodsID == item.GoodsID && sm.WhsID == item.OutWhsID && sd.Ppt1ID == item.Ppt1ID && sd.Ppt2ID == item.Ppt2ID && sd.WhsPtID == item.OutWhsPtID && sd.BatchNumber == item.BatchNumber && sd.ProductDate == item.ProductDate && sd.EndDate == item.EndDate).ToList();
                                if (batchs.Count <= 0)
                                {
                                    addmsg.Append("所传入的批号、生产日期、有效期至在系统库存里未找到相关的记录;");
                                }
                            }
                            else
                            {
                                // This branch runs only when all three fields are empty, so each
                                // is set to an empty string.
                                item.BatchNumber = string.IsNullOrEmpty(item.BatchNumber) ? "" : item.BatchNumber;
                                item.ProductDate = !string.IsNullOrEmpty(item.ProductDate) ? DateTime.Parse(item.ProductDate).ToString("yyyy-MM-dd") : "";
                                item.EndDate = !string.IsNullOrEmpty(item.EndDate) ? DateTime.Parse(item.EndDate).ToString("yyyy-MM-dd") : "";
                            }
                            // The barcode comes from the price row for this goods and unit.
                            item.BarCode = sqlContext.db.Queryable<GoodsPriceModel>().Where(a => a.GoodsID == item.GoodsID && a.UnitID == item.UnitID).Select(b => b.BarCode).First();
                            // Amounts are rounded by formatting and then parsing back.
                            // GoodsCostTotal is BSQty × CostPrice at 2 decimals, for example 3 ×
                            // 2.5 gives 7.50. AllotTotal copies that total and AllotPrice is
                            // CostPrice at 8 decimals, so the transfer price equals the cost
                            // price.
                            item.GoodsCostTotal = decimal.Parse(string.Format("{0:N2}", item.BSQty * item.CostPrice));
                            item.AllotPrice = decimal.Parse(string.Format("{0:N8}", item.CostPrice));
                            item.AllotTotal = decimal.Parse(string.Format("{0:N2}", item.GoodsCostTotal));
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            item.InPutPrice = 1;
                            item.VerifyQty = 0;
                            item.IsSelectBatch = true;
                            // Quantities are rounded again to 4 decimals and CostPrice to 8. A
                            // null Qty or BSQty becomes 0 here, although such a line has already
                            // failed above.
                            item.Qty = decimal.Parse(string.Format("{0:N4}", item.Qty ?? 0));
                            item.BSQty = decimal.Parse(string.Format("{0:N4}", item.BSQty ?? 0));
                            item.InspectQty = decimal.Parse(string.Format("{0:N4}", item.InspectQty));
                            item.CostPrice = decimal.Parse(string.Format("{0:N8}", item.CostPrice));
                            // The first line with any error is reported under its goods number and
                            // ends the loop. Later lines, and this line's serials, go unchecked.
                            if (!string.IsNullOrEmpty(addmsg.ToString()))
                            {
                                detailmsg.Append("明细表商品编号【" + item.GoodsNo + "】:" + addmsg.ToString());
                                break;
                            }
                            //验证序列号
                            LogHelper.Default.WriteInfo("验证同价调拨单序列号");
                            addmsg = new StringBuilder();
                            // Serial checks collect into a fresh builder and go straight into
                            // detailmsg without stopping the loop. This point is reached only when
                            // the goods was found, since an unknown GoodsNo already failed above.
                            GoodsModel goodsModel = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsID == item.GoodsID);
                            if (goodsModel.IsSerial == false)
                            {
                                if (item.AllotSerial.Count > 0)
                                {
                                    addmsg.Append("商品编号为【" + goodsModel.GoodsNo + "】的商品不是序列号商品，不能有序列号;");
                                    detailmsg.Append(addmsg.ToString());
                                }
                            }
                            else
                            {
                                // A serial-managed line needs exactly one serial per base unit, so
                                // BSQty 3 needs three entries. A fractional BSQty can never match.
                                if (item.BSQty != item.AllotSerial.Count)
                                {
                                    addmsg.Append("序列号商品的序列号个数与基本数量不等;");
                                    detailmsg.Append(addmsg.ToString());
                                }
                                else
                                {
                                    foreach (AllotSerialModel serial in item.AllotSerial)
                                    {
                                        serial.BillTypeID = 301;
                                        // A serial is accepted only if a record with Flag 1 exists
                                        // for the same goods, outbound warehouse and outbound
                                        // position.
                                        GoodsSerialModel goodsSerialModel = sqlContext.db.Queryable<GoodsSerialModel>().First(a => a.Flag == 1 && a.Serial == serial.Serial && a.GoodsID == item.GoodsID && a.WhsID == item.OutWhsID && a.WhsPtID == item.OutWhsPtID);
                                        //序列号验证
                                        LogHelper.Default.WriteInfo("验证序列号");
                                        if (string.IsNullOrEmpty(serial.Serial))
                                        {
                                            addmsg.Append("当前明细行商品已启用序列号管理，当前序列号不能为空;");
                                        }
                                        else if (goodsSerialModel == null)
                                        {
                                            addmsg.Append("在序列号库里不存在，请确认仓库、货位、商品维度是否准确;");
                                        }
                                        //成本单价
                                        LogHelper.Default.WriteInfo("验证成本单价");
                                        // Each serial takes its stored cost and remark, or 0 and
                                        // an empty remark when no record is found. Its transfer
                                        // price equals that cost.
                                        serial.CostPrice = goodsSerialModel == null ? 0.0M : goodsSerialModel.CostPrice;
                                        //备注
                                        LogHelper.Default.WriteInfo("处理备注");
                                        serial.Remark = goodsSerialModel == null ? "" : goodsSerialModel.Remark;
                                        serial.AllotPrice = serial.CostPrice;
                                        if (addmsg.ToString() != "")
                                        {
                                            detailmsg.Append("调拨单序列号【" + serial.Serial + "】:" + addmsg.ToString());
                                        }
                                    }

                                }
                            }
                        }
                    }
                    LogHelper.Default.WriteInfo("验证数量合计");
                    // BillQty must be non-zero and must equal the sum of the line quantities after
                    // their 4-decimal rounding. For example, lines of 1.5 and 2 need a BillQty of
                    // 3.5.
                    if (AllotBill.BillQty == null || AllotBill.BillQty == 0)
                    {
                        errormsg.Append("数量合计不能为空;");
                    }
                    else
                    {
                        var BillQty = AllotBill.AllotDetail.Sum(a => a.Qty);
                        if (AllotBill.BillQty != BillQty)
                        {
                            errormsg.Append("数量合计与明细表的数量合计不一致;");
                        }
                    }
                    LogHelper.Default.WriteInfo("验证合计金额");
                    if (AllotBill.Total == null)
                    {
                        errormsg.Append("合计金额不能为空;");
                    }
                    else
                    {
                        // Total is compared with the sum of the lines' 2-decimal AllotTotal
                        // values. For example, lines of 7.50 and 1.25 need a Total of 8.75.
                        var Total = AllotBill.AllotDetail.Sum(a => a.AllotTotal);
                        if (AllotBill.Total != Total)
                        {
                            errormsg.Append("合计金额与明细表调拨合计不一致;");
                        }
                    }

                    // Line and serial messages join the header messages, so a problem anywhere
                    // blocks the save.
                    errormsg.Append(detailmsg);
                    if (string.IsNullOrEmpty(errormsg.ToString()))
                    {
                        AllotBill.BillQty = decimal.Parse(string.Format("{0:N4}", AllotBill.BillQty));
                        AllotBill.Total = decimal.Parse(string.Format("{0:N2}", AllotBill.Total));
                        // Header, index record, lines and serials are written in one transaction.
                        // The header goes first because its identity becomes the bill number for
                        // everything after it.
                        sqlContext.db.BeginTran();
                        id = sqlContext.db.Insertable(AllotBill).ExecuteReturnIdentity();
                        if (id > 0)
                        {
                            AllotBill.BillNo = id;
                            // The optional index record is tied to the new bill by its number and
                            // by type 301.
                            if (AllotBill.IndexDefined != null)
                            {
                                AllotBill.IndexDefined.BillNo = id;
                                AllotBill.IndexDefined.BillType = 301;
                                sqlContext.db.Insertable<BillIndexDefinedModel>(AllotBill.IndexDefined).ExecuteCommand();
                            }
                            // The shared helper saves the lines and their serials under the new id
                            // and type 301, with the serial table name passed in.
                            this.toolPublic.SaveDeteilAndSerial<AllotSerialModel>(AllotBill.AllotDetail, id, 301, "AllotSerial");
                        }
                        sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功;");
                    }
                    else
                    {
                        // The collected messages are returned with a header prefix.
                        result = ToolHelper.GetResultMsg("主表:", errormsg);
                        sqlContext.db.RollbackTran();
                        LogHelper.Default.WriteInfo("保存失败;");
                    }
                }
                // Posting or audit runs only after a successful save, once the save transaction
                // has been committed. Its outcome replaces the save result.
                if (result.Success)
                {
                    if (postOrCheck == 1)
                    {
                        errormsg.Append("执行过账;");
                        try
                        {
                            // Posts bill id of type 301 in the creator's name.
                            result = toolPublic.SavePostMsg(AllotBill.Creator, id, 301);
                        }
                        catch (Exception ex)
                        {
                            result = ToolHelper.GetResultMsg("过账失败:" + ex.Message, none);
                            sqlContext.db.RollbackTran();
                        }
                    }
                    if (postOrCheck == 2)
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            string isPosting = "";
                            // Submits the bill for audit with status NotAudit against the
                            // PD_AllotBill and PD_AllotDetail tables. A false return still reports
                            // the save as successful.
                            if (toolAudit.Post(AllotBill, 0, 301, (int)StockAuditStatus.NotAudit, "PD_AllotBill", "PD_AllotDetail", ref isPosting))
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
                            result = ToolHelper.GetResultMsg("提交审核失败:" + ex.Message, none);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here, including one from a null detail or serial list, and
                // the exception message becomes the result message. The empty Data set here is
                // overwritten with id below.
                sqlContext.db.RollbackTran();
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
                LogHelper.Default.WriteInfo("保存异常:" + ex.Message);
            }
            // Data carries the new id, or 0 when the insert did not run.
            result.Data = id;
            return result;
        }
    }
}
