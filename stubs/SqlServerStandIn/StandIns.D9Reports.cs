// Stand-ins for the host database's functions and procedures that D9App's phone reports on stock, sales, receivables
// and expenses call (D9PhoneReportClass): plain C# on the stand-in's tables, each doing what its callers read back.
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

static partial class StandIns
{
    static void RegisterD9Reports()
    {
        // dbo.UF_OT_Split_Int(list, separator): the whole numbers of a separated list, one row each, column typeid.
        Table("UF_OT_Split_Int", (e, a) =>
        {
            var rs = new ResultSet("typeid int");
            string separator = a.Length > 1 && a[1] != null ? Values.ToText(a[1]) : ",";
            foreach (var s in (Values.ToText(a[0]) ?? "").Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (long.TryParse(s, out var id)) rs.Add(id);
            return rs;
        });

        // PR_MdD9_VirtualStock: the virtual stock of each goods, i.e. the stock in the warehouses plus what purchase
        // orders still have to bring in, less what sale orders still have to send out (orders neither draft nor stopped,
        // BSQty less the completed ComQty). @WhsID and @GoodsID ('' = all) narrow it, @OperatorID (the phone's
        // LoginID) keeps to the warehouses its operator may use (UF_BD_IsAllKtypeLimit / UF_BD_KtypeLimit), @NotZero '1'
        // leaves out goods whose virtual quantity is 0. Rows sorted by @OrderStr (goodsno / vqty / Total, asc or desc),
        // then page @PageNo (from 1) of @PageSize rows; a second result set holds the sums Qty and Total of all rows.
        // Total is the virtual quantity at the stock's cost price (stock total / stock quantity).
        Procedure("PR_MdD9_VirtualStock", "@PageNo, @PageSize, @WhsID, @GoodsID, @OperatorID, @OrderStr, @NotZero", call =>
        {
            string whs = call.Str("@WhsID") ?? "", goods = call.Str("@GoodsID") ?? "";
            long op = PhoneOperator(call, call.Str("@OperatorID"));
            bool limited = Values.ToLong(call.Query("SELECT dbo.UF_BD_IsAllKtypeLimit(@Op)", ("@Op", op)).Rows[0][0]) == 1;
            string where(string column) =>
                (whs.Length > 0 ? $" AND {column} = @WhsID" : "")
                + (limited ? $" AND {column} IN (SELECT WhsID FROM dbo.UF_BD_KtypeLimit(@Op))" : "");
            var rows = call.Query($@"SELECT g.GoodsID, g.GoodsNo, g.GoodsName,
                (SELECT TOP 1 Unit FROM BD_Goods_Price WHERE GoodsID = g.GoodsID ORDER BY Convfactor) AS Unit,
                (SELECT SUM(Qty) FROM PD_GoodsStock k WHERE k.GoodsID = g.GoodsID {where("k.WhsID")}) AS Qty,
                (SELECT SUM(Total) FROM PD_GoodsStock k WHERE k.GoodsID = g.GoodsID {where("k.WhsID")}) AS StockTotal,
                (SELECT SUM(d.BSQty - ISNULL(d.ComQty, 0)) FROM PD_SellOrdDetail d JOIN PD_SellOrdBill b ON b.BillNo = d.BillNo
                    WHERE d.GoodsID = g.GoodsID AND b.IsDraft = 0 AND b.StopTag = 0 AND d.StopTag = 0 {where("d.WhsID")}) AS SellOrdQty,
                (SELECT SUM(d.BSQty - ISNULL(d.ComQty, 0)) FROM PD_PchOrdDetail d JOIN PD_PchOrdBill b ON b.BillNo = d.BillNo
                    WHERE d.GoodsID = g.GoodsID AND b.IsDraft = 0 AND b.StopTag = 0 AND d.StopTag = 0 {where("d.WhsID")}) AS BuyOrdQty
                FROM BD_Goods g WHERE g.Del = 0" + (goods.Length > 0 ? " AND g.GoodsID = @GoodsID" : ""),
                ("@WhsID", whs), ("@GoodsID", goods), ("@Op", op));

            var list = new List<object[]>();
            foreach (var r in rows.Rows)
            {
                decimal qty = AmountOf(r[4]), stockTotal = AmountOf(r[5]), sell = AmountOf(r[6]), buy = AmountOf(r[7]);
                decimal vqty = qty + buy - sell, price = qty != 0 ? Math.Round(stockTotal / qty, 4) : 0;
                if (call.Str("@NotZero") == "1" && vqty == 0) continue;
                list.Add(new object[] { r[0], r[1], r[2], r[3], qty, sell, buy, vqty, price, Math.Round(vqty * price, 2) });
            }
            var order = Regex.Match(call.Str("@OrderStr") ?? "", @"^\s*(\w+)(?:\s+(asc|desc))?\s*$", RegexOptions.IgnoreCase);
            int key = order.Success ? order.Groups[1].Value.ToLowerInvariant() switch { "vqty" => 7, "total" => 9, _ => 1 } : 1;
            Comparison<object[]> byKey = key == 1
                ? (x, y) => string.Compare(Values.ToText(x[1]), Values.ToText(y[1]), StringComparison.OrdinalIgnoreCase)
                : (x, y) => ((decimal)x[key]).CompareTo((decimal)y[key]);
            list.Sort(order.Groups[2].Value.Equals("desc", StringComparison.OrdinalIgnoreCase) ? (x, y) => byKey(y, x) : byKey);

            int size = (int)Math.Max(1, call.Long("@PageSize", 50)), page = (int)Math.Max(1, call.Long("@PageNo", 1));
            var body = new ResultSet("GoodsID bigint", "GoodsNo nvarchar(500)", "GoodsName nvarchar(500)", "Unit nvarchar(500)", "Qty decimal(18,4)",
                "SellOrdQty decimal(18,4)", "BuyOrdQty decimal(18,4)", "VQty decimal(18,4)", "Price decimal(18,4)", "Total decimal(18,2)");
            foreach (var r in list.Skip((page - 1) * size).Take(size)) body.Add(r);
            call.Send(body);
            call.Send(new ResultSet("Qty decimal(18,4)", "Total decimal(18,2)").Add(list.Sum(r => (decimal)r[7]), list.Sum(r => (decimal)r[9])));
            return 0;
        });
    }
}
