using System.Collections.Generic;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品保存参数 (api/Good/SaveGoodsInfo)：商品档案及其单位价格、条码、图片、单位换算、库位
    /// </summary>
    public class GoodsInfoModel
    {
        /// <summary>
        /// Goods is the header row. The lists below hold its prices, barcodes, images, unit rates
        /// and default locations.
        /// </summary>
        public GoodsModel Goods { get; set; }
        public List<GoodsPriceModel> GoodsPrices { get; set; }
        public List<GoodsBarCodeModel> GoodsBarCodes { get; set; }
        /// <summary>
        /// This list is a separate property from GoodsModel.GoodGraph. Filling one does not fill
        /// the other.
        /// </summary>
        public List<GoodsGraphModel> GoodGraphs { get; set; }
        /// <summary>
        /// 商品计量单位换算率（UnitID、CvtRate）
        /// </summary>
        public List<GoodsUnitsModel> GoodsUnitJoins { get; set; }
        public List<GoodsStorageSectionModel> GoodsStorageSections { get; set; }
    }

    /// <summary>
    /// 商品库位（默认仓库及货位，存于 BD_Goods_DftWhs）
    /// </summary>
    public class GoodsStorageSectionModel
    {
        /// <summary>
        /// This class has no SugarTable attribute, so its property names do not map to
        /// BD_Goods_DftWhs columns by themselves. WarehouseID goes to WhsID and StorageSectionID
        /// goes to WhsPtID.
        /// </summary>
        public long? GoodsID { get; set; }
        public string CompanyID { get; set; }
        /// <summary>
        /// 仓库ID (WhsID)
        /// </summary>
        public int? WarehouseID { get; set; }
        /// <summary>
        /// 库位ID (WhsPtID)
        /// </summary>
        public int? StorageSectionID { get; set; }
    }

    /// <summary>
    /// 商品配置价格参数 (api/Good/SaveGoodsInfoInCfgPrice)
    /// </summary>
    public class GoodsPriceRequest
    {
        public long? GoodsID { get; set; }
        public List<GoodsPriceModel> cfgPrices { get; set; }
        public string openid { get; set; }
    }

    /// <summary>
    /// 保存后的商品
    /// </summary>
    public class GoodViewModel
    {
        public long? ID { get; set; }
    }

    /// <summary>
    /// 商品配置价格保存结果
    /// </summary>
    public class goodsBaseQueryResultDto
    {
        public long? goodid { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// 商品配置价格保存结果 (ForCS)
    /// </summary>
    public class goodsBaseQueryResultDtoForP9
    {
        public long? goodid { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// 查询/保存结果
    /// </summary>
    public class QueryResultModel<T>
    {
        public bool Success { get; set; }
        public string msg { get; set; }
        public T Model { get; set; }
    }
}
