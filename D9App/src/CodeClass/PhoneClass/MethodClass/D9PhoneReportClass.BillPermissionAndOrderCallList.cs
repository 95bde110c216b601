/*
 * Both public methods take a loosely typed request object and turn it into a parameter model
 * through a JSON round trip. They build T-SQL by concatenating text, with every user value first
 * passed through SqlText, and run it through the database helper selected by DbName.
 * GetGraspBillBaseInfoPermission picks a bill table from BillType and runs two probes: one for
 * whether the user may see the bill at all, one for whether the per-user limit clauses from
 * D9PhoneSystemClass.GetUserLimit also match. It returns one of three permission codes.
 * GetOrderCallList builds a paged list of unfinished, non-draft bills under the same ownership
 * rule and limit clauses, and returns it as a table.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Net.Http;
using D9App.DBManager;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// 中间层报表方法类
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {

        /// <summary>
        /// 获取单据基本信息权限
        /// </summary>
        /// <param name="jsonData"></param>
        public HttpResponseMessage GetGraspBillBaseInfoPermission(object jsonData)
        {
            //表名
            string TableName = string.Empty;
 
            //表关联
            string TableJoin = string.Empty;

            // Serialising the incoming object and deserialising it into the model accepts any
            // shape the caller posts. This runs before the try, so a failure here reaches the
            // caller instead of becoming a code "0" result.
            var objParameters = JsonConvert.DeserializeObject<GetGraspBillBaseInfoPermissionModel>(JsonConvert.SerializeObject(jsonData).Trim().ToString());
            try
            {
                // Ends up holding exactly one key, PermissionCode, set by whichever of the three
                // outcomes below applies.
                System.Collections.Generic.Dictionary<string, object> backStr = new System.Collections.Generic.Dictionary<string, object>();
                //单据基本信息条件(2016-05-11单据添加你有所有单据的权限,没有单据的免审核权)
                string strWherebill = "and bill.BillNo='" + SqlText(objParameters.BillNumberID) + "'";
                #region 获取各项权限
                //往来单位
                string TypeLimit = D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "B", "0", "bill.BtypeID", objParameters.DbName, "");
                //仓库
                string WhsLimit = D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "K", "0", "bill.WhsID", objParameters.DbName, "");
                //资金
                string FinanceLimit = D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "A", "0", "bill.FinanceID", objParameters.DbName, "");
                //资金账户权限(客户登账)
                string FinanceLimit1 = D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "A", "0", "bill1.FinanceID", objParameters.DbName, "");
                //客户账户权限(客户登账2)
                string FinanceLimit2 = D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "A", "0", "bill2.FinanceID", objParameters.DbName, "");
                #endregion
                // Stays empty when the user has a nonzero AllUserBillLimit value. In that case the
                // first probe below only asks whether the chosen table has any row at all.
                string otherWhere = "";
                //2016-05-11 如果使用了单据权限，则用户必须只能看到相应权限的单据
                if ((SQLDBManger.getDbDapperHelper(objParameters.DbName).ExecuteScalar("SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_='"+SqlText(objParameters.LoginID) + "' AND LimitType='AllUserBillLimit'") ?? "0").ToString()=="0")
                {
                    // Limits the probe to the requested bill number and to the creator whose
                    // TypeID_ belongs to this login.
                    otherWhere += " and bill.BillNo='" + SqlText(objParameters.BillNumberID) + "' and creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID='" + SqlText(objParameters.LoginID) + "') ";
                }
                // Each branch picks the header table and appends only the limit clauses whose
                // aliased column exists for that bill kind. An unmatched BillType leaves TableName
                // empty, the queries below cannot run, and the catch returns code "0".
                if (objParameters.BillType == "BuyOrder")
                {
                    TableName = "PD_PchOrdBill";
                    // Order and trade bills carry both a business unit and a warehouse column, so
                    // both limit clauses apply.
                    strWherebill += TypeLimit + WhsLimit;
                }
                else if (objParameters.BillType == "SaleOrder")
                {
                    TableName = "PD_SellOrdBill";
                    strWherebill += TypeLimit + WhsLimit;
                }
                else if (objParameters.BillType == "Buy")
                {
                    TableName = "PD_PchBill";
                    strWherebill += TypeLimit + WhsLimit;
                }
                else if (objParameters.BillType == "BuyBack")
                {
                    TableName = "PD_PchRetBill";
                    strWherebill += TypeLimit + WhsLimit;
                }
                else if (objParameters.BillType == "Sale")
                {
                    TableName = "PD_SellBill";
                    strWherebill += TypeLimit + WhsLimit;
                }
                else if (objParameters.BillType == "SaleBack")
                {
                    TableName = "PD_SellRetBill";
                    strWherebill += TypeLimit + WhsLimit;
                }
                else if (objParameters.BillType == "SameMove" || objParameters.BillType == "DistinctMove")
                {
                    TableName = "PD_AllotBill";
                    // Transfer bills are checked against the receiving warehouse column InWhsID
                    // rather than bill.WhsID.
                    strWherebill += D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "K", "0", "bill.InWhsID", objParameters.DbName, "");
                }
                else if (objParameters.BillType == "OtherInBill" || objParameters.BillType == "OtherOutBill")
                {
                    TableName = "PD_InOutWhsBill";
                    strWherebill += TypeLimit + WhsLimit;
                }
                else if (objParameters.BillType == "DisassembleBill")
                {
                    TableName = "PD_AssemblyBill";
                    // Assembly bills are also limited by InWhsID only, with no business unit
                    // clause.
                    strWherebill += D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "K", "0", "bill.InWhsID", objParameters.DbName, "");
                }
                else if (objParameters.BillType == "LoseBill" || objParameters.BillType == "OverFlowBill")
                {
                    TableName = "PD_LossSpillBill";
                    // Loss and overflow bills get only the warehouse clause.
                    strWherebill +=WhsLimit;
                }
                else if (objParameters.BillType == "StockCheck")
                {
                    TableName = "PD_StockBill";
                    strWherebill +=  WhsLimit; 
                }
                else if (objParameters.BillType == "CollectionBill" || objParameters.BillType == "PayBill")
                {
                    TableName = "MF_PayRecBill";
                    // The account sits on the detail rows. The join lets the limit clause on
                    // ba.FinanceID see it, and a header with no detail rows still yields one row
                    // with NULL ba columns.
                    TableJoin = "LEFT JOIN  MF_PayRecDetail ba ON ba.BillNo = bill.BillNo";
                    strWherebill +=  D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "A", "0", "ba.FinanceID", objParameters.DbName, ""); 

                }
                else if (objParameters.BillType == "CashBill")
                {
                    TableName = "MF_FeeRecBill";
                    // Joins the fee detail as bill1 and the multi-account rows as bill2, so the
                    // two clauses below can test both account columns.
                    TableJoin = " INNER JOIN MF_FeeRecDetail bill1 ON bill.BillNo = bill1.BillNo \r\n                        LEFT JOIN PD_MulAccounts bill2 ON bill2.BillNo = bill.BillNo AND bill2.BillTypeID = bill.BillTypeID";
                    strWherebill += FinanceLimit1;
                    strWherebill += FinanceLimit2;
                }
                else if (objParameters.BillType == "OtherIncomeBill")
                {
                    TableName = "MF_FeeRecBill";
                    // Same fee tables as CashBill, but without the multi-account join, so only the
                    // bill1 account clause applies.
                    TableJoin = " INNER JOIN MF_FeeRecDetail bill1 ON bill.BillNo = bill1.BillNo";
                    strWherebill +=  FinanceLimit1;
                }
                else if (objParameters.BillType == "MoneyBill")
                {
                    TableName = "MF_FeeRecBill";
                    TableJoin = " INNER JOIN MF_FeeRecDetail bill1 ON bill.BillNo = bill1.BillNo";
                    strWherebill +=  FinanceLimit1;
                }
                else if (objParameters.BillType == "MoveMoneyBill")
                {
                    TableName = "MF_TransferBill";
                    // Transfer bills carry the account on the header, so the clause on
                    // bill.FinanceID is used.
                    strWherebill += FinanceLimit;
                }
                else if (objParameters.BillType == "ReceivableAddBill"
                    || objParameters.BillType == "ReceivableReduceBill"
                    || objParameters.BillType == "PayableAddBill"
                   || objParameters.BillType == "PayableReduceBill")
                {
                    TableName = "MF_ARAPBill";
                    // Receivable and payable adjustments are limited by business unit on the
                    // header and by account on the detail rows.
                    TableJoin = " LEFT JOIN  MF_ARAPDetail ba ON ba.BillNo = bill.BillNo";
                    strWherebill += TypeLimit + D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "A", "0", "ba.FinanceID", objParameters.DbName, "");
                    
                }

                // The first probe uses only otherWhere, the ownership condition. If it finds
                // nothing, the limit clauses are never evaluated.
                string strBaseWhere = string.Format(@"SELECT top 1 bill.* FROM {0} bill {1} WHERE 1=1  {2}", TableName,
                     TableJoin, otherWhere);
                if (SQLDBManger.getDbDapperHelper(objParameters.DbName).QueryToDataTable(strBaseWhere).Rows.Count>0)
                {
                    // The second probe uses strWherebill, the bill number plus the branch's limit
                    // clauses, and does not repeat the creator condition.
                    string strWhere = string.Format(@"SELECT top 1 bill.* FROM {0} bill {1} WHERE 1=1  {2}", TableName,
                     TableJoin, strWherebill);

                    // A row here means the bill passes every limit clause. No row means the user
                    // owns or may see the bill but a base-info limit hides it.
                    if (SQLDBManger.getDbDapperHelper(objParameters.DbName).QueryToDataTable(strWhere).Rows.Count > 0)
                    {
                        backStr.Add("PermissionCode", "AllowToView");
                    }
                    else
                    { backStr.Add("PermissionCode", "CannotViewOfNotBaseInfoLimit"); }
                }
                else
                {
                    // Reached when the ownership probe returns no row, so the limit clauses are
                    // not checked.
                    backStr.Add("PermissionCode", "CannotViewOfOtherBill");
                }
                

               
               
                // Result code "1" marks a completed check whatever the permission outcome.
                // Failures surface only through the code "0" path below.
                return PublicParmBackClass.PhoneBackResult("1", "", backStr);
            }
            catch (System.Exception objError)
            {
                // The full exception text is logged and is also sent back as the message of the
                // error result.
                logError.Error("GetGraspBillBaseInfoPermission" + objError.ToString());
                return PublicParmBackClass.PhoneBackResult("0", objError.ToString(), "[]");
            }
        }


        /// <summary>
        /// 获取单据通知
        /// </summary>
        /// <param name="jsonData"></param>
        public HttpResponseMessage GetOrderCallList(object jsonData)
        {
            // Same JSON round trip as above. Like the filter building that follows, it runs
            // outside the try.
            var objParameters = JsonConvert.DeserializeObject<GetOrderCallListModel>(JsonConvert.SerializeObject(jsonData).Trim().ToString());
            // Accumulates AND clauses that are inserted into the inner query at placeholder {0}.
            string strWhere = "";
            //2017-04-07  如果单据控制权限未设置，则只能查看自己的单据
            string strWhereRes = string.Format(@"SELECT * FROM dbo.MdD9_UserLimit WHERE LimitType='AllUserBillLimit' AND TypeID_='"+SqlText(objParameters.LoginID)+"' AND  LimitValue=1", objParameters.LoginID);
            // The creator restriction applies only when no AllUserBillLimit row has LimitValue=1
            // and a LoginID is supplied. With an empty LoginID, no ownership filter is added.
            if (SQLDBManger.getDbDapperHelper(objParameters.DbName).QueryToDataTable(strWhereRes).Rows.Count == 0 && !string.IsNullOrEmpty(objParameters.LoginID))
            {
                strWhere += " AND bill.Creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID='" + SqlText(objParameters.LoginID) + "')";
            }
            if (!string.IsNullOrEmpty(objParameters.BeginDate) && !string.IsNullOrEmpty(objParameters.EndDate))
            {
                // DATEDIFF in days ignores the time of day. For example, begin 2 and end 5 of a
                // month keep bills dated from the 2nd through the 5th inclusive. The filter is
                // applied only when both ends are given.
                strWhere += " AND DATEDIFF(dd, '" + SqlText(objParameters.BeginDate) + "',bill.BillDate)>=0 and DATEDIFF(dd,'" + SqlText(objParameters.EndDate) + "',bill.BillDate)<=0 ";
            }
            if (!string.IsNullOrEmpty(objParameters.JHBeginDate) && !string.IsNullOrEmpty(objParameters.JHEndDate))
            {
                // The same inclusive day range is applied to DlvDate, and only when both ends are
                // present.
                strWhere += " AND DATEDIFF(dd, '" + SqlText(objParameters.JHBeginDate) + "',DlvDate)>=0 and DATEDIFF(dd,'" + SqlText(objParameters.JHEndDate) + "',DlvDate)<=0 ";
            }
            if (!string.IsNullOrEmpty(objParameters.BTypeID))
            {
                strWhere += " AND bb.BTypeID='" + SqlText(objParameters.BTypeID) + "' ";
            }
            if (!string.IsNullOrEmpty(objParameters.DTypeID))
            {
                strWhere += " AND bd.DeptID='" + SqlText(objParameters.DTypeID) + "'";
            }
            if (!string.IsNullOrEmpty(objParameters.ETypeID))
            {
                // A value containing "0000" is matched against BD_Dept.Path, and every employee of
                // that department is accepted. Any other value must equal the handler's ElyID.
                if (objParameters.ETypeID.Contains("0000"))
                {
                    strWhere += " AND be.ElyID IN (SELECT ElyID FROM dbo.BD_Employee WHERE DeptId=(SELECT DeptID FROM dbo.BD_Dept WHERE  Path='" + SqlText(objParameters.ETypeID) + "'))";
                }
                else
                {
                    strWhere += " AND be.ElyID='" + SqlText(objParameters.ETypeID) + "' ";
                }
            }
            if (!string.IsNullOrEmpty(objParameters.BillCode))
            {
                strWhere += " AND BillCode LIKE '%" + SqlText(objParameters.BillCode) + "%' ";
            }
            if (!string.IsNullOrEmpty(objParameters.BTypeCondition))
            {
                // One search text is matched as a substring of the unit's code, name or Spell
                // column.
                strWhere += " AND (bb.BTypeCode LIKE '%" + SqlText(objParameters.BTypeCondition) + "%' OR bb.BTypeName LIKE '%" + SqlText(objParameters.BTypeCondition) + "%' OR  bb.Spell LIKE '%" + SqlText(objParameters.BTypeCondition) + "%' )";
            }
            if (!string.IsNullOrEmpty(objParameters.Comment))
            {
                strWhere += " AND Summary like '%" + SqlText(objParameters.Comment) + "%'";
            }
            // The type code, the bill status argument and the table below are set only for the
            // four branches. Any other BillType leaves them empty or zero, the statement cannot
            // run, and the catch returns code "0".
            string TableName = "";
            string BillType = "";
            int Xh = 0;
            if (objParameters.BillType == "SaleOrder")
            {
                BillType = "200";
                Xh = 2;
                TableName = "PD_SellOrdBill";
                // The newline ends the SQL line comment, so clauses appended afterwards are not
                // commented out.
                strWhere += " AND StopTag=0 --未终止\n";
                if (!string.IsNullOrEmpty(objParameters.PTypeID))
                {
                    // Keeps only orders that have a detail line for the given goods ID.
                    strWhere += " AND bill.BillNo IN ( SELECT BillNo FROM PD_SellOrdDetail WHERE GoodsID='" + SqlText(objParameters.PTypeID) + "')";
                }
            }
            else if (objParameters.BillType == "Sale")
            {
                BillType = "201";
                Xh = 2;
                TableName = "PD_SellBill";
                if (!string.IsNullOrEmpty(objParameters.PTypeID))
                {
                    strWhere += " AND bill.BillNo IN ( SELECT BillNo FROM PD_SellDetail WHERE GoodsID='" + SqlText(objParameters.PTypeID) + "')";
                }
            }
            else if (objParameters.BillType == "BuyOrder")
            {
                BillType = "100";
                Xh = 1;
                TableName = "PD_PchOrdBill";
                // The newline serves the same purpose as in the sales-order branch, keeping later
                // clauses outside the line comment.
                strWhere += " AND StopTag=0 --未终止\n";
                if (!string.IsNullOrEmpty(objParameters.PTypeID))
                {
                    strWhere += " AND bill.BillNo IN ( SELECT BillNo FROM PD_PchOrdDetail WHERE GoodsID='" + SqlText(objParameters.PTypeID) + "')";
                }
            }
            else if (objParameters.BillType == "Buy")
            {
                BillType = "101";
                Xh = 1;
                TableName = "PD_PchBill";
                if (!string.IsNullOrEmpty(objParameters.PTypeID))
                {
                    strWhere += " AND bill.BillNo IN ( SELECT BillNo FROM PD_PchDetail WHERE GoodsID='" + SqlText(objParameters.PTypeID) + "')";
                }
            }
            try
            {
                string strSql = string.Empty;
                DataTable objSrcTable = new DataTable();
                // Row numbers follow BillNo order, and the outer ORDER BY BillDate only sorts
                // within the chosen page. The NBM join has no bill column in its condition, so
                // every bill row pairs with each name row for that type. The limit clauses sit
                // inside the subquery so they are applied before paging.
                strSql = string.Format(@"SELECT * FROM ( SELECT ROW_NUMBER() OVER (ORDER BY bill.BillNo) AS Row,
                                      bill.BillNo AS BillID,--单据ID
                                      NBM.BillType AS BillType,--管家婆单据类型，固定枚举
                                      NBM.BillName AS BillName,--管家婆单据类型，固定枚举
                                      bill.BillDate,--单据日期
                                      DlvDate AS ArriveDate,--交货日期
                                      BillCode,--单据编号
                                      bb.BTypeID AS BTypeID,--客户ID
                                      bb.BTypeCode AS BTypeCode,--往来单位编号
                                      bb.BTypeName AS BTypeName,--客户名称
                                      bk.WhsID AS KTypeID,--仓库ID
                                      bk.WhsNO AS KTypeCode,--仓库编号
                                      bk.WhsName AS KTypeName,--仓库名称
                                      bd.Path AS DTypeID,--部门ID 这里比较特殊不用ID只能用00001这样的格式
                                      bd.DeptCode AS DTypeCode,--部门编号
                                      bd.DeptName AS DTypeName,--部门名称
                                      be.ElyID AS ETypeID,--经手人ID
                                      be.ElyCode AS ETypeCode,--经手人编号
                                      be.ElyName AS ETypeName,--经手人名称
                                      Creator AS UserName,--制单人名称
                                      BillQty AS BillQty,--单据数量（默认值：0）
                                      bill.Total AS BillTotal,--单据金额（默认值：0）
                                      '' AS ATypeCode,--收款账户编号
                                      '' AS ATypeName,--收款账户名称
                                      '' AS ATypeTotal,--收款金额（默认值：0）
                                      bill.Stt AS IsOver,--订单完成状态：0未完成，1已完成
                                      Description Explain,--单据附加说明
                                      Summary AS Comment,--单据备注
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15
                                      FROM dbo." + TableName + @" bill
					  LEFT JOIN  MdD9_BillName NBM ON  NBM.BillType='" + SqlText(objParameters.BillType) + @"'
                                      LEFT JOIN dbo.BD_Employee be ON be.ElyID = bill.ElyID --职员表
                                      LEFT JOIN dbo.BD_Dept bd ON bd.DeptID = bill.DeptID --部门表
                                      LEFT JOIN dbo.BD_Btype bb ON bb.BTypeID = bill.BTypeID--往来单位表
                                      LEFT JOIN dbo.BD_Whs bk ON bk.WhsID = bill.WhsID  
                                      LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = bill.BillNo AND sbd.BillType =" + BillType + @"
                                      where  1=1  and  IsDraft=0  --已生效

                                      AND  dbo.UF_PD_GetBillStt(bill.BillNo," + Xh.ToString() + @")!=2  --未完成
                                      {0}
                                       " + D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "B", "0", "bb.BtypeID", objParameters.DbName, "") + @"
                                       " + D9PhoneSystemClass.GetUserLimit(objParameters.LoginID, "K", "0", "bk.WhsID", objParameters.DbName, "") +
                                      @") --仓库表
                                      a WHERE Row BETWEEN {1} AND {2}  ORDER BY BillDate DESC",
                             strWhere,
                             int.Parse(objParameters.CountNub) == 1 ? (int.Parse(objParameters.CountNub) - 1) * PageSize : (int.Parse(objParameters.CountNub) - 1) * PageSize + 1,
                             PageSize * int.Parse(objParameters.CountNub));

                // Only the first result set of the returned DataSet is used.
                objSrcTable = SQLDBManger.getDbDapperHelper(objParameters.DbName).QueryToDataSet(strSql).Tables[0];

                // An empty page still returns code "1" with an empty table.
                return PublicParmBackClass.PhoneBackResult("1", " ", objSrcTable);

            }
            catch (Exception objError)
            {
                // Failures are logged and returned with code "0", the exception text and an empty
                // JSON array literal.
                logError.Error("GetOrderCallList" + objError.ToString());
                return PublicParmBackClass.PhoneBackResult("0", objError.ToString(), "[]");
            }


        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(object value)
        {
            // Doubles each single quote, so a'b becomes a''b inside a quoted literal. Null stays
            // null, and when concatenated it adds no text.
            return value == null ? null : value.ToString().Replace("'", "''");
        }

    }
}
