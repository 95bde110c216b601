/*
 * Maps rows of the PD_BillType table through SqlSugar, one row per bill type with its code, table
 * names, serial and sort order.
 */
using SqlSugar;

namespace JalleDex.Model.PD.PD_Bill
{
    [SugarTable("PD_BillType")]
    public class BillTypeModel
    { 

        /// <summary>
        /// BillTypeID has no SugarColumn attribute, so this class declares no key here.
        /// </summary>
        public int BillTypeID { get; set; }

        public string BillName { get; set; }

        public string BillCode { get; set; }

        public string BillTable { get; set; }

        public string BillDetail { get; set; }

        public int CanPost { get; set; }

        public int SettleType { get; set; }

        public int InOutType { get; set; }

        public string BillSerial { get; set; }

        public int SortId { get; set; }

    }
}
