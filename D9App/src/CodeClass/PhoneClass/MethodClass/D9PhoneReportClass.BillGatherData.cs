/*
 * Returns the detail rows of the source bills that one payment or receipt bill settled, for a
 * phone report. The request JSON supplies a database name, a bill type and a bill number. These
 * feed one T-SQL batch that picks the live or history list table, builds SELECT fragments for
 * either the 'PayBill' side or the receiving side, joins them with UNION ALL and runs the result
 * through sp_executesql. The DataTable that comes back is wrapped with status "1". Any exception
 * along the way is logged and answered with status "0" and an empty JSON array text.
 */
using Dapper;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.SessionState;
using D9App.DBManager;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        //白条收款核销的明细数据
        public HttpResponseMessage GetBillGatherData(dynamic jsonData)
        {
            // Everything from parsing to the query runs inside this try. A malformed JSON body, a
            // missing BillType or BillNumberID (calling Trim on a null string throws), a bill
            // number that is not an integer, a bad database name or a SQL timeout all end in the
            // catch below instead of reaching the caller. So the caller never sees an exception
            // from this method, only a response with status "1" or "0", and must check that status
            // rather than rely on exceptions.
            try
            {
                // The dynamic argument is turned back into JSON text with ToString, trimmed, and
                // deserialized into the typed request. Besides the two fields read next, the
                // request carries DbName, which is used only when the query runs, to pick the
                // Dapper helper for the target database. BillType and BillNumberID are not checked
                // here; their problems surface one statement later, inside the try.
                GetBillGatherDataRootObject billReq = JsonConvert.DeserializeObject<GetBillGatherDataRootObject>(jsonData.ToString().Trim());
                // Both values are trimmed before use. BillType is compared in SQL only against the
                // exact text 'PayBill'. That value selects the payable branch, and every other
                // value, including an empty string, falls into the receivable branch. BillNumberID
                // stays a string here and is converted to Int32 when the parameters are built,
                // because the batch declares @BillNo as INT. For example, " 1024 " becomes 1024,
                // while "B1024" throws a FormatException, which the catch turns into status "0".
                var sqlWhere = new
                {
                    BillType = billReq.BillType.Trim(),BillNumberID = billReq.BillNumberID.Trim()
                };
            
                // The batch is added with AppendFormat but without format arguments, so the SQL
                // text is still parsed as a format string. Any literal brace added to it must be
                // written as {{ or }}, or the call throws a FormatException. Inside the SET
                // strings, doubled single quotes become single quotes in the dynamic SQL. That is
                // how the fixed label texts and the empty employee code and name are embedded.
                StringBuilder sqlData = new StringBuilder();
                // The batch runs in a fixed order. It first reads the opening date from the period
                // 1 row of SS_MonthProc, keeping 1900-01-01 when no such row exists. It then looks
                // for the bill header in MF_PayRecBill_His. If found, it uses the history list
                // table and takes the business unit name from that header; otherwise it uses
                // MF_PayRecList and MF_PayRecBill. A bill found in neither header table simply
                // yields no rows. The chosen table name is spliced into every fragment as text,
                // while @BillNo, @QCBillDate and @BtypeName reach sp_executesql as real
                // parameters.
                sqlData.AppendFormat(@"

                            DECLARE @TableList NVARCHAR(100) = '';
                            DECLARE @BtypeName VARCHAR(100)='';
                            DECLARE @QCBillDate DATE = '1900-01-01',  @ListSql NVARCHAR(MAX) = '', @BuyFeeBill NVARCHAR(MAX)= ''
                            DECLARE @BuyBill NVARCHAR(MAX) = '', @BuyBackBill NVARCHAR(MAX) = '', @SaleBill NVARCHAR(MAX) = '', @SaleBackBill NVARCHAR(MAX) = ''
                            DECLARE @FeeRecBill NVARCHAR(MAX) = '', @ARAPBill NVARCHAR(MAX) = '', @QCBill NVARCHAR(MAX) = '', @SaleFeeBill NVARCHAR(MAX) = '' 

                            SELECT @QCBillDate = StartDate FROM SS_MonthProc WHERE Period = 1;

                            IF EXISTS(SELECT 1 FROM MF_PayRecBill_His WHERE BillNo = @BillNo)
                            BEGIN
	                            SET @TableList = ' MF_PayRecList_His '
	                            SELECT @BtypeName = B.BTypeName FROM MF_PayRecBill_His PR 
	                            INNER JOIN  BD_Btype B ON PR.BTypeID = B.BTypeID 
	                            WHERE PR.BillNo = @BillNo 
                            END 
                            ELSE
                            BEGIN
	                            SET @TableList = ' MF_PayRecList '
	                            SELECT @BtypeName = B.BTypeName FROM MF_PayRecBill PR 
	                            INNER JOIN  BD_Btype B ON PR.BTypeID = B.BTypeID 
	                            WHERE PR.BillNo = @BillNo 
                            END

                            IF(@BillType='PayBill')
                            BEGIN
                            --采购单
	                            SET @BuyBill = '
	                            SELECT		
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total AS BillTotal,P.PaidTotal AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.Privilege+b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.Privilege+b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN PD_PchBill B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 101 AND P.Tag = 0
	                            UNION ALL 
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total AS BillTotal,P.PaidTotal AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.Privilege+b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.Privilege+b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN PD_PchBill_His B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 101 AND P.Tag = 0'
	                            --采购退货单
	                            SET @BuyBackBill = '
	                            UNION ALL
	                            SELECT		
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total*(-1) AS BillTotal,P.PaidTotal*(-1) AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.Privilege+b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.Privilege+b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN PD_PchRetBill B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 102
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total*(-1) AS BillTotal,P.PaidTotal*(-1) AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.Privilege+b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.Privilege+b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN PD_PchRetBill_His B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 102'
	                            --一般费用单
	                            SET @FeeRecBill = '
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total AS BillTotal,P.PaidTotal AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN MF_FeeRecBill B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 404
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total AS BillTotal,P.PaidTotal AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN MF_FeeRecBill_His B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 404'
	                            --应付增加、减少
	                            SET @ARAPBill = '
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,CASE P.BillTypeID WHEN 503 THEN B.Total ELSE B.Total*(-1) END AS BillTotal,CASE P.BillTypeID WHEN 503 THEN P.PaidTotal ELSE P.PaidTotal * (-1) END AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN MF_ARAPBill B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID IN (503, 504)
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,CASE P.BillTypeID WHEN 503 THEN B.Total ELSE B.Total*(-1) END AS BillTotal,CASE P.BillTypeID WHEN 503 THEN P.PaidTotal ELSE P.PaidTotal * (-1) END AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN MF_ARAPBill_His B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID IN (503, 504)'	
	                            --期初应付
	                            SET @QCBill = '
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,''本年期初应付'' AS BillCode,@QCBillDate AS BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,0 AS ETypeID,'''' AS ETypeCode,'''' AS ETypeName,
	                            0 AS BillQty,B.QcAP AS BillTotal,P.PaidTotal AS GatherTotal,''【''+@BtypeName+''】本年期初应付'' AS Explain,'''' AS Comment,0 AlreadyGather,0 BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN BD_ARAP B ON P.BillNo = B.ARAPID
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 999'
                            END
                            ELSE
                            BEGIN
	                            --销售出库单
	                            SET @SaleBill = '
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total AS BillTotal,P.PaidTotal AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.Privilege+b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.Privilege+b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN PD_SellBill B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 201 AND P.Tag = 0
	                            UNION ALL 
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total AS BillTotal,P.PaidTotal AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.Privilege+b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.Privilege+b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN PD_SellBill_His B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 201 AND P.Tag = 0'
	                            --销售退货单
	                            SET @SaleBackBill = '
	                            UNION ALL
	                            SELECT		
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total*(-1) AS BillTotal,P.PaidTotal*(-1) AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.Privilege+b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.Privilege+b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN PD_SellRetBill B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 202
	                            UNION ALL
	                            SELECT		
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total*(-1) AS BillTotal,P.PaidTotal*(-1) AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN b.Privilege+b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.Privilege+b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN PD_SellRetBill_His B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 202'
	                            --其他收入单
	                            SET @FeeRecBill = '
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total AS BillTotal,P.PaidTotal AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN  b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN MF_FeeRecBill B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 405
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,B.Total AS BillTotal,P.PaidTotal AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN  b.PayRecTotal+b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.PayRecTotal+b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN MF_FeeRecBill_His B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 405'
	                            --应收增加、减少
	                            SET @ARAPBill = '
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,CASE P.BillTypeID WHEN 501 THEN B.Total ELSE B.Total*(-1) END AS BillTotal,CASE P.BillTypeID WHEN 501 THEN P.PaidTotal ELSE P.PaidTotal * (-1) END AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN  b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN MF_ARAPBill B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID IN (501, 502)
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,B.BillCode,B.BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,E.ElyID AS ETypeID,E.ElyCode AS ETypeCode,E.ElyName AS ETypeName,
	                            0 AS BillQty,CASE P.BillTypeID WHEN 501 THEN B.Total ELSE B.Total*(-1) END AS BillTotal,CASE P.BillTypeID WHEN 501 THEN P.PaidTotal ELSE P.PaidTotal * (-1) END AS GatherTotal,B.Description AS Explain,B.Summary AS Comment,
                                CASE WHEN  b.PaidTotal>=b.Total THEN 1 ELSE 0 END AlreadyGather,b.Total-(b.PaidTotal) BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN MF_ARAPBill_His B ON P.BillNo = B.BillNo
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            LEFT JOIN dbo.BD_Employee E ON E.ElyID=B.ElyID	
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID IN (501, 502)'
	                            --期初应收
	                            SET @QCBill = '
	                            UNION ALL
	                            SELECT
	                            P.BillNo AS BillID,BN.BillType,P.BillTypeID AS GraspBillTypeID,BN.BillName,''本年期初应收'' AS BillCode,@QCBillDate AS BillDate,0 DlyOrder,
	                            BT.BTypeID,BT.BTypeCode,BT.BTypeName,0 AS ETypeID,'''' AS ETypeCode,'''' AS ETypeName,
	                            0 AS BillQty,B.QcAR AS BillTotal,P.PaidTotal AS GatherTotal,''【''+@BtypeName+''】本年期初应付'' AS Explain,'''' AS Comment,0 AlreadyGather,0 BalanceTotal
	                            FROM '+@TableList+' P 
	                            INNER JOIN BD_ARAP B ON P.BillNo = B.ARAPID
	                            INNER JOIN MdD9_BillName BN ON BN.BillTypeID = P.BillTypeID
	                            LEFT JOIN dbo.BD_Btype BT ON BT.BTypeID=B.BTypeID
	                            WHERE P.PayRecBillNo = @BillNo AND P.BillTypeID = 998'
                            END
                            SET @ListSql = @BuyBill + @SaleBill + @BuyBackBill + @SaleBackBill + @FeeRecBill + @ARAPBill + @SaleFeeBill + @BuyFeeBill+@QCBill
                            exec sp_executesql @ListSql, N'@BillNo INT, @QCBillDate DATE, @BtypeName VARCHAR(100)', @BillNo, @QCBillDate, @BtypeName");
                // Each branch fills only its own fragment variables and leaves the rest as empty
                // strings. So concatenating @BuyBill, @SaleBill and the others gives one statement
                // whose first SELECT has no leading UNION ALL, and every later fragment starts
                // with one. All fragments must keep the same column count, order and compatible
                // types, or the UNION ALL fails. Each fragment unions the live and _His source
                // tables, and only the 101 and 201 fragments also filter on Tag = 0. The anonymous
                // object supplies @BillType for the outer IF and @BillNo as an int, and the
                // command may run for up to 60 seconds.
                DataTable sqlDT=SQLDBManger.getDbDapperHelper(billReq.DbName).QueryToDataTable(sqlData.ToString(), 
                    new {sqlWhere.BillType, BillNo = Convert.ToInt32(sqlWhere.BillNumberID)},commandTimeout: 60);
                // Each row is one settled source bill. Return bills and ARAP types 504 and 502 are
                // negated, so a purchase return with Total 300 and PaidTotal 100 shows BillTotal
                // -300 and GatherTotal -100. For purchase and sale bills, BalanceTotal is Total
                // minus Privilege, PayRecTotal and PaidTotal. With Total 1000, Privilege 50,
                // PayRecTotal 200 and PaidTotal 750 the sum is 1000, so AlreadyGather is 1 and
                // BalanceTotal is 0. Fee bills leave Privilege out of that sum, ARAP bills use
                // PaidTotal alone, and opening-balance rows carry a label, the opening date and
                // zeros. An empty table still returns "1".
                return PublicParmBackClass.PhoneBackResult("1", "", sqlDT);
            }
            catch (Exception e)
            {
                // The log entry is the method name followed directly by the exception's text, with
                // no separator; that text includes the exception type, its message and the stack
                // trace. The request content, the database name and the bill number are not
                // written to the log, so matching a failure to its request has to rely on other
                // records.
                logError.Error("GetBillGatherData" + e);
                // On failure the payload is the string "[]" rather than a DataTable, so the phone
                // side gets status "0" and an empty list. From this response alone it cannot tell
                // a parse error from a database error or a timeout. A query that merely finds no
                // matching rows does not come here; it goes through the success path above with
                // status "1" and an empty table.
                return PublicParmBackClass.PhoneBackResult("0", "", "[]");
            }
        }
    }
}
