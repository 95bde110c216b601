/*
 * Maps PD_LossSpillDetail, one goods line of a loss-spill bill. It mirrors InOutWhsDetailModel,
 * except that it has no Price column and its BillDate is non-nullable. As there, SqlSugar ignores
 * the code strings, the custom-field object and the serial list, so they need separate handling;
 * the serials are stored in PD_LossSpillSerial.
 */
using System;
using System.Collections.Generic;
using SqlSugar;
namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_LossSpillDetail")]
    public class LossSpillDetailModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DID { get; set; }

        /// <summary>
        /// Links to the header by name and type: it matches the LossSpillBillModel key.
        /// </summary>
        public long BillNo { get; set; }

        /// <summary>
        /// Non-nullable DateTime, so a line built without a date gets DateTime.MinValue.
        /// </summary>
        public DateTime BillDate { get; set; }
        public string BarCode { get; set; }
        public long? GoodsID { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string GoodsNo { get; set; }

        public int? Ppt1ID { get; set; }

        public int? Ppt2ID { get; set; }

        public int WhsID { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }

        public int WhsPtID { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string WhsPtNO { get; set; }

        public int? UnitID { get; set; }

        /// <summary>
        /// Non-nullable while the quantity fields are nullable, so an unset factor reads as 0, not
        /// null.
        /// </summary>
        public decimal Convfactor { get; set; }

        public decimal? Qty { get; set; }

        /// <summary>
        /// 基本单位数量
        /// </summary>
        public decimal? BSQty { get; set; }
        public decimal? DeputyUnitQty { get; set; }

        public decimal? CostPrice { get; set; }
        /// <summary>
        /// 成本金额
        /// </summary>
        public decimal? GoodsCostTotal { get; set; }

        /// <summary>
        /// 价格方式
        /// </summary>
        public int InPutPrice { get; set; }

        public string Remark { get; set; }

        /// <summary>
        /// 批次号
        /// </summary>
        public string BatchNumber { get; set; }

        /// <summary>
        /// 生产日期
        /// </summary>
        public string ProductDate { get; set; }

        /// <summary>
        /// 到期日期
        /// </summary>
        public string EndDate { get; set; }

        /// <summary>
        /// 是否为此操作下的商品分配批次号
        /// </summary>
        public bool IsSelectBatch { get; set; }

        [SugarColumn(IsIgnore = true)]
        public Model.SS.BillDetailDefinedModel DetailDefined { get; set; }

        [SugarColumn(IsIgnore = true)]
        public List<LossSpillSerialModel> LossSpillSerial { get; set; }
    }
}
