/*
 * Serves loss and spill bill data for the warehouse controller: a small helper flags when an
 * amount differs from quantity times price by more than half a unit, and an HTTP GET action
 * returns a filtered, sorted, paged list of bills. The query action turns optional comma-separated
 * filters and date bounds into conditional WHERE clauses on a six-table join. It projects the
 * joined rows into flat objects and then fills each row's detail lines with a separate call per
 * bill. Every outcome is wrapped in a ResultMsg, and exceptions become a failed result instead of
 * propagating.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using Newtonsoft.Json.Linq;
using SqlSugar;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        //获得差异量
        public bool GetDifferences(decimal? num0, decimal? num1, decimal? num2)
        {
            bool b = false;
            decimal nums = 0;
            // Multiplies num1 by num2, rounds the product to 2 decimals, subtracts it from num0
            // and rounds the gap to 1 decimal. Example: num0=10.6, num1=2, num2=5 gives
            // 10.6-10.00=0.6, so the result is true. A null operand makes the nullable arithmetic
            // null, which Convert.ToDecimal turns into 0.
            nums = Math.Round(Convert.ToDecimal(num0 - Math.Round(Convert.ToDecimal(num1 * num2), 2)), 1);
            // The bounds are exclusive, so a gap of exactly 0.5 or -0.5 returns false.
            if (nums > Convert.ToDecimal(0.5) || nums < Convert.ToDecimal(-0.5))
            {
                b = true;
            }
            return b;
        }


        /// <summary>
        /// 报损单查询
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillStartDate"></param>
        /// <param name="BillEndDate"></param>
        /// <param name="IsDraft"></param>
        /// <param name="Red"></param>
        /// <param name="CreateStartTime"></param>
        /// <param name="CreateEndTime"></param>
        /// <param name="Summary"></param>
        /// <param name="Description"></param>
        /// <param name="SortingWay"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetLossSpillBill(int? pageIndex, int? pageSize,
                string BillCode, DateTime? BillStartDate, DateTime? BillEndDate, string IsDraft, string Red,
                DateTime? CreateStartTime, DateTime? CreateEndTime, string Summary = "",
                string Description = "", string SortingWay = "")
        {
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行报损单查询");
                // Missing paging arguments default to the first page with 50 rows.
                int pageIndexs = (pageIndex == null ? 1 : Convert.ToInt32(pageIndex));
                int pageSizes = (pageSize == null ? 50 : Convert.ToInt32(pageSize));
                //获取排序方式
                string[] BillCodes = new string[] { };
                // Empty arrays keep the later Contains lambdas valid even when a filter is absent;
                // WhereIF only applies them when the matching string is non-empty.
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };
                if (!string.IsNullOrEmpty(BillCode))
                {
                    // A value such as "A1,A2" becomes an exact-match list that is translated to an
                    // IN test on BillCode, not a partial match.
                    BillCodes = BillCode.Split(',');
                }
                if (!string.IsNullOrEmpty(IsDraft))
                {
                    IsDrafts = IsDraft.Split(',');
                }
                if (!string.IsNullOrEmpty(Red))
                {
                    Reds = Red.Split(',');
                }
                // The normalized sort string feeds OrderBy below, and it must name columns that
                // exist in the anonymous projection.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // Employee is joined three times, as e1 on ElyID, e2 on Creator and e3 on
                // PosElyID. Only the e3 join is a left join, so bills with no matching PosElyID
                // are still returned with null Ely3 fields. With one date bound the filter is
                // one-sided, and with both it is an inclusive Between.
                var list = sqlContext.db.Queryable<LossSpillBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, WhsModel>((lsbm, dm, e1, e2, e3, wm) => new JoinQueryInfos(
                       JoinType.Inner, lsbm.DeptID == dm.DeptID,
                       JoinType.Inner, lsbm.ElyID == e1.ElyID,
                       JoinType.Inner, lsbm.Creator == e2.ElyID,
                       JoinType.Left, lsbm.PosElyID == e3.ElyID,
                       JoinType.Inner, lsbm.WhsID == wm.WhsID
                   )).With("WITH(NOLOCK) ").Where((lsbm) => (lsbm.BillTypeID == 305))
                  .WhereIF(!string.IsNullOrEmpty(BillCode), (lsbm) => BillCodes.Contains(lsbm.BillCode))
                  .WhereIF(BillStartDate != null && BillEndDate == null, (lsbm) => lsbm.BillDate >= BillStartDate)
                  .WhereIF(BillStartDate == null && BillEndDate != null, (lsbm) => lsbm.BillDate <= BillEndDate)
                  .WhereIF(BillStartDate != null && BillEndDate != null, (lsbm) => SqlFunc.Between(lsbm.BillDate, BillStartDate, BillEndDate))
                  .WhereIF(!string.IsNullOrEmpty(IsDraft), (lsbm) => IsDrafts.Contains(lsbm.IsDraft.ToString()))
                  .WhereIF(!string.IsNullOrEmpty(Red), (lsbm) => Reds.Contains(lsbm.Red.ToString()))
                  .WhereIF(!string.IsNullOrEmpty(Summary), (lsbm) => lsbm.Summary.Contains(Summary))
                  .WhereIF(!string.IsNullOrEmpty(Description), (lsbm) => lsbm.Description.Contains(Description))
                  .WhereIF(CreateStartTime != null && CreateEndTime == null, (lsbm) => lsbm.CreateTime >= CreateStartTime)
                  .WhereIF(CreateStartTime == null && CreateEndTime != null, (lsbm) => lsbm.CreateTime <= CreateEndTime)
                  .WhereIF(CreateStartTime != null && CreateEndTime != null, (lsbm) => SqlFunc.Between(lsbm.CreateTime, CreateStartTime, CreateEndTime))

                  .Select<object>((lsbm, dm, e1, e2, e3, wm) => new //Select ORDER BY ，要求 SELECT 后列必须和排序项匹配
                  {
                      BillNo = lsbm.BillNo,
                      BillCode = lsbm.BillCode,
                      BillDate = lsbm.BillDate,
                      DeptID = dm.DeptID,
                      DeptCode = dm.DeptCode,
                      DeptName = dm.DeptName,
                      Ely1ID = e1.ElyID,
                      Ely1Code = e1.ElyCode,
                      Ely1Name = e1.ElyName,
                      WhsID = wm.WhsID,
                      WhsNO = wm.WhsNO,
                      WhsName = wm.WhsName,
                      BillQty = lsbm.BillQty,
                      Total = lsbm.Total,
                      Ely2ID = e2.ElyID,
                      Ely2Code = e2.ElyCode,
                      Ely2Name = e2.ElyName,
                      Ely3ID = e3.ElyID,
                      Ely3Code = e3.ElyCode,
                      Ely3Name = e3.ElyName,
                      CreateTime = lsbm.CreateTime,
                      Summary = lsbm.Summary,
                      Description = lsbm.Description,
                      IsDraft = lsbm.IsDraft,
                      AuditStatus = lsbm.AuditStatus,
                      PosTime = lsbm.PosTime,
                      Red = lsbm.Red,
                  })

                  .OrderBy(SortingWay).ToPageList(pageIndexs, pageSizes);

                // Runs one extra detail lookup per returned row after paging, so the number of
                // calls grows with pageSize.
                foreach (dynamic item in list)
                {
                    item.Detail = GetLossSpillDetails(item.BillNo);
                }

                result.Success = true;
                result.Data = list;
                result.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功;");
            }
            catch (Exception ex)
            {
                // Data is set to an empty string instead of a list, so callers have to check
                // Success before reading Data.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
