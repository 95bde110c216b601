/*
 * Builds two mobile sales-order reports from the same order header and detail tables, one grouped
 * by customer and one grouped by employee, and returns each through
 * PublicParmBackClass.PhoneBackResult. Each method deserializes the posted JSON and works out a
 * 50-row page window from CountNub. It then assembles one SQL batch from a fixed query plus
 * optional filter fragments that use named Dapper parameters. On the first page the batch also
 * carries a grand-totals statement, so the DataSet has two tables; on later pages it has one and
 * the totals come back as "0". The two methods share no state and differ only in the grouping key,
 * the output columns and where the GetUserLimit conditions are applied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using D9App.DBManager;
using Newtonsoft.Json;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// 按客户报表
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetOrderReportOfBType(dynamic jsonData)
        {
            /*
             post参数
                LoginID:登录ID 必填
                DbName:账套 必填
                PTypeID:商品 选填
                KTypeID:仓库 选填
                BTypeID:客户 选填
                ETypeID:员工 选填
                BeginDate:开始日期  必填
                EndDate:结束日期   必填
                HasUserOver:是否查看停用客户标识 0/1  必填
             */
            GetOrderReportOfBTypeObject datainfo = JsonConvert.DeserializeObject<GetOrderReportOfBTypeObject>(jsonData.ToString().Trim());
            // The batch is built by appending, and the totals statement is added only after the
            // page query, which is what puts the totals in ds.Tables[1].
            string SqlStr = "";
            //计算分页数
            int PageSize = Convert.ToInt32(datainfo.CountNub) * 50;
            // CountNub is the 1-based page number, and rows PageIndex through PageSize are kept
            // inclusively. For CountNub "3" that is (3-1)*50+1 = 101 through 3*50 = 150, so
            // PageSize is the upper row bound, not a count. A non-numeric CountNub makes
            // Convert.ToInt32 throw, and Trim below needs every ID and both dates to be non-null.
            int PageIndex = (Convert.ToInt32(datainfo.CountNub) - 1) * 50 + 1;
            //sql参数
            var SqlDataParameter = new
            {
                PTypeID = datainfo.PTypeID.Trim(),
                KTypeID = datainfo.KTypeID.Trim(),
                BTypeID = datainfo.BTypeID.Trim(),
                ETypeID = datainfo.ETypeID.Trim(),
                BeginDate = datainfo.BeginDate.Trim(),
                EndDate = datainfo.EndDate.Trim(),
                PageSize,
                Pageindex = PageIndex,
                LoginID = datainfo.LoginID
            };
            //加入客户的条件
            string Wherestr = "";
            // The creator restriction is kept apart from Wherestr, but both are appended together
            // right after the date range in each statement.
            string BillWhestr = "";
            string SqlStr_Team = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";
            // A missing LookAllUserSaleData row gives a null scalar, which is treated like a
            // stored "0". In either case only orders whose creator equals the login's TypeID_ are
            // counted, and any other value leaves all creators visible.
            if ((SQLDBManger.getDbDapperHelper(datainfo.DbName).ExecuteScalar(SqlStr_Team, new { LoginID = datainfo.LoginID }) ?? "0").ToString() == "0")
            {
                //只能看自己的销售
                BillWhestr = " and bill.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
            }
            // Any HasUserOver value other than "0" skips this filter, so detail lines are counted
            // whatever their StopTag.
            if (datainfo.HasUserOver == "0")
            {
                //不能看到停用
                Wherestr += " and blist.StopTag='0' ";
            }
            // The warehouse value matches one warehouse exactly when compared with its ID as text.
            // It also matches every warehouse whose type Path starts with the value, which takes
            // in a whole subtree of warehouse types.
            if (datainfo.KTypeID.Length > 0)
            {
                Wherestr += @" --仓库条件
                                        AND bill.WhsID IN 
                                        (
                                        SELECT BW.WhsID FROM BD_Whs BW
                                        WHERE (CAST(BW.WhsID AS VARCHAR(50))=@KTypeID) OR WhsTypeID IN (SELECT WhsTypeID FROM dbo.BD_Whs_Type BWT WHERE [Path] LIKE @KTypeID+'%')
                                        ) ";
            }
            // Unlike the warehouse, goods and customer filters, this one has no type-path branch
            // and matches a single employee ID only.
            if (datainfo.ETypeID.Length > 0)
            {
                Wherestr += @"   --职员条件
                                        AND bill.ElyID IN 
                                        (
                                        SELECT BG.ElyID FROM dbo.BD_Employee BG
                                        WHERE (CAST(BG.ElyID AS VARCHAR(50))=@ETypeID)
                                        ) ";
            }
            // Uses the same exact-ID-or-path-prefix rule as the warehouse filter, but on detail
            // lines. An order therefore contributes only its matching goods lines, not all of its
            // lines.
            if (datainfo.PTypeID.Length > 0)
            {
                Wherestr += @" --商品条件
                                        AND blist.GoodsID IN 
                                        (
                                        SELECT BG.GoodsID FROM BD_Goods BG
                                        WHERE (CAST(BG.GoodsID AS VARCHAR(50))=@PTypeID) OR GoodsTypeID IN (SELECT GoodsTypeID FROM dbo.BD_Goods_Type BGT WHERE [Path] LIKE @PTypeID+'%')
                                        ) ";
            }
            // Restricts order headers to one customer or to every customer whose type Path starts
            // with the given value.
            if (datainfo.BTypeID.Length > 0)
            {

                Wherestr += @" --客户条件
                                        AND bill.BtypeID IN
                                        (
                                        SELECT BG.BTypeID FROM dbo.BD_Btype BG
                                        WHERE(CAST(BG.BTypeID AS VARCHAR(50)) = @BTypeID) OR BG.BtypeTypeID IN(SELECT BtypeTypeID FROM dbo.BD_Btype_Type BGT WHERE[Path] LIKE @BTypeID + '%')
                                        ) ";
            }
            // The inner aggregate sums the filtered lines per customer. ReachQty and ReachTotal
            // are the shipped parts (ComQty, ComTotal), and UnQty and UnTotal are ordered minus
            // shipped. The INNER JOIN keeps only customers with at least one matching line, and
            // ROW_NUMBER over BTypeID gives the ordering the page window relies on. The "K"
            // condition filters bill.WhsID before grouping, while the "B" condition is applied
            // afterwards to the customer table. IsStop is '0' when the customer's Stt is '1' and 1
            // otherwise.
            SqlStr += @"SELECT  BTypeID, BTypeCode, BTypeName,Qty,Total,ReachQty,ReachTotal,UnQty,UnTotal,IsStop 
                            FROM (
	                            SELECT ROW_NUMBER() OVER (ORDER BY b.BTypeID) AS id,b.BTypeID AS BTypeID,b.BTypeCode AS BTypeCode,b.BTypeName AS BTypeName,
	                            blist.BaseQty AS Qty,blist.Total AS Total,
	                            blist.ReachQty AS ReachQty,
	                            blist.ReachTotal AS ReachTotal,
	                            blist.UnQty AS UnQty,
	                            blist.UnTotal AS UnTotal,
	                            CASE WHEN b.Stt='1' THEN '0' ELSE 1 END AS IsStop
	                            FROM dbo.BD_Btype b
	                            INNER JOIN (
	                                SELECT bill.BTypeID AS BTypeID,SUM(blist.BSQty) AS BaseQty,SUM(blist.DiscTotal)/SUM(blist.BSQty)  AS BasePrice,SUM(blist.TaxTotal) AS Total,
	                                SUM(blist.ComQty) AS ReachQty,--发货数量 ComQty基本数量 
	                                sum (blist.ComTotal) AS ReachTotal,--已发货金额
	                                SUM(blist.BSQty-blist.ComQty) AS UnQty, --未发货基本数量
	                                SUM(blist.TaxTotal-blist.ComTotal) AS UnTotal --未发货金额	
	                                FROM  PD_SellOrdDetail blist 
	                                INNER JOIN dbo.PD_SellOrdBill bill ON bill.BillNo=blist.BillNo
	                                WHERE bill.BillDate BETWEEN @BeginDate AND @EndDate  " + Wherestr + BillWhestr + @"
                                    " + D9PhoneSystemClass.GetUserLimit(datainfo.LoginID, "K", "0", "bill.WhsID", datainfo.DbName, "") + @"
	                                GROUP BY bill.BTypeID
	                            )blist ON blist.BTypeID=b.BTypeID
                                where 1=1 " + D9PhoneSystemClass.GetUserLimit(datainfo.LoginID, "B", "0", "b.BtypeID", datainfo.DbName, "") + @"
                            ) a WHERE a.id BETWEEN @Pageindex AND @PageSize
                            ";
            // Totals come from the same detail lines without grouping or paging, so they cover
            // every matching customer, not just this page. They are requested only when CountNub
            // is "1", and here the "B" condition is applied to bill.BtypeID on each order.
            if (datainfo.CountNub == "1")
            {
                //合计
                SqlStr += @"
                                    
                                SELECT SUM(blist.BSQty) AS SumOrderQty,
                                SUM(blist.ComQty) AS SumReachQty,--发货数量 ComQty基本数量
                                SUM(blist.BSQty - blist.ComQty) AS SumUnQty, --未发货基本数量
                                SUM(blist.TaxTotal) AS SumOrderTotal,
                                SUM (blist.ComTotal) AS SumReachTotal,--已发货金额
                                SUM(blist.TaxTotal - blist.ComTotal) AS SumUnTotal --未发货金额
                                FROM PD_SellOrdDetail blist
                                INNER JOIN dbo.PD_SellOrdBill bill ON bill.BillNo = blist.BillNo
                                WHERE bill.BillDate BETWEEN @BeginDate AND @EndDate  " + Wherestr + BillWhestr + @"
                                " + D9PhoneSystemClass.GetUserLimit(datainfo.LoginID, "K", "0", "bill.WhsID", datainfo.DbName, "") + @"
                                " + D9PhoneSystemClass.GetUserLimit(datainfo.LoginID, "B", "0", "bill.BtypeID", datainfo.DbName, "") + @"";
            }
            // One call runs the whole batch, and each statement becomes one table in the DataSet
            // in the order it appears.
            DataSet ds = SQLDBManger.getDbDapperHelper(datainfo.DbName).QueryToDataSet(SqlStr, SqlDataParameter);
            Dictionary<string, object> Res = new Dictionary<string, object>();
            // Two tables means the totals statement ran. An aggregate without GROUP BY always
            // returns one row, so Rows[0] exists. When nothing matches, the sums are NULL and
            // DBNull.ToString() yields an empty string, not "0".
            if (ds.Tables.Count > 1)
            {
                Res.Add("SumOrderQty", ds.Tables[1].Rows[0]["SumOrderQty"].ToString());
                Res.Add("SumReachQty", ds.Tables[1].Rows[0]["SumReachQty"].ToString());
                Res.Add("SumUnQty", ds.Tables[1].Rows[0]["SumUnQty"].ToString());
                Res.Add("SumOrderTotal", ds.Tables[1].Rows[0]["SumOrderTotal"].ToString());
                Res.Add("SumReachTotal", ds.Tables[1].Rows[0]["SumReachTotal"].ToString());
                Res.Add("SumUnTotal", ds.Tables[1].Rows[0]["SumUnTotal"].ToString());
                Res.Add("BodyList", ds.Tables[0]);
            }
            else
            {
                // Pages after the first report zero totals instead of recomputing them.
                Res.Add("SumOrderQty", "0");
                Res.Add("SumReachQty", "0");
                Res.Add("SumUnQty", "0");
                Res.Add("SumOrderTotal", "0");
                Res.Add("SumReachTotal", "0");
                Res.Add("SumUnTotal", "0");
                // BodyList may be an empty table when the page window is past the last row.
                Res.Add("BodyList", ds.Tables[0]);
            }
            return PublicParmBackClass.PhoneBackResult("1", "", Res);
        }
        /// <summary>
        /// 按员工报表
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetOrderReportOfEType(dynamic jsonData)
        {
            /*
             post参数
                LoginID:登录ID 必填
                DbName:账套 必填
                PTypeID:商品 选填
                KTypeID:仓库 选填
                BTypeID:客户 选填
                ETypeID:员工 选填
                BeginDate:开始日期  必填
                EndDate:结束日期   必填
                HasUserOver:是否查看停用客户标识 0/1  必填
             */
            GetOrderReportOfETypeObject datainfo = JsonConvert.DeserializeObject<GetOrderReportOfETypeObject>(jsonData.ToString().Trim());
            // Request shape, paging, permission lookup and filter assembly match the customer
            // report exactly; only the grouping and output columns change.
            string SqlStr = "";
            //计算分页数
            int PageSize = Convert.ToInt32(datainfo.CountNub) * 50;
            // CountNub "1" gives row numbers 1 through 50, and CountNub "2" gives 51 through 100.
            int PageIndex = (Convert.ToInt32(datainfo.CountNub) - 1) * 50 + 1;
            //sql参数
            var SqlDataParameter = new
            {
                PTypeID = datainfo.PTypeID.Trim(),
                KTypeID = datainfo.KTypeID.Trim(),
                BTypeID = datainfo.BTypeID.Trim(),
                ETypeID = datainfo.ETypeID.Trim(),
                BeginDate = datainfo.BeginDate.Trim(),
                EndDate = datainfo.EndDate.Trim(),
                PageSize,
                Pageindex = PageIndex,
                LoginID = datainfo.LoginID
            };
            //加入客户的条件
            string Wherestr = "";
            string BillWhestr = "";
            string SqlStr_Team = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";
            // As in the customer report, a missing or "0" LookAllUserSaleData value limits
            // counting to bills created by this login's user.
            if ((SQLDBManger.getDbDapperHelper(datainfo.DbName).ExecuteScalar(SqlStr_Team, new { LoginID = datainfo.LoginID }) ?? "0").ToString() == "0")
            {
                //只能看自己的销售
                BillWhestr = " and bill.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
            }
            // Only the exact value "0" hides lines whose StopTag is not '0'.
            if (datainfo.HasUserOver == "0")
            {
                //不能看到停用
                Wherestr += " and blist.StopTag='0' ";
            }
            if (datainfo.KTypeID.Length > 0)
            {
                // The warehouse match takes one warehouse by ID text or a whole warehouse-type
                // subtree by Path prefix.
                Wherestr += @" --仓库条件
                                        AND bill.WhsID IN 
                                        (
                                        SELECT BW.WhsID FROM BD_Whs BW
                                        WHERE (CAST(BW.WhsID AS VARCHAR(50))=@KTypeID) OR WhsTypeID IN (SELECT WhsTypeID FROM dbo.BD_Whs_Type BWT WHERE [Path] LIKE @KTypeID+'%')
                                        ) ";
            }
            if (datainfo.ETypeID.Length > 0)
            {
                // Here the employee filter is usually redundant with the grouping, and it narrows
                // the report to at most one employee row.
                Wherestr += @"   --职员条件
                                        AND bill.ElyID IN 
                                        (
                                        SELECT BG.ElyID FROM dbo.BD_Employee BG
                                        WHERE (CAST(BG.ElyID AS VARCHAR(50))=@ETypeID)
                                        ) ";
            }
            if (datainfo.PTypeID.Length > 0)
            {
                // Filters detail lines, so employees' totals include only lines for the chosen
                // goods or goods-type subtree.
                Wherestr += @" --商品条件
                                        AND blist.GoodsID IN 
                                        (
                                        SELECT BG.GoodsID FROM BD_Goods BG
                                        WHERE (CAST(BG.GoodsID AS VARCHAR(50))=@PTypeID) OR GoodsTypeID IN (SELECT GoodsTypeID FROM dbo.BD_Goods_Type BGT WHERE [Path] LIKE @PTypeID+'%')
                                        ) ";
            }
            if (datainfo.BTypeID.Length > 0)
            {

                // Filters order headers by one customer or a customer-type Path prefix.
                Wherestr += @" --客户条件
                                        AND bill.BtypeID IN
                                        (
                                        SELECT BG.BTypeID FROM dbo.BD_Btype BG
                                        WHERE(CAST(BG.BTypeID AS VARCHAR(50)) = @BTypeID) OR BG.BtypeTypeID IN(SELECT BtypeTypeID FROM dbo.BD_Btype_Type BGT WHERE[Path] LIKE @BTypeID + '%')
                                        ) ";
            }
            // Lines are grouped by the order header's ElyID and joined to BD_Employee, so
            // employees without matching lines are left out, and numbering follows ElyID. Both
            // GetUserLimit conditions filter bills before grouping, with "B" on bill.BtypeID. That
            // is the same set of conditions the totals statement uses, so page rows and totals are
            // drawn from the same lines.
            SqlStr += @"SELECT  ETypeID, ETypeCode, ETypeName,Qty,Total,ReachQty,ReachTotal,UnQty,UnTotal
                            FROM (
	                            SELECT ROW_NUMBER() OVER (ORDER BY e.ElyID) AS id,e.ElyID AS ETypeID,e.ElyCode AS ETypeCode,e.ElyName AS ETypeName,
	                            blist.BaseQty AS Qty,blist.Total AS Total,
	                            blist.ReachQty AS ReachQty,
	                            blist.ReachTotal AS ReachTotal,
	                            blist.UnQty AS UnQty,
	                            blist.UnTotal AS UnTotal
	                            FROM dbo.BD_Employee e
	                            INNER JOIN (
		                            SELECT bill.ElyID AS ElyID,SUM(blist.BSQty) AS BaseQty,SUM(blist.DiscTotal)/SUM(blist.BSQty) AS BasePrice,SUM(blist.TaxTotal) AS Total,
		                            SUM(blist.ComQty) AS ReachQty,--发货数量 ComQty基本数量 
		                            sum (blist.ComTotal) AS ReachTotal,--已发货金额
		                            SUM(blist.BSQty-blist.ComQty) AS UnQty, --未发货基本数量
		                            SUM(blist.TaxTotal-blist.ComTotal) AS UnTotal --未发货金额	
		                            FROM  PD_SellOrdDetail blist 
		                            INNER JOIN dbo.PD_SellOrdBill bill ON bill.BillNo=blist.BillNo
		                            WHERE bill.BillDate BETWEEN @BeginDate AND @EndDate  " + Wherestr + BillWhestr+@"
                                    " + D9PhoneSystemClass.GetUserLimit(datainfo.LoginID, "K", "0", "bill.WhsID", datainfo.DbName, "") + @"
                                    " + D9PhoneSystemClass.GetUserLimit(datainfo.LoginID, "B", "0", "bill.BtypeID", datainfo.DbName, "") + @"
		                            GROUP BY bill.ElyID
	                            )blist ON blist.ElyID=e.ElyID
                            ) a WHERE a.id BETWEEN @Pageindex AND @PageSize
                            ";

            // Grand totals are added only for the first page and span all matching employees, not
            // just the 50 rows returned.
            if (datainfo.CountNub == "1")
            {

                //合计
                SqlStr += @"

                                SELECT SUM(blist.BSQty) AS SumOrderQty,
                                SUM(blist.ComQty) AS SumReachQty,--发货数量 ComQty基本数量
                                SUM(blist.BSQty - blist.ComQty) AS SumUnQty, --未发货基本数量
                                SUM(blist.TaxTotal) AS SumOrderTotal,
                                SUM (blist.ComTotal) AS SumReachTotal,--已发货金额
                                SUM(blist.TaxTotal - blist.ComTotal) AS SumUnTotal --未发货金额
                                FROM PD_SellOrdDetail blist
                                INNER JOIN dbo.PD_SellOrdBill bill ON bill.BillNo = blist.BillNo
                                WHERE bill.BillDate BETWEEN @BeginDate AND @EndDate  " + Wherestr + BillWhestr + @"
                                " + D9PhoneSystemClass.GetUserLimit(datainfo.LoginID, "K", "0", "bill.WhsID", datainfo.DbName, "") + @"
                                " + D9PhoneSystemClass.GetUserLimit(datainfo.LoginID, "B", "0", "bill.BtypeID", datainfo.DbName, "") + @"";
            }
            DataSet ds = SQLDBManger.getDbDapperHelper(datainfo.DbName).QueryToDataSet(SqlStr, SqlDataParameter);
            Dictionary<string, object> Res = new Dictionary<string, object>();
            // A second table exists only when the totals ran. Its single aggregate row can hold
            // NULL sums, which become empty strings here.
            if (ds.Tables.Count > 1)
            {
                Res.Add("SumOrderQty", ds.Tables[1].Rows[0]["SumOrderQty"].ToString());
                Res.Add("SumReachQty", ds.Tables[1].Rows[0]["SumReachQty"].ToString());
                Res.Add("SumUnQty", ds.Tables[1].Rows[0]["SumUnQty"].ToString());
                Res.Add("SumOrderTotal", ds.Tables[1].Rows[0]["SumOrderTotal"].ToString());
                Res.Add("SumReachTotal", ds.Tables[1].Rows[0]["SumReachTotal"].ToString());
                Res.Add("SumUnTotal", ds.Tables[1].Rows[0]["SumUnTotal"].ToString());
                Res.Add("BodyList", ds.Tables[0]);
            }
            else
            {
                // Later pages send "0" for every total and rely only on BodyList.
                Res.Add("SumOrderQty", "0");
                Res.Add("SumReachQty", "0");
                Res.Add("SumUnQty", "0");
                Res.Add("SumOrderTotal", "0");
                Res.Add("SumReachTotal", "0");
                Res.Add("SumUnTotal", "0");
                Res.Add("BodyList", ds.Tables[0]);
            }
            return PublicParmBackClass.PhoneBackResult("1", "", Res);
        }
    }
}
