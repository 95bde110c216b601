/*
 * Saves a batch of custom bill-detail rows posted as JSON, updating rows that already exist and
 * inserting the rest. The action converts data.data.billDetailDefined into typed models and runs
 * ValidateBillDetails before any database access. It then looks up each row by BillNo, BillType,
 * DetailType and DetailID, turning matches into parameterized UPDATE statements and collecting the
 * others for one bulk insert. All writes run in one transaction, and an exception rolls it back
 * and returns the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.Token;
using SqlSugar;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.PD;
using JalleDex.Model.SS;
using Autofac.Core;

namespace JalleDex.Controllers.Bill
{
    /// <summary>
    /// 单据控制器
    /// </summary>
    public partial class BillController : MasterController
    {
        #region 单据表体项目自定义相关逻辑

        /// <summary>
        /// 单据项目明细保存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg SaveBillDetailDefined(dynamic data)
        {
            StringBuilder returninfo = new StringBuilder();
            ResultMsg rm = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行单据表体自定义保存");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                List<BillDetailDefinedModel> details = new List<BillDetailDefinedModel>();
                // Serializing the dynamic node and deserializing it again turns the loosely typed
                // payload into BillDetailDefinedModel objects, matching JSON keys to property
                // names.
                details = JsonConvert.DeserializeObject<List<BillDetailDefinedModel>>(JsonConvert.SerializeObject(data.data.billDetailDefined));
                List<BillDetailDefinedModel> addItemList = new List<BillDetailDefinedModel>();
                List<dynamic> sqlList = new List<dynamic>();


                //基础校验
                string valid = ValidateBillDetails(details);
                // When any row fails validation, the messages for all failing rows are returned
                // together and nothing is queried or written.
                if (!string.IsNullOrEmpty(valid))
                {
                    return ToolHelper.GetResultMsg(valid, none);
                }

                //主子表保存,对子表数据先查询再操作，存在更新，不存在新增
                for (int i = 0; i < details.Count; i++)
                {
                    BillDetailDefinedModel billDetailDefined = details[i];
                    //唯一性判断
                    var checkExist = sqlContext.db.Queryable<BillDetailDefinedModel>().With(SqlWith.NoLock).Any(a => a.BillNo == billDetailDefined.BillNo && a.BillType == billDetailDefined.BillType && a.DetailType == billDetailDefined.DetailType && a.DetailID == billDetailDefined.DetailID);
                    // A row counts as existing only when all four key fields match. NoLock reads
                    // without waiting on locks, so the check can see uncommitted rows.
                    if (checkExist)
                    {
                        List<string> sets = new List<string>();
                        // The dictionary starts with the four key values so the WHERE parameters
                        // are bound; each SET column is added to it below.
                        var dic = new Dictionary<string, object>
                        {
                            { "BillNo", billDetailDefined.BillNo },
                            { "BillType", billDetailDefined.BillType },
                            { "DetailID", billDetailDefined.DetailID },
                            { "DetailType", billDetailDefined.DetailType }
                        };
                        // 动态构建UPDATE语句的SET部分
                        //根据单据编号，类型，明细系统编号，明细类型更新单据信息，存在则更新，不存在则添加
                        foreach (var prop in billDetailDefined.GetType().GetProperties())
                        {
                            // Null properties are skipped, so a field sent as null keeps its
                            // stored value. ID and the four key fields never appear in SET.
                            var value = prop.GetValue(billDetailDefined);
                            //过滤掉主键ID
                            if (value != null && prop.Name != "ID" && prop.Name != "BillNo" && prop.Name != "BillType" && prop.Name != "DetailID" && prop.Name != "DetailType")
                            {
                                // Column names come from property names, while values go in as
                                // parameters. For example, if only a property P is non-null
                                // besides the keys, the statement becomes "UPDATE
                                // SS_BillDetailDefined SET P = @P WHERE BillNo = @BillNo ...".
                                sets.Add($"{prop.Name} = @{prop.Name}");
                                dic.Add(prop.Name, value);
                            }
                        }
                        // 如果没有需要更新的字段，则不执行更新
                        if (sets.Count == 0)
                        {
                            // A matching row with nothing to change ends the whole request before
                            // the transaction opens, so no other row in the batch is written
                            // either.
                            return ToolHelper.GetResultMsg("未获取到更新字段", none);
                        }

                        string upSql = $"UPDATE SS_BillDetailDefined SET {string.Join(", ", sets)} WHERE BillNo = @BillNo AND BillType=@BillType AND DetailID=@DetailID AND DetailType=@DetailType";
                        var upItem = new { Sql = upSql, Params = dic };
                        sqlList.Add(upItem);
                    }
                    else
                    {
                        addItemList.Add(billDetailDefined);
                    }
                }

                // The existence checks above ran before this point, outside the transaction.
                sqlContext.db.BeginTran();
                //更新
                if (sqlList.Count > 0)
                {
                    // Updates run one by one, then the insert, inside one transaction, so a
                    // failure part-way rolls back earlier statements.
                    foreach (dynamic item in sqlList)
                    {
                        sqlContext.db.Ado.ExecuteCommand(item.Sql, item.Params);
                    }
                }
                //新增
                sqlContext.db.Insertable(addItemList).ExecuteCommand();
                sqlContext.db.CommitTran();

                rm = ToolHelper.GetResultMsg("", saveSuccess);
            }
            catch (Exception ex)
            {
                // Rolls back any updates and the insert already executed; the exception message
                // becomes the result text.
                sqlContext.db.RollbackTran();
                rm = ToolHelper.GetResultMsg(ex.Message, none);
            }
            return rm;
        }

        /// <summary>
        /// Builds one line per failing row, numbered from 1, listing every missing key. A zero
        /// counts as missing for BillNo, BillType and DetailID. For example, a second row lacking
        /// BillType yields "明细表2: 单据类型不能为空;".
        /// </summary>
        private string ValidateBillDetails(List<BillDetailDefinedModel> details)
        {
            StringBuilder sb = new StringBuilder();
            List<BillDetailDefinedModel> singledetails = new List<BillDetailDefinedModel>();
            
            for (int i = 0; i < details.Count; i++)
            {
                var sub = new StringBuilder();
                var i1 = details[i];
                if (i1.BillNo == null || i1.BillNo == 0)
                    sub.Append("单据ID不能为空;");
                if (i1.BillType == null || i1.BillType == 0)
                    sub.Append("单据类型不能为空;");
                if (i1.DetailID == null || i1.DetailID == 0)
                    sub.Append("单据明细ID不能为空;");
                // A null DetailType is set to 0 in the caller's list, so the existence check and
                // the UPDATE's WHERE clause match 0. Unlike the other keys, 0 is accepted here.
                i1.DetailType = i1.DetailType??0;

                if (sub.Length > 0)
                {
                    sb.AppendLine($"明细表{i + 1}: {sub}");
                    continue;
                }
            }
            // An empty string means every row passed, which includes an empty list.
            return sb.ToString();
        }

        #endregion
    }
}
