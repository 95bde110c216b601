/*
 * Handles two endpoints for goods records. Each reads its fields from a dynamic JSON body under
 * data.data and returns a ResultMsg instead of throwing, because each catches every exception and
 * puts its message in the result. DeleteGoods first asks a stored procedure whether the goods ID
 * is still referenced, and only when the answer is empty runs one SQL batch in a transaction that
 * removes dependent rows and then the goods row. UpdateGoodsNeeded parses comma-separated
 * field=value pairs, checks and converts each onto a tracked GoodsModel that starts with only the
 * ID, and writes it back only when no check failed.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.Good
{
    /// <summary>
    ///  商品档案
    /// </summary>
    public partial class GoodController : MasterController
    {
        /// <summary>
        /// 删除商品
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg DeleteGoods(dynamic data)
        {
            ResultMsg result = new ResultMsg();

            try
            {
                string goodsID = data.data.GoodsID.ToString();
                // An empty ID is rejected here, before any database call is made.
                if (string.IsNullOrEmpty(goodsID))
                {
                    result = ToolHelper.GetResultMsg("商品ID不能为空", none);
                    return result;
                }

                //检查是否被使用
                var checkResult = sqlContext.db.Ado
                            .UseStoredProcedure()
                            .GetScalar("UP_BD_CheckUsed", new { GoodsID = goodsID, TypeNo = "P" });
                // The procedure is called with type "P" and the goods ID; any non-empty text it
                // returns names where the goods is used and blocks the delete, so nothing is
                // removed while references remain.
                if (!string.IsNullOrEmpty(checkResult.ToString()))
                {
                    result.Success = false;
                    result.Message = "商品在【" + checkResult + "】中被使用，不能删除！";
                    return result;
                }

                // The transaction is opened only after both early returns, so a rejected request
                // never leaves a transaction open.
                sqlContext.db.BeginTran();

                // Stock and stock-detail rows are removed only where Qty is 0, so rows that still
                // hold quantity stay. The graph delete gathers Graph1 to Graph5 of this goods, and
                // the join with IS NOT NULL keeps only IDs that exist in BD_Goods_Graph. BD_Goods
                // is deleted last because that subquery reads the Graph columns from BD_Goods;
                // deleting it earlier would leave the pictures behind.
                string deleteGoodsSql = @"
                     DELETE FROM PD_GoodsStock WHERE GoodsID=@GoodsID AND Qty=0;
                     DELETE FROM PD_GoodsStock_Detail WHERE GoodsID=@GoodsID AND Qty=0; 
                     DELETE FROM BD_Goods_Price where GoodsID = @GoodsID 
                     DELETE FROM BD_Goods_DftWhs where GoodsID = @GoodsID  
                     DELETE FROM BD_Goods_NO  where GoodsID = @GoodsID 
                     DELETE FROM BD_Goods_BType where GoodsID = @GoodsID;
                     DELETE FROM PD_GoodsStock_Bound where GoodsID = @GoodsID; 
                     DELETE FROM BD_Goods_CustomVal where BaseID = @GoodsID; 
                     DELETE FROM BD_Goods_Graph WHERE GraphID IN    
                     (SELECT gg.GraphID FROM 
                     (SELECT GoodsID,Graph1 AS GraphID FROM BD_Goods WHERE GoodsID = @GoodsID
                     UNION ALL
                     SELECT GoodsID,Graph2 AS GraphID FROM BD_Goods WHERE GoodsID = @GoodsID
                     UNION ALL
                     SELECT GoodsID,Graph3 AS GraphID FROM BD_Goods WHERE GoodsID = @GoodsID
                     UNION ALL
                     SELECT GoodsID,Graph4 AS GraphID FROM BD_Goods WHERE GoodsID = @GoodsID
                     UNION ALL
                     SELECT GoodsID,Graph5 AS GraphID FROM BD_Goods WHERE GoodsID = @GoodsID) AS g
                     LEFT JOIN BD_Goods_Graph AS gg ON g.GraphID = gg.GraphID 
                     WHERE gg.GraphID IS NOT NULL);
                     DELETE FROM BD_Goods where GoodsID=@GoodsID ;";

                // The whole batch goes out as one command, with the single @GoodsID parameter
                // bound to every statement.
                sqlContext.db.Ado
                    .ExecuteCommand(deleteGoodsSql, new { GoodsID = goodsID });
                result.Success = true;
                result.Message = "删除成功";
                // If ExecuteCommand throws, control skips this commit and the catch reports the
                // exception message with Success false.
                sqlContext.db.CommitTran();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 外部调用，更新商品,按字段
        /// text/html;charset=utf-8   ;convert=True
        ///{"data" :{"goodsID":"1","needColumns":"goodsname=名称"}}
        /// </summary>
        /// <param name="goodsID"> 商品ID</param>
        /// <param name="needColumns">字段,字段=值 逗号分隔</param>
        /// <returns></returns>
        public ResultMsg UpdateGoodsNeeded(dynamic data)
        {
            ResultMsg result = new ResultMsg();
            // 错误信息
            StringBuilder sbErrMsg = new StringBuilder();

            try
            {
                LogHelper.Default.WriteInfo("开始执行修改商品档案(按所需字段)");
                // A goodsID that is not numeric throws here and goes to the catch before anything
                // is tracked or written.
                int goodsID = Convert.ToInt32(data.data.goodsID);
                string needColumns = data.data.needColumns.ToString();
                LogHelper.Default.WriteInfo("接收参数:GoodsID:" + goodsID+","+ needColumns);

                #region 更新
                // Only the key is set; every other property keeps its default until a matching
                // field assigns it.
                GoodsModel master = new GoodsModel
                {
                    GoodsID = goodsID
                };
                // Tracking starts while only the key is set, so only the properties assigned in
                // the loop below count as changes for the later Updateable call. Fields not named
                // in needColumns are not among them.
                sqlContext.db.Tracking(master); // 跟踪写回

                // For example, "goodsNo=A01,kg=2.5" gives two entries. The first becomes fieldName
                // "goodsno" and value "A01", is checked for duplicates and assigned to GoodsNo.
                // The second becomes "kg" with value "2.5" and is set through reflection as the
                // decimal 2.5.
                string[] fields = needColumns.Split(',');
                for (int i = 0; i < fields.Count(); i++)
                {
                    string[] keyValue = fields[i].Split('=');
                    // 字段名小写
                    string fieldName = keyValue[0].ToLower();
                    // An entry without "=" throws here and is reported by the catch, with nothing
                    // saved. A value that itself contains "=" keeps only the text before that
                    // sign. A value containing a comma is split into separate entries by the
                    // earlier Split. Values are neither lowercased nor trimmed.
                    string fieldValue = keyValue[1];
                    // The lookup ignores case, so "goodsabbname" finds the matching property. It
                    // returns null when GoodsModel has no such property, and the null-guarded
                    // cases then skip the field silently.
                    PropertyInfo propertyInfo = typeof(GoodsModel).GetProperty(fieldName,
                        BindingFlags.IgnoreCase
                        | BindingFlags.Instance
                        | BindingFlags.Public);

                    // A field name that matches no case, including one with surrounding spaces, is
                    // ignored and produces no error.
                    switch (fieldName)
                    {
                        // 商品ID
                        case "goodsid":
                            // This case only confirms that the record exists; it assigns nothing,
                            // and a missing record adds a message that blocks the save.
                            if (sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ")
                                .First(a => a.GoodsID == goodsID) == null)
                            {
                                sbErrMsg.Append("未获取到商品信息");
                            }
                            break;
                        // 商品编号
                        case "goodsno":
                            // The duplicate check leaves out this record itself. The value is
                            // still assigned, but the collected message stops the write at the
                            // end.
                            if (sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ")
                             .Where(a => a.GoodsID != goodsID && a.GoodsNo == fieldValue).Any())
                            {
                                sbErrMsg.Append("商品编号【" + fieldValue + "】重复;");
                            }

                            master.GoodsNo = fieldValue;
                            break;
                        // 商品类别
                        case "goodstypecode":
                            List<long> goodsTypeID = sqlContext.db.Queryable<GoodsTypeModel>().With("WITH(NOLOCK) ")
                                .Where(a => a.TypeCode == fieldValue)
                                .Select(a => a.GoodsTypeID).ToList();
                            // An unknown type code adds a message and the break leaves the case
                            // without assigning. When several types share a code, the first ID
                            // returned is used.
                            if (goodsTypeID.Count == 0)
                            {
                                sbErrMsg.Append("商品类别不存在;");
                                break;
                            }

                            master.GoodsTypeID = goodsTypeID[0];

                            break;
                        // 品牌
                        case "brand":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 商品名称
                        case "goodsname":
                            // Names are checked for uniqueness only when the AllowPtypeRepeat row
                            // exists and its value is 0. A missing row or any other value allows
                            // duplicate names.
                            SysCfgModel sysCfg = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ")
                                .First(a => a.CfgName == "AllowPtypeRepeat");
                            if (sysCfg != null)
                            {
                                if (sysCfg.CfgValue == 0)
                                {
                                    if (sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ")
                                        .Where(a => a.GoodsID != goodsID && a.GoodsName == fieldValue).Any())
                                    {
                                        sbErrMsg.Append("商品名称【" + fieldValue + "】已存在;");
                                    }
                                }
                            }
                            master.GoodsName = fieldValue;
                            break;
                        // 商品简称
                        case "goodsabbname":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 拼音码
                        case "spell":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 规格
                        case "spec":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 型号
                        case "model":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 产地
                        case "place":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 商品备注
                        case "remark":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 副单位
                        case "deputyunit":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 单位换算
                        case "kg":
                            // The value is converted to decimal before it is set, and text that
                            // cannot be parsed throws and aborts the whole update.
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, Convert.ToDecimal(fieldValue), null);
                            }
                            break;
                        // 图片路径
                        case "pic":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, fieldValue, null);
                            }
                            break;
                        // 缺货分配顺序
                        case "pptgroupid":

                        // The pptgroupid case has no body, so it falls through into this group,
                        // and every name in the group is converted with Convert.ToInt32 before it
                        // is set.
                        case "graph1":
                        case "graph2":
                        case "graph3":
                        case "graph4":
                        case "graph5":
                        // 允许其他用户修改
                        case "elyid":
                        case "updateoprid":
                        // 修改标记
                        case "updatetag":
                        // 上传标记
                        case "isupload":
                        //升价方式
                        case "upricetype":
                        //成本计算方式
                        case "costmethod":
                        //有效期计算方式
                        case "datetype":
                        //保质期
                        case "validdays":
                        //近效期预警天数
                        case "nearbydays":
                        //进项科目
                        case "infinanceid":
                        //销项科目
                        case "outfinanceid":
                        //采购周期
                        case "buycycle":
                        //最小包装数量
                        case "minipackagesnum":
                            if (propertyInfo != null)
                            {
                                // A value that does not parse as an integer throws, and since
                                // Updateable has not run yet, nothing is written.
                                propertyInfo.SetValue(master, Convert.ToInt32(fieldValue), null);
                            }
                            break;
                        // 是否串号管理
                        case "isserial":
                            if (propertyInfo != null)
                            {
                                // Convert.ToBoolean on a string accepts "true" or "false" in any
                                // letter case; text such as "1" throws.
                                propertyInfo.SetValue(master, Convert.ToBoolean(fieldValue), null);
                            }
                            break;
                        // 是否服务
                        case "isservice":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, Convert.ToBoolean(fieldValue), null);
                            }
                            break;
                        // 缺省税率
                        case "defaulttax":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, Convert.ToDecimal(fieldValue), null);
                            }
                            break;
                        // 建档日期
                        case "createdate":
                            if (propertyInfo != null)
                            {
                                // Date text is parsed with Convert.ToDateTime, and text that does
                                // not parse throws into the catch.
                                propertyInfo.SetValue(master, Convert.ToDateTime(fieldValue), null);
                            }
                            break;
                        // 修改日期
                        case "updatedate":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, Convert.ToDateTime(fieldValue), null);
                            }
                            break;
                        // 停用标记
                        case "stt":
                        // 删除标记
                        case "del":
                        // 启动序列号管理
                        case "isos":
                            if (propertyInfo != null)
                            {
                                propertyInfo.SetValue(master, Convert.ToBoolean(fieldValue), null);
                            }
                            break;
                    }
                }

                LogHelper.Default.WriteInfo("更新商品信息");
                // Messages from every entry are collected first, so a single failed check prevents
                // the whole write instead of saving only some of the fields.
                if (string.IsNullOrEmpty(sbErrMsg.ToString()))
                {
                    // UpdateDate is always set to the current time here, replacing any updatedate
                    // value given in needColumns.
                    master.UpdateDate = DateTime.Now;
                    sqlContext.db.Updateable(master).ExecuteCommand();
                    // Tracking is cleared after the write, so master no longer has its changes
                    // followed.
                    sqlContext.db.ClearTracking();
                    result = ToolHelper.GetResultMsg("", saveSuccess);
                    LogHelper.Default.WriteInfo("更新完成");
                }
                else
                {
                    // Every collected message is returned at once, and nothing is written.
                    result = ToolHelper.GetResultMsg("", sbErrMsg);
                    LogHelper.Default.WriteInfo("更新失败");
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, conversion or the database all end here and are
                // returned as the result's message.
                result = ToolHelper.GetResultMsg(ex.Message, none);
                LogHelper.Default.WriteInfo("更新异常:" + ex.Message);
            }
            return result;
        }

    }
}
