/*
 * Builds a paged sales report for goods or goods categories from one JSON request, adds grand
 * totals, and returns both in one phone response. The method reads the request into a root object
 * and checks whether the login may see every creator's sales. It then decides from PTypeID which
 * of three page queries to build: child categories of a category, goods inside a leaf category, or
 * single goods. Each page query sums UV_WLT_SellInOut rows, counting BillType 201 as positive and
 * 202 as negative, numbers the rows with ROW_NUMBER and keeps only the requested page. A separate
 * summary query with its own filter text computes quantity, amount, margin and margin rate over
 * the whole filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Data.SqlClient;
using Newtonsoft.Json;


namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        #region AI
        /// <summary>
        /// Trim is called on the six ID and date fields without a null check, so a request missing
        /// any of them throws NullReferenceException. CountNub must parse as an integer, or
        /// int.Parse throws FormatException.
        /// </summary>
        public HttpResponseMessage GetPTypeSaleReport(dynamic jsonData)
        {
            // The dynamic request is turned back into text and trimmed before deserializing, so
            // any value whose ToString yields the JSON document is accepted.
            GetPTypeSaleReportRootObject Root = JsonConvert.DeserializeObject<GetPTypeSaleReportRootObject>(jsonData.ToString().Trim());


            // Stays empty when the login may see all sales. Otherwise it receives a creator filter
            // that is appended word for word to every page query and to the summary query.
            string sqlUserLimit = "";
            string sqlSelectLimit = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";
            var dbhelper = D9App.DBManager.SQLDBManger.getDbDapperHelper(Root.DbName);
            // A missing limit row makes ExecuteScalar return null, which the ?? turns into "0".
            // Both "no row" and an explicit "0" therefore limit the report to rows the caller
            // created.
            if ((dbhelper.ExecuteScalar(sqlSelectLimit, new { LoginID = Root.LoginID }) ?? "0").ToString() == "0")
            {
                // The subquery maps the login to its TypeID_ in MdD9_User. @LoginID is bound from
                // P_Date for the summary query and from the LoginID SqlParameter for the page
                // query, so both parameter sets must keep that name.
                sqlUserLimit = " and s.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
            }

            #region P_Date 数据处理

            // "00000" is treated as the root of the category tree and replaced by an empty string,
            // which means no goods or category filter below. The replacement must happen before
            // P_Date and the SqlParameter array copy the value.
            if (Root.PTypeID == "00000")
            {
                Root.PTypeID = "";
            }
            // Anonymous parameter object for the Dapper helper, used by the category lookups and
            // the summary query. It must carry the same names and values as the SqlParameter
            // array, which feeds the page query instead.
            var P_Date = new
            {
                PTypeID = Root.PTypeID.Trim(),
                KTypeID = Root.KTypeID.Trim(),
                BTypeID = Root.BTypeID.Trim(),
                ETypeID = Root.ETypeID.Trim(),
                BeginDate = Root.BeginDate.Trim(),
                EndDate = Root.EndDate.Trim(),
                LoginID = Root.LoginID,
            };
            // Parameters for the page query run through getDbHelper().QueryTable. Unlike P_Date, a
            // null LoginID is sent here as an empty string.
            SqlParameter[] parameter ={  
                    new SqlParameter("@KTypeID" , Root.KTypeID.Trim()),
                    new SqlParameter("@PTypeID" , Root.PTypeID.Trim()),
                    new SqlParameter("@BTypeID" , Root.BTypeID.Trim()),
                    new SqlParameter("@ETypeID" , Root.ETypeID.Trim()),
                    new SqlParameter("@BeginDate" , Root.BeginDate.Trim()),
                    new SqlParameter("@EndDate" , Root.EndDate.Trim()),
                    new SqlParameter("@LoginID" , Root.LoginID ?? "")
                                      };
            #endregion

            #region 变量字段
            // sqlStr collects the page query. wheresqlStr is filled twice: first with exact-match
            // filters for the page query, then cleared and refilled with path-prefix filters for
            // the summary.
            StringBuilder sqlStr = new StringBuilder();
            StringBuilder wheresqlStr = new StringBuilder();

            string orderSqlStr = "";
            #endregion



            #region 排序与附属sql


            // Qty and Total sort by summed quantity or discounted amount. Any other value,
            // including null, sorts by GoodsNo, which holds TypeCode in the category branch. The
            // string becomes the OVER clause of ROW_NUMBER, so it decides which rows land on each
            // page, not just the display order.
            if (Root.SortParam == "Qty")
            {
                orderSqlStr = " ORDER BY SUM(gs.Qty) ";
            }
            else if (Root.SortParam == "Total")
            {
                orderSqlStr = " ORDER BY SUM(gs.DiscTotal)  ";
            }
            else
            {
                orderSqlStr = " ORDER BY  p.GoodsNo ";
            }

            // Only SortType "0" gives descending order; any other value keeps the default
            // ascending order.
            if (Root.SortType == "0")
            {
                orderSqlStr += " DESC ";
            }


            // Style 20 formats BillDate as yyyy-mm-dd hh:mi:ss, and varchar(10) keeps only the
            // yyyy-mm-dd part. The range is therefore compared as text and covers whole days, so
            // BeginDate and EndDate must use that same zero-padded form.
            wheresqlStr.Append(" AND CONVERT(varchar(10), s.BillDate, 20) between @BeginDate AND @EndDate ");
            // hasSubType is true when PTypeID equals a category Path rather than a goods ID.
            // isLast is true when that category has no child categories. Together they pick one of
            // the three query shapes below.
            bool hasSubType = false;
            bool isLast = false;
            if ((D9App.DBManager.SQLDBManger.getDbDapperHelper(Root.DbName).QueryToDataTable(string.Format("SELECT 1 FROM BD_Goods_Type WHERE Path=@PTypeID"), P_Date)).Rows.Count > 0)
            {
                hasSubType = true;
                // Child categories are rows whose parid equals the GoodsTypeID of the matched
                // category. No such row means the category is a leaf, and its goods are listed
                // instead of sub-categories.
                if ((D9App.DBManager.SQLDBManger.getDbDapperHelper(Root.DbName).QueryToDataTable(string.Format("SELECT 1 FROM BD_Goods_Type gt,(SELECT GoodsTypeID FROM BD_Goods_Type WHERE Path=@PTypeID) gtt WHERE gt.parid = gtt.GoodsTypeID"), P_Date)).Rows.Count == 0)
                {
                    isLast = true;
                }
            }
            // These page-query filters use exact equality. The warehouse, goods and BType filters
            // built later for the summary also accept a type path prefix.
            if (Root.KTypeID.Length > 0)
            {
                wheresqlStr.Append(" AND s.WhsID=@KTypeID ");
            }

            if (Root.ETypeID.Length > 0)
            {
                wheresqlStr.Append(" AND s.ElyID=@ETypeID ");
            }

            // The goods filter is added only when PTypeID is not a category path. For a category,
            // the page queries limit goods through the path joins instead.
            if (Root.PTypeID.Length > 0 && !hasSubType)
            {
                wheresqlStr.Append(" AND s.GoodsID=@PTypeID ");
            }

            if (Root.BTypeID.Length > 0)
            {
                wheresqlStr.Append(" AND s.BtypeID=@BTypeID ");
            }


            #endregion

            #region 拼接sql
            
            if (hasSubType)
            {

                // In this branch P holds the direct child categories of PTypeID, and GS sums sales
                // per goods. The outer query groups GS by child path, so each page row is one
                // child category with Sonnum '1'. ParID strips the last five characters of the
                // child path, or gives '00000' for a top-level path of length 5.
                if (!isLast)
                {
                    // 获取含有下级分类的分类分页列表
                    sqlStr.AppendFormat(
                    @"SELECT * FROM (
                                    SELECT ROW_NUMBER() OVER ({0}) AS Row, P.Path as PTypeID,CASE WHEN LEN(p.Path)=5 THEN '00000' ELSE SUBSTRING(p.path,1,LEN(p.Path)-5) end as ParID,'1' as Sonnum,P.GoodsNo AS PTypeCode,p.GoodsName PTypeName,'' Standard,'' AS Type,'' AS Area,
                                    '' as BaseUnit,Cast(IsNull(SUM(GS.Qty),'0') as varchar(200)) as Qty,  
                                    ''  Unit1,'' AuxUnitQty,  
                                    Cast(Case When Sum(GS.Qty)<>0 Then Sum(DiscTotal)/Sum(GS.Qty) Else '0' END as varchar(200)) as Price,Cast(IsNull(SUM(GS.DiscTotal),'0') as varchar(200)) as Total,Cast(IsNull(SUM(GS.MTotal),'0') as varchar(200)) as MTotal   
                                    From (
                                    SELECT gt.GoodsTypeID AS GoodsID, gt.TypeCode as GoodsNo,gt.TypeName as GoodsName,'' Spec,'' Model,'' Place,'' Del,gt.Path FROM BD_Goods_Type gt 
                                    WHERE gt.ParID=(SELECT GoodsTypeID FROM BD_Goods_Type WHERE Path=@PTypeID)) P    ", orderSqlStr);
                    // num is the length of the selected category's path. The GS subquery cuts each
                    // goods' category path to num plus 5 characters, which is one level deeper.
                    // For example, PTypeID "0000100002" gives num 10, so the path
                    // "00001000020000300004" is cut to "000010000200003" and matches that child's
                    // Path.
                    int num = 0;
                    // A five-character path gives num 5. A shorter PTypeID leaves num at 0, so
                    // paths are cut to five characters.
                    if (Root.PTypeID.Length > 5)
                    {
                        num = Root.PTypeID.Length;
                    }
                    else if (Root.PTypeID.Length == 5 && Root.PTypeID != "00000")
                    {
                        num = 5;
                    }
                    sqlStr.AppendLine(" INNER join ( ");
                    // This Format fills only num. The next Format puts the page filters at {0} and
                    // the row bounds at {1} and {2}.
                    sqlStr.AppendLine(string.Format(" SELECT SubString(CAST(gt.Path AS VARCHAR(30)),1, Len('00000')+{0}) AS path,s.GoodsID AS PTypeID, ", num));
                    // GS adds BSQty, DiscTotal and DiscTotal minus GoodsCostTotal for BillType 201
                    // and subtracts them for 202; other bill types give NULL, which SUM ignores.
                    // CountNub is the 1-based page number: page 1 uses bounds 0 to PageSize, and
                    // page n uses (n-1)*PageSize+1 to n*PageSize. With a PageSize of 20, page 1
                    // covers rows 1–20 and page 3 covers rows 41–60; the lower bound 0 matches
                    // nothing because ROW_NUMBER starts at 1.
                    sqlStr.AppendLine(string.Format(@"ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS Qty,
                                ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS DiscTotal,
                                ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS MTotal 
                                 FROM dbo.[UV_WLT_SellInOut] s,dbo.BD_Goods g,dbo.BD_Goods_Type gt WHERE s.GoodsID=g.GoodsID AND g.GoodsTypeID=gt.GoodsTypeID
                                {0}
                                 " + sqlUserLimit + @"
                                " + D9PhoneSystemClass.GetUserLimit(Root.LoginID, "B", "0", "s.BtypeID", Root.DbName, "") + @"
                                " + D9PhoneSystemClass.GetUserLimit(Root.LoginID, "K", "0", "s.WhsID", Root.DbName, "") + @"
                                GROUP BY gt.Path,s.GoodsID
                                )GS						  
                                on gs.path = p.Path   
                                GROUP BY p.GoodsNo,p.GoodsID,p.Path,p.GoodsName
                                )  source WHERE Row BETWEEN {1} AND {2}", wheresqlStr.ToString(), 
                                int.Parse(Root.CountNub) == 1 ? (int.Parse(Root.CountNub)-1) * PageSize :((int.Parse(Root.CountNub) - 1) * PageSize + 1), (PageSize * int.Parse(Root.CountNub))));
                }
                else
                {
                    // 获取含有分类下的商品详细
                    sqlStr.AppendFormat(
                        @"SELECT * FROM (
                                            SELECT ROW_NUMBER() OVER ({0}) AS Row,P.GoodsNo AS PTypeCode,P.GoodsID as PTypeID,CASE WHEN LEN(p.Path)=5 THEN '00000' ELSE SUBSTRING(p.path,1,LEN(p.Path)-5) end as ParID,'0' as Sonnum,p.Spec AS Standard,p.Model AS Type,p.Place AS Area,P.GoodsName as PTypeName,  
                                            Unit.UnitName1 as BaseUnit, Cast(Cast(IsNull(GS.Qty,'0') as decimal(28,4)) as varchar(20)) as Qty,  
                                            ISNULL(Unit.UnitName2,'')  Unit1,  
                                            CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN GS.Qty>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(GS.Qty/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                            CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                            CASE WHEN ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)>=Unit.UnitRate2 THEN  
                                            Cast(CAST(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                            CASE WHEN ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty))>0 THEN  
                                            Cast(CAST(ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)) AS FLOAT) as VARCHAR(20))+UnitName1  
                                            ELSE '' END as AuxUnitQty,  
                                            CASE WHEN GS.Qty=0 THEN '0' ELSE Cast(Cast(IsNull(GS.DiscTotal/gs.Qty,'0') as decimal(28,2)) as varchar(20)) end as Price,      
                                            Cast(Cast(IsNull(GS.DiscTotal,'0')  as decimal(28,2)) as varchar(20)) as Total,
                                            Cast(Cast(IsNull(MTotal,'0')  as decimal(28,2)) as varchar(20)) as MTotal  
                                            From (
                                            SELECT db.GoodsID,db.GoodsNo,db.GoodsName,db.Spec,db.Model,db.Place,db.Del,gt.Path FROM BD_Goods db,BD_Goods_Type gt 
                                            WHERE db.GoodsTypeID=gt.GoodsTypeID AND gt.Path=@PTypeID
                                            ) P  ", orderSqlStr);
                    // In this branch P holds goods whose category Path equals PTypeID, and the
                    // outer WHERE keeps only those with Del '0'. The INNER join drops goods with
                    // no matching sales. The LEFT JOIN to the unit table keeps goods without price
                    // rows, with NULL unit columns.
                    sqlStr.AppendLine("INNER join ");
                    // Goods in a leaf category carry exactly the PTypeID path. Cutting it to num
                    // plus 5 characters returns the whole path, so gs.path equals p.Path and the
                    // join also matches on goods ID.
                    int num = 0;
                    if (Root.PTypeID.Length > 5)
                    {
                        num = Root.PTypeID.Length;
                    }
                    else if (Root.PTypeID.Length == 5 && Root.PTypeID != "00000")
                    {
                        num = 5;
                    }
                    // u1 is each goods' price row with the smallest Convfactor; u2 and u3 are its
                    // rows with UnitID 2 and 3. AuxUnitQty splits Qty into those units, largest
                    // first. With Qty 27, UnitRate3 12 and UnitRate2 5: 27/12 gives 2 of
                    // UnitName3, the remainder 3 is below 5 so UnitName2 is skipped, and 3 of
                    // UnitName1 remains. A missing or zero rate becomes NULL through NULLIF, so
                    // the modulo yields NULL and ISNULL falls back to the whole Qty.
                    sqlStr.AppendLine(string.Format(@"( SELECT SubString(CAST(gt.Path AS VARCHAR(30)),1, Len('00000')+{0}) AS path,s.GoodsID AS PTypeID,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS Qty,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS DiscTotal,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS MTotal 
                                     FROM dbo.UV_WLT_SellInOut s,dbo.BD_Goods g,dbo.BD_Goods_Type gt WHERE s.GoodsID=g.GoodsID AND g.GoodsTypeID=gt.GoodsTypeID
                                    {1}
                                     " + sqlUserLimit + @"
                                    " + D9PhoneSystemClass.GetUserLimit(Root.LoginID, "B", "0", "s.BtypeID", Root.DbName, "") + @"
                                    " + D9PhoneSystemClass.GetUserLimit(Root.LoginID, "K", "0", "s.WhsID", Root.DbName, "") + @"
                                    GROUP BY gt.Path,s.GoodsID

                                    )GS						  
                                    on gs.path = p.Path AND gs.PTypeID=p.GoodsID  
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
                                    WHERE u1.UnitNum=1 ) Unit on p.GoodsID=Unit.PTypeID  where P.Del='0'  
                                    GROUP BY p.GoodsNo,p.GoodsID,p.Path,p.Spec,p.Model,p.Place,p.GoodsName,Unit.UnitName1,gs.Qty,Unit.UnitName2,Unit.UnitName2,Unit.UnitRate3,Unit.UnitName3,Unit.UnitRate2,gs.DiscTotal,GS.MTotal
                                    )  source WHERE Row BETWEEN {2} AND {3}", num, wheresqlStr.ToString(),
                               int.Parse(Root.CountNub) == 1 ? (int.Parse(Root.CountNub) - 1) * PageSize : ((int.Parse(Root.CountNub) - 1) * PageSize + 1), (PageSize * int.Parse(Root.CountNub))));
                }
            }
            else
            {
                // This branch runs when PTypeID is empty or is not a category Path. P is every
                // goods row, or just that goods ID, and ParID is the category path of the goods
                // named by PTypeID. Price is DiscTotal divided by Qty rounded to two decimals, and
                // '0' when Qty is 0; Total and MTotal are rounded the same way.
                sqlStr.AppendFormat(
                    @"SELECT * FROM (
                                    SELECT ROW_NUMBER() OVER ({0}) AS Row,P.GoodsNo AS PTypeCode,P.GoodsID as PTypeID,(SELECT gt.Path FROM BD_Goods_Type gt,BD_Goods bd WHERE bd.GoodsTypeID=gt.GoodsTypeID AND bd.GoodsID=@PTypeID) as ParID,'0' as Sonnum,p.Spec AS Standard,p.Model AS Type,p.Place AS Area,P.GoodsName as PTypeName,  
                                    Unit.UnitName1 as BaseUnit, CASE WHEN Cast(IsNull(GS.Qty,'0') as int)=IsNull(GS.Qty,'0')   
                                    THEN Cast(Cast(IsNull(GS.Qty,'0') as decimal(28,4)) as varchar(20))      ELSE Cast(Cast(IsNull(GS.Qty,'0') as decimal(28,4)) as varchar(20)) END as Qty,  
                                    ISNULL(Unit.UnitName2,'')  Unit1,  
                                    CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN GS.Qty>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(GS.Qty/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                    CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                    CASE WHEN ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)>=Unit.UnitRate2 THEN  
                                    Cast(CAST(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                    CASE WHEN ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty))>0 THEN  
                                    Cast(CAST(ISNULL(ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(GS.Qty%nullif(ISNULL(Unit.UnitRate3,0),0),GS.Qty)) AS FLOAT) as VARCHAR(20))+UnitName1  
                                    ELSE '' END as AuxUnitQty,  
                                    CASE WHEN GS.Qty=0 THEN '0' ELSE Cast(Cast(IsNull(GS.DiscTotal/gs.Qty,'0') as decimal(28,2)) as varchar(20)) end as Price,      
                                    Cast(Cast(IsNull(GS.DiscTotal,'0')  as decimal(28,2)) as varchar(20)) as Total,
                                    Cast(Cast(IsNull(MTotal,'0')  as decimal(28,2)) as varchar(20)) as MTotal  
                                    From (
                                    SELECT db.GoodsID,db.GoodsNo,db.GoodsName,db.Spec,db.Model,db.Place,db.Del FROM BD_Goods db 
                                    WHERE (@PTypeID='' OR db.GoodsID=@PTypeID)
                                    ) P  ", orderSqlStr);
                // Here GS is joined on goods ID alone, and the INNER join drops goods that have no
                // sales matching the date range and filters.
                sqlStr.AppendLine("INNER join ");
                sqlStr.AppendLine(string.Format(@"( SELECT s.GoodsID AS PTypeID,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS Qty,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS DiscTotal,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS MTotal 
                                    FROM dbo.UV_WLT_SellInOut s,dbo.BD_Goods g,dbo.BD_Goods_Type gt 
                                    WHERE s.GoodsID=g.GoodsID AND g.GoodsTypeID=gt.GoodsTypeID
                                    {0}
                                    " + sqlUserLimit + @"
                                    " + D9PhoneSystemClass.GetUserLimit(Root.LoginID, "B", "0", "s.BtypeID", Root.DbName, "") + @"
                                    " + D9PhoneSystemClass.GetUserLimit(Root.LoginID, "K", "0", "s.WhsID", Root.DbName, "") + @"
                                    GROUP BY gt.Path,s.GoodsID

                                    )GS						  
                                    on gs.PTypeID = p.GoodsID    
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
                                    WHERE u1.UnitNum=1 ) Unit on p.GoodsID=Unit.PTypeID  where P.Del='0'  
                                    GROUP BY p.GoodsNo,p.GoodsID,p.Spec,p.Model,p.Place,p.GoodsName,Unit.UnitName1,gs.Qty,Unit.UnitName2,Unit.UnitName2,Unit.UnitRate3,Unit.UnitName3,Unit.UnitRate2,gs.DiscTotal,GS.MTotal
                                    )  source WHERE Row BETWEEN {1} AND {2}", wheresqlStr.ToString(), int.Parse(Root.CountNub) == 1 ? (int.Parse(Root.CountNub) - 1) * PageSize : ((int.Parse(Root.CountNub) - 1) * PageSize + 1), (PageSize * int.Parse(Root.CountNub))));
            }
            #endregion

            #region 计算总条数
            // The page is already cut inside the SQL by the Row BETWEEN bounds. This dictionary
            // passes isNeedPaging false to QueryTable along with that query.
            var sqlBuilder = new Dictionary<string, object>();
            sqlBuilder["isNeedPaging"] = false;
            #endregion

            #region 计算汇总

            // The filter text is rebuilt for the summary, which reads UV_WLT_SellInOut without the
            // goods and category joins. Its totals therefore cover the whole filter, not just the
            // current page.
            wheresqlStr.Clear();
            wheresqlStr.Append(" AND CONVERT(varchar(10), s.BillDate, 20) between @BeginDate AND @EndDate ");
            if (Root.KTypeID.Length > 0)
            {
                // Matches the warehouse whose ID as text equals KTypeID, or any warehouse whose
                // type Path starts with KTypeID. A type path therefore selects a whole subtree.
                wheresqlStr.Append(@" --仓库条件
                                        AND s.WhsID IN 
                                        (
                                        SELECT BW.WhsID FROM BD_Whs BW
                                        WHERE (CAST(BW.WhsID AS VARCHAR(50))=@KTypeID) OR WhsTypeID IN (SELECT WhsTypeID FROM dbo.BD_Whs_Type BWT WHERE [Path] LIKE @KTypeID+'%')
                                        ) ");
            }

            if (Root.ETypeID.Length > 0)
            {
                wheresqlStr.Append(@"   --职员条件
                                        AND s.ElyID IN 
                                        (
                                        SELECT BG.ElyID FROM dbo.BD_Employee BG
                                        WHERE (CAST(BG.ElyID AS VARCHAR(50))=@ETypeID)
                                        ) ");
            }

            // Unlike the page queries, a category path here matches every goods whose category
            // path starts with PTypeID, so a category's summary covers all its descendants. A
            // goods ID matches that goods alone.
            if (Root.PTypeID.Length > 0)
            {
                wheresqlStr.Append(@" --商品条件
                                        AND s.GoodsID IN 
                                        (
                                        SELECT BG.GoodsID FROM BD_Goods BG
                                        WHERE (CAST(BG.GoodsID AS VARCHAR(50))=@PTypeID) OR GoodsTypeID IN (SELECT GoodsTypeID FROM dbo.BD_Goods_Type BGT WHERE [Path] LIKE @PTypeID+'%')
                                        ) ");
            }

            if (Root.BTypeID.Length > 0)
            {
                // Same prefix rule, applied to BTypeID against BD_Btype_Type paths.
                wheresqlStr.Append(@" --客户条件
                                        AND s.BtypeID IN
                                        (
                                        SELECT BG.BTypeID FROM dbo.BD_Btype BG
                                        WHERE(CAST(BG.BTypeID AS VARCHAR(50)) = @BTypeID) OR BG.BtypeTypeID IN(SELECT BtypeTypeID FROM dbo.BD_Btype_Type BGT WHERE[Path] LIKE @BTypeID + '%')
                                        ) ");
            }
            
            // SumMlRate is margin divided by amount times 100, with two decimals and a percent
            // sign; for example, SumTotal 200 and SumMTotal 50 give "25.00%". A zero amount gives
            // "0%" instead of dividing by zero. The creator and GetUserLimit fragments follow the
            // filter, as in the page queries.
            string sqlSum = string.Format(@"SELECT 
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS SumQty,
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS SumTotal,
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS SumMTotal,
                                        CASE WHEN SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end)=0 THEN '0%' ELSE CAST(CAST(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end)/SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end)*100 AS DECIMAL(18,2)) AS NVARCHAR(18))+'%' END AS SumMlRate
                                         FROM dbo.UV_WLT_SellInOut s
                                         WHERE 1=1 {0}
                                        " + sqlUserLimit + @"
                                        " + D9PhoneSystemClass.GetUserLimit(Root.LoginID, "B", "0", "s.BtypeID", Root.DbName, "") + @"
                                        " + D9PhoneSystemClass.GetUserLimit(Root.LoginID, "K", "0", "s.WhsID", Root.DbName, "") + @"
                                        ", wheresqlStr.ToString());

            // An aggregate without GROUP BY returns one row even when nothing matches, which the
            // Rows[0] reads below rely on. ISNULL makes the three sums "0" in that case.
            var sumDt = D9App.DBManager.SQLDBManger.getDbDapperHelper(Root.DbName).QueryToDataTable(sqlSum, P_Date);
            var sumArr = new Dictionary<string, object>();
            sumArr.Add("SumQty", sumDt.Rows[0]["SumQty"].ToString().Trim());
            sumArr.Add("SumTotal", sumDt.Rows[0]["SumTotal"].ToString().Trim());
            sumArr.Add("SumMTotal", sumDt.Rows[0]["SumMTotal"].ToString().Trim());
            sumArr.Add("SumMlRate", sumDt.Rows[0]["SumMlRate"].ToString().Trim());
            #endregion


            // The page rows go under BodyList next to the four totals. The whole dictionary
            // becomes the response data with status "1" and an empty message.
            sumArr.Add("BodyList", DBManager.SQLDBManger.getDbHelper(Root.DbName).QueryTable(sqlStr.ToString(), sqlBuilder, parameter));
            HttpResponseMessage rb = PublicParmBackClass.PhoneBackResult("1", "", sumArr);
            return rb;
        }
        #endregion
    }
}
