/*
 * Builds and runs a paged query that lists individual serial-numbered items from many kinds of
 * posted (non-draft) bills, and returns the page as a DataTable. The JSON request is deserialized
 * first. Its trimmed fields go into SQL parameters, and its non-empty fields decide which filter
 * clauses are added. A warehouse-permission fragment from D9PhoneSystemClass.GetUserLimit is
 * spliced in after those rows, and the page number in CountNub becomes a Row BETWEEN range. The
 * finished SQL runs against the database named by DbName, and the table is handed to
 * PublicParmBackClass.PhoneBackResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http.Results;
using D9App.CodeClass;
using D9App.DBManager;
using log4net;
using Newtonsoft.Json;

// ReSharper disable RedundantAssignment
// ReSharper disable once CheckNamespace
namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {

    #region 出库成本查询(GetSerialTrackReport)

    /// <summary>
    /// 出库成本查询(GetSerialTrackReport)
    /// </summary>
    public HttpResponseMessage GetSerialTrackReport(dynamic jsonData)
    {
        // The request text is trimmed and mapped onto GetSerialTrackReportRootObject. KTypeID,
        // PTypeID, BeginDate, EndDate, Serial, CountNub, LoginID and DbName are all read below, so
        // a field missing from the JSON leaves a null that makes the later Trim, Length or
        // int.Parse calls throw.
        GetSerialTrackReportRootObject jsonDa = JsonConvert.DeserializeObject<GetSerialTrackReportRootObject>(
            jsonData.ToString().Trim());
        // All five parameters are always sent, even when their clause is not added to the SQL.
        // Each value is trimmed, but the length checks below test the untrimmed field, so a value
        // of only spaces still adds its clause and is matched against an empty string.
        SqlParameter[] parms =
        {
            new SqlParameter("@KTypeID", jsonDa.KTypeID.Trim()),
            new SqlParameter("@PTypeID", jsonDa.PTypeID.Trim()),
            new SqlParameter("@BeginDate", jsonDa.BeginDate.Trim()),
            new SqlParameter("@EndDate", jsonDa.EndDate.Trim()),
            new SqlParameter("@Serial", jsonDa.Serial.Trim())
        };
        // strSql receives the full statement in two AppendFormat calls. The first closes the inner
        // filtered union, and the second wraps it in the outer Row range.
        var strSql = new StringBuilder();
        // strWhere collects optional AND clauses. Each begins with " AND ", so it can follow the
        // fixed WHERE PagingData.Red=0 and the permission fragment in any combination.
        var strWhere = new StringBuilder();
        if (jsonDa.KTypeID.Length > 0)
        {
            // KTypeID is matched against the per-row warehouse column. For transfer and assembly
            // rows that column is the in or out warehouse of that row, so one transfer can match
            // on either side.
            strWhere.Append(" AND PagingData.KTypeID = @KTypeID ");
        }
        if (jsonDa.PTypeID.Length > 0)
        {
            // PTypeID filters the goods column, which is exposed to the caller as PTypeID.
            strWhere.Append(" AND PagingData.GoodsID = @PTypeID ");
        }
        if (jsonDa.BeginDate.Length > 0)
        {
            // Only BeginDate switches the date filter on, and the range then also uses @EndDate.
            // With BeginDate 2 and EndDate 5 (as dates), rows dated 2 through 5 inclusive pass.
            strWhere.Append(" AND PagingData.BillDate BETWEEN @BeginDate AND @EndDate ");
        }
        if (jsonDa.Serial.Length > 0)
        {
            // An exact match on the serial number, which traces one item across every bill kind in
            // the union.
            strWhere.Append(" AND PagingData.SeriesNum = @Serial ");
        }
        // Every union branch yields the same column list with a constant BillType and label.
        // Transfer bills (301, 309), price-adjustment bills (302) and assembly bills (310) each
        // appear twice, once per side, so one serial can give two rows per bill. The outer joins
        // then drop service goods and rows whose warehouse, goods or bill type has no match, but
        // keep rows with no employee or partner, such as BTypeID 0. ROW_NUMBER is taken over
        // PosTime after all filters, so row numbers count only matching rows. This format uses
        // only {0}, the permission fragment, so the strWhere argument passed here is not inserted.
        strSql.AppendFormat(@"SELECT * FROM (
SELECT ROW_NUMBER() OVER (ORDER BY PagingData.PosTime) AS Row,PagingData.BillNumberID,CONVERT(varchar(10),PagingData.BillDate,121) AS BillDate,PagingData.BillCode,b.BillType,b.BillName,PagingData.KTypeID,Whs.WhsNO AS KTypeCode,Whs.WhsName AS KTypeName,PagingData.BTypeID,Btype.BTypeCode AS BTypeCode,Btype.BTypeName AS BTypeName,PagingData.ElyID AS ETypeID,Employee.ElyCode AS ETypeCode,Employee.ElyName AS ETypeName,PagingData.GoodsID AS PTypeID,Goods.GoodsNo AS PTypeCode,Goods.GoodsName AS PTypeName  FROM
(
SELECT Main.BillNo AS BillNumberID,201 AS BillType,'销售出库单' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,Main.BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  FROM  PD_SellDetail Detail INNER JOIN PD_SellBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_SellSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,202 AS BillType,'销售退货单' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,Main.BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  FROM  PD_SellRetDetail Detail INNER JOIN PD_SellRetBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_SellRetSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,101 AS BillType,'采购入库单' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,Main.BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  FROM  PD_PchDetail Detail INNER JOIN PD_PchBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_PchSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,102 AS BillType,'采购退货单' AS BillName, Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,Main.BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  FROM  PD_PchRetDetail Detail INNER JOIN PD_PchRetBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_PchRetSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,304 AS BillType,'其他出库单' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,Main.BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_InOutWhsDetail Detail INNER JOIN PD_InOutWhsBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_InOutWhsSerial Serial ON Detail.DID = Serial.BillDID AND Serial.BillTypeID = Main.BillTypeID WHERE IsDraft = 0 AND Main.BillTypeID = 304 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,301 AS BillType,'同价调拨单(入库)' AS BillName, Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.InWhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_AllotDetail Detail INNER JOIN PD_AllotBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_AllotSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0  AND Main.BillTypeID = 301 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,301 AS BillType,'同价调拨单(出库)' AS BillName, Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.OutWhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_AllotDetail Detail INNER JOIN PD_AllotBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_AllotSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 AND Main.BillTypeID = 301 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,309 AS BillType,'变价调拨单(入库)' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.InWhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_AllotDetail Detail  Inner Join PD_AllotBill Main On Main.BillNo = Detail.BillNo  INNER JOIN PD_AllotSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0  AND Main.BillTypeID = 309 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,309 AS BillType,'变价调拨单(出库)' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.OutWhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_AllotDetail Detail  Inner Join PD_AllotBill Main On Main.BillNo = Detail.BillNo  INNER JOIN PD_AllotSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 AND Main.BillTypeID = 309 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,302 AS BillType,'调价单(入库)' AS BillName, Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_AdjPriceDetail Detail  Inner Join PD_AdjPriceBill Main On Main.BillNo = Detail.BillNo  INNER JOIN PD_AdjPriceSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,302 AS BillType,'调价单(出库)' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_AdjPriceDetail Detail  Inner Join PD_AdjPriceBill Main On Main.BillNo = Detail.BillNo  INNER JOIN PD_AdjPriceSerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,303 AS BillType,'其他入库单' AS BillName, Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,Main.BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_InOutWhsDetail Detail INNER JOIN PD_InOutWhsBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_InOutWhsSerial Serial ON Detail.DID = Serial.BillDID AND Serial.BillTypeID = Main.BillTypeID WHERE IsDraft = 0 AND Main.BillTypeID = 303 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,310 AS BillType,'生产拆装单(入库)' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark] 
FROM  PD_AssemblyDetail Detail  Inner Join PD_AssemblyBill Main On Main.BillNo = Detail.BillNo  INNER JOIN PD_AssemblySerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 AND Detail.DetailType = 1 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,310 AS BillType,'生产拆装单(出库)' AS BillName, Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark] 
FROM  PD_AssemblyDetail Detail  Inner Join PD_AssemblyBill Main On Main.BillNo = Detail.BillNo  INNER JOIN PD_AssemblySerial Serial ON Detail.DID = Serial.BillDID  WHERE IsDraft = 0 AND Detail.DetailType = 2 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,306 AS BillType,'报溢单' AS BillName, Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_LossSpillDetail Detail INNER JOIN PD_LossSpillBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_LossSpillSerial Serial ON Detail.DID = Serial.BillDID AND Serial.BillTypeID = Main.BillTypeID WHERE IsDraft = 0 AND Main.BillTypeID = 306 
UNION ALL 
SELECT Main.BillNo AS BillNumberID,305 AS BillType,'报损单' AS BillName, Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,0 AS BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_LossSpillDetail Detail INNER JOIN PD_LossSpillBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_LossSpillSerial Serial ON Detail.DID = Serial.BillDID AND Serial.BillTypeID = Main.BillTypeID WHERE IsDraft = 0 AND Main.BillTypeID = 305 

/*

UNION ALL 
SELECT Main.BillNo AS BillNumberID,600 AS BillType,'积分兑换单' AS BillName,Main.BillDate,Main.PosTime,Main.Red,Main.BillCode,Detail.WhsID AS KTypeID,Main.BTypeID,Main.DeptID,Main.ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],Serial.CostPrice[SeriesNumCost],Serial.Remark[SeriesNumRemark]  
FROM  PD_InOutWhsDetail Detail INNER JOIN PD_InOutWhsBill Main ON Main.BillNo = Detail.BillNo  INNER JOIN PD_InOutWhsSerial Serial ON Detail.DID = Serial.BillDID AND Serial.BillTypeID = Main.BillTypeID WHERE IsDraft = 0 AND Main.BillTypeID = 600 
UNION ALL 
SELECT '' AS BillNumberID,999 AS BillType,'期初数据' AS BillName,'' AS BillDate,'' AS PosTime,0 AS Red,'' AS BillCode,Main.WhsID AS KTypeID,0 AS BTypeID,0 AS DeptID,0 AS ElyID,Detail.GoodsID,Serial.Serial[SeriesNum],0 AS SeriesNumCost,Serial.Remark[SeriesNumRemark]  
FROM  BD_OpeningStock_Detail Detail  Inner Join BD_OpeningStock Main On Main.GoodsID = Detail.GoodsID  INNER JOIN BD_OpeningSerial Serial ON Detail.DetailID = Serial.StockDetailID  WHERE 1 = 1 		
*/
) PagingData
--LEFT JOIN BD_Dept Dept ON PagingData.DeptID = Dept.DeptID                               
LEFT JOIN BD_Employee Employee ON PagingData.ElyID = Employee.ElyID
INNER JOIN BD_Whs Whs ON PagingData.KTypeID = Whs.WhsID
LEFT JOIN BD_Btype Btype ON PagingData.BTypeID = Btype.BTypeID                 
INNER JOIN BD_Goods Goods ON PagingData.GoodsID = Goods.GoodsID and Goods.IsService=0
INNER JOIN dbo.MdD9_BillName b ON b.BillTypeID = CAST(PagingData.BillType AS NVARCHAR(5))
WHERE PagingData.Red=0  

 {0}
",
            D9PhoneSystemClass.GetUserLimit(jsonDa.LoginID, "K", "0", "PagingData.KTypeID", jsonDa.DbName, ""),
            strWhere.ToString());
        // This call appends the optional filters and closes the derived table, and the page range
        // is taken from CountNub. With a hypothetical PageSize of 20, page 1 gives Row BETWEEN 0
        // AND 20. Page 3 gives 41 AND 60. Since ROW_NUMBER starts at 1, the lower bound of 0 on
        // page 1 selects the same rows as 1 would. A non-numeric CountNub makes int.Parse throw.
        strSql.AppendFormat(@"{0}
)  source WHERE Row BETWEEN {1} AND {2}", strWhere.ToString(),
                    int.Parse(jsonDa.CountNub) == 1 ? (int.Parse(jsonDa.CountNub) - 1) * PhoneBaseClass.PageSize : (int.Parse(jsonDa.CountNub) - 1) * PhoneBaseClass.PageSize + 1,
                    PhoneBaseClass.PageSize * int.Parse(jsonDa.CountNub)
                );

        // Filled by the single query below. No column is added or reshaped afterwards, so the
        // client receives the SQL aliases such as KTypeCode and PTypeName as they are.
        DataTable dataTable;
        // Options dictionary for QueryTable. Paging is already done in SQL by the Row BETWEEN
        // range built above.
        var isNeedPaging = new Dictionary<string, object>();
        // The only entry set here is isNeedPaging, with the value false.
        isNeedPaging["isNeedPaging"] = false;
        // The connection is chosen per request through DbName, and the statement runs with the
        // five parameters built earlier.
        dataTable = (SQLDBManger.getDbHelper(jsonDa.DbName)).QueryTable(strSql.ToString(), isNeedPaging, parms);

        // The page of rows is returned through the shared phone response builder, together with
        // the fixed arguments "1" and an empty string.
        return PublicParmBackClass.PhoneBackResult("1", "", dataTable);
    }

    #endregion 出库成本查询(GetSerialTrackReport)
    }
}
