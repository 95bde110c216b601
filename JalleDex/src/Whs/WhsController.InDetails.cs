/*
 * Two read-only queries over inbound bill data, both run through the shared sqlContext.db
 * connection with a WITH(NOLOCK) table hint. GetInDetails turns one bill's detail rows into flat
 * anonymous rows by joining warehouse, goods, unit-price, position and two property tables, and
 * lets any exception reach the caller. GetInSerial joins serial rows to their detail row, bill
 * header and goods, keeps only bill type 303 plus whichever optional filters were given, sorts
 * with a clause built by toolPublic, and wraps either the list or the exception message in a
 * ResultMsg.
 */
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 获取其他入库单子表信息
        /// </summary>
        public List<object> GetInDetails(long billNo)
        {
            // The inner joins drop a detail row when its warehouse, goods, position or the price
            // row for its own UnitID is missing. The price table is joined a second time with
            // UnitID 1 to supply Unit2, which is null when that row is absent. The property joins
            // are left joins, so a detail without Ppt1ID or Ppt2ID still appears, with null
            // property columns.
            List<object> details = this.sqlContext.db.Queryable<InOutWhsDetailModel, WhsModel, GoodsModel, GoodsPriceModel, GoodsPriceModel
                , WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>((od, wm, gm, gp, gpm, wp, gp1, gp2) => new object[]
                {
                    JoinType.Inner,od.WhsID==wm.WhsID,
                    JoinType.Inner,od.GoodsID==gm.GoodsID,
                    JoinType.Inner,od.GoodsID==gp.GoodsID&&od.UnitID==gp.UnitID,
                    JoinType.Left,od.GoodsID==gpm.GoodsID&&gpm.UnitID==1,
                    JoinType.Inner,od.WhsPtID==wp.WhsPtID,
                    JoinType.Left,od.Ppt1ID==(int?)gp1.Ppt1ID,
                    JoinType.Left,od.Ppt2ID==(int?)gp2.Ppt2ID
                }).With("WITH(NOLOCK) ")
                .Where((od, wm, gm, gp, gpm, wp, gp1, gp2) => od.BillNo == billNo)
                 .Select<object>((od, wm, gm, gp, gpm, wp, gp1, gp2) => new
                 {
                     DID = od.DID,
                     BarCode = od.BarCode,
                     GoodsID = gm.GoodsID,
                     GoodsNo = gm.GoodsNo,
                     GoodsName = gm.GoodsName,
                     WhsID = wm.WhsID,
                     WhsNO = wm.WhsNO,
                     WhsName = wm.WhsName,
                     WhsPtID = wp.WhsPtID,
                     WhsPtNO = wp.WhsPtNO,
                     WhsPtName = wp.WhsPtName,
                     UnitID = od.UnitID,
                     Unit1 = gp.Unit,
                     Convfactor = od.Convfactor,
                     Unit2 = gpm.Unit,
                     Qty = od.Qty,
                     BSQty = od.BSQty,
                     Price = od.Price,
                     GoodsCostTotal = od.GoodsCostTotal,
                     Remark = od.Remark,
                     BatchNumber = od.BatchNumber,
                     ProductDate = od.ProductDate,
                     EndDate = od.EndDate,
                     Ppt1ID = gp1.Ppt1ID,
                     PptNO1 = gp1.PptNO,
                     Value1 = gp1.Value,
                     Ppt2ID = gp2.Ppt2ID,
                     PptNO2 = gp2.PptNO,
                     Value2 = gp2.Value,
                 }).ToList();

            // An unknown billNo yields an empty list, not null.
            return details;
        }

        /// <summary>
        /// 查询其他入库序列号信息
        /// </summary>
        /// <param name="BillCode">单据编码</param>
        /// <param name="BillNo">单据</param>
        /// <param name="Serial">序列号</param>
        /// <param name="SortingWay">排序方式</param>
        public ResultMsg GetInSerial(string BillCode, int? BillNo, string Serial, string SortingWay = "")
        {
            ResultMsg msg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo($"开始执行查询其他入库单序列号");
                // Starts as an empty array so the Contains closure below never captures null; that
                // filter is only added when Serial is non-empty anyway.
                string[] Serials = new string[] { };
                if (!string.IsNullOrEmpty(Serial))
                {
                    // A comma-separated input such as "A,B" becomes ["A","B"]. Parts are not
                    // trimmed, so "A, B" looks for " B".
                    Serials = Serial.Split(',');
                }
                // The raw sort text is passed through toolPublic, and the result is what OrderBy
                // receives below.
                SortingWay = this.toolPublic.GetOrderWay(SortingWay);
                // Each WhereIF adds its condition only when its first argument is true, so null or
                // empty arguments leave the results unfiltered on that field. BillNo is cast to
                // long? so it can be compared with the header's key.
                var list = sqlContext.db.Queryable<InOutWhsSerialModel, InOutWhsDetailModel, InOutWhsBillModel, GoodsModel>((owsm, odm, obm, gm) => new object[]
                {
                    JoinType.Inner,owsm.BillDID==odm.DID,
                    JoinType.Inner,odm.BillNo==obm.BillNo,
                    JoinType.Inner,odm.GoodsID==gm.GoodsID
                })
                .With("WITH(NOLOCK) ")
                .Where((owsm, odm, obm) => obm.BillTypeID == 303)
                .WhereIF(!string.IsNullOrEmpty(BillCode), (owsm, odm, obm) => obm.BillCode == BillCode)
                .WhereIF(BillNo.HasValue, (owsm, odm, obm) => obm.BillNo == (long?)BillNo)
                .WhereIF(!string.IsNullOrEmpty(Serial), (owsm) => Serials.Contains(owsm.Serial))
                .Select((owsm, odm, obm, gm) => new
                {
                    ID = owsm.ID,
                    BillDID = owsm.BillDID,
                    Serial = owsm.Serial,
                    CostPrice = owsm.CostPrice,
                    Remark = owsm.Remark,
                    BillNo = obm.BillNo,
                    BillCode = obm.BillCode,
                    GoodsID = odm.GoodsID,
                    GoodsNo = gm.GoodsNo,
                    GoodsName = gm.GoodsName
                }).OrderBy(SortingWay).ToList();
                LogHelper.Default.WriteInfo($"查询成功");
                msg.Success = true;
                // Data holds the anonymous row list, which may be empty when nothing matches.
                msg.Data = list;
                msg.Message = "查询成功";
            }
            catch (Exception ex)
            {
                msg.Success = false;
                // On failure Data is an empty string rather than a list, so callers must check
                // Success before reading Data as rows.
                msg.Data = "";
                msg.Message = ex.Message;
            }
            return msg;
        }
    }
}
