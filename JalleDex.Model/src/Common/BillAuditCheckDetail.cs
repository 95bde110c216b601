//模型匹配--配置明细通过后返回的值
namespace JalleDex.Model.Common
{
    /// <summary>
    /// Plain class with no table mapping. GoodsID is an int here, while the stock and bill entities
    /// use long.
    /// </summary>
    public class BillAuditCheckDetail
    {
        public int GoodsID { get; set; }
        public string GoodsName { get; set; }
        public int UnitID { get; set; }
        public decimal TaxPrice { get; set; }
        public decimal BSQty { get; set; }
        public int WhsID { get; set; }
        public bool Gift { get; set; }

        /// <summary>
        /// 该字段要对数据库进行影响
        /// </summary>
        public decimal Price { get; set; }
    }
}
