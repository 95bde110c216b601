/*
 * Handles a POST that creates one goods record: the JSON payload becomes a GoodsModel, is checked
 * field by field against existing rows and system configuration flags, gets default values, and is
 * then written as a goods row plus its price rows and one custom-value row. All of this runs
 * inside one database transaction that is opened before validation, because image rows are
 * inserted during validation so their identity ids can be stored on the goods row. Validation
 * problems are collected rather than stopping at the first one. Only an empty collection leads to
 * the inserts and the commit; otherwise the transaction is rolled back and the collected text is
 * returned.
 */
using Autofac;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Data;
using System.Web;
using System.Web.Http;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;

using JalleDex.Data;
using JalleDex.Model;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.Token;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Good;

namespace JalleDex.Controllers.Good
{
    public partial class GoodController : MasterController
    {
        #region 商品 增加保存
        /// <summary>
        /// 商品档案增加保存
        /// </summary>
        [Route("GoodsAdd"), HttpPost]
        public ResultMsg GoodsAdd(dynamic data)
        {

            // Collects every validation error as text ending in ";", so the caller sees all
            // problems at once. The save step treats an empty buffer as the sole sign that the
            // record is valid.
            StringBuilder msg = new StringBuilder();
            // Per-row error buffer for the price loop. It is cleared at the start of each row and
            // copied into msg with that row's number.
            StringBuilder detailMsg = new StringBuilder();
            ResultMsg rm = new ResultMsg();
            // 1-based counter of the price row being checked, used only to label row errors (the
            // second row reports as 【2】).
            var priceCount = 0;
            try
            {
                LogHelper.Default.WriteInfo("开始执行商品档案插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // Serializing the dynamic payload and deserializing it again turns the untyped
                // JSON node into a typed GoodsModel, including its nested image, price and
                // custom-value lists.
                GoodsModel goods = JsonConvert.DeserializeObject<GoodsModel>(JsonConvert.SerializeObject(data.data.Goods));
                // The transaction starts before any checks because the image section inserts rows;
                // the rollback on a failed validation or an exception removes those inserts again.
                sqlContext.db.BeginTran();

                // When the payload has no Goods object, none of the checks below run and msg stays
                // empty.
                if (goods!=null)
                {
                    #region 商品编码
                    if (!string.IsNullOrEmpty(goods.GoodsNo))
                    {
                        LogHelper.Default.WriteInfo("验证商品编号");
                        // NOLOCK reads without taking shared locks, so this duplicate check does
                        // not wait on other open transactions. Any existing row with the same
                        // GoodsNo is reported as a duplicate.
                        var good = sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ").First(a => a.GoodsNo == goods.GoodsNo);
                        if (good != null)
                        {
                            msg.Append("商品编号【" + goods.GoodsNo + "】重复;");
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
                        // The code is trimmed before comparing. Only the first matching type id is
                        // used.
                        var goodsTypeId = sqlContext.db.Queryable<GoodsTypeModel>().With("WITH(NOLOCK) ").Where(a => a.TypeCode == goods.GoodsTypeCode.Trim()).Select(a => a.GoodsTypeID).ToList();
                        if (goodsTypeId.Count == 0)
                        {
                            goods.GoodsTypeID = 0;
                            msg.Append("商品类别不存在;");
                        }
                        else
                        {
                            // The resolved id is stored on the goods even when the check below
                            // fails, because msg alone decides whether anything is saved.
                            goods.GoodsTypeID = goodsTypeId[0];
                            // Any type whose ParID points at this type makes it a parent, so goods
                            // can only be filed under a type that has no children.
                            if (sqlContext.db.Queryable<GoodsTypeModel>().Where(a => a.ParID == goods.GoodsTypeID).Any())
                            {
                                msg.Append("当前商品类别下存在子级;");
                            }
                        }
                    }
                    else
                    {
                        msg.Append("商品类别不能为空;");
                    }
                    #endregion

                    #region 商品名
                    if (!string.IsNullOrEmpty(goods.GoodsName))
                    {
                        LogHelper.Default.WriteInfo("验证商品名称");
                        var configachive = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "AllowPtypeRepeat");
                        // Duplicate names are rejected only when the AllowPtypeRepeat row exists
                        // and holds 0. If the row is missing or holds any other value, duplicate
                        // names pass.
                        if (configachive != null && configachive.CfgValue == 0)
                        {
                            if (sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ").Where(a => a.GoodsName == goods.GoodsName).Any())
                            {
                                msg.Append("商品名称【" + goods.GoodsName + "】已存在;");
                            }
                        }
                    }
                    else
                    {
                        msg.Append("商品名称不能为空;");
                    }
                    #endregion

                    #region 属性组
                    if (goods.PptGroupID != null)
                    {
                        LogHelper.Default.WriteInfo("验证商品属性组ID");
                        var attribute = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "PropertyM");
                        if (attribute != null)
                        {
                            // With PropertyM = 1 the given group must exist. Any other value
                            // clears the group to 0. If the PropertyM row is missing, the supplied
                            // id is kept unchecked.
                            if (attribute.CfgValue == 1)
                            {
                                if (!sqlContext.db.Queryable<GoodsPptGroupModel>().With("WITH(NOLOCK) ").Where(a => a.PptGroupID == goods.PptGroupID).Any())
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
                        // A missing property group is stored as 0.
                        goods.PptGroupID = 0;
                    }
                    #endregion

                    #region 序列号
                    if (goods.IsSerial != null)
                    {
                        LogHelper.Default.WriteInfo("验证是否序列号商品");
                        var seriaNo = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "SerialNoMgt");
                        // When serial-number management is configured off (0), the flag is forced
                        // to false. If the SerialNoMgt row is missing, the supplied value is kept.
                        if (seriaNo != null && seriaNo.CfgValue == 0)
                        {
                            goods.IsSerial = false;
                        }
                    }
                    else
                    {
                        // A missing serial flag is stored as false.
                        goods.IsSerial = false;
                    }
                    #endregion

                    #region 成本算法
                    LogHelper.Default.WriteInfo("验证成本算法");
                    var costMethod = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "CostMethod");
                    if (costMethod != null)
                    {
                        // Config value 3 lets each item choose its own method, limited to 1 or 2
                        // (moving weighted average or manual, per the message). Any other config
                        // value overrides the item's method. With no CostMethod row, the item's
                        // value stays as sent.
                        if (costMethod.CfgValue == 3)
                        {
                            if (goods.CostMethod != 1 && goods.CostMethod != 2)
                            {
                                msg.Append("商品设置成本算法值有误，只能为移动加权或者手工指定;");
                            }
                        }
                        else
                        {
                            goods.CostMethod = costMethod.CfgValue;
                        }
                    }
                    #endregion

                    #region 商品图片
                    // All five image slots start at 0, so a slot with no stored image reads as 0.
                    goods.Graph1 = goods.Graph2 = goods.Graph3 = goods.Graph4 = goods.Graph5 = 0;
                    if (goods.GoodGraph != null && goods.GoodGraph.Count > 0)
                    {
                        LogHelper.Default.WriteInfo("验证商品图片信息");
                        // More than five images is an error, and then no image is inserted.
                        if (goods.GoodGraph.Count <= 5)
                        {
                            for (var i = 0; i < goods.GoodGraph.Count; i++)
                            {
                                // An image is stored only when it has bytes and a name. A skipped
                                // entry leaves its slot at 0, so three images with an unnamed
                                // second one give Graph1 = id, Graph2 = 0, Graph3 = id.
                                if (goods.GoodGraph[i].Graph != null && !string.IsNullOrEmpty(goods.GoodGraph[i].GraphName) && goods.GoodGraph[i].Graph.Length > 0)
                                {
                                    // The branches below pick slots by list position: entry i goes
                                    // to Graph(i+1). Exactly one branch matches, because the count
                                    // does not change inside the loop.
                                    if (goods.GoodGraph.Count == 1)
                                    {
                                        // The image row is inserted now, inside the transaction,
                                        // and its identity becomes the slot value. A later
                                        // rollback removes it if validation fails.
                                        var graphId = sqlContext.db.Insertable<GoodsGraphModel>(goods.GoodGraph[i]).ExecuteReturnIdentity();
                                        if (graphId > 0)
                                        {
                                            goods.Graph1 = graphId;
                                        }

                                    }
                                    // Unlike the single-image branch, these branches store the
                                    // returned id without checking that it is positive.
                                    if (goods.GoodGraph.Count == 2)
                                    {
                                        var graphId = sqlContext.db.Insertable<GoodsGraphModel>(goods.GoodGraph[i]).ExecuteReturnIdentity();
                                        if (i==0)
                                        {
                                            goods.Graph1 = graphId;
                                        }
                                        if (i == 1)
                                        {
                                            goods.Graph2 = graphId;
                                        }
                                    }
                                    if (goods.GoodGraph.Count == 3)
                                    {
                                        var graphId = sqlContext.db.Insertable<GoodsGraphModel>(goods.GoodGraph[i]).ExecuteReturnIdentity();
                                        if (i == 0)
                                        {
                                            goods.Graph1 = graphId;
                                        }
                                        if (i == 1)
                                        {
                                            goods.Graph2 = graphId;
                                        }
                                        if (i == 2)
                                        {
                                            goods.Graph3 = graphId;
                                        }
                                    }
                                    if (goods.GoodGraph.Count == 4)
                                    {
                                        var graphId = sqlContext.db.Insertable<GoodsGraphModel>(goods.GoodGraph[i]).ExecuteReturnIdentity();
                                        if (i == 0)
                                        {
                                            goods.Graph1 = graphId;
                                        }
                                        if (i == 1)
                                        {
                                            goods.Graph2 = graphId;
                                        }
                                        if (i == 2)
                                        {
                                            goods.Graph3 = graphId;
                                        }
                                        if (i == 3)
                                        {
                                            goods.Graph4 = graphId;
                                        }
                                    }
                                    if (goods.GoodGraph.Count == 5)
                                    {
                                        var graphId = sqlContext.db.Insertable<GoodsGraphModel>(goods.GoodGraph[i]).ExecuteReturnIdentity();
                                        if (i == 0)
                                        {
                                            goods.Graph1 = graphId;
                                        }
                                        if (i == 1)
                                        {
                                            goods.Graph2 = graphId;
                                        }
                                        if (i == 2)
                                        {
                                            goods.Graph3 = graphId;
                                        }
                                        if (i == 3)
                                        {
                                            goods.Graph4 = graphId;
                                        }
                                        if (i == 4)
                                        {
                                            goods.Graph5 = graphId;
                                        }
                                    }

                                }

                            }
                        }
                        else
                        {
                            // Reached for six or more images.
                            msg.Append("商品图片只能最多保存5张");
                        }
                    }
                    #endregion

                    #region 其他内容

                    LogHelper.Default.WriteInfo("验证常规字段");
                    // Server-side values are set regardless of what the client sent: timestamps,
                    // active and not-deleted flags, update and upload markers, price type 1, an
                    // empty PIC and IsOS false.
                    goods.CreateDate = DateTime.Now;
                    goods.UpdateDate = DateTime.Now;
                    goods.Stt = true;
                    goods.Del = false;
                    goods.UpdateTag = 0;
                    goods.IsUpload = 0;
                    goods.UPriceType = 1;
                    
                    goods.PIC = "";
                    // A null or empty brand is stored as an empty string.
                    goods.Brand = string.IsNullOrEmpty(goods.Brand) ? "" : goods.Brand;
                    goods.IsOS = false;

                    // Nullable numeric fields default to 0, except DateType, which defaults to 1.
                    goods.KG = goods.KG == null ? 0 : goods.KG;
                    goods.ElyID = goods.ElyID == null ? 0 : goods.ElyID;
                    goods.UpdateOprId = goods.UpdateOprId == null ? 0 : goods.UpdateOprId;
                    goods.DateType = goods.DateType == null ? 1 : goods.DateType;
                    goods.ValidDays = goods.ValidDays == null ? 0 : goods.ValidDays;
                    goods.NearbyDays = goods.NearbyDays == null ? 0 : goods.NearbyDays;
                    goods.DefaultTax = goods.DefaultTax == null ? 0 : goods.DefaultTax;
                    
                    #endregion

                    #region 商品价格

                    
                    // A null or empty price list is an error.
                    if (goods.GoodsPrice != null)
                    {
                        // The list-wide checks below look at all rows before the per-row loop
                        // runs. The default-unit lists are built here once, so flags set inside
                        // the loop do not change their counts.
                        if (goods.GoodsPrice.Count > 0)
                        {
                            LogHelper.Default.WriteInfo("验证商品价格信息");
                            //计量单位检测
                            bool unitCheck = goods.GoodsPrice.GroupBy(a => a.UnitID).Any(c => c.Count() > 1);//查找重复的计量单位
                            // UnitID 1 is the required base unit.
                            bool unitExisit1 = goods.GoodsPrice.Where(a => a.UnitID == 1).Any();//商品基本计量单位
                            // UnitID 2 is the first auxiliary unit, which UnitID 3 depends on.
                            bool unitExisit2 = goods.GoodsPrice.Where(a => a.UnitID == 2).Any();//商品辅助计量单位1
                            // Default purchase, sale and stock units may each be flagged on at
                            // most one row. A count of zero makes the loop mark the base row
                            // instead.
                            List<GoodsPriceModel> buyExit = goods.GoodsPrice.Where(a => a.IsBuyDefaultUnit == 1).ToList();//默认采购单位
                            List<GoodsPriceModel> saleExit = goods.GoodsPrice.Where(a => a.IsSaleDefaultUnit == 1).ToList();//默认销售单位
                            List<GoodsPriceModel> stockExit = goods.GoodsPrice.Where(a => a.IsStockDefaultUnit == 1).ToList();//默认仓储单位
                            
                            // More than three rows is an error, but the rows are still checked one
                            // by one below.
                            if (goods.GoodsPrice.Count > 3)
                            {
                                msg.Append("商品计量单位最多只能存在三条;");
                            }
                            // Two rows with the same UnitID count as a duplicate. Rows with a null
                            // UnitID also group together here.
                            if (unitCheck)
                            {
                                msg.Append("商品计量单位存在重复;");
                            }
                            // The base unit is required even when the other rows are valid.
                            if (!unitExisit1)
                            {
                                msg.Append("商品必须要有一个基本计量单位，即unitid=1的计量单位;");
                            }
                            if (buyExit.Count > 1)
                            {
                                msg.Append("商品价格存在多个默认采购单位;");
                            }
                            if (saleExit.Count > 1)
                            {
                                msg.Append("商品价格存在多个默认销售单位;");
                            }
                            if (stockExit.Count > 1)
                            {
                                msg.Append("商品价格存在多个默认仓储单位;");
                            }
                            

                            // Each row is validated, gets missing default-unit flags filled in,
                            // and has its nullable prices normalised in place. The list objects
                            // themselves are inserted later.
                            goods.GoodsPrice.ForEach(item => {
                                // The conversion factor that marks a row as the base unit. A base
                                // row with any other factor is an error.
                                var exFactor = 1;
                                priceCount++;
                                // Clearing here keeps one row's errors out of the next row's
                                // message.
                                detailMsg.Clear();
                                if (item.UnitID == null || item.UnitID == 0)
                                {
                                    detailMsg.Append("商品计量单位不能为空;");
                                }
                                if (string.IsNullOrEmpty(item.Unit))
                                {
                                    detailMsg.Append("商品计量单位名称不能为空;");
                                }
                                if (item.Convfactor == null)
                                {
                                    detailMsg.Append("商品计量单位间换算率不能为空;");
                                }
                                // A null Convfactor on the base row also fails this check, so that
                                // row reports both the empty-factor and the base-factor messages.
                                if (item.UnitID == 1 && item.Convfactor != exFactor)
                                {
                                    detailMsg.Append("商品计量单位ID=1时，表示为基本计量单位，此时换算率也必须为1;");
                                }
                                // A UnitID 3 row needs a UnitID 2 row somewhere in the list.
                                // Whether the base unit exists is checked by the list-wide test.
                                if (item.UnitID == 3 && !unitExisit2)
                                {
                                    detailMsg.Append("商品传入辅助单位2时，必须要有基本单位和辅助单位1;");
                                }
                                //设置默认采购单位
                                if (buyExit.Count == 0)
                                {
                                    // When no row was flagged as default purchase unit, the base
                                    // row with factor 1 takes the flag. For rows [unit 1 factor 1,
                                    // unit 2 factor 12] with no flags, the first row becomes the
                                    // default purchase, sale and stock unit.
                                    if (item.Convfactor == exFactor && item.UnitID == 1)
                                    {
                                        item.IsBuyDefaultUnit = 1;
                                    }

                                }
                                //设置默认销售单位
                                if (saleExit.Count == 0)
                                {
                                    if (item.Convfactor == exFactor && item.UnitID == 1)
                                    {
                                        item.IsSaleDefaultUnit = 1;
                                    }
                                }
                                //设置默认仓储单位
                                if (stockExit.Count == 0)
                                {
                                    if (item.Convfactor == exFactor && item.UnitID == 1)
                                    {
                                        item.IsStockDefaultUnit = 1;
                                    }

                                }
                                LogHelper.Default.WriteInfo("验证常规字段");
                                // A missing barcode is stored as an empty string, missing prices
                                // as 0, and every row is marked active.
                                item.BarCode = item.BarCode == null ? "" : item.BarCode;
                                item.Price_Rtl = item.Price_Rtl == null ? 0 : item.Price_Rtl;
                                item.Price1 = item.Price1 == null ? 0 : item.Price1;
                                item.Price2 = item.Price2 == null ? 0 : item.Price2;
                                item.Price3 = item.Price3 == null ? 0 : item.Price3;
                                item.Price4 = item.Price4 == null ? 0 : item.Price4;
                                item.Price5 = item.Price5 == null ? 0 : item.Price5;
                                item.Price6 = item.Price6 == null ? 0 : item.Price6;
                                item.Price7 = item.Price7 == null ? 0 : item.Price7;
                                item.Price8 = item.Price8 == null ? 0 : item.Price8;
                                item.Price9 = item.Price9 == null ? 0 : item.Price9;
                                item.Price10 = item.Price10 == null ? 0 : item.Price10;
                                item.Price11 = item.Price11 == null ? 0 : item.Price11;
                                item.Price12 = item.Price12 == null ? 0 : item.Price12;
                                item.Price13 = item.Price13 == null ? 0 : item.Price13;
                                item.Price14 = item.Price14 == null ? 0 : item.Price14;
                                item.Price15 = item.Price15 == null ? 0 : item.Price15;
                                item.Price16 = item.Price16 == null ? 0 : item.Price16;
                                item.Price17 = item.Price17 == null ? 0 : item.Price17;
                                item.Price18 = item.Price18 == null ? 0 : item.Price18;
                                item.Price19 = item.Price19 == null ? 0 : item.Price19;
                                item.Price20 = item.Price20 == null ? 0 : item.Price20;
                                item.Stt = true;
                                // Only rows with at least one problem add a line, for example
                                // "商品价格第【2】行:" followed by that row's messages.
                                if (detailMsg.ToString()!="")
                                {
                                    msg.Append("商品价格第【" + priceCount + "】行:"+ detailMsg.ToString());
                                }
                            });
                        }
                        else
                        {
                            msg.Append("商品价格信息不能为空;");
                        }
                    }
                    else
                    {
                        msg.Append("商品价格信息不能为空;");
                    }
                    #endregion
                }
                #region 存储商品档案
                // An empty buffer means every check passed. This also covers a payload without a
                // Goods object, because no checks ran for it.
                if (string.IsNullOrEmpty(msg.ToString()))
                {
                    LogHelper.Default.WriteInfo("开始插入数据");
                    //添加辅助单位存储
                    var deputyUnit = toolPublic.GetIsAnyColumn(goods, "DeputyUnit");
                    // The mapped table name is looked up so the raw UPDATE below targets the same
                    // table that the entity insert uses.
                    var tableName = sqlContext.db.EntityMaintenance.GetTableName<GoodsModel>();
                    // Inserts the goods row and returns its identity. That id links the price
                    // rows, the custom values and the DeputyUnit update.
                    var goodId = sqlContext.db.Insertable<GoodsModel>(goods).ExecuteReturnIdentity();
                    // When toolPublic.GetIsAnyColumn returns true for DeputyUnit, the value is
                    // written by a separate parameterised UPDATE on the new row instead of through
                    // the entity insert.
                    if (deputyUnit == true)
                    {
                        var sKuSql = string.Format("UPDATE {0} SET DeputyUnit=@DeputyUnit WHERE GoodsID=@GoodsID",tableName);
                        sqlContext.db.Ado.ExecuteCommand(sKuSql, new { DeputyUnit=goods.DeputyUnit, GoodsID = goodId});
                    }
                    // The price rows, the custom values and the commit all depend on a positive
                    // identity from the insert.
                    if (goodId > 0)
                    {
                        // Each price row gets the new goods id before all rows are inserted in one
                        // call.
                        goods.GoodsPrice.ForEach(a => { a.GoodsID = goodId; });
                        sqlContext.db.Insertable<GoodsPriceModel>(goods.GoodsPrice).ExecuteCommand();
                        // A custom-value row is always written. When the client sent none, an
                        // empty one with five blank values is created.
                        if (goods.GoodCustom == null)
                        {
                            goods.GoodCustom = new GoodsCustomValModel();
                            goods.GoodCustom.CustVal1 = "";
                            goods.GoodCustom.CustVal2 = "";
                            goods.GoodCustom.CustVal3 = "";
                            goods.GoodCustom.CustVal4 = "";
                            goods.GoodCustom.CustVal5 = "";
                        }
                        // BaseID ties the custom values to the goods row just inserted.
                        goods.GoodCustom.BaseID = goodId;
                        sqlContext.db.Insertable<GoodsCustomValModel>(goods.GoodCustom).ExecuteCommand();
                        //提交事务
                        sqlContext.db.CommitTran();
                        // The response carries the new goods id in Data.
                        rm = ToolHelper.GetResultMsg("", this.saveSuccess);
                        rm.Data = goodId;
                        LogHelper.Default.WriteInfo("保存成功");
                    }

                }
                else
                {
                    // Rolling back also removes the image rows inserted during validation. The
                    // response text is the full joined error list.
                    sqlContext.db.RollbackTran();
                    rm = ToolHelper.GetResultMsg(msg.ToString(), this.none);
                }
                #endregion
            }
            catch (Exception er)
            {

                // Any exception, including one raised in the middle of the inserts, undoes the
                // whole transaction and returns the exception message as the result.
                sqlContext.db.RollbackTran();
                rm = ToolHelper.GetResultMsg(er.Message, this.none);
            }
            // The result holds the success data with the new id, the validation errors, or the
            // exception text.
            return rm;
        }
        #endregion
    }
}
