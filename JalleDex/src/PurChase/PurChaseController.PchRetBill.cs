/*
 * Answers an HTTP GET with one page of bill records, each row joined to its department, employee,
 * creator, poster, business-type and warehouse records and filtered by whichever query parameters
 * are supplied. Comma-separated parameters are split into arrays, and each filter is added only
 * when its parameter is present. The sorted, paged rows are projected into dynamic objects, and
 * each row then gets its detail lines looked up by BillNo. Success or any exception is reported
 * through the returned ResultMsg rather than as a thrown error.
 */
using System;
using System.Linq;
using System.Timers;
using System.Linq.Expressions;
using System.Web.Http;
using JalleDex.Log;
using JalleDex.Model.Token;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using SqlSugar;

namespace JalleDex.Controllers.PurChase
{
    public partial class PurChaseController : MasterController
    {

        /// <summary>
        /// BillCode, BTypeID, IsDraft and Red each accept several values separated by commas. The
        /// paired start/end parameters give optional date ranges, and either end may be left out.
        /// </summary>
        [HttpGet]
        public ResultMsg GetPchRetBill(int? pageIndex, int? pageSize, string BillCode, DateTime? BillStartDate, DateTime? BillEndDate, DateTime? PosStartTime, DateTime? PosEndTime, string BTypeID,
                string IsDraft, string Red, DateTime? CreateStartTime, DateTime? CreateEndTime, string Summary = "", string Description = "", string SortingWay = "")
        {
            ResultMsg resultmsg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行查询采购退货单");
                // With no paging arguments the first page is returned with 50 rows; pageIndex=3
                // and pageSize=20 would return rows 41 to 60.
                int TopIndex = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                int PageSize = pageSize == null ? 50 : Convert.ToInt32(pageSize);
                // Each array starts empty and is filled only when its parameter is given, so the
                // query expressions below always capture a non-null array.
                string[] BillCodes = new string[] { };
                string[] BTypeIds = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };
                if (!string.IsNullOrEmpty(BillCode))
                {
                    BillCodes = BillCode.Split(',');
                }
                if (!string.IsNullOrEmpty(BTypeID))
                {
                    // The pieces are not trimmed, and they are compared with the numeric ID's
                    // ToString(), so "3,7" matches IDs 3 and 7 while "3, 7" matches only 3.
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
                // The raw SortingWay text is converted by GetOrderWay before it is passed to
                // OrderBy.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // The inner joins drop any bill that lacks a matching department, employee,
                // creator, business type or warehouse. Only the poster (PosElyID) is left-joined,
                // so unposted bills stay in the result with empty ElyID3, ElyCode3 and ElyName3.
                // The NOLOCK hint lets the read run without waiting on shared locks. For each date
                // field, a start alone gives >=, an end alone gives <=, and both give an inclusive
                // Between; for example 1 to 31 includes both of those days.
                var mylist = sqlContext.db.Queryable<PchRetBillModel,DeptModel, EmployeeModel, EmployeeModel,
                    EmployeeModel, BtypeModel,WhsModel>((pbm, dm,em1, em2, em3, bm,wm) => new JoinQueryInfos(
                        JoinType.Inner,(pbm.DeptID == dm.DeptID),
                        JoinType.Inner,(pbm.ElyID == em1.ElyID),
                        JoinType.Inner,(pbm.Creator == em2.ElyID),
                        JoinType.Left,(pbm.PosElyID == em3.ElyID),
                        JoinType.Inner,(pbm.BTypeID == bm.BTypeID),
                        JoinType.Inner,(pbm.WhsID == wm.WhsID)
                    )).With("WITH(NOLOCK) ").WhereIF(!string.IsNullOrEmpty(BillCode), pbm => BillCodes.Contains(pbm.BillCode))
                    .WhereIF(BillStartDate.HasValue && !BillEndDate.HasValue, pbm => pbm.BillDate >= BillStartDate)
                    .WhereIF(!BillStartDate.HasValue && BillEndDate.HasValue, pbm => pbm.BillDate <= BillEndDate)
                    .WhereIF(BillStartDate.HasValue && BillEndDate.HasValue, pbm => SqlFunc.Between(pbm.BillDate, BillStartDate, BillEndDate))
                    .WhereIF(PosStartTime.HasValue && !PosEndTime.HasValue, pbm => pbm.PosTime >= PosStartTime)
                    .WhereIF(!PosStartTime.HasValue && PosEndTime.HasValue, pbm => pbm.PosTime <= PosEndTime)
                    .WhereIF(PosStartTime.HasValue && PosEndTime.HasValue, pbm => SqlFunc.Between(pbm.PosTime, PosStartTime, PosEndTime))
                    .WhereIF(!string.IsNullOrEmpty(BTypeID), pbm => BTypeIds.Contains(pbm.BTypeID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(IsDraft), pbm => IsDrafts.Contains(pbm.IsDraft.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Red), pbm => Reds.Contains(pbm.Red.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Summary), pbm => pbm.Summary.Contains(Summary))
                    .WhereIF(!string.IsNullOrEmpty(Description), pbm => pbm.Description.Contains(Description))
                    .WhereIF(CreateStartTime.HasValue && !CreateEndTime.HasValue, pbm => pbm.CreateTime >= CreateStartTime)
                    .WhereIF(!CreateStartTime.HasValue && CreateEndTime.HasValue, pbm => pbm.CreateTime <= CreateEndTime)
                    .WhereIF(CreateStartTime.HasValue && CreateEndTime.HasValue, pbm => SqlFunc.Between(pbm.CreateTime, CreateStartTime, CreateEndTime))
                    .Select<dynamic>((pbm, dm,em1, em2, em3, bm, wm) => new
                    {
                        BillNo = pbm.BillNo,
                        BillCode = pbm.BillCode,
                        BillDate = pbm.BillDate,
                        DlvDate = pbm.DlvDate,
                        BTypeID = bm.BTypeID,
                        BTypeCode = bm.BTypeCode,
                        BTypeName = bm.BTypeName,
                        DeptID = dm.DeptID,
                        DeptCode = dm.DeptCode,
                        DeptName = dm.DeptName,
                        ElyID1 = em1.ElyID,
                        ElyCode1 = em1.ElyCode,
                        ElyName1 = em1.ElyName,
                        WhsID = wm.WhsID,
                        WhsNO = wm.WhsNO,
                        WhsName = wm.WhsName,
                        BillQty = pbm.BillQty,
                        BTDTotal = pbm.BTDTotal,
                        Total = pbm.Total,
                        Privilege = pbm.Privilege,
                        PayRecTotal = pbm.PayRecTotal,
                        ElyID2 = em2.ElyID,
                        ElyCode2 = em2.ElyCode,
                        ElyName2 = em2.ElyName,
                        ElyID3 = em3.ElyID,
                        ElyCode3 = em3.ElyCode,
                        ElyName3 = em3.ElyName,
                        CreateTime = pbm.CreateTime,
                        PosTime = pbm.PosTime,
                        Summary = pbm.Summary,
                        Description = pbm.Description,
                        Red = pbm.Red,
                        IsInvoice=pbm.IsInvoice,
                        AuditStatus=pbm.AuditStatus,
                        BeforeAPTotal=pbm.BeforeAPTotal,
                        IsDraft=pbm.IsDraft
                    }).OrderBy(SortingWay).ToPageList(TopIndex, PageSize);
                // Details are fetched only after paging, so lookups run just for the rows on the
                // returned page.
                foreach (var item in mylist)
                {
                    item.Detail = GetPchRetDetails(item.BillNo);
                }
                resultmsg.Success = true;
                resultmsg.Data = mylist;
                resultmsg.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功");
            }
            catch (Exception ex)
            {
                // On any failure Data becomes an empty string and Message carries the exception
                // text, so callers must check Success before reading Data as a list.
                resultmsg.Success = false;
                resultmsg.Data = "";
                resultmsg.Message = ex.Message;
            }
            return resultmsg;
        }
    }
}
