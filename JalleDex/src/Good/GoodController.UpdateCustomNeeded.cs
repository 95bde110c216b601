/*
 * Updates chosen custom-field values of one goods custom-value record from a comma-separated
 * "name=value" string, then sets the update date on the goods row it belongs to. The ID and the
 * column string come from a dynamic payload; each pair is copied onto the matching model property
 * by reflection. Errors build up in one message builder, and the database is written only if it
 * stays empty.
 */
using System;
using System.Linq;
using System.Text;
using JalleDex.Model;
using JalleDex.Model.Token;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Good;
using System.Data;
using System.Net.Http;


namespace JalleDex.Controllers.Good
{
    public partial class GoodController : MasterController
    {
        /// <summary>
        /// 修改商品自定义字段(按所需字段)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ResultMsg UpdateCustomNeeded(dynamic data)
        {
            ResultMsg result = new ResultMsg();
            StringBuilder msg = new StringBuilder();
            try
            {
                LogHelper.Default.WriteInfo("开始执行修改商品自定义字段(按所需字段)");
                int? custValID = Convert.ToInt32(data.custValID);
                string needColumns = data.needColumns.ToString();

                LogHelper.Default.WriteInfo("接收参数:" + data);

                // A zero ID adds a message, and any message stops the write below.
                if (custValID == null || custValID == 0)
                {
                    msg.Append("商品自定义ID不能为空;");
                }

                GoodsCustomValModel gcv = new GoodsCustomValModel
                {
                    CustValID = Convert.ToInt32(custValID),
                };
                // Tracking starts before the loop sets properties, so the changes it makes are
                // recorded on this model.
                sqlContext.db.Tracking(gcv);

                ///分解需要參數條件

                string[] keyValues = needColumns.Split(',');
                // For example, "remark=abc,color=red" gives the pairs remark/abc and color/red; a
                // pair with no '=' throws on keyValue[1] and lands in the catch.
                for (int i = 0; i < keyValues.Count(); i++)
                {
                    var keyValue = keyValues[i].Split('=');
                    string key = keyValue[0].ToLower();
                    string value = keyValue[1];

                    System.Reflection.PropertyInfo pro = typeof(GoodsCustomValModel).GetProperty(key, System.Reflection.BindingFlags.IgnoreCase
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (pro != null)
                    {
                        // The value is always a string, so a property of another type makes
                        // SetValue throw.
                        pro.SetValue(gcv, value, null);
                    }
                    else
                    {
                        // One unknown name cancels the whole update.
                        msg.Append("字段名称【" + key + "】错误;");
                    }
                }

                LogHelper.Default.WriteInfo("更新商品自定义信息");

                if (string.IsNullOrEmpty(msg.ToString()))
                {
                    sqlContext.db.Updateable(gcv).ExecuteCommand();
                    sqlContext.db.ClearTracking();
                    int custId = gcv.CustValID;
                    // BaseID is read back from the stored record and used as the GoodsID whose
                    // UpdateDate is refreshed.
                    int baseId = sqlContext.db.Queryable<GoodsCustomValModel>().Where(it => it.CustValID == custId).Select(it => it.BaseID).First();
                    sqlContext.db.Updateable<GoodsModel>().SetColumns(it => it.UpdateDate == DateTime.Now).Where(it => it.GoodsID == (long)baseId).ExecuteCommand();
                    result = ToolHelper.GetResultMsg("", saveSuccess);
                    LogHelper.Default.WriteInfo("更新完成");
                }
                else
                {
                    result = ToolHelper.GetResultMsg("", msg);
                    LogHelper.Default.WriteInfo("更新失败");
                }
            }
            catch (Exception ex)
            {
                // Any thrown error, including bad input above, becomes a failure result carrying
                // its message.
                result = ToolHelper.GetResultMsg(ex.Message, none);
                LogHelper.Default.WriteInfo("更新异常:" + ex.Message);
            }
            return result;
        }
    }
}
