/*
 * Builds the partner balance report for receivables, payables, advances received and prepayments,
 * and returns it to a phone client. The request JSON chooses a category path or partner ID, an
 * optional keyword, a balance filter and a page number. The balance filter first becomes two SQL
 * fragments. In StatisticsReport mode the body SQL is one of three shapes: a roll-up of a
 * category's children, a leaf category's partners, or a single partner. Otherwise it is a flat
 * list of every partner under the selected path. A separate aggregate query sums the same balances
 * over the selected scope, and both results go back in one dictionary.
 */
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using D9App.DBManager;
using Newtonsoft.Json;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {

        #region 报表--往来单位明细
        /// <summary>
        /// 往来单位明细报表
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetBTypeAPTotalReport(dynamic jsonData)
        {
            // The request body is turned back into text and parsed into the typed input. BTypeID_
            // has to be present in the JSON, because it is trimmed below and a null value would
            // throw NullReferenceException.
            GetBTypeAPTotalReportRootObject jsonInp = JsonConvert.DeserializeObject<GetBTypeAPTotalReportRootObject>(jsonData.ToString().Trim());

            // Keyword clause. It stays empty unless Condition is set, and that case also forces
            // ReportType to the flat list. So only the flat-list branch ever receives a non-empty
            // sqlAdd; the statistics branches always format it in as an empty string.
            string sqlAdd = "";
            // "00000" stands for the root category. Clearing it means the SQL parameters, the
            // user-limit filter and the depth calculation treat the root as having no path prefix.
            if (jsonInp.BTypeID_ == "00000")
                jsonInp.BTypeID_ = "";
            // Parameter object for the helper used by the existence checks and the totals query.
            // parNames carries the same trimmed value for the body query, which runs through a
            // different helper.
            var dapperParam = new { BTypeID_ = jsonInp.BTypeID_.Trim() };

            // A missing Condition is sent as an empty string. @Condition is referenced only inside
            // sqlAdd.
            SqlParameter[] parNames = new SqlParameter[] { new SqlParameter("@BTypeID_", jsonInp.BTypeID_.Trim()), new SqlParameter("@Condition", jsonInp.Condition ?? "") };

            System.Text.StringBuilder sqlBuilder = new System.Text.StringBuilder();

            // Written against the report's total names (ARTotal, APTotal, YRTotal, YPTotal,
            // Total). Each branch below rewrites it with Replace, into HAVING SUM(...) for grouped
            // queries or into plain AND terms for ungrouped ones.
            string having = "";
            // Filters raw BD_ARAP columns and starts with AND, so it can follow an existing WHERE
            // directly. It is used inside the roll-up's ledger subquery and in the totals query.
            string having1 = "";

            if (!string.IsNullOrEmpty(jsonInp.Condition)) //关键字查询
            {
                sqlAdd = " and (BTypeCode LIKE '%'+@Condition+'%' OR BTypeName LIKE '%'+@Condition+'%' OR Spell LIKE '%'+@Condition+'%' )";
                // Keyword searches always switch to the flat list, where code, name and Spell are
                // matched as substrings of the keyword.
                jsonInp.ReportType = "LinearReport";
            }
            //余额不为零的记录
            if (jsonInp.BalanceFilterType == "RECEIVABLE_NOT_ZERO")
            {
                // Each filter value pairs a total with its ledger column: receivable with QmAR,
                // payable with QmAP, prepaid (YPTotal) with QmBP and advanced (YRTotal) with QmBR.
                // The checks compare against distinct strings, so at most one pair of fragments is
                // added. An unknown or empty value leaves both empty, and no balance filter
                // applies.
                having += " HAVING ARTotal <> 0";
                having1 += " AND QmAR <> 0";
            }
            if (jsonInp.BalanceFilterType == "PAYABLE_NOT_ZERO")
            {
                having += " HAVING APTotal <> 0";
                having1 += " AND QmAP <> 0";
            }
            if (jsonInp.BalanceFilterType == "PREPAID_NOT_ZERO")
            {
                having += " HAVING YPTotal <> 0";
                having1 += " AND QmBP <> 0";
            }
            if (jsonInp.BalanceFilterType == "ADVANCED_NOT_ZERO")
            {
                having += " HAVING YRTotal <> 0";
                having1 += " AND QmBR <> 0";
            }
            if (jsonInp.BalanceFilterType == "NET_AMOUNT_NOT_ZERO")
            {
                having += " HAVING Total <> 0";
                // QmAR - QmAP - QmBR + QmBP equals the (AR - AP) - (YR - YP) used for Total, so
                // the row filter and the summed filter agree. Example: AR 100, AP 30, BR 50 and BP
                // 20 give 70 - 30 = 40 either way.
                having1 += " AND (QmAR - QmAP - QmBR + QmBP) <> 0";
            }
            #region 统计查询
            // Statistics mode probes the category table to choose a shape. Either the selected
            // path has child categories, or it is a category with none, or no category has that
            // path and the value is treated as a partner ID.
            if (jsonInp.ReportType == "StatisticsReport")
            {

                DbDapperHelperSQL Dapperhelper = SQLDBManger.getDbDapperHelper(jsonInp.DbName);
                // The inner select resolves @BTypeID_ to a category ID by exact Path match. A row
                // comes back when at least one category has that ID as its parid.
                string HaveSonsql = string.Format("SELECT 1 FROM BD_Btype_Type gt,(SELECT BtypeTypeID FROM BD_Btype_Type WHERE Path=@BTypeID_) gtt WHERE gt.parid = gtt.BtypeTypeID");
                DataTable TypeHaveSon = Dapperhelper.QueryToDataTable(HaveSonsql, dapperParam, null, 60, null);

                // Parent category: one output row for each direct child category and each partner
                // filed directly in it, all marked Sonnum '1'. Ledger balances are summed per row
                // through the path join below.
                if (TypeHaveSon.Rows.Count > 0)
                {
                    // ParID_ drops the last five characters of the path, so paths grow in
                    // five-character segments. "0000100003" gives "00001", and a five-character
                    // path reports "00000", the root value handled at the top. GetUserLimit text
                    // is spliced straight after each WHERE, so it must be empty or begin with its
                    // own connective.
                    sqlBuilder.AppendFormat("Select distinct b.path as BTypeID_,CASE WHEN LEN(b.Path)=5 THEN '00000'" +
                                                    " ELSE SUBSTRING(b.path,1,LEN(b.Path)-5) end ParID_,'1' Sonnum, B.FullName as BTypeName,b.BTypeCode,\r\n" +
                                      "ISNULL(Cast(Cast(SUM(bb.ARTotal-bb.APTotal) as decimal(18,2)) as varchar(20)),0) AS ARAPTotal,\r\n" +
                                      "ISNULL(Cast(Cast(SUM(bb.YRTotal-bb.YPTotal) as decimal(18,2)) as varchar(20)),0) AS YRYPTotal,\r\n" +
                                      "ISNULL(Cast(Cast(SUM((bb.ARTotal-bb.APTotal)-(bb.YRTotal-bb.YPTotal)) as decimal(18,2)) as varchar(20)),0) AS Total,\r\n" +
                                      "ISNULL(Cast(Cast(SUM(BB.ARTotal) as decimal(18,2)) as varchar(20)),0) as ARTotal ,\r\n" +
                                      "ISNULL(Cast(Cast(SUM(BB.APTotal) as decimal(18,2)) as varchar(20)),0)  as APTotal ,\r\n" +
                                      "ISNULL(Cast(Cast(SUM(BB.YRTotal) as decimal(18,2)) as varchar(20)),0) as YRTotal ,\r\n" +
                                      "ISNULL(Cast(Cast(SUM(BB.YPTotal) as decimal(18,2)) as varchar(20)),0) as YPTotal" +
                                      "\r\n From\r\n" +
                                      "(\r\n" +
                                      "SELECT bt.BtypeTypeID AS BTypeID,bt.TypeName AS FullName,bt.Stt,bt.Path,bt.TypeCode AS BTypeCode FROM BD_Btype_Type bt\r\n" +
                                      "WHERE bt.ParID=(SELECT BtypeTypeID FROM BD_Btype_Type WHERE Path=@BTypeID_)\r\n" +
                                      " " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "1", "bt.BtypeTypeID", jsonInp.DbName, jsonInp.BTypeID_) + "\r\n" +
                                      "UNION ALL\r\n" +
                                      "SELECT bt.BtypeTypeID AS BTypeID,bt.BTypeName AS FullName,bt.Stt,bt.BTypeCode,bt.BTypeCode AS BTypeCode FROM BD_Btype bt\r\n" +
                                      "WHERE bt.BtypeTypeID=(SELECT BtypeTypeID FROM BD_Btype_Type WHERE Path=@BTypeID_)\r\n" +
                                      " " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "0", "bt.BtypeTypeID", jsonInp.DbName, "") + "\r\n" +
                                      ") b\r\n" +
                                      " Left Join (   ");

                    #region 父子节点形成类似链表的结构
                    // Length of the selected path, or 0 for the root. "00000" was already cleared,
                    // so the root arrives here as an empty string.
                    int NodeLength = 0;
                    if (jsonInp.BTypeID_.Length > 5)
                        NodeLength = jsonInp.BTypeID_.Length;
                    else if (jsonInp.BTypeID_.Length == 5 && jsonInp.BTypeID_ != "00000")
                        NodeLength = 5;
                    #endregion

                    // Each partner's category path is cut to 5 + NodeLength characters, one
                    // segment below the selected node, so its ledger rows join the child row with
                    // that path. Example: with "00001" selected (NodeLength 5), a partner in
                    // "000010000200007" maps to "0000100002". For the root, NodeLength 0 keeps the
                    // top-level five characters.
                    sqlBuilder.AppendFormat("  SELECT SubString(CAST(bt.Path AS VARCHAR(30)),1, Len('00000')+{0})\r\n" +
                                        " AS PATH, apar.BTypeID as TypeID,QmAR as ARTotal,\r\n" +
                                        " QmAP as APTotal,QmBR AS YRTotal  ,QmBP AS YPTotal    From BD_ARAP apar,BD_Btype b,BD_Btype_Type bt\r\n" +
                                        "  WHERE b.BtypeTypeID=bt.BtypeTypeID AND apar.BTypeID=b.BTypeID\r\n" +
                                        " " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "0", "b.BTypeID ", jsonInp.DbName, "") + "\r\n" +
                                        having1 + "\r\n" +
                                        " ) BB On b.path=bb.path\r\n Where B.stt='1'" +
                                        "\r\n  GROUP BY b.BTypeID,b.PATH,b.fullname,b.BTypeCode {1}  order by b.BTypeCode", NodeLength, having.Replace("HAVING ARTotal", "HAVING SUM(BB.ARTotal)")
                                        .Replace("HAVING APTotal", "HAVING SUM(BB.APTotal)")
                                        .Replace("HAVING YPTotal", "HAVING SUM(BB.YPTotal)")
                                        .Replace("HAVING YRTotal", "HAVING SUM(BB.YRTotal)")
                                        .Replace("HAVING Total", "HAVING SUM((BB.ARTotal-bb.APTotal)-(BB.YRTotal-bb.YPTotal))"));

                }
                else
                {
                    // No child categories: test whether @BTypeID_ is the exact Path of some
                    // category. The self-join serves only as an existence check.
                    DbDapperHelperSQL Helper = SQLDBManger.getDbDapperHelper(jsonInp.DbName);
                    string noson = string.Format("SELECT 1 FROM BD_Btype_Type gt,(SELECT BtypeTypeID FROM BD_Btype_Type WHERE Path=@BTypeID_) " +
                                                "gtt WHERE gt.BtypeTypeID = gtt.BtypeTypeID");
                    DataTable typenoson = Helper.QueryToDataTable(noson, dapperParam, null, 60, null);
                    if (typenoson.Rows.Count > 0)//往来单位类型 没有子类
                    {
                        // Leaf category: each active partner filed under exactly this path, with
                        // its ledger figures and no grouping. For that reason the balance filter
                        // is appended to WHERE as AND terms rather than HAVING. ISNULL turns the
                        // null amounts of partners without a BD_ARAP row into 0.
                        sqlBuilder.AppendFormat("Select distinct b.BTypeID as BTypeID_,CASE WHEN LEN(b.Path)=5 " +
                                                "THEN '00000' ELSE SUBSTRING(b.path,1,LEN(b.Path)-5) end as ParID_,'0' Sonnum, B.FullName as BTypeName,b.BTypeCode,\r\n" +
                                           "ISNULL(Cast(Cast(bb.ARTotal-bb.APTotal as decimal(18,2)) as varchar(20)),0) AS ARAPTotal,\r\n" +
                                           "ISNULL(Cast(Cast(bb.YRTotal-bb.YPTotal as decimal(18,2)) as varchar(20)),0) AS YRYPTotal,\r\n" +
                                           "ISNULL(Cast(Cast((bb.ARTotal-bb.APTotal)-(bb.YRTotal-bb.YPTotal) as decimal(18,2)) as varchar(20)),0) AS Total,\r\n" +
                                           "ISNULL(Cast(Cast(BB.ARTotal as decimal(18,2)) as varchar(20)),0) as ARTotal ,\r\n" +
                                           "ISNULL(Cast(Cast(BB.APTotal as decimal(18,2)) as varchar(20)),0)  as APTotal ,\r\n" +
                                           "ISNULL(Cast(Cast(BB.YRTotal as decimal(18,2)) as varchar(20)),0) as YRTotal ,\r\n" +
                                           "ISNULL(Cast(Cast(BB.YPTotal as decimal(18,2)) as varchar(20)),0) as YPTotal" +
                                           "\r\n          From\r\n" +
                                           "          (\r\n" +
                                           "          SELECT b.BTypeID,b.BTypeName AS FullName,b.Stt,bt.Path,b.BTypeCode   FROM BD_Btype b,BD_Btype_Type bt\r\n" +
                                           "          WHERE b.BtypeTypeID=bt.BtypeTypeID and bt.Path=@BTypeID_\r\n" +
                                           "          " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "0", "b.BTypeID", jsonInp.DbName, "") + "\r\n" +
                                           "          ) b\r\n" +
                                           "           Left Join (\r\n" +
                                           "          Select apar.BTypeID as TypeID,QmAR as ARTotal,\r\n" +
                                           "          QmAP as APTotal,QmBR AS YRTotal  ,QmBP AS YPTotal    From BD_ARAP apar,BD_Btype b,BD_Btype_Type bt\r\n" +
                                           "           WHERE b.BtypeTypeID=bt.BtypeTypeID AND apar.BTypeID=b.BTypeID and bt.Path=@BTypeID_\r\n" +
                                           "          " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "0", "b.BTypeID", jsonInp.DbName, "") + "\r\n" +
                                           "          ) BB On BB.TypeID=B.BTypeID\r\n" +
                                           "          Where B.stt='1'{0}{1}  order by b.BTypeCode",
                                           sqlAdd, having.Replace("HAVING ARTotal", "AND ARTotal")
                                           .Replace("HAVING APTotal", "AND APTotal")
                                           .Replace("HAVING YPTotal", "AND YPTotal")
                                           .Replace("HAVING YRTotal", "AND YRTotal")
                                           .Replace("HAVING Total", "AND (BB.ARTotal-bb.APTotal)-(BB.YRTotal-bb.YPTotal)"));
                    }
                    else
                    {//普通往来单位情况
                        // No category has this path, so @BTypeID_ is matched as a partner ID. Only
                        // that partner's rows come back, and only if it is active and passes the
                        // login restriction. An ID matching nothing yields an empty body while the
                        // totals still run.
                        sqlBuilder.AppendFormat("Select distinct b.BTypeID as BTypeID_,CASE WHEN LEN(b.Path)=5 " +
                                                "THEN '00000' ELSE SUBSTRING(b.path,1,LEN(b.Path)-5) end as ParID_,'0' Sonnum, B.FullName as BTypeName,b.BTypeCode,\r\n" +
                                           "ISNULL(Cast(Cast(bb.ARTotal-bb.APTotal as decimal(18,2)) as varchar(20)),0) AS ARAPTotal,\r\n" +
                                           "ISNULL(Cast(Cast(bb.YRTotal-bb.YPTotal as decimal(18,2)) as varchar(20)),0) AS YRYPTotal,\r\n" +
                                           "ISNULL(Cast(Cast((bb.ARTotal-bb.APTotal)-(bb.YRTotal-bb.YPTotal) as decimal(18,2)) as varchar(20)),0) AS Total,\r\n" +
                                           "ISNULL(Cast(Cast(BB.ARTotal as decimal(18,2)) as varchar(20)),0) as ARTotal ,\r\n" +
                                           "ISNULL(Cast(Cast(BB.APTotal as decimal(18,2)) as varchar(20)),0)  as APTotal ,\r\n" +
                                           "ISNULL(Cast(Cast(BB.YRTotal as decimal(18,2)) as varchar(20)),0) as YRTotal ,\r\n" +
                                           "ISNULL(Cast(Cast(BB.YPTotal as decimal(18,2)) as varchar(20)),0) as YPTotal" +
                                           "\r\n          From\r\n" +
                                           "          (\r\n" +
                                           "          SELECT b.BTypeID,b.BTypeName AS FullName,b.Stt,bt.Path,b.BTypeCode   FROM BD_Btype b,BD_Btype_Type bt\r\n" +
                                           "          WHERE b.BtypeTypeID=bt.BtypeTypeID and b.BTypeID=@BTypeID_\r\n" +
                                           "          " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "0", "b.BTypeID", jsonInp.DbName, "") + "\r\n" +
                                           "          ) b\r\n" +
                                           "           Left Join (\r\n" +
                                           "          Select apar.BTypeID as TypeID,QmAR as ARTotal,\r\n" +
                                           "          QmAP as APTotal,QmBR AS YRTotal  ,QmBP AS YPTotal    From BD_ARAP apar,BD_Btype b,BD_Btype_Type bt\r\n" +
                                           "           WHERE b.BtypeTypeID=bt.BtypeTypeID AND apar.BTypeID=b.BTypeID and b.BTypeID=@BTypeID_\r\n" +
                                           "          " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "0", "b.BTypeID", jsonInp.DbName, "") + "\r\n" +
                                           "\r\n          ) BB On BB.TypeID=B.BTypeID\r\n" +
                                           "          Where B.stt='1'" +
                                           "{0} {1} order by b.BTypeCode", sqlAdd, having.Replace("HAVING ARTotal", "AND ARTotal")
                                           .Replace("HAVING APTotal", "AND APTotal")
                                           .Replace("HAVING YPTotal", "AND YPTotal")
                                           .Replace("HAVING YRTotal", "AND YRTotal")
                                           .Replace("HAVING Total", "AND (BB.ARTotal-bb.APTotal)-(BB.YRTotal-bb.YPTotal)"));
                    }


                }

            }
            #endregion
            #region 往来单位明细
            else
            {
                // The flat list covers the partner whose ID equals @BTypeID_ and every partner
                // whose category path starts with it. For the root ("00000", cleared to ""), the
                // prefix match reaches every category. The ledger is pre-summed
                // per partner before the join.
                sqlBuilder.AppendFormat("Select  b.BTypeID as BTypeID_,( SELECT gt.Path FROM BD_Btype_Type gt,BD_Btype bd WHERE bd.BtypeTypeID=gt.BtypeTypeID  AND bd.BTypeID=b.btypeid ) ParID_,'0' Sonnum, B.BTypeName,b.BTypeCode,\r\n" +
                                   "ISNULL(Cast(Cast(SUM(bb.ARTotal-bb.APTotal) as decimal(18,2)) as varchar(20)),0) AS ARAPTotal,\r\n" +
                                   "ISNULL(Cast(Cast(SUM(bb.YRTotal-bb.YPTotal) as decimal(18,2)) as varchar(20)),0) AS YRYPTotal,\r\n" +
                                   "ISNULL(Cast(Cast(SUM((bb.ARTotal-bb.APTotal)-(bb.YRTotal-bb.YPTotal)) as decimal(18,2)) as varchar(20)),0) AS Total,\r\n" +
                                   "ISNULL(Cast(Cast(SUM(BB.ARTotal) as decimal(18,2)) as varchar(20)),0) as ARTotal ,\r\n" +
                                   "ISNULL(Cast(Cast(SUM(BB.APTotal) as decimal(18,2)) as varchar(20)),0) as APTotal ,\r\n" +
                                   "ISNULL(Cast(Cast(SUM(BB.YRTotal) as decimal(18,2)) as varchar(20)),0) as YRTotal ,\r\n" +
                                   "ISNULL(Cast(Cast(SUM(BB.YPTotal) as decimal(18,2)) as varchar(20)),0) as YPTotal" +
                                  "\r\n From\r\n" +
                                  "BD_Btype b\r\n" +
                                  " Left Join (\r\n" +
                                  " Select BTypeID as TypeID,Sum(QmAR) as ARTotal,\r\n" +
                                  " Sum(QmAP) as APTotal,SUM(QmBR) AS YRTotal ,SUM(QmBP) AS YPTotal  From BD_ARAP apar\r\n" +
                                  " GROUP BY BTypeID\r\n" +
                                  ") BB On BB.TypeID=B.BTypeID\r\n Where B.stt='1'{0}\r\n" +
                                  "--往来单位条件\r\n" +
                                  "AND BTypeID IN\r\n" +
                                  "(SELECT BB.BTypeID FROM BD_Btype BB\r\n" +
                                  "  WHERE 1=1 and ((CAST(BB.BTypeID AS VARCHAR(50))=@BTypeID_) OR BtypeTypeID IN (SELECT BtypeTypeID FROM dbo.BD_Btype_Type BBT WHERE [Path] LIKE @BTypeID_+'%'))\r\n" +
                                  "   " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "0", "BB.BTypeID", jsonInp.DbName, "") + "\r\n" +
                                  "  )" +
                                  "\r\n group by  b.BTypeID,B.BTypeName ,b.BTypeCode {1}" +
                                  "\r\n  order by b.BTypeCode" +
                                  "\r\n  ", sqlAdd, having.Replace("HAVING ARTotal", "HAVING SUM(BB.ARTotal)")
                                  .Replace("HAVING APTotal", "HAVING SUM(BB.APTotal)")
                                  .Replace("HAVING YPTotal", "HAVING SUM(BB.YPTotal)")
                                  .Replace("HAVING YRTotal", "HAVING SUM(BB.YRTotal)")
                                  .Replace("HAVING Total", "HAVING SUM((BB.ARTotal-bb.APTotal)-(BB.YRTotal-bb.YPTotal))"));
            }
            #endregion

            // Paging settings handed to QueryTable together with the body SQL and parNames.
            System.Collections.Generic.Dictionary<string, object> dd = new System.Collections.Generic.Dictionary<string, object>();
            dd["isNeedPaging"] = true;
            // CountNub is a one-based page number: CountNub "3" with a PageSize of 20 starts at
            // row 40, and "1" starts at 0. int.Parse throws if CountNub is missing or not numeric.
            dd["startIndex"] = (int.Parse(jsonInp.CountNub) - 1) * PageSize;
            dd["pageLength"] = PageSize;

            // Grand totals over the flat list's partner scope: an ID match or category path
            // prefix, plus the login restriction, narrowed only by having1. The keyword and the
            // statistics branch choice do not affect it, so the sums cover the whole selection,
            // not the current page. An aggregate without GROUP BY yields one row, and ISNULL turns
            // an empty scope into zeros.
            string sqlTotal = string.Format(@"--应收、应付、预收、预付、合计
                                        SELECT
                                        ISNULL(SUM(QmAR)-SUM(QmAP),0) AS SumARAPTotal,
                                        ISNULL(SUM(QmBR)-SUM(QmBP),0) AS SumYRYPTotal,
                                        ISNULL(SUM(QmAR),0) AS SumARTotal,
                                        ISNULL(SUM(QmAP),0) AS SumAPTotal,
                                        ISNULL(SUM(QmBR),0) AS SumYRTotal,
                                        ISNULL(SUM(QmBP),0) AS SumYPTotal,
                                        ISNULL(SUM(QmAR-QmAP-QmBR+QmBP),0) AS SumTotal
                                        FROM BD_ARAP BRP
                                        WHERE 1=1
                                        {0}
                                        --往来单位条件
                                        AND BTypeID IN
                                        (
                                        SELECT BB.BTypeID FROM BD_Btype BB
                                        WHERE 1=1 and ((CAST(BB.BTypeID AS VARCHAR(50))=@BTypeID_) OR BtypeTypeID IN (SELECT BtypeTypeID FROM dbo.BD_Btype_Type BBT WHERE [Path] LIKE @BTypeID_+'%'))
                                          " + D9PhoneSystemClass.GetUserLimit(jsonInp.LoginID, "B", "0", "BB.BTypeID", jsonInp.DbName, "") + @"
                                        )", having1);

            // The totals run first through the Dapper helper with dapperParam. The body runs later
            // through getDbHelper with parNames, so each query gets its parameters in its own
            // helper's form.
            DbDapperHelperSQL TotalHelper = SQLDBManger.getDbDapperHelper(jsonInp.DbName);
            System.Data.DataTable totalArray = TotalHelper.QueryToDataTable(sqlTotal, dapperParam, null, 60, null);

            #region 返回集合
            System.Collections.Generic.Dictionary<string, object> PData = new System.Collections.Generic.Dictionary<string, object>();
            // Sums are returned as trimmed strings. Unlike the body columns they are not cast to
            // decimal(18,2), so their precision follows the ledger columns.
            PData.Add("SumARAPTotal", totalArray.Rows[0]["SumARAPTotal"].ToString().Trim());
            PData.Add("SumYRYPTotal", totalArray.Rows[0]["SumYRYPTotal"].ToString().Trim());
            PData.Add("SumARTotal", totalArray.Rows[0]["SumARTotal"].ToString().Trim());
            PData.Add("SumAPTotal", totalArray.Rows[0]["SumAPTotal"].ToString().Trim());
            PData.Add("SumYRTotal", totalArray.Rows[0]["SumYRTotal"].ToString().Trim());
            PData.Add("SumYPTotal", totalArray.Rows[0]["SumYPTotal"].ToString().Trim());
            PData.Add("SumTotal", totalArray.Rows[0]["SumTotal"].ToString().Trim());
            // BodyList holds the page of report rows that QueryTable returns for whichever SQL was
            // built above.
            PData.Add("BodyList", SQLDBManger.getDbHelper(jsonInp.DbName).QueryTable(sqlBuilder.ToString(), dd, parNames));
            #endregion

            // Wraps PData with status "1" and an empty second argument. Parsing or query
            // exceptions are not caught in this method and propagate to the caller.
            return PublicParmBackClass.PhoneBackResult("1", "", PData);
        }
        #endregion
    }


}
