/*
 * Validates an other-inbound warehouse bill posted as JSON, saves it, and then may post it or
 * submit it for audit. The header is checked field by field: codes for partner, handler,
 * department, warehouse and creator are turned into IDs, and fixed defaults are filled in. Each
 * detail line is then resolved and checked, and its serials are gathered into one list. Header
 * errors and detail errors build up in separate builders that are joined at the end. Only when the
 * joined text is empty is the bill inserted in a transaction. IsPosting then chooses posting or
 * audit, and the new ID goes back in Data.
 */
using Autofac.Integration.WebApi;
using JalleDex.Common;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Common;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using JWT;
using JWT.Algorithms;
using JWT.Exceptions;
using JWT.Serializers;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Http;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 仓库管理接口
    /// </summary>
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 保存其他入库单
        /// </summary>
        [HttpPost]
        public ResultMsg InWhsBillAdd(dynamic data)
        {
            // Holds the result. It is replaced by the save, posting or audit outcome, and its Data
            // is always overwritten with insertId just before returning.
            ResultMsg data1 = new ResultMsg();
            // Collects header-level errors and, near the end, the detail errors too. The bill is
            // saved only when this builder's text is empty.
            StringBuilder strValue = new StringBuilder();//错误信息
            // Collects errors from every detail line the loop checks. Each entry is prefixed with
            // the goods number or the serial, and the whole builder is appended to strValue after
            // the header totals are checked.
            StringBuilder strDetailValue = new StringBuilder();//错误信息
            // Gathers the serials of every detail line the loop reaches. This allows one duplicate
            // check across the whole bill rather than per line.
            List<InOutWhsSerialModel> serialData = new List<InOutWhsSerialModel>();//所有序列号信息
            // Stays 0 unless the header insert runs. It is returned in Data on every path, so a
            // caller sees 0 when no header row was inserted.
            int insertId = 0;
            // Any exception below, including one thrown by a lookup, a parse or a conversion, ends
            // in the catch at the bottom, which rolls back and reports ex.Message.
            try
            {
                LogHelper.Default.WriteInfo("开始执行其他入库单插入");
                LogHelper.Default.WriteInfo($"接收参数:{JsonConvert.SerializeObject(data.data)}");
                // A missing flag means 0, which saves only. A value of 1 posts after saving, 2
                // submits for audit, and any other number just saves. A non-numeric value throws
                // and ends in the outer catch.
                int isPosting = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);//请求类型
                // Serializing the dynamic payload and deserializing it again turns it into the
                // typed model. A missing or null InWhsBill yields null, which skips all validation
                // and saving.
                InOutWhsBillModel InWhsBill = JsonConvert.DeserializeObject<InOutWhsBillModel>(JsonConvert.SerializeObject(data.data.InWhsBill));

                if (InWhsBill != null)
                {
                    LogHelper.Default.WriteInfo("验证单据编号");
                    //验证单据编号
                    if (string.IsNullOrEmpty(InWhsBill.BillCode))
                    {
                        strValue.Append("单据编号不能为空;");
                    }
                    else if (sqlContext.db.Queryable<InOutWhsBillModel>().With("WITH(NOLOCK) ").Where(a => a.BillCode == InWhsBill.BillCode).Any())
                    {
                        strValue.Append("单据编号已存在;");
                    }
                    LogHelper.Default.WriteInfo("验证单据日期");
                    //验证单据日期
                    if (InWhsBill.BillDate == null)
                    {
                        strValue.Append("单据日期不能为空;");
                    }

                    LogHelper.Default.WriteInfo("验证往来单位ID");
                    //验证往来单位ID
                    if (!string.IsNullOrEmpty(InWhsBill.BTypeCode))
                    {
                        // The code is trimmed before the lookup, and First gives null when no row
                        // matches, which leads to the message below.
                        BtypeModel btModel = sqlContext.db.Queryable<BtypeModel>().With("WITH(NOLOCK) ").First(a => a.BTypeCode == InWhsBill.BTypeCode.Trim());
                        if (btModel is null)
                        {
                            strValue.Append("往来单位不存在;");
                        }
                        else
                        {
                            InWhsBill.BTypeID = btModel.BTypeID;
                        }
                    }
                    else
                    {
                        InWhsBill.BTypeID = 0;
                    }
                    LogHelper.Default.WriteInfo("验证经手人");
                    //验证经手人
                    EmployeeModel employeeModel = string.IsNullOrEmpty(InWhsBill.ElyCode) ? null : sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").First(a => a.ElyCode == InWhsBill.ElyCode.Trim());
                    if (string.IsNullOrEmpty(InWhsBill.ElyCode))
                    {
                        strValue.Append("经手人不能为空;");
                    }
                    else if (employeeModel is null)
                    {
                        strValue.Append("经手人不存在;");
                    }
                    else
                    {
                        InWhsBill.ElyID = employeeModel.ElyID;
                    }
                    LogHelper.Default.WriteInfo("验证部门");
                    //验证部门
                    if (string.IsNullOrEmpty(InWhsBill.DeptCode))//为空的话
                    {
                        EmployeeModel employee = sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").First(a => a.ElyCode == InWhsBill.ElyCode);
                        if (employee is null)
                        {
                            strValue.Append("未获取到部门;");
                        }
                        else
                        {
                            InWhsBill.DeptID = employee.DeptId;
                        }
                    }
                    else
                    {
                        DeptModel dept = sqlContext.db.Queryable<DeptModel>().With("WITH(NOLOCK) ").First(a => a.DeptCode == InWhsBill.DeptCode.Trim());
                        if (dept is null)
                        {
                            strValue.Append("部门不存在;");
                        }
                        else
                        {
                            InWhsBill.DeptID = dept.DeptID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证出库仓库");
                    //验证出库仓库
                    if (string.IsNullOrEmpty(InWhsBill.WhsNO))
                    {
                        strValue.Append("出库仓库不能为空;");
                    }
                    else
                    {
                        var whsModel = sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").First(a => a.WhsNO == InWhsBill.WhsNO.Trim());
                        if (whsModel is null)
                        {
                            strValue.Append("仓库不存在;");
                        }
                        else
                        {
                            InWhsBill.WhsID = whsModel.WhsID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证制单人");
                    //制单人
                    if (string.IsNullOrEmpty(InWhsBill.CreatorNo))
                    {
                        strValue.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // The creator must be an employee who also has an operator record, found
                        // through an inner join on ElyID. The first match's ElyID becomes Creator,
                        // which is also the user passed to posting later.
                        var Sql = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).With("WITH(NOLOCK) ")
                            .Where((em, om) => em.ElyCode == InWhsBill.CreatorNo.Trim()).ToList();
                        if (Sql.Count <= 0)
                        {
                            strValue.Append("制单人不存在;");
                        }
                        else
                        {
                            InWhsBill.Creator = Sql[0].ElyID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    //常规字段赋值
                    InWhsBill.BillTypeID = 303;
                    InWhsBill.CreateTime = DateTime.Now;
                    InWhsBill.PosElyID = 0;
                    InWhsBill.PosTime = DateTime.MinValue;
                    InWhsBill.Summary = string.IsNullOrEmpty(InWhsBill.Summary) ? "" : InWhsBill.Summary;
                    InWhsBill.Description = string.IsNullOrEmpty(InWhsBill.Description) ? "" : InWhsBill.Description;
                    InWhsBill.Red = 0;
                    InWhsBill.IsDraft = true;
                    InWhsBill.AuditStatus = 0;
                    InWhsBill.VipCardID = 0;
                    InWhsBill.ExchangeCent =0;
                    //验证明细表内容
                    LogHelper.Default.WriteInfo("验证其他入库单明细");
                    // A null detail list makes Count throw and ends in the catch. With an empty
                    // list, the line checks are skipped and the totals checks below fail, because
                    // the sums come to 0 while BillQty must not be 0.
                    if (InWhsBill.InOutWhsDetail.Count > 0)
                    {
                        foreach (var item in InWhsBill.InOutWhsDetail)
                        {
                            // A fresh builder for each line. Its text gets the goods-number prefix
                            // only after all field checks for that line.
                            StringBuilder strDetailValues = new StringBuilder();//错误信息
                            // Every line takes the header's bill date. The line's serials are
                            // gathered right after this, before any check, so the duplicate test
                            // also sees serials from the line that fails.
                            item.BillDate = InWhsBill.BillDate;//赋值单据日期
                            //序列号
                            if (item.InOutWhsSerial.Count > 0)
                            {
                                //明细表中所有序列号信息
                                serialData.AddRange(item.InOutWhsSerial);
                            }

                            LogHelper.Default.WriteInfo("验证商品ID");
                            //验证商品ID
                            if (string.IsNullOrEmpty(item.GoodsNo))
                            {
                                strDetailValues.Append("商品不能为空;");
                            }
                            else
                            {
                                // Looks up the goods by exact GoodsNo. When no row is found,
                                // GoodsID keeps whatever value came in the payload, and the
                                // barcode, date-type and serial queries below use that value.
                                var goodsId = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsNo == item.GoodsNo);
                                if (goodsId is null)
                                {
                                    strDetailValues.Append("商品不存在;");
                                }
                                else
                                {
                                    item.GoodsID = goodsId.GoodsID;
                                }
                            }
                            LogHelper.Default.WriteInfo("验证单位及单位换算关系");
                            //验证单位及单位换算关系
                            if (item.UnitID == null)
                            {
                                // A missing unit defaults to 1.
                                item.UnitID = 1;
                            }
                            // The unit must have a price row for this goods number. The same rows
                            // supply the conversion factor for units 2 and 3.
                            var gpModel = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.GoodsID == gm.GoodsID)).With("WITH(NOLOCK) ")
                                .Where((gp, gm) => gp.UnitID == item.UnitID && gm.GoodsNo == item.GoodsNo).ToList();
                            if (gpModel.Count == 0)
                            {
                                strDetailValues.Append("单位不存在;");
                            }
                            // Unit 1 always gets factor 1, and units 2 and 3 take the first price
                            // row's factor. For example, unit 2 with a row factor of 12 gives
                            // Convfactor 12. Any other unit ID keeps the factor that was sent.
                            if (item.UnitID == 1)
                            {
                                item.Convfactor = 1;
                            }
                            else if (item.UnitID == 2 || item.UnitID == 3)
                            {
                                if (gpModel.Count > 0)
                                {
                                    item.Convfactor = Convert.ToDecimal(gpModel[0].Convfactor);
                                }
                            }
                            LogHelper.Default.WriteInfo("处理条码");
                            //处理条码
                            var barCode = sqlContext.db.Queryable<GoodsPriceModel>().Where(a => a.GoodsID == item.GoodsID && a.UnitID == item.UnitID).Select(a => a.BarCode).First();
                            item.BarCode = barCode == null ? "" : barCode;
                            LogHelper.Default.WriteInfo("验证属性");
                            //验证属性
                            if (item.Ppt1ID == null)
                            {
                                // Null property IDs become 0 before the PropertyM setting decides
                                // whether they are checked.
                                item.Ppt1ID = 0;
                            }
                            if (item.Ppt2ID == null)
                            {
                                item.Ppt2ID = 0;
                            }
                            // When the PropertyM setting is missing or 0, both IDs are forced to
                            // 0. A value of 1 checks them against the goods' property group. Any
                            // other value leaves the IDs as sent, unchecked.
                            var sysCfg = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(c => c.CfgName == "PropertyM");//是否启用属性管理
                                                                                                                                 //未启用属性管理
                            if (sysCfg == null || sysCfg.CfgValue == 0)
                            {
                                item.Ppt1ID = 0;
                                item.Ppt2ID = 0;
                            }
                            else if (sysCfg.CfgValue == 1)
                            {
                                int pptGroupId = Convert.ToInt32(sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ").Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First());//属性计算组ID
                                // A group ID of 0 means the goods has no property group, so any
                                // non-zero property ID is rejected.
                                if (pptGroupId == 0)
                                {
                                    if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                    {
                                        strDetailValues.Append("当前商品未启用属性管理;");
                                    }
                                }
                                else
                                {
                                    // Takes the first row of the goods' property group, and both
                                    // IDs must equal it. For example, a group row of (5, 7)
                                    // accepts only Ppt1ID 5 with Ppt2ID 7, and a missing row is an
                                    // error.
                                    var ppt = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.PptGroupID == gm.PptGroupID)).With("WITH(NOLOCK) ")
                                     .Where((gp, gm) => gm.GoodsNo == item.GoodsNo)
                                     .Select((gp, gm) => new { Ppt1ID = gp.Ppt1ID, Ppt2ID = gp.Ppt2ID }).First();
                                    if (ppt == null)
                                    {
                                        strDetailValues.Append("属性值不存在;");
                                    }
                                    else
                                    {
                                        if (item.Ppt1ID != ppt.Ppt1ID || item.Ppt2ID != ppt.Ppt2ID)
                                        {
                                            strDetailValues.Append("属性值不存在;");
                                        }
                                    }
                                }
                            }
                            LogHelper.Default.WriteInfo("验证仓库");
                            //验证仓库
                            if (string.IsNullOrEmpty(item.WhsNO))//仓库编号为空的话取主表的仓库编号
                            {
                                // A line without a warehouse number takes the header warehouse, so
                                // it always passes the multi-warehouse check.
                                item.WhsID = InWhsBill.WhsID;
                            }
                            else
                            {
                                // When no warehouse has this number, the lookup gives no ID and
                                // Convert.ToInt32 makes item.WhsID 0.
                                var whsModel = sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").Where(a => a.WhsNO == item.WhsNO.Trim()).Select(a => a.WhsID).First();//明细仓库ID
                                // Reads the multi-warehouse switch for bill type 303. A missing
                                // row gives null, which Convert.ToInt32 turns into 0, and that is
                                // treated as switched off.
                                var isUseMultiWhs = sqlContext.db.Ado.GetScalar("select IsUseMultiWhs from SS_BillMultiWhsSet(NOLOCK) where billtypeid=303");//选择启用多仓库TRUE
                                item.WhsID = Convert.ToInt32(whsModel);
                                // When multi-warehouse is on, a line warehouse that differs from
                                // the header's is allowed if its number exists. When it is off,
                                // any difference is an error, including an unknown number that
                                // resolved to 0.
                                if (Convert.ToInt32(isUseMultiWhs) == 1)//选择启用多仓库TRUE
                                {
                                    if (item.WhsID != InWhsBill.WhsID)
                                    {
                                        if (sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").Where(a => a.WhsNO == item.WhsNO.Trim()).ToList().Count == 0)
                                        {
                                            strDetailValues.Append("仓库不存在;");
                                        }
                                    }
                                }
                                else //选择启用多仓库FALSE
                                {
                                    if (item.WhsID != InWhsBill.WhsID)
                                    {
                                        strDetailValues.Append("其他入库单未启用多仓库业务，明细仓库必须与主表仓库一致;");
                                    }
                                }
                            }
                            LogHelper.Default.WriteInfo("验证货位");
                            //验证货位
                            var whsPtID = sqlContext.db.Queryable<WhsPositionModel>().With("WITH(NOLOCK) ").Where(a => a.WhsPtType == 1 && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();//仓库默认货位
                            item.WhsPtID = Convert.ToInt32(whsPtID);
                            // A position number is checked only when HasWhsPt is 1 and a number
                            // was sent. It must belong to the line's warehouse, and otherwise the
                            // default position above stays.
                            var hasWhsPt = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(c => c.CfgName == "HasWhsPt");//是否启用货位
                            if (hasWhsPt != null && hasWhsPt.CfgValue == 1 && !string.IsNullOrEmpty(item.WhsPtNO))
                            {
                                var whsPtIDs = sqlContext.db.Queryable<WhsPositionModel>().With("WITH(NOLOCK) ").Where(a => a.WhsPtNO == item.WhsPtNO.Trim() && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();//存货位编号的表
                                if (Convert.ToInt32(whsPtIDs) == 0)
                                {
                                    strDetailValues.Append("货位与仓库不匹配;");
                                }
                                else
                                {
                                    item.WhsPtID = Convert.ToInt32(whsPtIDs);
                                }
                            }
                            //验证单价
                            if (item.Price == null)
                            {
                                // Price is required, and ToolHelper.DecimalPlaces limits it to 8
                                // decimal places.
                                strDetailValues.Append("单价不能为空;");
                            }
                            else
                            {
                                if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.Price)) > 8)
                                {
                                    strDetailValues.Append("单价小数位最多允许8位;");
                                }
                            }
                            //验证成本单价
                            if (item.CostPrice == null || item.CostPrice < 0)
                            {
                                // A negative cost price gets the same message as a missing one.
                                strDetailValues.Append("成本单价不能为空;");
                            }
                            else
                            {
                                if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.CostPrice)) > 8)
                                {
                                    strDetailValues.Append("成本单价小数位最多允许8位;");
                                }
                                // This runs before BSQty and GoodsCostTotal are checked, so a null
                                // operand counts as 0. Example: BSQty 3 and CostPrice 2.3333 give
                                // 6.9999, and a total of 7.00 leaves a difference of 0.0001, which
                                // rounds to 0.0 and passes. A difference of 0.54 rounds to 0.5 and
                                // passes, while 0.56 rounds to 0.6 and fails.
                                decimal differences = Math.Round(Convert.ToDecimal(item.BSQty * item.CostPrice), 6);//数量*成本单价 保留6位小数
                                decimal DecimalValue = Math.Round(Convert.ToDecimal(item.GoodsCostTotal) - differences, 1);//成本金额-（数量*成本单价）
                                if (DecimalValue > Convert.ToDecimal(0.5) || DecimalValue < Convert.ToDecimal(-0.5))
                                {
                                    strDetailValues.Append("数量*成本单价与成本金额的差值超过约定的±0.5;");
                                }
                            }
                            LogHelper.Default.WriteInfo("验证数量");
                            //验证数量
                            if (item.Qty == null || item.Qty == 0)
                            {
                                // Zero is rejected but a negative quantity is allowed here. The
                                // sign checks further down tie the sign of Qty to the sign of the
                                // cost total.
                                strDetailValues.Append("数量不能为空或为0;");
                            }
                            else
                            {
                                item.Qty = Math.Round(Convert.ToDecimal(item.Qty), 4);//保留小数位数
                            }
                            LogHelper.Default.WriteInfo("验证基本数量");
                            //验证基本数量
                            if (item.BSQty == null || item.BSQty == 0)
                            {
                                strDetailValues.Append("基本数量不能为空或为0;");
                            }
                            else
                            {
                                // With factor 1 there is no check. Otherwise BSQty must equal Qty
                                // times the factor within ±0.5 after rounding to one place.
                                // Example: Qty 2 with factor 12 expects 24, so BSQty 24.3 passes
                                // and 25 fails.
                                if (item.Convfactor != 1)
                                {
                                    decimal differences = Math.Round(Convert.ToDecimal(item.Qty * item.Convfactor), 6);//数量*单位换算关系
                                    decimal DecimalValue = Math.Round(Convert.ToDecimal(item.BSQty) - differences, 1);//基本数量-（数量*单位换算关系）
                                    if (DecimalValue > Convert.ToDecimal(0.5) || DecimalValue < Convert.ToDecimal(-0.5))
                                    {
                                        strDetailValues.Append("单位换算关系≠1时，基本单位数量必须等于数量*单位换算关系;");
                                    }
                                }
                            }
                            // When the system requires a sub-unit quantity, a null is an error.
                            // Otherwise a null sub-unit quantity is stored as 0.
                            if (toolPublic.GetMustRecordedSubUnit() == true)
                            {
                                if (item.DeputyUnitQty == null)
                                {
                                    strDetailValues.Append("副单位数量不能为空;");
                                }
                            }
                            else
                            {
                                item.DeputyUnitQty = item.DeputyUnitQty == null ?  0 : item.DeputyUnitQty;
                            }
                            //验证成本金额
                            if (item.GoodsCostTotal == null)
                            {
                                strDetailValues.Append("成本金额不能为空;");
                            }
                            else
                            {
                                // The cost total is rounded to 2 places before it is compared with
                                // Qty times Price. A true result from GetDifferences adds the ±0.5
                                // message.
                                item.GoodsCostTotal = Math.Round(Convert.ToDecimal(item.GoodsCostTotal), 2);
                                if (GetDifferences(item.GoodsCostTotal, item.Qty, item.Price))
                                {
                                    strDetailValues.Append("数量*单价与金额的差值超过约定的±0.5;");
                                }
                            }
                            // Quantity and cost total may not have opposite signs. A zero total is
                            // accepted with either sign of quantity.
                            if (item.Qty < 0 && item.GoodsCostTotal > 0)
                            {
                                strDetailValues.Append("数量小于0时,金额不能大于0;");
                            }
                            if (item.Qty > 0 && item.GoodsCostTotal < 0)
                            {
                                strDetailValues.Append("数量大于0时,金额不能小于0;");
                            }
                            //验证批号、生产日期、到期日期
                            LogHelper.Default.WriteInfo("验证批号、生产日期、到期日期");
                            // A null batch number becomes an empty string.
                            item.BatchNumber = string.IsNullOrEmpty(item.BatchNumber) ? "" : item.BatchNumber;
                            int? dateType = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsID == item.GoodsID).Select(a => a.DateType).First();//保质期管理0非保质期管理1效期管理2生产日期管理3到期日管理
                            // DateType 1 clears both dates. Types 2 and 3 default the production
                            // date to today and normalise it to yyyy-MM-dd. A missing end date is
                            // the production date plus ValidDays.
                            if (dateType != 0)
                            {
                                // A null DateType, for example when no goods row matches GoodsID,
                                // passes the outer test but matches no branch, so the dates stay
                                // as sent.
                                if (dateType == 1)
                                {
                                    item.ProductDate = "";
                                    item.EndDate = "";
                                }
                                if (dateType == 2 || dateType == 3)
                                {
                                    // DateTime.Parse throws on an unreadable date, which ends the
                                    // whole request in the catch. For example, with ValidDays 30
                                    // and no end date, the end date is set to the production date
                                    // plus 30 days.
                                    item.ProductDate = !string.IsNullOrEmpty(item.ProductDate) ? DateTime.Parse(item.ProductDate).ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
                                    if (string.IsNullOrEmpty(item.EndDate))
                                    {
                                        var validDays = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsID == item.GoodsID).Select(a => a.ValidDays).First();
                                        item.EndDate = DateTime.Parse(item.ProductDate).AddDays(Convert.ToInt32(validDays)).ToString("yyyy-MM-dd");
                                    }
                                }
                            }
                            LogHelper.Default.WriteInfo("验证明细表常规字段");
                            //验证明细表常规字段
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            // Every line is stored with InPutPrice 1 and IsSelectBatch false.
                            item.InPutPrice = 1;
                            item.IsSelectBatch = false;
                            // Formatting with N4 and parsing back fixes four decimals in the
                            // current culture's format. Decimal.Parse accepts the group separators
                            // that N adds, and a null becomes 0.
                            item.Qty = Decimal.Parse(string.Format("{0:N4}", item.Qty ?? 0));
                            item.BSQty = Decimal.Parse(string.Format("{0:N4}", item.BSQty ?? 0));
                            // The first line with field errors stops the loop. Its errors are
                            // recorded under its goods number, and later lines are neither checked
                            // nor have their serials gathered.
                            if (!string.IsNullOrEmpty(strDetailValues.ToString()))
                            {
                                strDetailValue.Append($"明细表商品编号【{item.GoodsNo}】:" + strDetailValues.ToString());
                                break;
                            }
                            LogHelper.Default.WriteInfo("验证入库单序列号");
                            //验证入库单序列号
                            strDetailValues = new StringBuilder();//错误信息
                            var goods = sqlContext.db.Queryable<GoodsModel>().First(a=>a.GoodsID==item.GoodsID);//查询商品是否为序列号管理商品
                            // A goods item without serial management may not carry any serials.
                            if (goods.IsSerial==false)
                            {
                                if (item.InOutWhsSerial.Count > 0)//其他入库单序列号明细
                                {
                                    strDetailValues.Append($"商品编号为【{goods.GoodsNo}】的商品不是序列号商品，不能有序列号;");
                                    strDetailValue.Append(strDetailValues.ToString());
                                }
                            }
                            else
                            {
                                // For serial goods, BSQty must equal the number of serials. For
                                // example, BSQty 3 needs exactly three serials, and a fractional
                                // BSQty can never match.
                                if (item.BSQty != item.InOutWhsSerial.Count)
                                {
                                    strDetailValues.Append($"序列号商品的序列号个数与基本数量不等");
                                    strDetailValue.Append(strDetailValues.ToString());
                                }
                                else
                                {
                                    foreach (var sell in item.InOutWhsSerial)
                                    {
                                        // Each serial row is stamped with bill type 303, and
                                        // further down with the line's cost price, before it is
                                        // saved with the details.
                                        sell.BillTypeID = 303;
                                        if (string.IsNullOrEmpty(sell.Serial))
                                        {
                                            strDetailValues.Append("序列号不能为空;");
                                        }
                                        // A serial that already exists with Flag 1 cannot be
                                        // received again.
                                        GoodsSerialModel goodsSerial = sqlContext.db.Queryable<GoodsSerialModel>().First(a => a.Flag == 1 && a.Serial == sell.Serial);
                                        LogHelper.Default.WriteInfo("验证序列号");
                                        if (string.IsNullOrEmpty(sell.Serial))
                                        {
                                            strDetailValues.Append("当前明细行商品已启用序列号管理，当前序列号不能为空;");
                                        }
                                        else if (goodsSerial != null)
                                        {
                                            strDetailValues.Append($"当前所传入的序列号【{sell.Serial}】，在序列号库里已经是在库状态，不能再次入库，请确认仓库、货位、商品维度是否准确;");
                                        }

                                        LogHelper.Default.WriteInfo("验证成本单价");
                                        sell.CostPrice = item.CostPrice;

                                        LogHelper.Default.WriteInfo("处理备注");
                                        //处理备注
                                        sell.Remark = sell.Remark == null ? "" : sell.Remark;
                                        if (strDetailValues.ToString() != "")
                                        {
                                            strDetailValue.Append($"其他入库单序列号【{ sell.Serial}】:" + strDetailValues.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //数量合计
                    LogHelper.Default.WriteInfo("验证数量合计");
                    // The header quantity must be non-zero and equal the exact sum of line
                    // quantities as rounded above. For example, lines of 2 and 3.5 require 5.5.
                    if (InWhsBill.BillQty == null || InWhsBill.BillQty == 0)
                    {
                        strValue.Append("数量合计不能为空或为0;");
                    }
                    else
                    {
                        decimal? BillQty = InWhsBill.InOutWhsDetail.Sum(a => a.Qty);
                        if (InWhsBill.BillQty != BillQty)
                        {
                            strValue.Append("数量合计与明细表的数量合计不一致;");
                        }
                    }
                    LogHelper.Default.WriteInfo("验证合计金额");
                    //合计金额
                    if (InWhsBill.Total == null)
                    {
                        strValue.Append("合计金额不能为空;");
                    }
                    else
                    {
                        // The header total must equal the exact sum of the line cost totals, each
                        // already rounded to 2 places.
                        decimal? total = InWhsBill.InOutWhsDetail.Sum(a => a.GoodsCostTotal);
                        if (InWhsBill.Total != total)
                        {
                            strValue.Append("折前金额合计与明细表折前金额合计不一致;");
                        }
                    }
               
                    //验证序列号
                    LogHelper.Default.WriteInfo("验证序列号是否重复");
                    // Looks for any serial that appears more than once across every line gathered
                    // above. Null serials group together as well.
                    if (serialData.GroupBy(g => g.Serial).Where(s => s.Count() > 1).ToList().Count > 0)
                    {
                        strValue.Append("序列号中存在重复序列号;");
                    }
                    // Detail errors are placed after the header errors, so one non-empty text
                    // blocks the save.
                    strValue.Append(strDetailValue);//明细序列号错误
                    if (string.IsNullOrEmpty(strValue.ToString()))
                    {
                        // Normalizes the totals with the same format-and-parse step used for the
                        // lines.
                        InWhsBill.BillQty = Decimal.Parse(string.Format("{0:N4}", InWhsBill.BillQty));
                        InWhsBill.Total = Decimal.Parse(string.Format("{0:N2}", InWhsBill.Total));
                        LogHelper.Default.WriteInfo("保存其他入库单;");
                        // The header, the optional index record and the details with their serials
                        // are written in one transaction.
                        sqlContext.db.BeginTran();
                        insertId = sqlContext.db.Insertable(InWhsBill).ExecuteReturnIdentity();
                        // Child rows are written only when the insert returned a positive
                        // identity.
                        if (insertId > 0)
                        {
                            //回写BillNo
                            InWhsBill.BillNo = insertId;
                            if (InWhsBill.IndexDefined != null)
                            {
                                // The optional index record is linked to the new bill by its ID
                                // and type 303.
                                InWhsBill.IndexDefined.BillNo = insertId;
                                InWhsBill.IndexDefined.BillType = 303;
                                sqlContext.db.Insertable(InWhsBill.IndexDefined).ExecuteCommand();
                            }
                            // Saves the detail rows and their serials under the new bill ID and
                            // type 303.
                            toolPublic.SaveDeteilAndSerial<InOutWhsSerialModel>(InWhsBill.InOutWhsDetail,insertId, 303, "InOutWhsSerial");
                        }
                        sqlContext.db.CommitTran();
                        data1 = ToolHelper.GetResultMsg("", saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功;");
                    }
                    else
                    {
                        // Returns all collected messages under the header prefix, and nothing is
                        // written.
                        data1 = ToolHelper.GetResultMsg("主表:", strValue);
                        sqlContext.db.RollbackTran();
                        LogHelper.Default.WriteInfo("保存失败;");
                    }
                }
                // Posting or audit runs only after a successful save, and only after the save has
                // been committed.
                if (data1.Success)
                {
                    //过账
                    if (isPosting == 1)
                    {
                        strValue.Append("执行过账;");
                        try
                        {
                            //执行过账
                            data1 = toolPublic.SavePostMsg(InWhsBill.Creator, insertId, 303);
                        }
                        catch (Exception ex)
                        {
                            // A posting exception is reported with its message, and the result
                            // ends without success.
                            data1 = ToolHelper.GetResultMsg($"过账失败:{ex.Message}", none);
                            sqlContext.db.RollbackTran();
                        }
                    }
                    //审核
                    if (isPosting == 2)
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            string exInfo = "";
                            // Submits the bill for audit with status NotAudit and the header and
                            // detail table names. A true result reports audit success, while false
                            // still reports the save as successful.
                            if (toolAudit.Post(InWhsBill, 0, 303, (int)StockAuditStatus.NotAudit, "PD_InOutWhsBill", "PD_InOutWhsDetail",ref exInfo))
                            {
                                data1 = ToolHelper.GetResultMsg("", auditSuccess);
                            }
                            else
                            {
                                data1 = ToolHelper.GetResultMsg("", saveSuccess);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An audit exception is reported with its message, and the result ends
                            // without success.
                            data1 = ToolHelper.GetResultMsg($"提交审核失败:{ex.Message}", none);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in validation or saving rolls back, marks the result failed and
                // returns the exception message.
                sqlContext.db.RollbackTran();
                data1.Success = false;
                data1.Data = "";
                data1.Message = ex.Message;
                LogHelper.Default.WriteInfo($"保存异常:{ex.Message}");
            }
            // Overrides the empty Data set in the catch, so the new ID, or 0, is always returned.
            data1.Data = insertId;
            return data1;
        }
    }
}
