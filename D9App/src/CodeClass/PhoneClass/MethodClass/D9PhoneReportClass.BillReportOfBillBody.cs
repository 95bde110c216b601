/*
 * Builds and runs one SQL query that returns the detail lines of a single bill for the phone
 * client. The JSON request supplies the bill number, bill type, request mode and database name.
 * The request mode picks one of two paths. Stock, transfer and finance bills choose a detail table
 * and a user-field filter by bill type, then one of several SELECTs. Sale and purchase orders
 * share one SELECT over the order detail tables. Every SELECT left-joins SS_BillDetailDefined, so
 * each line carries fifteen BodyUserField columns, and the result table is wrapped by
 * PublicParmBackClass.PhoneBackResult.
 */
using D9App.DBManager;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Web;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        #region 获取单据表体信息 (审单)

        /// <summary>
        /// Reads one request and returns one result table, keeping no state between calls. The JSON
        /// must carry BillNumberID and BillType as non-null strings, because both are trimmed
        /// unconditionally. It also needs IsBusiness and DbName. IsBusiness and BillType are
        /// compared by exact, case-sensitive string equality. A combination that matches no branch
        /// leaves strSql empty when the query is sent.
        /// </summary>
        public HttpResponseMessage GetBillReportOfBillBody(dynamic jsonData)
        {
            // Holds exactly one SELECT or nothing. For a given BillType the branches below are
            // mutually exclusive, so at most one AppendFormat call runs.
            StringBuilder strSql = new StringBuilder();
            // The dynamic payload is turned back into text and trimmed before being deserialized
            // into the typed request object, so leading or trailing whitespace around the JSON
            // itself is tolerated.
            GetBillReportOfBillBodyRootObject result = Newtonsoft.Json.JsonConvert.DeserializeObject<GetBillReportOfBillBodyRootObject>(jsonData.ToString().Trim());
            // These two values are bound by the data layer as @BillNumberID and @BillType instead
            // of being pasted into the SQL text. @BillType is passed to dbo.FN_MdD9_BillSerial in
            // the goods queries. Only this copy is trimmed. The C# tests below read BillType as
            // received, so "Buy " with a trailing space matches no branch.
            object dyParams = new { BillNumberID = result.BillNumberID.Trim(), BillType = result.BillType.Trim() };
            // Extra condition pasted into the ON clause of the SS_BillDetailDefined join, never
            // into WHERE. It narrows which user-field row attaches to a line, not which lines come
            // back: a line with no matching row still appears, with NULL user fields. It stays
            // empty for any bill type that sets no value below.
            string tempBusiness = string.Empty;
            // First path: AuditBill for anything except SaleOrder and BuyOrder, or the Wooldraft
            // and Woolprocess modes, all dispatched on BillType. AuditBill with SaleOrder or
            // BuyOrder, and Woolorder with any type, fall to the order path. Any other IsBusiness
            // value matches neither path and builds no SQL.
            if ((result.IsBusiness == "AuditBill" && result.BillType != "SaleOrder" && result.BillType != "BuyOrder") || result.IsBusiness == "Wooldraft" || result.IsBusiness == "Woolprocess")
            {
                #region 入库
                // Detail table name substituted for {0} in the Buy, BuyBack, Sale and SaleBack
                // queries. The remaining queries name their table directly in the SQL text and use
                // {0} for tempBusiness instead.
                string tableName = "";
                // Buy and BuyBack are tested with separate if statements, while Sale onward forms
                // one else-if chain. Since BillType holds a single value, at most one of these
                // blocks assigns tableName and tempBusiness.
                if (result.BillType == "Buy")
                {
                    // Buy lines live in PD_PchDetail. The Buy query later joins PD_PchOrdDetail
                    // and PD_PchOrdBill through the line's OrdDID.
                    tableName = "PD_PchDetail";
                    // The leading space and AND matter because the text is appended right after
                    // the join's last condition. The Buy join then reads "... and
                    // a.did=sbd.detailid  AND sbd.BillType IN ('101')".
                    tempBusiness = " AND sbd.BillType IN ('101') ";
                }

                // BuyBack lines live in PD_PchRetDetail. Its query follows each line's PchDID back
                // to PD_PchDetail.
                if (result.BillType == "BuyBack")
                {
                    tableName = "PD_PchRetDetail";
                    // Same shape as the Buy filter, with the code that BuyBack user-field rows are
                    // stored under.
                    tempBusiness = " AND sbd.BillType IN ('102') ";
                }
                #endregion
                #region 出库
                // Start of the else-if chain. For Sale and SaleBack the table chosen here fills
                // {0}. For the later types only tempBusiness is read, because their queries name
                // the table themselves.
                if (result.BillType == "Sale")
                {
                    tableName = "PD_SellDetail";
                    // Sale user-field rows must carry this code to attach to a line.
                    tempBusiness = " AND sbd.BillType IN ('201') ";
                }
                else if (result.BillType == "SaleBack")
                {
                    // SaleBack lines live in PD_SellRetDetail. Its query follows each line's
                    // SellDID to the original PD_SellDetail row.
                    tableName = "PD_SellRetDetail";
                    tempBusiness = " AND sbd.BillType IN ('202') ";
                }
                else if (result.BillType == "OtherOutBill" || result.BillType == "OtherInBill")
                {
                    // Both directions share one table and one filter that admits either code. A
                    // user-field row attaches whichever of the two codes it carries, regardless of
                    // which of the two bill types was requested.
                    tableName = "PD_InOutWhsDetail";
                    tempBusiness = " AND sbd.BillType IN ('304','303') ";
                }
                else if (result.BillType == "SameMove")
                {
                    // SameMove lines live in PD_AllotDetail, which holds both an outgoing and an
                    // incoming warehouse per line.
                    tableName = "PD_AllotDetail";
                    tempBusiness = " AND sbd.BillType IN ('301') ";
                }
                #endregion
                #region 其他
                else if (result.BillType == "PayBill" || result.BillType == "CollectionBill")
                {
                    // Pay and collection bills share MF_PayRecDetail, and the filter accepts
                    // either code for both.
                    tableName = "MF_PayRecDetail";
                    tempBusiness = " AND sbd.BillType IN ('401','402') ";
                }
                else if (result.BillType == "CashBill" || result.BillType == "MoneyBill")
                {
                    // Cash and money bills share MF_FeeRecDetail. OtherIncomeBill, LoseBill and
                    // OverFlowBill have no entry in this chain, so tempBusiness stays empty for
                    // them. Their user-field join then matches on bill number and detail ID alone.
                    tableName = "MF_FeeRecDetail";
                    tempBusiness = " AND sbd.BillType IN ('403','404') ";
                }
                #endregion
                // The Buy query ties each line to its purchase order through a.OrdDID, which
                // yields OrderID, OrderCode and OrderBillCode. It reports the processed quantity
                // as BackBaseQty (ComQty) and BackUnitQty (ComQty divided by Convfactor). For
                // example, ComQty 24 with Convfactor 12 gives BackUnitQty 2.
                if (result.BillType == "Buy")
                {
                    // These column aliases are shared by the goods queries so the client reads one
                    // row shape. The wu subquery pairs each BD_Goods_Price row with the MdD9_Units
                    // row whose FullName equals its Unit, then matches on goods and unit ID to
                    // supply BarCode, UnitID_, UnitNum and Unit. CostPrice falls back to 0 when
                    // PD_GoodsStock has no row for that goods and warehouse. DISTINCT drops rows
                    // that come out identical after the joins.
                    strSql.AppendFormat(@"SELECT DISTINCT a.BillNo AS BillID,a.DID AS DetailID,a.Gift AS DetailType,'0' AS UsedType,a.WhsID AS KTypeID_,d.WhsName AS KTypeName,
                                        '' AS KTypeID2_, '' AS KTypeName2,a.GoodsID AS PTypeID,g.GoodsNo AS PTypeCode,g.GoodsName AS PTypeName, 
                                        p.Model AS PType,p.Spec AS PStandard,wu.BarCode, wu.UnitID_,wu.UnitID AS UnitNum,wu.Unit,a.Convfactor as UnitRate,
                                        a.Qty as UnitQty,a.Price AS Price,a.Discount AS Discount,a.DiscPrice AS DiscountPrice,a.Total,a.DiscTotal AS DiscountTotal,
                                        0 AS PassQty, 0 AS PassTotal,a.BatchNumber AS GoodsNumber,a.ProductDate AS ProduceDate,a.EndDate AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,CAST(g.DateType AS NVARCHAR(1)) AS DateType,CAST(g.IsSerial AS NVARCHAR(1)) AS IsSerial,a.Remark AS Comment,
                                        g.Place as Area,dbo.FN_MdD9_BillSerial(a.DID,@BillType) as Serial,g.DeputyUnit as SideUnit, a.DeputyUnitQty as SideUnitQty,ISNULL(g1.Price,0) as CostPrice,p1.WhsPtID AS CargoID,p1.WhsPtName AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,a.ComQty/a.Convfactor AS BackUnitQty, a.ComQty AS BackBaseQty,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15,psb.BillCode AS OrderBillCode,psb.BillNo AS OrderCode,a.OrdDID AS OrderID
                                        from {0} a  
                                        LEFT JOIN dbo.BD_Whs d ON a.WhsID=d.WhsID  
                                        left join dbo.BD_Goods g on a.GoodsID=g.GoodsID  
                                        left join dbo.PD_GoodsStock g1 on a.GoodsID=g1.GoodsID and   a.WhsID=g1.WhsID
                                        left JOIN BD_Whs_Position p1 ON p1.WhsPtID = a.WhsPtID and a.WhsID=p1.WhsID
                                        left join dbo.BD_Whs s on a.WhsID=s.WhsID
										LEFT JOIN PD_PchOrdDetail sb ON sb.DID=a.OrdDID
										LEFT JOIN PD_PchOrdBill psb ON psb.BillNo=sb.BillNo
                                        left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON a.GoodsID=wu.GoodsID AND a.UnitID=wu.UnitID
                                        left JOIN dbo.BD_Goods p ON p.GoodsID=a.GoodsID
                                        LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid  {1}
                                         where  1=1 AND a.BillNo=@BillNumberID ORDER BY a.DID ", tableName, tempBusiness);
                }
                // BuyBack gets its own if so that it is still tested after the Buy block. This if
                // also heads the else-if chain that holds every remaining query.
                if (result.BillType == "BuyBack")
                {
                    // Here OrderID, OrderCode and OrderBillCode describe the purchase detail and
                    // bill that the return points to through a.PchDID, not an order table. Unlike
                    // Buy and Sale, this query produces no BackUnitQty or BackBaseQty columns.
                    strSql.AppendFormat(@"SELECT DISTINCT a.BillNo AS BillID,a.DID AS DetailID,a.Gift AS DetailType,'0' AS UsedType,a.WhsID AS KTypeID_,d.WhsName AS KTypeName,
                                        '' AS KTypeID2_, '' AS KTypeName2,a.GoodsID AS PTypeID,g.GoodsNo AS PTypeCode,g.GoodsName AS PTypeName, 
                                        p.Model AS PType,p.Spec AS PStandard,wu.BarCode, wu.UnitID_,wu.UnitID AS UnitNum,wu.Unit,a.Convfactor as UnitRate,
                                        a.Qty as UnitQty,a.Price AS Price,a.Discount AS Discount,a.DiscPrice AS DiscountPrice,a.Total,a.DiscTotal AS DiscountTotal,
                                        0 AS PassQty, 0 AS PassTotal,a.BatchNumber AS GoodsNumber,a.ProductDate AS ProduceDate,a.EndDate AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,CAST(g.DateType AS NVARCHAR(1)) AS DateType,CAST(g.IsSerial AS NVARCHAR(1)) AS IsSerial,a.Remark AS Comment,
                                        g.Place as Area,dbo.FN_MdD9_BillSerial(a.DID,@BillType) as Serial,g.DeputyUnit as SideUnit, a.DeputyUnitQty as SideUnitQty,ISNULL(g1.Price,0) as CostPrice,p1.WhsPtID AS CargoID,p1.WhsPtName AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15,psb.BillCode AS OrderBillCode,psb.BillNo AS OrderCode,a.PchDID AS OrderID
                                        from {0} a  
                                        LEFT JOIN dbo.BD_Whs d ON a.WhsID=d.WhsID  
                                        left join dbo.BD_Goods g on a.GoodsID=g.GoodsID  
                                        left join dbo.PD_GoodsStock g1 on a.GoodsID=g1.GoodsID and   a.WhsID=g1.WhsID
                                        left JOIN BD_Whs_Position p1 ON p1.WhsPtID = a.WhsPtID and a.WhsID=p1.WhsID
                                        left join dbo.BD_Whs s on a.WhsID=s.WhsID
										LEFT JOIN PD_PchDetail sb ON sb.DID=a.PchDID
										LEFT JOIN PD_PchBill psb ON psb.BillNo=sb.BillNo
                                        left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON a.GoodsID=wu.GoodsID AND a.UnitID=wu.UnitID
                                        left JOIN dbo.BD_Goods p ON p.GoodsID=a.GoodsID
                                        LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid {1}
                                         where  1=1 AND a.BillNo=@BillNumberID ORDER BY a.DID ", tableName, tempBusiness);
                }
                else if (result.BillType == "Sale")
                {
                    // Sale links lines to sales orders through a.OrdDID. Like Buy, it reports
                    // BackUnitQty as ComQty over Convfactor and BackBaseQty as ComQty. The joins
                    // are listed in a different order from Buy, but each ON clause refers only to
                    // a and the joined table, so the rows produced are the same.
                    strSql.AppendFormat(@"SELECT DISTINCT a.BillNo AS BillID,a.DID AS DetailID,a.Gift AS DetailType,'0' AS UsedType,a.WhsID AS KTypeID_,d.WhsName AS KTypeName,
                                        '' AS KTypeID2_, '' AS KTypeName2,a.GoodsID AS PTypeID,g.GoodsNo AS PTypeCode,g.GoodsName AS PTypeName, 
                                        p.Model AS PType,p.Spec AS PStandard,wu.BarCode, wu.UnitID_,wu.UnitID AS UnitNum,wu.Unit,a.Convfactor as UnitRate,
                                        a.Qty as UnitQty,a.Price AS Price,a.Discount AS Discount,a.DiscPrice AS DiscountPrice,a.Total,a.DiscTotal AS DiscountTotal,
                                        0 AS PassQty, 0 AS PassTotal,a.BatchNumber AS GoodsNumber,a.ProductDate AS ProduceDate,a.EndDate AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,CAST(g.DateType AS NVARCHAR(1)) AS DateType,CAST(g.IsSerial AS NVARCHAR(1)) AS IsSerial,a.Remark AS Comment,
                                        g.Place as Area,dbo.FN_MdD9_BillSerial(a.DID,@BillType) as Serial,a.ComQty/a.Convfactor AS BackUnitQty, a.ComQty AS BackBaseQty,g.DeputyUnit as SideUnit, a.DeputyUnitQty as SideUnitQty,ISNULL(g1.Price,0) as CostPrice
                                        ,p1.WhsPtID AS CargoID,p1.WhsPtName AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15,psb.BillCode AS OrderBillCode,psb.BillNo AS OrderCode,a.OrdDID AS OrderID
                                        from {0} a  
                                        LEFT JOIN dbo.BD_Whs d ON a.WhsID=d.WhsID 
                                        left join dbo.PD_GoodsStock g1 on a.GoodsID=g1.GoodsID  and   a.WhsID=g1.WhsID
                                        left JOIN BD_Whs_Position p1 ON p1.WhsPtID = a.WhsPtID and a.WhsID=p1.WhsID
                                        left join dbo.BD_Goods g on a.GoodsID=g.GoodsID
                                        left join dbo.BD_Whs s on a.WhsID=s.WhsID 
                                        LEFT JOIN PD_SellOrdDetail sb ON sb.DID=a.OrdDID
										LEFT JOIN PD_SellOrdBill psb ON psb.BillNo=sb.BillNo
                                        left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON a.GoodsID=wu.GoodsID AND a.UnitID=wu.UnitID
                                        left JOIN dbo.BD_Goods p ON p.GoodsID=a.GoodsID
                                        LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid {1}
                                         where  1=1 AND a.BillNo=@BillNumberID ORDER BY a.DID ", tableName, tempBusiness);
                }
                else if (result.BillType == "SaleBack")
                {
                    // SaleBack links each line to the original sale detail through a.SellDID, and
                    // the Order columns describe that sale bill. BackBaseQty is a.BSQty minus the
                    // sale line's ComQty, so 12 and 4 give 8. BackUnitQty is the sale line's qty
                    // less ComQty. A line with no matching sale detail gets NULL in both.
                    strSql.AppendFormat(@"SELECT DISTINCT a.BillNo AS BillID,a.DID AS DetailID,a.Gift AS DetailType,'0' AS UsedType,a.WhsID AS KTypeID_,d.WhsName AS KTypeName,
                                        '' AS KTypeID2_, '' AS KTypeName2,a.GoodsID AS PTypeID,g.GoodsNo AS PTypeCode,g.GoodsName AS PTypeName, 
                                        p.Model AS PType,p.Spec AS PStandard,wu.BarCode, wu.UnitID_,wu.UnitID AS UnitNum,wu.Unit,a.Convfactor as UnitRate,
                                        a.Qty as UnitQty,a.Price AS Price,a.Discount AS Discount,a.DiscPrice AS DiscountPrice,a.Total,a.DiscTotal AS DiscountTotal,
                                        0 AS PassQty, 0 AS PassTotal,a.BatchNumber AS GoodsNumber,a.ProductDate AS ProduceDate,a.EndDate AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,CAST(g.DateType AS NVARCHAR(1)) AS DateType,CAST(g.IsSerial AS NVARCHAR(1)) AS IsSerial,a.Remark AS Comment,
                                        g.Place as Area,dbo.FN_MdD9_BillSerial(a.DID,@BillType) as Serial,psb.BillCode AS OrderBillCode,psb.BillNo AS OrderCode,a.SellDID AS OrderID,sb.qty-ComQty AS BackUnitQty, 
                                        a.BSQty-sb.ComQty AS BackBaseQty,g.DeputyUnit as SideUnit, a.DeputyUnitQty as SideUnitQty,ISNULL(g1.Price,0) as CostPrice
                                        ,p1.WhsPtID AS CargoID,p1.WhsPtName AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15
                                        from {0} a  
                                        LEFT JOIN dbo.BD_Whs d ON a.WhsID=d.WhsID  
                                       left JOIN BD_Whs_Position p1 ON p1.WhsPtID = a.WhsPtID and a.WhsID=p1.WhsID
                                        left join dbo.PD_GoodsStock g1 on a.GoodsID=g1.GoodsID  and   a.WhsID=g1.WhsID
                                        LEFT JOIN PD_SellDetail sb ON sb.DID=a.SellDID
										LEFT JOIN PD_SellBill psb ON psb.BillNo=sb.BillNo
                                        left join dbo.BD_Goods g on a.GoodsID=g.GoodsID
                                        left join dbo.BD_Whs s on a.WhsID=s.WhsID
                                        left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON a.GoodsID=wu.GoodsID AND a.UnitID=wu.UnitID
                                        left JOIN dbo.BD_Goods p ON p.GoodsID=a.GoodsID
                                        LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid {1}
                                         where  1=1 AND a.BillNo=@BillNumberID ORDER BY a.DID  ", tableName, tempBusiness);
                }
                else if (result.BillType == "OtherOutBill" || result.BillType == "OtherInBill")
                {
                    // The table is written into the SQL here, so {0} is filled with tempBusiness.
                    // These lines carry no discount: DetailType is 0, Discount is empty,
                    // DiscountPrice repeats Price, and both Total and DiscountTotal take
                    // goodscosttotal.
                    strSql.AppendFormat(@"SELECT DISTINCT a.BillNo AS BillID,a.DID AS DetailID,0 AS DetailType,'0' AS UsedType,a.WhsID AS KTypeID_,d.WhsName AS KTypeName,
                                        '' AS KTypeID2_, '' AS KTypeName2,a.GoodsID AS PTypeID,g.GoodsNo AS PTypeCode,g.GoodsName AS PTypeName, 
                                        p.Model AS PType,p.Spec AS PStandard,wu.BarCode, wu.UnitID_,wu.UnitID AS UnitNum,wu.Unit,a.Convfactor as UnitRate,
                                        a.Qty as UnitQty,a.Price AS Price,'' AS Discount,a.Price AS DiscountPrice,goodscosttotal AS DiscountTotal,a.goodscosttotal AS Total,
                                        0 AS PassQty, 0 AS PassTotal,a.BatchNumber AS GoodsNumber,a.ProductDate AS ProduceDate,a.EndDate AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,CAST(g.DateType AS NVARCHAR(1)) AS DateType,CAST(g.IsSerial AS NVARCHAR(1)) AS IsSerial,a.Remark AS Comment,
                                        g.Place as Area,dbo.FN_MdD9_BillSerial(a.DID,@BillType) as Serial  ,g.DeputyUnit as SideUnit, a.DeputyUnitQty as SideUnitQty,ISNULL(g1.Price,0) as CostPrice
                                        ,p1.WhsPtID AS CargoID,p1.WhsPtName AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15
                                        from  dbo.PD_InOutWhsDetail a  
                                       left JOIN BD_Whs_Position p1 ON p1.WhsPtID = a.WhsPtID and a.WhsID=p1.WhsID
                                        left join dbo.PD_GoodsStock g1 on a.GoodsID=g1.GoodsID  and   a.WhsID=g1.WhsID
                                        LEFT JOIN dbo.BD_Whs d ON a.WhsID=d.WhsID  
                                        left join dbo.BD_Goods g on a.GoodsID=g.GoodsID
                                        left join dbo.BD_Whs s on a.WhsID=s.WhsID
                                        left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON a.GoodsID=wu.GoodsID AND a.UnitID=wu.UnitID
                                        left JOIN dbo.BD_Goods p ON p.GoodsID=a.GoodsID
                                        LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid {0}
                                        where  1=1 AND a.BillNo=@BillNumberID  ORDER BY DID ", tempBusiness);
                }
                else if (result.BillType == "LoseBill" || result.BillType == "OverFlowBill")
                {
                    // LoseBill and OverFlowBill read PD_LossSpillDetail priced at cost. Price and
                    // DiscountPrice are costprice, Discount is fixed at 1, both totals are
                    // goodscosttotal, and PassTotal is an empty string rather than 0. With
                    // tempBusiness empty for these types, {0} adds nothing to the user-field join.
                    strSql.AppendFormat(@"
                                        SELECT  DISTINCT a.BillNo AS BillID,a.DID AS DetailID,0 AS DetailType,'0' AS UsedType,a.WhsID AS KTypeID_,d.WhsName AS KTypeName,
                                        '' AS KTypeID2_, '' AS KTypeName2,a.GoodsID AS PTypeID,g.GoodsNo AS PTypeCode,g.GoodsName AS PTypeName, 
                                        p.Model AS PType,p.Spec AS PStandard,wu.BarCode, wu.UnitID_,wu.UnitID AS UnitNum,wu.Unit,a.Convfactor as UnitRate,
                                        a.Qty as UnitQty,a.costprice AS Price,1 AS Discount,a.costprice AS DiscountPrice,a.goodscosttotal AS DiscountTotal,a.goodscosttotal AS Total,
                                        0 AS PassQty, '' AS PassTotal,a.BatchNumber AS GoodsNumber,a.ProductDate AS ProduceDate,a.EndDate AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,CAST(g.DateType AS NVARCHAR(1)) AS DateType,CAST(g.IsSerial AS NVARCHAR(1)) AS IsSerial,a.Remark AS Comment,
                                        g.Place as Area,dbo.FN_MdD9_BillSerial(a.DID,@BillType) as Serial,g.DeputyUnit as SideUnit, a.DeputyUnitQty as SideUnitQty,ISNULL(g1.Price,0) as CostPrice
                                        ,p1.WhsPtID AS CargoID,p1.WhsPtName AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15
                                        from  dbo.PD_LossSpillDetail a  
                                        LEFT JOIN dbo.BD_Whs d ON a.WhsID=d.WhsID  
                                        left join dbo.PD_GoodsStock g1 on a.GoodsID=g1.GoodsID  and   a.WhsID=g1.WhsID
                                        left join dbo.BD_Goods g on a.GoodsID=g.GoodsID
                                        left JOIN BD_Whs_Position p1 ON p1.WhsPtID = a.WhsPtID and a.WhsID=p1.WhsID
                                        left join dbo.BD_Whs s on a.WhsID=s.WhsID
                                        left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON a.GoodsID=wu.GoodsID AND a.UnitID=wu.UnitID
                                        left JOIN dbo.BD_Goods p ON p.GoodsID=a.GoodsID
                                        LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid {0}
                                        where  1=1 AND a.BillNo=@BillNumberID  ORDER BY DID ", tempBusiness);
                }
                else if (result.BillType == "SameMove")
                {
                    // For a move, KTypeID_/KTypeName are the receiving warehouse and
                    // KTypeID2_/KTypeName2 the sending one. CargoID/CargoName are the sending
                    // position (p2) and CargoIDIn/CargoNameIn the receiving position (p1). The
                    // stock row g1 is matched on the receiving warehouse ID against WhsID.
                    strSql.AppendFormat(@"SELECT DISTINCT a.BillNo AS BillID,a.DID AS DetailID,0 AS DetailType,'0' AS UsedType,a.InWhsID AS KTypeID_,d.WhsName AS KTypeName,
                                        a.OutWhsID AS KTypeID2_, i.WhsName AS KTypeName2,a.GoodsID AS PTypeID,g.GoodsNo AS PTypeCode,g.GoodsName AS PTypeName, 
                                        p.Model AS PType,p.Spec AS PStandard,wu.BarCode, wu.UnitID_,wu.UnitID AS UnitNum,wu.Unit,a.Convfactor as UnitRate,
                                        a.Qty as UnitQty,a.CostPrice AS Price,'' AS Discount,costprice AS DiscountPrice,goodscosttotal AS DiscountTotal,goodscosttotal AS Total,
                                        0 AS PassQty, 0 AS PassTotal,a.BatchNumber AS GoodsNumber,a.ProductDate AS ProduceDate,a.EndDate AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,CAST(g.DateType AS NVARCHAR(1)) AS DateType,CAST(g.IsSerial AS NVARCHAR(1)) AS IsSerial,a.Remark AS Comment,
                                        g.Place as Area,dbo.FN_MdD9_BillSerial(a.DID,@BillType) as Serial ,g.DeputyUnit as SideUnit, a.DeputyUnitQty as SideUnitQty,ISNULL(g1.Price,0) as CostPrice
                                        ,p2.WhsPtID AS CargoID,p2.WhsPtName AS CargoName,p1.WhsPtID AS CargoIDIn,p1.WhsPtName AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15
                                        from   dbo.PD_AllotDetail a  
                                        LEFT JOIN dbo.BD_Whs i ON a.OutWhsID=i.WhsID   --出库
                                        left join dbo.PD_GoodsStock g1 on a.GoodsID=g1.GoodsID and  (a.InWhsID=g1.WhsID)
                                        LEFT JOIN dbo.BD_Whs d ON a.InWhsID=d.WhsID --入库
                                        left JOIN BD_Whs_Position p1 ON p1.WhsPtID = a.InWhsPtID and a.InWhsID=p1.WhsID
                                        left JOIN BD_Whs_Position p2 ON p2.WhsPtID = a.OutWhsPtID and a.OutWhsID=p2.WhsID
                                        left join dbo.BD_Goods g on a.GoodsID=g.GoodsID
                                        left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON a.GoodsID=wu.GoodsID AND a.UnitID=wu.UnitID
                                        left JOIN dbo.BD_Goods p ON p.GoodsID=a.GoodsID
                                        LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid {0}
                                        where  1=1 AND a.BillNo=@BillNumberID  ORDER BY DID ", tempBusiness);
                }
                else if (result.BillType == "PayBill" || result.BillType == "CollectionBill")
                {
                    // Pay and collection lines carry no goods, warehouse or unit data, so those
                    // columns are constant blanks or zeros. The BD_Finance item fills the product
                    // columns, with Path as PTypeID and FinanceNO and FinanceName as code and
                    // name. The column set differs from the goods queries: BillNo is returned as
                    // Vchcode, DID appears as both OrderID and DetailID, there is no BillID or
                    // UsedType, and DISTINCT is not applied.
                    strSql.AppendFormat(@" select  a.DID   OrderID,'' Blockno, '' ProduceDate,'' ValidDate , '' KTypeID2_, '' KTypeName2,'0' AS DateType, '0' AS IsSerial, '' KTypeID_,'' KTypeName,'' UnitRate, a.BillNo Vchcode,a.Remark Comment,
                                             '0' PassQty , a.DID   DetailID, p.Path AS PTypeID, 
                                            '' as PayMoneyAccount,'0.00' as distotal, '' as PStandard,'' AS  PType,p.FinanceNO AS PTypeCode,p.FinanceName AS PTypeName,'' KTypeCode,  
                                            '' as Unit,'' UnitID_, '' UnitQty, '' AS Price,  
                                            a.Total as Total,  
                                            '' AS Discount,'' AS DiscountPrice,   
                                            a.Total AS DiscountTotal,  
                                            '' AS Retailprice, a.Remark AS Remark,'' AS BarCode,
                                            '' DetailType,'' UnitNum  ,'' as SideUnit, '' as SideUnitQty,0 as CostPrice
                                           ,''  AS CargoID,''  AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15
                                            from   dbo.MF_PayRecDetail a  
                                            LEFT JOIN dbo.BD_Finance p ON p.FinanceID=a.FinanceID
                                            LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid {0}
                                             where  1=1 AND a.BillNo=@BillNumberID ORDER BY DID ", tempBusiness);
                }
                else if (result.BillType == "CashBill" || result.BillType == "MoneyBill" || result.BillType == "OtherIncomeBill")
                {
                    // Fee lines follow the goods column layout, including BillID and UsedType, but
                    // every goods field is blank or zero. Only Total, Comment and the finance item
                    // columns carry data, and DiscountTotal is empty here although the pay query
                    // copies Total into it. OtherIncomeBill also lands here, with an empty
                    // tempBusiness.
                    strSql.AppendFormat(@"SELECT a.BillNo AS BillID,a.DID AS DetailID,0 AS DetailType,'0' AS UsedType,'' AS KTypeID_,'' AS KTypeName,
                                        '' AS KTypeID2_, '' AS KTypeName2,p.Path AS PTypeID,p.FinanceNO AS PTypeCode,p.FinanceName AS PTypeName, 
                                        '' AS PStandard,'' AS PType,'' AS BarCode, '' AS UnitID_,'' AS UnitNum,'' AS Unit,0 as UnitRate,
                                        '' as UnitQty,'' AS Price,'' AS Discount,'' AS DiscountPrice,a.Total,'' AS DiscountTotal,
                                        0 AS PassQty, 0 AS PassTotal,'' AS GoodsNumber,'' AS ProduceDate,'' AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,'0' AS DateType,'0' AS IsSerial,a.Remark AS Comment,
                                    '' as SideUnit,'' as SideUnitQty ,0 as CostPrice ,''  AS CargoID,''  AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15
                                    from   dbo.MF_FeeRecDetail a  
                                    LEFT JOIN dbo.BD_Finance p ON p.FinanceID=a.FinanceID
                                    LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid {0}
                                     where  1=1 AND a.BillNo=@BillNumberID ORDER BY DID ", tempBusiness);
                }
            }
            else if (result.IsBusiness == "Woolorder" || result.IsBusiness == "AuditBill")
            {
                #region 订单
                // Order path: sets the numeric bill type that the user-field join compares
                // against, alongside the table choice made inside AppendFormat below.
                string type = "";
                // Only SaleOrder selects the sales side. Any other BillType reaching here, whether
                // BuyOrder or any value sent with Woolorder, is treated as a purchase order with
                // table PD_PchOrdDetail.
                if (result.BillType == "SaleOrder")
                {
                    // This value is concatenated into the SQL without quotes, so it must remain a
                    // plain numeric literal.
                    type = "200";
                }
                else
                {
                    // Purchase-order user-field rows are matched with this code.
                    type = "100";
                }
                #endregion

                // Order lines report progress instead of stock details. PassQty is ComQty divided
                // by Convfactor with NULL turned into 0, so ComQty 30 and Convfactor 6 give 5.
                // PassTotal is ComTotal, batch and date fields are blank, and CostPrice is 0. type
                // is joined into the format string before formatting, so AppendFormat fills only
                // {0}, the detail table. The IN list holds just the one bound bill number.
                strSql.AppendFormat(@"SELECT DISTINCT a.BillNo AS BillID,a.DID AS DetailID,a.Gift AS DetailType,'0' AS UsedType,a.WhsID AS KTypeID_,d.WhsName AS KTypeName,
                                        '' AS KTypeID2_, '' AS KTypeName2,a.GoodsID AS PTypeID,g.GoodsNo AS PTypeCode,g.GoodsName AS PTypeName, 
                                        p.Model AS PType,p.Spec AS PStandard,wu.BarCode, wu.UnitID_,wu.UnitID AS UnitNum,wu.Unit,a.Convfactor as UnitRate,
                                        a.Qty as UnitQty,a.Price AS Price,a.Discount AS Discount,a.DiscPrice AS DiscountPrice,a.Total,a.DiscTotal AS DiscountTotal,
                                        ISNULL(a.ComQty/a.Convfactor,0) AS PassQty,a.ComTotal AS PassTotal,'' AS GoodsNumber,'' AS ProduceDate,'' AS ValidDate,'' AS GoodsOrder,'' AS StockUniqueID,CAST(g.DateType AS NVARCHAR(1)) AS DateType,CAST(g.IsSerial AS NVARCHAR(1)) AS IsSerial,a.Remark AS Comment,
                                        g.Place as Area,g.DeputyUnit as SideUnit, a.DeputyUnitQty as SideUnitQty   ,0 as CostPrice  ,p1.WhsPtID AS CargoID,p1.WhsPtName AS CargoName,'' AS CargoIDIn,''AS CargoNameIn,
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15
                            from    {0} a 
                            LEFT JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON a.GoodsID=wu.GoodsID AND a.UnitID=wu.UnitID
                            LEFT JOIN dbo.BD_Whs d ON a.WhsID=d.WhsID   
                            left JOIN BD_Whs_Position p1 ON p1.WhsPtID = a.WhsPtID and a.WhsID=p1.WhsID
                            left join BD_Goods g on a.GoodsID=g.GoodsID
                            left join dbo.BD_Whs s on a.WhsID=s.WhsID
                            left JOIN dbo.BD_Goods p ON p.GoodsID=a.GoodsID
                            LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = a.BillNo  and a.did=sbd.detailid  AND sbd.BillType=" + type + @"
                            where  a.BillNo in(@BillNumberID) ORDER BY DID", result.BillType == "SaleOrder" ? "PD_SellOrdDetail" : "PD_PchOrdDetail");
            }
            // Runs the single statement with dyParams against the database named by result.DbName.
            // Every branch orders rows by detail ID. The resulting DataTable is handed to
            // PhoneBackResult with "1" and an empty message.
            return PublicParmBackClass.PhoneBackResult("1", "", SQLDBManger.getDbDapperHelper(result.DbName).QueryToDataTable(strSql.ToString(), dyParams));
        }
        #endregion
    }
}
