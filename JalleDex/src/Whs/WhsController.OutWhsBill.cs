/*
 * Serves the Web API query for other-outbound bills (bill type 304) as one page of header rows,
 * with each row's detail lines attached. GetOutWhsBill turns optional comma-separated filters and
 * date ranges into a SqlSugar query that joins each bill to its department, three employee roles,
 * business type and warehouse. It then calls GetOutDetails once per returned bill. Every outcome,
 * success or exception, comes back inside a ResultMsg rather than as a thrown error.
 */
using JalleDex.Common;
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Http;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 其他出库管理
    /// </summary>
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 获取其他出库单主表
        /// </summary>
        /// <param name="pageIndex">当前页数默认1</param>
        /// <param name="pageSize">每页条数默认50</param>
        /// <param name="Summary">摘要查询</param>
        /// <param name="Description">备注查询</param>
        /// <param name="SortingWay">排序搜索格式[{"id": "ElyID","desc": false}]</param>
        /// <returns>返回界面</returns>
        [HttpGet]
        public ResultMsg GetOutWhsBill(int? pageIndex, int? pageSize, string BillCode, DateTime? BillStartDate, DateTime? BillEndDate, string BTypeID, string IsDraft, string Red, DateTime? CreateStartTime, DateTime? CreateEndTime, string Summary = "", string Description = "", string SortingWay = "")
        {
            // Created before the try so the catch block can fill the same object and the method
            // always has something to return.
            ResultMsg msg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行其他出库单查询");
                // A null pageIndex means page 1 and a null pageSize means 50 rows; ToPageList(2,
                // 50) would then return rows 51 to 100.
                int PageIndex = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                int PageSize = pageSize == null ? 50 : Convert.ToInt32(pageSize);
                // The arrays start empty because the query lambdas refer to them even when their
                // filter is off; WhereIF only applies a filter when its guard is true.
                string[] BillCodes = new string[] { };
                string[] BTypeIds = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };
                if (!string.IsNullOrEmpty(BillCode))
                {
                    // Values are split on commas with no trimming, so "A, B" yields "A" and " B",
                    // and the second only matches a code that starts with a space.
                    BillCodes = BillCode.Split(new char[] { ',' });
                }
                if (!string.IsNullOrEmpty(BTypeID))
                {
                    BTypeIds = BTypeID.Split(new char[] { ',' });
                }
                if (!string.IsNullOrEmpty(IsDraft))
                {
                    IsDrafts = IsDraft.Split(new char[] { ',' });
                }
                if (!string.IsNullOrEmpty(Red))
                {
                    Reds = Red.Split(new char[] { ',' });
                }
                // The caller's sort text is passed through toolPublic.GetOrderWay, and its result
                // goes straight to OrderBy below.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // Inner joins drop any bill whose department, handler, creator, business type or
                // warehouse row is missing. The posting employee uses a left join, so bills with
                // no PosElyID still appear, with null Ely3 fields. WITH(NOLOCK) reads without
                // shared locks and can return uncommitted rows. For each date pair, a start alone
                // gives >=, an end alone gives <=, and both use Between, which includes both ends.
                // BTypeID, IsDraft and Red are compared as strings against the split values.
                List<object> data = sqlContext.db
                    .Queryable<InOutWhsBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, BtypeModel, WhsModel>((ow, dm, e1, e2, e3, bm, wm) => new JoinQueryInfos(
                         JoinType.Inner, ow.DeptID == dm.DeptID,
                         JoinType.Inner, ow.ElyID == e1.ElyID,
                         JoinType.Inner, ow.Creator == e2.ElyID,
                         JoinType.Left, ow.PosElyID == e3.ElyID,
                         JoinType.Inner, ow.BTypeID == bm.BTypeID,
                         JoinType.Inner, ow.WhsID == wm.WhsID
                        ))
                    .With("WITH(NOLOCK) ")
                    .Where(ow => ow.BillTypeID == 304)
                    .WhereIF(!string.IsNullOrEmpty(BillCode), ow => BillCodes.Contains(ow.BillCode))
                    .WhereIF(BillStartDate != null && BillEndDate == null, ow => ow.BillDate >= BillStartDate)
                    .WhereIF(BillStartDate == null && BillEndDate != null, ow => ow.BillDate <= BillEndDate)
                    .WhereIF(BillStartDate != null && BillEndDate != null, ow => SqlFunc.Between(ow.BillDate, BillStartDate, BillEndDate))
                    .WhereIF(!string.IsNullOrEmpty(BTypeID), ow => BTypeIds.Contains(ow.BTypeID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(IsDraft), ow => IsDrafts.Contains(ow.IsDraft.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Red), ow => Reds.Contains(ow.Red.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Summary), ow => ow.Summary.Contains(Summary))
                    .WhereIF(!string.IsNullOrEmpty(Description), ow => ow.Description.Contains(Description))
                    .WhereIF(CreateStartTime != null && CreateEndTime == null, ow => ow.CreateTime >= CreateStartTime)
                    .WhereIF(CreateStartTime == null && CreateEndTime != null, ow => ow.CreateTime <= CreateEndTime)
                    .WhereIF(CreateStartTime != null && CreateEndTime != null, ow => SqlFunc.Between(ow.CreateTime, CreateStartTime, CreateEndTime))
                    .Select<object>((ow, dm, e1, e2, e3, bm, wm) => new
                    {
                        BillNo = ow.BillNo,
                        BillCode = ow.BillCode,
                        BillDate = ow.BillDate,
                        BTypeID = bm.BTypeID,
                        BTypeCode = bm.BTypeCode,
                        BTypeName = bm.BTypeName,
                        DeptID = dm.DeptID,
                        DeptCode = dm.DeptCode,
                        DeptName = dm.DeptName,
                        Ely1ID = e1.ElyID,
                        Ely1Code = e1.ElyCode,
                        Ely1Name = e1.ElyName,
                        WhsID = wm.WhsID,
                        WhsNO = wm.WhsNO,
                        WhsName = wm.WhsName,
                        BillQty = ow.BillQty,
                        Total = ow.Total,
                        Ely2ID = e2.ElyID,
                        Ely2Code = e2.ElyCode,
                        Ely2Name = e2.ElyName,
                        Ely3ID = e3.ElyID,
                        Ely3Code = e3.ElyCode,
                        Ely3Name = e3.ElyName,
                        CreateTime = ow.CreateTime,
                        Summary = ow.Summary,
                        Description = ow.Description,
                        IsDraft = ow.IsDraft,
                        AuditStatus = ow.AuditStatus,
                        PosTime = ow.PosTime,
                        Red = ow.Red
                    })
                    .OrderBy(SortingWay)
                    .ToPageList(PageIndex, PageSize);
                // Runs one extra detail query per row in the page, so a page of 50 bills makes 50
                // calls to GetOutDetails.
                foreach (dynamic orders in data)
                {
                    // The detail lines are fetched by the row's BillNo and stored on the row under
                    // Detail.
                    orders.Detail = GetOutDetails(orders.BillNo);
                }
                // This is reached only when the query and every detail lookup finish without
                // throwing.
                msg.Success = true;
                msg.Data = data;
                msg.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功;");
            }
            catch (Exception ex)
            {
                // Any exception from parsing, querying or the detail loop lands here, and its
                // message becomes the response message.
                msg.Success = false;
                // On failure, Data is an empty string rather than a list.
                msg.Data = "";
                msg.Message = ex.Message;
            }
            return msg;
        }
    }
}
