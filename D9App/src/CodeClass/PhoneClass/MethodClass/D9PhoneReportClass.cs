/*
 * Builds and runs a paged stock report for the phone client. GetStockReport reads the JSON
 * request, picks an ORDER BY clause and an optional zero-stock filter, then writes one of several
 * SQL Server queries into a StringBuilder. Which query it writes depends on SortParam, on
 * classLinear, and on whether PTypeID_ is a goods-type path with children, a leaf type path, or a
 * single goods ID. Small existence queries against BD_Goods_Type and BD_Whs_Type, run through the
 * Dapper helper, settle the branch and the warehouse filter before the text is finished. A
 * separate totals query sums quantity and amount, and the paged rows, the totals and a status code
 * are returned together.
 */
using D9App.DBManager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;

using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Services;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        #region 进销存报表

        #region 库存统计

        /// <summary>
        /// 库存统计
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetStockReport(dynamic jsonData)
        {
            // The dynamic payload is turned back into text and deserialized into
            // GetStockReportRootObject, so every later step reads typed string fields such as
            // PTypeID_, KTypeID_, SortParam, SortID, SortType and CountNub.
            GetStockReportRootObject jsonResult = JsonConvert.DeserializeObject<GetStockReportRootObject>(jsonData.ToString().Trim());
            // "00000" is rewritten to an empty string before any parameter is built, so the root
            // code reaches every query as "" and not as a real path.
            if (jsonResult.PTypeID_ == "00000")
            {
                jsonResult.PTypeID_ = "";
            }
            // The same two trimmed values are held twice. The anonymous object feeds the Dapper
            // existence checks and the totals query, and the SqlParameter array below feeds the
            // main report query. If PTypeID_ or KTypeID_ were null, Trim would throw a
            // NullReferenceException here.
            var param = new { PTypeID_ = jsonResult.PTypeID_.Trim(), KTypeID_ = jsonResult.KTypeID_.Trim() };
            // These parameters go only to the final QueryTable call, so every @PTypeID_ and
            // @KTypeID_ in strSql is bound from this array.
            SqlParameter[] parameters ={
               new SqlParameter("@PTypeID_",jsonResult.PTypeID_.Trim()),   //商品类型
               new SqlParameter("@KTypeID_",jsonResult.KTypeID_.Trim()) //仓库类型
             };
            // The report SQL is built in this order: select list, join keyword, stock subquery,
            // permission and warehouse filters, GROUP BY and ON clause, unit join, WHERE, then
            // orderSql. Each later append assumes the earlier text is already in place.
            StringBuilder strSql = new StringBuilder();
            string orderSql = "";
            if (jsonResult.SortParam == "Default")
            {
                orderSql = @" order by p.GoodsNo ";
            }
            else if (jsonResult.SortParam == "" && jsonResult.SortID != "")
            {
                if (jsonResult.SortID == "1")
                {
                    // The sort expression is cast to DECIMAL(10,2) so rows compare as numbers. For
                    // example, SortID "1" gives quantity from largest to smallest.
                    orderSql = @" order by cast(Qty as DECIMAL(10,2)) desc ";
                }
                else if (jsonResult.SortID == "2")
                {
                    orderSql = @" order by cast(Qty as DECIMAL(10,2)) asc  ";
                }
                else if (jsonResult.SortID == "3")
                {
                    orderSql = @" order by cast(Total as DECIMAL(10,2)) desc  ";
                }
                else if (jsonResult.SortID == "4")
                {
                    // SortID "4" orders by Total from smallest to largest.
                    orderSql = @" order by cast(Total as DECIMAL(10,2)) asc  ";
                }
                else if (jsonResult.SortID == "5")
                {
                    orderSql = @" order by cast(Price as DECIMAL(10,2)) desc  ";
                }
                else if (jsonResult.SortID == "6")
                {
                    orderSql = @" order by cast(Price as DECIMAL(10,2)) asc  ";
                }
            }
            else
            {
                // This branch runs for any other SortParam, including null and the case where both
                // SortParam and SortID are empty. Only a name made of letters, digits and
                // underscores is placed into the text; anything else, null included, falls back to
                // Qty. For example, SortParam "Total" gives "GS.Total", while "Total desc" gives
                // "GS.Qty".
                string sortColumn = Regex.IsMatch(jsonResult.SortParam ?? "", "^[A-Za-z0-9_]+$") ? jsonResult.SortParam : "Qty";
                // SortType "0" sorts descending; every other value, null included, sorts
                // ascending.
                if (jsonResult.SortType == "0")
                {
                    orderSql = @" order by GS." + sortColumn + "  desc ";
                }
                else
                {
                    orderSql = @" order by GS." + sortColumn + "  asc ";
                }
            }
            // With no SortParam the default order holds, unless a SortID chose one above.
            orderSql = string.IsNullOrEmpty(jsonResult.SortParam) && (orderSql == "" || orderSql.Contains("GS.")) ? " order by cast(Qty as DECIMAL(10,2)) desc " : orderSql;
            // andSql is appended in two places. In the category-rollup queries it follows the ON
            // clause and becomes part of the join condition; in the other queries it follows
            // P.Del='0' in the WHERE clause.
            string andSql = string.Empty;
            if (jsonResult.NotZero == 1)//不显示无数据
            {
                // The comparison is written against the text '0', and SQL Server converts it to
                // the column's type before comparing.
                andSql = " and gs.Qty<>'0'  ";
            }

            #region 动态SQL

            #region 显示最明细代码
            // "Default" selects the path-based tree view, in which the request walks one category
            // level at a time. Any other SortParam goes to the flat list at the bottom, which
            // holds only goods from leaf categories.
            if (jsonResult.SortParam == "Default")//Path排序
            {

                // classLinear 0 and every other value build queries with the same shape. They
                // differ in some output columns, in how the category prefix length is computed,
                // and in the join type used for the rollup.
                if (jsonResult.classLinear == 0) //显示明细
                {
                    // If PTypeID_ matches no BD_Goods_Type path, the request falls through to the
                    // single-goods query, where PTypeID_ is compared with BD_Goods.GoodsID.
                    if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format("SELECT 1 FROM BD_Goods_Type WHERE Path=@PTypeID_"), param).Rows.Count > 0)
                    {
                        // This checks whether the chosen category has child categories through
                        // ParID. If it does, stock is rolled up per child category; if not, the
                        // goods directly in that category are listed one by one.
                        if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                                            @"SELECT 1 FROM BD_Goods_Type gt,(SELECT GoodsTypeID FROM BD_Goods_Type WHERE Path=@PTypeID_) gtt WHERE gt.parid = gtt.GoodsTypeID"), param).Rows.Count > 0)
                        {
                            #region 查询商品明细
                            // Each output row is a child category of PTypeID_. Sonnum '1' marks it
                            // as drillable, and PTypeID_ in the result carries the child's path.
                            // ParID_ drops the last five characters of the path: "0000100002"
                            // gives "00001", and a five-character path gives "00000". Price is
                            // Sum(Total)/Sum(Qty), or '0' when the quantity sum is zero.
                            strSql.AppendFormat(@"Select P.GoodsNo AS PTypeCode,P.Path as PTypeID_,CASE WHEN LEN(p.Path)=5 THEN '00000' ELSE SUBSTRING(p.path,1,LEN(p.Path)-5) end as ParID_,'1' as Sonnum,'' PStandard,'' AS PType,p.GoodsName PTypeName,  
                                         '' as Unit, CASE WHEN Cast(IsNull(SUM(GS.Qty),'0') as int)=IsNull(SUM(GS.Qty),'0')   
                                         THEN Cast((IsNull(SUM(GS.Qty),'0')) as varchar(20))      ELSE Cast((IsNull(SUM(GS.Qty),'0')) as varchar(20)) END as Qty,  
                                        ''  Unit1,'' AuxUnitQty,  
                                          '' AS SideUnit,SUM(DeputyUnitQty) AS SideUnitQty,
                                         Case When Sum(GS.Qty)<>0 Then Sum(Total)/Sum(GS.Qty) Else '0' End as Price,      CASE WHEN Cast(IsNull(SUM(GS.Total),'0')  as int)=IsNull(SUM(GS.Total),'0')  
                                          THEN Cast(IsNull(SUM(GS.Total),'0') as varchar(20))      ELSE Cast((IsNull(SUM(GS.Total),'0')) as varchar(20)) END as Total  
                                          From (
                                          SELECT gt.GoodsTypeID AS GoodsID, gt.TypeCode as GoodsNo,gt.TypeName as GoodsName,'' Spec,'' Model,'' Place,'' Del,gt.Path FROM BD_Goods_Type gt 
                                          WHERE gt.ParID=(SELECT GoodsTypeID FROM BD_Goods_Type WHERE Path=@PTypeID_)) P ");
                            // With NotZero set, the join is INNER. andSql sits in the ON clause,
                            // so child categories with no matching stock rows disappear instead of
                            // showing empty totals.
                            if (jsonResult.NotZero == 1)
                            {
                                strSql.AppendLine("  INNER join ");
                            }
                            else
                            {
                                strSql.AppendLine(" left join ");
                            }
                            strSql.AppendLine(@"(   SELECT  ");

                            // PTypeIDLength decides how much of each goods type path is kept, so
                            // stock can be grouped at the level just below the selected category.
                            // The code treats each path level as five characters.
                            int PTypeIDLength = 0;
                            if (jsonResult.PTypeID_.Length > 5)
                            {
                                PTypeIDLength = jsonResult.PTypeID_.Length;
                            }
                            else if (jsonResult.PTypeID_.Length == 5 && jsonResult.PTypeID_ != "00000")
                            {
                                PTypeIDLength = 5;
                            }

                            strSql.AppendLine(" SubString(CAST(gt.Path AS VARCHAR(30)),1, Len('00000')+" + PTypeIDLength + ")   ");
                            // The stock subquery joins stock to goods and goods types, and sums
                            // Qty, Total and DeputyUnitQty, with nulls treated as zero. The clause
                            // returned by D9PhoneSystemClass.GetUserLimit for this login is
                            // appended against GS.WhsID.
                            strSql.AppendFormat(@" AS path, GS.GoodsID as PTypeID,ISnull(Sum(GS.Qty),'0') as Qty,ISnull(Sum(Total),'0') as Total,SUM(ISNULL( gs.DeputyUnitQty,0) ) AS DeputyUnitQty 
                                          From PD_GoodsStock GS,BD_Goods g,BD_Goods_Type gt
                                          WHERE g.GoodsTypeID=gt.GoodsTypeID AND g.GoodsID=gs.GoodsID " + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "GS.WhsID", jsonResult.DbName, ""));
                            #region 仓库参数
                            // An empty KTypeID_ adds no warehouse condition, so every warehouse
                            // passing the GetUserLimit clause is counted.
                            if (jsonResult.KTypeID_.Length > 0)
                            {
                                // If KTypeID_ is a warehouse-type path, stock is limited to
                                // warehouses whose type has exactly that path. Warehouses in
                                // deeper sub-types are not included by this equality test.
                                if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                                     "SELECT 1 FROM BD_Whs_Type WHERE Path=@KTypeID_"), param).Rows.Count > 0)
                                {
                                    strSql.AppendFormat(@"and GS.WhsID IN  (SELECT BW.WhsID FROM dbo.BD_Whs BW,dbo.BD_Whs_Type BWT WHERE BW.WhsTypeID=BWT.WhsTypeID AND BWT.Path=@KTypeID_)");
                                }
                                else
                                {
                                    // Otherwise KTypeID_ is compared directly with the warehouse
                                    // ID.
                                    strSql.AppendFormat(@"and GS.WhsID =@KTypeID_");
                                }
                            }
                            #endregion

                            // The subquery groups by goods and by truncated path. The join on the
                            // truncated path then attaches every goods row to the child category
                            // whose path equals that prefix.
                            strSql.AppendLine(@"  Group By GS.GoodsID,gt.Path  )GS on gs.path = p.Path " + andSql);
                            // The outer GROUP BY sums the joined goods rows into one row per child
                            // category.
                            strSql.AppendLine(@" GROUP BY p.GoodsNo,p.GoodsID,p.Path,p.GoodsName" + orderSql);
                            #endregion
                        }
                        else
                        {
                            #region 查看商品明细
                            // This is the leaf-category listing: one row per goods whose type path
                            // equals PTypeID_, with Sonnum '0'. AuxUnitQty splits the quantity
                            // into the larger units. For example, with UnitRate3 24, UnitRate2 6
                            // and Qty 53, it gives 2 of unit 3, then remainder 5 is below 6, so no
                            // unit-2 part, then 5 of unit 1. Qty 60 gives 2 of unit 3 and 2 of
                            // unit 2. nullif turns a missing rate into null, and ISNULL then falls
                            // back to the whole Qty.
                            strSql.AppendFormat(@"Select P.GoodsNo AS PTypeCode,P.GoodsID as PTypeID_,CASE WHEN LEN(p.Path)=5 THEN '00000' ELSE SUBSTRING(p.path,1,LEN(p.Path)-5) end as ParID_,'0' as Sonnum,p.Spec AS PStandard,p.Model AS PType,P.GoodsName as PTypeName,  
                                         Unit.UnitName1 as Unit, CASE WHEN Cast(IsNull(GS.Qty,'0') as int)=IsNull(GS.Qty,'0')   
                                         THEN Cast((IsNull(GS.Qty,'0')) as varchar(20))      ELSE Cast((IsNull(GS.Qty,'0')) as varchar(20)) END as Qty,  
                                         ISNULL(Unit.UnitName2,'')  Unit1,  
                                         CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN GS.Qty>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(GS.Qty/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                         CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                         CASE WHEN ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)>=Unit.UnitRate2 THEN  
                                         Cast(CAST(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                         CASE WHEN ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty))>0 THEN  
                                         Cast(CAST(ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)) AS FLOAT) as VARCHAR(20))+UnitName1  
                                         ELSE '' END as AuxUnitQty,  
                                         GS.DeputyUnit AS SideUnit,DeputyUnitQty AS SideUnitQty,
                                         CASE WHEN Cast(IsNull(GS.Price,'0') as int)=IsNull(GS.Price,'0') THEN Cast(IsNull(GS.Price,'0') as varchar(20))  
                                         ELSE Cast((IsNull(GS.Price,'0')) as varchar(20)) END  as Price,      CASE WHEN Cast(IsNull(GS.Total,'0')  as int)=IsNull(GS.Total,'0')  
                                         THEN Cast((IsNull(GS.Total,'0')) as varchar(20))      ELSE Cast((IsNull(GS.Total,'0')) as varchar(20)) END as Total  
                                         From (
                                         SELECT db.GoodsID,db.GoodsNo,db.GoodsName,db.Spec,db.Model,db.Place,db.Del,gt.Path FROM BD_Goods db,BD_Goods_Type gt 
                                         WHERE db.GoodsTypeID=gt.GoodsTypeID AND gt.Path=@PTypeID_
                                         ) P   
                                         left join  ( 
                                         Select GS.GoodsID as PTypeID,SUM(ISnull(GS.Qty,'0')) as Qty,db.DeputyUnit, SUM(ISNULL( GS.DeputyUnitQty,0)) AS DeputyUnitQty,  
                                         Case When SUM(GS.Qty)<>0 Then (Sum(Total)/Sum(GS.Qty)) Else '0' End as Price,     
                                         ISnull(SUM(Total),'0') as Total  From PD_GoodsStock GS ,BD_Goods db,BD_Goods_Type gt ");
                            // The stock subquery is limited to goods of the same type path and to
                            // the GetUserLimit clause, so its per-goods sums match the goods
                            // listed in P.
                            strSql.AppendLine(@"WHERE db.GoodsTypeID=gt.GoodsTypeID AND db.GoodsID=gs.goodsid AND gt.Path=@PTypeID_" + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "GS.WhsID", jsonResult.DbName, ""));
                            // The warehouse filter follows the same rules as in the rollup branch:
                            // a type path means warehouses of exactly that type, and anything else
                            // is treated as a warehouse ID.
                            if (jsonResult.KTypeID_.Length > 0)
                            {
                                if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                                    "SELECT 1 FROM BD_Whs_Type WHERE Path=@KTypeID_"), param).Rows.Count > 0)
                                {
                                    strSql.AppendFormat(@"and GS.WhsID IN  (SELECT BW.WhsID FROM dbo.BD_Whs BW,dbo.BD_Whs_Type BWT WHERE BW.WhsTypeID=BWT.WhsTypeID AND BWT.Path=@KTypeID_)");
                                }
                                else
                                {
                                    strSql.AppendFormat(@"and GS.WhsID =@KTypeID_");
                                }
                            }
                            #region 商品条件
                            // The Unit subquery takes the BD_Goods_Price row with the smallest
                            // Convfactor for each goods as unit 1. UnitID 2 and UnitID 3 supply
                            // the rates and names used by AuxUnitQty. Goods without price rows get
                            // null units, and AuxUnitQty then shows only the plain quantity with a
                            // null name.
                            strSql.AppendFormat(@"
                                     GROUP BY gs.goodsID,db.DeputyUnit
                                     )GS on p.GoodsID=gs.PTypeID   
                                     LEFT JOIN  
                                     (SELECT  u1.GoodsID AS PTypeId,u1.Convfactor as UnitRate1,Unit1 as UnitName1,u2.Convfactor as UnitRate2,Unit2 as UnitName2,u3.Convfactor as UnitRate3,Unit3 as UnitName3  
                                     FROM   
                                     (SELECT GoodsID,UnitID,Convfactor,Unit as Unit1, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price   GROUP BY GoodsID,UnitID,Convfactor,Unit) u1  
                                     LEFT JOIN  
                                     (SELECT GoodsID,UnitID,Convfactor,Unit AS Unit2, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u2  
                                     ON u1.GoodsID=u2.GoodsID AND u2.UnitID=2   
                                     LEFT JOIN  
                                     (SELECT GoodsID,UnitID,Convfactor,Unit as Unit3, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u3   
                                     ON u1.GoodsID=u3.GoodsID AND u3.UnitID=3  
                                     WHERE u1.UnitNum=1 ) Unit on p.GoodsID=Unit.PTypeID  ");
                            #endregion
                            // P.Del='0' drops goods flagged as deleted. Here andSql is in the
                            // WHERE clause, so with NotZero set, goods that found no stock row are
                            // also removed, because null<>'0' is not true.
                            strSql.AppendLine(@"where P.Del='0' " + andSql + orderSql);
                            #endregion
                        }
                    }
                    else
                    {
                        #region 查看单个商品
                        // PTypeID_ is taken as a goods ID. ParID_ is that goods' type path, found
                        // by a scalar subquery. Qty is shown with two decimals through
                        // decimal(18,2).
                        strSql.AppendFormat(@"Select P.GoodsNo AS PTypeCode,P.GoodsID as PTypeID_,(SELECT gt.Path FROM BD_Goods_Type gt,BD_Goods bd WHERE bd.GoodsTypeID=gt.GoodsTypeID AND bd.GoodsID=@PTypeID_) as ParID_,'0' as Sonnum,p.Spec AS PStandard,p.Model AS PType,P.GoodsName as PTypeName,  
                                     Unit.UnitName1 as Unit, CASE WHEN Cast(IsNull(GS.Qty,'0') as int)=IsNull(GS.Qty,'0')   
                                     THEN Cast(Cast(IsNull(GS.Qty,'0') as decimal(18,2)) as varchar(20))      ELSE Cast(Cast(IsNull(GS.Qty,'0') as decimal(18,2)) as varchar(20)) END as Qty,  
                                    ISNULL(Unit.UnitName2,'')  Unit1,  
                                     CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN GS.Qty>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(GS.Qty/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                     CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                     CASE WHEN ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)>=Unit.UnitRate2 THEN  
                                     Cast(CAST(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                     CASE WHEN ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty))>0 THEN  
                                     Cast(CAST(ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)) AS FLOAT) as VARCHAR(20))+UnitName1  
                                     ELSE '' END as AuxUnitQty,  
                                      P.DeputyUnit AS SideUnit,DeputyUnitQty  AS SideUnitQty,
                                      CASE WHEN Cast(IsNull(GS.Price,'0') as int)=IsNull(GS.Price,'0') THEN Cast(IsNull(GS.Price,'0') as varchar(20))  
                                     ELSE Cast((IsNull(GS.Price,'0')) as varchar(20)) END  as Price,      CASE WHEN Cast(IsNull(GS.Total,'0')  as int)=IsNull(GS.Total,'0')  
                                      THEN Cast((IsNull(GS.Total,'0')) as varchar(20))      ELSE Cast((IsNull(GS.Total,'0')) as varchar(20)) END as Total  
                                      From BD_Goods P   
                                      left join  ( 
                                      Select GS.GoodsID as PTypeID,ISnull(Sum(GS.Qty),'0') as Qty,  SUM(ISNULL( GS.DeputyUnitQty,0)) AS DeputyUnitQty, 
                                      Case When Sum(GS.Qty)<>0 Then (Sum(Total)/Sum(GS.Qty)) Else '0' End as Price,     ISnull(Sum(Total),'0') as Total  From PD_GoodsStock GS  where gs.GoodsID=@PTypeID_ " + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "GS.WhsID", jsonResult.DbName, ""));
                        // The warehouse filter is added inside the single-goods stock subquery,
                        // before its GROUP BY.
                        if (jsonResult.KTypeID_.Length > 0)
                        {
                            if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                                "SELECT 1 FROM BD_Whs_Type WHERE Path=@KTypeID_"), param).Rows.Count > 0)
                            {
                                strSql.AppendFormat(@" and GS.WhsID IN  (SELECT BW.WhsID FROM dbo.BD_Whs BW,dbo.BD_Whs_Type BWT WHERE BW.WhsTypeID=BWT.WhsTypeID AND BWT.Path=@KTypeID_)");
                            }
                            else
                            {
                                strSql.AppendFormat(@" and GS.WhsID =@KTypeID_");
                            }
                        }
                        // The stock subquery is closed, grouped per goods, and joined to the same
                        // three-unit lookup used for leaf categories.
                        strSql.AppendFormat(@"   
                                  Group By GS.GoodsID  
                                   )GS on p.GoodsID=gs.PTypeID   
                                 LEFT JOIN  
                                 (SELECT  u1.GoodsID AS PTypeId,u1.Convfactor as UnitRate1,Unit1 as UnitName1,u2.Convfactor as UnitRate2,Unit2 as UnitName2,u3.Convfactor as UnitRate3,Unit3 as UnitName3  
                                 FROM   
                                 (SELECT GoodsID,UnitID,Convfactor,Unit as Unit1, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price   GROUP BY GoodsID,UnitID,Convfactor,Unit) u1  
                                 LEFT JOIN  
                                 (SELECT GoodsID,UnitID,Convfactor,Unit AS Unit2, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u2  
                                 ON u1.GoodsID=u2.GoodsID AND u2.UnitID=2   
                                 LEFT JOIN  
                                 (SELECT GoodsID,UnitID,Convfactor,Unit as Unit3, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u3   
                                 ON u1.GoodsID=u3.GoodsID AND u3.UnitID=3  
                                 WHERE u1.UnitNum=1 ) Unit on p.GoodsID=Unit.PTypeID  ");
                        // The outer query is limited to the one requested goods, so at most one
                        // row comes back.
                        strSql.AppendLine(@" where P.Del='0' AND p.GoodsID=@PTypeID_  " + andSql + orderSql);
                        #endregion
                    }

                }
                else//全部库存
                {
                    // The all-stock branch repeats the tree logic for a classLinear other than 0.
                    // It first asks whether PTypeID_ is a type path, and then whether that type
                    // has children.
                    if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format("SELECT 1 FROM BD_Goods_Type WHERE Path=@PTypeID_"), param).Rows.Count > 0)
                    {
                        if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                                            @"SELECT 1 FROM BD_Goods_Type gt,(SELECT GoodsTypeID FROM BD_Goods_Type WHERE Path=@PTypeID_) gtt WHERE gt.parid = gtt.GoodsTypeID"), param).Rows.Count > 0)
                        {
                            #region 查询商品明细
                            // This differs from the classLinear 0 rollup in several ways. PTypeID_
                            // in the result is the child's GoodsTypeID, PTypeName is blank, and
                            // SideUnitQty is cast to decimal(18,2). The prefix length is also
                            // computed in SQL as 5 plus LEN(@PTypeID_) when that exceeds 5,
                            // otherwise 10 in total: "00001" gives 10 and a ten-character path
                            // gives 15. The join is always LEFT.
                            strSql.AppendFormat(@"Select P.GoodsNo AS PTypeCode,P.GoodsID as PTypeID_,CASE WHEN LEN(p.Path)=5 THEN '00000' ELSE SUBSTRING(p.path,1,LEN(p.Path)-5) end as ParID_,'1' as Sonnum,'' PStandard,'' AS PType,'' PTypeName,  
                                            '' as Unit, CASE WHEN Cast(IsNull(SUM(GS.Qty),'0') as int)=IsNull(SUM(GS.Qty),'0')   
                                            THEN Cast((IsNull(SUM(GS.Qty),'0')) as varchar(20))      ELSE Cast((IsNull(SUM(GS.Qty),'0')) as varchar(20)) END as Qty,  
                                            ''  Unit1,'' AuxUnitQty,'' as SideUnit ,CAST(SUM(GS.DeputyUnitQty) as decimal(18,2)) AS SideUnitQty,
                                            Case When Sum(GS.Qty)<>0 Then (Sum(Total)/Sum(GS.Qty)) Else '0' End as Price,      CASE WHEN Cast(IsNull(SUM(GS.Total),'0')  as int)=IsNull(SUM(GS.Total),'0')  
                                            THEN Cast((IsNull(SUM(GS.Total),'0')) as varchar(20))      ELSE Cast((IsNull(SUM(GS.Total),'0')) as varchar(20)) END as Total  
                                            From (
                                            SELECT gt.GoodsTypeID AS GoodsID, gt.TypeCode as GoodsNo,gt.TypeName as GoodsName,'' Spec,'' Model,'' Place,'' Del,gt.Path FROM BD_Goods_Type gt 
                                            WHERE gt.ParID=(SELECT GoodsTypeID FROM BD_Goods_Type WHERE Path=@PTypeID_)) P 
                                            left join  (   SELECT SubString(CAST(gt.Path AS VARCHAR(30)),1, 5+ CASE WHEN LEN(@PTypeID_)>5 THEN LEN(@PTypeID_) ELSE 5 end)   
                                            AS path, GS.GoodsID as PTypeID,ISnull(Sum(GS.Qty),'0') as Qty,ISnull(Sum(Total),'0') as Total,SUM(ISNULL( gs.DeputyUnitQty,0)) as DeputyUnitQty  
                                            From PD_GoodsStock GS,BD_Goods g,BD_Goods_Type gt
                                            WHERE g.GoodsTypeID=gt.GoodsTypeID AND g.GoodsID=gs.GoodsID " + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "GS.WhsID", jsonResult.DbName, ""));
                            #region 仓库参数
                            // The warehouse filter is the same as in the other branches and is
                            // added before the rollup subquery's GROUP BY.
                            if (jsonResult.KTypeID_.Length > 0)
                            {
                                if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                                    "SELECT 1 FROM BD_Whs_Type WHERE Path=@KTypeID_"), param).Rows.Count > 0)
                                {
                                    strSql.AppendFormat(@"and GS.WhsID IN  (SELECT BW.WhsID FROM dbo.BD_Whs BW,dbo.BD_Whs_Type BWT WHERE BW.WhsTypeID=BWT.WhsTypeID AND BWT.Path=@KTypeID_)");
                                }
                                else
                                {
                                    strSql.AppendFormat(@"and GS.WhsID =@KTypeID_");
                                }
                            }
                            #endregion
                            // In this branch the join is LEFT even when NotZero is set, so andSql
                            // only limits which stock rows attach in the ON clause.
                            strSql.AppendLine(@"  Group By GS.GoodsID,gt.Path  )GS on gs.path = p.Path " + andSql);
                            // The outer GROUP BY leaves out GoodsName, which matches the blank
                            // PTypeName in this select list.
                            strSql.AppendLine(@" GROUP BY p.GoodsNo,p.GoodsID,p.Path" + orderSql);
                            #endregion
                        }
                        else
                        {
                            #region 查看商品明细
                            // This is the leaf-category listing for the all-stock view. Compared
                            // with the classLinear 0 version, Sonnum is '1' instead of '0', and an
                            // integral Qty is shown through decimal(18,2).
                            strSql.AppendFormat(@"Select P.GoodsNo AS PTypeCode,P.GoodsID as PTypeID_,CASE WHEN LEN(p.Path)=5 THEN '00000' ELSE SUBSTRING(p.path,1,LEN(p.Path)-5) end as ParID_,'1' as Sonnum,p.Spec AS PStandard,p.Model AS PType,P.GoodsName as PTypeName,  
                                         Unit.UnitName1 as Unit, CASE WHEN Cast(IsNull(GS.Qty,'0') as int)=IsNull(GS.Qty,'0')   
                                         THEN Cast(Cast(IsNull(GS.Qty,'0') as decimal(18,2)) as varchar(20))      ELSE Cast((IsNull(GS.Qty,'0')) as varchar(20)) END as Qty,  
                                        ISNULL(Unit.UnitName2,'')  Unit1,  
                                         CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN GS.Qty>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(GS.Qty/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                         CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                         CASE WHEN ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)>=Unit.UnitRate2 THEN  
                                         Cast(CAST(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                         CASE WHEN ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty))>0 THEN  
                                         Cast(CAST(ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)) AS FLOAT) as VARCHAR(20))+UnitName1  
                                         ELSE '' END as AuxUnitQty,  GS.DeputyUnit AS SideUnit,DeputyUnitQty AS SideUnitQty,
                                          CASE WHEN Cast(IsNull(GS.Price,'0') as int)=IsNull(GS.Price,'0') THEN Cast(IsNull(GS.Price,'0') as varchar(20))  
                                         ELSE Cast((IsNull(GS.Price,'0')) as varchar(20)) END  as Price,      CASE WHEN Cast(IsNull(GS.Total,'0')  as int)=IsNull(GS.Total,'0')  
                                          THEN Cast((IsNull(GS.Total,'0') ) as varchar(20))      ELSE Cast((IsNull(GS.Total,'0')  ) as varchar(20)) END as Total  
                                          From (SELECT db.GoodsID,db.GoodsNo,db.GoodsName,db.Spec,db.Model,db.Place,db.Del,gt.Path FROM BD_Goods db,BD_Goods_Type gt 
                                         WHERE db.GoodsTypeID=gt.GoodsTypeID AND gt.Path=@PTypeID_
                                          ) P   
                                          left join  ( 
                                          Select GS.GoodsID as PTypeID,SUM(ISnull(GS.Qty,'0')) as Qty,db.DeputyUnit,SUM(ISNULL( GS.DeputyUnitQty,0)) AS DeputyUnitQty, 
                                          Case When SUM(GS.Qty)<>0 Then (Sum(Total)/Sum(GS.Qty)) Else '0' End as Price,ISnull(SUM(Total),'0') as Total  From PD_GoodsStock GS ,BD_Goods db,BD_Goods_Type gt ");
                            // Stock is again limited to goods of the selected type path and to the
                            // GetUserLimit clause for GS.WhsID.
                            strSql.AppendLine(@"WHERE db.GoodsTypeID=gt.GoodsTypeID AND db.GoodsID=gs.goodsid AND gt.Path=@PTypeID_" + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "GS.WhsID", jsonResult.DbName, ""));
                            if (jsonResult.KTypeID_.Length > 0)
                            {
                                if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                                    "SELECT 1 FROM BD_Whs_Type WHERE Path=@KTypeID_"), param).Rows.Count > 0)
                                {
                                    strSql.AppendFormat(@"and GS.WhsID IN  (SELECT BW.WhsID FROM dbo.BD_Whs BW,dbo.BD_Whs_Type BWT WHERE BW.WhsTypeID=BWT.WhsTypeID AND BWT.Path=@KTypeID_)");
                                }
                                else
                                {
                                    strSql.AppendFormat(@"and GS.WhsID =@KTypeID_");
                                }
                            }
                            #region 商品条件
                            // The stock subquery is grouped per goods and deputy unit, and joined
                            // to the three-unit lookup described above.
                            strSql.AppendFormat(@"
                                     GROUP BY gs.goodsID,db.DeputyUnit
                                       )GS on p.GoodsID=gs.PTypeID   
                                     LEFT JOIN  
                                     (SELECT  u1.GoodsID AS PTypeId,u1.Convfactor as UnitRate1,Unit1 as UnitName1,u2.Convfactor as UnitRate2,Unit2 as UnitName2,u3.Convfactor as UnitRate3,Unit3 as UnitName3  
                                     FROM   
                                     (SELECT GoodsID,UnitID,Convfactor,Unit as Unit1, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price   GROUP BY GoodsID,UnitID,Convfactor,Unit) u1  
                                     LEFT JOIN  
                                     (SELECT GoodsID,UnitID,Convfactor,Unit AS Unit2, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u2  
                                     ON u1.GoodsID=u2.GoodsID AND u2.UnitID=2   
                                     LEFT JOIN  
                                     (SELECT GoodsID,UnitID,Convfactor,Unit as Unit3, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u3   
                                     ON u1.GoodsID=u3.GoodsID AND u3.UnitID=3  
                                     WHERE u1.UnitNum=1 ) Unit on p.GoodsID=Unit.PTypeID  ");
                            #endregion
                            // P.Del='0' and andSql apply in the WHERE clause, as in the
                            // classLinear 0 leaf listing.
                            strSql.AppendLine(@"where P.Del='0' " + andSql + orderSql);
                            #endregion
                        }
                    }
                    else
                    {
                        #region 查看单个商品
                        // This single-goods query differs from the classLinear 0 one in two ways.
                        // Its inner Price is cast to DECIMAL(18,2), and Qty is not passed through
                        // decimal(18,2).
                        strSql.AppendFormat(@"Select P.GoodsNo AS PTypeCode,P.GoodsID as PTypeID_,(SELECT gt.Path FROM BD_Goods_Type gt,BD_Goods bd WHERE bd.GoodsTypeID=gt.GoodsTypeID AND bd.GoodsID=@PTypeID_) as ParID_,'0' as Sonnum,p.Spec AS PStandard,p.Model AS PType,P.GoodsName as PTypeName,  
                                     Unit.UnitName1 as Unit, CASE WHEN Cast(IsNull(GS.Qty,'0') as int)=IsNull(GS.Qty,'0')   
                                     THEN Cast((IsNull(GS.Qty,'0')) as varchar(20))      ELSE Cast((IsNull(GS.Qty,'0')) as varchar(20)) END as Qty,  
                                    ISNULL(Unit.UnitName2,'')  Unit1,  
                                     CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN GS.Qty>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(GS.Qty/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                     CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                     CASE WHEN ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)>=Unit.UnitRate2 THEN  
                                     Cast(CAST(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                     CASE WHEN ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty))>0 THEN  
                                     Cast(CAST(ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)) AS FLOAT) as VARCHAR(20))+UnitName1  
                                     ELSE '' END as AuxUnitQty,  
										P.DeputyUnit AS SideUnit,DeputyUnitQty AS SideUnitQty,
                                      CASE WHEN Cast(IsNull(GS.Price,'0') as int)=IsNull(GS.Price,'0') THEN Cast(IsNull(GS.Price,'0') as varchar(20))  
                                     ELSE Cast((IsNull(GS.Price,'0')) as varchar(20)) END  as Price,      CASE WHEN Cast(IsNull(GS.Total,'0')  as int)=IsNull(GS.Total,'0')  
                                      THEN Cast((IsNull(GS.Total,'0')) as varchar(20))      ELSE Cast((IsNull(GS.Total,'0')) as varchar(20)) END as Total  
                                      From BD_Goods P   
                                      left join  ( 
                                      Select GS.GoodsID as PTypeID,ISnull(Sum(GS.Qty),'0') as Qty, SUM(ISNULL( GS.DeputyUnitQty,0)) AS DeputyUnitQty  ,
                                      Case When Sum(GS.Qty)<>0 Then cast(Sum(Total)/Sum(GS.Qty) AS DECIMAL(18,2)) Else '0' End as Price,     ISnull(Sum(Total),'0') as Total  From PD_GoodsStock GS  where gs.GoodsID=@PTypeID_" + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "GS.WhsID", jsonResult.DbName, ""));
                        // The warehouse condition comes after GS.GoodsID=@PTypeID_ and the first
                        // GetUserLimit clause.
                        if (jsonResult.KTypeID_.Length > 0)
                        {
                            if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                                "SELECT 1 FROM BD_Whs_Type WHERE Path=@KTypeID_"), param).Rows.Count > 0)
                            {
                                strSql.AppendFormat(@" and GS.WhsID IN  (SELECT BW.WhsID FROM dbo.BD_Whs BW,dbo.BD_Whs_Type BWT WHERE BW.WhsTypeID=BWT.WhsTypeID AND BWT.Path=@KTypeID_)");
                            }
                            else
                            {
                                strSql.AppendFormat(@" and GS.WhsID =@KTypeID_");
                            }
                        }
                        // The subquery is closed with a GROUP BY per goods, then joined to the
                        // unit lookup. The text returned by GetUserLimit is inserted once more
                        // just before the GROUP BY.
                        strSql.AppendFormat(@"   
                                 " + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "GS.WhsID", jsonResult.DbName, "") + @"
                                  Group By GS.GoodsID 
                                   )GS on p.GoodsID=gs.PTypeID   
                                 LEFT JOIN  
                                 (SELECT  u1.GoodsID AS PTypeId,u1.Convfactor as UnitRate1,Unit1 as UnitName1,u2.Convfactor as UnitRate2,Unit2 as UnitName2,u3.Convfactor as UnitRate3,Unit3 as UnitName3  
                                 FROM   
                                 (SELECT GoodsID,UnitID,Convfactor,Unit as Unit1, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price   GROUP BY GoodsID,UnitID,Convfactor,Unit) u1  
                                 LEFT JOIN  
                                 (SELECT GoodsID,UnitID,Convfactor,Unit AS Unit2, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u2  
                                 ON u1.GoodsID=u2.GoodsID AND u2.UnitID=2   
                                 LEFT JOIN  
                                 (SELECT GoodsID,UnitID,Convfactor,Unit as Unit3, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u3   
                                 ON u1.GoodsID=u3.GoodsID AND u3.UnitID=3  
                                 WHERE u1.UnitNum=1 ) Unit on p.GoodsID=Unit.PTypeID  ");
                        // The outer query is limited to the requested goods that are not deleted,
                        // then andSql and orderSql are added.
                        strSql.AppendLine(@" where P.Del='0' AND p.GoodsID=@PTypeID_  " + andSql + orderSql);
                        #endregion
                    }
                }

            }
            else
            {
                #region BD_Goods_Type SonNum为0  为最明细代码
                // The flat list ignores classLinear and the tree shape. It lists every goods whose
                // type is a leaf (SonNum=0) at or below PTypeID_.
                string goodsTypeWhereSql = string.Empty;
                if (jsonResult.PTypeID_ != "")
                {
                    // The LIKE prefix match takes every descendant path. PTypeID_ "00001" matches
                    // "00001" and "0000100002", but only leaf types are kept. An empty PTypeID_
                    // leaves the condition out, so goods of every type are listed.
                    goodsTypeWhereSql = "AND gt.Path LIKE @PTypeID_+'%' AND gt.SonNum=0";
                }

                // ParID_ here is the goods' own type path, and Sonnum is '0' for every row,
                // because these rows are always goods.
                strSql.AppendFormat(@"Select P.GoodsNo AS PTypeCode,P.GoodsID as PTypeID_,P.Path  AS ParID_,'0' as Sonnum,p.Spec AS PStandard,p.Model AS PType,P.GoodsName as PTypeName,  
                                         Unit.UnitName1 as Unit, CASE WHEN Cast(IsNull(GS.Qty,'0') as int)=IsNull(GS.Qty,'0')   
                                         THEN Cast((IsNull(GS.Qty,'0') ) as varchar(20))      ELSE Cast((IsNull(GS.Qty,'0')) as varchar(20)) END as Qty,  
                                         ISNULL(Unit.UnitName2,'')  Unit1,  
                                         CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN GS.Qty>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(GS.Qty/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                         CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                         CASE WHEN ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)>=Unit.UnitRate2 THEN  
                                         Cast(CAST(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                         CASE WHEN ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty))>0 THEN  
                                         Cast(CAST(ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)) AS FLOAT) as VARCHAR(20))+UnitName1  
                                         ELSE '' END as AuxUnitQty,  
										GS.DeputyUnit AS SideUnit,DeputyUnitQty AS SideUnitQty,
                                         CASE WHEN Cast(IsNull(GS.Price,'0') as int)=IsNull(GS.Price,'0') THEN Cast((IsNull(GS.Price,'0')) as varchar(20))  
                                         ELSE Cast((IsNull(GS.Price,'0')) as varchar(20)) END  as Price,      CASE WHEN Cast(IsNull(GS.Total,'0')  as int)=IsNull(GS.Total,'0')  
                                         THEN Cast((IsNull(GS.Total,'0')) as varchar(20))      ELSE Cast((IsNull(GS.Total,'0')) as varchar(20)) END as Total  
                                         From (
                                         SELECT db.GoodsID,db.GoodsNo,db.GoodsName,db.Spec,db.Model,db.Place,db.Del,gt.Path FROM BD_Goods db,BD_Goods_Type gt 
                                         WHERE db.GoodsTypeID=gt.GoodsTypeID  " + goodsTypeWhereSql + @"
                                         ) P   
                                         left join  ( 
                                         Select GS.GoodsID as PTypeID,SUM(ISnull(GS.Qty,'0')) as Qty,db.DeputyUnit, SUM(ISNULL( GS.DeputyUnitQty,0)) AS DeputyUnitQty,  
                                         Case When SUM(GS.Qty)<>0 Then (Sum(Total)/Sum(GS.Qty)) Else '0' End as Price,     
                                         ISnull(SUM(Total),'0') as Total  From PD_GoodsStock GS ,BD_Goods db,BD_Goods_Type gt ");
                // The same type condition is repeated inside the stock subquery, so the stock sums
                // cover only goods that can appear in P.
                strSql.AppendLine(@"WHERE db.GoodsTypeID=gt.GoodsTypeID AND db.GoodsID=gs.goodsid   " + goodsTypeWhereSql + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "GS.WhsID", jsonResult.DbName, ""));
                // The warehouse filter follows the same two rules as in the tree branches.
                if (jsonResult.KTypeID_.Length > 0)
                {
                    if (SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(string.Format(
                                        "SELECT 1 FROM BD_Whs_Type WHERE Path=@KTypeID_"), param).Rows.Count > 0)
                    {
                        strSql.AppendFormat(@"and GS.WhsID IN  (SELECT BW.WhsID FROM dbo.BD_Whs BW,dbo.BD_Whs_Type BWT WHERE BW.WhsTypeID=BWT.WhsTypeID AND BWT.Path=@KTypeID_)");
                    }
                    else
                    {
                        strSql.AppendFormat(@"and GS.WhsID =@KTypeID_");
                    }
                }
                // The subquery is grouped per goods and deputy unit, then joined to the
                // smallest-Convfactor unit lookup for AuxUnitQty.
                strSql.AppendFormat(@"
                                     GROUP BY gs.goodsID,db.DeputyUnit
                                     )GS on p.GoodsID=gs.PTypeID   
                                     LEFT JOIN  
                                     (SELECT  u1.GoodsID AS PTypeId,u1.Convfactor as UnitRate1,Unit1 as UnitName1,u2.Convfactor as UnitRate2,Unit2 as UnitName2,u3.Convfactor as UnitRate3,Unit3 as UnitName3  
                                     FROM   
                                     (SELECT GoodsID,UnitID,Convfactor,Unit as Unit1, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price   GROUP BY GoodsID,UnitID,Convfactor,Unit) u1  
                                     LEFT JOIN  
                                     (SELECT GoodsID,UnitID,Convfactor,Unit AS Unit2, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u2  
                                     ON u1.GoodsID=u2.GoodsID AND u2.UnitID=2   
                                     LEFT JOIN  
                                     (SELECT GoodsID,UnitID,Convfactor,Unit as Unit3, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u3   
                                     ON u1.GoodsID=u3.GoodsID AND u3.UnitID=3  
                                     WHERE u1.UnitNum=1 ) Unit on p.GoodsID=Unit.PTypeID  ");
                // Deleted goods are dropped. andSql and the chosen order are added last, after the
                // unit join.
                strSql.AppendLine(@"where P.Del='0' " + andSql + orderSql);
                #endregion
            }

            #endregion

            // reParam is passed to QueryTable together with the SQL text and the SqlParameter
            // array, and carries the paging values for that call.
            Dictionary<string, object> reParam = new Dictionary<string, object>();
            reParam["isNeedPaging"] = true;
            // CountNub is a one-based page number. For example, with CountNub "3" and a PageSize
            // of 20, startIndex is 40. int.Parse throws if CountNub is null or not an integer.
            reParam["startIndex"] = (int.Parse(jsonResult.CountNub) - 1) * PageSize;
            reParam["pageLength"] = PageSize;

            /*********************查询有关统计**********/
            string statisticsSql = string.Format(@"SELECT CAST(SUM(Qty) AS DECIMAL(18,2)) AS SumQty,CAST(SUM(Total) AS DECIMAL(18,2))  AS SumTotal
                                        FROM PD_GoodsStock PGS
                                        WHERE 1=1
                                        --仓库条件
                                        AND PGS.WhsID IN 
                                        (
                                        SELECT BW.WhsID FROM BD_Whs BW
                                        WHERE (CAST(BW.WhsID AS VARCHAR(50))=@KTypeID_) OR WhsTypeID IN (SELECT WhsTypeID FROM dbo.BD_Whs_Type BWT WHERE [Path] LIKE @KTypeID_+'%')
                                        )
                                        --商品条件
                                        AND PGS.GoodsID IN 
                                        (
                                        SELECT BG.GoodsID FROM BD_Goods BG
                                        WHERE ((CAST(BG.GoodsID AS VARCHAR(50))=@PTypeID_) OR GoodsTypeID IN (SELECT GoodsTypeID FROM dbo.BD_Goods_Type BGT WHERE [Path] LIKE @PTypeID_+'%'))
                                        " + D9PhoneSystemClass.GetUserLimit(jsonResult.LoginID, "K", "0", "PGS.WhsID", jsonResult.DbName, "") + @"
                                        )");

            // The totals query runs on its own, through the Dapper helper with the anonymous
            // parameters. Its filters differ from the body's. A warehouse matches by ID or by any
            // type path starting with KTypeID_, and a goods matches by ID or by any type path
            // starting with PTypeID_. An empty string turns each prefix into '%'. Paging and
            // NotZero do not apply, so the totals cover every matching stock row, not just the
            // current page.
            DataTable statisticsTable = SQLDBManger.getDbDapperHelper(jsonResult.DbName).QueryToDataTable(statisticsSql, param);
            Dictionary<string, object> jsonParam = new Dictionary<string, object>();
            // A SUM without GROUP BY always returns exactly one row, so Rows[0] exists. When
            // nothing matches, the values are DBNull, and ToString gives an empty string.
            jsonParam.Add("SumQty", statisticsTable.Rows[0]["SumQty"].ToString().Trim());
            jsonParam.Add("SumTotal", statisticsTable.Rows[0]["SumTotal"].ToString().Trim());
            // The body rows come from a different helper, getDbHelper, which receives the
            // assembled SQL, the paging dictionary and the SqlParameter array that binds @PTypeID_
            // and @KTypeID_.
            jsonParam.Add("BodyList", SQLDBManger.getDbHelper(jsonResult.DbName).QueryTable(strSql.ToString(), reParam, parameters));

            #endregion

            // The result code "1", an empty message and the dictionary holding SumQty, SumTotal
            // and BodyList are passed to PhoneBackResult, which builds the HTTP response.
            return PublicParmBackClass.PhoneBackResult("1", "", jsonParam);
        }
        #endregion
        #endregion

    }
}
