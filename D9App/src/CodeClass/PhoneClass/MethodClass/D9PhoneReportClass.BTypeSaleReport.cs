/*
 * Builds a mobile sales report grouped by trading unit (BTypeID) and returns one page of detail
 * rows plus overall totals. The method first decides whether the caller may see everyone's sales,
 * then checks whether BTypeID is a category path in BD_Btype_Type. That choice selects one of
 * three SQL shapes: child categories of a category, units inside a leaf category, or a single
 * unit. All three add the same date, warehouse, employee and goods filters, sign sales and returns
 * the same way, and page by CountNub. A separate aggregate query then computes the summary
 * figures, and both results are wrapped by PhoneBackResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using D9App.DBManager;
using Newtonsoft.Json;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// 报表类
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {

        #region GetBTypeSaleReport（根据条件获取单位销售报表）
        /// <summary>
        /// 根据条件获取单位销售报表GetBTypeSaleReport
        /// </summary>
        /// <param name="jsonData">模型参数</param>
        /// <returns></returns>
        public HttpResponseMessage GetBTypeSaleReport(dynamic jsonData)
        {
            // The request JSON is trimmed and mapped onto the root object. PTypeID, KTypeID,
            // BTypeID, ETypeID, BeginDate, EndDate and CountNub are all used later without null
            // checks, so each must be present; only LoginID is coalesced to an empty string.
            var rootObject =
                    JsonConvert.DeserializeObject<GetBTypeSaleReportRootObject>(
                jsonData.ToString().Trim());

            String userAppend = String.Empty;

            string longSql =
                    @"SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";

            // A null scalar or a stored "0" both mean the user lacks the LookAllUserSaleData
            // right. In that case userAppend limits every query to bills whose creator matches the
            // login user's TypeID_, which is why @LoginID appears in both parameter sets.
            if ((SQLDBManger.getDbDapperHelper(rootObject.DbName).ExecuteScalar(longSql, new { LoginID = rootObject.LoginID ?? "" }) ?? "0").ToString() == "0")
            {
                userAppend =
                    " and s.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
            }


            // "00000" is the root code, so it is cleared and treated as no unit filter. Later
            // length checks then see an empty BTypeID.
            if (rootObject.BTypeID == "00000")
            {
                rootObject.BTypeID = "";
            }


            // Both parameter sets carry the same values. This anonymous object feeds the Dapper
            // helper, used for the category checks and the totals query. The SqlParameter array
            // below feeds getDbHelper for the paged detail query.
            var parameters = new
            {
                PTypeID = rootObject.PTypeID.Trim(),
                KTypeID = rootObject.KTypeID.Trim(),
                BTypeID = rootObject.BTypeID.Trim(),
                ETypeID =  rootObject.ETypeID.Trim(),
                BeginDate = rootObject.BeginDate.Trim(),
                EndDate = rootObject.EndDate.Trim(),
                LoginID = rootObject.LoginID ?? "",
            };

            SqlParameter[] sqlParameter =
            {
                new SqlParameter("@KTypeID", rootObject.KTypeID.Trim()),
                new SqlParameter("@PTypeID", rootObject.PTypeID.Trim()),
                new SqlParameter("@BTypeID", rootObject.BTypeID.Trim()),
                new SqlParameter("@ETypeID", rootObject.ETypeID.Trim()),
                new SqlParameter("@BeginDate", rootObject.BeginDate.Trim()),
                new SqlParameter("@EndDate", rootObject.EndDate.Trim()),
                new SqlParameter("@LoginID", rootObject.LoginID ?? ""),
            };

            StringBuilder strSql = new StringBuilder();
            StringBuilder strAppend = new StringBuilder();
            string strOrder = "";
            // BillDate is compared as a yyyy-mm-dd string (style 20 truncated to 10 chars).
            // BeginDate and EndDate must use that format, and the range includes both end days.
            strAppend.Append(
                        " AND CONVERT(varchar(10), s.BillDate, 20) between @BeginDate AND @EndDate ");
            // isBtypeType is true when BTypeID names a category path. isLastType is true when that
            // category has no child categories. Together they choose among the three SQL shapes
            // below.
            bool isBtypeType = false; //是否含有分类
            bool isLastType = false; //是否已经是末级分类

            #region 判断是不是分类
            if (
                SQLDBManger.getDbDapperHelper(rootObject.DbName).QueryToDataTable(
                string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID"), parameters).Rows.Count > 0)
            {
                isBtypeType = true;

                // The category counts as a leaf when no BD_Btype_Type row has this category's
                // BtypeTypeID as its parid.
                if (
                    SQLDBManger.getDbDapperHelper(rootObject.DbName).QueryToDataTable(
                    string.Format("SELECT 1 FROM BD_Btype_Type gt,(SELECT BtypeTypeID FROM BD_Btype_Type WHERE Path=@BTypeID) gtt WHERE gt.parid = gtt.BtypeTypeID"),
                    parameters).Rows.Count == 0)
                {
                    isLastType = true;
                }
            }
            #endregion

            #region 判断排序
            // The category shape groups its outer rows, so it must sort on SUM(...). The other
            // shapes sort on already-aggregated GS columns. Any other SortParam sorts by unit or
            // category code.
            if (rootObject.SortParam == "Qty")
            {
                if (isBtypeType)
                {
                    strOrder = " ORDER BY SUM(gs.Qty) ";
                }
                else
                    strOrder = " ORDER BY gs.Qty ";
            }
            else if (rootObject.SortParam == "Total")
            {
                if (isBtypeType)
                {
                    strOrder = " ORDER BY SUM(gs.DiscTotal)  ";
                }
                else
                    strOrder = " ORDER BY gs.DiscTotal  ";
            }
            else
                strOrder = " ORDER BY b.BTypeCode  ";
            #endregion

            // Only SortType "0" gives descending order; every other value leaves the default
            // ascending order.
            if (rootObject.SortType == "0")
                strOrder = strOrder + " DESC ";

            if (rootObject.KTypeID.Length > 0)
                strAppend.Append(" AND s.WhsID=@KTypeID ");

            if (rootObject.ETypeID.Length > 0)
                strAppend.Append(" AND s.ElyID=@ETypeID ");

            if (rootObject.PTypeID.Length > 0)
                strAppend.Append(" AND s.GoodsID=@PTypeID ");

            // When BTypeID is a category, filtering on s.BtypeID would match no unit. The category
            // shapes instead restrict by path through their joins.
            if (rootObject.BTypeID.Length > 0 && !isBtypeType)
                strAppend.Append(" AND s.BtypeID=@BTypeID ");

            if (isBtypeType)
            {
                if (!isLastType)
                {
                    // Outer rows here are the direct child categories of BTypeID, marked Sonnum
                    // '1' so the client can drill further. ParID drops the last 5 characters of
                    // the path, so "0000100002" gives "00001", and a 5-character path gives
                    // "00000". Price is total divided by quantity, with '0' when quantity is zero.
                    strSql.AppendFormat(
                    @"SELECT * FROM (
                                    SELECT ROW_NUMBER() OVER ({0}) AS Row, B.Path as BTypeID,CASE WHEN LEN(B.Path)=5 THEN '00000' ELSE SUBSTRING(B.path,1,LEN(B.Path)-5) end as ParID,'1' as Sonnum,B.BTypeCode,B.TypeName AS BTypeName,
                                    Cast(Cast(IsNull(SUM(GS.Qty),'0') as decimal(18,4)) as varchar(200)) as Qty,  
                                    Cast(Case When Sum(GS.Qty)<>0 Then Sum(DiscTotal)/Sum(GS.Qty) Else '0' END as varchar(200)) as Price,Cast(IsNull(SUM(GS.DiscTotal),'0') as varchar(200)) as Total,Cast(IsNull(SUM(GS.MTotal),'0') as varchar(20)) as MTotal   
                                    From (
                                    SELECT gt.BtypeTypeID AS GoodsID, gt.TypeCode as BTypeCode,gt.TypeName,gt.Path FROM dbo.BD_Btype_Type gt 
                                    WHERE gt.ParID=(SELECT BtypeTypeID FROM BD_Btype_Type WHERE Path=@BTypeID)) B    ", strOrder);

                    // long2 sets how many leading path characters group the sales, and it must
                    // equal the child path length. Example: BTypeID of 10 characters gives
                    // Len('00000')+10 = 15, so each sale rolls up to its 15-character child path.
                    // An empty BTypeID keeps long2 at 0, which groups by the 5-character top-level
                    // paths.
                    int long2 = 0;
                    if (rootObject.BTypeID.Length > 5)
                    {
                        long2 = rootObject.BTypeID.Length;
                    }
                    else if (rootObject.BTypeID.Length == 5 && rootObject.BTypeID != "00000")
                    {
                        long2 = 5;
                    }


                    strSql.AppendLine(" INNER join ( ");
                    strSql.AppendLine(string.Format(" SELECT SubString(CAST(gt.Path AS VARCHAR(30)),1, Len('00000')+{0}) AS path,--s.BtypeID AS BTypeID_, ",long2));

                                // BillType 201 adds and 202 subtracts, so returns net out of
                                // quantity, total and margin (DiscTotal minus GoodsCostTotal). The
                                // two GetUserLimit results add further unit and warehouse
                                // restrictions. Paging uses CountNub as a 1-based page: with
                                // PageSize 20, page 1 gives BETWEEN 0 AND 20 and page 3 gives 41
                                // to 60. Children without matching sales are dropped by the INNER
                                // JOIN.
                                strSql.AppendLine(string.Format(
                                @"ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS Qty,
                                ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS DiscTotal,
                                ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS MTotal 
                                 FROM dbo.UV_WLT_SellInOut s,dbo.BD_Btype g,dbo.BD_Btype_Type gt WHERE s.BtypeID=g.BTypeID AND g.BtypeTypeID=gt.BtypeTypeID 
                                {0}
                                {1}
                                {2}
                                {3}
                                GROUP BY gt.Path,s.BtypeID
                                )GS						  
                                on gs.path = B.Path  
                                GROUP BY B.BTypeCode,B.GoodsID,B.Path,B.TypeName
                                )  source WHERE Row BETWEEN {4} AND {5}", strAppend.ToString(), D9PhoneSystemClass.GetUserLimit(rootObject.LoginID, "B", "0", "s.BtypeID", rootObject.DbName, ""), D9PhoneSystemClass.GetUserLimit(rootObject.LoginID, "K", "0", "s.WhsID", rootObject.DbName, ""), userAppend, int.Parse(rootObject.CountNub) == 1 ? (int.Parse(rootObject.CountNub) - 1) * PageSize : (int.Parse(rootObject.CountNub) - 1) * PageSize + 1, PageSize * int.Parse(rootObject.CountNub)));
                }
                else
                {
                    // For a leaf category, outer rows are the individual units in that category,
                    // marked Sonnum '0'. Each row is joined to its own sales by both path and
                    // BtypeID.
                    strSql.AppendFormat(
                    @"SELECT * FROM (
                    SELECT ROW_NUMBER() OVER ({0}) AS Row,B.BTypeCode,B.BTypeID,CASE WHEN LEN(B.Path)=5 THEN '00000' ELSE SUBSTRING(B.path,1,LEN(B.Path)-5) end as ParID,'0' as Sonnum,B.BTypeName, 
                    Cast(Cast(IsNull(GS.Qty,'0') as decimal(18,4)) as varchar(20))  as Qty,  
                    CASE WHEN GS.Qty=0 THEN '0' ELSE Cast(Cast(IsNull(GS.DiscTotal/gs.Qty,'0') as decimal(18,2)) as varchar(20)) end as Price,      
                    Cast(Cast(IsNull(GS.DiscTotal,'0')  as decimal(18,2)) as varchar(20)) as Total,
                    Cast(Cast(IsNull(MTotal,'0')  as decimal(18,2)) as varchar(20)) as MTotal  
                    From (
                    SELECT db.BTypeID, db.BTypeCode as BTypeCode,db.BTypeName,gt.Path FROM dbo.BD_Btype db,dbo.BD_Btype_Type gt 
                    WHERE db.BtypeTypeID=gt.BtypeTypeID and gt.Path=@BTypeID
                    ) B  ", strOrder);

                    strSql.AppendLine("INNER join ( ");

                    int long3 = 0;
                    if (rootObject.BTypeID.Length > 5)
                    {
                        long3 = rootObject.BTypeID.Length;
                    }
                    else if (rootObject.BTypeID.Length == 5 && rootObject.BTypeID != "00000")
                    {
                        long3 = 5;
                    }
                    // long3 mirrors long2, so the truncated sales path matches the leaf category's
                    // full path before the BtypeID match is applied.
                    strSql.AppendLine(string.Format(" SELECT SubString(CAST(gt.Path AS VARCHAR(30)),1, Len('00000')+{0}) AS path,s.BtypeID, ",long3));

                                strSql.AppendLine(string.Format(

                                @"ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS Qty,
                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS DiscTotal,
                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS MTotal 
                     FROM dbo.UV_WLT_SellInOut s,dbo.BD_Btype g,dbo.BD_Btype_Type gt WHERE s.BtypeID=g.BTypeID AND g.BtypeTypeID=gt.BtypeTypeID
                    {0}
                    {3}
                    {1}
                    {2}
                    GROUP BY gt.Path,s.BtypeID

                    )GS						  
                    on gs.path = b.Path AND GS.BtypeID=b.BTypeID
                    where 1=1  
                    GROUP BY B.BTypeCode,B.BtypeID,B.Path,B.BTypeName,GS.Qty,GS.DiscTotal,GS.MTotal
                    )  source WHERE Row BETWEEN {4} AND {5}", strAppend.ToString(), D9PhoneSystemClass.GetUserLimit(rootObject.LoginID, "B", "0", "s.BtypeID", rootObject.DbName, ""), D9PhoneSystemClass.GetUserLimit(rootObject.LoginID, "K", "0", "s.WhsID", rootObject.DbName, ""), userAppend, int.Parse(rootObject.CountNub) == 1 ? (int.Parse(rootObject.CountNub) - 1) * PageSize : (int.Parse(rootObject.CountNub) - 1) * PageSize + 1, PageSize * int.Parse(rootObject.CountNub)));
                }
            }
            else
            {
                // For a single unit, B holds just that unit. ParID is looked up as its category's
                // path, so the client can navigate back up one level.
                strSql.AppendFormat(
                @"SELECT * FROM (
                                    SELECT ROW_NUMBER() OVER ({0}) AS Row,B.BTypeCode,B.BTypeID,(SELECT gt.Path FROM BD_Btype_Type gt,BD_Btype bd WHERE bd.BtypeTypeID=gt.BtypeTypeID AND bd.BTypeID=@BTypeID) as ParID,'0' as Sonnum,B.BTypeName, 
                                    Cast(Cast(IsNull(GS.Qty,'0') as decimal(18,4)) as varchar(20))  as Qty,  
                                    CASE WHEN GS.Qty=0 THEN '0' ELSE Cast(Cast(IsNull(GS.DiscTotal/gs.Qty,'0') as decimal(18,2)) as varchar(20)) end as Price,      
                                    Cast(Cast(IsNull(GS.DiscTotal,'0')  as decimal(18,2)) as varchar(20)) as Total,
                                    Cast(Cast(IsNull(MTotal,'0')  as decimal(18,2)) as varchar(20)) as MTotal  
                                    From (
                                    SELECT db.BTypeID AS BtypeID, db.BTypeCode as BTypeCode,db.BTypeName FROM dbo.BD_Btype db
                                    WHERE db.BTypeID=@BTypeID
                                    ) B  ", strOrder);

                strSql.AppendLine("INNER join ( ");
                // The placeholders follow the same order as in the category shapes. The inner
                // GROUP BY includes gt.Path, but a unit belongs to one category, so each BTypeID
                // yields one GS row.
                strSql.AppendLine(string.Format(@"SELECT s.BtypeID AS BTypeID,ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS Qty,
                ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS DiscTotal,
                ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS MTotal 
                 FROM dbo.UV_WLT_SellInOut s,dbo.BD_Btype g,dbo.BD_Btype_Type gt WHERE s.BtypeID=g.BTypeID AND g.BtypeTypeID=gt.BtypeTypeID
                {0}
                {3}
                {1}
                {2}
                GROUP BY gt.Path,s.BtypeID
                
                )GS						  
                on gs.BTypeID = b.BTypeID    
                where 1=1  
                --GROUP BY B.BTypeCode,B.BtypeID,B.Path,B.BTypeName,GS.Qty,GS.DiscTotal,GS.MTotal
                )  source WHERE Row BETWEEN {4} AND {5}", strAppend.ToString(), D9PhoneSystemClass.GetUserLimit(rootObject.LoginID, "B", "0", "s.BtypeID", rootObject.DbName, ""), D9PhoneSystemClass.GetUserLimit(rootObject.LoginID, "K", "0", "s.WhsID", rootObject.DbName, ""), userAppend, int.Parse(rootObject.CountNub) == 1 ? (int.Parse(rootObject.CountNub) - 1) * PageSize : (int.Parse(rootObject.CountNub) - 1) * PageSize + 1, PageSize * int.Parse(rootObject.CountNub)));
            }


            // No paging by the helper is requested here, because the SQL already limits rows with
            // ROW_NUMBER.
            var parameter = new Dictionary<string, object>
            {
                {"isNeedPaging", false}
            };



            //总销售量计算
            strAppend.Clear();
            // strAppend is rebuilt only after strSql has captured its text, so the detail query
            // keeps the simple filters. The totals use wider filters instead.
            strAppend.Append(
                        " AND CONVERT(varchar(10), s.BillDate, 20) between @BeginDate AND @EndDate ");

            // Each IN filter matches either the exact ID or any type whose Path starts with the
            // given value. This way a category code covers its whole subtree.
            if (rootObject.KTypeID.Length > 0)
                strAppend.Append(
                    @" --仓库条件
                                        AND s.WhsID IN 
                                        (
                                        SELECT BW.WhsID FROM BD_Whs BW
                                        WHERE (CAST(BW.WhsID AS VARCHAR(50))=@KTypeID) OR WhsTypeID IN (SELECT WhsTypeID FROM dbo.BD_Whs_Type BWT WHERE [Path] LIKE @KTypeID+'%')
                                        ) ");

            if (rootObject.ETypeID.Length > 0)
                strAppend.Append(
                    @"   --职员条件
                                        AND s.ElyID IN 
                                        (
                                        SELECT BG.ElyID FROM dbo.BD_Employee BG
                                        WHERE (CAST(BG.ElyID AS VARCHAR(50))=@ETypeID)
                                        ) ");

            if (rootObject.PTypeID.Length > 0)
                strAppend.Append(
                    @" --商品条件
                                        AND s.GoodsID IN 
                                        (
                                        SELECT BG.GoodsID FROM BD_Goods BG
                                        WHERE (CAST(BG.GoodsID AS VARCHAR(50))=@PTypeID) OR GoodsTypeID IN (SELECT GoodsTypeID FROM dbo.BD_Goods_Type BGT WHERE [Path] LIKE @PTypeID+'%')
                                        ) ");

            // Unlike the detail query, BTypeID is applied here even when it is a category. Unit
            // IDs and category path prefixes both widen the totals to every unit beneath that
            // category.
            if (rootObject.BTypeID.Length > 0)
                strAppend.Append(
                    @" --客户条件
                                        AND s.BtypeID IN
                                        (
                                        SELECT BG.BTypeID FROM dbo.BD_Btype BG
                                        WHERE(CAST(BG.BTypeID AS VARCHAR(50)) = @BTypeID) OR BG.BtypeTypeID IN(SELECT BtypeTypeID FROM dbo.BD_Btype_Type BGT WHERE[Path] LIKE @BTypeID + '%')
                                        ) ");
            
            // SumMlRate is margin divided by net total, times 100, to two decimals with a '%'
            // suffix. Example: total 200 and margin 50 give "25.00%". A zero net total yields "0%"
            // and avoids division by zero.
            string longCountSql = string.Format(
                @"SELECT 
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS SumQty,
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS SumTotal,
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS SumMTotal,
                                        CASE WHEN SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end)=0 THEN '0%' ELSE CAST(CAST(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end)/SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end)*100 AS DECIMAL(18,2)) AS NVARCHAR(18))+'%' END AS SumMlRate
                                         FROM dbo.UV_WLT_SellInOut s
                                         WHERE 1=1 {0}
                                        {3}
                                        {1}
                                        {2}
                                        ", strAppend.ToString(), D9PhoneSystemClass.GetUserLimit(rootObject.LoginID, "B", "0", "s.BtypeID", rootObject.DbName, ""), D9PhoneSystemClass.GetUserLimit(rootObject.LoginID, "K", "0", "s.WhsID", rootObject.DbName, ""), userAppend);

            // With no GROUP BY this aggregate returns one row even when nothing matches, so
            // reading Rows[0] below does not depend on data existing.
            DataTable longSumTable = SQLDBManger.getDbDapperHelper(rootObject.DbName).QueryToDataTable(longCountSql, parameters);

            var longObject = new Dictionary<string, object>();
            longObject.Add("SumQty", longSumTable.Rows[0]["SumQty"].ToString().Trim());
            longObject.Add("SumTotal", longSumTable.Rows[0]["SumTotal"].ToString().Trim());
            longObject.Add("SumMTotal", longSumTable.Rows[0]["SumMTotal"].ToString().Trim());
            longObject.Add("SumMlRate", longSumTable.Rows[0]["SumMlRate"].ToString().Trim());
            // The detail page runs through getDbHelper using the SqlParameter array. BodyList
            // holds whatever table QueryTable returns for the assembled SQL.
            longObject.Add("BodyList", SQLDBManger.getDbHelper(rootObject.DbName).QueryTable(strSql.ToString(), parameter, sqlParameter));



            // The "1" code and empty message are passed with the totals and BodyList to
            // PhoneBackResult, which builds the HTTP response.
            return PhoneBackResult("1", "", longObject);
        }
        #endregion


    }
}
