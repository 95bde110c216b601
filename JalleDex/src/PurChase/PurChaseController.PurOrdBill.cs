/*
 * Serves purchase-order queries: a GET endpoint filters, sorts and pages order headers, and a
 * helper loads the detail lines for each header. Both methods read through the shared
 * sqlContext.db context. GetPurOrdBill builds one joined header query and runs it once. It then
 * calls GetPurOrdDetails once for each row on the page, so a full page of 50 headers costs 51
 * queries. Results and any exception are returned in a ResultMsg rather than thrown.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using SqlSugar;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Collections.Generic;

namespace JalleDex.Controllers.PurChase
{
    /// <summary>
    /// 采购控制器
    /// </summary>
    public partial class PurChaseController : MasterController
    {
        #region 获取采购订单信息列表
        /// <summary>
        /// 获取采购订单信息列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillStartDate"></param>
        /// <param name="BillEndDate"></param>
        /// <param name="CreateStartTime"></param>
        /// <param name="CreateEndTime"></param>
        /// <param name="BTypeID"></param>
        /// <param name="IsDraft"></param>
        /// <param name="StopTag"></param>
        /// <param name="Summary"></param>
        /// <param name="Description"></param>
        /// <param name="SortingWay"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetPurOrdBill(int? pageIndex, int? pageSize, string BillCode, DateTime? BillStartDate, DateTime? BillEndDate, DateTime? CreateStartTime, DateTime? CreateEndTime, string BTypeID, string IsDraft, string StopTag, string Summary = "", string Description = "", string SortingWay = "")
        {
            // The same ResultMsg is filled on both the success and the failure path, so the caller
            // always receives one.
            ResultMsg resultMsg = new ResultMsg();
            try
            {
                // Empty arrays keep the query lambdas from capturing null, but each list filter is
                // applied only when its source string is non-empty.
                string[] BillCodes = new string[] { };
                string[] BTypeIds = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] StopTags = new string[] { };

                // A comma list such as "A01,A02" becomes ["A01","A02"] and is matched by Contains,
                // which acts as a set-membership test in SQL. Entries are not trimmed, so "A01,
                // A02" yields " A02".
                if (!string.IsNullOrEmpty(BillCode)) { BillCodes = BillCode.Split(',') as string[]; }
                if (!string.IsNullOrEmpty(BTypeID)) { BTypeIds = BTypeID.Split(',') as string[]; }
                if (!string.IsNullOrEmpty(IsDraft)) { IsDrafts = IsDraft.Split(',') as string[]; }
                if (!string.IsNullOrEmpty(StopTag)) { StopTags = StopTag.Split(',') as string[]; }

                //设置页码及页大小
                var PageIndex = !pageIndex.HasValue ? 1 : Convert.ToInt32(pageIndex);

                // Missing paging values default to page 1 and 50 rows. A supplied value, even 0 or
                // negative, is passed through unchanged.
                var PageSize = !pageSize.HasValue ? 50 : Convert.ToInt32(pageSize);

                // Whatever GetOrderWay returns replaces SortingWay and is passed as the raw
                // OrderBy text at the end of the query.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                var db = sqlContext.db;
                // All joins are left joins, so an order with no matching department, employee,
                // BType or warehouse still appears, with nulls in those columns. EmployeeModel is
                // joined twice: em1 on ElyID and em2 on Creator. Each date range picks exactly one
                // of three branches: start only means >= start, end only means <= end, and both
                // means an inclusive Between. BTypeID, IsDraft and StopTag are compared as text
                // through ToString so they can match the split string lists. Summary and
                // Description use substring matching. NoLock reads without shared locks, so
                // uncommitted rows can be returned. With PageIndex 2 and PageSize 50, ToPageList
                // returns rows 51–100 in sorted order.
                var data = db.Queryable<PchOrdBillModel, DeptModel, EmployeeModel, EmployeeModel, BtypeModel, WhsModel>((pbm, dm, em1, em2, bm, wm) => new JoinQueryInfos(
                    JoinType.Left, pbm.DeptID == dm.DeptID,
                    JoinType.Left, pbm.ElyID == em1.ElyID,
                     JoinType.Left, pbm.Creator == em2.ElyID,
                    JoinType.Left, pbm.BTypeID == bm.BTypeID,
                    JoinType.Left, pbm.WhsID == wm.WhsID
                    )).With(SqlWith.NoLock)
                    .WhereIF(!string.IsNullOrEmpty(BillCode), pbm => BillCodes.Contains(pbm.BillCode))
                    .WhereIF((BillStartDate.HasValue && !BillEndDate.HasValue), pbm => pbm.BillDate >= BillStartDate)
                    .WhereIF((!BillStartDate.HasValue && BillEndDate.HasValue), pbm => pbm.BillDate <= BillEndDate)
                    .WhereIF((BillStartDate.HasValue && BillEndDate.HasValue), pbm => SqlFunc.Between(pbm.BillDate, BillStartDate, BillEndDate))
                    .WhereIF((CreateStartTime.HasValue && !CreateEndTime.HasValue), pbm => pbm.CreateTime >= CreateStartTime)
                    .WhereIF((!CreateStartTime.HasValue && CreateEndTime.HasValue), pbm => pbm.CreateTime <= CreateEndTime)
                    .WhereIF((CreateStartTime.HasValue && CreateEndTime.HasValue), pbm => SqlFunc.Between(pbm.CreateTime, CreateStartTime, CreateEndTime))
                    .WhereIF(!string.IsNullOrEmpty(BTypeID), pbm => BTypeIds.Contains(pbm.BTypeID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(IsDraft), pbm => IsDrafts.Contains(pbm.IsDraft.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(StopTag), pbm => StopTags.Contains(pbm.StopTag.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Summary), pbm => pbm.Summary.Contains(Summary))
                    .WhereIF(!string.IsNullOrEmpty(Description), pbm => pbm.Description.Contains(Description))
                    .Select<object>((pbm, dm, em1, em2, bm, wm) => new
                    {
                       BillNo=pbm.BillNo,
                       BillCode=pbm.BillCode,
                       BillDate=pbm.BillDate,
                       DlvDate=pbm.DlvDate,
                       BTypeID=bm.BTypeID,
                       BTypeCode=bm.BTypeCode,
                       BTypeName=bm.BTypeName,
                       DeptID=dm.DeptID,
                       DeptCode=dm.DeptCode,
                       DeptName=dm.DeptName,
                       ElyID1=em1.ElyID,
                       ElyCode1=em1.ElyCode,
                       ElyName1=em1.ElyName,
                       WhsID=wm.WhsID,
                       WhsNO=wm.WhsNO,
                       WhsName=wm.WhsName,
                       BillQty=pbm.BillQty,
                       BTDTotal=pbm.BTDTotal,
                       Total=pbm.Total,
                       ElyID2=em2.ElyID,
                       ElyCode2=em2.ElyCode,
                       ElyName2=em2.ElyName,
                       CreateTime=pbm.CreateTime,
                       Summary=pbm.Summary,
                       Description=pbm.Description,
                       StopTag=pbm.StopTag,
                       IsDraft=pbm.IsDraft,
                       AuditStatus=pbm.AuditStatus,
                    }).OrderBy(SortingWay).ToPageList(PageIndex, PageSize);

                // Each row on the page gets a Detail property through dynamic binding. Only the
                // current page's rows are expanded, not the whole filtered set.
                foreach(dynamic item in data)
                {
                    // BillNo is bound dynamically to the long parameter of GetPurOrdDetails. The
                    // helper returns all lines for that order, unpaged.
                    item.Detail = GetPurOrdDetails(item.BillNo);
                }
                LogHelper.Default.WriteInfo("查询成功");
                resultMsg.Success = true;
                resultMsg.Data = data;
                resultMsg.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while loading details, discards the partial
                // page. Data becomes an empty string and Message carries the exception text.
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = ex.Message;
            }
            return resultMsg;
        }

        #endregion
    

        /// <summary>
        /// 查询采购订单明细
        /// </summary>
        public List<object> GetPurOrdDetails(long billNo)
        {
            // Warehouse, goods, the price row for the line's own unit, and the warehouse position
            // are inner joins, so a detail line missing any of them is dropped. GoodsPriceModel is
            // joined twice. gp matches the line's UnitID and supplies Unit1. gpm is a left join on
            // UnitID 1 and supplies Unit2, which is null when the goods has no unit 1. The Ppt1
            // and Ppt2 lookups are left joins, so their columns are null when the line carries no
            // such property. No ordering is applied to the lines.
            return sqlContext.db.Queryable<PchOrdDetailModel, WhsModel, Model.BD.BD_Good.GoodsModel, Model.BD.BD_Good.GoodsPriceModel, Model.BD.BD_Good.GoodsPriceModel, WhsPositionModel, Model.BD.BD_Good.GoodsPpt1Model, Model.BD.BD_Good.GoodsPpt2Model>((sd, wm, gm, gp, gpm, wp, gp1, gp2) => new JoinQueryInfos(
                      JoinType.Inner, sd.WhsID == wm.WhsID,
                      JoinType.Inner, sd.GoodsID == gm.GoodsID,
                      JoinType.Inner, sd.GoodsID == gp.GoodsID && sd.UnitID == gp.UnitID,
                      JoinType.Left, sd.GoodsID == gpm.GoodsID && gpm.UnitID == 1,
                      JoinType.Inner, sd.WhsPtID == wp.WhsPtID,
                      JoinType.Left, sd.Ppt1ID == gp1.Ppt1ID,
                      JoinType.Left, sd.Ppt2ID == gp2.Ppt2ID))
                .With(SqlWith.NoLock)
                .Where(sd => sd.BillNo == billNo)
                .Select<object>((sd, wm, gm, gp, gpm, wp, gp1, gp2) => new
                {
                    sd.DID,
                    sd.BarCode,
                    gm.GoodsID,
                    gm.GoodsNo,
                    gm.GoodsName,
                    wm.WhsID,
                    wm.WhsNO,
                    wm.WhsName,
                    wp.WhsPtID,
                    wp.WhsPtNO,
                    wp.WhsPtName,
                    sd.UnitID,
                    Unit1 = gp.Unit,
                    sd.Convfactor,
                    Unit2 = gpm.Unit,
                    sd.Qty,
                    sd.BSQty,
                    sd.Price,
                    sd.Total,
                    sd.DiscPrice,
                    sd.Discount,
                    sd.DiscTotal,
                    sd.TaxPrice,
                    sd.Tax,
                    sd.TaxTotal,
                    sd.ComQty,
                    sd.ComTotal,
                    sd.StopTag,
                    sd.Gift,
                    sd.Remark,
                    gp1.Ppt1ID,
                    PptNO1 = gp1.PptNO,
                    Value1 = gp1.Value,
                    gp2.Ppt2ID,
                    PptNO2 = gp2.PptNO,
                    Value2 = gp2.Value
                }).ToList();
        }
    }
}
