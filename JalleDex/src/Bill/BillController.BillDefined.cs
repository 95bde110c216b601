/*
 * Provides HTTP endpoints that read and save custom display settings for bill headers, and read
 * custom settings for bill detail rows, keyed by bill number and bill type. All data access goes
 * through the shared sqlContext.db SqlSugar client. Each endpoint checks its required keys first
 * and collects any errors into a ResultMsg instead of throwing. Exceptions are caught and their
 * message is returned with Success false. The header save is an upsert: an existing BillNo and
 * BillType pair gets a partial UPDATE of its non-null fields, and a new pair is inserted whole.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.Bill
{
    /// <summary>
    /// 单据通用类
    /// </summary>
    public partial class BillController : MasterController
    {

        /// <summary>
        /// 单据表头自定义显示查询
        /// </summary>
        /// <param name="billNo"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetBillIndexDefined(int? billNo, int? billType)
        {
            string msg = null;
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo($"开始执行单据表头自定义查询");
                // The checks append rather than return, so when both keys are missing the message
                // holds both texts one after the other.
                if (billNo == null)
                {
                    msg += $"单据ID不能为空!";
                }
                if (billType == null)
                {
                    msg += $"单据类型不能为空!";
                }
                // The query runs only when no validation text was collected; otherwise the caller
                // gets Success false and an empty string as Data.
                if (string.IsNullOrEmpty(msg))
                {
                    // Both keys must match, so the result is a list that may hold zero, one or
                    // several header settings rows.
                    var billIndexDefined = sqlContext.db.Queryable<BillIndexDefinedModel>().Where(a => a.BillNo == billNo && a.BillType == billType).ToList() ;
                    result.Success = true;
                    result.Data = billIndexDefined;
                    result.Message = "查询成功";
                }
                else
                {
                    result.Success = false;
                    result.Data = "";
                    result.Message = msg;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 单据表头自定义保存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg SaveBillIndexDefined(object data)
        {
            StringBuilder stringBuilder = new StringBuilder();
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo($"开始执行单据表头自定义保存");
                // The body is expected to be an object with a data member; reading it through
                // dynamic throws when the member is absent, and the catch below turns that into an
                // error result.
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(((dynamic)data).data));
                // Serializing the dynamic node and then deserializing it maps the JSON onto
                // BillIndexDefinedModel by property name.
                BillIndexDefinedModel billIndexDefined = JsonConvert.DeserializeObject<BillIndexDefinedModel>(JsonConvert.SerializeObject(((dynamic)data).data.billIndexDefined));
                if (billIndexDefined != null)
                { 
                    // Zero is rejected the same way as null, so neither value can key a header
                    // setting.
                    if (billIndexDefined.BillNo == null || billIndexDefined.BillNo == 0)
                    {
                        stringBuilder.Append($"单据ID不能为空;");
                    }
                    if (billIndexDefined.BillType == null || billIndexDefined.BillType == 0)
                    {
                        stringBuilder.Append($"单据类型不能为空;");
                    }
                }

                if (string.IsNullOrEmpty(stringBuilder.ToString()))
                {
                    // The NOLOCK hint reads without waiting on locks; this existence check alone
                    // decides between UPDATE and INSERT.
                    if (sqlContext.db.Queryable<BillIndexDefinedModel>().With("WITH(NOLOCK) ").
                        Where(a => a.BillNo == billIndexDefined.BillNo && a.BillType == billIndexDefined.BillType).Any())
                    {
                        var setClauses = new List<string>();
                        var parameters = new Dictionary<string, object>
                         {
                            { "BillNo", billIndexDefined.BillNo },
                            { "BillType", billIndexDefined.BillType }
                         };

                        // Only non-null properties go into the SET list, and the ID and key
                        // columns are left out, so a save never sets a column to NULL. For
                        // example, if just two fields ColA and ColB are non-null, the SQL becomes
                        // SET ColA = @ColA, ColB = @ColB.
                        foreach (var prop in billIndexDefined.GetType().GetProperties())
                        {
                            var value = prop.GetValue(billIndexDefined);
                            if (value != null && prop.Name != "ID" && prop.Name != "BillNo" && prop.Name != "BillType")
                            {
                                setClauses.Add($"{prop.Name} = @{prop.Name}");
                                parameters.Add(prop.Name, value);
                            }
                        }

                        // If every non-key field was null there is nothing to update, so the
                        // method returns at once without running SQL.
                        if (setClauses.Count == 0)
                        {
                            return ToolHelper.GetResultMsg("未获取到更新字段", none);
                        }
                        var sql = $"UPDATE SS_BillIndexDefined SET {string.Join(", ", setClauses)} WHERE BillNo = @BillNo AND BillType=@BillType";
                        sqlContext.db.Ado.ExecuteCommand(sql, parameters);
                    }
                    else
                    {
                        // A new key pair is inserted with every field of the model, including any
                        // that are null.
                        sqlContext.db.Insertable<BillIndexDefinedModel>(billIndexDefined).ExecuteCommand();
                    }
                    result = ToolHelper.GetResultMsg("", saveSuccess);
                }
                else
                {
                    result = ToolHelper.GetResultMsg(stringBuilder.ToString(), none);
                }
            }
            catch (Exception ex)
            {
                result = ToolHelper.GetResultMsg(ex.Message, none);
            }
            return result;
        }

        /// <summary>
        /// 单据表体自定义显示查询
        /// </summary>
        /// <param name="billNo"></param>
        /// <param name="billType"></param>
        /// <param name="detailID"></param>
        /// <param name="detailType"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetBillDetailDefined(int? billNo, int? billType, int?  detailID, int? detailType)
        {
            string msg = null;
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo($"开始执行单据表体自定义查询");
                if (billNo == null)
                {
                    msg += $"单据ID不能为空!";
                }
                if (billType == null)
                {
                    msg += $"单据类型不能为空!";
                }
                if (detailType == null)
                {
                    // A missing detailType is treated as 0, so the query then matches only rows
                    // whose DetailType is 0.
                    detailType = 0;
                }
                if (string.IsNullOrEmpty(msg))
                {
                    // WhereIF adds the DetailID filter only when detailID has a value; without it,
                    // every detail row for the bill and detail type is returned.
                    var billIndexDefined = sqlContext.db.Queryable<BillDetailDefinedModel>().Where(a => a.BillNo == Convert.ToInt32(billNo) 
                    && a.BillType == Convert.ToInt32(billType) && a.DetailType == detailType).WhereIF(detailID.HasValue,a => a.DetailID == detailID).ToList();
                    result.Success = true;
                    result.Data = billIndexDefined;
                    result.Message = "查询成功";
                }
                else
                {
                    result.Success = false;
                    result.Data = "";
                    result.Message = msg;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
