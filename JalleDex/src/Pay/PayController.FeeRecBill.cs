/*
 * Serves a paged search over other income bills of bill types 403, 404 and 405, and returns each
 * bill with its detail lines. GetFeeRecBill turns optional query parameters into SqlSugar filters
 * and joins each bill to its department, three employee rows, partner, finance account and bill
 * type. It then reads one page. For every row on that page it calls GetFeeRecDetails, which runs a
 * separate query, so a page of 50 bills costs 51 queries. Any failure, including one raised while
 * loading details, comes back as a ResultMsg with Success false and the exception message instead
 * of being thrown.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.PD.PayBill;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace JalleDex.Controllers.Pay
{
    /// <summary>
    /// 付款管理控制器类
    /// </summary>
    public partial class PayController: MasterController
    {
        /// <summary>
        /// 查询其他收入单
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillStartDate"></param>
        /// <param name="BillEndDate"></param>
        /// <param name="PosStartTime"></param>
        /// <param name="PosEndTime"></param>
        /// <param name="BTypeID"></param>
        /// <param name="IsDraft"></param>
        /// <param name="Red"></param>
        /// <param name="CreateStartTime"></param>
        /// <param name="CreateEndTime"></param>
        /// <param name="Summary"></param>
        /// <param name="Description"></param>
        /// <param name="SortingWay"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetFeeRecBill(int? pageIndex, int? pageSize, string BillCode, DateTime? BillStartDate, DateTime? BillEndDate, DateTime? PosStartTime, DateTime? PosEndTime, string BTypeID, string IsDraft, string Red, DateTime? CreateStartTime, DateTime? CreateEndTime, string Summary = "", string Description = "", string SortingWay = "")
        {
            // Result is filled in on both the success and the failure path and returned at the
            // end, so callers get a ResultMsg rather than an exception.
            ResultMsg Result = new ResultMsg();

            try
            {
                // 获取排序方式
                SortingWay = toolPublic.GetOrderWay(SortingWay);

                // Missing paging values fall back to page 1 and 50 rows. Supplied values are used
                // unchanged, so zero or negative numbers go straight to ToPageList.
                int current_page_index = !pageIndex.HasValue ? 1 : Convert.ToInt32(pageIndex);
                int current_page_size = !pageSize.HasValue ? 50 : Convert.ToInt32(pageSize);

                // The filter arrays start empty and are filled only when the matching parameter is
                // non-empty. Each WhereIF below tests that same parameter, so an empty array never
                // becomes a filter.
                string[] BillCodes = { };
                string[] BTypeIds = { };
                string[] IsDrafts = { };
                string[] Reds = { };
                int[] BillTypeIds = { 403, 404, 405 }; // 固定查询403、404、405的三种其他收入单

                // Comma-separated input becomes a list match: BillCode "A01,A02" gives
                // ["A01","A02"]. Spaces are not trimmed, so "A01, A02" would look for " A02" and
                // miss it.
                if (!string.IsNullOrEmpty(BillCode))
                {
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

                LogHelper.Default.WriteInfo("开始执行查询其他收入单");

                // Inner joins drop bills whose department, handler, creator or bill type row is
                // missing. Left joins keep bills with no poster, partner or finance account and
                // leave those fields null; the projected BTypeID comes from the partner row, so it
                // is null too. For each date pair exactly one filter applies: start alone gives
                // >=, end alone gives <=, and both give an inclusive BETWEEN. BTypeID, IsDraft and
                // Red are compared as text, so inputs must match the column's string form.
                // MergeTable wraps the projection so SortingWay can order by projected names.
                var all_fee_rec_bill_list = sqlContext.db.Queryable<FeeRecBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, BtypeModel, FinanceModel, BillTypeModel>
                    ((frb, dm, e1, e2, e3, bm, fm, btm) => new JoinQueryInfos(
                   JoinType.Inner, frb.DeptID == dm.DeptID,
                   JoinType.Inner, frb.ElyID == e1.ElyID,
                   JoinType.Inner, frb.Creator == e2.ElyID,
                   JoinType.Left, frb.PosElyID == e3.ElyID,
                   JoinType.Left, frb.BTypeID == bm.BTypeID,
                   JoinType.Left, frb.FinanceID == fm.FinanceID,
                   JoinType.Inner, frb.BillTypeID == btm.BillTypeID
                   ))
                    .With("WITH(NOLOCK) ")
                    .Where(frb => BillTypeIds.Contains(frb.BillTypeID))
                    .WhereIF(!string.IsNullOrEmpty(BillCode), frb => BillCodes.Contains(frb.BillCode))
                    .WhereIF(BillStartDate.HasValue && !BillEndDate.HasValue, frb => frb.BillDate >= BillStartDate)
                    .WhereIF(!BillStartDate.HasValue && BillEndDate.HasValue, frb => frb.BillDate <= BillEndDate)
                    .WhereIF(BillStartDate.HasValue && BillEndDate.HasValue, frb => SqlFunc.Between(frb.BillDate, BillStartDate, BillEndDate))
                    .WhereIF(PosStartTime.HasValue && !PosEndTime.HasValue, frb => frb.PosTime >= PosStartTime)
                    .WhereIF(!PosStartTime.HasValue && PosEndTime.HasValue, frb => frb.PosTime <= PosEndTime)
                    .WhereIF(PosStartTime.HasValue && PosEndTime.HasValue, frb => SqlFunc.Between(frb.PosTime, PosStartTime, PosEndTime))
                    .WhereIF(!string.IsNullOrEmpty(BTypeID), frb => BTypeIds.Contains(frb.BTypeID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(IsDraft), frb => IsDrafts.Contains(frb.IsDraft.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Red), frb => Reds.Contains(frb.Red.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Summary), frb => frb.Summary.Contains(Summary))
                    .WhereIF(!string.IsNullOrEmpty(Description), frb => frb.Description.Contains(Description))
                    .WhereIF(CreateStartTime.HasValue && !CreateEndTime.HasValue, frb => frb.CreateTime >= CreateStartTime)
                    .WhereIF(!CreateStartTime.HasValue && CreateEndTime.HasValue, frb => frb.CreateTime <= CreateEndTime)
                    .WhereIF(CreateStartTime.HasValue && CreateEndTime.HasValue, frb => SqlFunc.Between(frb.CreateTime, CreateStartTime, CreateEndTime))
                    .Select<object>((frb, dm, e1, e2, e3, bm, fm, btm) => new
                    {
                        BillTypeID = frb.BillTypeID,
                        BillName = btm.BillName,
                        BillNo = frb.BillNo,
                        BillCode = frb.BillCode,
                        BillDate = frb.BillDate,
                        BTypeID = bm.BTypeID,
                        BTypeCode = bm.BTypeCode,
                        BTypeName = bm.BTypeName,
                        DeptID = dm.DeptID,
                        DeptCode = dm.DeptCode,
                        DeptName = dm.DeptName,
                        Ely1ID = e1.ElyID,
                        Ely1Code = e1.ElyCode,
                        Ely1Name = e1.ElyName,
                        Total = frb.Total,
                        PayRecTotal = frb.PayRecTotal,
                        FinanceID = frb.FinanceID,
                        FinanceNO = fm.FinanceNO,
                        FinanceName = fm.FinanceName,
                        Ely2ID = e2.ElyID,
                        Ely2Code = e2.ElyCode,
                        Ely2Name = e2.ElyName,
                        Ely3ID = e3.ElyID,
                        Ely3Code = e3.ElyCode,
                        Ely3Name = e3.ElyName,
                        CreateTime = frb.CreateTime,
                        PosTime = frb.PosTime,
                        Summary = frb.Summary,
                        Description = frb.Description,
                        Red = frb.Red,
                        IsDraft = frb.IsDraft,
                        AuditStatus = frb.AuditStatus,
                    }).MergeTable().OrderBy(SortingWay).ToPageList(current_page_index, current_page_size);

                // Each row of the page gets its detail lines attached as Detail, at one extra
                // query per row. An error here falls into the catch below and discards the whole
                // page.
                foreach (dynamic it in all_fee_rec_bill_list)
                {
                    it.Detail = GetFeeRecDetails(it.BillNo);
                }

                // Data is the page list, which is empty when no bill matches. No total row count
                // is returned alongside it.
                Result.Success = true;
                Result.Data = all_fee_rec_bill_list;
                Result.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功");
            }
            catch (Exception e)
            {
                // On failure Data is an empty string rather than a list, so clients must check
                // Success before reading Data.
                Result.Success = false;
                Result.Data = "";
                Result.Message = e.Message;
            }

            return Result;
        }

        /// <summary>
        /// 查询其他收入单明细
        /// </summary>
        /// <param name="billNo"></param>
        /// <returns></returns>
        public List<object> GetFeeRecDetails(long billNo)
        {
            // Reads every detail line of one bill, matched on BillNo. The inner join leaves out
            // lines whose FinanceID has no finance record, and a bill with no lines gives an empty
            // list. There is no try/catch here, so a database error reaches the caller.
            var all_fee_rec_details_list = sqlContext.db.Queryable<FeeRecDetailModel, FinanceModel>
                ( (frd, fm) => new JoinQueryInfos(
                    JoinType.Inner, frd.FinanceID == fm.FinanceID
                    ))
                .With("WITH(NOLOCK) ")
                .Where(frd => frd.BillNo == billNo)
                .Select<object>((frd, fm) => new
                {
                    DID = frd.DID, 
                    FinanceID = frd.FinanceID, 
                    Total = frd.Total, 
                    Remark = frd.Remark, 
                    FinanceNO = fm.FinanceNO, 
                    FinanceName = fm.FinanceName, 
                    Path = fm.Path, 
                    Lvl = fm.Lvl
                }).ToList();

            // Each element is an anonymous object that combines line fields with its finance
            // record's number, name, Path and Lvl. GetFeeRecBill stores this list in the bill's
            // Detail.
            return all_fee_rec_details_list;
        }
    }
}
