/*
 * Serves an HTTP GET that returns one page of stock detail rows, optionally filtered by
 * comma-separated warehouse, position and goods ids. It splits the filters into arrays and builds
 * a SqlSugar join of stock detail with stock, goods, warehouse, position and two property tables.
 * Each filter is applied only when its parameter is non-empty, and the result is projected to flat
 * rows and paged. The outcome is wrapped in a ResultMsg, and exceptions are reported through its
 * Message instead of being thrown.
 */
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;

using SqlSugar;

using System.Linq;
using System.Web.Http;



using JalleDex.Log;
using System;

namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 库存详细查询
        /// </summary>
        /// <param name="WhsID"></param>
        /// <param name="WhsPtID"></param>
        /// <param name="GoodsID"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetGoodsStockDetail(string WhsID, string WhsPtID, string GoodsID, int pageIndex = 0, int pageSize = 0)
        {
            ResultMsg result = new ResultMsg();

            try
            {
                // Empty arrays give the query lambdas a non-null array to capture even when a
                // filter is absent; WhereIF skips that condition anyway.
                string[] WhsIds = new string[] { };

                string[] WhsPtIds = new string[] { };
                string[] GoodsIds = new string[] { };

                // A page index or size of zero falls back to the controller's own pageIndex and
                // pageSize members.
                if (pageIndex == 0) pageIndex = this.pageIndex;
                if (pageSize == 0) pageSize = this.pageSize;

                if (!string.IsNullOrEmpty(WhsID))
                {
                    // Split keeps each entry as written, so "3,7" gives ["3","7"] while "3, 7"
                    // gives "3" and " 7", and the leading space stays part of the compared id.
                    WhsIds = WhsID.Split(',');
                }

                if (!string.IsNullOrEmpty(WhsPtID))
                {
                    WhsPtIds = WhsPtID.Split(',');
                }

                if (!string.IsNullOrEmpty(GoodsID))
                {
                    GoodsIds = GoodsID.Split(',');
                }

                LogHelper.Default.WriteInfo("开始执行商品库存查询");

                // Inner joins drop detail rows that have no matching stock, goods, warehouse or
                // position record, while the left joins keep rows without property records and
                // leave PptNO and Value null. WITH(NOLOCK) is a SQL Server hint that reads without
                // shared locks. Each WhereIF adds its condition only when its first argument is
                // true, comparing the id's string form against the split values. Price comes from
                // the stock row but CostPrice from the detail row. ToPageList runs the query for
                // the requested page.
                var models = sqlContext.db.Queryable<GoodsStockDetailModel, GoodsStockModel, GoodsModel, WhsModel, WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>
                                                                 ((sd, gs, g, wm, wp, gp1, gp2) =>
                                new JoinQueryInfos(
                                              JoinType.Inner, sd.GoodsID == gs.GoodsID && sd.StockID == gs.StockID,
                                              JoinType.Inner, sd.GoodsID == g.GoodsID,
                                              JoinType.Inner, gs.WhsID == wm.WhsID,
                                              JoinType.Inner, sd.WhsPtID == wp.WhsPtID,
                                              JoinType.Left, sd.Ppt1ID == gp1.Ppt1ID,
                                              JoinType.Left, sd.Ppt2ID == gp2.Ppt2ID
                                  )).With("WITH(NOLOCK) ")
                                .WhereIF(!string.IsNullOrEmpty(WhsID), (sd, gs, g, wm) => WhsIds.Contains(wm.WhsID.ToString()))
                                                          .WhereIF(!string.IsNullOrEmpty(WhsPtID), (sd, gs, g, wm, wp) => WhsPtIds.Contains(wp.WhsPtID.ToString()))
                                                          .WhereIF(!string.IsNullOrEmpty(GoodsID), (sd, gs, g) => GoodsIds.Contains(g.GoodsID.ToString()))
                                                          .Select((sd, gs, g, wm, wp, gp1, gp2) => new
                                                          {
                                                              GoodsNo = g.GoodsNo,
                                                              GoodsName = g.GoodsName,
                                                              GoodsID = g.GoodsID,
                                                              WhsID = wm.WhsID,
                                                              WhsNO = wm.WhsNO,
                                                              WhsName = wm.WhsName,
                                                              WhsPtID = wp.WhsPtID,
                                                              WhsPtNO = wp.WhsPtNO,
                                                              WhsPtName = wp.WhsPtName,
                                                              Qty = sd.Qty,
                                                              Price = gs.Price,
                                                              CostPrice = sd.CostPrice,
                                                              BatchNumber = sd.BatchNumber,
                                                              ProductDate = sd.ProductDate,
                                                              EndDate = sd.EndDate,
                                                              Ppt1ID = sd.Ppt1ID,
                                                              Ppt2ID = sd.Ppt2ID,
                                                              PptNO1 = gp1.PptNO,
                                                              Value1 = gp1.Value,
                                                              PptNO2 = gp2.PptNO,
                                                              Value2 = gp2.Value
                                                          })

                                                          .ToPageList(pageIndex, pageSize);

                // This info log is reached only when the query and paging completed without
                // throwing.
                LogHelper.Default.WriteInfo("查询成功");

                result.Success = true;
                // Data carries the page of anonymous row objects.
                result.Data = models;
                result.Message = "查询成功";               
            }
            catch (Exception ex)
            {
                // Any exception, including database errors, ends here: Data becomes an empty
                // string rather than a list, and Message carries the exception text.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
