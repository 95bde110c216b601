// Stand-ins for the host database's functions that D9App's phone reports on orders, bills and serial numbers call
// (D9PhoneReportClass): plain C# on the stand-in's tables, each doing what its callers read back.
namespace SqlServerStandIn;

static partial class StandIns
{
    static void RegisterD9Bills()
    {
        // dbo.FN_MdD9_SwapperAuxUnitQty(baseQty, baseUnit, unit2, unit3, rate2, rate3): a base quantity written out in
        // the goods' larger units, largest first, e.g. 26 with 箱 = 12 gives '2箱2瓶'; a negative quantity gets '-'.
        Scalar("FN_MdD9_SwapperAuxUnitQty", (e, a) =>
        {
            if (a[0] == null) return null;
            decimal qty = Values.ToDecimal(a[0]), rest = Math.Abs(qty);
            decimal rate2 = a[4] == null ? 1 : Values.ToDecimal(a[4]), rate3 = a[5] == null ? 1 : Values.ToDecimal(a[5]);
            string text = "";
            foreach (var (rate, unit) in new[] { (rate3, Values.ToText(a[3])), (rate2, Values.ToText(a[2])) })
                if (rate > 1 && rest >= rate)
                {
                    text += Math.Floor(rest / rate).ToString(System.Globalization.CultureInfo.InvariantCulture) + unit;
                    rest %= rate;
                }
            if (rest != 0) text += rest.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + Values.ToText(a[1]);
            return qty < 0 ? "-" + text : text;
        });

        // dbo.UF_PD_GetBillStt(billNo, kind): how far a bill has been called into later bills, from its lines' completed
        // quantity ComQty against BSQty: 0 nothing called, 1 partly, 2 wholly. kind 2 = sale side, 1 = purchase side; the
        // lines are the order's (PD_SellOrdDetail / PD_PchOrdDetail), else the bill's (PD_SellDetail / PD_PchDetail).
        Scalar("UF_PD_GetBillStt", (e, a) =>
        {
            bool sale = Values.ToLong(a[1]) == 2;
            foreach (var lines in (sale ? new[] { 200L, 201L } : new[] { 100L, 101L }).Select(t => BillKinds[t].Detail))
            {
                var rs = e.Query($"SELECT COUNT(*), SUM(CASE WHEN ABS(IFNULL(ComQty,0)) >= ABS(IFNULL(BSQty,0)) THEN 1 ELSE 0 END), SUM(CASE WHEN IFNULL(ComQty,0) <> 0 THEN 1 ELSE 0 END) FROM {lines} WHERE BillNo = @b",
                    out _, new() { ["@b"] = a[0] });
                long count = Values.ToLong(rs.Rows[0][0]);
                if (count == 0) continue;
                return Values.ToLong(rs.Rows[0][1]) == count ? 2L : Values.ToLong(rs.Rows[0][2]) > 0 ? 1L : 0L;
            }
            return 0L;
        });

        // dbo.FN_MdD9_BillSerial(detailID, billType): the serial numbers of one bill line, comma-separated in the order
        // they were entered; billType is the bill's type number (201...) or its phone name (Sale...), its serial table
        // that of BillKinds (StandIns.Bills.cs).
        Scalar("FN_MdD9_BillSerial", (e, a) =>
        {
            string billType = Values.ToText(a[1]) ?? "";
            string table = (PhoneBillTypes.TryGetValue(billType, out long type) || long.TryParse(billType, out type)) && BillKinds.TryGetValue(type, out var kind) ? kind.Serial : null;
            if (table == null || a[0] == null) return null;
            var rs = e.Query($"SELECT group_concat(Serial, ',') FROM (SELECT Serial FROM {table} WHERE BillDID = @d ORDER BY rowid)", out _, new() { ["@d"] = a[0] });
            return rs.Rows[0][0];
        });
    }
}
