/*
 * Builds a stock-distribution report for one goods item. It parses the request JSON and assembles
 * a per-warehouse stock query as SQL text, then runs a separate query for total quantity and
 * amount. The warehouse filter depends on whether KTypeID_ matches a warehouse type path or is
 * taken as a single warehouse ID. Both queries splice in the user's warehouse permission clause
 * from D9PhoneSystemClass.GetUserLimit. The totals are read through the Dapper helper and the
 * paged list through QueryTable, and both go into one dictionary returned by
 * PublicParmBackClass.PhoneBackResult.
 */
using D9App.DBManager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using System.Web;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// 报表类
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// 查询--库存分布
        /// </summary>
        /// <returns></returns>
        public HttpResponseMessage GetStockAreaReport(dynamic jsonData)
        {
            // PTypeID_ and KTypeID_ are trimmed below without a null check, so the JSON must carry
            // both. KTypeID_ may be empty to skip the warehouse filter.
            GetStockAreaReportRootObject request = JsonConvert.DeserializeObject<GetStockAreaReportRootObject>(jsonData.Trim().ToString());

            var sb = new StringBuilder();
            // The same two trimmed values exist twice. This anonymous object feeds the
            // Dapper-based queries, and spArr feeds the QueryTable call that builds the list.
            var parmMaster = new
            {
                PTypeID_ = request.PTypeID_.Trim(),
                KTypeID_ = request.KTypeID_.Trim()
            };
            SqlParameter[] spArr ={
                                           new SqlParameter("@PTypeID_"  ,request.PTypeID_.Trim()),
                                           new SqlParameter("@KTypeID_"  ,request.KTypeID_.Trim())
                                       };

            // The inner GS query sums stock per warehouse for exactly @PTypeID_ and drops
            // zero-quantity rows. AuxUnitQty splits a quantity into whole multiples of UnitRate3,
            // then multiples of UnitRate2 from the remainder, then the leftover in the base unit.
            // For Qty 31, UnitRate3 24 and UnitRate2 6, that gives 1+UnitName3, 1+UnitName2 and
            // 1+UnitName1. A rate that is NULL or not above 1 skips its part. Price is
            // Sum(Total)/Sum(Qty), or '0' when the quantity sum is zero.
            sb.AppendFormat(@" Select  P.GoodsID as PTypeID_,P.Spec PStandard  , P.Model  PType,P.GoodsName as PTypeName, GS.WhsID as KTypeID_,gs.Whsname as KTypeName,dgp.Unit as Unit,         
                                   CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN GS.Qty>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(GS.Qty/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+   
                                   CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN   
                                   CASE WHEN ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)>=Unit.UnitRate2 THEN   
                                   Cast(CAST(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+   
                                   CASE WHEN ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty))>0 THEN   
                                   Cast(CAST(ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)) AS FLOAT) as VARCHAR(20))+UnitName1   
                                   ELSE '' END as AuxUnitQty,                                                                                                                                             
                                   P.DeputyUnit AS SideUnit,DeputyUnitQty AS SideUnitQty,
                                   CASE WHEN Cast(Sum(GS.Qty)  as int)=Sum(GS.Qty)  THEN Cast(Sum(GS.Qty) as varchar(20))    
                                   ELSE Cast((Sum(GS.Qty)) as varchar(20)) END as Qty,  CASE WHEN (Sum(GS.Qty)) =0 THEN '0' ELSE CASE WHEN Cast(Sum(Total)/Sum(GS.Qty) as int)=Sum(Total)/Sum(GS.Qty)   
                                   THEN Cast((Sum(Total)/Sum(GS.Qty)) as varchar(20))  ELSE Cast((Sum(Total)/Sum(GS.Qty)) as varchar(20)) END END as Price,    
                                   CASE WHEN Cast(Sum(Total) as int)=Sum(Total)  THEN Cast(Sum(Total) as varchar(20)) ELSE Cast(Sum(Total) as varchar(20)) END  as Total,CAST(p.IsSerial AS NVARCHAR(1)) AS IsSerial,CAST(p.DateType AS NVARCHAR(1)) AS DateType
                                   From BD_Goods_Price dgp,BD_Goods P,  
                                    (  
                                     Select GS.GoodsID as PTypeID,bs.WhsID,bs.Whsname, ISnull(Sum(GS.Qty),'0') as Qty,   SUM(ISNULL( GS.DeputyUnitQty,0)) AS DeputyUnitQty,   
                                     Case When Sum(GS.Qty)<>0 Then Sum(Total)/Sum(GS.Qty) Else '0' End as Price,ISnull(Sum(Total),'0') as Total  From PD_GoodsStock GS,BD_Whs bs where   
                                     bs.WhsID=gs.WhsID AND gs.GoodsID=@PTypeID_ AND gs.Qty<>0 " + D9PhoneSystemClass.GetUserLimit(request.LoginID, "K", "0", "GS.WhsID", request.DbName, "") + @" Group By GS.GoodsID,bs.WhsID,bs.Whsname   
                                   )GS LEFT JOIN   
                                 (SELECT  u1.GoodsID AS PTypeId,u1.Convfactor as UnitRate1,Unit1 as UnitName1,u2.Convfactor as UnitRate2,Unit2 as UnitName2,u3.Convfactor as UnitRate3,Unit3 as UnitName3   
                                 FROM    
                                 (SELECT GoodsID,UnitID,Convfactor,Unit as Unit1, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price   GROUP BY GoodsID,UnitID,Convfactor,Unit) u1   
                                 LEFT JOIN   
                                 (SELECT GoodsID,UnitID,Convfactor,Unit AS Unit2, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u2   
                                 ON u1.GoodsID=u2.GoodsID AND u2.UnitID=2    
                                 LEFT JOIN   
                                 (SELECT GoodsID,UnitID,Convfactor,Unit as Unit3, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u3    
                                 ON u1.GoodsID=u3.GoodsID AND u3.UnitID=3   
                                 WHERE u1.UnitNum=1 ) Unit on GS.PTypeID = Unit.PTypeId  where p.GoodsID=gs.PTypeID ");

            // An empty KTypeID_ adds no warehouse condition, so every permitted warehouse holding
            // the goods is listed.
            if (request.KTypeID_.Length > 0)
            {
                //判断分类资料是否有子节点  只查询末级仓库
                if (SQLDBManger.getDbDapperHelper(request.DbName).QueryToDataTable(string.Format(@"SELECT 1 FROM BD_Whs_Type WHERE Path=@KTypeID_"), parmMaster).Rows.Count > 0)
                {
                    // KTypeID_ matched a type path, so this includes warehouses of that type and
                    // of every type whose path starts with it.
                    sb.AppendFormat(@"and GS.WhsID IN  (SELECT BW.WhsID FROM dbo.BD_Whs BW,dbo.BD_Whs_Type BWT WHERE BW.WhsTypeID=BWT.WhsTypeID AND BWT.Path LIKE @KTypeID_+'%')");
                }
                else
                {
                    // No type path matched, so KTypeID_ is taken as a single warehouse ID.
                    sb.AppendFormat(@" and GS.WhsID =@KTypeID_ ");
                }
            }
            // dgp is limited to UnitID 1, so each goods joins one price row, which supplies the
            // base Unit column. The GROUP BY repeats the non-aggregated columns of the select.
            sb.AppendFormat(@" and p.GoodsID=dgp.GoodsID AND dgp.UnitID=1  GROUP BY p.GoodsID,p.Spec,p.Model,p.GoodsName,gs.WhsID,gs.WhsName,dgp.Unit,unit.UnitRate3,gs.Qty,Unit.UnitName3,Unit.UnitRate2,Unit.UnitName2,unit.UnitName1,p.IsSerial,p.DateType,GS.DeputyUnitQty,P.DeputyUnit");


            var pars = new Dictionary<string, object>();
            pars.Add("isNeedPaging", true);
            // CountNub is a 1-based page number parsed as int, so a non-numeric value throws. With
            // CountNub "3" and a PageSize of 20, the list starts at row 40.
            pars.Add("startIndex", (int.Parse(request.CountNub) - 1) * PageSize);
            pars.Add("pageLength", PageSize);

            // Unlike the list, goods here match either the exact ID or any goods type whose path
            // starts with PTypeID_. Warehouses match the exact ID or a type path prefix, and an
            // empty KTypeID_ turns the LIKE into '%'. The permission clause is appended inside the
            // goods subquery and refers to PGS.WhsID.
            var sumParams = string.Format(@"SELECT CAST(SUM(Qty) AS DECIMAL(18,2)) AS SumQty,CAST(SUM(Total) AS DECIMAL(18,2))  AS SumTotal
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
                                        " + D9PhoneSystemClass.GetUserLimit(request.LoginID, "K", "0", "PGS.WhsID", request.DbName, "") + ")");

            var sumRepDT = SQLDBManger.getDbDapperHelper(request.DbName).QueryToDataTable(sumParams, parmMaster);

            var result = new Dictionary<string, object>();
            // An aggregate without GROUP BY returns exactly one row, so Rows[0] exists. When no
            // stock matches, SUM yields NULL and DBNull.ToString() gives an empty string.
            result.Add("SumQty", sumRepDT.Rows[0]["SumQty"].ToString().Trim());
            result.Add("SumTotal", sumRepDT.Rows[0]["SumTotal"].ToString().Trim());


            // The list query gets the paging settings in pars and its parameters in spArr.
            // BodyList holds whatever QueryTable returns.
            result.Add("BodyList", SQLDBManger.getDbHelper(request.DbName).QueryTable(sb.ToString(), pars, spArr));
            // The totals and the list go back together in one dictionary, with "1" and an empty
            // message as the first two arguments.
            return PublicParmBackClass.PhoneBackResult("1", string.Empty, result);
        }
    }
}
