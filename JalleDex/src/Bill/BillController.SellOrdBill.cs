/*
 * Serves an HTTP GET that returns a filtered, sorted page of sales order bills, each carrying its
 * detail lines. Comma-separated filter strings are split into arrays, and each supplied parameter
 * adds a conditional WHERE clause to a header query that left-joins department, two employee,
 * business-type and warehouse tables. After paging, each header's BillNo is passed to
 * GetSellOrdDetails, which runs its own join query for that bill's lines. The outcome is wrapped
 * in a ResultMsg, and exceptions become a failure message instead of propagating.
 */
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace JalleDex.Controllers.Bill
{
    public partial class BillController : MasterController
    {
        /// <summary>
        /// Every filter is optional; a null or empty argument leaves that condition out of the
        /// query entirely.
        /// </summary>
        [HttpGet]
        public ResultMsg GetSellOrdBill(int? pageIndex, int? pageSize, string BillCode,
            DateTime? BillStartDate, DateTime? BillEndDate, DateTime? CreateStartTime, DateTime? CreateEndTime,
            string BTypeID, string IsDraft, string StopTag,
            string Summary = "", string Description = "",  string SortingWay = "")
        {
            ResultMsg resultMsg = new ResultMsg();
            // Any exception from parsing, querying or detail loading ends up in the single catch
            // below, so callers always receive a ResultMsg.
            try
            {
                // Empty arrays are the defaults, but they are only used in filters when the
                // matching string was supplied, so an empty array never turns into an empty IN
                // list.
                string[] BillCodes = new string[] { };
                string[] BTypeIds = new string[] { };
                string[] IsDrafts = new string[] { }, StopTags = new string[] { };

                // Splitting does not trim, so "A,B" gives ["A","B"] while "A, B" gives ["A"," B"],
                // and " B" will not match a code "B".
                if (!string.IsNullOrEmpty(BillCode)) { BillCodes = BillCode.Split(','); }
                if (!string.IsNullOrEmpty(BTypeID)) { BTypeIds = BTypeID.Split(','); }
                if (!string.IsNullOrEmpty(IsDraft)) { IsDrafts = IsDraft.Split(','); }
                if (!string.IsNullOrEmpty(StopTag)) { StopTags = StopTag.Split(','); }

                // A missing page index defaults to the first page, and a missing page size
                // defaults to 50 rows.
                int pageIndex1 = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                int pageSize1 = pageSize == null ? 50 : Convert.ToInt32(pageSize);

                // Whatever GetOrderWay returns is passed directly to OrderBy below as the ordering
                // text.
                SortingWay = toolPublic.GetOrderWay(SortingWay);

                // Left joins keep a bill in the result even when its department, salesperson,
                // creator, business type or warehouse has no match, and those columns come back
                // null. The employee table is joined twice: em1 on ElyID gives the
                // ElyID1/ElyCode1/ElyName1 fields, and em2 on Creator gives the ElyID2 fields. For
                // each date pair, only one of three clauses applies: with only a start date the
                // range is open-ended upward, with only an end date it is open-ended downward, and
                // with both dates it uses an inclusive BETWEEN. BTypeID, IsDraft and StopTag are
                // converted to strings so they can be compared with the split text values.
                List<object> result = sqlContext.db.Queryable<SellOrdBillModel, DeptModel, EmployeeModel, EmployeeModel, BtypeModel, WhsModel>((sbm, dm, em1, em2, bm, wm) => new JoinQueryInfos(
                                                 JoinType.Left, sbm.DeptID == dm.DeptID,
                                                 JoinType.Left, sbm.ElyID == em1.ElyID,
                                                 JoinType.Left, sbm.Creator == em2.ElyID,
                                                 JoinType.Left, sbm.BTypeID == bm.BTypeID,
                                                 JoinType.Left, sbm.WhsID == wm.WhsID
                                             )).With("WITH(NOLOCK) ").WhereIF(!string.IsNullOrEmpty(BillCode), sbm => BillCodes.Contains(sbm.BillCode))
                              .WhereIF(BillStartDate != null && BillEndDate == null, sbm => sbm.BillDate >= BillStartDate)
                              .WhereIF(BillStartDate == null && BillEndDate != null, sbm => sbm.BillDate <= BillEndDate)
                              .WhereIF(BillStartDate != null && BillEndDate != null, sbm => SqlFunc.Between(sbm.BillDate, BillStartDate, BillEndDate))
                              .WhereIF(CreateStartTime != null && CreateEndTime == null, sbm => sbm.CreateTime >= CreateStartTime)
                              .WhereIF(CreateStartTime == null && CreateEndTime != null, sbm => sbm.CreateTime <= CreateEndTime)
                              .WhereIF(CreateStartTime != null && CreateEndTime != null, sbm => SqlFunc.Between(sbm.CreateTime, CreateStartTime, CreateEndTime))
                              .WhereIF(!string.IsNullOrEmpty(BTypeID), sbm => BTypeIds.Contains(sbm.BTypeID.ToString()))
                              .WhereIF(!string.IsNullOrEmpty(IsDraft), sbm => IsDrafts.Contains(sbm.IsDraft.ToString()))
                              .WhereIF(!string.IsNullOrEmpty(StopTag), sbm => StopTags.Contains(sbm.StopTag.ToString()))
                              .WhereIF(!string.IsNullOrEmpty(Summary), sbm => sbm.Summary.Contains(Summary))
                              .WhereIF(!string.IsNullOrEmpty(Description), sbm => sbm.Description.Contains(Description))
                              .Select<object>((sbm, dm, em1, em2, bm, wm) => new
                              {

                                  BillNo = sbm.BillNo,
                                  BillCode = sbm.BillCode,
                                  BillDate = sbm.BillDate,
                                  DlvDate = sbm.DlvDate,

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

                                  BillQty = sbm.BillQty,
                                  BTDTotal = sbm.BTDTotal,
                                  Total = sbm.Total,
                                  ElyID2 = em2.ElyID,
                                  ElyCode2 = em2.ElyCode,
                                  ElyName2 = em2.ElyName,
                                  CreateTime = sbm.CreateTime,
                                  Summary = sbm.Summary,
                                  Description = sbm.Description,
                                  StopTag = sbm.StopTag,
                                  IsDraft = sbm.IsDraft,
                                  AuditStatus = sbm.AuditStatus


                              }).OrderBy(SortingWay).ToPageList(pageIndex1, pageSize1);

                // Paging happens before this loop, so detail queries run only for the rows on the
                // returned page, with one query per bill.
                foreach (dynamic item in result)
                {
                    // The detail list is added to the row under the name Detail through dynamic
                    // binding.
                    item.Detail = GetSellOrdDetails(item.BillNo);
                }

                // The info log is written only when the query succeeds; the catch block does not
                // log.
                LogHelper.Default.WriteInfo("查询成功");

                resultMsg.Success = true;
                // Data holds the page of header rows, each with its attached Detail list.
                resultMsg.Data = result;
                resultMsg.Message = "查询成功";
            }
            catch (Exception e)
            {
                resultMsg.Success = false;
                // On failure, Data is set to an empty string instead of a list, so clients must
                // check Success before reading Data.
                resultMsg.Data = "";
                resultMsg.Message = e.Message;
            }
            return resultMsg;

        }
    

        /// <summary>
        /// 查询销售订单明细
        /// </summary>
        public List<object> GetSellOrdDetails(long billNo)
        {
            // Inner joins on warehouse, goods, the goods price row for the line's own unit, and
            // the warehouse position mean a detail line is dropped if any of those rows is
            // missing. The second price join is a left join fixed to UnitID 1, and it supplies
            // Unit2 next to the line's Unit1. The two property joins are also left joins, so lines
            // without Ppt1ID or Ppt2ID matches still appear with null property fields.
            return sqlContext.db.Queryable<SellOrdDetailModel, WhsModel, Model.BD.BD_Good.GoodsModel, Model.BD.BD_Good.GoodsPriceModel, Model.BD.BD_Good.GoodsPriceModel, WhsPositionModel, Model.BD.BD_Good.GoodsPpt1Model, Model.BD.BD_Good.GoodsPpt2Model>((sd, wm, gm, gp, gpm, wp, gp1, gp2) => new JoinQueryInfos(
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
