/*
 * Looks up serial-number records for sales bills by joining each serial row to its detail line,
 * bill header and goods record. The results are filtered by optional bill code, bill number and a
 * comma-separated serial list, sorted, and wrapped in a ResultMsg. Any exception is caught and
 * returned as an unsuccessful result carrying the exception message.
 */
using JalleDex.Model.PD.PD_Bill;
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using JalleDex.Common;
using SqlSugar;
using JalleDex.Log;
using JalleDex.Model.Token;
using JalleDex.Model.BD.BD_Good;

namespace JalleDex.Controllers.Bill
{
    /// <summary>
    /// 单据
    /// </summary>
    public partial class BillController : MasterController
    {
        #region 查询序列号

        /// <summary>
        /// 根据单据类型查询序列号
        /// </summary>
        /// <returns></returns>
        public ResultMsg GetSellSerial(string BillCode,int?BillNo, string Serial, string SortingWay = "")
        {
            ResultMsg result = new ResultMsg();
            // Starts empty so the Contains filter always has an array to read; that filter is
            // applied only when Serial is non-empty, the same condition under which it is filled.
            string[] Serials = new string[] { };
            try
            {
                LogHelper.Default.WriteInfo("开始执行查询销售出库单序列号");
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                if (!string.IsNullOrEmpty(Serial))
                {
                    // Matching is exact with no trimming, so "A1, B2" yields "A1" and " B2", and
                    // the second value keeps its leading space.
                    Serials = Serial.Split(',');
                }
                // Inner joins drop any serial whose detail, bill or goods row is missing; NOLOCK
                // lets the query read uncommitted rows.
                var list = sqlContext.db
                    .Queryable<SellSerialModel, SellDetailModel, SellBillModel, JalleDex.Model.BD.BD_Good.GoodsModel>((ssm, sdm, sbm, gm) =>
                              new JoinQueryInfos(
                          JoinType.Inner, ssm.BillDID == sdm.DID,
                          JoinType.Inner, sdm.BillNo == sbm.BillNo,
                          JoinType.Inner, sdm.GoodsID == gm.GoodsID
                          )).With("WITH(NOLOCK) ")
                    .WhereIF(!string.IsNullOrEmpty(BillCode), (ssm, sdm, sbm) => sbm.BillCode == BillCode)
                    .WhereIF(BillNo != null, (ssm, sdm, sbm) => sbm.BillNo == BillNo)
                    .WhereIF(!string.IsNullOrEmpty(Serial), ssm => Serials.Contains(ssm.Serial))
                    .Select((ssm, sdm, sbm, gm) => new
                    {
                        ssm.ID,
                        ssm.BillDID,
                        ssm.Serial,
                        ssm.CostPrice,     
                        ssm.Remark,
                        sbm.BillNo,
                        sbm.BillCode,
                        sdm.GoodsID,
                        gm.GoodsNo,
                        gm.GoodsName
                    }).OrderBy(SortingWay).ToList();
                LogHelper.Default.WriteInfo("查询成功");
                result.Success = true;
                result.Data = list;
                result.Message = "查询成功";
            }
            catch (Exception ex)
            {
                result.Success = false;
                // On failure Data becomes an empty string rather than a list.
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
        #endregion

    }
}
