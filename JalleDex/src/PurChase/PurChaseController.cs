/*
 * Serves a paged, filterable list of purchase receipt bills through an HTTP GET action.
 * Query-string values become optional filters on one SqlSugar query. That query joins each bill to
 * its department, three employee rows, business type and warehouse, then reads one page of
 * flattened rows. Each row on the page then receives its line items from GetDetails. The rows, or
 * the error text, are wrapped in a ResultMsg.
 */
using JalleDex.Common;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.PD.PchBill;
using SqlSugar;
using System;
using System.Data;
using System.Linq;
using System.Web.Http;
using System.Transactions;
using System.Data.SqlClient;
using JalleDex.Model.Token;
using DataTable = System.Data.DataTable;
namespace JalleDex.Controllers.PurChase
{
    [RoutePrefix("api/PurChase")]
    public partial class PurChaseController : MasterController
    {
        #region 入库单
        /// <summary>
        /// Every filter is optional. BillCode, BTypeID, IsDraft and Red take comma-separated lists
        /// that match any listed value. Summary and Description match as substrings. Each date pair
        /// picks its clause by which ends are set: only a start gives field &gt;= start, only an
        /// end gives field &lt;= end, and both give an inclusive Between.
        /// </summary>
        [HttpGet]
        public ResultMsg GetPchBill(int? pageIndex,int? pageSize,string BillCode,DateTime? BillStartDate, DateTime?BillEndDate,DateTime? PosStartTime,DateTime? PosEndTime,string BTypeID,string IsDraft,string Red,DateTime? CreateStartTime,DateTime? CreateEndTime,string Summary="",string Description="",string SortingWay="")
        {
            // The action always returns this object. Any exception in the try block is caught
            // below, so callers check Success instead of seeing an HTTP error.
            ResultMsg result = new ResultMsg();

            try
            {
                // Missing paging values default to page 1 with 50 rows. For example,
                // pageIndex=null and pageSize=20 gives page 1 of 20 rows. Neither value is
                // range-checked before it reaches ToPageList.
                int page = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                int perPage = pageSize == null ? 50 : Convert.ToInt32(pageSize);

                // The arrays start empty so the lambdas below always have something to capture.
                // They are only consulted when the matching string is non-empty, because WhereIF
                // skips the clause otherwise.
                string[] BillCodes = new string[] { };
                string[] BTypeIds = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };

                if (!string.IsNullOrEmpty(BillCode))
                {
                    // Split does no trimming. "A01,A02" gives ["A01","A02"], but "A01, A02" keeps
                    // the leading space in the second entry, which then matches only a code stored
                    // with that space.
                    BillCodes = BillCode.Split(',');       
                }
                if(!string.IsNullOrEmpty(BTypeID))
                {
                    // The business type column is compared as text through ToString, so "3,7"
                    // selects bills whose type renders as "3" or "7". IsDraft and Red below are
                    // matched the same way.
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
                // The raw sort text passes through toolPublic.GetOrderWay, and whatever it returns
                // goes straight into OrderBy on the projected rows.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // Inner joins leave out any bill whose department, handling employee, creator,
                // business type or warehouse has no matching row. Only the posting employee (e3)
                // is a left join, so bills without a matching PosElyID still appear with empty
                // Ely3 fields. SqlWith.NoLock reads without shared locks, so rows from uncommitted
                // transactions can show up.
                var list =sqlContext.db.Queryable<PchBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, BtypeModel, WhsModel>(
                                    (pb, dm, e1, e2, e3, bm, wm) => new JoinQueryInfos(
                                        JoinType.Inner, pb.DeptID == dm.DeptID,
                                        JoinType.Inner, pb.ElyID == e1.ElyID,
                                        JoinType.Inner, pb.Creator == e2.ElyID,
                                        JoinType.Left,pb.PosElyID == e3.ElyID,
                                        JoinType.Inner,pb.BTypeID==bm.BTypeID,
                                        JoinType.Inner,pb.WhsID == wm.WhsID ))
                                                    .With(SqlWith.NoLock)
                                                    .WhereIF(!string.IsNullOrEmpty(BillCode), pb => BillCodes.Contains(pb.BillCode))
                                                    .WhereIF(BillStartDate != null && BillEndDate == null, pb => (pb.BillDate >= BillStartDate))
                                                    .WhereIF(BillStartDate == null && BillEndDate != null, pb => (pb.BillDate <= BillEndDate))
                                                    .WhereIF(BillStartDate != null && BillEndDate != null, pb => (SqlFunc.Between(pb.BillDate,BillStartDate,BillEndDate)))
                                                    .WhereIF(PosStartTime != null && PosEndTime == null, pb => (pb.PosTime >= PosStartTime))
                                                    .WhereIF(PosStartTime == null && PosEndTime != null, pb => (pb.PosTime <= PosEndTime))
                                                    .WhereIF(PosStartTime != null && PosEndTime != null, pb => (SqlFunc.Between(pb.PosTime, PosStartTime, PosEndTime)))
                                                    .WhereIF(!string.IsNullOrEmpty(BTypeID), pb => (BTypeIds.Contains(pb.BTypeID.ToString())))
                                                    .WhereIF(!string.IsNullOrEmpty(IsDraft), pb => (IsDrafts.Contains(pb.IsDraft.ToString())))
                                                    .WhereIF(!string.IsNullOrEmpty(Red), pb => (Reds.Contains(pb.Red.ToString())))
                                                    .WhereIF(!string.IsNullOrEmpty(Summary), pb => (pb.Summary.Contains(Summary)))
                                                    .WhereIF(!string.IsNullOrEmpty(Description), pb => (pb.Description.Contains(Description)))
                                                    .WhereIF(CreateStartTime != null && CreateEndTime == null, pb => (pb.CreateTime >= CreateStartTime))
                                                    .WhereIF(CreateStartTime == null && CreateEndTime != null, pb => (pb.CreateTime <= CreateEndTime))
                                                    .WhereIF(CreateStartTime != null && CreateEndTime != null, pb => (SqlFunc.Between(pb.CreateTime, CreateStartTime, CreateEndTime)))
                                                    .Select<object>((pb, dm, e1, e2,e3,bm,wm) => new
                                                     {
                                                         BillNo = pb.BillNo,
                                                         BillCode = pb.BillCode,
                                                         BillDate = pb.BillDate,
                                                         DlvDate = pb.DlvDate,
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
                                                         BillQty = pb.BillQty,
                                                         BTDTotal = pb.BTDTotal,
                                                         Total = pb.Total,
                                                         Privilege = pb.Privilege,
                                                         PayRecTotal = pb.PayRecTotal,
                                                         Ely2ID = e2.ElyID,
                                                         Ely2Code = e2.ElyCode,
                                                         Ely2Name = e2.ElyName,
                                                         Ely3ID=e3.ElyID,
                                                         Ely3Code=e3.ElyCode,
                                                         Ely3Name=e3.ElyName,
                                                         CreateTime=pb.CreateTime,
                                                         PosTime=pb.PosTime,
                                                         Summary=pb.Summary,
                                                         Description=pb.Description,
                                                         Red=pb.Red,
                                                         IsInvoice=pb.IsInvoice,
                                                         AuditStatus=pb.AuditStatus,
                                                         BeforeAPTotal=pb.BeforeAPTotal,
                                                         IsDraft=pb.IsDraft
                                                     }).OrderBy(SortingWay).ToPageList(page, perPage);

                // Details are fetched one bill at a time after the page query. A full page of 50
                // bills therefore runs 50 further GetDetails calls.
                foreach (dynamic item in list)
                {
                    // BillNo, taken from the projection above, is the key handed to GetDetails.
                    // Its result is stored on the row as Detail.
                    item.Detail = GetDetails(item.BillNo);
                }

                // Success is set only after the query and every detail lookup have finished
                // without throwing.
                result.Success = true;
                result.Data = list;
                result.Message = "查询成功";
            }
            catch (Exception e)
            {
                // A failure anywhere, whether in the main query, sorting or any GetDetails call,
                // discards all rows gathered so far.
                result.Success = false;
                // On failure Data holds an empty string, not an empty list, so callers must check
                // Success before treating Data as rows.
                result.Data = "";
                // The exception's own message is passed back to the caller unchanged.
                result.Message = e.Message;
            }

            return result;
        }
        #endregion
    }
}
