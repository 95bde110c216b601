/*
 * Builds one paged SQL listing of bills for a phone client and returns it as a DataTable wrapped
 * by PhoneBackResult. IsBusiness "Woolorder" selects a union of sale orders and purchase orders,
 * each joined to per-bill sums of its detail lines. Any other value unions stock, transfer, loss,
 * payment, collection and fee bills into one derived table. Filter clauses are assembled as
 * strings from the request and spliced into the SQL, while the filter values travel as
 * SqlParameters. A few small queries against the same database run first and decide the form of
 * some clauses, and paging is done by the helper that executes the final text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net.Http;
using System.Text;
using System.Data.SqlClient;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;

using D9App.DBManager;
using D9App.CodeClass;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// 获取单据汇总列表
        /// </summary>
        public HttpResponseMessage GetBillReportOfBillList(Object jsonData)
        {
            // The whole request arrives as one JSON value, and its text is trimmed before
            // deserializing. Trim and Length are then called on the string fields without null
            // checks, so any field that deserializes to null throws a NullReferenceException here
            // or further down.
            var jsonDataRoot = JsonConvert.DeserializeObject<GetBillReportOfBillListRootObject>(
                 jsonData.ToString().Trim());
            // Parameter object for the path lookups further down. Its property names must match
            // the @PTypeID_ and @BTypeID_ placeholders that those lookups use, because the helper
            // binds parameters by name.
            var dadata = new
            {
                PTypeID_ = jsonDataRoot.PTypeID_.Trim(),
                KTypeID_ = jsonDataRoot.KTypeID_.Trim(),
                BTypeID_ = jsonDataRoot.BTypeID_.Trim(),
            };

            // Every placeholder that either branch may emit is declared here, so the query text
            // can use any subset of them. The Like variants add wildcards: PTypeID_ "0001" becomes
            // "0001%", which matches paths "0001" and "000102", and BillCode "A12" becomes
            // "%A12%", a contains match. BTypeSearchValue is wrapped without being trimmed, unlike
            // the other values.
            SqlParameter[] parameters = {
                new SqlParameter("@ETypeID_", jsonDataRoot.ETypeID_.Trim()),
                new SqlParameter("@DTypeID_", jsonDataRoot.DTypeID_.Trim()),
                new SqlParameter("@PTypeID_", jsonDataRoot.PTypeID_.Trim()),
                new SqlParameter("@PTypeIDLike_", jsonDataRoot.PTypeID_.Trim()+"%"),
                new SqlParameter("@BTypeID_", jsonDataRoot.BTypeID_.Trim()),
                new SqlParameter("@BTypeIDLike_", jsonDataRoot.BTypeID_.Trim()+"%"),
                new SqlParameter("@KTypeID_", jsonDataRoot.KTypeID_.Trim()),
                new SqlParameter("@BillCode", "%"+jsonDataRoot.BillCode.Trim()+"%"),
                new SqlParameter("@Comment", "%"+jsonDataRoot.Comment.Trim()+"%"),
                new SqlParameter("@BeginDate", jsonDataRoot.BeginDate.Trim()),
                new SqlParameter("@EndDate", jsonDataRoot.EndDate.Trim()),
                new SqlParameter("@JHBeginDate", jsonDataRoot.JHBeginDate.Trim()),
                new SqlParameter("@JHEndDate", jsonDataRoot.JHEndDate.Trim()),
                new SqlParameter("@BillType", jsonDataRoot.BillType.Trim()),
                new SqlParameter("@LoginID", jsonDataRoot.LoginID.Trim()),
                new SqlParameter("@BTypeSearchValue", "%"+jsonDataRoot.BTypeSearchValue+"%")
            };
            // Accumulates the main query. The order branch fills it with a single AppendFormat,
            // while the other branch builds it from a long run of AppendFormat and Append calls.
            StringBuilder strSql = new StringBuilder();
            // Stays empty unless a search text is given. Both branches splice it into a WHERE
            // clause in which alias b is BD_Btype.
            string coBTypeCodeName = "";
            // ORDER BY text that is appended last in both branches. It names output columns
            // (BillDate, Total, CreateTime, BillCode), so those aliases must stay in the outermost
            // SELECT of each branch.
            string strOrderBy = "";

            //往来单位简拼查询条件
            if (!string.IsNullOrEmpty(jsonDataRoot.BTypeSearchValue))
            {
                // The parameter carries % on both sides, so this is a contains match on code, name
                // or Spell. For example, "zh" matches any BD_Btype row whose Spell contains "zh".
                coBTypeCodeName = " AND (b.BTypeCode LIKE @BTypeSearchValue OR b.BTypeName LIKE " +
                                    "@BTypeSearchValue OR b.Spell LIKE @BTypeSearchValue  ) ";
            }

            //排序
            if (jsonDataRoot.SortType == "0")
            {
                // SortType "0" sorts in descending order. SortParam "BillDate" sorts by date, and
                // any other SortParam, including empty, sorts by Total. CreateTime breaks ties in
                // the same direction.
                if (jsonDataRoot.SortParam == "BillDate")
                {
                    strOrderBy = " order by BillDate desc,CreateTime desc  ";
                }
                else
                {
                    strOrderBy = " order by Total desc ,CreateTime desc  ";
                }
            }
            else if (jsonDataRoot.SortType == "1")
            {
                // SortType "1" gives the same two choices in ascending order.
                if (jsonDataRoot.SortParam == "BillDate")
                {
                    strOrderBy = " order by BillDate asc ,CreateTime asc   ";
                }
                else
                {
                    strOrderBy = " order by Total asc  ,CreateTime asc ";
                }
            }
            else
            {
                // Any other SortType, including empty or null, falls back to the newest date
                // first, with BillCode descending as the tie-breaker.
                strOrderBy = "  Order By BillDate desc,BillCode desc  ";
            }
            //退货
            string strHasRetQty = "";
            // The clause is set only when BackCall is "1" and BillType is Buy or Sale. It keeps
            // bills that have a detail line whose qty exceeds ComQty: qty 10 with ComQty 4 passes,
            // and qty 10 with ComQty 10 does not. It is spliced only into the purchase-receipt and
            // sale-issue members of the non-order branch.
            if (jsonDataRoot.BackCall == "1")
            {
                if (jsonDataRoot.BillType == "Buy" || jsonDataRoot.BillType == "Sale")
                {
                    strHasRetQty = "AND D.qty-D.ComQty>0 ";
                }
            }
            // Header-level conditions. They are spliced into the WHERE clause of each union
            // member, or of each header subquery in the order branch.
            string strWhereByMu = "";
            // Conditions tested once against the combined rows after the union.
            string strWhereByPo = "";
            // Goods condition. It goes into the detail-line join in the order branch (alias p) and
            // into each stock member's WHERE in the other branch (alias D).
            string wherePD = string.Empty;

            //员工单据分页有条件限制  启用分配单据模式
            bool isLimitByUserBill = true;
            // Reads the AllUserBillLimit setting for this login. Only an existing row whose
            // LimitValue is "0" clears the flag; no row, or any other value, keeps the default of
            // true. When the flag is false, both branches restrict bills to those whose creator is
            // the login's mapped user.
            var userLimitTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE LimitType='AllUserBillLimit'  AND TypeID_ = @LoginID",
                new { LoginID = jsonDataRoot.LoginID });
            // Disposes the lookup table once the flag has been read.
            using (userLimitTable)
            {
                if (userLimitTable.Rows.Count > 0 && userLimitTable.Rows[0]["LimitValue"].ToString() == "0")
                {
                    isLimitByUserBill = false;
                }
            }

            //订货
            if (jsonDataRoot.IsBusiness.Trim() == "Woolorder")
            {
                // Order branch. The header conditions start with the bill-date range, so that
                // range applies to both order kinds. The dates are passed as text, and SQL Server
                // converts them when it compares them with BillDate.
                strWhereByMu = " AND b.BillDate BETWEEN @BeginDate AND @EndDate";
                if (!isLimitByUserBill)
                {
                    // Keeps bills whose creator is the MdD9_User row for @LoginID. Because this is
                    // an = comparison, SQL Server raises an error if the subquery returns more
                    // than one row.
                    strWhereByMu += " and b.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
                }
                // The delivery-date range is added only when both ends are given. A single end on
                // its own is ignored.
                if (!string.IsNullOrEmpty(jsonDataRoot.JHBeginDate) && !string.IsNullOrEmpty(jsonDataRoot.JHEndDate))
                {
                    strWhereByMu += " AND b.DlvDate BETWEEN @JHBeginDate AND @JHEndDate";
                }

                // ZT works in three ways: empty means no status filter, "0" keeps rows whose
                // IsOver is not '1', and any other value keeps rows whose IsOver is '1'. IsOver is
                // '1' when UF_PD_GetBillStt returns 2 for the bill.
                if (jsonDataRoot.ZT != "")
                {
                    if (jsonDataRoot.ZT == "0")
                    {
                        strWhereByPo = " and BBB.IsOver<>'1' ";
                    }
                    else
                    {
                        strWhereByPo = " and BBB.IsOver='1' ";
                    }
                }
                // Matches bills by this employee, or bills in the department whose Path equals
                // @DTypeID_. If no BD_Dept row has that Path, the subquery yields NULL and only
                // the employee test can match.
                if (jsonDataRoot.ETypeID_.Length > 0)
                {
                    strWhereByMu += " and (b.ElyID=@ETypeID_ or b.DeptId= (SELECT  DeptID  FROM dbo.BD_Dept WHERE Path=@DTypeID_)) ";
                }
                // A department given here is ANDed with the employee condition above, so when both
                // are present, both must hold.
                if (jsonDataRoot.DTypeID_.Length > 0)
                {
                    strWhereByMu += "  and b.DeptID= (SELECT  DeptID  FROM dbo.BD_Dept WHERE Path=@DTypeID_)  ";
                }
                
                // PTypeID_ is first looked up as a goods-category path. If BD_Goods_Type has that
                // Path, every goods item whose category path starts with it qualifies; otherwise
                // the value is treated as a single GoodsID. For example, category "0002" also
                // includes goods under "000203".
                if (jsonDataRoot.PTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                          string.Format("SELECT 1 FROM BD_Goods_Type WHERE Path=@PTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            // This clause lands in the detail subquery that sums each order. Total
                            // and PassTotal therefore count only matching lines, and an order with
                            // no matching line drops out of the inner join entirely.
                            wherePD = string.Format(" and p.GoodsID IN "
                                                          + " (SELECT BW.GoodsID FROM dbo.BD_Goods BW,dbo.BD_Goods_Type BWT "
                                                          + " WHERE BW.GoodsTypeID=BWT.GoodsTypeID AND BWT.Path like @PTypeIDLike_)");
                        }
                        else
                        {
                            // The value is not a category path, so it is compared directly with
                            // GoodsID.
                            wherePD = " and p.GoodsID=@PTypeID_ ";
                        }

                    }
                }
                // BillType "BuyOrder" keeps purchase orders, and any other non-empty value keeps
                // sale orders. The test runs on the union result BBB, so both halves are still in
                // the SQL.
                if (jsonDataRoot.BillType.Length > 0)
                {
                    if (jsonDataRoot.BillType == "BuyOrder")
                    {
                        strWhereByPo += " and BBB.BillType='BuyOrder' ";
                    }
                    else
                    {
                        strWhereByPo += " and BBB.BillType='SaleOrder' ";
                    }
                }
                // The @BillCode pattern is the contains match built above. When BillCode is empty,
                // no condition is added, even though the parameter exists as "%%".
                if (jsonDataRoot.BillCode.Length > 0)
                {
                    strWhereByMu += " and b.BillCode like @BillCode ";
                }
                // Same category-or-single-item test as for goods, here made against BD_Btype_Type
                // paths and b.BTypeID. Unlike the goods condition, this one filters bill headers.
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                         string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strWhereByMu += string.Format(" and b.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)");
                        }
                        else
                        {
                            strWhereByMu += " and b.BTypeID=@BTypeID_ ";
                        }
                    }
                }
                // The warehouse is matched exactly, with no path lookup.
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strWhereByMu += " and  b.WhsID = @KTypeID_ ";
                }
                // Comment is matched against the header's Description with a contains pattern.
                if (jsonDataRoot.Comment.Length > 0)
                {
                    strWhereByMu += " and  b.Description like @Comment ";
                }

                // Format slots are: {0} header conditions, {1} conditions on BBB, {2} goods
                // condition on detail lines, {3} ORDER BY, and {4} BD_Btype search. {0} is used in
                // both the header subquery and the aggregate subquery of each half, so both pick
                // the same bills. Each half sums its lines per bill, dividing ComQty by
                // Convfactor, and passes 2 for sale or 1 for purchase to UF_PD_GetBillStt.
                // GetUserLimit's text is concatenated into the format string itself, so it must
                // contain no braces. Both SELECT lists must keep one column order for UNION ALL.
                strSql.AppendFormat(
            "select * from ( SELECT CASE "
                        + " WHEN s.stt = 2 THEN '1' "
                        + " ELSE '0' "
                    + " END AS IsOver, o.AuditStatus AS Ifaudit, o.BillNo AS BillNumberID, o.BTypeID AS BTypeID_, o.BillCode "
                    + " , 'SaleOrder' AS BillType, '销售订单' AS BillTypeName "
                    + " , CONVERT(varchar(10), o.BillDate, 121) AS BillDate, CONVERT(varchar(10), o.DlvDate, 121) AS ToDate,Creator AS CheckID,g.ElyName AS CheckName,e.ElyID AS ETypeID "
                    + " , b.BTypeCode, b.BTypeName, e.ElyCode AS ETypeCode, e.ElyName AS ETypeName, w.WhsNO AS KTypeCode "
                    + " , w.WhsName AS KTypeName, d.DeptCode AS DTypeCode, d.DeptName AS DTypeName, g.ElyName AS UserName,"
                + " b.Adress AS Address,b.LinkMan AS Person,b.MTel AS Mobile, o.Description AS Summary "
                    + " , o.Summary as Comment,o.BillQty AS Qty, s.Total AS Total, s.DHTotal AS PassTotal,CreateTime "
                + " FROM ( "
                    + " SELECT b.BillNo, BillDate, DlvDate, BillCode, StopTag "
                        + " , IsDraft, b.BTypeID, b.WhsID, ElyID, DeptID "
                        + " , BillQty, Total, [Description], Summary, AuditStatus "
                        + " , Creator,CONVERT(varchar(100), CreateTime, 120) AS CreateTime "
                    + " FROM PD_SellOrdBill b "
                    + " WHERE 1 = 1 {0}"
                    + " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "b.BtypeID", jsonDataRoot.DbName, "") + ""
                    + " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "b.WhsID", jsonDataRoot.DbName, "") + ""
                    + " ) o "
                    + " INNER JOIN BD_Btype b ON b.BTypeID = o.BTypeID "
                    + " INNER JOIN BD_Whs w ON w.WhsID = o.WhsID "
                    + " left JOIN BD_Employee e ON e.ElyID = o.ElyID "
                    + " left JOIN dbo.BD_Employee g ON o.creator = g.ElyID "
                    + " INNER JOIN BD_Dept d ON d.DeptID = o.DeptID "
                    + " INNER JOIN ( "
                        + " SELECT o.BillNo, SUM(p.ComQty / p.Convfactor) AS [DHQty] "
                            + " , SUM(p.TaxTotal) AS [Total], SUM(p.ComTotal) AS [DHTotal] "
                            + " , dbo.UF_PD_GetBillStt(o.BillNo, 2) AS [Stt] "
                        + " FROM ( "
                            + " SELECT b.BillNo, BillDate, DlvDate, BillCode, StopTag "
                                + " , IsDraft, b.BTypeID, b.WhsID, ElyID, DeptID "
                                + " , BillQty, Total, [Description], Summary, AuditStatus "
                            + " FROM PD_SellOrdBill b "
                            + " WHERE 1 = 1 {0}  "
                                 + " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "b.BtypeID", jsonDataRoot.DbName, "") + ""
                                 + " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "b.WhsID", jsonDataRoot.DbName, "") + ""
                        + " ) o "
                            + " INNER JOIN PD_SellOrdDetail p ON p.BillNo = o.BillNo where 1=1 {2} "
                        + " GROUP BY o.BillNo "
                    + " ) s "
                    + " ON s.BillNo = o.BillNo "
                       + " where 1=1 {4}"
                + " UNION ALL "
                    + " SELECT CASE "
                        + " WHEN s.stt = 2 THEN '1' "
                        + " ELSE '0' "
                    + " END AS IsOver, o.AuditStatus AS Ifaudit, o.BillNo AS BillNumberID, o.BTypeID AS BTypeID_, o.BillCode "
                    + " , 'BuyOrder' AS BillType, '采购订单' AS BillTypeName "
                    + " , CONVERT(varchar(10), o.BillDate, 121) AS BillDate, CONVERT(varchar(10), o.DlvDate, 121) AS ToDate,Creator AS CheckID,g.ElyName AS CheckName,e.ElyID AS ETypeID "
                    + " , b.BTypeCode, b.BTypeName, e.ElyCode AS ETypeCode, e.ElyName AS ETypeName, w.WhsNO AS KTypeCode "
                    + " , w.WhsName AS KTypeName, d.DeptCode AS DTypeCode, d.DeptName AS DTypeName, g.ElyName AS UserName,"
                + " b.Adress AS Address,b.LinkMan AS Person,b.MTel AS Mobile, o.Description AS Comment "
                    + " , o.Summary,o.BillQty AS Qty, s.Total AS Total, s.DHTotal AS PassTotal,CreateTime "
                + " FROM ( "
                    + " SELECT b.BillNo, BillDate, DlvDate, BillCode, StopTag "
                        + " , IsDraft, b.BTypeID, b.WhsID, ElyID, DeptID "
                        + " , BillQty, Total, [Description], Summary, AuditStatus "
                        + " , Creator,CONVERT(varchar(100), CreateTime, 120) AS CreateTime "
                    + " FROM PD_PchOrdBill b "
                    + " WHERE 1 = 1 {0} "
                    + " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "b.BtypeID", jsonDataRoot.DbName, "") + ""
                    + " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "b.WhsID", jsonDataRoot.DbName, "") + ""
                    + " ) o "
                    + " INNER JOIN BD_Btype b ON b.BTypeID = o.BTypeID "
                    + " INNER JOIN BD_Whs w ON w.WhsID = o.WhsID "
                    + " left JOIN BD_Employee e ON e.ElyID = o.ElyID "
                    + " left JOIN dbo.BD_Employee g ON o.creator = g.ElyID "
                    + " INNER JOIN BD_Dept d ON d.DeptID = o.DeptID "
                    + " INNER JOIN ( "
                        + " SELECT o.BillNo, SUM(p.ComQty / p.Convfactor) AS [DHQty] "
                            + " , SUM(p.TaxTotal) AS [Total], SUM(p.ComTotal) AS [DHTotal] "
                            + " , dbo.UF_PD_GetBillStt(o.BillNo, 1 ) AS [Stt] "
                        + " FROM ( "
                            + " SELECT b.BillNo, BillDate, DlvDate, BillCode, StopTag "
                                + " , IsDraft, b.BTypeID, b.WhsID, ElyID, DeptID "
                                + " , BillQty, Total, [Description], Summary, AuditStatus "
                            + " FROM PD_PchOrdBill b "
                            + " WHERE 1 = 1 {0}"
                                + " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "b.BtypeID", jsonDataRoot.DbName, "") + ""
                                + " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "b.WhsID", jsonDataRoot.DbName, "") + ""
                        + " ) o "
                            + " INNER JOIN dbo.PD_PchOrdDetail p ON p.BillNo = o.BillNo where 1=1 {2} "
                        + " GROUP BY o.BillNo "
                    + " ) s "
                    + " ON s.BillNo = o.BillNo " +
                    " where 1=1 {4}" +
                    " ) BBB " +
                    " where 1=1 {1} {3}" +
                    "                                ", strWhereByMu, strWhereByPo, wherePD, strOrderBy, coBTypeCodeName);
            }
            //进出单
            else
            {
                // Non-order branch. The derived table o stacks every bill kind, and each member
                // selects the same 24 columns in the same order so that UNION can combine them.
                // The date range is again the first header condition. Each member's AppendFormat
                // is followed by Append calls that add the header, goods, warehouse and BD_Btype
                // conditions, which therefore extend that member's WHERE.
                strWhereByMu = " AND i.BillDate BETWEEN @BeginDate  AND @EndDate ";
                if (!isLimitByUserBill)
                {
                    // Same creator restriction as in the order branch, applied through alias i in
                    // every member.
                    strWhereByMu += " and i.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
                }

                // Same category-or-single-goods test as in the order branch. Here it targets
                // D.GoodsID in each stock member's WHERE, so a bill is kept when any of its lines
                // matches, and its header Total stays whole.
                if (!string.IsNullOrEmpty(jsonDataRoot.PTypeID_))
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                          string.Format("SELECT 1 FROM BD_Goods_Type WHERE Path=@PTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            wherePD = string.Format(" AND D.GoodsID IN "
                                                          + " (SELECT BW.GoodsID FROM dbo.BD_Goods BW,dbo.BD_Goods_Type BWT "
                                                          + " WHERE BW.GoodsTypeID=BWT.GoodsTypeID AND BWT.Path like @PTypeIDLike_)");
                        }
                        else
                        {
                            wherePD = " AND D.GoodsID=@PTypeID_ ";
                        }
                    }
                }
                // Matches bills by this employee, or bills in the department whose Path equals
                // @ETypeID_. A department given separately is ANDed on by the next condition.
                if (jsonDataRoot.ETypeID_.Length > 0)
                {
                    strWhereByMu += " and (i.ElyID=@ETypeID_  or i.DeptId= (SELECT  DeptID  FROM dbo.BD_Dept WHERE Path=@ETypeID_)) ";
                }
                if (jsonDataRoot.DTypeID_.Length > 0)
                {
                    strWhereByMu += "  and i.DeptID= (SELECT  DeptID  FROM dbo.BD_Dept WHERE Path=@DTypeID_ )  ";
                }
                // Contains match on the bill code, built with the pattern from the parameter list.
                if (jsonDataRoot.BillCode.Length > 0)
                {
                    strWhereByMu += " and i.BillCode like @BillCode  ";
                }
                // In this branch the comment text is matched against the header's Summary, whereas
                // the order branch matches it against Description.
                if (jsonDataRoot.Comment.Length > 0)
                {
                    strWhereByMu += " and  i.Summary like @Comment  ";
                }
                //业务类型查询条件
                if (jsonDataRoot.IsBusiness.Trim() == "Woolprocess")
                {
                    // IsBusiness "Woolprocess" keeps non-draft bills, and "Wooldraft" keeps
                    // drafts. Any other value leaves IsDraft untested.
                    strWhereByMu += " and IsDraft=0 ";
                }
                else if (jsonDataRoot.IsBusiness.Trim() == "Wooldraft")
                {
                    strWhereByMu += " and IsDraft=1 ";
                }
                //拉取单据类型
                if (jsonDataRoot.BillType.Length > 0)
                {
                    // BillType is compared on the union result with each member's literal, such as
                    // 'Sale', 'BuyBack' or 'PayBill', or with the MdD9_BillName value for members
                    // that join that table.
                    strWhereByPo += " and o.BillType=@BillType ";
                }
                //毛利是否含返利
                string gpSqlWhere = "";    //sql 语句
                string gpSqlWhere2 = "";   //sql 语句
                // HasGrossProfit "1" computes profit for the sale and sale-return members only.
                // gpSqlWhere is the select body of a per-bill subquery over PD_SellDetail, and
                // gpSqlWhere2 is a summed column in the return member's grouped SELECT. With
                // DiscTotal 100, GoodsCostTotal 70 and Privilege 5, and rebates included, a sale
                // gives 100-70-5 = 25 and a one-line return gives -100+70+5 = -25.
                if (jsonDataRoot.HasGrossProfit == "1")
                {
                    if (jsonDataRoot.GrossProfitincludePreferential == "1")
                    {
                        //           销售金额              销售成本               返利
                        gpSqlWhere = " SUM(DiscTotal-GoodsCostTotal)-i.Privilege ";
                        gpSqlWhere2 = " ,Convert(decimal(28,2),SUM(-DiscTotal)+SUM(GoodsCostTotal)+SUM(Privilege)) AS  GrossProfit";
                    }
                    else
                    {
                        gpSqlWhere = " SUM(DiscTotal-GoodsCostTotal) ";
                        gpSqlWhere2 = " ,Convert(decimal(28,2),SUM(-DiscTotal)+SUM(GoodsCostTotal)) AS  GrossProfit";
                    }
                }
                else
                {
                    // Without profit, the subquery becomes SELECT top 1 0 over the bill's lines.
                    // That yields 0, because the inner join already guarantees at least one line.
                    // The return member instead selects a constant 0.
                    gpSqlWhere = "top 1 0 ";
                    gpSqlWhere2 = ",0 as GrossProfit ";
                }

                // Opens the outer SELECT and the derived table o with the purchase-receipt member.
                // The outer list renames o's columns to the client's field names, and its ISNULL
                // wrappers turn missing warehouse, BD_Btype or employee values into empty strings.
                // DISTINCT collapses the one row per detail line that the join to PD_PchDetail
                // produces.
                strSql.AppendFormat(
            @"SELECT '' as IsOver,'' AS Ifaudit, o.BillNo AS BillNumberID, o.BTypeID AS BTypeID_, o.BillCode
	                                    , o.BillType, o.BillTypeName
	                                    , CONVERT(varchar(10), o.BillDate, 121) AS BillDate,'' as ToDate
	                                    , ISNULL(b.BTypeCode,'') BTypeCode , ISNULL(b.BTypeName,'') BTypeName, ISNULL(e.ElyCode,'') AS ETypeCode, ISNULL(e.ElyName,'') AS ETypeName, ISNULL(w.WhsNO,'') AS KTypeCode
	                                    , ISNULL(w.WhsName,'') AS KTypeName, d.DeptCode AS DTypeCode, d.DeptName AS DTypeName, g.ElyName AS UserName,Creator AS CheckID,g.ElyName AS CheckName,e.ElyID AS ETypeID,
                                        b.Adress AS Address,b.LinkMan AS Person,b.MTel AS Mobile, o.Description AS Summary
	                                    , o.Summary as Comment,o.BillQty AS Qty, o.Total AS Total, o.GrossProfit,CreateTime
	                                    FROM (
                                    SELECT  DISTINCT I.BillNo,
		                                    I.BillDate,
		                                    I.BillCode,
		                                    'Buy' AS BillType,
		                                    '采购入库单' AS BillTypeName,
		                                    I.DeptID,
		                                    I.ElyID,I.BtypeID as BtypeID,I.WhsID as WhsID,I.BillQty, I.Total,PayRecTotal as PayRecTotal,PaidTotal as PaidTotal,'' as LogistBillNo,
		                                    Creator As CreatorID,
		                                    CONVERT(varchar(100), CreateTime, 120) AS CreateTime,
		                                    PosElyID,
		                                    CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi
		                                    ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit 
                                    FROM PD_PchBill I INNER JOIN PD_PchDetail D ON I.BillNo=D.BillNo AND I.BillDate=D.BillDate WHERE 1=1  " + strHasRetQty + " and i.Red=0" +
                                   " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + "" +
                                   " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "I.WhsID", jsonDataRoot.DbName, "") + ""
                                   );
                // Header and goods conditions for this member follow straight after its
                // GetUserLimit text, so each leading AND extends this member's WHERE.
                strSql.Append(strWhereByMu + wherePD);
                // Warehouse condition on the bill's WhsID.
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  i.WhsID = @KTypeID_ ");
                }
                // The BD_Btype path lookup is repeated in each member that needs it. For one
                // request every repeat returns the same answer, so each member gets the same form
                // of the condition.
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                        string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_ ");
                        }
                    }
                }
                /*增加联合查询*/
            strSql.AppendFormat(
            "UNION ALL " //--采购退货单
+ " SELECT  DISTINCT I.BillNo,"
		+ " I.BillDate,"
		+ " I.BillCode,"
		+ " 'BuyBack' AS BillType,"
		+ " '采购退货单' AS BillTypeName,"
		+ " I.DeptID,"
		+ " I.ElyID,I.BtypeID as BtypeID,I.WhsID as WhsID,I.BillQty, I.Total,PayRecTotal as PayRecTotal,PaidTotal as PaidTotal,'' as LogistBillNo,"
		+ " Creator As CreatorID,"
		+ " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		+ " PosElyID,"
		+ " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		+ " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                + " FROM PD_PchRetBill I INNER JOIN PD_PchRetDetail D ON I.BillNo=D.BillNo AND I.BillDate=D.BillDate WHERE 1=1  and i.Red=0 " +
                " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + "" +
                " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "I.WhsID", jsonDataRoot.DbName, "") + ""
                );
                // Purchase returns take the same header and goods conditions, but strHasRetQty is
                // not spliced into this member.
                strSql.Append(strWhereByMu + wherePD);
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  i.WhsID = @KTypeID_  ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                           string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_ ");
                        }
                    }
                }
                /*增加联合查询*/
            strSql.AppendFormat(
             "UNION ALL " //--销售出库单
                        + " SELECT  DISTINCT I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " 'Sale' AS BillType,"
		                        + " '销售出库单' AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,I.BtypeID as BtypeID,I.WhsID as WhsID,I.BillQty, I.Total,PayRecTotal as PayRecTotal,PaidTotal as PaidTotal,LogistBillNo as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description " +
                                " ,(SELECT " + gpSqlWhere + " FROM PD_SellDetail WHERE BillNo=i.BillNo) AS GrossProfit   " +
                        " FROM PD_SellBill I INNER JOIN PD_SellDetail D ON I.BillNo=D.BillNo AND I.BillDate=D.BillDate WHERE  1=1   " + strHasRetQty + " and i.Red=0 " +
                        " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + "" +
                        " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "I.WhsID", jsonDataRoot.DbName, "") + ""
                );
                // Filters for the sale-issue member. Its GrossProfit comes from the gpSqlWhere
                // subquery, and it is the only member that selects a real LogistBillNo; the others
                // select an empty string.
                strSql.Append(strWhereByMu + wherePD);
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  i.WhsID = @KTypeID_  ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                         string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_ ");
                        }
                    }
                }

                /*增加联合查询*/
            strSql.AppendFormat(
            "UNION ALL \r\n" 
            + " SELECT  DISTINCT I.BillNo,"
            + " I.BillDate,"
            + " I.BillCode,"
		    + " 'SaleBack' AS BillType,"
		    + " '销售退货单' AS BillTypeName,"
		    + " I.DeptID,"
            + " I.ElyID,I.BtypeID as BtypeID,I.WhsID as WhsID,I.BillQty,I.Total,PayRecTotal as PayRecTotal,PaidTotal as PaidTotal,'' as LogistBillNo,"
            + " Creator As CreatorID,"
            + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
            + " PosElyID,"
            + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		    + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description "+gpSqlWhere2
                + " FROM PD_SellRetBill I INNER JOIN PD_SellRetDetail D ON I.BillNo=D.BillNo AND I.BillDate=D.BillDate WHERE  1=1 and i.Red=0  " +
                " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + "" +
                " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "I.WhsID", jsonDataRoot.DbName, "") + ""
                );
                // Filters for the sale-return member, whose SELECT includes gpSqlWhere2. They must
                // be appended before the GROUP BY that follows.
                strSql.Append(strWhereByMu + wherePD);
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  i.WhsID = @KTypeID_ ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                         string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_ ");
                        }
                    }
                }
                // Groups the return member by every non-aggregated header column, so that
                // gpSqlWhere2's SUMs can sit beside them; with the constant 0 variant, the
                // grouping still collapses detail rows. Any column added to this member's SELECT
                // must be added here as well.
                strSql.Append(" GROUP BY I.BillNo,I.BillDate,I.BillCode,I.DeptID,I.ElyID,I.BTypeID,I.WhsID,I.BillQty,I.Total," +
                              "I.PayRecTotal, I.PaidTotal, I.Creator, CONVERT(varchar(100), CreateTime, 120), I.AuditStatus, I.Summary, I.Creator, I.Description, I.PosElyID, CONVERT(varchar(100), PosTime, 120)");
            // First of the two same-price transfer members (BillTypeID 301). It excludes drafts,
            // checks warehouse rights on OutWhsID, and reports OutWhsID as WhsID with BtypeID as
            // the constant 0.
            strSql.AppendFormat(
            "UNION ALL " //调拨单
                        + " SELECT  DISTINCT I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " 'SameMove' AS BillType,"
		                        + " '同价调拨单' AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,0 as BtypeID,I.OutWhsID as WhsID,I.BillQty, I.Total,0 as PayRecTotal,0 as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                        + " FROM PD_AllotBill I INNER JOIN PD_AllotDetail D ON I.BillNo=D.BillNo AND I.BillDate=D.BillDate WHERE  1=1  and IsDraft=0  and i.Red=0   AND BillTypeID=301 " +
                        " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "I.OutWhsID", jsonDataRoot.DbName, "") + ""
                );
                // Transfers reuse the header and goods conditions.
                strSql.Append(strWhereByMu + wherePD);
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    // A warehouse filter accepts a transfer from either side, outgoing or
                    // incoming.
                    strSql.Append(" and  (i.OutWhsID = @KTypeID_ or i.InWhsID =@KTypeID_   ) ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    // A BD_Btype filter removes transfers altogether, because their BtypeID is the
                    // constant 0.
                    strSql.Append(" and 1<>1  ");
                }

                /*增加联合查询*/
            strSql.AppendFormat(
            "UNION  " // 调拨单
                        + " SELECT  DISTINCT I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " 'SameMove' AS BillType,"
		                        + " '同价调拨单' AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,0 as BtypeID,I.OutWhsID as WhsID,I.BillQty, I.Total,0 as PayRecTotal,0 as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                            + " FROM PD_AllotBill I INNER JOIN PD_AllotDetail D ON I.BillNo=D.BillNo AND I.BillDate=D.BillDate WHERE  1=1  and i.Red=0   AND BillTypeID=301 " +
                            " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "I.InWhsID", jsonDataRoot.DbName, "") + ""
                );
                // Second transfer member, with rights checked on InWhsID and no IsDraft=0 term of
                // its own. SQL Server evaluates UNION and UNION ALL from left to right, so this
                // UNION removes duplicates from all rows combined so far. A transfer that passes
                // both warehouse checks therefore appears once.
                strSql.Append(strWhereByMu + wherePD);
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  (i.OutWhsID = @KTypeID_ or i.InWhsID =@KTypeID_   ) ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    strSql.Append(" and 1<>1  ");
                }

            // Loss and spill bills (BillTypeID 305 or 306) take BillType and BillTypeName from
            // MdD9_BillName. This is an inner join, so a type ID without a row in that table drops
            // out.
            strSql.AppendFormat(
             "UNION ALL "
                        + " SELECT  DISTINCT I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " bn.BillType AS BillType,"
		                        + " bn.BillName AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,0 as BtypeID,I.WhsID as WhsID,I.BillQty, I.Total,0 as PayRecTotal,0 as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                             + " FROM PD_LossSpillBill I "
                             + " INNER JOIN PD_LossSpillDetail D ON I.BillNo=D.BillNo AND I.BillDate=D.BillDate "
                             + " JOIN MdD9_BillName bn ON i.BillTypeID=bn.BillTypeID "
                             + " WHERE 1=1 and i.Red=0   AND i.BillTypeID in(305,306) " +
                        " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "I.WhsID", jsonDataRoot.DbName, "") + ""
                );
                // Header and goods conditions, as for the stock members above.
                strSql.Append(strWhereByMu + wherePD);
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  i.WhsID = @KTypeID_  ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    // As with transfers, a BD_Btype filter empties this member, since its BtypeID
                    // is the constant 0.
                    strSql.Append(" and 1<>1  ");
                }
                /*增加联合查询*/
            strSql.AppendFormat(
            "UNION ALL " // 其他出入单
                        + " SELECT  DISTINCT I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " CASE WHEN I.BillTypeID=304 THEN 'OtherOutBill' WHEN I.BillTypeID='303' THEN 'OtherInBill' END  AS BillType,"
								+" CASE WHEN I.BillTypeID=304 THEN '其他出库单' WHEN I.BillTypeID='303' THEN '其它入库' END  AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,I.BtypeID as BtypeID,I.WhsID as WhsID,I.BillQty, I.Total,0 as PayRecTotal,0 as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                            + " FROM PD_InOutWhsBill I INNER JOIN PD_InOutWhsDetail D ON I.BillNo=D.BillNo AND I.BillDate=D.BillDate WHERE 1=1 and i.Red=0    AND BillTypeID IN (304,303)" +
                        " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + "" +
                        " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "K", "0", "I.WhsID", jsonDataRoot.DbName, "") + ""
                );
                // Filters for the other in/out member (BillTypeID 303 or 304). Its CASE maps 304
                // and 303 to BillType values and yields NULL for any other ID, although the WHERE
                // admits only those two.
                strSql.Append(strWhereByMu + wherePD);
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  i.WhsID = @KTypeID_  ");
                }
                // Other in/out bills carry a real BtypeID, so unlike transfers and losses they
                // take the full BD_Btype condition.
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                          string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_   ");
                        }
                    }
                }
                /*增加联合查询*/
            strSql.AppendFormat(
            "UNION ALL "
                        + " SELECT  I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " 'PayBill' AS BillType,"
		                        + " '付款单' AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,I.BtypeID as BtypeID,0 as WhsID,0 as BillQty,I.Total,0 as PayRecTotal,0 as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                        + " FROM MF_PayRecBill I  "
                        + " WHERE 1=1 and i.Red=0   AND  BillTypeID=401" +
                        " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + ""
                );
                // Payment bills (BillTypeID 401) have no detail join, so only the header
                // conditions are appended. A warehouse filter excludes them, because their WhsID
                // is the constant 0.
                strSql.Append(strWhereByMu + " ");
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  1<>1 ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                           string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_  ");
                        }
                    }
                }
                // A goods filter excludes payment bills. wherePD is overwritten with a clause that
                // is always false, and no later member appends the goods condition, so its earlier
                // value is no longer needed.
                if (jsonDataRoot.PTypeID_.Length > 0)
                {
                    wherePD = " and 1<>1 ";
                    // AppendLine's newline keeps this clause apart from the UNION keyword that
                    // follows.
                    strSql.AppendLine(wherePD);
                }
                //付款单商品权限
                strSql.AppendFormat(
            "UNION "
                        + " SELECT  I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " 'PayBill' AS BillType,"
		                        + " '付款单' AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,I.BtypeID as BtypeID,0 as WhsID,0 as BillQty,I.Total,0 as PayRecTotal,0 as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                        + " FROM MF_PayRecBill I  "
						+ " LEFT JOIN (SELECT DISTINCT BillNo,FinanceID FROM MF_PayRecDetail) IDetail ON IDetail.BillNo = I.BillNo"
                        + " WHERE 1=1 and i.Red=0   AND  BillTypeID=401" +
                                                " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "A", "0", "IDetail.FinanceID  ", jsonDataRoot.DbName, "") + ""
                 );
                // Second payment member: the same bill type, selected through account rights on
                // MF_PayRecDetail's FinanceID instead of BD_Btype rights. The LEFT JOIN gives one
                // row per distinct FinanceID, and since FinanceID is not selected, identical rows
                // collapse in the UNION together with rows the first member returned.
                strSql.Append(strWhereByMu + " ");
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  1<>1 ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                          string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_  ");
                        }
                    }
                }
                if (jsonDataRoot.PTypeID_.Length > 0)
                {
                    wherePD = " and 1<>1 ";
                    // Same always-false goods clause for the account-rights payment member.
                    strSql.AppendLine(wherePD);
                }
                /*增加联合查询*/
            strSql.AppendFormat(
            "UNION ALL " 
                        + " SELECT  I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " 'CollectionBill' AS BillType,"
		                        + " '收款单' AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,I.BtypeID as BtypeID,0 as WhsID,0 as BillQty,I.Total,0 as PayRecTotal,0 as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                        + " FROM MF_PayRecBill I  WHERE 1=1  and i.Red=0  and BillTypeID=402" +
                         " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + ""
                );
                // Collection bills (BillTypeID 402) mirror the payment members: a first member
                // under BD_Btype rights, then a second under account rights, joined with UNION.
                strSql.Append(strWhereByMu + " ");
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  1<>1 ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                           string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_   ");
                        }
                    }
                }
                if (jsonDataRoot.PTypeID_.Length > 0)
                {
                    wherePD = " and 1<>1 ";
                    strSql.AppendLine(wherePD);
                }
                //收款单商品权限录入！
                strSql.AppendFormat(
            "\r\n UNION "
                        + " SELECT  I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " 'CollectionBill' AS BillType,"
		                        + " '收款单' AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,I.BtypeID as BtypeID,0 as WhsID,0 as BillQty,I.Total,0 as PayRecTotal,0 as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description ,0 as GrossProfit " 
                        + " FROM MF_PayRecBill I  "
                        + " LEFT JOIN (SELECT DISTINCT BillNo,FinanceID FROM MF_PayRecDetail) IDetail ON IDetail.BillNo = I.BillNo"
                        + " WHERE 1=1 and i.Red=0   AND  BillTypeID=402" +
                      " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "A", "0", "IDetail.FinanceID  ", jsonDataRoot.DbName, "") + ""
                );
                // Filters for the account-rights collection member, the same as for its payment
                // counterpart.
                strSql.Append(strWhereByMu + " ");
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  1<>1 ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                           string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_   ");
                        }
                    }
                }
                if (jsonDataRoot.PTypeID_.Length > 0)
                {
                    wherePD = " and 1<>1 ";
                    // A goods filter also excludes collection bills.
                    strSql.AppendLine(wherePD);
                }
                /*增加联合查询*/
            strSql.AppendFormat(
           "UNION ALL " 
                        + " SELECT DISTINCT I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"
		                        + " 'CashBill' AS BillType,"
		                        + " '现金费用单' AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,0 as BtypeID,0 as WhsID,0 as BillQty,I.Total,PayRecTotal as PayRecTotal,PaidTotal as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                        + " FROM MF_FeeRecBill I "
                        + " INNER JOIN (SELECT COUNT(*) AS ID,BillNo FROM MF_FeeRecDetail GROUP BY BillNo) bill ON bill.BillNo = I.BillNo "

                        + " INNER JOIN (SELECT COUNT(*) AS ID,bills.BillNo FROM MF_FeeRecDetail bills"
					    + " WHERE 1=1   " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "A", "0", "bills.FinanceID  ", jsonDataRoot.DbName, "") + ""
                        + " GROUP BY BillNo)B  ON B.BillNo = bill.BillNo AND B.ID=bill.ID"

						+ " LEFT JOIN (SELECT COUNT(*) AS ID,bills.BillNo,bills.BillTypeID  FROM PD_MulAccounts bills GROUP BY BillNo,bills.BillTypeID) bills ON bills.BillNo = bill.BillNo AND bills.BillTypeID = I.BillTypeID"

                        + " LEFT JOIN (SELECT COUNT(*) AS ID,bills.BillNo ,bills.BillTypeID FROM PD_MulAccounts bills"
					    + " WHERE 1=1   " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "A", "0", "bills.FinanceID  ", jsonDataRoot.DbName, "") + ""
                        + " GROUP BY BillNo,bills.BillTypeID)A  ON A.BillNo = bills.BillNo AND A.ID=bills.ID"

                        + " WHERE 1=1 and i.Red=0   and  I.BillTypeID=403" +
                    " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + ""
                    );
                // Cash expense bills (BillTypeID 403). The two inner joins compare each bill's
                // detail-line count with the count of lines that pass the account-rights clause,
                // so a bill survives only if every line passes. For example, 3 lines of which 2
                // pass gives 3 against 2, and the bill is dropped. The PD_MulAccounts counts are
                // LEFT joins, so bills with no rows there are kept.
                strSql.Append(strWhereByMu + " ");
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and  1<>1 ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    // Cash bills select BtypeID as the constant 0, so a BD_Btype filter drops them
                    // instead of running a path lookup.
                    strSql.Append(" and  1<>1   ");
                }
                //现金费用商品权限录入！
                if (jsonDataRoot.PTypeID_.Length > 0)
                {
                    wherePD = " and 1<>1 ";
                    // A goods filter excludes cash bills as well.
                    strSql.AppendLine(wherePD);
                }
                /*增加联合查询*/
            strSql.AppendFormat(
            "UNION ALL " //收款付款单
                        + " SELECT  I.BillNo,"
		                        + " I.BillDate,"
		                        + " I.BillCode,"		                        
		                        + " bn.BillType AS BillType,"
		                        + " bn.BillName AS BillTypeName,"
		                        + " I.DeptID,"
		                        + " I.ElyID,I.BtypeID as BtypeID,0 as WhsID,0 as BillQty,I.Total,PayRecTotal as PayRecTotal,PaidTotal as PaidTotal,'' as LogistBillNo,"
		                        + " Creator As CreatorID,"
		                        + " CONVERT(varchar(100), CreateTime, 120) AS CreateTime,"
		                        + " PosElyID,"
		                        + " CONVERT(varchar(100), PosTime, 120) AS PosTime,0 as multi"
		                        + " ,I.AuditStatus as AuditStatus,Summary,Creator,Description,0 as GrossProfit "
                        + " FROM MF_FeeRecBill I "
                        + " JOIN MdD9_BillName bn ON i.BillTypeID=bn.BillTypeID"
                        + " WHERE 1=1 and I.Red=0  AND I.BillTypeID IN(404,405)" +
                     " " + D9PhoneSystemClass.GetUserLimit(jsonDataRoot.LoginID, "B", "0", "I.BtypeID", jsonDataRoot.DbName, "") + ""
                );
                // Fee bills with BillTypeID 404 or 405 take their type and name from
                // MdD9_BillName, like the loss bills, and take the full BD_Btype condition because
                // they carry a real BtypeID.
                strSql.Append(strWhereByMu + " ");
                if (jsonDataRoot.KTypeID_.Length > 0)
                {
                    strSql.Append(" and 1<>1 ");
                }
                if (jsonDataRoot.BTypeID_.Length > 0)
                {
                    var isTypeTable = SQLDBManger.getDbDapperHelper(jsonDataRoot.DbName).QueryToDataTable(
                           string.Format("SELECT 1 FROM BD_Btype_Type WHERE Path=@BTypeID_"), dadata);
                    using (isTypeTable)
                    {
                        if (isTypeTable.Rows.Count > 0)
                        {
                            strSql.Append(string.Format(" and i.BTypeID IN "
                                                          + " (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT "
                                                          + " WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path like @BTypeIDLike_)"));
                        }
                        else
                        {
                            strSql.Append(" and i.BTypeID=@BTypeID_  ");
                        }
                    }
                }
                if (jsonDataRoot.PTypeID_.Length > 0)
                {
                    wherePD = " and 1<>1 ";
                    // A goods filter excludes this last member too.
                    strSql.AppendLine(wherePD);
                }

                // Closes the derived table and joins the name tables. All of these joins are LEFT
                // except the one to the creator's BD_Employee row, so a bill whose Creator has no
                // employee row is left out. Format slots are {0} for the BillType condition, {2}
                // for the BD_Btype search on alias b, and {1} for the ORDER BY, which comes last.
                strSql.AppendFormat(")	o"
	            + " LEFT JOIN BD_Whs w ON o.WhsID = w.WhsID "
	            + " LEFT JOIN BD_Dept d ON o.DeptID = d.DeptID "
	            + " LEFT JOIN BD_Employee e ON o.ElyID = e.ElyID "
	            + " LEFT JOIN BD_Employee e1 ON o.CreatorID = e1.ElyID "
                + " INNER JOIN dbo.BD_Employee g ON o.creator = g.ElyID"
	            + " LEFT JOIN BD_Btype b ON o.BtypeID = b.BtypeID "
                        + " where 1=1 {0} {2}"
	                    + " {1} ", strWhereByPo, strOrderBy, coBTypeCodeName);
            }

            // Paging options for the query helper. CountNub is a 1-based page number.
            Dictionary<string, object> pageparms = new Dictionary<string, object>();
            pageparms["isNeedPaging"] = true;
            // CountNub "3" with a PageSize of 20 gives startIndex 40, which is rows 41 to 60.
            // int.Parse throws on a missing or non-numeric value, and "0" gives a negative start.
            pageparms["startIndex"] = (int.Parse(jsonDataRoot.CountNub) - 1)*PageSize;
            pageparms["pageLength"] = PageSize;
            // Runs the assembled text with all SqlParameters, including ones that this branch's
            // SQL never names, and wraps the resulting table via PhoneBackResult with "1" and an
            // empty string as its first two arguments.
            return
                PublicParmBackClass.PhoneBackResult("1", "",
                  SQLDBManger.getDbHelper(jsonDataRoot.DbName).QueryTable(strSql.ToString(), pageparms, parameters));
        }
    }
}
