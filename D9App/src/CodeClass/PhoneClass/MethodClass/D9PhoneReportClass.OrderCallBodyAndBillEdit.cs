/*
 * Serves mobile-client requests about bills. GetOrderCallBodyList maps a bill type to its header
 * and detail tables and returns the detail lines whose quantity is not yet fully completed.
 * BillVerifyEditable wraps a request as an "Edit" check and hands it to BillPubEdit. BillPubEdit
 * maps a wider set of bill types to tables and reads the header's red, draft and audit flags. It
 * answers with an Editable flag, an error code and a message, and in "Delete" mode it also
 * replaces the old bill with the new one. Only GetOrderCallBodyList catches exceptions;
 * BillPubEdit lets database errors reach its caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using Newtonsoft.Json;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneClass.PhoneBaseClass
    {
        /// <summary>
        /// 获取可调用单据的未完成表身明细
        /// </summary>
        public HttpResponseMessage GetOrderCallBodyList(dynamic jsonData)
        {
            // The dynamic payload is turned into text, trimmed and deserialized, so the request
            // must be JSON that fits GetOrderCallBodyListModel.
            GetOrderCallBodyListModel model = JsonConvert.DeserializeObject<GetOrderCallBodyListModel>(jsonData.ToString().Trim());
            // Extra filters are collected here and placed into the inner WHERE clause through
            // placeholder {3}. When BillID is empty no bill filter is added, so unfinished lines
            // of every bill of the chosen type are returned.
            string WhereCondition = "";
            if (!String.IsNullOrEmpty(model.BillID))
            {
                WhereCondition = WhereCondition + " AND bill.BillNo=@BillID ";
            }
            // Each recognised BillType sets the header table, the detail table and a business type
            // code. The code goes into placeholder {2}, where it feeds FN_MdD9_BillSerial and the
            // SS_BillDetailDefined join. Any other BillType leaves the names empty, so the query
            // fails and the catch block answers with code 0.
            string billMTblName = "";
            string billDTblName = "";
            string billType = "";
            if (model.BillType == "SaleOrder")
            {
                billType = "200";   //业务类型
                billMTblName = "PD_SellOrdBill"; //红蓝字表头
                billDTblName = "PD_SellOrdDetail";  //红蓝字表身
                // Only the two order types add StopTag=0, which drops stopped order lines; Sale
                // and Buy lines are not filtered on it.
                WhereCondition = WhereCondition + "AND billst.StopTag=0 ";
            }
            else if (model.BillType == "Sale")
            {
                billType = "201";
                billMTblName = "PD_SellBill";
                billDTblName = "PD_SellDetail";
            }
            else if (model.BillType == "BuyOrder")
            {
                billType = "100";
                billMTblName = "PD_PchOrdBill";
                billDTblName = "PD_PchOrdDetail";
                WhereCondition = WhereCondition + "AND billst.StopTag=0 ";
            }
            else if (model.BillType == "Buy")
            {
                billType = "101";
                billMTblName = "PD_PchBill";
                billDTblName = "PD_PchDetail";
            }
            try
            {
                string SQL = string.Empty;
                DataTable dt = new DataTable();

                // Placeholders are {0} header table, {1} detail table, {2} business type code and
                // {3} the collected filters. The stock-detail and price joins can repeat a line,
                // so the inner SELECT DISTINCT removes duplicates before ROW_NUMBER numbers the
                // rows by DID. Unfinished values come from BSQty minus ComQty, divided by
                // Convfactor for unit quantities. For example, BSQty 10, ComQty 4 and Convfactor 2
                // give UnfinishedBaseQty 6 and UnfinishedQty 3. The ABS test also keeps negative
                // lines, so BSQty -5 with ComQty -2 passes. A line where ComQty equals BSQty is
                // dropped.
                SQL = string.Format(@"  
                                  SELECT ROW_NUMBER() OVER(ORDER BY DID) AS RowNum,--单张单据排序行号：1、2、3...
                                    * FROM (
                                      SELECT DISTINCT
                                      bill.BillNo AS BillID,--单据ID
                                      billst.DID AS  DetailID,--表身自增明细ID
                                      billst.DID, 
                                      billst.Gift AS DetailType,--是否赠品，0：普通，1：赠品
                                      bk.WhsID AS KTypeID,--仓库ID
                                      bk.WhsName AS KTypeName,--仓库名称
                                      bwp.WhsID AS  CargoID,--货位ID
                                      bwp.WhsPtName AS  CargoName,--货位名称
                                      pp.Brand AS BrandTypeID,--品牌ID
                                      pp.GoodsID AS PTypeID,--商品ID
                                      pp.GoodsNo AS PTypeCode,--商品编号
                                      pp.GoodsName AS PTypeName,--商品名称
                                      pp.Spec AS Standard,--规格
                                      pp.Model AS  Type,--型号
                                      pp.Place AS Area,--产地
                                      billst.BarCode,--条码
									  pps.BatchNumber AS GoodsNumber,--批次号（销售订单）
									   pps.ProductDate AS ProduceDate,--生产日期（销售订单）
									 pps.EndDate AS ValidDate,--有效期（销售订单）
									  '0' AS CostPrice,--批次成本价（默认值：0）
									  '' AS GoodsOrder,--批次关联值（销售订单）
                                       pps.BatchNumber AS StockUniqueID,--批次仓库唯一值（销售订单）
                                     dbo.FN_MdD9_BillSerial(billst.DID,{2}) as Serial,--序列号
                                      ISNULL(ppp.Price_Rtl,0) AS RetailPrice,--零售价（默认值：0）
									  wu.UnitID_,--单位ID（tellevo）
									  wu.UnitID AS UnitNum,--单位序号Num（zenvobex：1、2、3，分销为单位ID ）
                                      ISNULL(billst.Convfactor,1) AS UnitRate,--单位换算率（默认值：1）
									  wu.Unit AS UnitName,--单位名称
                                      ISNULL(billst.BSQty,0) AS  BaseQty,--基本单位数量（默认值：0）
                                      ISNULL(billst.Qty,0) AS UnitQty,--单位数量（默认值：0）
                                      ISNULL(Price,0) AS Price,--单位单价（默认值：0）
                                      ISNULL(billst.Discount,1) AS Discount,--折扣（默认值：1）
                                      ISNULL(billst.DiscPrice,0) AS  DiscountPrice,--单位折扣单价（默认值：0）
                                      ISNULL(billst.TaxRate,0) AS TaxRate,--税率（默认值：0）
                                      ISNULL(TaxPrice,0) AS TaxPrice,--单位含税单价（默认值：0）
                                      ISNULL(billst.Total,0) AS Total,--折前金额（默认值：0）
                                      ISNULL(billst.DiscTotal,0) AS DiscountTotal,--折后金额（默认值：0）
                                      ISNULL(Tax,0) AS Tax,--税额（默认值：0）
                                      ISNULL(TaxTotal,0) AS TaxTotal,--折后含税金额（默认值：0）
                                      ISNULL(billst.ComQty,0) AS PassBaseQty,--订单：已完成基本单位数量（默认值：0）
                                      ISNULL(billst.ComQty,0)/ISNULL(billst.Convfactor,1) AS PassQty,--订单：单位已完成数量（默认值：0）
                                      ISNULL(billst.ComTotal,0) AS PassTotal,--订单：单据完成金额（默认值：0）
                                      ISNULL(billst.BSQty-billst.ComQty,0) AS UnfinishedBaseQty,--订单：未完成基本单位数量（默认为0）
                                      ISNULL(billst.BSQty-billst.ComQty,0)/ISNULL(billst.Convfactor,1) AS UnfinishedQty,--订单：单位未完成数量（默认值：0）
                                      ISNULL(billst.Total-billst.ComTotal,0) AS UnfinishedTotal,--订单：单据未完成金额（默认值：0）
                                      billst.Remark AS  Comment,pp.DeputyUnit as SideUnit,billst.DeputyUnitQty as SideUnitQty, --明细备注
sbd.TaxtDefined1 AS BodyUserField1,sbd.TaxtDefined2 AS BodyUserField2,sbd.TaxtDefined3 AS BodyUserField3,sbd.TaxtDefined4 AS BodyUserField4,sbd.TaxtDefined5 AS BodyUserField5,sbd.TaxtDefined6 AS BodyUserField6,
sbd.TaxtDefined7 AS BodyUserField7,sbd.TaxtDefined8 AS BodyUserField8,sbd.TaxtDefined9 AS BodyUserField9,sbd.TaxtDefined10 AS BodyUserField10,sbd.TaxtDefined11 AS BodyUserField11,sbd.TaxtDefined12 AS BodyUserField12,
sbd.TaxtDefined13 AS BodyUserField13,sbd.TaxtDefined14 AS BodyUserField14,sbd.TaxtDefined15 AS BodyUserField15
                                      FROM dbo.{0} bill
                                      LEFT JOIN dbo.{1} billst ON billst.BillNo = bill.BillNo 
                                      LEFT JOIN dbo.BD_Whs_Position bwp ON bwp.WhsID = billst.WhsID AND bwp.WhsPtID = billst.WhsPtID --货位表
                                      LEFT JOIN dbo.BD_Employee be ON be.ElyID = bill.ElyID --职员表
                                      LEFT JOIN dbo.BD_Dept bd ON bd.DeptID = bill.DeptID --部门表
                                      LEFT JOIN dbo.BD_Btype bb ON bb.BTypeID = bill.BTypeID--往来单位表
                                      LEFT JOIN dbo.BD_Whs bk ON bk.WhsID = billst.WhsID --仓库表
                                      LEFT JOIN dbo.BD_Goods pp ON pp.GoodsID=billst.GoodsID --商品表
                                      --LEFT JOIN PD_GoodsSerial pgs ON pgs.GoodsID = billst.GoodsID                                      
                                       LEFT JOIN dbo.PD_GoodsStock_Detail pps ON  pps.DetailID = billst.DID AND pps.GoodsID = billst.GoodsID  --商品序列号表
                                      LEFT JOIN dbo.BD_Goods_Price ppp ON ppp.GoodsID = pp.GoodsID  AND ppp.UnitID = billst.UnitID --商品价格表
                                      left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON billst.GoodsID=wu.GoodsID AND billst.UnitID=wu.UnitID 
                                      LEFT JOIN SS_BillDetailDefined sbd ON sbd.BillNo = bill.BillNo and billst.did=sbd.detailid  AND  sbd.BillType ={2}
                                      WHERE 1=1 AND  ABS(billst.BSQty) > ABS(billst.ComQty){3}) a ", billMTblName, billDTblName, billType, WhereCondition);

                // The anonymous object binds @BillID; when no bill filter was added the parameter
                // is simply unused. Only the first result set of the query is returned.
                dt = D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataSet(SQL, new { BillID = model.BillID }).Tables[0];
                // Status "1" marks success, the message is a single space, and the DataTable is
                // the payload.
                return PublicParmBackClass.PhoneBackResult("1", " ", dt);
            }
            catch (Exception ex)
            {
                // The full exception text is logged and also sent back to the client with status
                // "0" and an empty JSON array as data.
                logError.Error("GetOrderCallBodyList" + ex.ToString());
                return PublicParmBackClass.PhoneBackResult("0", ex.ToString(), "[]");
            }
        }
        /// <summary>
        /// 单据状态验证，单据可否编辑
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage BillVerifyEditable(dynamic jsonData)
        {
            BillVerifyEditableModel model = JsonConvert.DeserializeObject<BillVerifyEditableModel>(jsonData.ToString().Trim());

            // BillIDAfterEdit is empty and checktype is "Edit", so BillPubEdit only checks the
            // bill's state and never reaches its delete statements.
            PubEditCheck recheck = new PubEditCheck();
            recheck.DbName = model.DbName;
            recheck.BillIDBeforeEdit = model.BillID;
            recheck.BillIDAfterEdit = "";
            recheck.BillType = model.BillType;
            recheck.checktype = "Edit";

            return BillPubEdit(recheck);
        }
        /// <summary>
        /// 转换单，编辑前单据的状态验证和数据准备
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public HttpResponseMessage BillPubEdit(PubEditCheck model)
        {
            // BillType picks the header and detail tables. The chain mixes if and else-if, but
            // each name matches at most one branch, so a single mapping results. Paired names such
            // as PayBill and CollectionBill share one table pair. An unknown type leaves both
            // names empty, and because this method has no try/catch, the resulting SQL error
            // reaches the caller.
            string billMTblName = "";
            string billDTblName = "";
            if (model.BillType == "SaleOrder")
            {
                billMTblName = "PD_SellOrdBill"; //红蓝字表头
                billDTblName = "PD_SellOrdDetail";  //红蓝字表身
            }
            else if (model.BillType == "BuyOrder")
            {
                billMTblName = "PD_PchOrdBill";
                billDTblName = "PD_PchOrdDetail";
            }
            if (model.BillType == "Buy")
            {
                billMTblName = "PD_PchBill";
                billDTblName = "PD_PchDetail";
            }
            if (model.BillType == "BuyBack")
            {
                billMTblName = "PD_PchRetBill";
                billDTblName = "PD_PchRetDetail";
            }
            if (model.BillType == "Sale")
            {
                billMTblName = "PD_SellBill";
                billDTblName = "PD_SellDetail";
            }
            else if (model.BillType == "SaleBack")
            {
                billMTblName = "PD_SellRetBill";
                billDTblName = "PD_SellRetDetail";
            }
            else if (model.BillType == "OtherOutBill" || model.BillType == "OtherInBill")
            {
                billMTblName = "PD_InOutWhsBill";
                billDTblName = "PD_InOutWhsDetail";
            }
            else if (model.BillType == "SameMove")
            {
                billMTblName = "PD_AllotBill";
                billDTblName = "PD_AllotDetail";
            }
            else if (model.BillType == "PayBill" || model.BillType == "CollectionBill")
            {
                billMTblName = "MF_PayRecBill";
                billDTblName = "MF_PayRecDetail";
            }
            else if (model.BillType == "CashBill" || model.BillType == "MoneyBill" || model.BillType == "OtherIncomeBill")
            {
                billMTblName = "MF_FeeRecBill";
                billDTblName = "MF_FeeRecDetail";
            }
            if (model.BillType == "LoseBill" || model.BillType == "OverFlowBill")
            {
                billMTblName = "PD_LossSpillBill";
                billDTblName = "PD_LossSpillDetail";
            }
            // Every path below adds exactly the three keys Editable, ErrorCode and ErrorMsg once
            // each, so the client always gets the same shape.
            Dictionary<string, object> JsonData = new Dictionary<string, object>();
            string SQL = string.Empty;
            DataTable dt = null;
            //订单
            if (model.BillType == "SaleOrder" || model.BillType == "BuyOrder")
            {
                // The order tables are queried without a Red column, so only the draft and audit
                // flags are read. Both are cast to varchar so they can be compared with the
                // strings "0", "3" and "4".
                SQL = string.Format("select cast(AuditStatus as varchar(10)) AuditStatus,cast(IsDraft as varchar(10)) IsDraft from " + billMTblName + " where BillNo=@BillIDBeforeEdit");
                dt = D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataTable(SQL, new { BillIDBeforeEdit = model.BillIDBeforeEdit });

                if (dt.Rows.Count > 0)
                {
                    // The checks run in a fixed order and the first match wins. IsDraft "0" means
                    // the order is already in effect, and it takes precedence over audit status.
                    // For example, IsDraft 0 with AuditStatus 3 yields OrderBillEffective, not
                    // InTheAuditProcess.
                    if (dt.Rows[0]["IsDraft"].ToString() == "0")
                    {
                        JsonData.Add("Editable", "0");
                        JsonData.Add("ErrorCode", "OrderBillEffective");
                        JsonData.Add("ErrorMsg", "该订单已生效，不允许编辑");
                    }
                    else if (dt.Rows[0]["AuditStatus"].ToString() == "3")
                    {
                        JsonData.Add("Editable", "0");
                        JsonData.Add("ErrorCode", "InTheAuditProcess");
                        JsonData.Add("ErrorMsg", "该该单据已进入审核流程，不允许编辑");
                    }
                    else if (dt.Rows[0]["AuditStatus"].ToString() == "4")
                    {
                        JsonData.Add("Editable", "0");
                        JsonData.Add("ErrorCode", "AuditCompleted");
                        JsonData.Add("ErrorMsg", "该单据已审核完成流程，不允许编辑");
                    }
                    else
                    {
                        // The delete work runs only for a bill that passed every state check. The
                        // old header's Creator is read before the old header and detail rows are
                        // deleted. The bill at BillIDAfterEdit then gets that creator and the
                        // cleaned BillCode, and print-log rows are moved to the new bill number.
                        // Reading Creator after the delete would leave it null.
                        if (model.checktype == "Delete")
                        {
                            SQL = string.Format(@" DECLARE @Creator VARCHAR(50);
                                                   SELECT @Creator=Creator FROM " + billMTblName + @" where BillNo=@BillIDBeforeEdit 
                                                   delete from " + billMTblName + @" where BillNo=@BillIDBeforeEdit 
                                                   delete from " + billDTblName + @" where BillNo=@BillIDBeforeEdit  
                                                   
                                                   update " + billMTblName + @" set billcode=@BillCode,Creator=@Creator where  BillNo=@BillIDAfterEdit 
                                                   update SS_BillPrintLog  set BillNo=@BillIDAfterEdit  where   BillNo=@BillIDBeforeEdit ");
                            // BillCode must be non-null here because Replace is called on it.
                            // Every "_Edit" is removed, so "A1_Edit" is stored as "A1".
                            D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).ExecuteNonQuery(SQL, new { BillIDBeforeEdit = model.BillIDBeforeEdit, BillIDAfterEdit = model.BillIDAfterEdit, BillCode = model.BillCode.Replace("_Edit", "") });
                        }
                        // Editable "1" is returned both for a plain edit check and after the
                        // delete-and-replace batch has run.
                        JsonData.Add("Editable", "1");
                        JsonData.Add("ErrorCode", "");
                        JsonData.Add("ErrorMsg", "");
                    }
                }
                else
                {
                    // No header row for BillIDBeforeEdit is reported as BillNotExist, with a
                    // message saying the bill was deleted.
                    JsonData.Add("Editable", "0");
                    JsonData.Add("ErrorCode", "BillNotExist");
                    JsonData.Add("ErrorMsg", "该单据已删除，不允许编辑");
                }
            }
            else
            {
                // Non-order bills also carry a Red flag, so it is read with the draft and audit
                // flags, all cast to strings for the checks below.
                SQL = string.Format("select cast(AuditStatus as varchar(10)) AuditStatus,cast(IsDraft as varchar(10)) IsDraft,cast(Red as varchar(10)) Red from " + billMTblName + " where BillNo=@BillIDBeforeEdit");
                dt = D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataTable(SQL, new { BillIDBeforeEdit = model.BillIDBeforeEdit });

                if (dt.Rows.Count > 0)
                {
                    // Red "1" (reversed) is checked first, then IsDraft "0" (posted), then audit
                    // status. For example, Red 1 together with IsDraft 0 yields BillRedAccount.
                    if (dt.Rows[0]["Red"].ToString() == "1")
                    {
                        JsonData.Add("Editable", "0");
                        JsonData.Add("ErrorCode", "BillRedAccount");
                        JsonData.Add("ErrorMsg", "该单据已红冲，不允许编辑");
                    }
                    else if (dt.Rows[0]["IsDraft"].ToString() == "0")
                    {
                        JsonData.Add("Editable", "0");
                        JsonData.Add("ErrorCode", "BillDlyAccount");
                        JsonData.Add("ErrorMsg", "该单据已过账，不允许编辑");
                    }
                    else if (dt.Rows[0]["AuditStatus"].ToString() == "3")
                    {
                        JsonData.Add("Editable", "0");
                        JsonData.Add("ErrorCode", "InTheAuditProcess");
                        JsonData.Add("ErrorMsg", "该单据已进入审核流程，不允许编辑");
                    }
                    else if (dt.Rows[0]["AuditStatus"].ToString() == "4")
                    {
                        JsonData.Add("Editable", "0");
                        JsonData.Add("ErrorCode", "AuditCompleted");
                        JsonData.Add("ErrorMsg", "该单据已审核完成流程，不允许编辑");
                    }
                    else
                    {
                        if (model.checktype == "Delete")
                        {
                            // This batch matches the order branch: it keeps the old creator,
                            // deletes the old header and detail rows, updates the new header, and
                            // repoints the print log.
                            SQL = string.Format(@" DECLARE @Creator VARCHAR(50);
                                                   SELECT @Creator=Creator FROM " + billMTblName + @" where BillNo=@BillIDBeforeEdit 
                                                   delete from " + billMTblName + @" where BillNo=@BillIDBeforeEdit 
                                                   delete from " + billDTblName + @" where BillNo=@BillIDBeforeEdit  

                                                   update " + billMTblName + @" set billcode=@BillCode,Creator=@Creator where  BillNo=@BillIDAfterEdit 
                                                   update SS_BillPrintLog  set BillNo=@BillIDAfterEdit  where   BillNo=@BillIDBeforeEdit                                             
                                                   ");
                            // As in the order branch, BillCode is required here and has "_Edit"
                            // removed before it is stored on the new bill.
                            D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).ExecuteNonQuery(SQL, new { BillIDBeforeEdit = model.BillIDBeforeEdit, BillIDAfterEdit = model.BillIDAfterEdit, BillCode = model.BillCode.Replace("_Edit", "") });
                        }
                        JsonData.Add("Editable", "1");
                        JsonData.Add("ErrorCode", "");
                        JsonData.Add("ErrorMsg", "");
                    }
                }
                else
                {
                    // A missing bill gives the same BillNotExist answer as in the order branch.
                    JsonData.Add("Editable", "0");
                    JsonData.Add("ErrorCode", "BillNotExist");
                    JsonData.Add("ErrorMsg", "该单据已删除，不允许编辑");
                }
            }

            // The outer status is always "1", even when editing is refused, so callers must read
            // Editable and ErrorCode in the payload to learn the outcome.
            return PublicParmBackClass.PhoneBackResult("1", "", JsonData);
        }
    }
}
