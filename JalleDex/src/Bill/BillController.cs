/*
 * Exposes three HTTP GET queries over bills, each returning its outcome wrapped in a ResultMsg
 * with Success, Data and Message. The first two pass the caller's filters to stored procedures
 * through the shared sqlContext, replacing missing values with defaults. GetSellBill instead
 * builds a SqlSugar join query from optional filters, reads one page, and then calls GetDetails
 * once for each bill on that page. In all three, any exception is caught and comes back as Success
 * false with the exception message, so callers must inspect Success rather than rely on the HTTP
 * status.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.Token;
using log4net;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace JalleDex.Controllers.Bill
{
    /// <summary>
    /// 单据
    /// </summary>
    [RoutePrefix("api/Bill")]
    public partial class BillController : MasterController
    {
        /// <summary>
        /// 草稿单据综合查询
        /// </summary> 
        [HttpGet]
        public ResultMsg GetQueryDraftBill(int? PageNo, int? PageSize, DateTime? BeginDate, DateTime? EndDate, string BillTypeID, string BTypeID, string DeptID, string ElyID, string CreatorID, string WhsID, string InWhsID, string OutWhsID, string FinanceID, string BillCode, int? BillCodeMatch, string FullName, int? FullNameMatch, string UserCode, int? UserCodeMatch, string LogistBillNo, int? LogistBillNoMatch, string Summary, int? SummaryMatch, string Description, int? DescriptionMatch, string AuditStatus, int? OrderType1, int? OrderSeq1, int? UserID)
        {
            // One result object is filled on every path, including the early validation return and
            // the catch block.
            ResultMsg u = new ResultMsg();
            try
            {
                // UserID is the only required argument, and this check runs before any database
                // work. A caller that omits it gets Success false with empty-string Data rather
                // than a null or a table.
                if (!UserID.HasValue)
                {
                    u.Success = false;
                    u.Data = "";
                    u.Message = "查询参数必须传入操作员ID";
                    return u;
                }
                // Every optional argument is replaced before the stored procedure runs. Paging
                // defaults to page 1 of 50 rows, the date range to ToolHelper.GetStartTime()
                // through now, and strings to "". Match flags and OrderType1 default to 0 and
                // OrderSeq1 to 2. For example, a call with only UserID=7 sends PageNo 1, PageSize
                // 50, empty text filters and OrderSeq1 2. The parameter names in this anonymous
                // object must match those the procedure declares.
                DataTable dt = sqlContext.db.Ado.UseStoredProcedure().GetDataTable("UP_OT_QueryDraftBill", new
                { PageNo = PageNo == null ? 1 : PageNo , PageSize = PageSize == null ? 50 : PageSize , BeginDate = BeginDate == null ? ToolHelper.GetStartTime() : BeginDate, 
                    EndDate = EndDate == null ? DateTime.Now : EndDate , BillTypeID = string.IsNullOrEmpty(BillTypeID) ? "": BillTypeID 
                    , BTypeID = string.IsNullOrEmpty(BTypeID)?"":BTypeID , DeptID=string.IsNullOrEmpty(DeptID)?"":DeptID , ElyID=string.IsNullOrEmpty(ElyID)?"":ElyID,
                    CreatorID = string.IsNullOrEmpty(CreatorID) ? "" : CreatorID, WhsID = string.IsNullOrEmpty(WhsID) ? "" : WhsID,
                    InWhsID = string.IsNullOrEmpty(InWhsID) ? "" : InWhsID, OutWhsID = string.IsNullOrEmpty(OutWhsID) ? "" : OutWhsID,
                    FinanceID = string.IsNullOrEmpty(FinanceID) ? "" : FinanceID, BillCode = string.IsNullOrEmpty(BillCode) ? "" : BillCode, BillCodeMatch = BillCodeMatch == null ? 0 : BillCodeMatch, 
                    FullName = string.IsNullOrEmpty(FullName) ? "" : FullName, FullNameMatch = FullNameMatch == null ? 0 : FullNameMatch,
                    UserCode = string.IsNullOrEmpty(UserCode) ? "" : UserCode, UserCodeMatch = UserCodeMatch == null ? 0 : UserCodeMatch,
                    LogistBillNo = string.IsNullOrEmpty(LogistBillNo) ? "" : LogistBillNo, LogistBillNoMatch = LogistBillNoMatch == null ? 0 : LogistBillNoMatch,
                    Summary = string.IsNullOrEmpty(Summary) ? "" : Summary, SummaryMatch = SummaryMatch == null ? 0 : SummaryMatch,
                    Description = string.IsNullOrEmpty(Description) ? "" : Description, DescriptionMatch = DescriptionMatch == null ? 0 : DescriptionMatch,
                    AuditStatus = string.IsNullOrEmpty(AuditStatus) ? "" : AuditStatus, OrderType1 = OrderType1 == null ? 0 : OrderType1, 
                    OrderSeq1 = OrderSeq1 == null ? 2 : OrderSeq1, UserID = UserID == null ? 0 : UserID
                }
                );
                // Data holds the procedure's DataTable exactly as returned, so its columns and
                // paging are decided by the procedure, not by this method.
                u.Success = true;
                u.Data = dt;
                u.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // Database and parameter errors end up here. The exception text goes straight into
                // Message, and Data is set to "" so that it is never null.
                u.Success = false;
                u.Data = "";
                u.Message = ex.Message;
            }
            return u;
        }
        /// <summary>
        /// 货单综合查询（已过账）
        /// </summary>
        [HttpGet]
        public ResultMsg GetQueryPostBill(int? PageNo, int? PageSize, DateTime? BeginDate, DateTime? EndDate, string BillTypeID, string BTypeID, string DeptID, string ElyID, string OperatorID, string WhsID, string InWhsID, string OutWhsID, string FinanceID, string BillCode, int? BillCodeMatch, string FullName, int? FullNameMatch, string UserCode, int? UserCodeMatch, string LogistBillNo, int? LogistBillNoMatch, string Summary, int? SummaryMatch, string Description, int? DescriptionMatch, int? UserID)
        {
            // This mirrors GetQueryDraftBill, but it filters on OperatorID instead of CreatorID
            // and has no AuditStatus argument.
            ResultMsg u = new ResultMsg();
            try
            {
                // The same UserID requirement applies here, with the same failure shape.
                if (!UserID.HasValue)
                {
                    u.Success = false;
                    u.Data = "";
                    u.Message = "查询参数必须传入操作员ID";
                    return u;
                }
                // Besides the caller's filters, several arguments are fixed: PostLevel 0,
                // OrderType1 2, LogtTypeID 0, TotalCount 0 and OrderSeq1 "BillDate DESC". Callers
                // therefore cannot change the sort here, and the paging and date defaults match
                // those of the draft query.
                DataTable dt = sqlContext.db.Ado.UseStoredProcedure().GetDataTable("UP_OT_QueryPostBill", new
                {
                    PageNo = PageNo == null ? 1 : PageNo,
                    PageSize = PageSize == null ? 50 : PageSize,
                    PostLevel = 0,
                    BeginDate = BeginDate == null ? ToolHelper.GetStartTime() : BeginDate,
                    EndDate = EndDate == null ? DateTime.Now : EndDate,
                    BillTypeID = string.IsNullOrEmpty(BillTypeID) ? "" : BillTypeID
                    ,
                    BTypeID = string.IsNullOrEmpty(BTypeID) ? "" : BTypeID
                    ,
                    DeptID = string.IsNullOrEmpty(DeptID) ? "" : DeptID
                    ,
                    ElyID = string.IsNullOrEmpty(ElyID) ? "" : ElyID
                    ,
                    OperatorID = string.IsNullOrEmpty(OperatorID) ? "" : OperatorID
                    ,
                    WhsID = string.IsNullOrEmpty(WhsID) ? "" : WhsID
                    ,
                    InWhsID = string.IsNullOrEmpty(InWhsID) ? "" : InWhsID
                    ,
                    OutWhsID = string.IsNullOrEmpty(OutWhsID) ? "" : OutWhsID
                    ,
                    FinanceID = string.IsNullOrEmpty(FinanceID) ? "" : FinanceID
                    ,
                    BillCode = string.IsNullOrEmpty(BillCode) ? "" : BillCode
                    ,
                    BillCodeMatch = BillCodeMatch == null ? 0 : BillCodeMatch
                    ,
                    FullName = string.IsNullOrEmpty(FullName) ? "" : FullName
                    ,
                    FullNameMatch = FullNameMatch == null ? 0 : FullNameMatch
                    ,
                    UserCode = string.IsNullOrEmpty(UserCode) ? "" : UserCode
                    ,
                    UserCodeMatch = UserCodeMatch == null ? 0 : UserCodeMatch
                    ,
                    LogistBillNo = string.IsNullOrEmpty(LogistBillNo) ? "" : LogistBillNo
                    ,
                    LogistBillNoMatch = LogistBillNoMatch == null ? 0 : LogistBillNoMatch
                    ,
                    Summary = string.IsNullOrEmpty(Summary) ? "" : Summary
                    ,
                    SummaryMatch = SummaryMatch == null ? 0 : SummaryMatch
                    ,
                    Description = string.IsNullOrEmpty(Description) ? "" : Description
                    ,
                    DescriptionMatch = DescriptionMatch == null ? 0 : DescriptionMatch,
                    OrderType1 =2, LogtTypeID =0, UserID = UserID == null ? 0 : UserID, TotalCount = 0, OrderSeq1 = "BillDate DESC"
                }
                );
                // As in the draft query, the table is passed through unchanged.
                u.Success = true;
                u.Data = dt;
                u.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // Errors are reported the same way as in GetQueryDraftBill.
                u.Success = false;
                u.Data = "";
                u.Message = ex.Message;
            }
            return u;
        }
        /// <summary>
        /// 销售出库综合查询
        /// </summary>
        [HttpGet]
        public ResultMsg GetSellBill(int? pageIndex,
                                     int? pageSize,
                                     string BillCode,  ////字符串可提供多个以逗号分隔
                                     DateTime? BillStartDate,
                                     DateTime? BillEndDate,
                                     DateTime? PosStartTime,
                                     DateTime? PosEndTime,
                                     string BTypeID,  ////字符串可提供多个以逗号分隔
                                     string IsDraft,  ////字符串可提供多个以逗号分隔
                                     string Red,  ////字符串可提供多个以逗号分隔
                                     DateTime? CreateStartTime, DateTime? CreateEndTime,
                                     string Summary="",string Description="",string SortingWay = "")
        {
            // Unlike the two methods above, this one has no required argument; with no filters at
            // all it returns the first page of every matching bill.
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行销售出库单查询");
                // Missing paging values default to page 1 with 50 rows per page.
                int PageIndex = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                int PageSize = pageSize == null ? 50 : Convert.ToInt32(pageSize);
                // These empty arrays are placeholders. Each list filter below is applied only when
                // its source string is non-empty, so an empty array never reaches a Contains test.
                string[] BillCodes = new string[0] { };
                string[] BTypeIds = new string[0] { };
                string[] IsDrafts = new string[0] { };
                string[] Reds = new string[0] { };
                // Splitting on a comma does not trim the parts, so "A1, A2" produces "A1" and "
                // A2", and the second value only matches a bill code that starts with a space.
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
                // The sort text comes from toolPublic.GetOrderWay and is passed to OrderBy as raw
                // text, so what it returns has to be a valid ORDER BY expression for this join.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // Inner joins drop any bill whose department, salesperson, creator, business unit
                // or warehouse row is missing. PosElyID is left-joined, so bills without that
                // employee are kept and their Ely3 fields come back null. The WITH(NOLOCK) hint
                // lets the read see uncommitted rows. For each date pair, exactly one of its three
                // WhereIF calls applies: start only gives >=, end only gives <=, and both give a
                // Between. When neither is given, that date does not filter at all. The numeric
                // BTypeID, IsDraft and Red columns are compared as strings against the split
                // lists.
                List<dynamic> list = sqlContext.db.Queryable<
                    SellBillModel,
                    Model.BD.BD_BasicData.DeptModel,
                    Model.BD.BD_BasicData.EmployeeModel,
                    Model.BD.BD_BasicData.EmployeeModel,
                    Model.BD.BD_BasicData.EmployeeModel,
                    Model.BD.BD_BasicData.BtypeModel,
                    Model.BD.BD_Whs.WhsModel
                    >((sb, dm, e1, e2, e3, bm, wm) => new JoinQueryInfos(
                        JoinType.Inner, sb.DeptID == dm.DeptID,
                        JoinType.Inner, sb.ElyID == e1.ElyID,
                        JoinType.Inner, sb.Creator == e2.ElyID,
                        JoinType.Left, sb.PosElyID == e3.ElyID,
                        JoinType.Inner, sb.BTypeID == bm.BTypeID,
                        JoinType.Inner,sb.WhsID==wm.WhsID
                    )).With("WITH(NOLOCK) ").WhereIF(!string.IsNullOrEmpty(BillCode), sb => BillCodes.Contains(sb.BillCode))
                    .WhereIF(BillStartDate.HasValue && !BillEndDate.HasValue, sb => sb.BillDate >= BillStartDate)
                    .WhereIF(!BillStartDate.HasValue && BillEndDate.HasValue, sb => sb.BillDate <= BillEndDate)
                    .WhereIF(BillStartDate.HasValue && BillEndDate.HasValue, sb => SqlSugar.SqlFunc.Between(sb.BillDate, BillStartDate, BillEndDate))
                    .WhereIF(PosStartTime.HasValue && !PosEndTime.HasValue, sb => sb.PosTime >= PosStartTime)
                    .WhereIF(!PosStartTime.HasValue && PosEndTime.HasValue, sb => sb.PosTime <= PosEndTime)
                    .WhereIF(PosStartTime.HasValue && PosEndTime.HasValue, sb => SqlSugar.SqlFunc.Between(sb.PosTime, PosStartTime, PosEndTime))
                    .WhereIF(!string.IsNullOrEmpty(BTypeID), sb => BTypeIds.Contains(sb.BTypeID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(IsDraft), sb => IsDrafts.Contains(sb.IsDraft.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Red), sb => Reds.Contains(sb.Red.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Summary), sb => sb.Summary.Contains(Summary))
                    .WhereIF(!string.IsNullOrEmpty(Description), sb => sb.Description.Contains(Description))
                    .WhereIF(CreateStartTime.HasValue && !CreateEndTime.HasValue, sb => sb.CreateTime >= CreateStartTime)
                    .WhereIF(!CreateStartTime.HasValue && CreateEndTime.HasValue, sb => sb.CreateTime <= CreateEndTime)
                    .WhereIF(CreateStartTime.HasValue && CreateEndTime.HasValue, sb => SqlSugar.SqlFunc.Between(sb.CreateTime, CreateStartTime, CreateEndTime))
                    .Select<dynamic>(
                    (sb, dm, e1, e2, e3, bm,wm) => new
                    {
                        sb.BillNo,
                        sb.BillCode,
                        sb.BillDate,
                        sb.DlvDate,
                        bm.BTypeID,
                        bm.BTypeCode,
                        bm.BTypeName,
                        dm.DeptID,
                        dm.DeptCode,
                        dm.DeptName,
                        Ely1ID=e1.ElyID,
                        Ely1Code=e1.ElyCode,
                        Ely1Name=e1.ElyName,
                        wm.WhsID,wm.WhsNO,wm.WhsName,
                        sb.BillQty,
                        sb.BTDTotal,
                        sb.Total,
                        sb.Privilege,
                        sb.PayRecTotal,
                        Ely2ID = e2.ElyID,
                        Ely2Code = e2.ElyCode,
                        Ely2Name = e2.ElyName,
                        Ely3ID = e3.ElyID,
                        Ely3Code = e3.ElyCode,
                        Ely3Name = e3.ElyName,
                        sb.CreateTime,
                        sb.PosTime,
                        sb.Summary,
                        sb.Description,
                        sb.Red,
                        sb.IsInvoice,
                        sb.AuditStatus,
                        sb.BeforeARTotal,
                        sb.LogistBillNo
                    }).OrderBy(SortingWay).ToPageList(PageIndex, PageSize);
                // The loop makes one GetDetails call for each row on the page, so a page of 50
                // bills costs 50 extra lookups after the main query. The Detail member is added to
                // each dynamic row, keyed by its BillNo.
                foreach (var item in list)
                {

                    item.Detail = GetDetails(item.BillNo);
                }
                // Data is the list of dynamic rows with their details attached, not a DataTable as
                // in the stored-procedure queries.
                result.Success = true;
                result.Data = list;
                result.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功;");
            }
            catch (Exception ex)
            {
                // Unlike the success path, this path writes no log entry; the failure shows up
                // only in the returned Message.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
