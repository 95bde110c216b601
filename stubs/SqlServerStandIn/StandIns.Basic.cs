// Stand-in for the host database's procedure UP_BD_CheckUsed, which the JalleDex Web API calls before it deletes a
// customer/supplier (BasicController.DeleteBtype: @BillID, @BillPreFix = 'B') or a goods record
// (GoodController.DeleteGoods: @GoodsID, @TypeNo = 'P'). It answers one row, one column: where the record is still in
// use, '' when nowhere. "In use" is read off the stand-in's tables: a bill of a type registered in PD_BillType whose
// header (BillTable, by BTypeID) or lines (BillDetail, by GoodsID) name the record, and for goods also stock on hand
// (PD_GoodsStock with Qty <> 0).
namespace SqlServerStandIn;

static partial class StandIns
{
    static void RegisterBasic()
    {
        Procedure("UP_BD_CheckUsed", "@BillID, @BillPreFix", call =>
        {
            var kind = (call.Str("@BillPreFix") ?? call.Str("@TypeNo") ?? "").Trim().ToUpperInvariant();
            var id = call["@BillID"] ?? call["@GoodsID"];
            string usedIn = "";
            if (kind is "B" or "P")
            {
                var (column, tableColumn) = kind == "B" ? ("BTypeID", "BillTable") : ("GoodsID", "BillDetail");
                var bills = call.Query($"SELECT BillName, {tableColumn} FROM PD_BillType WHERE ISNULL({tableColumn}, '') <> '' ORDER BY BillTypeID");
                foreach (var row in bills.Rows)
                {
                    var table = Values.ToText(row[1]).Replace("]", "");
                    try
                    {
                        if (call.Query($"SELECT TOP 1 1 FROM [{table}] WHERE {column} = @id", ("@id", id)).Rows.Count > 0) { usedIn = Values.ToText(row[0]); break; }
                    }
                    catch (Exception) { } // a bill table without that column does not name the record
                }
                if (usedIn == "" && kind == "P" && call.Query("SELECT TOP 1 1 FROM PD_GoodsStock WHERE GoodsID = @id AND Qty <> 0", ("@id", id)).Rows.Count > 0)
                    usedIn = "库存";
            }
            call.Send(new ResultSet("UsedIn nvarchar(100)").Add(usedIn));
            return 0;
        });
    }
}
