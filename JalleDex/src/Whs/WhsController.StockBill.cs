/*
 * Returns a paged list of stock-count bills, each joined to its department, two employees and
 * warehouse, and attaches each bill's line items under Detail. GetStockBill turns optional
 * comma-separated codes, warehouse IDs, date bounds and text fragments into filters, then sorts
 * and pages the result. It then calls GetStockBillDetails once per returned bill, so the details
 * come from separate queries. Errors are caught and reported through ResultMsg rather than thrown
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.BD.BD_BasicData;
using JWT;
using SqlSugar;
using Data = JalleDex.Data;
using JalleDex.Model.Token;
using JalleDex.Model.BD.BD_Good;
using Carpa.Web;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 仓库功能接口Controller
    /// </summary>
    public partial class WhsController : MasterController
    {
        #region 盘点单管理
        /// <summary> 查盘点单列表
        /// 查盘点单列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillStartDate"></param>
        /// <param name="BillEndDate"></param>
        /// <param name="WhsID"></param>
        /// <param name="CreateStartTime"></param>
        /// <param name="CreateEndTime"></param>
        /// <param name="Summary"></param>
        /// <param name="Description"></param>
        /// <param name="SortingWay"></param>
        /// <returns></returns>
        public ResultMsg GetStockBill(int? pageIndex, int? pageSize, string BillCode, DateTime? BillStartDate, DateTime? BillEndDate, string WhsID, DateTime? CreateStartTime, DateTime? CreateEndTime, string Summary = "", string Description = "", string SortingWay = "")
        {
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行盘点单查询");
                // Paging is 1-based; a null index means the first page and a null size means 50
                // rows.
                int PageIndex = (pageIndex == null ? 1 : Convert.ToInt32(pageIndex));
                int PageSize = (pageSize == null ? 50 : Convert.ToInt32(pageSize));
                // The value used in OrderBy below is whatever toolPublic.GetOrderWay returns for
                // the caller's SortingWay.
                SortingWay = toolPublic.GetOrderWay(SortingWay);


                // The arrays start empty so the filter lambdas always capture a non-null array;
                // each filter is switched on by the raw string, not by the array.
                string[] BillCodes = new string[] { };
                string[] WhsIDs = new string[] { };

                // "A,B" becomes ["A","B"] and is matched as a list of exact codes; parts are not
                // trimmed, so "A, B" yields " B".
                if (!string.IsNullOrEmpty(BillCode))
                {
                    BillCodes = BillCode.Split(',');
                }


                if (!string.IsNullOrEmpty(WhsID))
                {
                    WhsIDs = WhsID.Split(',');
                }

                List<object> data = new List<object>();
                // Inner joins drop any bill whose department, employee, creator or warehouse row
                // is missing; em1 follows ElyID and em2 follows Creator. Dates: with both bounds
                // the range is inclusive, and with one bound it is open on the other side.
                // Warehouse IDs are compared as text. NOLOCK lets the read see uncommitted rows.
                data = sqlContext.db.Queryable<StockBillModel, DeptModel, EmployeeModel, EmployeeModel, WhsModel>((a, dm, em1, em2, wh1) => new JoinQueryInfos(JoinType.Inner, a.DeptID == dm.DeptID, JoinType.Inner, a.ElyID == em1.ElyID, JoinType.Inner, a.Creator == em2.ElyID, JoinType.Inner, a.WhsID == wh1.WhsID))
                .With("WITH(NOLOCK) ")
                .WhereIF(!string.IsNullOrEmpty(BillCode), a => BillCodes.Contains(a.BillCode))
                .WhereIF(BillStartDate != null && BillEndDate == null, a => a.BillDate >= BillStartDate)
                .WhereIF(BillStartDate == null && BillEndDate != null, a => a.BillDate <= BillEndDate)
                .WhereIF(BillStartDate != null && BillEndDate != null, a => SqlFunc.Between(a.BillDate, BillStartDate, BillEndDate))
                .WhereIF(!string.IsNullOrEmpty(WhsID), a => WhsIDs.Contains(a.WhsID.ToString()))
                .WhereIF(!string.IsNullOrEmpty(Summary), a => a.Summary.Contains(Summary))
                .WhereIF(!string.IsNullOrEmpty(Description), a => a.Description.Contains(Description))
                    .Select<object>((a, dm, em1, em2, wh1) => new
                    {
                        BillNo = a.BillNo,
                        BillCode = a.BillCode,
                        BillDate = a.BillDate,
                        BillQty = a.BillQty,
                        Total = a.Total,
                        CreateTime = a.CreateTime,
                        Summary = a.Summary,
                        Description = a.Description,
                        IsDraft = a.IsDraft,
                        WhsID = wh1.WhsID,
                        WhsNO = wh1.WhsNO,
                        WhsName = wh1.WhsName,
                        DeptID = dm.DeptID,
                        DeptCode = dm.DeptCode,
                        DeptName = dm.DeptName,
                        ElyID1 = em1.ElyID,
                        ElyCode1 = em1.ElyCode,
                        ElyName1 = em1.ElyName,
                        ElyID2 = em2.ElyID,
                        ElyCode2 = em2.ElyCode,
                        ElyName2 = em2.ElyName,
                    }).OrderBy(SortingWay).ToPageList(PageIndex, PageSize);
                // Each bill on the page triggers its own details query, so a 50-row page costs 50
                // extra round trips.
                foreach (dynamic item in data)
                {
                    item.Detail = GetStockBillDetails(item.BillNo);
                }
                result.Success = true;
                result.Data = data;
                result.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功;");
            }
            catch (Exception ex)
            {
                // On failure Data is an empty string, not a list, so callers must check Success
                // before reading it.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
        #endregion

        #region 子菜单
        /// <summary>
        /// 获取明细
        /// </summary>
        /// <param name="billNo"></param>
        /// <returns></returns>
        public List<Object> GetStockBillDetails(long billNo)
        {
            // Inner joins omit detail rows with no matching warehouse, position or goods row. The
            // price join is limited to UnitID 1, so Unit names that unit and is null when no such
            // price row exists. The left joins to the two property tables keep goods that have no
            // properties, and those fields are then null. No order is set, so rows come back in
            // the database's own order.
            return sqlContext.db.Queryable<StockDetailModel, WhsModel, WhsPositionModel, GoodsModel, GoodsPriceModel, GoodsPpt1Model, GoodsPpt2Model>(
                (ad, wh1, wp1, gd, gp1, gpt1, gpt2) => new JoinQueryInfos(JoinType.Inner, ad.WhsID == wh1.WhsID, JoinType.Inner, ad.WhsPtID == wp1.WhsPtID, JoinType.Inner, ad.GoodsID == gd.GoodsID, JoinType.Left, ad.GoodsID == gp1.GoodsID && gp1.UnitID == 1, JoinType.Left, ad.Ppt1ID == gpt1.Ppt1ID, JoinType.Left, ad.Ppt2ID == gpt2.Ppt2ID))
            .With("WITH(NOLOCK) ")
           .Where((ad) => ad.BillNo == billNo)

            .Select<object>((ad, wh1, wp1, gd, gp1, gpt1, gpt2) => new
            {
                DID = ad.DID,
                BarCode = ad.BarCode,
                StockQty = ad.StockQty,
                CheckQty = ad.CheckQty,
                PLQty = ad.PLQty,
                CostPrice = ad.CostPrice,
                BatchNumber = ad.BatchNumber,
                ProductDate = ad.ProductDate,
                EndDate = ad.EndDate,
                Remark = ad.Remark,
                GoodsID = gd.GoodsID,
                GoodsNo = gd.GoodsNo,
                GoodsName = gd.GoodsName,
                WhsID = wh1.WhsID,
                WhsNO = wh1.WhsNO,
                WhsName = wh1.WhsName,
                WhsPtID = wp1.WhsPtID,
                WhsPtNO = wp1.WhsPtNO,
                WhsPtName = wp1.WhsPtName,
                Unit = gp1.Unit,
                Ppt1ID = gpt1.Ppt1ID,
                PptNO1 = gpt1.PptNO,
                Value1 = gpt1.Value,
                Ppt2ID = gpt2.Ppt2ID,
                PptNO2 = gpt2.PptNO,
                Value2 = gpt2.Value
            }).ToList();
        }

        #endregion
    }
}
