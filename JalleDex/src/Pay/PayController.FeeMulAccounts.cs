/*
 * Reads the finance entries linked to fee bills of three bill types, joins in each entry's fee
 * bill code, finance details and bill type name, and returns the rows in a ResultMsg. It fills
 * Success, Data and Message on both the success and the exception path.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using JalleDex.Model.PD.PayBill;

namespace JalleDex.Controllers.Pay
{
    /// <summary>
    /// 财务管理Controller类
    /// </summary>
    public partial class PayController : MasterController
    {
        /// <summary>
        /// 查询费用单关联财务的明细
        /// </summary>
        /// <param name="BillCode">费用单文件号</param>
        /// <param name="BillNo">费用单编号</param>
        /// <param name="SortingWay">排序（费用名)</param>
        /// <returns></returns>
        public ResultMsg GetFeeMulAccounts(string BillCode, int? BillNo,string SortingWay="")
        {
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行财务查询费用单");
                // The query keeps only rows whose BillTypeID is one of these three types.
                var BillTypeIds = new int[] { (int)BillTypeEnum.代付费用单, (int)BillTypeEnum.代收费用单, (int)BillTypeEnum.协议费用单 };
                // The normalized string is passed straight to OrderBy below.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // Inner joins drop any entry without a matching fee bill, finance or bill type
                // row. Each WhereIF applies only when its argument is given, so with both filters
                // absent every row of the three types comes back.
                var data = sqlContext.db.Queryable<MulAccountsModel, FeeRecBillModel, FinanceModel, BillTypeModel>((mm, frb, fm, btm) =>
                new JoinQueryInfos(
                      JoinType.Inner, mm.BillNo == frb.BillNo,
                      JoinType.Inner, mm.FinanceID == fm.FinanceID,
                      JoinType.Inner, mm.BillTypeID == btm.BillTypeID))
                      .With("WITH(NOLOCK) ")
                      .Where(mm => BillTypeIds.Contains(mm.BillTypeID))
                      .WhereIF(!string.IsNullOrEmpty(BillCode), (mm, frb) => frb.BillCode == BillCode)
                      .WhereIF(BillNo.HasValue, (mm, frb) => frb.BillNo == BillNo)
                      .Select((mm, frb, fm, btm) => new { mm.ID, mm.BillNo, mm.Total, frb.BillCode, fm.FinanceID, fm.FinanceNO, fm.FinanceName, btm.BillTypeID, btm.BillName })
                      .OrderBy(SortingWay)
                      .ToList();
                result.Success = true;
                result.Data = data;
                result.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功");
            }
            catch (Exception ex)
            {
                result.Success = false;
                // On failure Data is an empty string rather than a list, and the exception is
                // returned as a message without being logged.
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
