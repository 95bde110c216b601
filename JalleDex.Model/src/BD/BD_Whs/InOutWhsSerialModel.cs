/*
 * Maps PD_InOutWhsSerial, one serial number per row with a BillTypeID, a long BillDID, an optional
 * cost price and a remark.
 */
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_InOutWhsSerial")]
    public class InOutWhsSerialModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long ID { get; set; }
        public int BillTypeID { get; set; }
        public string Serial { get; set; }

        public long BillDID { get; set; }

        public decimal? CostPrice { get; set; }
        public string Remark { get; set; }
    }
}
