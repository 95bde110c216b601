/*
 * Validates an edit to an existing goods record sent as a dynamic JSON payload, then writes the
 * goods row, its custom-value row and its image rows in one database transaction. The payload's
 * Goods node is turned into a GoodsModel, and each failed check appends text to one message buffer
 * instead of returning early, so the caller gets every problem at once. Only when that buffer is
 * empty does the method open a transaction and run the updates. Otherwise it rolls back and
 * returns the collected messages, and on an exception it returns the exception text. Two system
 * configuration rows switch the name-uniqueness and property-group checks.
 */
namespace JalleDex.Controllers.Good
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Web.Http;
    using JalleDex.Model.Token;
    using Newtonsoft.Json;
    using JalleDex.Log;
    using JalleDex.Data;
    using JalleDex.Model.BD.BD_Good;
    using JalleDex.Model.BD.BD_BasicData;
    using SqlSugar;

    public partial class GoodController : MasterController
    {

        /// <summary>
        /// 商品档案修改
        /// </summary>
        /// <returns></returns>
        public ResultMsg UpdateGoods(dynamic data)
        {
            ResultMsg result = new ResultMsg();
            // Collects every validation error; whether it is empty at the end is the only thing
            // that decides between saving and rejecting.
            StringBuilder apdMessage = new StringBuilder();

            try
            {
                LogHelper.Default.WriteInfo("开始执行商品档案修改");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));

                // Serializing the dynamic node and deserializing it again gives a typed
                // GoodsModel, including its nested GoodCustom and GoodGraph members.
                GoodsModel goods = JsonConvert.DeserializeObject<GoodsModel>(JsonConvert.SerializeObject(data.data.Goods));

                //商品ID,商品编码，商品分类，名称不能为空
                if (!goods.GoodsID.HasValue)
                {
                    // A missing ID does not stop processing; the existence lookup below still
                    // runs.
                    apdMessage.Append("商品ID不能为空;");
                }
                // The field checks and null normalisation run only when the record exists. If it
                // does not, only the custom-value and image checks below still run, and the
                // non-empty message blocks the save.
                if (sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).First(a => a.GoodsID == goods.GoodsID) == null)
                {
                    apdMessage.Append("未获取到商品信息");
                }
                else
                {
                    //验证商品编号
                    if (!string.IsNullOrEmpty(goods.GoodsNo))
                    {
                        LogHelper.Default.WriteInfo("验证商品编号");
                        // The duplicate check leaves out the record itself, so keeping its own
                        // number passes. Editing ID 5 to a number already held by ID 7 fails.
                        if (sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsID != goods.GoodsID && a.GoodsNo == goods.GoodsNo).Any())
                            apdMessage.Append("商品编号【" + goods.GoodsNo + "】重复;");
                    }
                    else
                    {
                        apdMessage.Append("商品编号不能为空;");
                    }
                    //验证商品分类
                    if (!string.IsNullOrEmpty(goods.GoodsTypeCode))
                    {
                        LogHelper.Default.WriteInfo("验证商品类别");
                        // Resolves the type code to an ID. If several types share the code, the
                        // first ID in the list is used.
                        var temp1 = sqlContext.db.Queryable<GoodsTypeModel>().With(SqlWith.NoLock).Where(a => a.TypeCode == goods.GoodsTypeCode).Select(a => a.GoodsTypeID).ToList();
                        if (temp1.Count == 0)
                        {
                            // Reset to 0 for consistency only; the appended message already stops
                            // the save.
                            goods.GoodsTypeID = 0;
                            apdMessage.Append("商品类别不存在;");
                        }
                        else
                        {
                            goods.GoodsTypeID = temp1[0];
                        }
                    }
                    else
                    {
                        apdMessage.Append("商品类别不能为空;");
                    }
                    //验证商品名称
                    if (!string.IsNullOrEmpty(goods.GoodsName))
                    {
                        LogHelper.Default.WriteInfo("验证商品名称");
                        //是否允许商品名称重复(1-允许重复，0不允许，需要检测)
                        var allowPtypeRepeat = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "AllowPtypeRepeat");
                        if (allowPtypeRepeat != null)
                        {
                            if (allowPtypeRepeat.CfgValue == 0)
                            {
                                // Leaves out the record itself, as in the number check.
                                if (sqlContext.db.Queryable<GoodsModel>().With(SqlWith.NoLock).Where(a => a.GoodsID != goods.GoodsID && a.GoodsName == goods.GoodsName).Any())
                                    apdMessage.Append("商品名称【" + goods.GoodsName + "】已存在;");
                            }
                        }

                    }
                    else
                    {
                        apdMessage.Append("商品名称不能为空;");
                    }
                    //验证商品属性组
                    if (goods.PptGroupID.HasValue)
                    {
                        LogHelper.Default.WriteInfo("验证商品属性组ID");
                        // If PropertyM is 1, the group must exist. If it has any other value, the
                        // group is cleared to 0. If the row is missing, the supplied ID is kept
                        // without a check.
                        var property = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "PropertyM");
                        if (property != null)
                        {
                            if (property.CfgValue == 1)
                            {
                                if (!sqlContext.db.Queryable<GoodsPptGroupModel>().With(SqlWith.NoLock).Where(a => a.PptGroupID == goods.PptGroupID).Any())
                                    apdMessage.Append("未获取到属性组信息;");
                            }
                            else
                            {
                                goods.PptGroupID = 0;//系统参数-属性设置=不启用
                            }
                        }
                    }
                    else
                    {
                        goods.PptGroupID = 0;//不传属性组ID=不启用
                    }
                    //处理传进来为空的数据为空串
                    goods.GoodsAbbName = goods.GoodsAbbName == null ? "" : goods.GoodsAbbName;
                    goods.Spell = goods.Spell == null ? "" : goods.Spell;
                    goods.Spec = goods.Spec == null ? "" : goods.Spec;
                    goods.Model = goods.Model == null ? "" : goods.Model;
                    goods.Place = goods.Place == null ? "" : goods.Place;
                    goods.KG = goods.KG == null ? 0 : goods.KG;
                    // The update time is always the server's current time, and Stt is forced to
                    // true whatever the client sent.
                    goods.UpdateDate = DateTime.Now;
                    goods.UpdateOprId = !goods.UpdateOprId.HasValue ? 0 : goods.UpdateOprId;
                    goods.Stt = true;
                    goods.Remark = goods.Remark == null ? "" : goods.Remark;
                    goods.Brand = string.IsNullOrEmpty(goods.Brand) ? "" : goods.Brand;
                    goods.DefaultTax = goods.DefaultTax == null ? 0 : goods.DefaultTax;
                }

					//商品自定义
                    GoodsCustomValModel goodsCustomValModel = goods.GoodCustom;
                    // Runs whether or not the goods record was found, so its errors are added to
                    // the same message.
                    if (goodsCustomValModel != null)
                    {
                        //如果存在，需要获取基础数据ID
                        var goodsCustomVal = sqlContext.db.Queryable<GoodsCustomValModel>().With(SqlWith.NoLock).First(a => a.CustValID == goodsCustomValModel.CustValID);
                        if (goodsCustomVal == null)
                        {
                            apdMessage.Append("未获取到商品自定义内容");
                        }
                        else
                        {
                            goodsCustomValModel.BaseID = goodsCustomVal.BaseID;
                            goodsCustomValModel.CustVal1 = goodsCustomValModel.CustVal1 == null ? "" : goodsCustomValModel.CustVal1;
                            goodsCustomValModel.CustVal2 = goodsCustomValModel.CustVal2 == null ? "" : goodsCustomValModel.CustVal2;
                            goodsCustomValModel.CustVal3 = goodsCustomValModel.CustVal3 == null ? "" : goodsCustomValModel.CustVal3;
                            goodsCustomValModel.CustVal4 = goodsCustomValModel.CustVal4 == null ? "" : goodsCustomValModel.CustVal4;
                            // The five custom text values are also normalised from null to empty
                            // strings.
                            goodsCustomValModel.CustVal5 = goodsCustomValModel.CustVal5 == null ? "" : goodsCustomValModel.CustVal5;
                        }
                    }
                    //商品图片
                    List<GoodsGraphModel> graphDetailList = goods.GoodGraph;
                    if (graphDetailList != null)
                    {
                        // Each image is later updated by its key, and GraphID 0 cannot match an
                        // existing row, so it is rejected. Images are only updated here, never
                        // inserted or deleted.
                        if (graphDetailList.Exists(a => a.GraphID == 0))
                        {
                            apdMessage.Append("商品图片ID不能为空");
                        }
                    }

                        // Any text at all in the buffer, even from a single failed check, sends
                        // control to the rejection branch.
                        if (string.IsNullOrEmpty(apdMessage.ToString()))
                        {
                            //数据处理区
                            sqlContext.db.BeginTran();
                            //保存商品
                            sqlContext.db.Updateable(goods)
                                .UpdateColumns(it => new { 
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
                                    it.DefaultTax })
                                .ExecuteCommand();
                            //保存商品自定义
                            if (goodsCustomValModel != null)
                            {
                                // Without a column list, this updates every column of the
                                // custom-value row, matched on its primary key.
                                sqlContext.db.Updateable(goodsCustomValModel)
                                    .ExecuteCommand();
                            }
                            //保存商品图片
                            if (graphDetailList != null)
                            {
                                // Updates each image in the list by its key, inside the same
                                // transaction as the goods row.
                                sqlContext.db.Updateable(graphDetailList)
                                    .ExecuteCommand();
                            }
                            // Commits only after all three updates succeed. If any update throws,
                            // control goes to the catch block, which rolls the transaction back.
                            sqlContext.db.CommitTran();
                            result = ToolHelper.GetResultMsg("", saveSuccess);
                        }
                        else
                        {
                            // The collected messages are returned with a main-table prefix so the
                            // caller can see which part of the payload failed.
                            result = ToolHelper.GetResultMsg("主表:", apdMessage);
                            sqlContext.db.RollbackTran();
                        }
                }
            catch(Exception ex)
            {
                // Undoes any updates already made in the transaction, and the exception message
                // becomes the result text.
                sqlContext.db.RollbackTran();
                result = ToolHelper.GetResultMsg(ex.Message, none);
            }
            // Exactly one of the success, validation-failure or exception branches has set the
            // result by this point.
            return result;
        }
    }
}
