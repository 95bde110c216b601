using SqlSugar;
using System;

namespace JalleDex.Model.SS
{
    /// <summary>
    /// Custom fields for one bill header, keyed by BillType and BillNo; it has the same slots as
    /// the detail version but no detail keys.
    /// </summary>
    [SugarTable("SS_BillIndexDefined")]
    public class BillIndexDefinedModel
    {
        /// <summary>
        /// 自增键，系统自增ID,客户无需接触关注
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int? ID { get; set; }
        /// <summary>
        /// 单据类型
        /// </summary>
		public int? BillType { get; set; }

        /// <summary>
        /// 主键
        /// </summary>
        public int? BillNo { get; set; }

        /// <summary>
        /// 自定义文本1
        /// </summary>
        public string TaxtDefined1 { get; set; }
        /// <summary>
        /// 自定义文本2
        /// </summary>
        public string TaxtDefined2 { get; set; }
        /// <summary>
        /// 自定义文本3
        /// </summary>
        public string TaxtDefined3 { get; set; }
        /// <summary>
        /// 自定义文本4
        /// </summary>
        public string TaxtDefined4 { get; set; }
        /// <summary>
        /// 自定义文本5
        /// </summary>
        public string TaxtDefined5 { get; set; }
        /// <summary>
        /// 自定义文本6
        /// </summary>
        public string TaxtDefined6 { get; set; }
        /// <summary>
        /// 自定义文本7
        /// </summary>
        public string TaxtDefined7 { get; set; }
        /// <summary>
        /// 自定义文本8
        /// </summary>
        public string TaxtDefined8 { get; set; }
        /// <summary>
        /// 自定义文本9
        /// </summary>
        public string TaxtDefined9 { get; set; }
        /// <summary>
        /// 自定义文本10
        /// </summary>
        public string TaxtDefined10 { get; set; }
        /// <summary>
        /// 自定义文本11
        /// </summary>
        public string TaxtDefined11 { get; set; }
        /// <summary>
        /// 自定义文本12
        /// </summary>
        public string TaxtDefined12 { get; set; }
        /// <summary>
        /// 自定义文本13
        /// </summary>
        public string TaxtDefined13 { get; set; }
        /// <summary>
        /// 自定义文本14
        /// </summary>
        public string TaxtDefined14 { get; set; }
        /// <summary>
        /// 自定义文本15
        /// </summary>
        public string TaxtDefined15 { get; set; }

        /// <summary>
        /// 自定义数字1
        /// </summary>
        public decimal? NumberDefined1 { get; set; }
        /// <summary>
        /// 自定义数字2
        /// </summary>
        public decimal? NumberDefined2 { get; set; }
        /// <summary>
        /// 自定义数字3
        /// </summary>
        public decimal? NumberDefined3 { get; set; }
        /// <summary>
        /// 自定义数字4
        /// </summary>
        public decimal? NumberDefined4 { get; set; }
        /// <summary>
        /// 自定义数字5
        /// </summary>
        public decimal? NumberDefined5 { get; set; }
        /// <summary>
        /// 自定义数字6
        /// </summary>
        public decimal? NumberDefined6 { get; set; }
        /// <summary>
        /// 自定义数字7
        /// </summary>
        public decimal? NumberDefined7 { get; set; }
        /// <summary>
        /// 自定义数字8
        /// </summary>
        public decimal? NumberDefined8 { get; set; }
        /// <summary>
        /// 自定义数字9
        /// </summary>
        public decimal? NumberDefined9 { get; set; }
        /// <summary>
        /// 自定义数字10
        /// </summary>
        public decimal? NumberDefined10 { get; set; }
        /// <summary>
        /// 自定义日期1
        /// </summary>
        public DateTime? DateDefined1 { get; set; }
        /// <summary>
        /// 自定义日期2
        /// </summary>
        public DateTime? DateDefined2 { get; set; }
        /// <summary>
        /// 自定义日期3
        /// </summary>
        public DateTime? DateDefined3 { get; set; }
    }
}
