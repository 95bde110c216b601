/*
 * Handles a POST that writes chosen price fields of one goods unit row, keyed by GoodsID and
 * UnitID. The request's needColumns string lists name=value pairs, which are matched to
 * GoodsPriceModel properties by reflection and converted according to the column. If no row exists
 * for the key, the new row is checked against a three-unit limit and a base-unit rule, its unset
 * fields get defaults, and default-unit flags may be set automatically. Problems are gathered into
 * one message, and only when it is empty are other rows' default flags cleared, the row saved and
 * the goods' UpdateDate stamped.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.Good
{
    public partial class GoodController : MasterController
    {
        /// <summary>
        /// 更改商品价格信息字段(按所需字段)
        /// </summary>
        /// <param name="data">
        /// GoodsID
        /// UnitID
        /// Unit
        /// ConvFactor
        /// IsBuyDefaultUnit/IsSaleDefaultUnit/IsStockDefaultUnit 0/1 1为默认单位 若更改默认单位 则将其他默认单位重置为不是默认单位
        /// BarCode
        /// Price_rtl
        /// Price1-20
        /// Stt
        /// </param>
        /// <returns></returns>
        [Route("UpdateGoodsPriceNeeded")]
        [HttpPost]
        public ResultMsg UpdateGoodsPriceNeeded(dynamic data)
        {

            // num is the conversion factor, 1, that a new base unit must have to be made a default
            // unit automatically further down.
            int num = 1;
            ResultMsg result = new ResultMsg();
            // Collects every validation message, so the checks keep running after the first
            // problem and all problems are reported together; the database writes at the end run
            // only if this stays empty.
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                LogHelper.Default.WriteInfo("开始执行修改商品价格信息字段(按所需字段)");
                int? GoodsID = Convert.ToInt32(data.data.GoodsID);
                int? UnitID = Convert.ToInt32(data.data.UnitID);
                // needColumns is a comma-separated list of name=value pairs, for example
                // "price1=12.5,barcode=690,isbuydefaultunit=1".
                string paramArray = data.data.needColumns.ToString();
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // A zero id only adds a message here; parsing and the queries below still run, and
                // the message later blocks every write.
                if ((GoodsID == 0 || GoodsID == null) || (UnitID == 0 || UnitID == null))
                    stringBuilder.Append("商品ID或单位ID不能为空;");
                // These flags record that this row is to become a default unit; when one is true,
                // that flag is cleared on every row of the goods before the save, so only the
                // saved row carries it.
                bool buyDefaultUnit = false;
                bool saleDefaultUnit = false;
                bool stockDefaultUnit = false;
                GoodsPriceModel goodsPriceModel = new GoodsPriceModel()
                {
                    //修改条件为商品id和单位
                    GoodsID = GoodsID == null ? null : GoodsID,
                    UnitID = UnitID
                };
                // Tracking is started while the model holds only its key, before any requested
                // field is assigned.
                sqlContext.db.Tracking(goodsPriceModel);
                //解析需更改的字段
                foreach (var item in paramArray.Split(','))
                {
                    // Each item must have the form name=value; an item without '=' or a value that
                    // fails conversion throws and is answered by the catch below with the
                    // exception message.
                    var keyValue = item.Split('=');
                    var key = keyValue[0].ToLower();
                    var value = keyValue[1];
                    // The key is matched to public instance properties ignoring case; a name with
                    // no matching property is reported as a wrong field name instead of being set.
                    var UpdColumn = typeof(GoodsPriceModel).GetProperty(key, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (UpdColumn != null)
                    {
                        // The lowercased key picks the conversion: int for unitid and the three
                        // default flags, bool for stt, the raw string for unit and barcode, and
                        // decimal for everything else.
                        switch (key)
                        {
                            // This changes only the model's UnitID; the existence check below
                            // still uses the UnitID read from the request.
                            case "unitid":
                                UpdColumn.SetValue(goodsPriceModel, Convert.ToInt32(value));
                                break;                 
                            case "stt":
                                UpdColumn.SetValue(goodsPriceModel, Convert.ToBoolean(value));
                                break;
                            case "isbuydefaultunit":
                                UpdColumn.SetValue(goodsPriceModel, Convert.ToInt32(value));
                                // For example, isbuydefaultunit=1 stores 1 and sets
                                // buyDefaultUnit, while isbuydefaultunit=0 stores 0 and leaves the
                                // flag false.
                                buyDefaultUnit = Convert.ToInt32(value) == 1 ? true : false;
                                break;
                            case "issaledefaultunit":
                                UpdColumn.SetValue(goodsPriceModel, Convert.ToInt32(value));
                                saleDefaultUnit = Convert.ToInt32(value) == 1 ? true : false;
                                break;
                            case "isstockdefaultunit":
                                UpdColumn.SetValue(goodsPriceModel, Convert.ToInt32(value));
                                stockDefaultUnit = Convert.ToInt32(value) == 1 ? true : false;
                                break;

                            case "unit":
                            case "barcode":
                                UpdColumn.SetValue(goodsPriceModel, value);
                                break;
                            default:
                                // Convfactor, Price_Rtl and Price1 to Price20 arrive here, so
                                // "convfactor=2" becomes 2m and "price3=9.90" becomes 9.90m.
                                UpdColumn.SetValue(goodsPriceModel, Convert.ToDecimal(value));
                                break;
                        }
                    }
                    else
                    {
                        stringBuilder.Append("字段名称【" + key + "】错误;");
                    }
                }
                LogHelper.Default.WriteInfo("更新商品价格信息");
                // A count of zero for this GoodsID and UnitID means the row is new; otherwise the
                // existing row is updated with only the requested fields, and no defaults are
                // filled.
                int count = sqlContext.db.Queryable<GoodsPriceModel>().Where(it => it.GoodsID == GoodsID && it.UnitID == UnitID).Count();
                if (count == 0)
                {
                    //新增
                    List<GoodsPriceModel> goodsPriceModels = sqlContext.db.Queryable<GoodsPriceModel>().Where(it => it.GoodsID == GoodsID).ToList();
                    // add is true when the base unit, UnitID 1, is already stored for this goods.
                    bool add = goodsPriceModels.Where(a => a.UnitID == 1).Any();
                    // c, c1 and c2 count the stored rows already marked as the buy, sale and stock
                    // default; zero means the goods has no such default yet.
                    int c = goodsPriceModels.Where(a => a.IsBuyDefaultUnit == 1).Count();
                    int c1 = goodsPriceModels.Where(a => a.IsSaleDefaultUnit == 1).Count();
                    int c2 = goodsPriceModels.Where(a => a.IsStockDefaultUnit == 1).Count();
                    // With three units stored, 3 + 1 > 3 gives an error; with two stored, the new
                    // row makes three and is accepted.
                    if ((goodsPriceModels.Count + 1) > 3)
                        stringBuilder.Append("商品计量单位最多只能存在三条;");
                    // A new unit is accepted only if it is the base unit, unitid 1, or the base
                    // unit is already stored for this goods.
                    if (!add && UnitID != 1)
                        stringBuilder.Append("商品必须要有一个基本计量单位，即unitid=1的计量单位;");
                    // Fields the request left unset get defaults so the inserted row has no nulls:
                    // empty strings, zero factor and prices, Stt true and all three default flags
                    // 0.
                    goodsPriceModel.Unit = string.IsNullOrEmpty(goodsPriceModel.Unit) ? "" : goodsPriceModel.Unit;
                    goodsPriceModel.Convfactor = goodsPriceModel.Convfactor == null ? 0 : goodsPriceModel.Convfactor;
                    goodsPriceModel.BarCode = string.IsNullOrEmpty(goodsPriceModel.BarCode) ? "" : goodsPriceModel.BarCode;
                    goodsPriceModel.Price_Rtl = goodsPriceModel.Price_Rtl == null ? 0 : goodsPriceModel.Price_Rtl;
                    goodsPriceModel.Price1 = goodsPriceModel.Price1 == null ? 0 : goodsPriceModel.Price1;
                    goodsPriceModel.Price2 = goodsPriceModel.Price2 == null ? 0 : goodsPriceModel.Price2;
                    goodsPriceModel.Price3 = goodsPriceModel.Price3 == null ? 0 : goodsPriceModel.Price3;
                    goodsPriceModel.Price4 = goodsPriceModel.Price4 == null ? 0 : goodsPriceModel.Price4;
                    goodsPriceModel.Price5 = goodsPriceModel.Price5 == null ? 0 : goodsPriceModel.Price5;
                    goodsPriceModel.Price6 = goodsPriceModel.Price6 == null ? 0 : goodsPriceModel.Price6;
                    goodsPriceModel.Price7 = goodsPriceModel.Price7 == null ? 0 : goodsPriceModel.Price7;
                    goodsPriceModel.Price8 = goodsPriceModel.Price8 == null ? 0 : goodsPriceModel.Price8;
                    goodsPriceModel.Price9 = goodsPriceModel.Price9 == null ? 0 : goodsPriceModel.Price9;
                    goodsPriceModel.Price10 = goodsPriceModel.Price10 == null ? 0 : goodsPriceModel.Price10;
                    goodsPriceModel.Price11 = goodsPriceModel.Price11 == null ? 0 : goodsPriceModel.Price11;
                    goodsPriceModel.Price12 = goodsPriceModel.Price12 == null ? 0 : goodsPriceModel.Price12;
                    goodsPriceModel.Price13 = goodsPriceModel.Price13 == null ? 0 : goodsPriceModel.Price13;
                    goodsPriceModel.Price14 = goodsPriceModel.Price14 == null ? 0 : goodsPriceModel.Price14;
                    goodsPriceModel.Price15 = goodsPriceModel.Price15 == null ? 0 : goodsPriceModel.Price15;
                    goodsPriceModel.Price16 = goodsPriceModel.Price16 == null ? 0 : goodsPriceModel.Price16;
                    goodsPriceModel.Price17 = goodsPriceModel.Price17 == null ? 0 : goodsPriceModel.Price17;
                    goodsPriceModel.Price18 = goodsPriceModel.Price18 == null ? 0 : goodsPriceModel.Price18;
                    goodsPriceModel.Price19 = goodsPriceModel.Price19 == null ? 0 : goodsPriceModel.Price19;
                    goodsPriceModel.Price20 = goodsPriceModel.Price20 == null ? 0 : goodsPriceModel.Price20;
                    goodsPriceModel.Stt = goodsPriceModel.Stt == null ? true : goodsPriceModel.Stt;
                    goodsPriceModel.IsBuyDefaultUnit = goodsPriceModel.IsBuyDefaultUnit == null ? 0 : goodsPriceModel.IsBuyDefaultUnit;
                    goodsPriceModel.IsSaleDefaultUnit = goodsPriceModel.IsSaleDefaultUnit == null ? 0 : goodsPriceModel.IsSaleDefaultUnit;
                    goodsPriceModel.IsStockDefaultUnit = goodsPriceModel.IsStockDefaultUnit == null ? 0 : goodsPriceModel.IsStockDefaultUnit;
                    // If the goods has no buy default yet, a new base unit with factor 1 becomes
                    // it; for example, a first row with unitid=1 and convfactor=1 gets
                    // IsBuyDefaultUnit 1. The sale and stock blocks below apply the same rule.
                    if (c == 0)
                    {
                        if (goodsPriceModel.Convfactor == num)
                        {
                            if (goodsPriceModel.UnitID == 1)
                            {
                                goodsPriceModel.IsBuyDefaultUnit = 1;
                            }
                        }
                    }
                    if (c1 == 0)
                    {
                        if (goodsPriceModel.Convfactor == num)
                        {
                            if (goodsPriceModel.UnitID == 1)
                            {
                                goodsPriceModel.IsSaleDefaultUnit = 1;
                            }
                        }
                    }
                    if (c2 == 0)
                    {
                        if (goodsPriceModel.Convfactor == num)
                        {
                            if (goodsPriceModel.UnitID == 1)
                            {
                                goodsPriceModel.IsStockDefaultUnit = 1;
                            }
                        }
                    }
                    // The flags are read back from the model so that automatically set defaults
                    // also trigger the clearing step below, replacing the values taken in the
                    // parse loop.
                    buyDefaultUnit = goodsPriceModel.IsBuyDefaultUnit == 1 ? true : false;
                    saleDefaultUnit = goodsPriceModel.IsSaleDefaultUnit == 1 ? true : false;
                    stockDefaultUnit = goodsPriceModel.IsStockDefaultUnit == 1 ? true : false;

                }
                if (string.IsNullOrEmpty(stringBuilder.ToString()))
                {
                    if (buyDefaultUnit)
                    {
                        // The clearing covers every row of the goods, including a stored row for
                        // this key; the save that follows writes this row's own flag value back.
                        sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsBuyDefaultUnit = 0 }).Where(a => a.GoodsID == GoodsID).ExecuteCommand();
                    }
                    if (saleDefaultUnit)
                    {
                        sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsSaleDefaultUnit = 0 }).Where(a => a.GoodsID == GoodsID).ExecuteCommand();
                    }
                    if (stockDefaultUnit)
                    {
                        sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { IsStockDefaultUnit = 0 }).Where(a => a.GoodsID == GoodsID).ExecuteCommand();
                    }
                    // Storageable sorts the model into an insert or an update by whether a
                    // matching row exists; both commands are run, and only the one holding the
                    // model has work.
                    var GoodsPrice = sqlContext.db.Storageable(goodsPriceModel).ToStorage();
                    GoodsPrice.AsInsertable.ExecuteCommand();
                    GoodsPrice.AsUpdateable.ExecuteCommand();
                    // The parent goods record gets a new UpdateDate after each successful save.
                    sqlContext.db.Updateable<GoodsModel>().SetColumns(it => it.UpdateDate == DateTime.Now).Where(it => it.GoodsID == GoodsID).ExecuteCommand();
                    result = ToolHelper.GetResultMsg("", saveSuccess);
                    LogHelper.Default.WriteInfo("更新完成");
                }
                else
                {
                    // Returns the gathered messages; nothing has been written in this case.
                    result = ToolHelper.GetResultMsg("", stringBuilder);
                    LogHelper.Default.WriteInfo("更新失败");
                }
            }
            catch (Exception e)
            {
                // Conversion errors and database errors end up here, and the exception message is
                // returned to the caller.
                result = ToolHelper.GetResultMsg(e.Message, none);
                LogHelper.Default.WriteInfo("更新异常:" + e.Message);
            }
            return result;
        }
    }
}
