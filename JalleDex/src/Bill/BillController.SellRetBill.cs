/*
 * Answers a paged search for sales return bills. Each optional filter is applied only when
 * supplied, and comma-separated arguments become lists to match against. One query joins each bill
 * to its department, three employee roles (salesperson, creator, poster), trading partner and
 * warehouse, then projects a flat dynamic row. After paging, each row gets its detail lines
 * attached through GetRetDetails. Any exception is caught and returned in the ResultMsg with
 * Success false, rather than being thrown to the caller.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Net.Http;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using Newtonsoft.Json;
using JalleDex.Model.Token;
using JalleDex.Log;
using SqlSugar;
using Newtonsoft.Json.Linq;

namespace JalleDex.Controllers.Bill
{
    /// <summary>
    /// 单据管理
    /// </summary>
    public partial class BillController : MasterController
    {

        #region 销售退货单查询
        /// <summary>
        /// 销售退货单查询
        /// </summary>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页大小</param>
        /// <param name="BillCode">单据编号（多个以英文逗号拼接）</param>
        /// <param name="BillStartDate">开始日期</param>
        /// <param name="BillEndDate">结束日期</param>
        /// <param name="PosStartTime">过账开始时间</param>
        /// <param name="PosEndTime">过账结束时间</param>
        /// <param name="BTypeID">往来单位编号</param>
        /// <param name="IsDraft">是否草稿（0：否；1：是；多个以英文逗号拼接）</param>
        /// <param name="Red">红字单据（0：否；1：是；多个以英文逗号拼接）</param>
        /// <param name="CreateStartTime">销售退货单创建开始时间</param>
        /// <param name="CreateEndTime">销售退货单创建结束时间</param>
        /// <param name="Summary">摘要</param>
        /// <param name="Description">备注</param>
        /// <param name="SortingWay">排序方式[FieldName] [ASC|DESC],[FieldName] [ASC|DESC]</param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetSellRetBill(int? pageIndex, int? pageSize, string BillCode, DateTime? BillStartDate, DateTime? BillEndDate,
           DateTime? PosStartTime, DateTime? PosEndTime, string BTypeID, string IsDraft, string Red, DateTime? CreateStartTime,
           DateTime? CreateEndTime, string Summary = "", string Description = "", string SortingWay = "")
        {
            // The same ResultMsg is filled by either the success path or the catch block, and is
            // returned at the end.
            ResultMsg returnResult = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行查询销售退货单");
                // Missing paging values default to page 1 with 50 rows; pageIndex=3, pageSize=20
                // would ask ToPageList for rows 41–60.
                int _pageIndex = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                int _pageSize = pageSize == null ? 50 : Convert.ToInt32(pageSize);
                // The caller's sort text is passed through toolPublic.GetOrderWay, and its result
                // is what OrderBy receives below.
                SortingWay = toolPublic.GetOrderWay(SortingWay);

                // These arrays start empty so each variable is assigned even when its filter is
                // absent; the matching WhereIF conditions below test the same strings, so the
                // arrays are only used after being filled.
                string[] BillCodes = new string[] { };
                string[] BTypeIds = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };

                if (!string.IsNullOrEmpty(BillCode))
                {
                    // Values are split on commas without trimming, so "A,B" gives ["A","B"], but
                    // "A, B" gives " B", which must match a stored code exactly.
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
                // Inner joins drop any bill with no matching department, salesperson, creator,
                // trading partner or warehouse row. Only the poster join is left, so bills without
                // a matching poster still appear, with null poster fields. Each date range works
                // the same way: a start alone gives >=, an end alone gives <=, and both give
                // Between, which includes both ends. BTypeID, IsDraft and Red compare the column's
                // ToString against the split lists, so Red="0,1" matches either value. Summary and
                // Description do substring matching. WITH(NOLOCK) is attached as a SQL Server
                // table hint.
                var list = sqlContext.db.Queryable<SellRetBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, BtypeModel, WhsModel>((srb, dm, em1, em2, em3, bm, wm) => new JoinQueryInfos(
                        JoinType.Inner, srb.DeptID == dm.DeptID,
                        JoinType.Inner, srb.ElyID == em1.ElyID,
                        JoinType.Inner, srb.Creator == em2.ElyID,
                        JoinType.Left, srb.PosElyID == em3.ElyID,
                        JoinType.Inner, srb.BTypeID == bm.BTypeID,
                        JoinType.Inner,srb.WhsID==wm.WhsID
                    ))
                    .With("WITH(NOLOCK) ")
                    .WhereIF(!string.IsNullOrEmpty(BillCode), srb => BillCodes.Contains(srb.BillCode))
                    .WhereIF(BillStartDate != null && BillEndDate == null, srb => srb.BillDate >= BillStartDate)
                    .WhereIF(BillStartDate == null && BillEndDate != null, srb => srb.BillDate <= BillEndDate)
                    .WhereIF(BillStartDate != null && BillEndDate != null, srb => SqlFunc.Between(srb.BillDate, BillStartDate, BillEndDate))
                    .WhereIF(PosStartTime != null && PosEndTime == null, srb => srb.PosTime >= PosStartTime)
                    .WhereIF(PosStartTime == null && PosEndTime != null, srb => srb.PosTime <= PosEndTime)
                    .WhereIF(PosStartTime != null && PosEndTime != null, srb => SqlFunc.Between(srb.PosTime, PosStartTime, PosEndTime))
                    .WhereIF(!string.IsNullOrEmpty(BTypeID), srb => BTypeIds.Contains(srb.BTypeID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(IsDraft), srb => IsDrafts.Contains(srb.IsDraft.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Red), srb => Reds.Contains(srb.Red.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Summary), srb => srb.Summary.Contains(Summary))
                    .WhereIF(!string.IsNullOrEmpty(Description), srb => srb.Description.Contains(Description))
                    .WhereIF(CreateStartTime != null && CreateEndTime == null, srb => srb.CreateTime >= CreateStartTime)
                    .WhereIF(CreateStartTime == null && CreateEndTime != null, srb => srb.CreateTime <= CreateEndTime)
                    .WhereIF(CreateStartTime != null && CreateEndTime != null, srb => SqlFunc.Between(srb.CreateTime, CreateStartTime, CreateEndTime))
                    .Select<dynamic>((srb, dm, em1, em2, em3, bm, wm) => new
                    {
                        BillNo = srb.BillNo,//单据Id
                        BillCode = srb.BillCode,//单据编号
                        BillDate = srb.BillDate,//单据日期
                        DlvDate = srb.DlvDate,//交货日期
                        BTypeID = bm.BTypeID,//往来单位Id
                        BTypeCode = bm.BTypeCode,//往来单位编号
                        BTypeName = bm.BTypeName,//往来单位名称
                        DeptID = dm.DeptID,//部门Id
                        DeptCode = dm.DeptCode,//部门编码
                        DeptName = dm.DeptName,//部门名称
                        ElyID1 = em1.ElyID,//业务员Id
                        ElyCode1 = em1.ElyCode,//业务员编码
                        ElyName1 = em1.ElyName,//业务员名称
                        WhsID=wm.WhsID,//仓库Id
                        WhsNO=wm.WhsNO,//仓库编号
                        WhsName=wm.WhsName,//仓库名称
                        BillQty = srb.BillQty,//件数合计
                        BTDTotal = srb.BTDTotal,//毛利合计(未税)
                        Total = srb.Total,//合计金额
                        Privilege = srb.Privilege,//优待金额
                        PayRecTotal = srb.PayRecTotal,//实付金额
                        ElyID2 = em2.ElyID,//创建人Id
                        ElyCode2 = em2.ElyCode,//创建人编码
                        ElyName2 = em2.ElyName,//创建人名称
                        ElyID3 = em3.ElyID,//过账人Id
                        ElyCode3 = em3.ElyCode,//过账人编码
                        ElyName3 = em3.ElyName,//过账人名称
                        CreateTime = srb.CreateTime,//创建时间
                        PosTime = srb.PosTime,//过账时间
                        Summary = srb.Summary,//摘要
                        Description = srb.Description,//备注
                        Red = srb.Red,//红字单据
                        IsInvoice = srb.IsInvoice,//发票是否打印
                        AuditStatus = srb.AuditStatus,//审核状态
                        BeforeARTotal = srb.BeforeARTotal,//前期挂账金额
                    }).OrderBy(SortingWay).ToPageList(_pageIndex, _pageSize);
                // Rows are dynamic, so Detail is added to each one at runtime. GetRetDetails runs
                // once per returned bill with that bill's BillNo, which means a full page of 50
                // makes 50 extra calls.
                foreach (var item in list)
                {
                    item.Detail = GetRetDetails(item.BillNo);
                }
                // Success is set only after every row has its details. If any GetRetDetails call
                // throws, control goes to the catch block and no partial list is returned.
                returnResult.Success = true;
                returnResult.Data = list;
                returnResult.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功");
            }
            catch (Exception ex)
            {
                // On failure Data is an empty string rather than a list, so callers must check
                // Success before reading Data; the exception text becomes the message.
                returnResult.Success = false;
                returnResult.Data = "";
                returnResult.Message = ex.Message;
            }
            return returnResult;
        }
        #endregion
    }
}
