/*
 * Serves three phone report requests, each deserializing a JSON string into a request model,
 * building SQL text, running it through the Dapper helper chosen by the model's DbName and
 * wrapping the result with PublicParmBackClass.PhoneBackResult. The two class-list methods read
 * one level of a path-based category tree, either customer categories or goods categories, and
 * page the table through D9PhoneSystemClass.GetPageTable when CountNub is not "0". The order
 * report groups sales order lines by product, returns fifty products per page, and adds grand
 * totals on the first page. Access filters from D9PhoneSystemClass.GetUserLimit are appended to
 * the SQL as text.
 */
namespace D9App.CodeClass.PhoneClass.MethodClass
{
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Net.Http;

    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// Returns the child customer categories of the category whose Path equals ParID, or, when
        /// Condition is set, leaf categories matching Condition by code or name. Failures are
        /// logged and returned with status "0", the exception text and an empty JSON array.
        /// </summary>
        public HttpResponseMessage GetBTypeClassList(dynamic jsonData)
        {
            GetBTypeClassListModel model = JsonConvert.DeserializeObject<GetBTypeClassListModel>(jsonData.Trim().ToString());
            string str = string.Empty;
            // ParID "00000" is the top level, matched by the row's ParID column being 1 instead of
            // a Path lookup.
            if (model.ParID == "00000")
            {
                str = "and  wt.ParID=1";
            }
            else
            {
                str = "and  wt.ParID=(SELECT BtypeTypeID FROM BD_Btype_Type WHERE Path=@ParID) ";
            }
            // A non-empty Condition replaces the parent filter instead of adding to it, so the
            // search spans every level but keeps only rows with Sonnum '0'. Condition is bound as
            // a parameter and wrapped in % on the SQL side.
            if (!string.IsNullOrEmpty(model.Condition))
            {
                str = "and Sonnum='0' and (wt.TypeCode LIKE '%'+@Condition+'%' OR wt.TypeName LIKE '%'+@Condition+'%')";
            }
            try
            {
                // Each row's parent path is its own Path minus the last five characters, so Path
                // 0000100003 reports ParID 00001, and a five-character Path reports "00000", the
                // value callers send for the top level. GetUserLimit adds this login's customer
                // category restriction on wt.BtypeTypeID.
                string strSQL = string.Format(" SELECT wt.BtypeTypeID AS RecID,wt.Path AS BTypeID,CASE WHEN LEN(wt.Path)=5 THEN '00000' ELSE LEFT(wt.Path,LEN(wt.Path)-5) END AS ParID,wt.Lvl AS Level,wt.TypeCode AS BTypeCode,wt.TypeName AS BTypeName,wt.Sonnum,''Comment  FROM BD_Btype_Type wt  WHERE 1=1 " + str + D9PhoneSystemClass.GetUserLimit(model.LoginID, "B", "1", "wt.BtypeTypeID", model.DbName, model.ParID), new object[0]);
                DataTable table = D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataTable(strSQL, new { ParID = model.ParID, Condition = model.Condition }, null, 60, null);
                // CountNub is a one-based page number and "0" returns the whole table.
                // GetPageTable takes a zero-based index, so page 1 is passed as 0. A non-numeric
                // CountNub makes int.Parse throw, which the catch turns into a "0" result.
                if (model.CountNub != "0")
                {
                    D9PhoneSystemClass class2 = new D9PhoneSystemClass();
                    return PublicParmBackClass.PhoneBackResult("1", "", class2.GetPageTable(table, int.Parse(model.CountNub) - 1));
                }
                return PublicParmBackClass.PhoneBackResult("1", "", table);
            }
            catch (Exception exception)
            {
                PhoneBaseClass.logError.Error("GetBTypeClassList" + exception.ToString());
                return PublicParmBackClass.PhoneBackResult("0", exception.ToString(), "[]");
            }
        }

        /// <summary>
        /// Summarises sales order lines per product for a date range, optionally narrowed by
        /// warehouse, employee, product and customer, and returns one page of products plus totals.
        /// Exceptions are not caught in this method, so they reach the caller.
        /// </summary>
        public HttpResponseMessage GetOrderReportOfPType(dynamic jsonData)
        {
            GetOrderReportOfPTypeObject model = JsonConvert.DeserializeObject<GetOrderReportOfPTypeObject>(jsonData.Trim().ToString());
                string str = "";
                // Pages hold fifty rows: num is the last row id and num2 the first. For CountNub
                // 2, num2 is 51 and num is 100. They are bound as PageSize and Pageindex, so
                // PageSize carries the upper bound, not a size.
                int num = Convert.ToInt32(model.CountNub) * 50;
                int num2 = ((Convert.ToInt32(model.CountNub) - 1) * 50) + 1;
                // The property names of this object are the parameter names used by both queries.
                // Trim on each field means a null id or date in the request throws here. PTypeID
                // is captured before the "00000" check below, but that check also drops the
                // product clause, so the parameter is then unused.
                var pBaseInfo = new
                {
                    PTypeID = model.PTypeID.Trim(),
                    KTypeID = model.KTypeID.Trim(),
                    BTypeID = model.BTypeID.Trim(),
                    ETypeID = model.ETypeID.Trim(),
                    BeginDate = model.BeginDate.Trim(),
                    EndDate = model.EndDate.Trim(),
                    PageSize = num,
                    Pageindex = num2,
                    LoginID = model.LoginID
                };
                // str2 collects the request's filter clauses and str3 the creator restriction;
                // both go into the detail query and the totals query so the two count the same
                // lines.
                string str2 = "";
                string str3 = "";
                // A LimitValue of "0" restricts the report to bills the login created, and so does
                // a missing row.
                string str4 = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";
                if ((D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).ExecuteScalar(str4, new { LoginID = model.LoginID }, 60, null, null) ?? "0").ToString() == "0")
                {
                    str3 = " and bill.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
                }
                // Product id "00000" means all products, so clearing it skips the product filter.
                if (model.PTypeID == "00000")
                {
                    model.PTypeID = "";
                }
                // HasUserOver "0" keeps only order lines whose StopTag is '0'; any other value
                // keeps stopped lines as well.
                if (model.HasUserOver == "0")
                {
                    str2 = str2 + " and blist.StopTag='0' ";
                }
                // The warehouse, product and customer filters each accept either an exact id,
                // compared as text, or a category path, matching any item whose category Path
                // starts with the value. An empty string adds no clause.
                if (model.KTypeID.Length > 0)
                {
                    str2 = str2 + " --仓库条件\r\n                                        AND bill.WhsID IN \r\n                                        (\r\n                                        SELECT BW.WhsID FROM BD_Whs BW\r\n                                        WHERE (CAST(BW.WhsID AS VARCHAR(50))=@KTypeID) OR WhsTypeID IN (SELECT WhsTypeID FROM dbo.BD_Whs_Type BWT WHERE [Path] LIKE @KTypeID+'%')\r\n                                        ) ";
                }
                // Employees are matched by exact id only, with no category branch.
                if (model.ETypeID.Length > 0)
                {
                    str2 = str2 + "   --职员条件\r\n                                        AND bill.ElyID IN \r\n                                        (\r\n                                        SELECT BG.ElyID FROM dbo.BD_Employee BG\r\n                                        WHERE (CAST(BG.ElyID AS VARCHAR(50))=@ETypeID)\r\n                                        ) ";
                }
                if (model.PTypeID.Length > 0)
                {
                    str2 = str2 + " --商品条件\r\n                                        AND blist.GoodsID IN \r\n                                        (\r\n                                        SELECT BG.GoodsID FROM BD_Goods BG\r\n                                        WHERE (CAST(BG.GoodsID AS VARCHAR(50))=@PTypeID) OR GoodsTypeID IN (SELECT GoodsTypeID FROM dbo.BD_Goods_Type BGT WHERE [Path] LIKE @PTypeID+'%')\r\n                                        ) ";
                }
                if (model.BTypeID.Length > 0)
                {
                    str2 = str2 + " --客户条件\r\n                                        AND bill.BtypeID IN\r\n                                        (\r\n                                        SELECT BG.BTypeID FROM dbo.BD_Btype BG\r\n                                        WHERE(CAST(BG.BTypeID AS VARCHAR(50)) = @BTypeID) OR BG.BtypeTypeID IN(SELECT BtypeTypeID FROM dbo.BD_Btype_Type BGT WHERE[Path] LIKE @BTypeID + '%')\r\n                                        ) ";
                }
                // Rows are numbered by GoodsID over the grouped products only, so products with no
                // matching order lines never appear. Page 3 keeps ids 101..150. BasePrice divides
                // summed discounted total by summed quantity, and is null if a product's order
                // quantity sums to zero.
                str = str + " SELECT  PTypeID,PTypeCode, PTypeName,Standard,Type,Area,BaseUnit,BaseQty,BasePrice,Total,AuxUnitQty,ReachAuxUnitQty,ReachTotal,UnAuxUnitQty,UnTotal,IsStop \r\n                                    FROM (\r\n                                        SELECT ROW_NUMBER() OVER (ORDER BY p.GoodsID) AS id,p.GoodsID AS PTypeID,p.GoodsNo AS PTypeCode,p.GoodsName AS PTypeName,p.Spell AS Standard,p.Model AS Type,p.Place AS\tArea,\r\n                                        Defaulgp.unit AS BaseUnit,\r\n                                        blist.BaseQty AS BaseQty, blist.BasePrice,blist.Total AS Total,\r\n                                        dbo.FN_MdD9_SwapperAuxUnitQty(blist.BaseQty,Defaulgp.Unit,gp.Unit,gp2.Unit,gp.Convfactor ,gp2.Convfactor)as AuxUnitQty,\r\n                                        dbo.FN_MdD9_SwapperAuxUnitQty(blist.ReachQty,Defaulgp.Unit,gp.Unit,gp2.Unit,gp.Convfactor ,gp2.Convfactor)as ReachAuxUnitQty,\r\n                                        blist.ReachTotal AS ReachTotal,\r\n                                        dbo.FN_MdD9_SwapperAuxUnitQty(blist.UnQty,Defaulgp.Unit,gp.Unit,gp2.Unit,gp.Convfactor ,gp2.Convfactor)as UnAuxUnitQty,\r\n                                        blist.UnTotal AS UnTotal,\r\n                                        CASE WHEN p.Stt='1' THEN '0' ELSE 1 END AS IsStop\r\n                                        FROM dbo.BD_Goods p\r\n                                        INNER JOIN (\r\n                                            SELECT blist.GoodsID AS GoodsID,SUM(blist.BSQty) AS BaseQty,SUM(blist.DiscTotal)/NULLIF(SUM(blist.BSQty),0) AS BasePrice,SUM(blist.TaxTotal) AS Total,\r\n                                            SUM(blist.ComQty) AS ReachQty,--发货数量 ComQty基本数量 \r\n                                            sum (blist.ComTotal) AS ReachTotal,--已发货金额\r\n                                            SUM(blist.BSQty-blist.ComQty) AS UnQty, --未发货基本数量\r\n                                            SUM(blist.TaxTotal-blist.ComTotal) AS UnTotal --未发货金额\t\r\n                                            FROM  PD_SellOrdDetail blist \r\n                                            INNER JOIN dbo.PD_SellOrdBill bill ON bill.BillNo=blist.BillNo\r\n                                            WHERE bill.BillDate BETWEEN @BeginDate AND @EndDate  " + str2 + str3 + "\r\n                                            " + D9PhoneSystemClass.GetUserLimit(model.LoginID, "K", "0", "bill.WhsID", model.DbName, "") + "\r\n                                            " + D9PhoneSystemClass.GetUserLimit(model.LoginID, "B", "0", "bill.BtypeID", model.DbName, "") + "\r\n                                            GROUP BY blist.GoodsID\r\n                                        )blist ON blist.GoodsID=p.GoodsID\r\n                                        left JOIN BD_Goods_Price Defaulgp ON  Defaulgp.GoodsID = p.GoodsID AND Defaulgp.IsSaleDefaultUnit='1'\r\n                                        left JOIN BD_Goods_Price gp ON  gp.GoodsID = p.GoodsID AND gp.UnitID='2'\r\n                                        left JOIN BD_Goods_Price gp2 ON  gp2.GoodsID = p.GoodsID AND gp2.UnitID='3'\r\n                                ) a WHERE a.id BETWEEN @Pageindex AND @PageSize";
                // Only page 1 appends the totals query, making the batch return two result sets.
                // The totals reuse the date, filter, creator and limit clauses but no paging, so
                // they cover every matching line rather than the fifty shown.
                if (model.CountNub == "1")
                {
                    str = str + "\r\n                                \r\n                                SELECT SUM(blist.BSQty) AS SumOrderQty,\r\n                                SUM(blist.ComQty) AS SumReachQty,--发货数量 ComQty基本数量\r\n                                SUM(blist.BSQty - blist.ComQty) AS SumUnQty, --未发货基本数量\r\n                                SUM(blist.TaxTotal) AS SumOrderTotal,\r\n                                SUM (blist.ComTotal) AS SumReachTotal,--已发货金额\r\n                                SUM(blist.TaxTotal - blist.ComTotal) AS SumUnTotal --未发货金额\r\n                                FROM PD_SellOrdDetail blist\r\n                                INNER JOIN dbo.PD_SellOrdBill bill ON bill.BillNo = blist.BillNo\r\n                                WHERE bill.BillDate BETWEEN @BeginDate AND @EndDate  " + str2 + str3 + "\r\n                                " + D9PhoneSystemClass.GetUserLimit(model.LoginID, "K", "0", "bill.WhsID", model.DbName, "") + "\r\n                                " + D9PhoneSystemClass.GetUserLimit(model.LoginID, "B", "0", "bill.BtypeID", model.DbName, "");
                }
                // The batch runs once; Tables[0] is the product page and Tables[1], when present,
                // the single totals row.
                System.Data.DataSet set = D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataSet(str, pBaseInfo, null, 60, null);
                Dictionary<string, dynamic> dictionary = new Dictionary<string, dynamic>();
                // Totals are read as text; a SUM over no matching lines is NULL, which DataRow
                // converts to an empty string rather than "0".
                if (set.Tables.Count > 1)
                {
                    dictionary.Add("SumOrderQty", set.Tables[1].Rows[0]["SumOrderQty"].ToString());//订货台数
                    dictionary.Add("SumReachQty", set.Tables[1].Rows[0]["SumReachQty"].ToString());//已发货数量
                    dictionary.Add("SumUnQty", set.Tables[1].Rows[0]["SumUnQty"].ToString());//未发货数量
                    dictionary.Add("SumOrderTotal", set.Tables[1].Rows[0]["SumOrderTotal"].ToString());//订货金额
                    dictionary.Add("SumReachTotal", set.Tables[1].Rows[0]["SumReachTotal"].ToString());//已发货金额
                    dictionary.Add("SumUnTotal", set.Tables[1].Rows[0]["SumUnTotal"].ToString());//未发货金额
                    dictionary.Add("BodyList", set.Tables[0]);
                }
                else
                {
                    // Pages after the first send "0" for each total, so only page 1 carries real
                    // sums.
                    dictionary.Add("SumOrderQty", "0");
                    dictionary.Add("SumReachQty", "0");
                    dictionary.Add("SumUnQty", "0");
                    dictionary.Add("SumOrderTotal", "0");
                    dictionary.Add("SumReachTotal", "0");
                    dictionary.Add("SumUnTotal", "0");
                    dictionary.Add("BodyList", set.Tables[0]);
                }
                return PublicParmBackClass.PhoneBackResult("1", "", dictionary);
        }

        /// <summary>
        /// Works like GetBTypeClassList over goods categories, except that no GetUserLimit clause
        /// is appended, so the list is not narrowed by the login's access limits.
        /// </summary>
        public HttpResponseMessage GetPTypeClassList(dynamic jsonData)
        {
            GetPTypeClassListModel model = JsonConvert.DeserializeObject<GetPTypeClassListModel>(jsonData.Trim().ToString());
            string str = string.Empty;
            // As for customer categories, ParID "00000" selects rows whose ParID column is 1.
            if (model.ParID == "00000")
            {
                str = "and ParID=1";
            }
            else
            {
                str = "and  ParID=(SELECT GoodsTypeID FROM BD_Goods_Type WHERE Path=@ParID) ";
            }
            if (!string.IsNullOrEmpty(model.Condition))
            {
                // A search again replaces the parent filter and returns matching leaf categories
                // from any level.
                str = "  and Sonnum='0' and (TypeCode LIKE '%'+@Condition+'%' OR TypeName LIKE '%'+@Condition+'%')";
            }
            try
            {
                // Parent paths are derived by the same rule: Path minus its last five characters,
                // or "00000" for a five-character Path.
                string strSQL = string.Format("SELECT GoodsTypeID AS RecID,Path AS PTypeID, CASE WHEN LEN(Path)=5 THEN '00000' ELSE LEFT(Path,LEN(Path)-5) END AS ParID,Lvl AS Level,TypeCode AS PTypeCode,TypeName AS PTypeName,Sonnum,''Comment  FROM BD_Goods_Type where  1=1 " + str, new object[0]);
                DataTable table = D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataTable(strSQL, new { ParID = model.ParID, Condition = model.Condition }, null, 60, null);
                // Paging follows the same one-based CountNub rule, with "0" returning every row
                // and int.Parse failures landing in the catch.
                if (model.CountNub != "0")
                {
                    D9PhoneSystemClass class2 = new D9PhoneSystemClass();
                    return PublicParmBackClass.PhoneBackResult("1", "", class2.GetPageTable(table, int.Parse(model.CountNub) - 1));
                }
                return PublicParmBackClass.PhoneBackResult("1", "", table);
            }
            catch (Exception exception)
            {
                PhoneBaseClass.logError.Error("GetPTypeClassList" + exception.ToString());
                return PublicParmBackClass.PhoneBackResult("0", exception.ToString(), "[]");
            }
        }
    }
}
