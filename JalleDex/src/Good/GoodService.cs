using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using D9.Services.Service;
using JalleDex.Data;
using JalleDex.Model.BD.BD_Good;

namespace JalleDex.Controllers.Good
{
    /// <summary>
    /// 商品保存服务：商品档案、单位价格、条码、图片、单位换算率、库位及配置价格，写入本次请求令牌(auth)对应的账套
    /// </summary>
    public class GoodService
    {
        /// <summary>
        /// The context is built from the "auth" header when the service is constructed. This only
        /// works inside a request, where HttpContext.Current is set. A missing header is passed on
        /// as an empty string.
        /// </summary>
        private readonly SqlContext sqlContext = new SqlContext(HttpContext.Current.Request.Headers["auth"] ?? "");

        /// <summary>
        /// 保存商品（编辑）：商品档案、单位价格、条码（整体替换）、图片（依次为 Graph1-Graph5）、单位换算率、库位（整体替换）
        /// </summary>
        public QueryResultModel<GoodViewModel> SaveGoodInfo(GoodsModel goods, List<GoodsPriceModel> goodsPrices, List<GoodsBarCodeModel> goodsBarCodes,
            List<GoodsGraphModel> goodsGraphs, List<GoodsUnitsModel> goodsUnitJoins, List<GoodsStorageSectionModel> goodsStorageSections, BaseToken user)
        {
            var result = new QueryResultModel<GoodViewModel>();
            // This check runs before the transaction opens, so more than 5 images writes nothing
            // at all.
            if (goodsGraphs != null && goodsGraphs.Count > 5)
            {
                result.msg = "商品图片只能最多保存5张";
                return result;
            }
            try
            {
                sqlContext.db.BeginTran();

                //图片：新图片入库，按顺序对应 Graph1-Graph5
                if (goodsGraphs != null)
                {
                    // The five slots start as null and end as 0 when unused. Example: 2 images
                    // fill Graph1 and Graph2, and Graph3 to Graph5 become 0.
                    long?[] graphIds = new long?[5];
                    for (int i = 0; i < goodsGraphs.Count; i++)
                    {
                        GoodsGraphModel graph = goodsGraphs[i];
                        // A GraphID of null or 0 marks a new image to insert. Any other ID is used
                        // as it stands.
                        if (graph.GraphID == null || graph.GraphID == 0)
                        {
                            graph.GraphName = string.IsNullOrEmpty(graph.GraphName) ? graph.FileName : graph.GraphName;
                            graph.GraphID = sqlContext.db.Insertable(graph).ExecuteReturnIdentity();
                        }
                        graphIds[i] = graph.GraphID;
                    }
                    goods.Graph1 = graphIds[0] ?? 0;
                    goods.Graph2 = graphIds[1] ?? 0;
                    goods.Graph3 = graphIds[2] ?? 0;
                    goods.Graph4 = graphIds[3] ?? 0;
                    goods.Graph5 = graphIds[4] ?? 0;
                    sqlContext.db.Updateable(goods).UpdateColumns(it => new { it.Graph1, it.Graph2, it.Graph3, it.Graph4, it.Graph5 }).ExecuteCommand();
                }

                //商品档案
                goods.GoodsAbbName = goods.GoodsAbbName ?? "";
                goods.Spell = goods.Spell ?? "";
                goods.Spec = goods.Spec ?? "";
                goods.Model = goods.Model ?? "";
                goods.Place = goods.Place ?? "";
                goods.Brand = goods.Brand ?? "";
                goods.Remark = goods.Remark ?? "";
                goods.UpdateDate = DateTime.Now;
                // Only the listed columns are written. Every other column of the goods row keeps
                // its stored value.
                sqlContext.db.Updateable(goods).UpdateColumns(it => new
                {
                    it.GoodsName,
                    it.GoodsTypeID,
                    it.GoodsAbbName,
                    it.Spell,
                    it.Spec,
                    it.Model,
                    it.Place,
                    it.Brand,
                    it.Remark,
                    it.KG,
                    it.DefaultTax,
                    it.Bakd1,
                    it.IsCalculateCube,
                    it.UpdateDate
                }).ExecuteCommand();

                //单位价格
                foreach (GoodsPriceModel price in goodsPrices)
                {
                    // Each price row is matched by its own key. Convfactor and the default flags
                    // are not written here; the factors come from goodsUnitJoins below.
                    sqlContext.db.Updateable(price).UpdateColumns(it => new
                    {
                        it.Unit, it.BarCode, it.Stt,
                        it.Price1, it.Price2, it.Price3, it.Price4, it.Price5, it.Price6, it.Price7, it.Price8, it.Price9, it.Price10,
                        it.Price11, it.Price12, it.Price13, it.Price14, it.Price15, it.Price16, it.Price17, it.Price18, it.Price19, it.Price20
                    }).ExecuteCommand();
                }

                //单位换算率
                if (goodsUnitJoins != null)
                {
                    foreach (GoodsUnitsModel unit in goodsUnitJoins)
                    {
                        // A unit with no price row for this goods updates nothing and raises no
                        // error.
                        sqlContext.db.Updateable<GoodsPriceModel>().SetColumns(a => new GoodsPriceModel { Convfactor = unit.CvtRate })
                            .Where(a => a.GoodsID == goods.GoodsID && a.UnitID == unit.UnitID).ExecuteCommand();
                    }
                }

                //条码
                sqlContext.db.Ado.ExecuteCommand("DELETE FROM BD_Goods_BarCode WHERE GoodsID = @GoodsID", new { GoodsID = goods.GoodsID });
                sqlContext.db.Insertable(goodsBarCodes).ExecuteCommand();

                //库位
                if (goodsStorageSections != null)
                {
                    sqlContext.db.Ado.ExecuteCommand("DELETE FROM BD_Goods_DftWhs WHERE GoodsID = @GoodsID", new { GoodsID = goods.GoodsID });
                    foreach (GoodsStorageSectionModel section in goodsStorageSections)
                    {
                        sqlContext.db.Ado.ExecuteCommand("INSERT INTO BD_Goods_DftWhs (GoodsID, WhsID, WhsPtID) VALUES (@GoodsID, @WhsID, @WhsPtID)",
                            new { GoodsID = goods.GoodsID, WhsID = section.WarehouseID, WhsPtID = section.StorageSectionID });
                    }
                }

                // Images, goods, prices, factors, barcodes and locations are committed together. A
                // failure at any step rolls all of them back.
                sqlContext.db.CommitTran();
                result.Success = true;
                result.msg = "保存成功";
                result.Model = new GoodViewModel { ID = goods.GoodsID };
            }
            catch (Exception ex)
            {
                sqlContext.db.RollbackTran();
                result.Success = false;
                result.msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 保存商品配置价格（各单位的 Price1-Price20）
        /// </summary>
        public goodsBaseQueryResultDto SaveCfgGoodsPice_v2(GoodsModel goods, List<GoodsPriceModel> cfgPrices, BaseToken user)
        {
            // A null message means success. On failure goodid is 0 and msg carries the exception
            // text.
            string msg = SaveCfgPrices(goods, cfgPrices);
            return new goodsBaseQueryResultDto { goodid = msg == null ? goods.GoodsID : 0, msg = msg ?? "操作成功" };
        }

        /// <summary>
        /// 保存商品配置价格（各单位的 Price1-Price20）
        /// </summary>
        public goodsBaseQueryResultDtoForP9 SaveCfgGoodsPiceForCS(GoodsModel goods, List<GoodsPriceModel> cfgPrices, LoginUser user)
        {
            string msg = SaveCfgPrices(goods, cfgPrices);
            return new goodsBaseQueryResultDtoForP9 { goodid = msg == null ? goods.GoodsID : 0, msg = msg ?? "操作成功" };
        }

        /// <summary>
        /// P9 微信商城的商品数据刷新：商城不属于本系统，本系统也没有配置任何商城，因此无可刷新
        /// </summary>
        public void UpdateP9WxGood(long? goodsID, string companyId)
        {
        }

        /// <summary>
        /// 写入配置价格；成功返回 null，否则返回错误信息
        /// </summary>
        private string SaveCfgPrices(GoodsModel goods, List<GoodsPriceModel> cfgPrices)
        {
            try
            {
                // The price rows and the goods UpdateDate are committed together, or rolled back
                // together if any of them fails.
                sqlContext.db.BeginTran();
                foreach (GoodsPriceModel price in cfgPrices)
                {
                    // Only Price1 to Price20 are written, on the row matched by the price model's
                    // key.
                    sqlContext.db.Updateable(price).UpdateColumns(it => new
                    {
                        it.Price1, it.Price2, it.Price3, it.Price4, it.Price5, it.Price6, it.Price7, it.Price8, it.Price9, it.Price10,
                        it.Price11, it.Price12, it.Price13, it.Price14, it.Price15, it.Price16, it.Price17, it.Price18, it.Price19, it.Price20
                    }).ExecuteCommand();
                }
                sqlContext.db.Updateable<GoodsModel>().SetColumns(it => it.UpdateDate == DateTime.Now).Where(it => it.GoodsID == goods.GoodsID).ExecuteCommand();
                sqlContext.db.CommitTran();
                return null;
            }
            catch (Exception ex)
            {
                sqlContext.db.RollbackTran();
                return ex.Message;
            }
        }
    }
}
