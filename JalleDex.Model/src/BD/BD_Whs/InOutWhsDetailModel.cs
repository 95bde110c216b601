/*
 * Maps PD_InOutWhsDetail, one goods line of an in/out warehouse bill, with unit, conversion
 * factor, quantities, prices and batch data. SqlSugar ignores the code strings (GoodsNo, WhsNO,
 * WhsPtNO), the custom-field object and the list of serial rows, so they must be handled apart
 * from the line itself. Most numeric columns are nullable, but Convfactor, WhsID and WhsPtID are
 * not, and they default to 0 when unset.
 */
using System;
using System.Collections.Generic;
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_InOutWhsDetail")]
    public class InOutWhsDetailModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DID { get; set; }

        /// <summary>
        /// Carries the header's number; it has the same name and long type as the InOutWhsBillModel
        /// key.
        /// </summary>
        public long BillNo { get; set; }

        public DateTime? BillDate { get; set; }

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
        /// Non-nullable, unlike Qty and BSQty, so an unset factor reads as 0 rather than null.
        /// </summary>
        public decimal Convfactor { get; set; }

        public decimal? Qty { get; set; }

        /// <summary>
        /// 基本单位数量
        /// </summary>
        public decimal? BSQty { get; set; }
        public decimal? DeputyUnitQty { get; set; }
        public decimal? Price { get; set; }
        /// <summary>
        /// 成本价，含税
        /// </summary>
        public decimal? CostPrice { get; set; }
        /// <summary>
        /// 成本金额
        /// </summary>
        public decimal? GoodsCostTotal { get; set; }

        public string Remark { get; set; }

        /// <summary>
        /// 价格方式
        /// </summary>
        public int InPutPrice { get; set; }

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

        /// <summary>
        /// Ignored by SqlSugar; the InOutWhsSerialModel rows it holds are stored in
        /// PD_InOutWhsSerial.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<InOutWhsSerialModel> InOutWhsSerial { get; set; }
    }
}
