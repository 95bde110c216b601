/*
 * Updates an existing product record, together with its custom-field row, its image row and its
 * per-unit price rows, from one posted JSON payload. Every validation step appends to a shared
 * message builder instead of returning early, so one response can report all problems at once.
 * Only when that builder is still empty are the writes run, all inside one database transaction.
 * Default purchase, sale and stock units are first cleared for the product, then taken from the
 * payload, and any that the payload leaves unset falls back to the price row whose UnitID and
 * conversion factor are both 1.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using SqlSugar;
using System;
using System.Text;
using System.Linq.Expressions;

namespace JalleDex.Controllers.Good
{
    /// <summary>
    /// 货品控制器
    /// </summary>
    public partial class GoodController : MasterController
    {
        /// <summary>
        /// 修改商品档案(包含计量单位及预设价格)
        /// </summary>
        /// <param name="data">JSON数据，data.Goods为GoodsModel格式(包含GoodCustom、GoodGraph及GoodsPrice)</param>
        /// <returns>结果信息</returns>
        [Route("UpdateGoodsAll")]
        [HttpPost]
        public ResultMsg UpdateGoodsAll([FromBody]dynamic data)
        {
            // Every path below replaces this value, either with the save result, the validation
            // messages or the exception message.
            ResultMsg rst = new ResultMsg();
            // Collects every validation problem; whether it is empty is the single test that
            // decides, further down, whether anything is written.
            StringBuilder msg = new StringBuilder();

            try
            {
                LogHelper.Default.WriteInfo("开始执行修改商品档案(包含计量单位及预设价格)");

                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));

                // Round-tripping through JSON turns the dynamic data.Goods object into a typed
                // GoodsModel, so the payload's property names must match the model's properties.
                GoodsModel goods = JsonConvert.DeserializeObject<GoodsModel>(JsonConvert.SerializeObject(data.data.Goods));

                LogHelper.Default.WriteInfo("验证商品信息");
                // A missing ID only records a message; the lookup below still runs, and the write
                // is blocked later because the builder is no longer empty.
                if (!goods.GoodsID.HasValue)
                {
                    msg.Append("商品ID不能为空;");
                }

                // When the product is not found, all field checks and defaulting in the else
                // branch are skipped, but the custom-field and price sections below still run and
                // may add more messages.
                GoodsModel goodsExist = sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).First(a => a.GoodsID == goods.GoodsID);
                if (goodsExist == null)
                {
                    msg.Append("未获取到商品信息");
                }
                else
                {
                    #region 商品编号
                    if (!string.IsNullOrEmpty(goods.GoodsNo))
                    {
                        LogHelper.Default.WriteInfo("验证商品编号");
                        // Excludes the product's own row, so resubmitting its current number does
                        // not count as a duplicate.
                        var gooNoCount = sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsID != goods.GoodsID && a.GoodsNo == goods.GoodsNo).Any();
                        if (gooNoCount)
                        {
                            msg.Append(string.Format("商品编号【{0}】重复;", goods.GoodsNo));
                        }
                    }
                    else
                    {
                        msg.Append("商品编号不能为空;");
                    }
                    #endregion

                    #region 商品类别
                    if (!string.IsNullOrEmpty(goods.GoodsTypeCode))
                    {
                        LogHelper.Default.WriteInfo("验证商品类别");
                        // The type is resolved from its code, and any GoodsTypeID sent in the
                        // payload is overwritten; if several types share the code, the first
                        // returned ID is used.
                        var goodsTypeIDList = sqlContext.db.Queryable<GoodsTypeModel>().With(SqlWith.NoLock).Where(a => a.TypeCode == goods.GoodsTypeCode).Select(a => a.GoodsTypeID).ToList();
                        if (goodsTypeIDList.Count == 0)
                        {
                            goods.GoodsTypeID = 0;
                            msg.Append("商品类别不存在;");
                        }
                        else
                        {
                            goods.GoodsTypeID = goodsTypeIDList[0];
                        }
                    }
                    else
                    {
                        msg.Append("商品类别不能为空;");
                    }
                    #endregion

                    #region 商品名称
                    if (!string.IsNullOrEmpty(goods.GoodsName))
                    {
                        LogHelper.Default.WriteInfo("验证商品名称");
                        // Name uniqueness is enforced only when this config row exists and its
                        // value is 0; a missing row or any other value lets duplicate names
                        // through.
                        SysCfgModel gotConfigAllowPtypeRepeat = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "AllowPtypeRepeat");
                        if (gotConfigAllowPtypeRepeat != null && gotConfigAllowPtypeRepeat.CfgValue == 0)
                        {
                            var goodNameExist = sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsID != goods.GoodsID && a.GoodsName == goods.GoodsName).Any();
                            if (goodNameExist)
                            {
                                msg.Append(string.Format("商品名称【{0}】已存在;", goods.GoodsName));
                            }
                        }
                    }
                    else
                    {
                        msg.Append("商品名称不能为空;");
                    }
                    #endregion 

                    #region 商品属性组ID
                    // When PropertyM is 1 the group must exist; any other value forces the group
                    // to 0; when the config row is missing, the supplied ID is kept without a
                    // check.
                    if (goods.PptGroupID.HasValue)
                    {
                        LogHelper.Default.WriteInfo("验证商品属性组ID");
                        SysCfgModel gotConfigPropertyM = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "PropertyM");

                        if (gotConfigPropertyM != null)
                        {
                            if (gotConfigPropertyM.CfgValue == 1)
                            {
                                if (!sqlContext.db.Queryable<GoodsPptGroupModel>().With(SqlWith.NoLock).Where(a => a.PptGroupID == goods.PptGroupID).Any())
                                {
                                    msg.Append("未获取到属性组信息;");
                                }
                            }
                            else
                            {
                                goods.PptGroupID = 0;
                            }
                        }
                    }
                    else
                    {
                        goods.PptGroupID = 0;
                    }
                    #endregion

                    // Nulls are replaced with empty strings or zero before these columns are
                    // written by the update below, and Stt is set to true on every update.
                    goods.GoodsAbbName = goods.GoodsAbbName == null ? "" : goods.GoodsAbbName;
                    goods.Spell = goods.Spell == null ? "" : goods.Spell;
                    goods.Spec = goods.Spec == null ? "" : goods.Spec;
                    goods.Model = goods.Model == null ? "" : goods.Model;
                    goods.Place = goods.Place == null ? "" : goods.Place;
                    goods.KG = goods.KG == null ? 0 : goods.KG;
                    goods.UpdateDate = DateTime.Now;
                    // When no operator ID is supplied, 0 is stored.
                    goods.UpdateOprId = !goods.UpdateOprId.HasValue ? 0 : goods.UpdateOprId;
                    goods.Stt = true;
                    goods.Remark = goods.Remark == null ? "" : goods.Remark;
                    goods.Brand = string.IsNullOrEmpty(goods.Brand) ? "" : goods.Brand;
                    goods.DefaultTax = goods.DefaultTax == null ? 0 : goods.DefaultTax;
                    goods.UpdateDate = DateTime.Now;
                }

                #region 商品自定义内容

                LogHelper.Default.WriteInfo("验证商品自定义内容");
                // Custom values are optional; when present, the row must already exist, so this
                // method never creates one.
                if (goods.GoodCustom != null)
                {
                    // The row is looked up by CustValID alone, and BaseID is then overwritten with
                    // the stored value, so a BaseID sent in the payload is not written.
                    GoodsCustomValModel goorcusvalval = sqlContext.db.Queryable<GoodsCustomValModel>().With(SqlWith.NoLock).First(a => a.CustValID == goods.GoodCustom.CustValID);
                    if (goorcusvalval == null)
                    {
                        msg.Append("未获取到商品自定义内容");
                    }
                    else
                    {
                        goods.GoodCustom.BaseID = goorcusvalval.BaseID;
                        goods.GoodCustom.CustVal1 = goods.GoodCustom.CustVal1 == null ? "" : goods.GoodCustom.CustVal1;
                        goods.GoodCustom.CustVal2 = goods.GoodCustom.CustVal2 == null ? "" : goods.GoodCustom.CustVal2;
                        goods.GoodCustom.CustVal3 = goods.GoodCustom.CustVal3 == null ? "" : goods.GoodCustom.CustVal3;
                        goods.GoodCustom.CustVal4 = goods.GoodCustom.CustVal4 == null ? "" : goods.GoodCustom.CustVal4;
                        goods.GoodCustom.CustVal5 = goods.GoodCustom.CustVal5 == null ? "" : goods.GoodCustom.CustVal5;
                    }
                }
                #endregion

                #region 商品计量单位预设价格
                LogHelper.Default.WriteInfo("验证商品单位价格信息");

                // Declared outside the if so the counts are still available in the fallback steps
                // near the end; when GoodsPrice is null they stay empty, which triggers all three
                // fallbacks.
                List<GoodsPriceModel> countIsBuyDefaultUnitGoodsPriceList = new List<GoodsPriceModel>();
                List<GoodsPriceModel> countIsSaleDefaultUnitGoodsPriceList = new List<GoodsPriceModel>();
                List<GoodsPriceModel> countIsStockDefaultUnitGoodsPriceList = new List<GoodsPriceModel>();


                if (goods.GoodsPrice != null)
                {
                    var ggp = sqlContext.db.Queryable<GoodsPriceModel>().Where(a => a.GoodsID == goods.GoodsID).ToList();
                    // True when any UnitID appears more than once in the payload, for example two
                    // rows both with UnitID 3.
                    bool rep = goods.GoodsPrice.GroupBy(a => a.UnitID).Any(c => c.Count() > 1);

                    countIsBuyDefaultUnitGoodsPriceList = goods.GoodsPrice.Where(a => a.IsBuyDefaultUnit == 1).ToList();
                    countIsSaleDefaultUnitGoodsPriceList = goods.GoodsPrice.Where(a => a.IsSaleDefaultUnit == 1).ToList();
                    countIsStockDefaultUnitGoodsPriceList = goods.GoodsPrice.Where(a => a.IsStockDefaultUnit == 1).ToList();

                    // More than one default per role is an error, while zero defaults are allowed
                    // and handled by the fallback after the write.
                    if (countIsBuyDefaultUnitGoodsPriceList.Count > 1)
                    {
                        msg.Append("商品价格存在多个默认采购单位;");
                    }
                    if (countIsSaleDefaultUnitGoodsPriceList.Count > 1)
                    {
                        msg.Append("商品价格存在多个默认销售单位;");
                    }
                    if (countIsStockDefaultUnitGoodsPriceList.Count > 1)
                    {
                        msg.Append("商品价格存在多个默认仓储单位;");
                    }
                    if (rep)
                    {
                        msg.Append("商品计量单位存在重复;");
                    }

                    int priceCount = 0;
                    goods.GoodsPrice.ForEach(a =>
                    {
                        // Each payload row costs one unit lookup and, if the unit exists, one
                        // price lookup.
                        GoodsUnitsModel goodsUnitsExist = sqlContext.db.Queryable<GoodsUnitsModel>().With(SqlWith.NoLock).First(b => b.UnitID == a.UnitID);

                        if (goodsUnitsExist == null)
                        {
                            msg.Append("未获取到的单位信息;");
                        }
                        else
                        {
                            if (a.IsCapital == 1)
                            {
                                priceCount = priceCount + 1;
                            }

                            // A row must match both its GoodsPriceID and this product, so only
                            // existing price rows of this product can be updated; a new or foreign
                            // row adds an error and blocks the whole save.
                            GoodsPriceModel goodsPriceExist = sqlContext.db.Queryable<GoodsPriceModel>().With(SqlWith.NoLock).First(b => b.GoodsPriceID == a.GoodsPriceID && b.GoodsID == goods.GoodsID);
                            if (goodsPriceExist == null)
                            {
                                msg.Append("未获取到商品价格信息;");
                            }
                            else
                            {
                                a.GoodsID = goodsPriceExist.GoodsID;
                            }
                            // These two values are set in memory only; the price write below
                            // ignores both columns, so neither reaches the database.
                            a.Convfactor = goodsUnitsExist.CvtRate;
                            a.Price_Rtl = 0;
                        }
                    });
                }


                #endregion

                #region 修改
                LogHelper.Default.WriteInfo("更新商品信息");

                if (string.IsNullOrEmpty(msg.ToString()))
                {
                    // Every write up to the commit runs in this one transaction; an exception on
                    // any write is rolled back in the catch block.
                    sqlContext.db.BeginTran();

                    #region 主表
                    // Only the listed columns are written, matched by the model's key, so any
                    // other column of the product row keeps its stored value.
                    sqlContext.db.Updateable(goods).UpdateColumns(it => new
                    {
                        it.GoodsNo,
                        it.GoodsTypeID,
                        it.GoodsName,
                        it.GoodsAbbName,
                        it.Spell,
                        it.Spec,
                        it.Model,
                        it.Place,
                        it.KG,
                        it.PptGroupID,
                        it.UpdateDate,
                        it.UpdateOprId,
                        it.Stt,
                        it.Remark,
                        it.Brand,
                        it.DefaultTax
                    }).ExecuteCommand();
                    #endregion

                    #region 自定义
                    if (goods.GoodCustom != null)
                    {
                        // The whole custom-value entity is written by its key, including the
                        // BaseID copied from the stored row.
                        sqlContext.db.Updateable(goods.GoodCustom).ExecuteCommand();
                    }
                    #endregion

                    #region 图片
                    if (goods.GoodGraph != null)
                    {
                        // The image row is written as sent; nothing above checks it.
                        sqlContext.db.Updateable(goods.GoodGraph).ExecuteCommand();
                    }
                    #endregion

                    #region 单位

                    // These three updates clear the default flags on every price row of the
                    // product, including rows absent from the payload, so after the next write the
                    // payload's flags are the only defaults.
                    sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsBuyDefaultUnit = 0 }).Where(a => a.GoodsID == goods.GoodsID).ExecuteCommand();
                    sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsSaleDefaultUnit = 0 }).Where(a => a.GoodsID == goods.GoodsID).ExecuteCommand();
                    sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsStockDefaultUnit = 0 }).Where(a => a.GoodsID == goods.GoodsID).ExecuteCommand();

                    if (goods.GoodsPrice != null)
                    {
                        // Payload rows are written by key with the flags they carry; Convfactor
                        // and Price_Rtl keep their stored values.
                        sqlContext.db.Updateable(goods.GoodsPrice).IgnoreColumns(it => new { it.Convfactor, it.Price_Rtl }).ExecuteCommand();
                    }

                    #region 没有默认采购单位
                    // Example: if every payload row has IsBuyDefaultUnit 0, all rows are 0 after
                    // the clearing above, and this sets 1 on the row with UnitID 1 and a stored
                    // Convfactor of 1; if no such row exists, the product ends with no default
                    // purchase unit.
                    if (countIsBuyDefaultUnitGoodsPriceList.Count == 0)
                    {
                        sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsBuyDefaultUnit = 1 }).Where(a => a.GoodsID == goods.GoodsID && a.Convfactor == 1 && a.UnitID == 1).ExecuteCommand();
                    }
                    #endregion

                    #region 没有默认销售单位
                    // The same fallback for the sale default, using the same UnitID 1 and
                    // Convfactor 1 row.
                    if (countIsSaleDefaultUnitGoodsPriceList.Count == 0)
                    {
                        sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsSaleDefaultUnit = 1 }).Where(a => a.GoodsID == goods.GoodsID && a.Convfactor == 1 && a.UnitID == 1).ExecuteCommand();
                    }
                    #endregion

                    #region 没有默认仓储单位
                    // The same fallback for the stock default; when GoodsPrice was null, all three
                    // fallbacks run on the stored rows.
                    if (countIsStockDefaultUnitGoodsPriceList.Count == 0)
                    {
                        sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsStockDefaultUnit = 1 }).Where(a => a.GoodsID == goods.GoodsID && a.Convfactor == 1 && a.UnitID == 1).ExecuteCommand();
                    }
                    #endregion
                    #endregion

                    sqlContext.db.CommitTran();
                    rst = ToolHelper.GetResultMsg("", saveSuccess);
                    LogHelper.Default.WriteInfo("更新完成");
                }
                else
                {
                    // All collected messages go back in one result with a fixed label in front,
                    // and nothing has been written.
                    rst = ToolHelper.GetResultMsg("主表:", msg);
                    sqlContext.db.RollbackTran();
                    LogHelper.Default.WriteInfo("更新失败");
                }
                #endregion

            }
            catch (Exception ex)
            {
                // Any exception, including a failed deserialization or a failed write, ends here;
                // the transaction is rolled back and the exception message is returned as the
                // result.
                sqlContext.db.RollbackTran();
                rst = ToolHelper.GetResultMsg(ex.Message, none);
                LogHelper.Default.WriteInfo("更新异常:" + ex.Message);
            }

            return rst;
        }

    }
}
