/*
 * Two read-only queries over loss bills. GetLossSpillDetails returns every detail line of one
 * bill, joined with its warehouse, goods, unit, position and two property records.
 * GetLossSpillSerial returns serial-number rows for bills of type 305, narrowed by optional bill
 * code, bill number and a comma-separated serial list, then sorted. It wraps the result in a
 * ResultMsg. Both read with the SQL Server NOLOCK hint, so they take no shared locks and may see
 * uncommitted rows.
 */
using log4net;
using Newtonsoft.Json;
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 仓储管理
    /// </summary>
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 按报损单号查询报损单
        /// </summary>
        /// <param name="billNo"></param>
        /// <returns></returns>
        public List<Object> GetLossSpillDetails(Int64 billNo)
        {
            // Inner joins drop any detail line that has no matching warehouse, goods, position, or
            // price row for its own unit. The left joins keep the line when the unit-1 price row
            // or either property is missing, so Unit2, Ppt1ID/PptNO1/Value1 or
            // Ppt2ID/PptNO2/Value2 come back null. Two price joins are needed because Unit1 comes
            // from the line's own UnitID, while Unit2 always comes from UnitID 1.
            List<Object> list = sqlContext.db.Queryable<LossSpillDetailModel, WhsModel, GoodsModel, GoodsPriceModel, GoodsPriceModel, WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>((lsdm, wm, gm, gp, gpm, wp, gp1, gp2) => new JoinQueryInfos(
                     JoinType.Inner, lsdm.WhsID == wm.WhsID,
                     JoinType.Inner, lsdm.GoodsID == gm.GoodsID,
                     JoinType.Inner, lsdm.GoodsID == gp.GoodsID && lsdm.UnitID == gp.UnitID,
                     JoinType.Left, lsdm.GoodsID == gpm.GoodsID && gpm.UnitID == 1,
                     JoinType.Inner, lsdm.WhsPtID == wp.WhsPtID,
                     JoinType.Left, lsdm.Ppt1ID == gp1.Ppt1ID,
                     JoinType.Left, lsdm.Ppt2ID == gp2.Ppt2ID)
                     ).With("WITH(NOLOCK) ").Where(lsdm => lsdm.BillNo == billNo)
                     .Select<Object>((lsdm, wm, gm, gp, gpm, wp, gp1, gp2) =>
                    new
                    {
                        DID = lsdm.DID,
                        BarCode = lsdm.BarCode,
                        GoodsID = gm.GoodsID,
                        GoodsNo = gm.GoodsNo,
                        GoodsName = gm.GoodsName,
                        WhsID = wm.WhsID,
                        WhsNO = wm.WhsNO,
                        WhsName = wm.WhsName,
                        WhsPtID = wp.WhsPtID,
                        WhsPtNO = wp.WhsPtNO,
                        WhsPtName = wp.WhsPtName,
                        UnitID = lsdm.UnitID,
                        Unit1 = gp.Unit,
                        Convfactor = lsdm.Convfactor,
                        Unit2 = gpm.Unit,
                        Qty = lsdm.Qty,
                        BSQty = lsdm.BSQty,
                        GoodsCostTotal = lsdm.GoodsCostTotal,
                        Remark = lsdm.Remark,
                        BatchNumber = lsdm.BatchNumber,
                        ProductDate = lsdm.ProductDate,
                        EndDate = lsdm.EndDate,
                        Ppt1ID = gp1.Ppt1ID,
                        PptNO1 = gp1.PptNO,
                        Value1 = gp1.Value,
                        Ppt2ID = gp2.Ppt2ID,
                        PptNO2 = gp2.PptNO,
                        Value2 = gp2.Value
                    }).ToList();

            // When no line has the given billNo, the list is empty rather than null.
            return list;
        }

        /// <summary>
        /// 查询报损单序列号
        /// </summary>
        /// <param name="BillCode">单据编号</param>
        /// <param name="Serial">序列号</param>
        /// <param name="SortingWay">排序方式[含排序字段和排序方式]</param>
        /// <returns>请求结果</returns>
        public ResultMsg GetLossSpillSerial(String BillCode, int? BillNo, String Serial, String SortingWay = "")
        {
            ResultMsg resJson = new ResultMsg();

            try
            {
                LogHelper.Default.WriteInfo("开始执行查询报损单序列号");

                // Starting with an empty array keeps the closure below non-null; it is only used
                // when Serial is non-empty. For example, "A1,B2" becomes ["A1","B2"] and matches
                // either serial. Spaces are not trimmed, so "A1, B2" looks for " B2".
                String[] Serials = new String[] { };
                if (!String.IsNullOrEmpty(Serial))
                {
                    Serials = Serial.Split(',');
                }

                // The string returned here is the one the final OrderBy receives.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                
                // The bill type 305 filter always applies. Each WhereIF adds its condition only
                // when its argument is supplied, so with all three empty every type-305 serial row
                // is returned. The serial must join to a detail line, a bill and a goods record,
                // or it is left out.
                var lsList = sqlContext.db.Queryable<LossSpillSerialModel, LossSpillDetailModel, LossSpillBillModel, GoodsModel>((lssm, lsdm, lsbm, gm) => new JoinQueryInfos(
                    JoinType.Inner, lssm.BillDID == lsdm.DID,
                    JoinType.Inner, lsdm.BillNo == lsbm.BillNo,
                    JoinType.Inner, lsdm.GoodsID == gm.GoodsID
                )).With("WITH(NOLOCK) ").Where((lssm, lsdm, lsbm) => lsbm.BillTypeID == 305)
                .WhereIF(!String.IsNullOrEmpty(BillCode), (lssm, lsdm, lsbm) => lsbm.BillCode == BillCode)
                .WhereIF(BillNo.HasValue, (lssm, lsdm, lsbm) => lsbm.BillNo == BillNo)
                .WhereIF(!String.IsNullOrEmpty(Serial), (lssm) => Serials.Contains(lssm.Serial))
                .Select((lssm, lsdm, lsbm, gm) => new
                {
                    ID = lssm.ID,
                    BillDID = lssm.BillDID,
                    Serial = lssm.Serial,
                    CostPrice = lssm.CostPrice,
                    Remark = lssm.Remark,
                    BillNo = lsbm.BillNo,
                    BillCode = lsbm.BillCode,
                    GoodsID = lsdm.GoodsID,
                    GoodsNo = gm.GoodsNo,
                    GoodsName = gm.GoodsName
                }).OrderBy(SortingWay).ToList();

                LogHelper.Default.WriteInfo("查询成功");

                resJson.Success = true;
                resJson.Data = lsList;
                resJson.Message = "查询成功";
            }
            catch (Exception ex)
            {

                // On any exception, callers get Success false, an empty-string Data instead of a
                // list, and the exception text as Message. Nothing is rethrown.
                resJson.Success = false;
                resJson.Data = "";
                resJson.Message = ex.Message;
            }

            return resJson;
        }
    }
}
