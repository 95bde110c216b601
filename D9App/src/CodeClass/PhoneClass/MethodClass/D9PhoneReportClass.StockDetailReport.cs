/*
 * Builds a stock detail report for a goods item and warehouse: the quantity on hand before a start
 * date, plus a paged list of the bills that moved stock during the period. GetStockDetailReport
 * deserializes the request JSON and doubles single quotes in the four text filters with
 * EscapeSqlText. It then builds four WHERE fragments and splices them into two SQL strings. The
 * first query adds BD_OpeningStock to the signed bill quantities dated before BeginDate, giving
 * one value, BeforeBaseQty. The second query unions bill rows for the period, joins employee and
 * counterpart names, sorts only when IsSafeSortParam accepts the requested column, and is paged by
 * CountNub. Both results go into one dictionary, which PhoneBackResult returns with status "1".
 */
using D9App.DBManager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// D9手机掌上通，报表相关接口
    /// 不同的报表放在不同的类里面
    /// </summary>
    public partial class D9PhoneReportClass:PhoneBaseClass
    {
        /// <summary>
        /// 商品库存明细报表（期初库存及期间出入库明细）
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetStockDetailReport(dynamic jsonData)
        {
            // Trim strips whitespace around the raw JSON text before parsing. DbName, read from
            // the same object, picks the database helper for both queries below.
            var parms = JsonConvert.DeserializeObject<GetStockDetailReportRootObject>(jsonData.ToString().Trim());
            // Quotes are doubled before any fragment is built, because each of these values is
            // pasted into SQL text between single quotes. A GoodsID of a'b becomes a''b, which SQL
            // Server reads back as a'b. SortParam and CountNub skip this step: SortParam is
            // checked by IsSafeSortParam and CountNub goes through int.Parse.
            parms.PTypeID = EscapeSqlText(parms.PTypeID);
            // KTypeID is used in three places: in the WHERE fragments, in the BD_OpeningStock
            // filter, and as the InWhsID or OutWhsID value in every transfer branch. Escaping it
            // once here covers all of them.
            parms.KTypeID = EscapeSqlText(parms.KTypeID);
            // The dates stay strings and are never parsed in C#. SQL Server converts them when
            // comparing with BillDate, so a date it cannot convert makes the query fail at run
            // time rather than here.
            parms.BeginDate = EscapeSqlText(parms.BeginDate);
            parms.EndDate = EscapeSqlText(parms.EndDate);

            // Collects the response payload: BeforeBaseQty, added after the first query, and
            // BodyList, added after the paged second query.
            Dictionary<string, object> parmItem = new Dictionary<string, object>();

            //----------------------查询条件---------------------------------
            string sqlwhere = " where 1=1 and PDBill.IsDraft='0' and red='0' ";
            // sqlwhere above serves the non-transfer branches of the list. sqlwhere2 is the period
            // condition for the four transfer branches of the list. It never gains a WhsID filter,
            // because those branches match the store through InWhsID or OutWhsID.
            string sqlwhere2 = " where  1=1 and PDBill.IsDraft='0' and red='0' ";
            // This is the opening-stock condition used by non-transfer branches. It gains the
            // WhsID filter below.
            string sqlwhere3 = "where 1=1 and PDBill.IsDraft='0' and red='0' ";
            // sqlwhere4 is the opening-stock counterpart of sqlwhere2. It is used only by the four
            // transfer branches of the opening sum, so it also carries no WhsID filter.
            string sqlwhere4 = "where 1=1 and PDBill.IsDraft='0' and red='0' ";
            //条码编号不为空
            if (!string.IsNullOrEmpty(parms.PTypeID))
            {
                // An empty PTypeID adds no goods filter, so the list and the bill part of the
                // opening sum then span every goods item. The BD_OpeningStock part still compares
                // GoodsID with the value as given, empty or not.
                sqlwhere = sqlwhere + "and PPDetail.GoodsID='" + parms.PTypeID + "'";
                sqlwhere2 = sqlwhere2 + "and PPDetail.GoodsID='" + parms.PTypeID + "'";
                sqlwhere3 = sqlwhere3 + "and PPDetail.GoodsID='" + parms.PTypeID + "'";
                // All four fragments get the same goods condition, so the period list and the
                // opening sum filter on the same item.
                sqlwhere4 = sqlwhere4 + "and PPDetail.GoodsID='" + parms.PTypeID + "'";
            }
            //门店列表不为空
            if (!string.IsNullOrEmpty(parms.KTypeID))
            {
                // The store goes only into sqlwhere and sqlwhere3. A transfer detail row is
                // counted as in or out depending on whether its InWhsID or its OutWhsID equals
                // KTypeID. With an empty KTypeID, no WhsID filter is added here, while the
                // transfer branches compare their warehouse columns with an empty string.
                sqlwhere = sqlwhere + "and PPDetail.WhsID='" + parms.KTypeID + "'";
                // This makes the non-transfer opening branches count only this store's bills,
                // matching the list's non-transfer rows.
                sqlwhere3 = sqlwhere3 + "and PPDetail.WhsID='" + parms.KTypeID + "'";
            }

            //单据日期
            if (!string.IsNullOrEmpty(parms.BeginDate) && !string.IsNullOrEmpty(parms.EndDate))
            {
                // BETWEEN includes both BeginDate and EndDate. This and the next line apply only
                // when both dates are given.
                sqlwhere = sqlwhere + "AND PDBill.BillDate BETWEEN '" + parms.BeginDate + "' AND '" + parms.EndDate + "' ";
                // sqlwhere2 gets the same range, so transfer rows in the list cover the same
                // period as the other bills.
                sqlwhere2 = sqlwhere2 + "AND PDBill.BillDate BETWEEN '" + parms.BeginDate + "' AND '" + parms.EndDate + "' ";
                // A strict less-than here, so a bill dated on BeginDate falls in the period list
                // and never in the opening stock. When either date is empty, the list covers bills
                // of every date, and the opening sum then covers only BD_OpeningStock.
                sqlwhere3 = sqlwhere3 + "AND PDBill.BillDate < '" + parms.BeginDate + "' ";//期初库存
                // sqlwhere4 uses the same cutoff, so transfers dated before BeginDate enter the
                // opening sum through the four transfer branches.
                sqlwhere4 = sqlwhere4 + "AND PDBill.BillDate < '" + parms.BeginDate + "' ";//期初库存
            }
            else
            {
                // Rather than dropping the date condition, both opening fragments become false.
                // Every bill branch of the opening sum then matches nothing, and the SQL text
                // keeps the same shape and placeholders in both cases.
                sqlwhere3 = sqlwhere3 + "AND 1=0 ";
                sqlwhere4 = sqlwhere4 + "AND 1=0 ";
            }
            //排序
            string sort = "";
            // Sorting needs both a SortType of "0" or "1" and a SortParam that passes
            // IsSafeSortParam. Any other combination leaves sort empty, and the list query then
            // carries no ORDER BY.
            if (parms.SortType == "0" && IsSafeSortParam(parms.SortParam))
            {
                // SortParam is inserted unquoted as a column list, and the direction word attaches
                // only to the last column. For example, SortParam BillDate,BillCode with SortType
                // "0" yields order by BillDate,BillCode asc. The text lands after the final LEFT
                // JOIN, so it orders the whole joined union.
                sort = "order by " + parms.SortParam + " asc";
            }
            else if (parms.SortType == "1" && IsSafeSortParam(parms.SortParam))
            {
                // Same as the branch above, but with desc. For BillDate,BillCode only BillCode
                // runs descending; BillDate keeps SQL's default ascending order.
                sort = "order by " + parms.SortParam + " desc";
            }



            // Opening quantity is BD_OpeningStock plus signed bill sums. Sales, purchase returns,
            // outgoing transfers, types 304, 600 and 305, and DetailType 2 subtract. Sales
            // returns, purchases, incoming transfers, types 303 and 306, and DetailType 1 add.
            // Incoming transfers count only with InspectTag=1; outgoing ones count without that
            // check. The inner joins to BD_Whs drop transfer rows whose warehouse has no BD_Whs
            // row. {0} is sqlwhere3 and {1} is sqlwhere4. PTypeID and KTypeID are concatenated in
            // before string.Format runs, so they become part of the format text.
            string beforeSumStockSql = string.Format(@"SELECT  ISNULL(SUM(BaseQty),0) AS BeforeBaseQty FROM
                                                        (
                                                        SELECT Qty AS BaseQty FROM BD_OpeningStock
                                                        where GoodsID='" + parms.PTypeID + "' and WhsID='" + parms.KTypeID + @"'
                                                        UNION ALL
                                                        SELECT - SUM(BSQty) AS BaseQty
                                                        FROM PD_SellBill PDBill
                                                        INNER JOIN PD_SellDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0}
                                                        UNION ALL
                                                        SELECT SUM(BSQty) AS BaseQty
                                                        FROM dbo.PD_SellRetBill PDBill
                                                        INNER JOIN PD_SellRetDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0}
                                                        UNION ALL
                                                        SELECT SUM(BSQty) AS BaseQty
                                                        FROM dbo.PD_PchBill PDBill
                                                        INNER JOIN PD_PchDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0}
                                                        UNION ALL
                                                        SELECT - SUM(BSQty) AS BaseQty
                                                        FROM dbo.PD_PchRetBill PDBill
                                                        INNER JOIN PD_PchRetDetail ppDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0}
                                                        UNION ALL
                                                        SELECT SUM(BSQty) AS BaseQty
                                                        FROM PD_AllotBill PDBill
                                                        INNER JOIN PD_AllotDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        INNER JOIN dbo.BD_Whs w ON w.WhsID=PPDetail.InWhsID
                                                        {1} AND PDBill.InspectTag=1 AND PDBill.BillTypeID=301  AND PPDetail.InWhsID='" + parms.KTypeID + @"' 

                                                        UNION ALL
                                                        SELECT -SUM(BSQty) AS BaseQty
                                                        FROM PD_AllotBill PDBill
                                                        INNER JOIN PD_AllotDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        INNER JOIN BD_Whs w ON w.WhsID=PPDetail.OutWhsID
                                                        {1} AND PDBill.BillTypeID=301  AND PPDetail.OutWhsID='" + parms.KTypeID + @"' 

                                                        UNION ALL
                                                        SELECT SUM(BSQty) AS BaseQty
                                                        FROM PD_AllotBill PDBill
                                                        INNER JOIN PD_AllotDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        INNER JOIN dbo.BD_Whs w ON w.WhsID=PPDetail.InWhsID
                                                        {1} AND PDBill.InspectTag=1 AND PDBill.BillTypeID=309  AND PPDetail.InWhsID='" + parms.KTypeID + @"' 

                                                        UNION ALL
                                                        SELECT -SUM(BSQty) AS BaseQty
                                                        FROM PD_AllotBill PDBill
                                                        INNER JOIN PD_AllotDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        INNER JOIN BD_Whs w ON w.WhsID=PPDetail.OutWhsID
                                                        {1} AND PDBill.BillTypeID=309   AND PPDetail.OutWhsID='" + parms.KTypeID + @"' 

                                                        UNION ALL
                                                        SELECT -SUM(BSQty) AS BaseQty
                                                        FROM PD_AdjPriceBill PDBill
                                                        INNER JOIN PD_AdjPriceDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0}

                                                        UNION ALL
                                                        SELECT SUM(BSQty) AS BaseQty
                                                        FROM PD_AdjPriceBill PDBill
                                                        INNER JOIN PD_AdjPriceDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0}

                                                        UNION ALL
                                                        SELECT SUM(BSQty) AS BaseQty
                                                        FROM PD_InOutWhsBill PDBill
                                                        INNER JOIN PD_InOutWhsDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0} AND PDBill.BillTypeID='303' 

                                                        UNION ALL
                                                        SELECT -SUM(BSQty) AS BaseQty
                                                        FROM PD_InOutWhsBill PDBill
                                                        INNER JOIN PD_InOutWhsDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0} AND PDBill.BillTypeID='304' 

                                                        UNION ALL
                                                        SELECT -SUM(BSQty) AS BaseQty
                                                        FROM PD_InOutWhsBill PDBill
                                                        INNER JOIN PD_InOutWhsDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0} AND PDBill.BillTypeID='600' 

                                                        UNION ALL
                                                        SELECT -SUM(BSQty) AS BaseQty
                                                        FROM PD_LossSpillBill PDBill
                                                        INNER JOIN PD_LossSpillDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0} AND PDBill.BillTypeID='305' 

                                                        UNION ALL
                                                        SELECT SUM(BSQty) AS BaseQty
                                                        FROM PD_LossSpillBill PDBill
                                                        INNER JOIN PD_LossSpillDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0} AND PDBill.BillTypeID='306' 

                                                        UNION ALL
                                                        SELECT SUM(BSQty) AS BaseQty
                                                        FROM PD_AssemblyBill PDBill
                                                        INNER JOIN PD_AssemblyDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0} AND  PPDetail.DetailType=1 

                                                        UNION ALL
                                                        SELECT -SUM(BSQty) AS BaseQty
                                                        FROM PD_AssemblyBill PDBill
                                                        INNER JOIN PD_AssemblyDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
                                                        {0} AND PPDetail.DetailType=2 

                                                        ) bill", sqlwhere3, sqlwhere4);
            // Each branch is an aggregate without GROUP BY, so it yields one row with a NULL sum
            // even when nothing matches. The outer SUM skips those NULLs, and ISNULL turns an
            // all-NULL total into 0. For example, opening stock 100, sales of 30 and a purchase of
            // 20 before BeginDate give 100 - 30 + 20 = 90. The outer aggregate also returns
            // exactly one row, so Rows[0] exists.
            var dt1 = SQLDBManger.getDbDapperHelper(parms.DbName).QueryToDataTable(beforeSumStockSql);
            // The value goes out as trimmed text, formatted by ToString of whatever .NET type the
            // column comes back as, not as a number.
            parmItem.Add("BeforeBaseQty", dt1.Rows[0]["BeforeBaseQty"].ToString().Trim());

            //获取数据
            StringBuilder strSql = new StringBuilder();
            //strSql存储着当前页的所有记录
            strSql.AppendFormat(@"  SELECT BillID,BillType,GraspBillTypeID,BillName,BillCode,CONVERT(VARCHAR(50),BillDate,23) AS BillDate,DlyOrder,isnull(b.BTypeID,'') AS BTypeID,isnull(BTypeCode,'') as BTypeCode,isnull(BTypeName,'') as BTypeName,ETypeID,e.ElyCode AS ETypeCode,e.ElyName AS ETypeName,BaseQty,CostPrice,GoodsCostTotal,SideUnit,SideUnitQty FROM 
                                                    (
                                                    SELECT PDBill.BillNo AS BillID,'Sale' AS BillType,'201' AS GraspBillTypeID,'销售出库单' AS BillName,BillCode AS BillCode,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,BTypeID AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_SellBill PDBill
                                                    INNER JOIN PD_SellDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0}
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,BTypeID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'SaleBack' AS BillType,'202' AS GraspBillTypeID,'销售退货单' AS BillName,BillCode AS BillCode,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,BTypeID AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM dbo.PD_SellRetBill PDBill
                                                    INNER JOIN PD_SellRetDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0}
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,BTypeID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'Buy' AS BillType,'101' AS GraspBillTypeID,'采购入库单' AS BillName,BillCode AS BillCode,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,BTypeID AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM dbo.PD_PchBill PDBill
                                                    INNER JOIN PD_PchDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0}
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,BTypeID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'BuyBack' AS BillType,'102' AS GraspBillTypeID,'采购退货单' AS BillName,BillCode AS BillCode,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,BTypeID AS BTypeID,-SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM dbo.PD_PchRetBill PDBill
                                                    INNER JOIN PD_PchRetDetail ppDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0}
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,BTypeID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'SameMove' AS BillType,'301' AS GraspBillTypeID,'同价调拨单(入库)' AS BillName,BillCode AS BillCode,PDBill.BillDate AS BillDate
                                                    ,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_AllotBill PDBill
                                                    INNER JOIN PD_AllotDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    INNER JOIN dbo.BD_Whs w ON w.WhsID=PPDetail.InWhsID
                                                    {2} AND PDBill.InspectTag=1 AND PDBill.BillTypeID=301  AND PPDetail.InWhsID='{3}' 
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'SameMove' AS BillType,'301' AS GraspBillTypeID,'同价调拨单(出库)' AS BillName,BillCode AS BillCode,PDBill.BillDate AS BillDate
                                                    ,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_AllotBill PDBill
                                                    INNER JOIN PD_AllotDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    INNER JOIN BD_Whs w ON w.WhsID=PPDetail.OutWhsID
                                                    {2} AND PDBill.BillTypeID=301  AND PPDetail.OutWhsID='{3}' 
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'DistinctMove' AS BillType,'309' AS GraspBillTypeID,'变价调拨单(入库)' AS BillName,BillCode AS BillCode,PDBill.BillDate AS BillDate
                                                    ,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_AllotBill PDBill
                                                    INNER JOIN PD_AllotDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    INNER JOIN dbo.BD_Whs w ON w.WhsID=PPDetail.InWhsID
                                                    {2} AND PDBill.InspectTag=1 AND PDBill.BillTypeID=309  AND PPDetail.InWhsID='{3}' 
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'DistinctMove' AS BillType,'309' AS GraspBillTypeID,'变价调拨单(出库)' AS BillName,BillCode AS BillCode,PDBill.BillDate AS BillDate
                                                    ,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_AllotBill PDBill
                                                    INNER JOIN PD_AllotDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    INNER JOIN BD_Whs w ON w.WhsID=PPDetail.OutWhsID
                                                    {2} AND PDBill.BillTypeID=309   AND PPDetail.OutWhsID='{3}' 
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'AdPriceBill' AS BillType,'302' AS GraspBillTypeID,'调价单' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,-SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,0 AS SideUnitQty 
                                                    FROM PD_AdjPriceBill PDBill
                                                    INNER JOIN PD_AdjPriceDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0}
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'AdPriceBill' AS BillType,'302' AS GraspBillTypeID,'调价单' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,0 AS SideUnitQty 
                                                    FROM PD_AdjPriceBill PDBill
                                                    INNER JOIN PD_AdjPriceDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0}
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'OtherInBill' AS BillType,BillTypeID AS GraspBillTypeID,'其它入库单' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,BTypeID AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit ,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_InOutWhsBill PDBill
                                                    INNER JOIN PD_InOutWhsDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0} AND PDBill.BillTypeID='303' 
                                                    GROUP BY PDBill.BillNo,BillCode,BillTypeID,PDBill.BillDate,BTypeID,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'OtherOutBill' AS BillType,BillTypeID AS GraspBillTypeID,'其它出库单' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,BTypeID AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_InOutWhsBill PDBill
                                                    INNER JOIN PD_InOutWhsDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0} AND PDBill.BillTypeID='304' 
                                                    GROUP BY PDBill.BillNo,BillCode,BillTypeID,PDBill.BillDate,BTypeID,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'' AS BillType,BillTypeID AS GraspBillTypeID,'积分兑换单' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,BTypeID AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_InOutWhsBill PDBill
                                                    INNER JOIN PD_InOutWhsDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0} AND PDBill.BillTypeID='600' 
                                                    GROUP BY PDBill.BillNo,BillCode,BillTypeID,PDBill.BillDate,BTypeID,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'LoseBill' AS BillType,BillTypeID AS GraspBillTypeID,'报损单' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_LossSpillBill PDBill
                                                    INNER JOIN PD_LossSpillDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0} AND PDBill.BillTypeID='305' 
                                                    GROUP BY PDBill.BillNo,BillCode,BillTypeID,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'OverFlowBill' AS BillType,BillTypeID AS GraspBillTypeID,'报溢单' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_LossSpillBill PDBill
                                                    INNER JOIN PD_LossSpillDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0} AND PDBill.BillTypeID='306' 
                                                    GROUP BY PDBill.BillNo,BillCode,BillTypeID,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'DisassembleBill' AS BillType,'310' AS GraspBillTypeID,'生产拆装(入库)' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_AssemblyBill PDBill
                                                    INNER JOIN PD_AssemblyDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0} AND PPDetail.DetailType=1 
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    UNION ALL
                                                    SELECT PDBill.BillNo AS BillID,'DisassembleBill' AS BillType,'310' AS GraspBillTypeID,'生产拆装(出库)' AS BillName,BillCode AS BillCode
                                                    ,PDBill.BillDate AS BillDate,'0' AS DlyOrder,PDBill.ElyID AS ETypeID,'0' AS BTypeID,SUM(BSQty) AS BaseQty,CostPrice,GoodsCostTotal,p.DeputyUnit AS SideUnit,SUM(PPDetail.DeputyUnitQty) AS SideUnitQty 
                                                    FROM PD_AssemblyBill PDBill
                                                    INNER JOIN PD_AssemblyDetail PPDetail ON PDBill.BillNo = PPDetail.BillNo
													INNER JOIN dbo.BD_Goods p ON p.GoodsID=PPDetail.GoodsID
                                                    {0} AND PPDetail.DetailType=2 
                                                    GROUP BY PDBill.BillNo,BillCode,PDBill.BillDate,PDBill.ElyID,CostPrice,GoodsCostTotal,p.DeputyUnit 
                                                    ) bill
                                                    LEFT JOIN dbo.BD_Employee e ON bill.ETypeID=e.ElyID
                                                    LEFT JOIN dbo.BD_Btype b ON bill.BTypeID=b.BTypeID {1} ", sqlwhere, sort, sqlwhere2, parms.KTypeID);
            /////////分页查询数据///////////////
            Dictionary<string, object> queryparms = new Dictionary<string, object>();
            // This pages the list query built above, where {0} is sqlwhere, {1} is the ORDER BY
            // text, {2} is sqlwhere2 and {3} is KTypeID. Rows are grouped by bill plus CostPrice,
            // GoodsCostTotal and DeputyUnit, so one bill can give several rows when its detail
            // lines differ in those values. BaseQty is negated only for purchase returns and for
            // one of the two adjust-price branches; other rows carry the raw sum. The client tells
            // in from out by BillName, which marks transfer and assembly rows with a bracketed in
            // or out suffix.
            queryparms["isNeedPaging"] = true;
            // CountNub is a 1-based page number. With CountNub "3" and a PageSize of 20,
            // startIndex is (3 - 1) * 20 = 40, skipping pages 1 and 2. int.Parse throws on a null
            // or non-numeric CountNub, and by then the opening-sum query has already run.
            queryparms["startIndex"] = (int.Parse(parms.CountNub) - 1) * PhoneBaseClass.PageSize;
            // pageLength uses the same PageSize as the offset, so each step of CountNub moves the
            // window by one whole page.
            queryparms["pageLength"] = PhoneBaseClass.PageSize;
            // The list runs through getDbHelper().QueryTable with the paging keys above, not
            // through the Dapper helper used for the opening sum. BillDate comes back as text via
            // CONVERT style 23, giving yyyy-mm-dd. BTypeID, BTypeCode and BTypeName fall back to
            // empty strings through ISNULL when no BD_Btype row matches. ETypeCode and ETypeName
            // are not wrapped in ISNULL, so they are NULL when no BD_Employee row matches.
            parmItem.Add("BodyList", SQLDBManger.getDbHelper(parms.DbName).QueryTable(strSql.ToString(), queryparms));
            // Status "1" with an empty message is returned whenever both queries complete. Nothing
            // in this method catches exceptions, so parse or query errors propagate to the caller.
            return PublicParmBackClass.PhoneBackResult("1", "", parmItem);

        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            // Doubling each quote keeps the value inside its surrounding single quotes in the SQL
            // text: a'b becomes a''b. Null passes through as null, so the later IsNullOrEmpty
            // checks still treat a missing field as absent. An empty string stays empty.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 排序字段只允许字母、数字、下划线、点和逗号
        /// </summary>
        private static bool IsSafeSortParam(string value)
        {
            // The value must have at least one character, using only ASCII letters, digits,
            // underscore, dot and comma. Qualified names such as bill.BillDate and lists such as
            // BillDate,BillCode pass; spaces, quotes, brackets and dashes fail. This keeps
            // direction words and other SQL out of SortParam, since the direction comes only from
            // SortType.
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^[A-Za-z0-9_\.,]+$");
        }
    }
}
