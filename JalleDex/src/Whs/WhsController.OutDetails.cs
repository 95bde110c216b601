/*
 * Reads outbound warehouse data through SqlSugar with no-lock hints and returns it as untyped
 * anonymous rows. GetOutDetails joins the detail rows of one bill to warehouse, goods, unit price,
 * position and property tables and returns the list directly. GetOutSerial joins serial rows to
 * their detail, bill header and goods, applies only the filters the caller supplied, sorts them,
 * and wraps the outcome in a ResultMsg rather than throwing. The two methods share only the
 * inherited sqlContext connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using JalleDex.Log;
using JalleDex.Model;
using BD = JalleDex.Model.BD;
using JalleDex.Model.Token;
using SqlSugar;

namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 查询调拨出库单明细
        /// </summary>
        /// <param name="billNo"></param>
        public List<object> GetOutDetails(long billNo)
        {
            // The inner joins drop any detail row that lacks a matching warehouse, goods record,
            // price row for its own UnitID, or position. The left joins keep the row even when
            // there is no UnitID 1 price row (Unit2 then comes back null) or no property match.
            var result = sqlContext.db.Queryable<BD.BD_Whs.InOutWhsDetailModel, BD.BD_Whs.WhsModel
            , BD.BD_Good.GoodsModel, BD.BD_Good.GoodsPriceModel, BD.BD_Good.GoodsPriceModel, BD.BD_Whs.WhsPositionModel
            , BD.BD_Good.GoodsPpt1Model, BD.BD_Good.GoodsPpt2Model>((od, wm, gm, gp, gpm, wp, gp1, gp2)
            => new JoinQueryInfos(JoinType.Inner, od.WhsID == wm.WhsID,
                                  JoinType.Inner, od.GoodsID == gm.GoodsID,
                                  JoinType.Inner, od.GoodsID == gp.GoodsID && od.UnitID == gp.UnitID,
                                  JoinType.Left, od.GoodsID == gpm.GoodsID && gpm.UnitID == 1,
                                  JoinType.Inner, od.WhsPtID == wp.WhsPtID,
                                  JoinType.Left, od.Ppt1ID == gp1.Ppt1ID,
                                  JoinType.Left, od.Ppt2ID == gp2.Ppt2ID
                                  )).With(SqlWith.NoLock).Where(od => od.BillNo == billNo)
                                    .Select<object>((od, wm, gm, gp, gpm, wp, gp1, gp2) =>
                                    new
                                    {
                                        DID = od.DID, //明细ID
                                        BarCode = od.BarCode,
                                        GoodsID = gm.GoodsID,
                                        GoodsNo = gm.GoodsNo,
                                        GoodsName = gm.GoodsName,
                                        WhsID = wm.WhsID, //调出仓库ID
                                        WhsNO = wm.WhsNO, //调出仓库编号
                                        WhsName = wm.WhsName, //调出仓库名称
                                        WhsPtID = wp.WhsPtID, //调出仓位ID
                                        WhsPtNO = wp.WhsPtNO, //调出仓位编号
                                        WhsPtName = wp.WhsPtName, //调出仓位名称
                                        UnitID = od.UnitID, //调出库存单位ID
                                        Unit1 = gp.Unit, //调出库存单位
                                        Convfactor = od.Convfactor, //调出换算系数
                                        Unit2 = gpm.Unit, //调出辅助单位1
                                        Qty = od.Qty, //数量1
                                        BSQty = od.BSQty,  //数量2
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
            return result;
        }

        /// <summary>
        /// 查询其他出库单序列号
        /// </summary>
        /// <param name="Serial">序列号可传多个</param>
        public ResultMsg GetOutSerial(string BillCode, int? BillNo, string Serial, string SortingWay = "")
        {
            // Every exit from the try block ends up in this one object, so callers check Success
            // instead of catching exceptions.
            var result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行查询其他出库单序列号");

                // Starts empty so that Serials is never null when the query is built; the serial
                // filter is skipped anyway when Serial is empty.
                string[] Serials = new string[] { };
                if (!string.IsNullOrEmpty(Serial))
                {
                    // Split does no trimming, so "A1,B2" gives "A1" and "B2" but "A1, B2" gives
                    // "A1" and " B2", and each piece must equal a stored serial exactly.
                    Serials = Serial.Split(',');
                }

                // The normalised string is passed unchanged to OrderBy below as the SQL sort
                // clause.
                SortingWay = toolPublic.GetOrderWay(SortingWay);

                // The bill type 304 filter always applies. BillCode, BillNo and the serial list
                // narrow the result only when each is supplied, so a call with all three empty
                // returns serials from every bill of that type.
                var BillList = sqlContext.db.Queryable<BD.BD_Whs.InOutWhsSerialModel, BD.BD_Whs.InOutWhsDetailModel
                    , BD.BD_Whs.InOutWhsBillModel, BD.BD_Good.GoodsModel>((owsm, odm, obm, gm) =>
                    new JoinQueryInfos(JoinType.Inner, owsm.BillDID == odm.DID,
                    JoinType.Inner, odm.BillNo == obm.BillNo,
                    JoinType.Inner, odm.GoodsID == gm.GoodsID)).With(SqlWith.NoLock)
                    .Where((owsm, odm, obm) => obm.BillTypeID == 304)
                    .WhereIF(!string.IsNullOrEmpty(BillCode), (owsm, odm, obm) => obm.BillCode == BillCode)
                    .WhereIF(BillNo.HasValue, (owsm, odm, obm) => obm.BillNo == BillNo)
                    .WhereIF(!string.IsNullOrEmpty(Serial), owsm => Serials.Contains(owsm.Serial))
                    .Select((owsm, odm, obm, gm) => new
                    {
                        owsm.ID,
                        owsm.BillDID,
                        owsm.Serial,
                        owsm.CostPrice,
                        owsm.Remark,
                        obm.BillNo,
                        obm.BillCode,
                        odm.GoodsID,
                        gm.GoodsNo,
                        gm.GoodsName
                    }).OrderBy(SortingWay).ToList();

                LogHelper.Default.WriteInfo("查询成功");

                // Data holds the list of anonymous rows, which is empty when nothing matches and
                // still counts as success.
                result.Success = true;
                result.Data = BillList;
                result.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // Any exception from the query or sorting is reported only through Message, with
                // Data set to an empty string instead of a list.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
