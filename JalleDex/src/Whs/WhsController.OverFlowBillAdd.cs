/*
 * Validates an overflow bill sent as a dynamic JSON body, resolves its codes to database IDs, and
 * saves it with its detail lines and serial numbers. Header fields, then each detail line, then
 * the header totals and duplicate serials are checked in that order. Problems are collected as
 * text in StringBuilders rather than thrown, so one response can list several of them. The
 * controller's sqlContext.db connection is used for every lookup and for the insert transaction.
 * Only an error-free bill is inserted. After a successful save the bill is posted (IsPosting 1) or
 * submitted for audit (IsPosting 2), and the new header identity is always returned in
 * result.Data.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Text;
using JalleDex.Model.Token;
using JalleDex.Common;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.SS;
using System.Data;
using SqlSugar;
using System.Linq.Expressions;
using System.Linq;
using Newtonsoft.Json;
namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 报溢单插入
        /// </summary>
        /// <param name="data">数据集合（即请求体）</param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg OverFlowBillAdd([FromBody] dynamic data)
        {
            //返回消息
            ResultMsg result = new ResultMsg();
            #region 变量
            //单据是否保存成功错误信息
            StringBuilder Error_Msg_BillSave = new StringBuilder();
            //单据提交审核错误信息
            StringBuilder Error_Msg_Bill = new StringBuilder();
            //明细错误信息集合
            StringBuilder Error_Msg_Detail = new StringBuilder();
            // Gathers the serials of every detail line so that serials repeated across different
            // lines can be found once the loop ends.
            List<LossSpillSerialModel> list = new List<LossSpillSerialModel>();
            // Identity of the inserted header. It stays 0 when validation fails or nothing is
            // inserted, and it is copied into result.Data on every path at the end.
            int ID = 0;
            #endregion
            // One try block covers validation, save and the posting or audit step, so any
            // unexpected exception reaches the rollback and message handling in the outer catch.
            try
            {
                #region 接受参数
                LogHelper.Default.WriteInfo("开始执行报溢单插入");
                // The payload sits under data.data. IsPosting and OverFlowBill are read from there
                // as well.
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                //过账状态
                int InStatus = data.data.IsPosting == null ? 0 : Convert.ToInt32(data.data.IsPosting);
                // The JSON round trip turns the dynamic token into the typed model. If
                // OverFlowBill is absent the result is null, validation and saving are skipped,
                // and the default ResultMsg is checked further down.
                LossSpillBillModel OverFlowBill = JsonConvert.DeserializeObject<LossSpillBillModel>(JsonConvert.SerializeObject(data.data.OverFlowBill));
                #endregion
                if (OverFlowBill != null)
                {
                    #region 验证主表
                    LogHelper.Default.WriteInfo("验证单据编号");
                    // Each header check appends a message and carries on, so all header problems
                    // are reported together instead of stopping at the first.
                    if (string.IsNullOrEmpty(OverFlowBill.BillCode))
                    {
                        Error_Msg_BillSave.Append("单据编号不能为空;");
                    }
                    else if (sqlContext.db.Queryable<LossSpillBillModel>().With("WITH(NOLOCK) ").Where(a => a.BillCode == OverFlowBill.BillCode).Any())
                    {
                        Error_Msg_BillSave.Append("单据编号已存在;");
                    }
                    LogHelper.Default.WriteInfo("验证单据日期");
                    _ = OverFlowBill.BillDate;
                    LogHelper.Default.WriteInfo("验证经手人");
                    //获取经手人信息
                    EmployeeModel ElyInfo = string.IsNullOrEmpty(OverFlowBill.ElyCode) ? null
                        : sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").First(a => a.ElyCode == OverFlowBill.ElyCode.Trim());
                    if (string.IsNullOrEmpty(OverFlowBill.ElyCode))
                    {
                        Error_Msg_BillSave.Append("经手人不能为空;");
                    }
                    else if (ElyInfo == null)
                    {
                        Error_Msg_BillSave.Append("经手人不存在;");
                    }
                    else
                    {
                        // The resolved employee ID replaces the code on the model before the
                        // insert.
                        OverFlowBill.ElyID = ElyInfo.ElyID;
                    }
                    LogHelper.Default.WriteInfo("验证部门");
                    // Without a department code, the department falls back to the DeptId of the
                    // employee whose code matches ElyCode.
                    if (string.IsNullOrEmpty(OverFlowBill.DeptCode))
                    {
                        EmployeeModel ElyInfoInfo = sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").First(a => a.ElyCode == OverFlowBill.ElyCode);
                        if (ElyInfoInfo == null)
                        {
                            Error_Msg_BillSave.Append("未获取到部门;");
                        }
                        else
                        {
                            OverFlowBill.DeptID = ElyInfoInfo.DeptId;
                        }
                    }
                    else
                    {
                        // A department code that is given must match an existing department after
                        // trimming; its ID is then stored on the bill.
                        DeptModel DeptInfo = sqlContext.db.Queryable<DeptModel>().With("WITH(NOLOCK) ").First(a => a.DeptCode == OverFlowBill.DeptCode.Trim());
                        if (DeptInfo == null)
                        {
                            Error_Msg_BillSave.Append("部门不存在;");
                        }
                        else
                        {
                            OverFlowBill.DeptID = DeptInfo.DeptID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证出库仓库");
                    // The header warehouse ID becomes the default for detail lines that name no
                    // warehouse, and it is the value those lines are compared against.
                    if (string.IsNullOrEmpty(OverFlowBill.WhsNO))
                    {
                        Error_Msg_BillSave.Append("出库仓库不能为空;");
                    }
                    else
                    {
                        //获取仓库信息
                        WhsModel WhsInfo = sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").First(a => a.WhsNO == OverFlowBill.WhsNO.Trim());
                        if (WhsInfo == null)
                        {
                            Error_Msg_BillSave.Append("仓库不存在;");
                        }
                        else
                        {
                            OverFlowBill.WhsID = WhsInfo.WhsID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(OverFlowBill.CreatorNo))
                    {
                        Error_Msg_BillSave.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        //获取制单人信息  
                        var OperatorModelInfoList = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID))
                                                              .With("WITH(NOLOCK) ")
                                                              .Where((em, om) => em.ElyCode == OverFlowBill.CreatorNo.Trim()).ToList();
                        if (OperatorModelInfoList.Count <= 0)
                        {
                            Error_Msg_BillSave.Append("制单人不存在;");
                        }
                        else
                        {
                            OverFlowBill.Creator = OperatorModelInfoList[0].ElyID;
                        }
                    }
                    LogHelper.Default.WriteInfo("验证常规字段赋值");
                    // These fields are set on the server and override anything the client sent:
                    // bill type 306, draft, AuditStatus 0, no posting employee with PosTime at
                    // DateTime.MinValue, and Red 0. A null Summary or Description becomes an empty
                    // string.
                    OverFlowBill.StockBillNo = 0;
                    OverFlowBill.BillTypeID = 306;
                    OverFlowBill.CreateTime = DateTime.Now;
                    OverFlowBill.PosElyID = 0;
                    OverFlowBill.PosTime = DateTime.MinValue;
                    OverFlowBill.Summary = string.IsNullOrEmpty(OverFlowBill.Summary) ? "" : OverFlowBill.Summary;
                    OverFlowBill.Description = string.IsNullOrEmpty(OverFlowBill.Description) ? "" : OverFlowBill.Description;
                    OverFlowBill.Red = 0;
                    OverFlowBill.IsDraft = true;
                    OverFlowBill.AuditStatus = 0;
                    OverFlowBill.IsOS = 0;
                    OverFlowBill.InPutPrice = 1;
                    #endregion

                    #region 验证明细表
                    LogHelper.Default.WriteInfo("验证报溢单明细");
                    // A null detail list throws here and is reported through the outer catch. An
                    // empty list skips the loop but still fails later, because BillQty must be
                    // non-zero yet equal the detail sum of 0.
                    if (OverFlowBill.LossSpillDetail.Count > 0)
                    {

                        foreach (var item in OverFlowBill.LossSpillDetail)
                        {
                            // Per-line error buffer. Whether it is empty decides if the line stops
                            // the loop or goes on to serial checks.
                            StringBuilder Error_Msg_Detail_Item = new StringBuilder();
                            // Every detail line takes the header's bill date.
                            item.BillDate = OverFlowBill.BillDate;
                            if (item.LossSpillSerial.Count > 0)
                            {
                                // Serials are collected before the line is validated, so lines up
                                // to and including the first failing one add theirs to the
                                // duplicate check.
                                list.AddRange(item.LossSpillSerial);
                            }
                            LogHelper.Default.WriteInfo("验证商品ID");
                            if (string.IsNullOrEmpty(item.GoodsNo))
                            {
                                Error_Msg_Detail_Item.Append($"商品不能为空;");
                            }
                            else
                            {
                                // When the goods number is not found, GoodsID keeps whatever value
                                // the client sent, and the later lookups by GoodsID use that
                                // value.
                                GoodsModel GoodsInfo = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsNo == item.GoodsNo);
                                if (GoodsInfo == null)
                                {
                                    Error_Msg_Detail_Item.Append($"商品不存在;");
                                }
                                else
                                {
                                    item.GoodsID = GoodsInfo.GoodsID;
                                }
                            }
                            LogHelper.Default.WriteInfo("验证单位及单位换算关系");
                            // A missing unit defaults to 1, the base unit, before the unit lookup
                            // runs.
                            if (item.UnitID == null)
                            {
                                item.UnitID = 1;//若未传入则默认为1，基本单位
                            }
                            // The unit must exist as a price row for this goods number. The same
                            // rows supply the conversion factor below.
                            List<GoodsPriceModel> result_ = sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.GoodsID == gm.GoodsID))
                                                                    .With("WITH(NOLOCK) ")
                                                                    .Where((gp, gm) => gp.UnitID == item.UnitID && gm.GoodsNo == item.GoodsNo).ToList();
                            if (result_.Count == 0)
                            {
                                Error_Msg_Detail_Item.Append($"单位不存在;");
                            }
                            // Unit 1 always has factor 1. Units 2 and 3 take the factor from the
                            // first matching price row, and any other unit ID keeps the factor the
                            // client sent. For example, unit 2 with factor 12 expects BSQty 36 for
                            // Qty 3.
                            if (item.UnitID == 1)
                            {
                                item.Convfactor = 1;
                            }
                            else if (item.UnitID == 2 || item.UnitID == 3)
                            {
                                if (result_.Count > 0)
                                {
                                    item.Convfactor = Convert.ToDecimal(result_[0].Convfactor);
                                }

                            }
                            LogHelper.Default.WriteInfo("处理条码");
                            // The barcode comes from the price row for the resolved GoodsID and
                            // UnitID, and is an empty string when there is no such row.
                            string pricecost = sqlContext.db.Queryable<GoodsPriceModel>().Where(a => a.GoodsID == item.GoodsID && a.UnitID == item.UnitID).Select(a => a.BarCode).First();
                            item.BarCode = pricecost == null ? "" : pricecost;
                            LogHelper.Default.WriteInfo("验证属性");
                            // Null property IDs become 0 before the configuration decides whether
                            // they are kept or checked.
                            if (item.Ppt1ID == null)
                            {
                                item.Ppt1ID = 0;
                            }
                            if (item.Ppt2ID == null)
                            {
                                item.Ppt2ID = 0;
                            }
                            // When PropertyM is missing or 0, both IDs are cleared. When it is 1,
                            // they are checked against the goods' property group. Any other value
                            // leaves them as sent.
                            SysCfgModel OpenProTyInfo = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "PropertyM");
                            if (OpenProTyInfo == null || OpenProTyInfo.CfgValue == 0)//表示不启用属性管理
                            {
                                //只要是不启用管理，不管是否有传入属性都是无效的
                                item.Ppt1ID = 0;
                                item.Ppt2ID = 0;
                            }
                            else if (OpenProTyInfo.CfgValue == 1)
                            {
                                // A goods item with PptGroupID 0 only accepts property IDs of 0.
                                if (Convert.ToInt32(sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ").Where(a => a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First()) == 0)//当启用属性管理但是该商品对应的属性分组为0无效的
                                {
                                    if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                    {
                                        Error_Msg_Detail_Item.Append($"当前商品未启用属性管理;");
                                    }
                                }
                                else
                                {
                                    // Reads the Ppt1ID and Ppt2ID pair of the goods' group through
                                    // the PptGroupID join. A goods item whose group has no row is
                                    // also rejected.
                                    var resultGoodsPptGroup = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.PptGroupID == gm.PptGroupID))
                                                                    .With("WITH(NOLOCK) ").Where((gp, gm) => gm.GoodsNo == item.GoodsNo)
                                                                    .Select((gp, gm) => new
                                                                    {
                                                                        Ppt1ID = gp.Ppt1ID,
                                                                        Ppt2ID = gp.Ppt2ID
                                                                    }).First();
                                    if (resultGoodsPptGroup != null)
                                    {
                                        // Rejected when either property id differs from the
                                        // group; both must match to pass.
                                        if (item.Ppt1ID != resultGoodsPptGroup.Ppt1ID || item.Ppt2ID != resultGoodsPptGroup.Ppt2ID)
                                        {
                                            Error_Msg_Detail_Item.Append($"属性值不存在;");
                                        }
                                    }
                                    else
                                    {
                                        Error_Msg_Detail_Item.Append($"属性值不存在;");
                                    }
                                }
                            }
                            LogHelper.Default.WriteInfo("验证仓库");
                            // A line without its own warehouse code inherits the header warehouse
                            // ID.
                            if (string.IsNullOrEmpty(item.WhsNO))
                            {
                                item.WhsID = OverFlowBill.WhsID;
                            }
                            else
                            {
                                //获取仓库信息
                                var WhsInfo = sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").Where(a => a.WhsNO == item.WhsNO).Select(a => a.WhsID).First();
                                //是否是多仓库
                                Object IsUseMultiWhs = sqlContext.db.Ado.GetScalar("select IsUseMultiWhs from SS_BillMultiWhsSet(NOLOCK) where billtypeid=306");
                                item.WhsID = Convert.ToInt32(WhsInfo);
                                // With multi-warehouse on, a line warehouse that differs from the
                                // header only has to exist. With it off, any difference is an
                                // error.
                                if (Convert.ToInt32(IsUseMultiWhs) == 1)
                                {
                                    if (item.WhsID != OverFlowBill.WhsID)
                                    {
                                        if (sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").Where(a => a.WhsNO == item.WhsNO).ToList().Count == 0)
                                        {
                                            Error_Msg_Detail_Item.Append($"仓库不存在;");
                                        }
                                    }
                                }
                                else
                                {
                                    if (item.WhsID != OverFlowBill.WhsID)
                                    {
                                        Error_Msg_Detail_Item.Append($"报溢单未启用多仓库业务，明细仓库必须与主表仓库一致;");
                                    }
                                }
                            }
                            //1获取默认货位
                            LogHelper.Default.WriteInfo("验证货位");
                            // Starts from the warehouse's default position (WhsPtType 1), or 0
                            // when the warehouse has none.
                            var WhsPtResult = sqlContext.db.Queryable<WhsPositionModel>()
                                                                 .With("WITH(NOLOCK) ")
                                                                 .Where(a => a.WhsPtType == 1 && a.WhsID == item.WhsID).Select(a => a.WhsPtID)
                                                                 .First();
                            item.WhsPtID = Convert.ToInt32(WhsPtResult);
                            //2 查询系统配置 是否启用货位管理
                            SysCfgModel hasWhsPtInfo = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "HasWhsPt");
                            //启用了货位管理
                            if (hasWhsPtInfo != null && hasWhsPtInfo.CfgValue == 1)
                            {
                                //当货位编码不为空时,根据明细表传入的仓库实际ID 和 传入的货位进行查询
                                if (!string.IsNullOrEmpty(item.WhsPtNO))
                                {
                                    var WhsPtResult_ = sqlContext.db.Queryable<WhsPositionModel>().With("WITH(NOLOCK) ").Where(a => a.WhsPtNO == item.WhsPtNO.Trim() && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                                    if (Convert.ToInt32(WhsPtResult_) == 0)
                                    {
                                        Error_Msg_Detail_Item.Append($"货位与仓库不匹配;");
                                    }
                                    else
                                    {
                                        item.WhsPtID = Convert.ToInt32(WhsPtResult_);
                                    }
                                }
                            }
                            // A missing or negative cost price is rejected, while 0 is accepted.
                            if (item.CostPrice == null || item.CostPrice < 0)
                            {
                                Error_Msg_Detail_Item.Append($"成本单价不能为空;");
                            }
                            else
                            {
                                // The cost price may have at most 8 decimal places, as counted by
                                // ToolHelper.DecimalPlaces.
                                if (ToolHelper.DecimalPlaces(Convert.ToDecimal(item.CostPrice)) > 8)
                                {
                                    Error_Msg_Detail_Item.Append($"成本单价小数位最多允许8位;");
                                }
                                //验证数量与单价的乘积与成本金额差值是否在正负0.5以内
                                var mathTotal = Math.Round(Convert.ToDecimal(item.BSQty * item.CostPrice), 6);
                                var cha = Math.Round(Convert.ToDecimal(item.GoodsCostTotal) - mathTotal, 1);
                                if (cha > Convert.ToDecimal(0.5) || cha < Convert.ToDecimal(-0.5))
                                {
                                    Error_Msg_Detail_Item.Append($"数量*成本单价与成本金额的差值超过约定的±0.5;");
                                }
                            }
                            LogHelper.Default.WriteInfo("验证数量");
                            // Qty must be present and non-zero. It is then rounded to 4 decimal
                            // places, which is the value later summed against BillQty.
                            if (item.Qty == null || item.Qty == 0)
                            {
                                Error_Msg_Detail_Item.Append($"数量不能为空或为0;");
                            }
                            else
                            {
                                item.Qty = Math.Round(Convert.ToDecimal(item.Qty), 4);
                            }
                            LogHelper.Default.WriteInfo("验证基本数量");
                            if (item.BSQty == null || item.BSQty == 0)
                            {
                                Error_Msg_Detail_Item.Append($"基本数量不能为空或为0;");
                            }
                            else
                            {
                                // Checked only when the factor is not 1. For example, Qty 3 with
                                // factor 12 expects 36: a BSQty of 36.4 differs by 0.4 and passes,
                                // while 37 differs by 1 and fails.
                                if (item.Convfactor != 1)
                                {
                                    var mathTotal = Math.Round(Convert.ToDecimal(item.Qty * item.Convfactor), 6);
                                    var cha = Math.Round(Convert.ToDecimal(item.BSQty) - mathTotal, 1);
                                    if (cha > Convert.ToDecimal(0.5) || cha < Convert.ToDecimal(-0.5))
                                    {
                                        Error_Msg_Detail_Item.Append($"单位换算关系≠1时，基本单位数量必须等于数量*单位换算关系;");
                                    }
                                }
                            }
                            //判断是否启用副单位管理
                            if (toolPublic.GetMustRecordedSubUnit())
                            {
                                if (item.DeputyUnitQty == null)
                                {
                                    Error_Msg_Detail_Item.Append($"副单位数量不能为空;");
                                }
                            }
                            else
                            {
                                item.DeputyUnitQty = item.DeputyUnitQty == null ? 0 : item.DeputyUnitQty;
                            }
                            if (item.GoodsCostTotal == null)
                            {
                                Error_Msg_Detail_Item.Append($"成本金额不能为空;");
                            }
                            else
                            {
                                // The amount is rounded to 2 places before GetDifferences checks
                                // it against BSQty and CostPrice. A true result means the
                                // difference is out of tolerance.
                                item.GoodsCostTotal = Math.Round(Convert.ToDecimal(item.GoodsCostTotal), 2);
                                if (GetDifferences(item.GoodsCostTotal, item.BSQty, item.CostPrice))
                                {
                                    Error_Msg_Detail_Item.Append($"数量*单价与金额的差值超过约定的±0.5;");
                                }
                            }
                            // Quantity and amount may not have opposite signs. A 0 on either side
                            // passes both checks.
                            if (item.BSQty < 0 && item.GoodsCostTotal > 0)
                            {
                                Error_Msg_Detail_Item.Append($"数量小于0时,金额不能大于0;");
                            }
                            if (item.BSQty > 0 && item.GoodsCostTotal < 0)
                            {
                                Error_Msg_Detail_Item.Append($"数量大于0时,金额不能小于0;");
                            }
                            LogHelper.Default.WriteInfo("验证批号、生产日期、到期日期");
                            item.BatchNumber = string.IsNullOrEmpty(item.BatchNumber) ? "" : item.BatchNumber;
                            //0 为空 1  只有到期日期 2 只有生产日期 3 两者都有
                            int? DateType = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsID == item.GoodsID).Select(a => a.DateType).First();
                            if (DateType != 0)
                            {
                                if (DateType == 1)
                                {
                                    item.ProductDate = "";
                                    item.EndDate = "";
                                }
                                if (DateType == 2 || DateType == 3)
                                {
                                    // Types 2 and 3 default the production date to today and
                                    // normalise a given date to yyyy-MM-dd. Text that
                                    // DateTime.Parse cannot read throws into the outer catch.
                                    item.ProductDate = string.IsNullOrEmpty(item.ProductDate) ? DateTime.Now.ToString("yyyy-MM-dd") : DateTime.Parse(item.ProductDate).ToString("yyyy-MM-dd");

                                    if (string.IsNullOrEmpty(item.EndDate))
                                    {
                                        int? ValidDays = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsID == item.GoodsID).Select(a => a.ValidDays).First();
                                        // A missing expiry date is the production date plus
                                        // ValidDays. For example, 30 days after it. A null
                                        // ValidDays gives the production date.
                                        item.EndDate = DateTime.Parse(item.ProductDate).AddDays(Convert.ToInt32(ValidDays)).ToString("yyyy-MM-dd");
                                    }
                                }
                            }
                            LogHelper.Default.WriteInfo("验证明细表常规字段");
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            item.InPutPrice = 1;
                            item.IsSelectBatch = false;
                            // Qty and BSQty are formatted with four decimals and parsed back,
                            // fixing their scale. A null becomes 0.
                            item.Qty = decimal.Parse(string.Format("{0:N4}", item.Qty ?? 0));
                            item.BSQty = decimal.Parse(string.Format("{0:N4}", item.BSQty ?? 0));

                            #region 序列号(商品有序列号属性且传入明细 将不会进行新建序列号) 减少插入序列号表操作 传入的序列号等到更改明细后更改序列号信息  处理java本身序列号多余的问题
                            // The first line with errors is recorded with its goods number and
                            // stops the loop, so later lines are not validated. Serial checks run
                            // only for lines with no other errors.
                            if (!string.IsNullOrEmpty(Error_Msg_Detail_Item.ToString()))
                            {
                                Error_Msg_Detail.Append($"明细表商品编号【{item.GoodsNo}】:{Error_Msg_Detail_Item.ToString()}");
                                break;
                            }
                            else
                            {
                                #region 处理报溢单序列号
                                LogHelper.Default.WriteInfo("验证报溢单序列号");
                                Error_Msg_Detail_Item = new StringBuilder();
                                // The goods row is read again by its resolved ID to learn whether
                                // the item tracks serial numbers.
                                GoodsModel goodsResult = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsID == item.GoodsID);//获取商品信息
                                // Goods without serial tracking must send no serials. Serial goods
                                // need exactly BSQty serials: BSQty 3 needs 3 serials, and a
                                // fractional BSQty can never match the count.
                                if (goodsResult.IsSerial == false)
                                {
                                    if (item.LossSpillSerial.Count > 0)
                                    {
                                        Error_Msg_Detail_Item.Append($"商品编号为【{goodsResult.GoodsNo}】的商品不是序列号商品，不能有序列号;");
                                        Error_Msg_Detail.Append(Error_Msg_Detail_Item.ToString());
                                    }
                                }
                                else
                                {
                                    if (item.BSQty != item.LossSpillSerial.Count)
                                    {
                                        Error_Msg_Detail_Item.Append($"序列号商品的序列号个数与基本数量不等");
                                        Error_Msg_Detail.Append(Error_Msg_Detail_Item.ToString());
                                    }
                                    else
                                    {
                                        foreach (var sell in item.LossSpillSerial)
                                        {
                                            sell.BillTypeID = 306;
                                            if (string.IsNullOrEmpty(sell.Serial))
                                            {
                                                Error_Msg_Detail_Item.Append($"序列号不能为空;");
                                            }
                                            // A serial already stored with Flag 1 counts as in
                                            // stock, and cannot be taken in again.
                                            GoodsSerialModel goodsSerial = sqlContext.db.Queryable<GoodsSerialModel>().First(a => a.Flag == 1 && a.Serial == sell.Serial);
                                            LogHelper.Default.WriteInfo("验证序列号");
                                            if (string.IsNullOrEmpty(sell.Serial))
                                            {
                                                Error_Msg_Detail_Item.Append($"当前明细行商品已启用序列号管理，当前序列号不能为空;");
                                            }
                                            else if (goodsSerial != null)
                                            {
                                                Error_Msg_Detail_Item.Append($"当前所传入的序列号【{sell.Serial}】，在序列号库里已经是在库状态，不能再次入库，请确认仓库、货位、商品维度是否准确;");
                                            }
                                            LogHelper.Default.WriteInfo("验证成本单价");
                                            // Each serial takes the line's cost price, and a null
                                            // remark becomes an empty string before saving.
                                            sell.CostPrice = item.CostPrice;
                                            LogHelper.Default.WriteInfo("处理备注");
                                            sell.Remark = sell.Remark == null ? "" : sell.Remark;
                                            if (Error_Msg_Detail_Item.ToString() != "")
                                            {
                                                Error_Msg_Detail.Append($"报溢单序列号【{sell.Serial}】:{Error_Msg_Detail_Item.ToString()}");
                                            }
                                        }
                                    }

                                }
                                #endregion

                            }
                            #endregion

                        }
                    }
                    #endregion

                    #region 主表总体验证
                    LogHelper.Default.WriteInfo("验证数量合计");
                    // BillQty must be non-zero and exactly equal the sum of the detail Qty values
                    // after their 4-place rounding. For example, lines of 2.5 and 1.5 require
                    // BillQty 4.
                    if (OverFlowBill.BillQty == null || OverFlowBill.BillQty == 0)
                    {
                        Error_Msg_BillSave.Append($"数量合计不能为空或为0;");
                    }
                    else
                    {
                        var QtyMath = OverFlowBill.LossSpillDetail.Sum(a => a.Qty);
                        if (OverFlowBill.BillQty != QtyMath)
                        {
                            Error_Msg_BillSave.Append($"数量合计与明细表的数量合计不一致;");
                        }
                    }
                    LogHelper.Default.WriteInfo("验证合计金额");
                    // Total must exactly equal the sum of the detail amounts, which were rounded
                    // to 2 places above, so a header total with extra decimals fails.
                    if (OverFlowBill.Total == null)
                    {
                        Error_Msg_BillSave.Append($"合计金额不能为空;");
                    }
                    else
                    {
                        //折前金额合计
                        var GoodsCostTotal_Math = OverFlowBill.LossSpillDetail.Sum(a => a.GoodsCostTotal);
                        if (OverFlowBill.Total != GoodsCostTotal_Math)
                        {
                            Error_Msg_BillSave.Append($"折前金额合计与明细表折前金额合计不一致;");
                        }
                    }
                    LogHelper.Default.WriteInfo("验证序列号是否重复");
                    // Groups all collected serials and flags any value that appears more than
                    // once, even across different lines.
                    var sugList = list.GroupBy(g => g.Serial).Where(s => s.Count() > 1).ToList();
                    if (sugList.Count > 0)
                    {
                        Error_Msg_BillSave.Append($"序列号中存在重复序列号;");
                    }
                    // Detail errors are appended after the header errors, so one message carries
                    // both.
                    Error_Msg_BillSave.Append(Error_Msg_Detail);
                    #endregion

                    #region 执行最终动作
                    // The bill is saved only when no error text at all was collected.
                    if (string.IsNullOrEmpty(Error_Msg_BillSave.ToString()))
                    {
                        // BillQty is fixed to 4 decimal places and Total to 2 before the insert.
                        OverFlowBill.BillQty = decimal.Parse(string.Format("{0:N4}", OverFlowBill.BillQty));
                        OverFlowBill.Total = decimal.Parse(string.Format("{0:N2}", OverFlowBill.Total));
                        LogHelper.Default.WriteInfo("保存报溢单;");
                        // One transaction covers the header, the optional index row, and the
                        // detail and serial inserts. An exception before commit is rolled back by
                        // the outer catch.
                        sqlContext.db.BeginTran();
                        // The returned identity becomes BillNo and is the key that the index row,
                        // details and serials are linked by.
                        ID = sqlContext.db.Insertable<LossSpillBillModel>(OverFlowBill).ExecuteReturnIdentity();
                        if (ID > 0)
                        {
                            OverFlowBill.BillNo = ID;
                            // The optional index row is linked to the new bill number and given
                            // bill type 306 before it is inserted.
                            if (OverFlowBill.IndexDefined != null)
                            {
                                OverFlowBill.IndexDefined.BillNo = ID;
                                OverFlowBill.IndexDefined.BillType = 306;
                                sqlContext.db.Insertable<BillIndexDefinedModel>(OverFlowBill.IndexDefined).ExecuteCommand();
                            }
                            // Details and their serials are saved through toolPublic, using the
                            // new ID, bill type 306 and the name of the serial collection
                            // property.
                            toolPublic.SaveDeteilAndSerial<LossSpillSerialModel>(OverFlowBill.LossSpillDetail, ID, 306, "LossSpillSerial");
                        }
                        sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功;");
                    }
                    else
                    {
                        // The combined header and detail errors are returned under the 主表 prefix.
                        result = ToolHelper.GetResultMsg($"主表:", Error_Msg_BillSave);
                        sqlContext.db.RollbackTran();
                        LogHelper.Default.WriteInfo("保存失败;");
                    }
                    #endregion
                }
                // Posting or audit runs only after a successful save. The save has already been
                // committed at this point.
                if (result.Success)
                {
                    if (InStatus == 1)
                    {
                        Error_Msg_BillSave.Append($"执行过账;");
                        try
                        {
                            // Posting uses the resolved creator and the new bill ID. An exception
                            // replaces the result with a posting failure message.
                            result = toolPublic.SavePostMsg(OverFlowBill.Creator, ID, 306);
                        }
                        catch (Exception ex)
                        {
                            result = ToolHelper.GetResultMsg($"过账失败:{ex.Message}", none);
                            sqlContext.db.RollbackTran();
                        }
                    }
                    else if (InStatus == 2)
                    {
                        try
                        {
                            LogHelper.Default.WriteInfo("执行提交审核");
                            string sReturnInfo = "";
                            // Submits the saved bill for audit with NotAudit status and its header
                            // and detail table names. A false return still reports only the save
                            // as successful.
                            if (toolAudit.Post(OverFlowBill, 0, 306, (int)StockAuditStatus.NotAudit, "PD_LossSpillBill", "PD_LossSpillDetail", ref sReturnInfo))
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
                            // An audit exception is reported as a failure, although the bill
                            // itself was already committed.
                            result = ToolHelper.GetResultMsg($"提交审核失败:{ex.Message}", none);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unhandled exception rolls back the open work and returns the exception
                // message with Success false.
                sqlContext.db.RollbackTran();
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
                LogHelper.Default.WriteInfo($"保存异常:{ex.Message}");
            }
            // Data is set to ID on every path, replacing the empty string set in the catch. It is
            // 0 when no insert ran.
            result.Data = ID;
            return result;
        }
    }
}
