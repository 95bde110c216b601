/*
 * Reads overflow bill data from the database through the shared SqlSugar context and returns it to
 * callers. GetOverFlowDetails joins one bill's detail rows to warehouse, goods, unit price,
 * position and two property tables and returns flat anonymous records, letting any query error
 * propagate. GetOverFlowSerial filters serial rows of bills with type 306 by an optional bill
 * code, bill ID and comma-separated serial list, sorts them, and wraps either the rows or the
 * exception message in a ResultMsg. Both queries read with the SQL Server WITH(NOLOCK) hint, so
 * they take no shared locks.
 */
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web.Http;
using System.Data;
using JalleDex.Log;
using JalleDex.Model.Token;

using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.BD.BD_Good;


namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 获取报溢单据明细
        /// </summary>
        /// <param name="billNo">报溢单号</param>
        /// <returns>返回报溢明细列表信息</returns>
        public List<Object> GetOverFlowDetails(long billNo)
        {
            // Inner joins drop any detail row that lacks a matching warehouse, goods, price row
            // for its own unit, or position. The second price join, fixed to unit 1, and both
            // property joins are left joins, so Unit2 and the Ppt1/Ppt2 fields come back null when
            // nothing matches. Unit1 comes from the price row of the detail's own unit, and Unit2
            // from the unit 1 row.
            List<Object> DetailList = sqlContext.db.Queryable<LossSpillDetailModel, WhsModel, GoodsModel, GoodsPriceModel, GoodsPriceModel, WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>((lsdm, wm, gm, gp, gpm, wp, gp1, gp2) => new JoinQueryInfos(
                                          JoinType.Inner, lsdm.WhsID == wm.WhsID,
                                          JoinType.Inner, lsdm.GoodsID == gm.GoodsID,
                                          JoinType.Inner, lsdm.GoodsID == gp.GoodsID && lsdm.UnitID == gp.UnitID,
                                          JoinType.Left, lsdm.GoodsID == gpm.GoodsID && gpm.UnitID == 1,
                                          JoinType.Inner, lsdm.WhsPtID == wp.WhsPtID,
                                          JoinType.Left, lsdm.Ppt1ID == gp1.Ppt1ID,
                                          JoinType.Left, lsdm.Ppt2ID == gp2.Ppt2ID))
                                          .With("WITH(NOLOCK) ")
                                          .Where(lsdm => lsdm.BillNo == billNo)
                                          .Select<Object>((lsdm, wm, gm, gp, gpm, wp, gp1, gp2) => new
                                          {
                                              DID = lsdm.DID,
                                              BarCode=lsdm.BarCode,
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
                                              Value2 = gp2.Value,

                                          }).ToList();
            // A bill number with no detail rows yields an empty list, not null.
            return DetailList;
        }

        /// <summary>
        /// 查询报溢单序列号
        /// </summary>
        /// <param name="BillCode">单据编号</param>
        /// <param name="BillNo">单据ID</param>
        /// <param name="Serial">序列号</param>
        /// <param name="SortingWay">排序</param>
        /// <returns>返回报溢单序列号信息</returns>
        public ResultMsg GetOverFlowSerial(string BillCode, int? BillNo, string Serial, string SortingWay = "")
        {
            ResultMsg resultmsg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行查询报溢单序列号");
                // Starts as an empty array so the Contains lambda always has an array to capture;
                // the serial filter itself is added only when Serial is non-empty.
                string[] Serials = new string[] { };
                if (!string.IsNullOrEmpty(Serial))
                {
                    // Splits without trimming, so "A1,B2" gives A1 and B2, but "A1, B2" keeps the
                    // leading space and only matches " B2" exactly.
                    Serials = Serial.Split(',');
                }
                // The sort text is normalized by the helper before it is handed to OrderBy as raw
                // order text.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // Each WhereIF adds its condition only when its parameter is given, so with none
                // given every serial of a type-306 bill is returned. The serial array becomes an
                // IN test, so "A1,B2" matches rows whose Serial equals A1 or B2. The inner join to
                // goods also drops serials whose goods row is absent.
                var DataList = sqlContext.db.Queryable<LossSpillSerialModel, LossSpillDetailModel, LossSpillBillModel, GoodsModel>((lssm, lsdm, lsbm, gm) => new JoinQueryInfos(
                              JoinType.Inner, lssm.BillDID == lsdm.DID,
                              JoinType.Inner, lsdm.BillNo == lsbm.BillNo,
                              JoinType.Inner, lsdm.GoodsID == gm.GoodsID))
                 .With("WITH(NOLOCK) ").Where((lssm, lsdm, lsbm) => lsbm.BillTypeID == 306).WhereIF(!string.IsNullOrEmpty(BillCode), (lssm, lsdm, lsbm) => lsbm.BillCode == BillCode).WhereIF(BillNo != null, (lssm, lsdm, lsbm) => lsbm.BillNo == BillNo).WhereIF(!string.IsNullOrEmpty(Serial), lssm => Serials.Contains(lssm.Serial)).Select((lssm, lsdm, lsbm, gm) => new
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
                     GoodsName = gm.GoodsName,
                 }).OrderBy(SortingWay).ToList();
                LogHelper.Default.WriteInfo("查询成功");
                resultmsg.Success = true;
                resultmsg.Data = DataList;
                resultmsg.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // On any failure inside the try, the caller gets Success false, an empty string in
                // Data instead of a list, and the exception's message text.
                resultmsg.Success = false;
                resultmsg.Data = "";
                resultmsg.Message = ex.Message;
            }
            // Errors raised inside the try are reported through this object instead of being
            // thrown to the caller.
            return resultmsg;
        }
    }

}
