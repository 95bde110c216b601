/*
 * Serves a paged goods-archive lookup over HTTP GET. Each goods row is joined to its category, its
 * unit-and-price rows and its optional custom values, and narrowed by whichever filters are
 * non-empty. The selected columns go back in a ResultMsg. Any exception becomes a failed ResultMsg
 * that carries the exception text, not an HTTP error.
 */
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Management;
using JalleDex.Model.BD;
using JalleDex.Model.BD.BD_Good;
using System.Linq.Expressions;

using JalleDex.Common;
using JalleDex.Log;
namespace JalleDex.Controllers.Good
{
    public partial class GoodController : MasterController
    {

        #region 商品档案
        /// <summary>
        /// 获取商品档案
        /// </summary>
        /// <param name="GoodsID">GoodsID</param>
        /// <param name="GoodsNo">商品编码</param>
        /// <param name="GoodsName">商品名称</param>
        /// <param name="Spec">规格</param>
        /// <param name="BarCode">条码</param>
        /// <param name="TypeCode">商品分类</param>
        /// <param name="Model">型号</param>
        /// <param name="Stt">状态</param>
        /// <param name="SearchMerger">输入框条件</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页数量</param>
        /// <returns>返回商品档案</returns>
        [HttpGet]
        public ResultMsg GetGoodsFiles(string GoodsID, string GoodsNo, string GoodsName, string Spec, string BarCode, string TypeCode, string Model, int? Stt, string SearchMerger = "", int pageIndex = 0, int pageSize = 0)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行商品档案查询");

                // GoodsID may list several ids joined by commas. Each piece is compared exactly as
                // split against the id's string form, so "5,9" matches ids 5 and 9. An empty array
                // is harmless, because that filter only applies when GoodsID is non-empty.
                string[] GoodsIds = new string[0];
                if (!string.IsNullOrEmpty(GoodsID))
                {
                    GoodsIds = GoodsID.Split(',');
                }
                // A zero page index or page size stands for "not given" and falls back to the
                // controller's own pageIndex and pageSize members.
                if (pageIndex == 0)
                {
                    pageIndex = this.pageIndex;
                }
                if (pageSize == 0)
                {
                    pageSize = this.pageSize;
                }
                // The type and price joins are inner joins, so goods missing either row are
                // dropped, and a good with several price rows returns once per row. The
                // custom-value join is a left join, so goods without one keep null CustVal
                // columns. NOLOCK lets the read skip shared locks, at the cost of possibly seeing
                // uncommitted rows. Each WhereIF is ANDed with the others. The Stt filter maps 0
                // to false and any other number to true. SearchMerger matches if any of its six
                // fields contains the text.
                var query = sqlContext.db.Queryable<GoodsModel, GoodsTypeModel, GoodsPriceModel, GoodsCustomValModel>((g, gt, gp, gc) =>
                              new JoinQueryInfos(
                              JoinType.Inner, g.GoodsTypeID == gt.GoodsTypeID,
                               JoinType.Inner, g.GoodsID == gp.GoodsID,
                               JoinType.Left, g.GoodsID == (long)gc.BaseID))
                             .With(SqlWith.NoLock)
                             .WhereIF(!string.IsNullOrEmpty(GoodsID), g => GoodsIds.Contains(g.GoodsID.ToString()))
                             .WhereIF(!string.IsNullOrEmpty(GoodsNo), g => g.GoodsNo.Contains(GoodsNo))
                             .WhereIF(!string.IsNullOrEmpty(GoodsName), g => g.GoodsName.Contains(GoodsName))
                             .WhereIF(!string.IsNullOrEmpty(Spec), g => g.Spec.Contains(Spec))
                             .WhereIF(!string.IsNullOrEmpty(BarCode), (g, gt, gp) => gp.BarCode.Contains(BarCode))
                             .WhereIF(!string.IsNullOrEmpty(TypeCode), (g, gt) => gt.TypeCode.Contains(TypeCode))
                             .WhereIF(!string.IsNullOrEmpty(Model), g => g.Model.Contains(Model))
                             .WhereIF(Stt != null, g => g.Stt == Convert.ToBoolean(Stt))
                             .WhereIF(!string.IsNullOrEmpty(SearchMerger), (g, gt, gp) => g.GoodsNo.Contains(SearchMerger) || g.GoodsName.Contains(SearchMerger) || g.Spec.Contains(SearchMerger)
                             || gp.BarCode.Contains(SearchMerger) || gt.TypeCode.Contains(SearchMerger) || g.Model.Contains(SearchMerger))
                             .Select((g, gt, gp, gc) => new
                             {
                                 g.GoodsID, g.GoodsNo, g.GoodsName, g.GoodsAbbName, g.Spell, g.Spec, g.Model, g.Stt, g.Place, g.KG, g.Brand, g.PIC, g.ValidDays, g.NearbyDays, g.DefaultTax, g.CreateDate, g.UpdateDate,//商品档案
                                 gt.GoodsTypeID, gt.TypeCode, gt.TypeName,//商品分类
                                 gp.UnitID, gp.Unit, gp.Convfactor, gp.BarCode, gp.Price1, gp.Price2, gp.Price3, gp.Price4, gp.Price5, gp.Price6, gp.Price7, gp.Price8, gp.Price9, gp.Price10,
                                 gp.Price11, gp.Price12, gp.Price13, gp.Price14, gp.Price15, gp.Price16, gp.Price17, gp.Price18, gp.Price19, gp.Price20, gp.IsBuyDefaultUnit, gp.IsSaleDefaultUnit, gp.IsStockDefaultUnit,//商品单位
                                 gc.CustVal1, gc.CustVal2, gc.CustVal3, gc.CustVal4, gc.CustVal5//商品自定义
                             }).ToPageList(pageIndex, pageSize);

                // Data holds only the requested page of anonymous rows, not a total count.
                LogHelper.Default.WriteInfo("查询成功");
                result.Success = true;
                result.Data = query;
                result.Message = "查询成功";
            }
            catch (Exception error)
            {
                // Data is set to an empty string rather than null, and only the exception message
                // is returned to the caller.
                result.Success = false;
                result.Data = "";
                result.Message = error.Message;
            }
            return result;
        }
        #endregion

    }
}
