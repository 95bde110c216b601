/*
 * Handles two mobile requests against a per-request database chosen by DbName: uploading a bill,
 * and posting an existing bill to the accounts. UpLoadD9BillServer rejects a bill number that
 * already exists. It then saves the header, detail rows and payments in a single ExecuteSqlTran
 * call and runs a follow-up stored procedure. If DlyAccount is not "0", it goes on to call
 * PR_MdD9_DlyAccount. GraspD9BillDlyAccount calls the same posting procedure on its own, but first
 * asks CheckDlyAccount whether the target bill's red-reversal, draft and audit flags allow
 * posting. Both entry points report through PublicParmBackClass.PhoneBackResult with an access
 * flag of "0" or "1" and a message.
 */
namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneRecordClass : D9App.CodeClass.PhoneClass.PhoneBaseClass
    {
        /// <summary>
        /// Takes the raw request body, parses it as a RootObject, and returns early if the bill
        /// number is already stored. Each failure past that point is turned into a message rather
        /// than thrown, so callers always get a PhoneBackResult.
        /// </summary>
        public System.Net.Http.HttpResponseMessage UpLoadD9BillServer(dynamic jsonData)
        {
            // Parsing happens outside the try block, so malformed JSON propagates to the caller
            // instead of producing the "接口有误" message.
            RootObject json = Newtonsoft.Json.JsonConvert.DeserializeObject<RootObject>(jsonData.ToString().Trim());

            System.Collections.Generic.Dictionary<string, object> data = new System.Collections.Generic.Dictionary<string, object>();

            // Access, strBackMsg and strLogType start in the failure state and are only promoted
            // on the success paths below. Any branch that does not overwrite them reports failure.
            string Access = "0";
            string strBackMsg = string.Empty;
            // strLogType turns to "Success" only when the bill is saved without posting, or when
            // posting returns status 1. Access, by contrast, turns to "1" as soon as the follow-up
            // procedure succeeds.
            string strLogType = "Failure";

            try
            {
                string BillNumberID = json.BillNumberID;
                System.Data.SqlClient.SqlParameter[] param5 = new System.Data.SqlClient.SqlParameter[] { new System.Data.SqlClient.SqlParameter("@BillNumberID", json.BillNumberID.Trim()) };
                string strsql = string.Format("select state from MdD9_BillIndex where BillNumberID=@BillNumberID");
                // The duplicate check uses the top-level json.BillNumberID, while the inserts
                // below use json.BillIndex.BillNumberID. A null top-level ID throws here and ends
                // up in the outer catch.
                using (System.Data.DataTable dt = D9App.DBManager.SQLDBManger.getDbDapperHelper(json.DbName).QueryToDataTable(strsql, new { BillNumberID = json.BillNumberID.Trim() }))
                {
                    if (dt.Rows.Count > 0)
                    {
                        // An existing row with state "3" is answered with access "1" (already
                        // submitted successfully). Any other existing state returns "0" (bill
                        // already exists). In both cases nothing is written.
                        if (dt.Rows[0]["state"].ToString() == "3")
                        {
                            return PublicParmBackClass.PhoneBackResult("1", "单据已存在已提交成功", "");
                        }
                        else
                        {
                            return PublicParmBackClass.PhoneBackResult("0", "本单据已存在", "");
                        }

                    }
                }

                // Maps each SQL text to its parameter array. Hashtable keys must be distinct, so
                // repeated statements get a unique whitespace suffix further down.
                System.Collections.Hashtable htsqlString = new System.Collections.Hashtable();
                System.Data.SqlClient.SqlParameter[] sqlparam = new System.Data.SqlClient.SqlParameter[]
                {
                    new System.Data.SqlClient.SqlParameter("@BillNumberID",System.Data.SqlDbType.VarChar){Value=json.BillIndex.BillNumberID.Trim()},
                    new System.Data.SqlClient.SqlParameter("@LoginId",System.Data.SqlDbType.VarChar){Value=json.BillIndex.LoginId.Trim()},
                    new System.Data.SqlClient.SqlParameter("@LoginName", System.Data.SqlDbType.VarChar){Value=json.BillIndex.LoginName.Trim()},
                    new System.Data.SqlClient.SqlParameter("@UserTypeID", System.Data.SqlDbType.VarChar){Value=json.BillIndex.UserTypeID.Trim()},
                    new System.Data.SqlClient.SqlParameter("@BTypeID_", System.Data.SqlDbType.VarChar){Value=json.BillIndex.BTypeID_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@BillDate", System.Data.SqlDbType.VarChar){Value=json.BillIndex.BillDate.Trim()},
                    new System.Data.SqlClient.SqlParameter("@BillCode", System.Data.SqlDbType.VarChar){Value=json.BillIndex.BillCode.Trim()},
                    new System.Data.SqlClient.SqlParameter("@BillType", System.Data.SqlDbType.VarChar){Value=json.BillIndex.BillType.Trim()},
                    new System.Data.SqlClient.SqlParameter("@Comment", System.Data.SqlDbType.VarChar){Value=json.BillIndex.Comment.Trim()},
                    new System.Data.SqlClient.SqlParameter("@DTypeID_", System.Data.SqlDbType.VarChar){Value=json.BillIndex.DTypeID_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@ETypeID_", System.Data.SqlDbType.VarChar){Value=json.BillIndex.ETypeID_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@KTypeID2_", System.Data.SqlDbType.VarChar){Value=json.BillIndex.KTypeID2_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@KTypeID_", System.Data.SqlDbType.VarChar){Value=json.BillIndex.KTypeID_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PriceTrack", System.Data.SqlDbType.VarChar){Value=json.BillIndex.PriceTrack.Trim()},
                    new System.Data.SqlClient.SqlParameter("@UserFullName", System.Data.SqlDbType.VarChar){Value=json.BillIndex.UserFullName.Trim()},
                    new System.Data.SqlClient.SqlParameter("@ArriveDate", System.Data.SqlDbType.VarChar){Value=json.BillIndex.ArriveDate.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PreferenceMoney", System.Data.SqlDbType.Decimal){Value=string.IsNullOrEmpty(json.BillIndex.PreferenceMoney)?"0":json.BillIndex.PreferenceMoney.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PayATypeID_", System.Data.SqlDbType.VarChar){Value=json.BillIndex.PayATypeID_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PayATypeName", System.Data.SqlDbType.VarChar){Value=json.BillIndex.PayATypeName.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PayMoney", System.Data.SqlDbType.VarChar){Value=json.BillIndex.PayMoney.Trim()},
                    new System.Data.SqlClient.SqlParameter("@sumQty", System.Data.SqlDbType.Decimal){Value=json.BillIndex.sumQty.Trim()},
                    new System.Data.SqlClient.SqlParameter("@sumTotal", System.Data.SqlDbType.Decimal){Value=json.BillIndex.sumTotal.Trim()},
                    new System.Data.SqlClient.SqlParameter("@OrderCode", System.Data.SqlDbType.VarChar){Value=json.BillIndex.OrderCode.Trim()},
                    new System.Data.SqlClient.SqlParameter("@VipCardID", System.Data.SqlDbType.VarChar){Value=json.BillIndex.VipCardID.Trim()}
                };
                // The header row is inserted with State 1 and IfEditBill '0'. Name columns,
                // DeviceName and Vchcode get blank or zero literals instead of request values.
                // Several parameters built above, such as @UserFullName, @sumQty, @sumTotal,
                // @OrderCode and @VipCardID, are not referenced in this text.
                string strIndex= string.Format(@"INSERT INTO [dbo].[MdD9_Billindex]([BillNumberID],[LoginID],[LoginName],[UserTypeID],[UserFullName]
                                               ,[ArriveDate],[BillDate],[DeviceName],[BillType]
                                               ,[BillName] ,[Vchcode] ,[BillCode],[BTypeID_],[BTypeName]
                                               ,[KTypeID_] ,[KTypeName],[KTypeID2_],[KTypeName2],[ETypeID_]
                                               ,[ETypeName],[DTypeID_],[DTypeName],[PreferenceMoney],[PayATypeID_]
                                               ,[PayATypeName],[PayMoney],[PriceTrack],[Comment],[State],
                                               [IfEditBill])
                                         VALUES
                                               (@BillNumberID,@LoginId,@LoginName,@UserTypeID,''
                                               ,@ArriveDate,@BillDate,'',@BillType
                                               ,'',0,@BillCode,@BTypeID_,''
                                               ,@KTypeID_,'',@KTypeID2_,'',@ETypeID_
                                               ,'',@DTypeID_,'',@PreferenceMoney,@PayATypeID_
                                               ,@PayATypeName,@PayMoney,@PriceTrack,@Comment,1
                                               ,'0')");

                // The header statement carries no suffix. Its text differs from every detail and
                // payment statement, so it cannot collide with them.
                htsqlString.Add(strIndex, sqlparam);

                int rowIndex = 0;
                // rowIndex counts from 1 and feeds GetBlankSpace. Row 1 gets one trailing space,
                // row 3 gets three, and so on, so each otherwise identical INSERT text becomes a
                // distinct key. Each string field is trimmed without a null check, except UnitName
                // and UnitRate. A missing field therefore throws a NullReferenceException, which
                // lands in the outer catch before anything is written.
                foreach (BillList model in json.BillList)
                {
                    rowIndex = rowIndex + 1;
                    System.Data.SqlClient.SqlParameter[] listparam = new System.Data.SqlClient.SqlParameter[]
                {
                    new System.Data.SqlClient.SqlParameter("@BillNumberID",System.Data.SqlDbType.VarChar){Value=model.BillNumberID.Trim()},
                    new System.Data.SqlClient.SqlParameter("@DetailRowID",System.Data.SqlDbType.VarChar){Value=model.DetailRowID.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PTypeID_",System.Data.SqlDbType.VarChar){Value=model.PTypeID_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@KTypeID_", System.Data.SqlDbType.VarChar){Value=model.KTypeID_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@KTypeID2_", System.Data.SqlDbType.VarChar){Value=model.KTypeID2_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@UnitID_", System.Data.SqlDbType.VarChar){Value=model.UnitID_.Trim()},
                    new System.Data.SqlClient.SqlParameter("@UnitNum", System.Data.SqlDbType.VarChar){Value=model.UnitNum.Trim()},
                    new System.Data.SqlClient.SqlParameter("@UnitName", System.Data.SqlDbType.VarChar){Value=string.IsNullOrEmpty(model.UnitName)?"":model.UnitName.Trim()},
                    new System.Data.SqlClient.SqlParameter("@UnitRate", System.Data.SqlDbType.Decimal){Value=string.IsNullOrEmpty(model.UnitRate)?"0":model.UnitRate.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PDAQty", System.Data.SqlDbType.Decimal){Value=model.PDAQty.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PDAPrice", System.Data.SqlDbType.Decimal){Value=model.PDAPrice.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PDADiscount", System.Data.SqlDbType.Decimal){Value=model.PDADiscount.Trim()},
                    new System.Data.SqlClient.SqlParameter("@PDADistPrice", System.Data.SqlDbType.Decimal){Value=model.PDADiscountPrice.Trim()},
                    new System.Data.SqlClient.SqlParameter("@ValidDate", System.Data.SqlDbType.VarChar){Value=model.Validdate.Trim()},
                    new System.Data.SqlClient.SqlParameter("@Serial", System.Data.SqlDbType.VarChar){Value=model.Serial.Trim()},
                    new System.Data.SqlClient.SqlParameter("@StockQty", System.Data.SqlDbType.Decimal){Value=model.StockQty.Trim()},
                    new System.Data.SqlClient.SqlParameter("@DetailType", System.Data.SqlDbType.VarChar){Value=model.DetailType.Trim()},
                    new System.Data.SqlClient.SqlParameter("@UsedType", System.Data.SqlDbType.VarChar){Value=model.UsedType.Trim()},
                    new System.Data.SqlClient.SqlParameter("@Comment", System.Data.SqlDbType.VarChar){Value=model.Comment.Trim()},
                    new System.Data.SqlClient.SqlParameter("@DistTotal", System.Data.SqlDbType.Decimal){Value=model.DistTotal.Trim()}
                };
                    // Apart from the trailing spaces added through {0}, the SQL text is identical
                    // for every detail row. Only the parameter array varies. Most cost, tax and
                    // order columns are filled with literal zeros or empty strings.
                    string sqlList = string.Format(@"INSERT INTO [dbo].[MdD9_Billindex_List]([BillNumberID],[DetailRowID],[IsPayAType],[PTypeID_]
                                                           ,[PTypeUserCode],[PTypeName],[KTypeID_],[KTypeID2_],[UnitID_]
                                                           ,[UnitNum],[UnitName],[UnitRate],[PDAQty],[PDAPrice]
                                                           ,[PDADiscount],[PDADistPrice],[UnitPrice],[GoodsNumber],[ProduceDate]
                                                           ,[ValidDate],[Serial],[OrderCode],[OrderDlyID],[OrderBakID]
                                                           ,[CostPrice],[StockQty],[RetailPrice],[TaxRate]
                                                           ,[Tax],[TaxTotal],[PriceTrack],[DlyOrder],[GoodSorder]
                                                           ,[OrderID],[DetailType],[UsedType],[ParBarcode],[stockuniqueid]
                                                           ,[Feld3],[PackQty],[Comment] ,[Unit2Rate],[DistTotal]
                                                           ,[Feld1],[Feld2])
                                                     VALUES
                                                           (@BillNumberID,@DetailRowID,0,@PTypeID_
                                                           ,'','',@KTypeID_,@KTypeID2_,@UnitID_
                                                           ,@UnitNum,@UnitName,@UnitRate ,@PDAQty,@PDAPrice
                                                           ,@PDADiscount,@PDADistPrice,0,'',''
                                                           ,@ValidDate,@Serial,'','',''
                                                           ,0,@StockQty,0,0
                                                           ,0,0,0,'',''
                                                           ,'' ,@DetailType,@UsedType,'',''
                                                           ,'','',@Comment,0 ,@DistTotal
                                                           ,'','' {0})", GetBlankSpace(rowIndex));

                    // Adding a key that already exists would make Hashtable.Add throw. That is why
                    // the suffix must grow with each row.
                    htsqlString.Add(sqlList, listparam);
                }
                int index = 0;
                // Payments use their own counter starting at 1. They can reuse the same suffix
                // lengths as detail rows because their SQL text is different.
                foreach (BillPayList payment in json.BillPayList)
                {
                    index = index + 1;
                    System.Data.SqlClient.SqlParameter[] paymentparam = new System.Data.SqlClient.SqlParameter[]
                    {
                        new System.Data.SqlClient.SqlParameter("@BillID",System.Data.SqlDbType.VarChar){Value=payment.BillID.Trim()},
                        new System.Data.SqlClient.SqlParameter("@PayID",System.Data.SqlDbType.VarChar){Value=payment.PayID.Trim()},
                        new System.Data.SqlClient.SqlParameter("@PayTotal", System.Data.SqlDbType.VarChar){Value=payment.PayTotal.Trim()},
                        new System.Data.SqlClient.SqlParameter("@Comment", System.Data.SqlDbType.VarChar){Value=payment.Comment.Trim()}
                    };
                    // Same whitespace-suffix technique as the detail rows, so each payment line
                    // stays a separate Hashtable entry.
                    string strPaymeng = string.Format(@"INSERT INTO [dbo].[MdD9_BillPayData]
                                                       ([BillID],[PayID],[PayTotal],[Comment])
                                                       VALUES
                                                       (@BillID,@PayID,@PayTotal,@Comment {0})", GetBlankSpace(index));

                    htsqlString.Add(strPaymeng, paymentparam);
                }

                //执行Sql语句
                if (D9App.DBManager.SQLDBManger.getDbHelper(json.DbName).ExecuteSqlTran(htsqlString))
                {
                    // Stock-check bills go to PR_MdD9StockCheck. Every other BillType goes to
                    // PR_MdD9BillIndex.
                    string strProcedure = "PR_MdD9BillIndex";
                    if (json.BillIndex.BillType.Trim() == "StockCheck")
                    {
                        strProcedure = "PR_MdD9StockCheck";
                    }
                    //保存成功后还调用存储过程
                    System.Data.IDataParameter[] parameters = { new System.Data.SqlClient.SqlParameter("@BillNumberID", BillNumberID) };
                    // The procedure receives the local BillNumberID captured from the top-level
                    // field before trimming, not the trimmed BillIndex value.
                    bool result = D9App.DBManager.SQLDBManger.getDbHelper(json.DbName).IsRunProcedure(strProcedure, parameters);
                    if (result)
                    {
                        Access = "1";
                        // A DlyAccount of "0" means stop after saving. Any other value also posts
                        // the bill through PR_MdD9_DlyAccount in the same request.
                        if (json.BillIndex.DlyAccount.Equals("0"))
                        {
                            strBackMsg = "单据提交成功!";
                            strLogType = "Success";
                        }
                        else
                        {
                            string strStuts = string.Empty;
                            System.Data.DataTable dtState = new System.Data.DataTable();
                            System.Data.SqlClient.SqlParameter[] mitemparam = new System.Data.SqlClient.SqlParameter[]
                {
                                new System.Data.SqlClient.SqlParameter("@BillNumberID",json.BillNumberID.Trim()),
                };
                            System.Text.StringBuilder strAccount = new System.Text.StringBuilder();
                            // Looks up the bill's Vchcode, but only if its header row already has
                            // State '3'.
                            strAccount.Append(string.Format(@" SELECT Vchcode FROM MdD9_BillIndex WHERE BillNumberID = @BillNumberID AND State = '3' "));
                            dtState = D9App.DBManager.SQLDBManger.getDbHelper(json.DbName).Query(strAccount.ToString(), mitemparam).Tables[0];
                            if (dtState.Rows.Count > 0)
                            {
                                // When the lookup finds a row, Vchcode replaces json.BillNumberID
                                // and becomes @GraspBillID below. With no row, the original bill
                                // number is passed instead.
                                json.BillNumberID = dtState.Rows[0]["Vchcode"].ToString();/*Vchcode 取出的字段值给json.BillNumberID*/
                            }
                            //调用存储过程生成单据    
                            System.Data.IDataParameter[] pars2 = new System.Data.IDataParameter[]
                            {
                            new System.Data.SqlClient.SqlParameter("@OperatorId",json.BillIndex.LoginId.Trim()),
                            new System.Data.SqlClient.SqlParameter("@UserTypeID",""),
                            new System.Data.SqlClient.SqlParameter("@BillType",json.BillIndex.BillType.Trim()),
                            new System.Data.SqlClient.SqlParameter("@GraspBillID",json.BillNumberID.Trim()),
                            new System.Data.SqlClient.SqlParameter("@ErrorStr",System.Data.SqlDbType.VarChar,200),
                            new System.Data.SqlClient.SqlParameter("@ReturnValue", System.Data.SqlDbType.Int)
                            };
                            // @ErrorStr is read back as an output string of up to 200 characters.
                            // The procedure's return code arrives through @ReturnValue. Both are
                            // read by index, so the array order must stay as built.
                            pars2[4].Direction = System.Data.ParameterDirection.Output;
                            pars2[5].Direction = System.Data.ParameterDirection.ReturnValue;
                            try
                            {
                                // The boolean result of IsRunProcedure is ignored here. Success is
                                // judged only by the return code read afterwards.
                                D9App.DBManager.SQLDBManger.getDbHelper(json.DbName).IsRunProcedure("PR_MdD9_DlyAccount", pars2);
                                if (pars2[4].Value != null)
                                {
                                    strBackMsg = "过账失败！" + pars2[4].Value.ToString();
                                }
                                else
                                {
                                    strBackMsg = "过账失败！";
                                }
                                if (pars2[5].Value != null)
                                {
                                    strStuts = pars2[5].Value.ToString();
                                }
                                else
                                {
                                    strStuts = "0";
                                }
                                // Only a return value of 1 counts as posted. Until then,
                                // strBackMsg holds "过账失败！" plus any @ErrorStr text, and that
                                // message stays if the status is anything else, including a null
                                // that defaulted to "0".
                                if (strStuts.Equals("1"))
                                {
                                    strBackMsg = "过账成功!";
                                    strLogType = "Success";
                                }
                            }
                            catch (System.Data.SqlClient.SqlException se)
                            {
                                // A SqlException raised by this procedure with State 1 has its
                                // message passed through unchanged. Other SQL errors get the
                                // failure prefix. Either way Access stays "1", because saving
                                // already succeeded.
                                if (se.Procedure.Equals("PR_MdD9_DlyAccount") && se.State == 1)
                                {
                                    strBackMsg = se.Message.ToString();
                                }
                                else
                                {
                                    strBackMsg = "过账失败！" + se.Message.ToString();
                                }
                            }
                        }
                    }
                    else
                    {
                        strBackMsg = "单据提交失败!";
                    }
                }
                else
                {
                    strBackMsg = "数据有误,数据保存失败!";
                }
            }
            catch (System.Exception ex)
            {
                strBackMsg = "接口有误：" + ex.Message.ToString();
            }
            // Reached by every non-early path, including the outer catch, which reports "接口有误："
            // plus the exception message with access "0".
            return PublicParmBackClass.PhoneBackResult(Access, strBackMsg, strLogType);
        }
        /// <summary>
        /// Builds a string of count spaces. A count of 3 gives "   ", and zero or a negative count
        /// gives an empty string. It is used only to make repeated SQL texts unique as Hashtable
        /// keys.
        /// </summary>
        protected string GetBlankSpace(int count)
        {
            string space = string.Empty;
            for (; count > 0; count--)
            {
                space += " ";
            }
            return space;
        }
        /// <summary>
        /// Posts a bill that already exists in the PD_ or MF_ tables. It accepts only bills that
        /// CheckDlyAccount clears, then reports the outcome of PR_MdD9_DlyAccount as access "1" or
        /// "0".
        /// </summary>
        public System.Net.Http.HttpResponseMessage GraspD9BillDlyAccount(dynamic jsonData)
        {
            DlyAccountModel json = Newtonsoft.Json.JsonConvert.DeserializeObject<DlyAccountModel>(jsonData.ToString().Trim());

            string Access = "0";
            string strBackMsg = string.Empty;

            try
            {
                #region 检查数据
                string access = "0"; ;//验证是否存在
                // CheckDlyAccount reports through the ref parameter: access becomes "1" only when
                // posting is allowed. The returned text is the refusal reason and is sent back as
                // is.
                string checkValue = CheckDlyAccount(json, ref access);
                if (access == "0")
                {
                    return PublicParmBackClass.PhoneBackResult("0", checkValue, "");
                }
                #endregion
                string strStuts = string.Empty;
                // Unlike the upload path, UserTypeID is taken from the request rather than passed
                // as an empty string. GraspBillID is the target bill's BillNo.
                System.Data.IDataParameter[] pars2 = new System.Data.IDataParameter[]
                {
                    new System.Data.SqlClient.SqlParameter("@OperatorId",json.LoginId.Trim()),
                    new System.Data.SqlClient.SqlParameter("@UserTypeID",json.UserTypeID.Trim()),
                    new System.Data.SqlClient.SqlParameter("@BillType",json.BillType.Trim()),
                    new System.Data.SqlClient.SqlParameter("@GraspBillID",json.GraspBillID.Trim()),
                    new System.Data.SqlClient.SqlParameter("@ErrorStr",System.Data.SqlDbType.VarChar,200),
                    new System.Data.SqlClient.SqlParameter("@ReturnValue", System.Data.SqlDbType.Int)
                };
                pars2[4].Direction = System.Data.ParameterDirection.Output;
                pars2[5].Direction = System.Data.ParameterDirection.ReturnValue;
                try
                {
                    // Here @ErrorStr is returned without a prefix. Only a null output falls back
                    // to the generic "过账失败！".
                    D9App.DBManager.SQLDBManger.getDbHelper(json.DbName).IsRunProcedure("PR_MdD9_DlyAccount", pars2);
                    if (pars2[4].Value != null)
                    {
                        strBackMsg = pars2[4].Value.ToString();
                    }
                    else
                    {
                        strBackMsg = "过账失败！";
                    }
                    if (pars2[5].Value != null)
                    {
                        strStuts = pars2[5].Value.ToString();
                    }
                    else
                    {
                        strStuts = "0";
                    }
                    // Access becomes "1" only when the procedure's return value is 1. Any other
                    // value, including a null defaulted to "0", keeps access "0" with the
                    // @ErrorStr text.
                    if (strStuts.Equals("1"))
                    {
                        Access = "1";
                        strBackMsg = "过账成功！";
                    }
                }
                catch (System.Data.SqlClient.SqlException se)
                {
                    // Errors raised inside PR_MdD9_DlyAccount with State 1 pass through verbatim.
                    // Any other SQL error is prefixed with the failure text.
                    if (se.Procedure.Equals("PR_MdD9_DlyAccount") && se.State == 1)
                    {
                        strBackMsg = se.Message.ToString();
                    }
                    else
                    {
                        strBackMsg = "过账失败！" + se.Message.ToString();
                    }
                }
            }
            catch (System.Exception ex)
            {
                strBackMsg = "接口有误：" + ex.Message.ToString();
            }

            // The log type is always empty on this path.
            return PublicParmBackClass.PhoneBackResult(Access, strBackMsg, "");
        }
        /// <summary>
        /// Maps BillType to the table that holds that bill type, then reads the bill's flags by
        /// BillNo. It returns an empty string with access "1" when posting is allowed, or a reason
        /// with access "0" when it is not.
        /// </summary>
        public string CheckDlyAccount(DlyAccountModel model, ref string access)
        {
            string tableName = "";
            // The conditions mix standalone if statements with else-if chains. Every condition
            // compares the same value against distinct constants, so at most one branch ever
            // assigns tableName. The order of the chains does not change the result.
            if (model.BillType == "SaleOrder") //销售订单
            {
                tableName = "PD_SellOrdBill";
            }
            else if (model.BillType == "BuyOrder")//采购订单
            {
                tableName = "PD_PchOrdBill";
            }
            if (model.BillType == "Buy") //采购入库
            {
                tableName = "PD_PchBill";
            }
            if (model.BillType == "BuyBack") //采购退货
            {
                tableName = "PD_PchRetBill";
            }
            if (model.BillType == "Sale") //销售出库
            {
                tableName = "PD_SellBill";
            }
            else if (model.BillType == "SaleBack")//销售退货
            {
                tableName = "PD_SellRetBill";
            }
            else if (model.BillType == "OtherOutBill" || model.BillType == "OtherInBill")  //其他出入库
            {
                tableName = "PD_InOutWhsBill";
            }
            else if (model.BillType == "SameMove")  //同价移仓
            {
                tableName = "PD_AllotBill";
            }
            else if (model.BillType == "PayBill" || model.BillType == "CollectionBill")  //付款
            {
                tableName = "MF_PayRecBill";
            }
            else if (model.BillType == "CashBill" || model.BillType == "MoneyBill" || model.BillType == "OtherIncomeBill")
            {
                tableName = "MF_FeeRecBill";
            }

            // Loss and overflow bills both read from the same table. A BillType that matches none
            // of the listed values leaves tableName empty.
            if (model.BillType == "LoseBill" || model.BillType == "OverFlowBill") //盘点处理
            {
                tableName = "PD_LossSpillBill";
            }
            string strsql = "";

            // tableName is concatenated into the SQL text and comes only from the fixed mapping
            // above. The bill number itself is passed as the @BillNo parameter. The casts make
            // every flag come back as a string, so the checks below compare text such as "1"
            // rather than numbers.
            strsql = "select cast(AuditStatus as varchar(10)) AuditStatus,cast(IsDraft as varchar(10)) IsDraft,cast(Red as varchar(10)) Red from " + tableName + " where BillNo=@BillNo";

            System.Data.DataTable dt = D9App.DBManager.SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataTable(strsql, new { BillNo = model.GraspBillID });
            // Only the first matching row is inspected.
            if (dt.Rows.Count > 0)
            {
                // Checks run in a fixed order, and the first match wins. A row with Red 1 and
                // IsDraft 0 is refused as red-reversed, not as already posted.
                if (dt.Rows[0]["Red"].ToString() == "1")
                {
                    access = "0";
                    return "该单据已红冲，不允许过账";
                }
                if (dt.Rows[0]["IsDraft"].ToString() == "0")
                {
                    access = "0";
                    return "该单据已过账，不允许过账";
                }
                if (dt.Rows[0]["AuditStatus"].ToString() == "3")
                {
                    access = "0";
                    return "该单据已进入审核流程，不允许过账";
                }
                // Reached only when Red is not "1", IsDraft is not "0" and AuditStatus is not "3".
                // For example, Red 0, IsDraft 1 and AuditStatus 0 allow posting.
                access = "1";
                return "";
            }
            else
            {
                // A BillNo with no row in the mapped table is reported as deleted.
                access = "0";
                return "该单据已删除，不允许过账";
            }
        }
    }
}
