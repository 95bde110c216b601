/*
 * Returns a filtered, sorted page of PayRecBill records as an HTTP GET action, with each row
 * carrying its detail lines. GetPayRecBill splits comma-separated query values into arrays and
 * builds one joined SqlSugar query whose filters apply only when their inputs are given. It sorts
 * and pages that query, then calls GetPayRecDetails once per returned bill to attach the
 * finance-item lines. Results and errors both come back inside a ResultMsg instead of as
 * exceptions. Both queries read through sqlContext.db with NOLOCK hints.
 */
using JalleDex.Model;
using JalleDex.Model.PD;
using JalleDex.Model.PD.PayBill;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.Token;
using JalleDex.Log;
using JalleDex.Model.PD.PD_Bill;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


using System.Web.Http;


namespace JalleDex.Controllers.Pay
{
    [RoutePrefix("api/Pay")]
    public partial class PayController : MasterController
    {
        /// <summary>
        /// Date pairs act as open or closed ranges: with only a start the filter is &gt;=, with
        /// only an end it is &lt;=, and with both it is SqlFunc.Between, which includes both ends.
        /// With neither, no date filter applies.
        /// </summary>
        [HttpGet]
        public ResultMsg GetPayRecBill(
            int? pageIndex,
            int? pageSize,
            string BillCode,
            DateTime? BillStartDate,
            DateTime? BillEndDate,
            DateTime? PosStartTime,
            DateTime? PosEndTime,
            string BTypeID,
            string IsDraft,
            string Red,
            DateTime? CreateStartTime,
            DateTime? CreateEndTime,
            string Summary = "",
            string Description = "",
            string SortingWay = ""
            )
        {
            ResultMsg rm = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行财务查询费用单");
                // The raw SortingWay text is normalised by toolPublic.GetOrderWay before it
                // reaches OrderBy below.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // A missing pageIndex means the first page and a missing pageSize means 50 rows.
                // For example, pageIndex=3 with no pageSize asks ToPageList for rows 101 to 150.
                int pageIndex2 = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                int pageSize2 = pageSize == null ? 50 : Convert.ToInt32(pageSize);
                // These start empty so the arrays are never null inside the query expressions.
                // They are only used when the matching WhereIF condition is true.
                string[] BillCodes = new string[] { };
                string[] BTypeIds = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };
                if (!string.IsNullOrEmpty(BillCode))
                {
                    // The value "A1,A2" becomes {"A1","A2"}, which is matched against BillCode as
                    // an IN list. A trailing comma adds an empty entry.
                    BillCodes = BillCode.Split(',');
                }
                if (!string.IsNullOrEmpty(BTypeID))
                {
                    BTypeIds = BTypeID.Split(',');
                }
                if (!string.IsNullOrEmpty(IsDraft))
                {
                    IsDrafts = IsDraft.Split(',');
                }
                if (!string.IsNullOrEmpty(Red))
                {
                    Reds = Red.Split(',');
                }

                // Inner joins drop any bill without a matching department, employee, creator,
                // BType or bill type row. The poster (e3) is a left join, so bills with no
                // PosElyID still appear with null ElyID3/ElyCode3/ElyName3. BTypeID, IsDraft and
                // Red are compared as strings through ToString, so "1" matches but "01" does not.
                // MergeTable wraps the projection as a subquery, which lets OrderBy use the
                // projected names such as BillDate.
                List<object> list = sqlContext.db.Queryable<PayRecBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, BtypeModel,BillTypeModel>
                ((prb, dm, e1, e2, e3,bm,btm) => new JoinQueryInfos(
                    JoinType.Inner, prb.DeptID == dm.DeptID,
                    JoinType.Inner, prb.ElyID == e1.ElyID,
                    JoinType.Inner, prb.Creator == e2.ElyID,
                    JoinType.Left, prb.PosElyID == e3.ElyID,
                    JoinType.Inner, prb.BTypeID == bm.BTypeID,
                    JoinType.Inner, prb.BillTypeID==btm.BillTypeID
                    ))
                    .With("WITH(NOLOCK) ")
                    .WhereIF(!string.IsNullOrEmpty(BillCode), (prb) => BillCodes.Contains(prb.BillCode))
                    .WhereIF(BillStartDate != null && BillEndDate == null, (prb) => prb.BillDate >= BillStartDate)
                    .WhereIF(BillStartDate == null && BillEndDate != null, (prb) => prb.BillDate <= BillEndDate)
                    .WhereIF(BillStartDate != null && BillEndDate != null, (prb) => SqlFunc.Between(prb.BillDate, BillStartDate, BillEndDate))
                    .WhereIF(PosStartTime != null && PosEndTime == null, (prb) => prb.PosTime >= PosStartTime)
                    .WhereIF(PosStartTime == null && PosEndTime != null, (prb) => prb.PosTime <= PosEndTime)
                    .WhereIF(PosStartTime != null && PosEndTime != null, (prb) => SqlFunc.Between(prb.PosTime, PosStartTime, PosEndTime))
                    .WhereIF(!string.IsNullOrEmpty(BTypeID), (prb) => BTypeIds.Contains(prb.BTypeID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(IsDraft), (prb) => IsDrafts.Contains(prb.IsDraft.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Red), (prb) => Reds.Contains(prb.Red.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Summary), (prb) => prb.Summary.Contains(Summary))
                    .WhereIF(!string.IsNullOrEmpty(Description), (prb) => prb.Description.Contains(Description))
                    .WhereIF(CreateStartTime != null && CreateEndTime == null, (prb) => prb.CreateTime >= CreateStartTime)
                    .WhereIF(CreateStartTime == null && CreateEndTime != null, (prb) => prb.CreateTime <= CreateEndTime)
                    .WhereIF(CreateStartTime != null && CreateEndTime != null, (prb) => SqlFunc.Between(prb.CreateTime, CreateStartTime, CreateEndTime))
                    .Select<object>((prb, dm, e1, e2, e3, bm, btm) => new
                    {
                        BillTypeID=prb.BillTypeID,
                        BillName=btm.BillName,
                        BillNo = prb.BillNo,
                        BillCode = prb.BillCode,
                        BillDate = prb.BillDate,
                        BTypeID = bm.BTypeID,
                        BTypeCode = bm.BTypeCode,
                        BTypeName = bm.BTypeName,
                        DeptID = dm.DeptID,
                        DeptCode = dm.DeptCode,
                        DeptName = dm.DeptName,
                        ElyID1 = e1.ElyID,
                        ElyCode1 = e1.ElyCode,
                        ElyName1 = e1.ElyName,
                        BPTotal = prb.BPTotal,
                        Total = prb.Total,
                        Privilege = prb.Privilege,
                        ElyID2 = e2.ElyID,
                        ElyCode2 = e2.ElyCode,
                        ElyName2 = e2.ElyName,
                        ElyID3 = e3.ElyID,
                        ElyCode3 = e3.ElyCode,
                        ElyName3 = e3.ElyName,
                        CreateTime = prb.CreateTime,
                        PosTime = prb.PosTime,
                        Summary = prb.Summary,
                        Description = prb.Description,
                        Red = prb.Red,
                        IsDraft = prb.IsDraft,
                        StlTag= prb.StlTag,
                        AuditStatus=prb.AuditStatus
                    })
                    .MergeTable()
                    .OrderBy(SortingWay).ToPageList(pageIndex2, pageSize2);



                // Only rows on the current page get details, and each one costs a separate query
                // through GetPayRecDetails keyed by BillNo.
                foreach (dynamic d in list)
                {
                    d.Detail = GetPayRecDetails(d.BillNo);
                }
                rm.Success = true;
                rm.Data = list;
                rm.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // Any failure in the query or the detail lookups ends up here. The exception
                // message goes back to the caller with Data set to an empty string instead of a
                // list.
                rm.Success = false;
                rm.Data = "";
                rm.Message = ex.Message;
                return rm;
            }
            return rm;
        }

        /// <summary>
        /// Gets a bill's detail lines joined to their finance items. Lines whose FinanceID has no
        /// FinanceModel row are left out by the inner join. An unknown billNo yields an empty list,
        /// not null.
        /// </summary>
        public List<object> GetPayRecDetails(long billNo)
        {
            // Each line carries the finance item's number, name, Path and Lvl next to its own DID,
            // Total and Remark.
            var list = sqlContext.db.Queryable<PayRecDetailModel,FinanceModel>
                ((prd,fm)=>new JoinQueryInfos(
                    JoinType.Inner,prd.FinanceID==fm.FinanceID
                    ))
                .With("WITH(NOLOCK) ")
                .Where(prd => prd.BillNo == billNo)
                .Select<object>((prd,fm)=>new {
                    DID=prd.DID,
                    FinanceID=fm.FinanceID,
                    Total=prd.Total,
                    Remark=prd.Remark,
                    FinanceNO=fm.FinanceNO,
                    FinanceName=fm.FinanceName,
                    Path=fm.Path,
                    Lvl=fm.Lvl,
                    }).ToList();
             return list;
        }

        
    }


}
