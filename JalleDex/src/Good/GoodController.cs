/*
 * Serves two product-category endpoints under api/Good: a POST that validates and inserts one
 * category, and a GET that returns one page of categories. The insert reads the category from the
 * request, gathers every validation message into one string, and writes nothing unless that string
 * stays empty. When it is empty, the insert, the Path update and the parent's SonNum update all
 * run in one transaction on the shared sqlContext. Both endpoints report errors through ResultMsg
 * rather than throwing, and the insert rolls back in its catch.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.Token;
using Newtonsoft.Json;

namespace JalleDex.Controllers.Good
{
    [RoutePrefix("api/Good")]
    public partial class GoodController : MasterController
    {
        /// <summary>
        /// 商品类别插入
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [Route("InsertGoodType")]
        [HttpPost()]
        public ResultMsg InsertGoodType(dynamic data)
        {
            string result = null;
            var resultMsg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行商品插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // The dynamic GoodType node is serialized back to JSON and then deserialized into
                // GoodsTypeModel, so a JSON null here gives null and leads to the "未获取到商品类型数据"
                // branch.
                GoodsTypeModel goodType = JsonConvert.DeserializeObject<GoodsTypeModel>(JsonConvert.SerializeObject(data.data.GoodType));
                if (goodType != null)
                {
                    // Path gets a placeholder here because it is set after the insert, once the
                    // new identity exists; SonNum starts at 0 since the new category has no
                    // children.
                    goodType.Path = "";
                    goodType.SonNum = 0;
                    goodType.Stt = true;
                    // The parent may not hold goods itself, so no category can be added under a
                    // category that already has goods.
                    var goodsList = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsTypeID == goodType.ParID)
                        .Any();
                    // Checks do not stop at the first failure; each one appends its message, so
                    // the caller sees every problem at once.
                    if (goodsList)
                    {
                        result += "当前商品类别下已经存在商品数据，不允许插入商品类别;";
                    }
                    LogHelper.Default.WriteInfo("验证商品类别编号");
                    if (string.IsNullOrEmpty(goodType.TypeCode))
                    {
                        result += "商品类别编号不能为空!";
                    }
                    else
                    {
                        // The NOLOCK read means the uniqueness check can also match rows from
                        // transactions that have not committed yet.
                        if (sqlContext.db.Queryable<GoodsTypeModel>().With("WITH(NOLOCK) ").Where(i => i.TypeCode == goodType.TypeCode).Any())
                        {
                            result += "该商品类别编号已存在!";
                        }
                    }
                    if (string.IsNullOrEmpty(goodType.TypeName))
                    {
                        result += "商品类型名称不能为空!";
                    }
                    // A ParID of 0 counts as having no parent.
                    if (goodType.ParID == 0)
                    {
                        result += "商品父类不能为空!";
                    }
                    LogHelper.Default.WriteInfo("商品层级处理");
                    // The level is one below the parent: a parent at Lvl 2 gives 3. If no parent
                    // row is found, Lvl keeps the value from the request.
                    var ff = sqlContext.db.Queryable<GoodsTypeModel>().With("WITH(NOLOCK) ").First(it => it.GoodsTypeID == goodType.ParID);
                    if (ff != null)
                    {
                        goodType.Lvl = ff.Lvl + 1;
                    }
                    // result is still null when every check passed, because each check only
                    // appends to it.
                    if (String.IsNullOrEmpty(result))
                    {
                        LogHelper.Default.WriteInfo("执行基础信息插入");
                        sqlContext.db.BeginTran();
                        var goodTypeId = sqlContext.db.Insertable(goodType).ExecuteReturnIdentity();
                        // 获取新的path路径
                        var path = ToolHelper.GetPath(sqlContext, goodType.ParID.ToString(), goodType.Lvl, "");
                        // Path is built from the parent ID and the level, then written to the row
                        // that was just inserted.
                        sqlContext.db.Updateable<GoodsTypeModel>().SetColumns(it => it.Path == path).Where(a => a.GoodsTypeID == goodTypeId).ExecuteCommand();
                        LogHelper.Default.WriteInfo("更新父类的SonNum数量");
                        //修改父类的数量
                        var sonNum = sqlContext.db.Queryable<GoodsTypeModel>().With("WITH(NOLOCK) ")
                            .Where(a => a.ParID == goodType.ParID).Count();
                        sqlContext.db.Updateable<GoodsTypeModel>().SetColumns(it => it.SonNum == sonNum).Where(a => a.GoodsTypeID == goodType.ParID).ExecuteCommand();
                        sqlContext.db.CommitTran();
                        resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
                    }
                    else
                    {
                        resultMsg = ToolHelper.GetResultMsg(result, none);
                    }
                    LogHelper.Default.WriteInfo("保存商品类别信息完成");
                }
                else
                {
                    resultMsg = ToolHelper.GetResultMsg("未获取到商品类型数据", none);
                }
            }
            catch (Exception e)
            {
                sqlContext.db.RollbackTran();
                resultMsg = ToolHelper.GetResultMsg(e.Message, none);
            }

            return resultMsg;
        }

        [HttpGet()]
        public ResultMsg GetGoodType(int pageIndex = 0, int pageSize = 0)
        {
            var res = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行商品类别查询");

                // A value of 0 for either argument falls back to the controller's default paging.
                if (pageIndex == 0)
                {
                    pageIndex = this.pageIndex;
                }
                if (pageSize == 0)
                {
                    pageSize = this.pageSize;
                }

                var reslist = sqlContext.db.Queryable<GoodsTypeModel>().With("WITH(NOLOCK) ")
                    .ToPageList(pageIndex, pageSize);
                LogHelper.Default.WriteInfo("查询成功");
                // An empty page, for example one past the last, is reported as Success false with
                // Data set to "".
                if (reslist.Count > 0)
                {
                    res.Success = true;
                    res.Data = reslist;
                    res.Message = "查询成功";
                }
                else
                {
                    res.Success = false;
                    res.Data = "";
                    res.Message = "查询失败";
                }
            }
            catch (Exception e)
            {
                res.Success = false;
                res.Data = "";
                res.Message = e.Message;
            }
            return res;
        }
    }
}
