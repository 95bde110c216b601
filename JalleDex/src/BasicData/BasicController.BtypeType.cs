/*
 * Serves two Web API actions on the partial BasicController for Btype_TypeModel rows: a paged read
 * and an insert. The read falls back to the controller's paging defaults and reports Success only
 * when the page has rows. The insert turns a nested JSON payload into a model and collects every
 * validation message in one string. Only when no message was collected does it insert the row in a
 * transaction, then set the new row's Path and the parent's SonNum. Errors come back in ResultMsg,
 * with the exception message, instead of being thrown.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace JalleDex.Controllers.BasicData
{
    public partial class BasicController : MasterController
    {
        /// <summary>
        /// 分页获取往来单位类型数据
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetBtypeType(int pageIndex = 0, int pageSize = 0)
        {
            ResultMsg jsonMsg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行往来单位类别查询");
                // Only zero selects the controller default, so a negative value passed by the
                // caller is used as given.
                if (pageIndex == 0) pageIndex = this.pageIndex;
                if (pageSize == 0) pageSize = this.pageSize;
                var list = sqlContext.db.Queryable<Btype_TypeModel>().With("WITH(NOLOCK) ").ToPageList(pageIndex, pageSize);
                LogHelper.Default.WriteInfo("查询成功");
                // An empty page, such as one past the last row, is reported as a failure with Data
                // set to an empty string.
                if (list.Count > 0)
                {
                    jsonMsg.Success = true;
                    jsonMsg.Data = list;
                    jsonMsg.Message = "查询成功";
                }
                else
                {
                    jsonMsg.Success = false;
                    jsonMsg.Data = "";
                    jsonMsg.Message = "查询失败";
                }
            }
            catch (Exception ex)
            {
                jsonMsg.Success = false;
                jsonMsg.Data = "";
                jsonMsg.Message = ex.Message;
            }
            return jsonMsg;
        }


        /// <summary>
        /// 往来单位类型插入
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [Route("InsertBtypeType")]
        [HttpPost]
        public ResultMsg InsertBtypeType(dynamic data)
        {
            // Starts as null; appending to null gives just the appended text, so the IsNullOrEmpty
            // check later is true only when no rule added a message.
            string errstr = null;
            ResultMsg resultMsg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行往来单位类别插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // The payload must look like { data: { BtypeType: {...} } }. The nested object is
                // serialized and read back as the typed model. If a level is missing, the dynamic
                // access throws and the catch block handles it.
                Btype_TypeModel btypeType = JsonConvert.DeserializeObject<Btype_TypeModel>(JsonConvert.SerializeObject(data.data.BtypeType));
                if (btypeType != null)
                {
                    // These fields are set on the server whatever the client sent; Path and SonNum
                    // are computed after the insert.
                    btypeType.Path = "";
                    btypeType.SonNum = 0;
                    btypeType.Stt = true;

                    // A type whose parent already has BtypeModel rows is refused, so units only
                    // hang under types with no sub-types.
                    if (sqlContext.db.Queryable<BtypeModel>().Where(a => a.BtypeTypeID == btypeType.ParID).Any())
                        errstr += "当前往来单位类别下已经存在往来单位数据，不允许插入往来单位类别;";

                    LogHelper.Default.WriteInfo("验证往来单位类别编号");
                    if (string.IsNullOrEmpty(btypeType.TypeCode))
                    {
                        errstr += "往来单位类别编号不能为空!";
                    }
                    else if (sqlContext.db.Queryable<Btype_TypeModel>().With("WITH(NOLOCK) ").Where(i => i.TypeCode == btypeType.TypeCode).Any())
                    {
                        errstr += "该往来单位类别编号已存在!";
                    }
                    if (string.IsNullOrEmpty(btypeType.TypeName))
                    {
                        errstr += "往来单位类型名称不能为空!";
                    }
                    if (btypeType.ParID == 0)
                    {
                        errstr += "往来单位父类不能为空!";
                    }

                    LogHelper.Default.WriteInfo("往来单位层级处理");
                    // The level is one deeper than the parent's, e.g. parent Lvl 2 gives 3; when
                    // no parent row matches, Lvl keeps the client's value.
                    Btype_TypeModel parentBtype = sqlContext.db.Queryable<Btype_TypeModel>().With("WITH(NOLOCK) ").First(it => it.BtypeTypeID == btypeType.ParID);
                    if (parentBtype != null)
                    {
                        btypeType.Lvl = parentBtype.Lvl + 1;
                    }

                    if (String.IsNullOrEmpty(errstr))
                    {
                        LogHelper.Default.WriteInfo("执行基础信息插入");
                        // The insert and both updates share one transaction, so a failure in the
                        // Path or SonNum step undoes the new row.
                        sqlContext.db.BeginTran();
                        int BtypeTypeID = sqlContext.db.Insertable<Btype_TypeModel>(btypeType).ExecuteReturnIdentity();
                        //刷新Path

                        string path = ToolHelper.GetPath(sqlContext, btypeType.ParID.ToString(), btypeType.Lvl, "B");
                        sqlContext.db.Updateable<Btype_TypeModel>().SetColumns(it => it.Path == path).Where(a => a.BtypeTypeID == BtypeTypeID).ExecuteCommand();

                        LogHelper.Default.WriteInfo("更新父类的SonNum数量");
                        //刷新SonNum
                        int sonNum = sqlContext.db.Queryable<Btype_TypeModel>().With("WITH(NOLOCK) ").Where(a => a.ParID == btypeType.ParID).Count();
                        sqlContext.db.Updateable<Btype_TypeModel>().SetColumns(it => it.SonNum == sonNum).Where(a => a.BtypeTypeID == btypeType.ParID).ExecuteCommand();

                        sqlContext.db.CommitTran();

                        resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
                    }
                    else
                    {
                        // All messages collected above go back together in one string.
                        resultMsg = ToolHelper.GetResultMsg(errstr, none);
                    }
                    LogHelper.Default.WriteInfo("保存往来单位类别信息完成");
                }
                else
                {
                    resultMsg = ToolHelper.GetResultMsg("未获取到往来单位类型数据", none);
                }
            }
            catch (Exception err)
            {
                sqlContext.db.RollbackTran();
                resultMsg = ToolHelper.GetResultMsg(err.Message, none);
            }
            return resultMsg;
        }
    }
}
