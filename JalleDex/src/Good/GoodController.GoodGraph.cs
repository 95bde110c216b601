/*
 * Manages product image records through sqlContext.db. UpdateGoodGraph turns the dynamic payload
 * into a GoodsGraphModel and stores it, either inserting or updating it. When a new identity comes
 * back, it writes that id into one of five image slot columns on the goods row, chosen by
 * GraphOrder, and then stamps UpdateDate. DeleteGoodGraph removes an image row by GraphID. Both
 * handlers return a ResultMsg and turn exceptions into failure results instead of throwing.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.Good
    {
    public partial class GoodController : MasterController
        {
        /// <summary>
        /// 更新商品图片信息
        /// </summary>
        public ResultMsg UpdateGoodGraph(dynamic data)
            {
            ResultMsg result = new ResultMsg();
            StringBuilder msg = new StringBuilder();
            try
                {
                LogHelper.Default.WriteInfo("开始执行修改商品图片");
                // GoodsID is read through dynamic binding, so a missing or non-integer value
                // throws here and ends in the catch below.
                int goodId = data.data.GoodsID;
                // Serializing and then deserializing turns the dynamic JSON node into a typed
                // model that the data layer can store.
                GoodsGraphModel goodGraph = JsonConvert.DeserializeObject<GoodsGraphModel>(JsonConvert.SerializeObject(data.data.GoodGraph));
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));


                LogHelper.Default.WriteInfo("更新商品图片信息");
                // If msg holds any text, that text is returned as the result and nothing is
                // stored.
                if (string.IsNullOrEmpty(msg.ToString()))
                    {
                    // The storage object splits the entity into an insert part and an update part,
                    // depending on whether a matching row already exists.
                    var storable = sqlContext.db.Storageable(goodGraph).ToStorage();
                    int graphId = storable.AsInsertable.ExecuteReturnIdentity();
                    storable.AsUpdateable.ExecuteCommand();


                    // Slot linking and the timestamp run only when a positive identity came back
                    // from the insert.
                    if (graphId>0) 
                        {
                        // GraphOrder "1" to "5" picks the column Graph1 to Graph5. For example,
                        // GraphOrder "3" with graphId 42 sets Graph3 = 42 on the goods row. Any
                        // other value matches no case, so the slots stay unchanged.
                        switch (goodGraph.GraphOrder)
                            {
                            case "1":
                                sqlContext.db.Updateable<GoodsModel>()
                                    .SetColumns(a => new GoodsModel { Graph1 = graphId })
                                    .Where(it => it.GoodsID == goodId)
                                    .ExecuteCommand();
                                break;
                            case "2":
                                sqlContext.db.Updateable<GoodsModel>()
                                    .SetColumns(a => new GoodsModel { Graph2 = graphId })
                                    .Where(it => it.GoodsID == goodId)
                                    .ExecuteCommand();
                                break;
                            case "3":
                                sqlContext.db.Updateable<GoodsModel>()
                                    .SetColumns(a => new GoodsModel { Graph3 = graphId })
                                    .Where(it => it.GoodsID == goodId)
                                    .ExecuteCommand();
                                break;
                            case "4":
                                sqlContext.db.Updateable<GoodsModel>()
                                    .SetColumns(a => new GoodsModel { Graph4 = graphId })
                                    .Where(it => it.GoodsID == goodId)
                                    .ExecuteCommand();
                                break;
                            case "5":
                                sqlContext.db.Updateable<GoodsModel>()
                                    .SetColumns(a => new GoodsModel { Graph5 = graphId })
                                    .Where(it => it.GoodsID == goodId)
                                    .ExecuteCommand();
                                break;
                            }

                        // UpdateDate is set after every positive insert, even when GraphOrder
                        // matched no slot.
                        sqlContext.db.Updateable<GoodsModel>()
                            .SetColumns(it => it.UpdateDate == DateTime.Now)
                            .Where(it => it.GoodsID == goodId)
                            .ExecuteCommand();
                        }



                    // The success result is returned whether or not the linking branch ran.
                    result = ToolHelper.GetResultMsg("", saveSuccess);
                    LogHelper.Default.WriteInfo("更新完成");
                    }
                else
                    {
                    result = ToolHelper.GetResultMsg("", msg);
                    LogHelper.Default.WriteInfo("更新失败");
                    }
                }
            catch (Exception e)
                {
                // The exception text goes back to the caller inside the result.
                result = ToolHelper.GetResultMsg(e.Message, saveException);
                LogHelper.Default.WriteInfo("更新异常:" + e.Message);
                }
            return result;
            }



        [HttpPost]
        public ResultMsg DeleteGoodGraph(dynamic data)
            {
            ResultMsg result = new ResultMsg();
            try
                {
                string Id = data.data.GraphID.ToString();
                // An empty GraphID ends the call early with an error result. A non-numeric value
                // makes Convert.ToInt32 throw, and the catch reports it.
                if (string.IsNullOrEmpty(Id))
                    {
                    result = ToolHelper.GetResultMsg("商品图片ID不能为空", saveException);
                    return result;
                    }

                // The delete matches on the primary key, using a model that carries only GraphID.
                // Goods rows whose Graph slots hold this id are not changed here.
                sqlContext.db.Deleteable<GoodsGraphModel>(new GoodsGraphModel { GraphID = Convert.ToInt32(Id) }).ExecuteCommand();

                result.Success = true;
                result.Message = "删除成功";


                }
            catch (Exception e)
                {
                // A failed delete reports the raw exception message as the result text.
                result.Success = false;
                result.Message = e.Message;
                }
            return result;
            }



        }
    }
