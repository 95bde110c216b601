/*
 * Returns one page of stored purchase and sell price history as a web GET action. Each history row
 * is inner-joined to its business-unit record, its goods record and the goods price row for the
 * same unit. Optional comma-separated ID lists narrow the goods and business units. Success or the
 * exception message is wrapped in a ResultMsg.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace JalleDex.Controllers.BasicData
{
    public partial class BasicController : MasterController
    {
        [HttpGet]
        public ResultMsg GetPriceTrail(string GoodsID, string BtypeID, int pageIndex = 0, int pageSize = 0)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                // The empty arrays keep the filter lambdas' captured lists non-null. Each filter
                // only applies when its parameter is non-empty.
                string[] GoodsIds = new string[] { };
                string[] BtypeIds = new string[] { };
                if (!string.IsNullOrEmpty(GoodsID))
                {
                    // Split does not trim, so "3, 7" yields " 7", which matches no ID.
                    GoodsIds = GoodsID.Split(',');
                }
                if (!string.IsNullOrEmpty(BtypeID))
                {
                    BtypeIds = BtypeID.Split(',');
                }
                // Zero means the caller gave no paging, so the controller-wide defaults are used.
                if (pageIndex == 0)
                {
                    pageIndex = base.pageIndex;
                }
                if (pageSize == 0)
                {
                    pageSize = base.pageSize;
                }
                LogHelper.Default.WriteInfo("开始执行价格跟踪查询");
                // The inner joins drop trail rows with no matching business unit or goods, or no
                // price row for the same unit. IDs are compared as text, so GoodsID "3,7" keeps
                // rows whose GoodsID is 3 or 7.
                var data = sqlContext.db.Queryable<Model.BD.BD_BasicData.PriceTrailModel, Model.BD.BD_BasicData.BtypeModel, Model.BD.BD_Good.GoodsModel, Model.BD.BD_Good.GoodsPriceModel>((pt1, bm, gm, gp) => new JoinQueryInfos(
                    JoinType.Inner,pt1.BtypeID==bm.BTypeID,
                    JoinType.Inner,pt1.GoodsID==gm.GoodsID,
                    JoinType.Inner,pt1.GoodsID==gp.GoodsID&&pt1.UnitID==gp.UnitID
                ))
                    .With("WITH(NOLOCK) ")
                    .WhereIF(!string.IsNullOrEmpty(GoodsID), pt1 => GoodsIds.Contains(pt1.GoodsID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(BtypeID), pt1 => BtypeIds.Contains(pt1.BtypeID.ToString()))
                    .Select((pt1, bm, gm, gp) => new
                    {
                        gm.GoodsID,
                        gm.GoodsNo,
                        gm.GoodsName,
                        bm.BTypeID,
                        bm.BTypeCode,
                        bm.BTypeName,
                        pt1.PchPrice,
                        pt1.SellPrice,
                        pt1.PchDis,
                        pt1.SellDis,
                        pt1.PchDate,
                        pt1.SellDate,
                        pt1.PchTaxRate,
                        pt1.SellTaxRate,
                        gp.Unit,
                        gp.UnitID
                    })
            .ToPageList(pageIndex,pageSize);
                LogHelper.Default.WriteInfo("查询成功");
                result.Success = true;
                result.Data = data;
                result.Message = "查询成功";
            }
            catch(Exception ex)
            {
                // Failures are not logged here. The caller gets an empty-string Data and the
                // exception's message.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
