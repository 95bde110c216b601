/*
 * Builds and runs the SQL that returns the header row of one bill for the phone bill view,
 * choosing the query by the request's bill type and business mode. The request JSON is parsed into
 * a parameter model. The bill type picks a source table and a filter on the SS_BillIndexDefined
 * user-field join, and the business mode picks between the draft, posted and audit header queries
 * and the purchase or sale order query. For several bill types a first query gathers multi-account
 * payment rows, whose joined strings are spliced into the header query. The header query runs on
 * the database named in the request, with the bill number bound as @BillNumberID, and its table
 * goes to PublicParmBackClass.PhoneBackResult.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// 手机端报表数据读取模块
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// 单据查看 获取单据表头数据信息！
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetBillReportOfBillHead(dynamic jsonData)
        {
            // Collects the single header query built by whichever branch below matches. If no
            // branch matches the bill type and business mode, it stays empty when it reaches the
            // final query call.
            StringBuilder sqlStr = new StringBuilder();

            // The dynamic payload is turned back into its JSON text, trimmed, and deserialized
            // into the typed model, so every later test reads BillType, IsBusiness, BillNumberID
            // and DbName from this object rather than from the dynamic value.
            GetBillReportOfBillHeadRootObject parModel = JsonConvert.DeserializeObject<GetBillReportOfBillHeadRootObject>(jsonData.ToString().Trim());

            // Trimmed once here and bound as @BillNumberID in both the multi-account query and the
            // header query. A missing BillNumberID makes Trim throw a NullReferenceException
            // before any SQL runs.
            string billNo = parModel.BillNumberID.Trim();


            // Default table name for bill types the chain below does not map. The branches for
            // LoseBill, OtherInBill, OtherIncomeBill, SameMove and the cash bills name their table
            // directly in their SQL. The order branch either replaces this value or uses whatever
            // the chain left.
            string tableName = "MoveBill";
            // Extra ON condition for the SS_BillIndexDefined join, so the user fields come from
            // the row of the matching bill type. It stays empty for unmapped types such as
            // LoseBill or OtherInBill, which leaves that join matched on BillNo alone.
            string sBillTypeNo = string.Empty;
            // Buy and BuyBack are tested with separate ifs. The else-if chain starts at Sale, so a
            // Buy or BuyBack value fails every later test and keeps the settings made here.
            if (parModel.BillType == "Buy")
            {
                tableName = "PD_PchBill";
                sBillTypeNo = " AND sbd.BillType IN ('101') ";
            }
            if (parModel.BillType == "BuyBack")
            {
                tableName = "PD_PchRetBill";
                sBillTypeNo = " AND sbd.BillType IN ('102') ";
            }
            // Each type in this chain maps to one table and to one or two numeric type codes. For
            // example, Sale gives PD_SellBill with BillType '201'.
            if (parModel.BillType == "Sale")
            {
                tableName = "PD_SellBill";
                sBillTypeNo = " AND sbd.BillType IN ('201') ";
            }
            else if (parModel.BillType == "SaleBack")
            {
                tableName = "PD_SellRetBill";
                sBillTypeNo = " AND sbd.BillType IN ('202') ";
            }
            else if (parModel.BillType == "OtherOutBill")
            {
                tableName = "PD_InOutWhsBill";
                sBillTypeNo = " AND sbd.BillType IN ('304') ";
            }
            else if (parModel.BillType == "SameMove")
            {
                tableName = "PD_AllotBill";
                sBillTypeNo = " AND sbd.BillType IN ('301') ";
            }
            else if (parModel.BillType == "PayBill" || parModel.BillType == "CollectionBill")
            {
                tableName = "MF_PayRecBill";
                sBillTypeNo = " AND sbd.BillType IN ('401','402') ";
            }
            else if (parModel.BillType == "CashBill" || parModel.BillType == "MoneyBill")
            {
                tableName = "MF_FeeRecBill";
                sBillTypeNo = " AND sbd.BillType IN ('403','404') ";
            }

            // Enters the header-query path for drafts ('Wooldraft'), posted bills ('Woolprocess'),
            // and audit views of every type except SaleOrder and BuyOrder. An AuditBill request
            // for those two order types fails this test and is handled by the order branch further
            // down.
            if ((parModel.IsBusiness == "AuditBill" && parModel.BillType != "SaleOrder" && parModel.BillType != "BuyOrder") || //审核销售、采购单据
            parModel.IsBusiness == "Wooldraft" || parModel.IsBusiness == "Woolprocess") //1-草稿;//2-流水

            {
                // These three hold comma-joined account IDs, account names and amounts from
                // PD_MulAccounts. They stay empty unless the bill type below has multi-account
                // rows.
                string finIDS = string.Empty;
                string amounts = string.Empty;
                string finNames = string.Empty;
                // Holds the extra WHERE condition on the draft flag. It is assigned on every path
                // through this block before any query template uses it.
                string isDarstWhere;
                // Only these types can carry multi-account payment rows. The joined strings fill
                // the payment-account columns of the Buy, BuyBack, Sale, SaleBack and cash-bill
                // queries.
                if (parModel.BillType == "Buy" || parModel.BillType == "BuyBack" || //采购与采购退货
                parModel.BillType == "Sale" || parModel.BillType == "SaleBack" || //销售与销售退货
                parModel.BillType == "CashBill" ||//收款单
                parModel.BillType == "MoneyBill" || //付款单
                parModel.BillType == "OtherIncomeBill") //其他收入单
                {
                    // Numeric type code used as BillTypeID in PD_MulAccounts. Every type admitted
                    // by the test above sets it, and OtherIncomeBill gets 405, a code the first
                    // chain never assigns.
                    string sBillType = string.Empty;
                    if (parModel.BillType == "Buy")
                    {
                        sBillType = "101";
                    }
                    if (parModel.BillType == "BuyBack")
                    {
                        sBillType = "102";
                    }
                    if (parModel.BillType == "Sale")
                    {
                        sBillType = "201";
                    }
                    else if (parModel.BillType == "SaleBack")
                    {
                        sBillType = "202";
                    }
                    else if (parModel.BillType == "CashBill")
                    {
                        sBillType = "403";
                    }
                    else if (parModel.BillType == "MoneyBill")
                    {
                        sBillType = "404";
                    }
                    else if (parModel.BillType == "OtherIncomeBill")
                    {
                        sBillType = "405";
                    }

                    // The type code is written into the SQL as a number literal, while the bill
                    // number stays a bound parameter. Each row joins an account in BD_Finance to
                    // its total for this bill.
                    string sql = string.Format(@" SELECT ms.FinanceID,f.FinanceName,ms.Total FROM PD_MulAccounts ms ,dbo.BD_Finance f 
                                                  WHERE ms.FinanceID=f.FinanceID and BillTypeID = {0} and BillNo = @BillNumberID ", sBillType);
                    // Runs against the database named by DbName in the request, the same one the
                    // header query uses later.
                    DataTable dtFin = DBManager.SQLDBManger.getDbDapperHelper(parModel.DbName).QueryToDataTable(sql, new { BillNumberID = billNo });
                    // With no rows the three strings stay empty. The Buy and Sale templates treat
                    // an empty string as the signal to fall back to the bill's own FinanceID,
                    // account name and PayRecTotal.
                    if (dtFin.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtFin.Rows.Count; i++)
                        {
                            // Single quotes are doubled because each joined string is later placed
                            // inside a single-quoted SQL literal. For example, rows (3, Cash, 100)
                            // and (7, Bank, 50) build "3,", "Cash," and "100," into "3,7,",
                            // "Cash,Bank," and "100,50,".
                            finIDS = finIDS + dtFin.Rows[i]["FinanceID"].ToString().Replace("'", "''") + ",";

                            finNames = finNames + dtFin.Rows[i]["FinanceName"].ToString().Replace("'", "''") + ",";

                            amounts = amounts + dtFin.Rows[i]["Total"].ToString().Replace("'", "''") + ",";
                        }
                        // Drops the trailing comma, so the two-row example ends as "3,7",
                        // "Cash,Bank" and "100,50".
                        finIDS = finIDS.TrimEnd(',');
                        amounts = amounts.TrimEnd(',');
                        finNames = finNames.TrimEnd(',');
                    }
                }
                // Drafts ('Wooldraft') read only rows with IsDraft='1', which is the default set
                // here.
                isDarstWhere = " AND a.IsDraft='1' ";

                // Posted bills ('Woolprocess') read only rows with IsDraft='0'.
                if (parModel.IsBusiness == "Woolprocess")
                {
                    isDarstWhere = " AND a.IsDraft='0' ";
                }
                else if (parModel.IsBusiness == "AuditBill")
                {
                    isDarstWhere = string.Empty;//不区分草稿与否！
                }

                // Purchase and purchase-return headers share one template. Only tableName and
                // sBillTypeNo tell PD_PchBill from PD_PchRetBill.
                if (parModel.BillType == "Buy" || parModel.BillType == "BuyBack")
                {

                    // Placeholders: {0} bill type echoed back, {1} table, {2} draft filter,
                    // {3}-{5} joined account IDs, names and amounts, {6} user-field type filter.
                    // AccountState is 2 for a posted bill (IsDraft=0) and 1 otherwise. OrderOver
                    // is 1 only when Stt=2. AuditDetailState maps status 0, 1, 3 and 4 to English
                    // tokens, maps 5 to a Chinese label, and maps any other value to AuditNoPass.
                    // BillTotal is total minus Privilege.
                    sqlStr.AppendFormat(@"select a.BillNo BillID,'{0}' AS BillType,ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,convert(varchar(10),DlvDate,120)  ToDate,
                                            a.BTypeID as BTypeID_, isnull(c.BTypeName,'') AS BTypeName,a.WhsID AS KTypeID_,isnull(s2.WhsName,'') AS KTypeName, '' KTypeID2_,''  KTypeName2,
                                            e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(f.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                            case when '{3}'='' then CAST( a.FinanceID AS NVARCHAR(10)) else '{3}' end AS PayATypeID_,
                                            case when '{4}'='' then fi.FinanceName else  '{4}' end  AS PayMoneyAccount,
                                            case when '{5}'='' then CAST( a.PayRecTotal AS NVARCHAR(100)) else '{5}' end AS ReTotal,
                                            a.BillQty as SumQty,a.total as SumTotal ,
                                            a.Privilege AS FreeTotal,a.total-a.Privilege as BillTotal,0 AS PassTotal, CASE WHEN a.Stt=2 THEN 1 ELSE 0 end AS OrderOver,
                                            a.Summary AS Comment,ISNULL(a.Description,'') AS Explain,
                                            case when a.IsDraft=0 then 2 else 1 end AccountState,
                                            CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15

                                             from {1} a   
                                             left join BD_Whs S2 on a.WhsID=S2.WhsID 
                                             LEFT JOIN BD_Employee E2 ON E2.ElyID=A.Creator  
                                             left join BD_Dept e on a.DeptID=e.DeptID 
                                             left join BD_Btype c on a.BtypeID=c.BtypeID 
                                             left join BD_Employee f on f.ElyID=a.ElyID  
                                             left join BD_Finance fi on fi.FinanceID=a.FinanceID
                                             LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {6}
                                             where a.BillNo in(@BillNumberID) {2}  
                                            ", parModel.BillType, tableName, isDarstWhere, finIDS, finNames, amounts, sBillTypeNo);
                }
                else if (parModel.BillType == "Sale")
                {
                    // Same columns as the purchase template, plus BeforeArApTotal and ArApTotal.
                    // ArApTotal adds the unpaid part of this bill to the balance before it, with
                    // nulls read as 0. For example, before 500, total 1000, privilege 50 and paid
                    // 300 give 500 + 650 = 1150.
                    sqlStr.AppendFormat(@"select a.BillNo BillID,'{0}' AS BillType,ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,convert(varchar(10),DlvDate,120)  ToDate,
                                            a.BTypeID as BTypeID_, isnull(c.BTypeName,'') AS BTypeName,a.WhsID AS KTypeID_,isnull(s2.WhsName,'') AS KTypeName, '' KTypeID2_,''  KTypeName2,
                                            e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(f.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                            case when '{3}'='' then CAST( a.FinanceID AS NVARCHAR(10)) else '{3}' end AS PayATypeID_,
                                            case when '{4}'='' then fi.FinanceName else  '{4}' end  AS PayMoneyAccount,
                                            case when '{5}'='' then CAST( a.PayRecTotal AS NVARCHAR(100)) else '{5}' end AS ReTotal,
                                            a.BillQty as SumQty,a.total as SumTotal ,
                                            a.Privilege AS FreeTotal,a.total-a.Privilege as BillTotal,0 AS PassTotal, CASE WHEN a.Stt=2 THEN 1 ELSE 0 end AS OrderOver,
                                            a.Summary AS Comment,ISNULL(a.Description,'') AS Explain,
                                            case when a.IsDraft=0 then 2 else 1 end AccountState,
                                            CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15,
                                            a.BeforeARTotal as BeforeArApTotal,
											ISNULL(a.BeforeARTotal,0)+(ISNULL(a.total,0)-ISNULL(a.Privilege,0)-ISNULL(a.PayRecTotal,0)) AS ArApTotal
                                             from {1} a   
                                             left join BD_Whs S2 on a.WhsID=S2.WhsID 
                                             LEFT JOIN BD_Employee E2 ON E2.ElyID=A.Creator  
                                             left join BD_Dept e on a.DeptID=e.DeptID 
                                             left join BD_Btype c on a.BtypeID=c.BtypeID 
                                             left join BD_Employee f on f.ElyID=a.ElyID  
                                             left join BD_Finance fi on fi.FinanceID=a.FinanceID
                                             LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {6}

                                             where a.BillNo in(@BillNumberID) {2}  
                                            ", parModel.BillType, tableName, isDarstWhere, finIDS, finNames, amounts, sBillTypeNo);
                }
                else if (parModel.BillType == "SaleBack")
                {
                    // Identical to the sale template except that ArApTotal subtracts the unpaid
                    // part of the return. With the same figures, 500 - (1000 - 50 - 300) = -150.
                    sqlStr.AppendFormat(@"select a.BillNo BillID,'{0}' AS BillType,ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,convert(varchar(10),DlvDate,120)  ToDate,
                                            a.BTypeID as BTypeID_, isnull(c.BTypeName,'') AS BTypeName,a.WhsID AS KTypeID_,isnull(s2.WhsName,'') AS KTypeName, '' KTypeID2_,''  KTypeName2,
                                            e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(f.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                            case when '{3}'='' then CAST( a.FinanceID AS NVARCHAR(10)) else '{3}' end AS PayATypeID_,
                                            case when '{4}'='' then fi.FinanceName else  '{4}' end  AS PayMoneyAccount,
                                            case when '{5}'='' then CAST( a.PayRecTotal AS NVARCHAR(100)) else '{5}' end AS ReTotal,
                                            a.BillQty as SumQty,a.total as SumTotal ,
                                            a.Privilege AS FreeTotal,a.total-a.Privilege as BillTotal,0 AS PassTotal, CASE WHEN a.Stt=2 THEN 1 ELSE 0 end AS OrderOver,
                                            a.Summary AS Comment,ISNULL(a.Description,'') AS Explain,
                                            case when a.IsDraft=0 then 2 else 1 end AccountState,
                                            CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15,
                                            a.BeforeARTotal as BeforeArApTotal,
											ISNULL(a.BeforeARTotal,0)-(ISNULL(a.total,0)-ISNULL(a.Privilege,0)-ISNULL(a.PayRecTotal,0)) AS ArApTotal
                                             from {1} a   
                                             left join BD_Whs S2 on a.WhsID=S2.WhsID 
                                             LEFT JOIN BD_Employee E2 ON E2.ElyID=A.Creator  
                                             left join BD_Dept e on a.DeptID=e.DeptID 
                                             left join BD_Btype c on a.BtypeID=c.BtypeID 
                                             left join BD_Employee f on f.ElyID=a.ElyID  
                                             left join BD_Finance fi on fi.FinanceID=a.FinanceID
                                             LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {6}

                                             where a.BillNo in(@BillNumberID) {2}  
                                            ", parModel.BillType, tableName, isDarstWhere, finIDS, finNames, amounts, sBillTypeNo);
                }//其他出库
                else if (parModel.BillType == "OtherOutBill" || parModel.BillType == "OtherInBill")
                {
                    // Also serves OtherInBill, which the first chain leaves unmapped, so that
                    // type's user-field join has no type filter. BillType is derived from
                    // BillTypeID, 304 or 303, and is NULL for any other code. Payment, discount
                    // and order columns are returned as fixed empty or zero values. Placeholders:
                    // {0} draft filter, {1} user-field type filter.
                    sqlStr.AppendFormat(@" select a.BillNo BillID, CASE WHEN  a.BillTypeID='304'THEN 'OtherOutBill' WHEN a.BillTypeID='303' THEN 'OtherInBill'  END AS BillType,
                                        ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,''  ToDate,
                                        a.BTypeID as BTypeID_, isnull(c.BTypeName,'') AS BTypeName,a.WhsID AS KTypeID_,isnull(s2.WhsName,'') AS KTypeName, '' KTypeID2_,''  KTypeName2,
                                        e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(f.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                        '' AS PayATypeID_, ''  AS PayMoneyAccount,'' AS ReTotal,a.BillQty as SumQty,a.total as SumTotal ,
                                        '0' AS FreeTotal,a.total as BillTotal,0 AS PassTotal, '' AS OrderOver,
                                        a.Summary AS Comment,ISNULL(a.Description,'') AS  Explain,
                                            case when a.IsDraft=0 then 2 else 1 end AccountState,
                                            CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15
                                         from PD_InOutWhsBill a 
                                         left join BD_Whs S2 on a.WhsID=S2.WhsID 
                                         LEFT JOIN BD_Employee E2 ON E2.ElyID=A.Creator  
                                         left join BD_Dept e on a.DeptID=e.DeptID 
                                         left join BD_Btype c on a.BtypeID=c.BtypeID 
                                         left join BD_Employee f on f.ElyID=a.ElyID  
                                         LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {1}
                                         where  a.BillNo in(@BillNumberID) {0} ", isDarstWhere, sBillTypeNo);
                }//同价调拨
                else if (parModel.BillType == "SameMove")
                {
                    // A transfer has two warehouses. The outgoing one fills KTypeID2_ and
                    // KTypeName2, and the incoming one fills KTypeID_ and KTypeName, using two
                    // separate BD_Whs joins. There is no business partner, so the BTypeID_ and
                    // BTypeName columns are empty strings.
                    sqlStr.AppendFormat(@" select a.BillNo BillID,'SameMove' AS BillType,ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,''  ToDate,
                                    '' as BTypeID_, '' AS BTypeName,a.OutWhsID AS KTypeID2_,isnull(s2.WhsName,'') AS KTypeName2, a.InWhsID as KTypeID_,isnull(s1.WhsName,'')  KTypeName,
                                    e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(f.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                    '' AS PayATypeID_, ''  AS PayMoneyAccount,'' AS ReTotal,a.BillQty as SumQty,a.total as SumTotal ,
                                    '0' AS FreeTotal,a.total as BillTotal,0 AS PassTotal, '' AS OrderOver,
                                    a.Summary AS Comment,ISNULL(a.Description,'') AS  Explain,
                                            case when a.IsDraft=0 then 2 else 1 end AccountState,
                                            CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15
                                    from PD_AllotBill a 
                                     left join BD_Whs S1 on a.InWhsID=S1.WhsID 
                                     left join BD_Whs S2 on a.OutWhsID=S2.WhsID 
                                     LEFT JOIN BD_Employee E2 ON E2.ElyID=A.Creator  
                                     left join BD_Dept e on a.DeptID=e.DeptID 
                                     left join BD_Employee f on f.ElyID=a.ElyID  
                                     LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {1}
                                     where  a.BillNo in(@BillNumberID) {0}  ", isDarstWhere, sBillTypeNo);
                }
                else if (parModel.BillType == "LoseBill" || parModel.BillType == "OverFlowBill")
                {
                    // Loss and overflow bills share PD_LossSpillBill and take their BillType text
                    // from MdD9_BillName. That join is an inner join, so a bill whose BillTypeID
                    // has no MdD9_BillName row returns no header. sBillTypeNo is empty for these
                    // types.
                    sqlStr.AppendFormat(@" 
                                    select a.BillNo BillID,bn.BillType AS BillType,ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,''  ToDate,
                                    '' as BTypeID_, '' AS BTypeName,'' AS KTypeID2_,'' AS KTypeName2, a.WhsID as KTypeID_,isnull(s1.WhsName,'')  KTypeName,
                                    e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(f.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                    '' AS PayATypeID_, ''  AS PayMoneyAccount,'' AS ReTotal,a.BillQty as SumQty,a.total as SumTotal ,
                                    '0' AS FreeTotal,a.total as BillTotal,0 AS PassTotal, '' AS OrderOver,
                                    a.Summary AS Comment,ISNULL(a.Description,'') AS  Explain,
                                            case when a.IsDraft=0 then 2 else 1 end AccountState,
                                            CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15
                                    from PD_LossSpillBill a                                     
									JOIN MdD9_BillName bn ON a.BillTypeID=bn.BillTypeID
                                    left join BD_Whs S1 on a.WhsID=S1.WhsID 
                                    LEFT JOIN BD_Employee E2 ON E2.ElyID=A.Creator  
                                    left join BD_Dept e on a.DeptID=e.DeptID 
                                    left join BD_Employee f on f.ElyID=a.ElyID
                                    LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {1}
                                    where  a.BillNo in(@BillNumberID) {0}", isDarstWhere, sBillTypeNo);
                }//付款单
                else if (parModel.BillType == "PayBill" || parModel.BillType == "CollectionBill")
                {
                    // Payment and collection bills echo the requested type name as BillType, and
                    // return BPTotal as YSYFATypeTotal. The payment-account columns are empty
                    // strings here. Placeholders: {0} draft filter, {1} bill type, {2} user-field
                    // type filter.
                    sqlStr.AppendFormat(@" select a.BillNo BillID,'{1}' AS BillType,ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,''  ToDate,
                                        a.BTypeID as BTypeID_, isnull(c.BTypeName,'') AS BTypeName,'' AS KTypeID_,'' AS KTypeName, '' KTypeID2_,''  KTypeName2,
                                        e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(f.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                        '' AS PayATypeID_, ''  AS PayMoneyAccount,'' AS ReTotal,'' as SumQty,a.total as SumTotal ,
                                        Privilege AS FreeTotal,a.total-a.Privilege as BillTotal,0 AS PassTotal, '' AS OrderOver,
                                        a.Summary AS Comment,ISNULL(a.Description,'') AS  Explain,
                                            case when a.IsDraft=0 then 2 else 1 end AccountState,
                                            CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState, a.BPTotal AS YSYFATypeTotal,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15
                                        from MF_PayRecBill a
                                     LEFT JOIN BD_Employee E2 ON E2.ElyID=A.Creator  
                                     left join BD_Dept e on a.DeptID=e.DeptID 
                                     left join BD_Btype c on a.BtypeID=c.BtypeID 
                                     left join BD_Employee f on f.ElyID=a.ElyID  
                                     LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {2}
                                     where  a.BillNo in(@BillNumberID) {0} ", isDarstWhere, parModel.BillType, sBillTypeNo);
                }//收款单、现金付款单、现金收款单、其他收入单
                else if (parModel.BillType == "CashBill" || parModel.BillType == "MoneyBill" || parModel.BillType == "OtherIncomeBill")
                {
                    // The joined multi-account strings go straight into PayATypeID_,
                    // PayMoneyAccount and ReTotal with no fallback, so these columns are empty
                    // when the bill has no PD_MulAccounts rows. For OtherIncomeBill the user-field
                    // filter ({5}) is empty because the first chain does not map that type.
                    sqlStr.AppendFormat(@"select a.BillNo BillID,'{1}' AS BillType,ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,''  ToDate,
                                        a.BTypeID as BTypeID_, isnull(c.BTypeName,'') AS BTypeName,'' AS KTypeID_,'' AS KTypeName, '' KTypeID2_,''  KTypeName2,
                                        e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(f.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                        '{2}' AS PayATypeID_, '{3}'  AS PayMoneyAccount,'{4}' AS ReTotal,'' as SumQty,a.total as SumTotal ,
                                        '0' AS FreeTotal,a.total as BillTotal,0 AS PassTotal, '' AS OrderOver,
                                        a.Summary AS Comment,ISNULL(a.Description,'') AS  Explain,
                                            case when a.IsDraft=0 then 2 else 1 end AccountState,
                                            CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15
                                        from MF_FeeRecBill a 
                                     LEFT JOIN BD_Employee E2 ON E2.ElyID=A.Creator  
                                     left join BD_Dept e on a.DeptID=e.DeptID 
                                     left join BD_Btype c on a.BtypeID=c.BtypeID 
                                     left join BD_Employee f on f.ElyID=a.ElyID 
                                     LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {5}
                                     where  a.BillNo in(@BillNumberID) {0} ", isDarstWhere, parModel.BillType, finIDS, finNames, amounts, sBillTypeNo);
                }

            }
            //判断为订货和销售订单
            else if (parModel.IsBusiness == "Woolorder" || parModel.IsBusiness == "AuditBill")
            {
                // Order-type code passed as the second argument of dbo.UF_PD_GetBillStt: 2 for
                // sale orders, 1 for purchase orders and for any other type that reaches this
                // branch.
                string order = "1";
                // Only SaleOrder and BuyOrder replace the table and the user-field filter. Any
                // other type reaching this branch through 'Woolorder' keeps the values from the
                // first chain, and its detail table resolves to PD_PchOrdDetail.
                if (parModel.BillType == "SaleOrder")
                {
                    order = "2";
                    tableName = "PD_SellOrdBill";
                    sBillTypeNo = "AND sbd.BillType IN ('200')";
                }
                else if (parModel.BillType == "BuyOrder")
                {
                    order = "1";
                    tableName = "PD_PchOrdBill";
                    sBillTypeNo = "AND sbd.BillType IN ('100')";
                }
                // The order code is concatenated into the format string itself, so it is not a
                // placeholder. Placeholders: {0} order table, {1} bill type with doubled quotes,
                // {2} detail table whose ComTotal sum gives PassTotal (0 when there are no detail
                // rows), {3} user-field filter. OrderState is 2 when the function returns '2'
                // (fully referenced), 3 when stoptag=1, and 1 otherwise. OrderUsed is 0 only for
                // '0'. OrderEffectiveState is 1 for a non-draft order, and AccountState is fixed
                // at 3. BeforeArApTotal is the partner's summed QmAR minus QmAP in BD_ARAP, and
                // ArApTotal adds a.Total to it.
                sqlStr.AppendFormat(@"select a.BillNo BillID,'{1}' AS BillType,ISNULL(a.BillCode,'') AS BillCode, CONVERT(varchar(10),a.BillDate,121) AS BillDate,convert(varchar(10),DlvDate,120)  ToDate,
                                        a.BTypeID as BTypeID_, isnull(c.BTypeName,'') AS BTypeName,a.WhsID AS KTypeID_,isnull(d.WhsName,'') AS KTypeName, '' KTypeID2_,''  KTypeName2,
                                        e.Path as DTypeID_,e.DeptName AS DTypeName, a.ElyID ETypeID_, isnull(b.ElyName,'') AS ETypeName, a.Creator AS CheckID,E2.ElyName AS CheckName, 
                                        '' AS PayATypeID_, ''  AS PayMoneyAccount,'' AS ReTotal,a.BillQty as SumQty,a.total as SumTotal ,
                                        '0' AS FreeTotal,a.total as BillTotal,ISNULL(Ob.PassTotal,0) AS PassTotal,
                                        a.Summary AS Comment,ISNULL(a.Description,'') AS  Explain,

                                        case when isdraft=0 then 1 else 0 end  as OrderEffectiveState,
                                        cast(stoptag as varchar(10)) as UserOver,                                        
                                        CASE WHEN  dbo.UF_PD_GetBillStt(a.BillNo," + order + @") ='2' THEN 1 ELSE 0 END  OrderOver,--这个函数返回 0 未调用，1 部分调用，2 全部调用
                                        CASE WHEN  dbo.UF_PD_GetBillStt(a.BillNo," + order + @") ='2' THEN 2 ELSE case when stoptag=1 then 3 else 1 end END OrderState,
                                        CASE WHEN  dbo.UF_PD_GetBillStt(a.BillNo," + order + @")='0' THEN 0 ELSE 1 END OrderUsed,
                                        
                                        3 AccountState,
                                        CASE a.AuditStatus WHEN 0 THEN 'NoNeedForAudit' --未开审核
															WHEN 1 THEN 'OriginalBillNotToAudit' --未进入审核
															WHEN 5 THEN '反审核' --反审核
															WHEN 3 THEN 'InTheAuditProcess' --审核中
															WHEN 4 THEN 'AuditCompleted'--审核通过
															ELSE 'AuditNoPass' END --审核不通过
															AS AuditDetailState,
                                        (SELECT ISNULL(SUM(QmAR)-SUM(QmAP),0)AS SumARAPTotal FROM BD_ARAP BRP WHERE BRP.BTypeID=a.BTypeID)  as BeforeArApTotal ,
										 (SELECT ISNULL(SUM(QmAR)-SUM(QmAP),0)AS SumARAPTotal FROM BD_ARAP BRP WHERE BRP.BTypeID=a.BTypeID) + a.Total AS ArApTotal,
sbd.TaxtDefined1 AS HeadUserField1,sbd.TaxtDefined2 AS HeadUserField2,sbd.TaxtDefined3 AS HeadUserField3,sbd.TaxtDefined4 AS HeadUserField4,sbd.TaxtDefined5 AS HeadUserField5,sbd.TaxtDefined6 AS HeadUserField6,
sbd.TaxtDefined7 AS HeadUserField7,sbd.TaxtDefined8 AS HeadUserField8,sbd.TaxtDefined9 AS HeadUserField9,sbd.TaxtDefined10 AS HeadUserField10,sbd.TaxtDefined11 AS HeadUserField11,sbd.TaxtDefined12 AS HeadUserField12,
sbd.TaxtDefined13 AS HeadUserField13,sbd.TaxtDefined14 AS HeadUserField14,sbd.TaxtDefined15 AS HeadUserField15
                                        from {0} a      
                                        LEFT JOIN BD_Employee E2 ON E2.ElyID=A.creator  
                                        left join BD_Dept e on a.DeptID=e.DeptID 
                                        left join BD_Employee b on a.ElyID=b.ElyID 
                                        left join BD_Btype c on a.BTypeID=c.BTypeID 
                                        left join BD_Whs d on a.WhsID=d.WhsID 
                                        left  join (
                                        SELECT BillNo,sum(ComTotal) PassTotal FROM {2}  WHERE 1=1 AND BillNo=@BillNumberID  GROUP BY BillNo
                                        ) Ob on Ob.BillNo=a.BillNo  
                                        LEFT JOIN SS_BillIndexDefined sbd ON sbd.BillNo = a.BillNo {3}
                                        where 1=1 AND a.BillNo=@BillNumberID", tableName, (parModel.BillType ?? string.Empty).Replace("'", "''"), tableName == "PD_SellOrdBill" ? "PD_SellOrdDetail" : "PD_PchOrdDetail", sBillTypeNo);
            }


            // Runs whichever header query was built on the request's database, binding the same
            // trimmed bill number used earlier. The resulting table is passed with status "1" and
            // an empty message to the phone result builder.
            return PublicParmBackClass.PhoneBackResult("1", "",
                DBManager.SQLDBManger.getDbDapperHelper(parModel.DbName).QueryToDataTable(sqlStr.ToString(), new
                {
                    BillNumberID = billNo
                }));
        }
    }
}
