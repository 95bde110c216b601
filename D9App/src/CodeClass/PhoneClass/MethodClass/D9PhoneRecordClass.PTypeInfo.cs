/*
 * Two phone-app endpoints take a JSON payload and deserialize it into a model whose DbName picks
 * the database through SQLDBManger. Each runs parameterized T-SQL and replies through
 * PublicParmBackClass.PhoneBackResult with a success flag, a message and a dictionary.
 * AddPTypeInfo creates a goods item under a leaf category in one batch: it fills a table-valued
 * price variable and executes dbo.UP_BD_Insert_BD_Goods. Only when the procedure returns 0 does it
 * look up the new GoodsID, make unit 1 the default, store the images and link the first five to
 * the goods row. SubmitAddUnit finds or creates a unit by name in BD_Goods_UnitCommon and returns
 * that row. Errors raised inside each try become a failure reply carrying the exception message.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using D9App.DBManager;
using D9App.CodeHelper;
using Newtonsoft.Json;
using w = System.Drawing;
using System.Drawing.Imaging;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    ///手机APP接口 -商品相关
    /// </summary>
    public partial class D9PhoneRecordClass : PhoneBaseClass
    {
        #region  PC端-基类信息-商品-APP接口

        /// <summary>
        /// PC端-基类信息-商品-增加修改删除大类
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage AddPTypeInfo(dynamic jsonData)
        {
            // Deserialization runs before the try, so malformed JSON throws out of the method
            // instead of producing a failure reply.
            PTypeInfoModel info = JsonConvert.DeserializeObject<PTypeInfoModel>(jsonData.ToString().Trim());

            // dictIM is the data part of the reply; it gets a PTypeID entry only after the
            // procedure reports success, so failure replies carry an empty dictionary.
            Dictionary<string, object> dictIM = new Dictionary<string, object>();

            // msg stays empty until a branch sets it; the image loop also uses it to collect the
            // names of failed images before it is rewritten into the final message.
            string msg = string.Empty;
            string isSuccess = string.Empty;

            StringBuilder strSql = new StringBuilder();
            DataTable dtList = new DataTable();
            string IxverixMsg = string.Empty;
            string Result = string.Empty;
            int flag = 0;

            try
            {
                // Both a code and a name present selects 4 (add goods); missing either selects 1
                // (add category). Since only 1 or 4 is assigned, IxverixMsg below always takes the
                // add label. A null code or name is unequal to "" and counts as present; its Trim
                // further down then throws into the catch.
                if (info.PTypeCode != "" && info.PTypeName != "")
                {
                    flag = 4;
                }
                else
                {
                    flag = 1;
                }

                //0查询 1新增大类 2修改大类 3删除大类 4新增商品 5修改商品 6删除商品
                if (flag == 1 || flag == 4)
                {
                    IxverixMsg = "新增";
                }
                else if (flag == 2 || flag == 3)
                {
                    IxverixMsg = "修改";
                }
                else
                {
                    IxverixMsg = "删除";
                }

                // The parent category is found by matching ParID against Path, and its SonNum must
                // be "0": goods may only be added under a category that has no child categories.
                string strTypeSql = "SELECT SonNum  FROM dbo.BD_Goods_Type WHERE Path=@Path";
                object ret = SQLDBManger.getDbDapperHelper(info.DbName).ExecuteScalar(strTypeSql, new { Path = info.ParID.Trim() }, 60, null, null);

                if (ret.ToString() != "0")
                {
                    isSuccess = "0";
                    msg = "新增失败,请重新选择非父类节点的类别";
                    return PublicParmBackClass.PhoneBackResult(isSuccess, msg, dictIM);
                }

                #region SQL语句写入
                // Every string field is trimmed, so a null field in the model throws here and ends
                // in the catch. @GoodsAbbName reuses the name, and the remark gets a prefix
                // marking the record as added from the phone.
                SqlParameter[] parameters ={
                                          new SqlParameter("@flag", flag),
                                          new SqlParameter("@TypeCode",info.ParCode.Trim()),
                                          new SqlParameter("@TypeName",info.ParName.Trim()),
                                          new SqlParameter("@Path",info.ParID.Trim()),
                                          new SqlParameter("@GoodsNo", info.PTypeCode.Trim()),
                                          new SqlParameter("@GoodsName", info.PTypeName.Trim()),
                                          new SqlParameter("@GoodsAbbName", info.PTypeName.Trim()),
                                          new SqlParameter("@Spell", info.NamePy.Trim()),
                                          new SqlParameter("@Spec",info.Standard.Trim()),
                                          new SqlParameter("@Model", info.Type.Trim()),
                                          new SqlParameter("@Place", info.Area.Trim()),
                                          new SqlParameter("@KG", info.Weight.Trim()),
                                          new SqlParameter("@Remark","【手机新增】" + info.Comment.Trim()),  
                                          new SqlParameter("@Brand", info.Brand.Trim()) 
                                      };

                #endregion

                // Per-unit parameters are kept apart from the fixed ones and concatenated with
                // them for the single Query call.
                List<SqlParameter> priceParameters = new List<SqlParameter>();

                // The batch declares a table variable of type TVP_BD_Goods_Price_Type that carries
                // the unit and price rows to the procedure. It also declares @Msg for the
                // procedure's return value and @GoodsTypeID, filled from the category whose Path
                // equals @Path.
                strSql.Append(" DECLARE @PriceDetails TVP_BD_Goods_Price_Type ").Append("\r\n");
                strSql.Append(" DECLARE @Msg VARCHAR(50) ").Append("\r\n");
                strSql.Append(" DECLARE @GoodsTypeID VARCHAR(50) ").Append("\r\n");

                //--返回值
                strSql.Append(" SET NOCOUNT ON ").Append("\r\n");
                strSql.Append(" SELECT @GoodsTypeID=GoodsTypeID FROM dbo.BD_Goods_Type WHERE Path = @Path ").Append("\r\n");
                // The INSERT takes its rows from the SELECTs appended in the loop. With an empty
                // UnitList no SELECT follows, the batch fails to compile and the call ends in the
                // catch, so at least one unit is required.
                strSql.Append(" INSERT INTO @PriceDetails( Unit,Convfactor,BarCode,Price1 ,Price2 ,Price3 ,Price4 ,Price5) ").Append("\r\n");

                for (int i = 0; i < info.UnitList.Count; i++)
                {
                    // Each price defaults to "0" so every row carries five values.
                    string Price1 = "0", Price2 = "0", Price3 = "0", Price4 = "0", Price5 = "0";
                    // Only PriceType Price1 to Price5 are kept; RetailPrice and unknown types are
                    // ignored, and a repeated type overwrites the earlier value. Example:
                    // PriceData [{Price1,"10"},{Price3,"8"},{Price1,"12"}] gives Price1 "12",
                    // Price3 "8" and "0" for the other three.
                    foreach (var item in info.UnitList[i].PriceData)
                    {
                        //进行赋值
                        if (!string.IsNullOrEmpty(item.PriceType))
                        {
                            switch (item.PriceType)
                            {
                                case "Price1":
                                    Price1 = item.PriceValue;
                                    break;
                                case "Price2":
                                    Price2 = item.PriceValue;
                                    break;
                                case "Price3":
                                    Price3 = item.PriceValue;
                                    break;
                                case "Price4":
                                    Price4 = item.PriceValue;
                                    break;
                                case "Price5":
                                    Price5 = item.PriceValue;
                                    break;
                                case "RetailPrice":
                                    break;
                                default: break;
                            }
                        }
                    }
                    // Suffixing each parameter name with the unit index keeps names unique across
                    // rows. For two units the text reads "SELECT @UnitName0 ... @Price5_0 UNION
                    // ALL SELECT @UnitName1 ... @Price5_1", which inserts two rows.
                    strSql.Append(" SELECT @UnitName" + i + " , @UnitRate" + i + " ,@BarCode" + i + " ,@Price1_" + i + " ,@Price2_" + i + " ,@Price3_" + i + " ,@Price4_" + i + " ,@Price5_" + i + " ").Append("\r\n");
                    priceParameters.Add(new SqlParameter("@UnitName" + i, info.UnitList[i].UnitName.ToString().Trim()));
                    priceParameters.Add(new SqlParameter("@UnitRate" + i, info.UnitList[i].UnitRate.ToString().Trim()));
                    priceParameters.Add(new SqlParameter("@BarCode" + i, info.UnitList[i].BarCode.ToString().Trim()));
                    priceParameters.Add(new SqlParameter("@Price1_" + i, Price1.Trim()));
                    priceParameters.Add(new SqlParameter("@Price2_" + i, Price2.Trim()));
                    priceParameters.Add(new SqlParameter("@Price3_" + i, Price3.Trim()));
                    priceParameters.Add(new SqlParameter("@Price4_" + i, Price4.Trim()));
                    priceParameters.Add(new SqlParameter("@Price5_" + i, Price5.Trim()));

                    // UNION ALL goes between rows only, never after the last one.
                    if (i != info.UnitList.Count - 1)
                    {
                        strSql.Append(" UNION ALL ").Append("\r\n");
                    }
                }

                strSql.Append(" SET NOCOUNT OFF ").Append("\r\n");
                // The procedure's arguments are positional, so this list, literal fillers
                // included, must stay in the order of its parameters; only the table-valued
                // argument is passed by name. EXEC @Msg captures the procedure's return value, and
                // the final SELECT turns it into the value read below.
                strSql.Append(" EXEC @Msg=dbo.UP_BD_Insert_BD_Goods  ").Append("\r\n");
                strSql.Append(" @flag,@GoodsTypeId,@TypeCode,@TypeName,''," +
                    "@GoodsNo,@GoodsName,@GoodsAbbName,@Spell,@Spec,@Model,@Place,@KG," +
                    "'0','0','0','0','0','0',@Remark,'1',@Brand,'0','','1','1','0','0',").Append("\r\n");
                strSql.Append(" @PriceDetails=@PriceDetails  -- TVP_BD_Goods_Price_Type ").Append("\r\n");
                strSql.Append(" SELECT @Msg ").Append("\r\n");

                // The first table is expected to hold the single value produced by SELECT @Msg.
                dtList = SQLDBManger.getDbHelper(info.DbName).Query(strSql.ToString(), parameters.Concat(priceParameters).ToArray()).Tables[0];

                //0表示成功，-1表示大类已存在，-2表示信息操作错误，-4表示创建大类编号错误
                if (dtList.Rows.Count > 0)
                {
                    // Result is the return code as text: "0" means success, while "-1", "-2" and
                    // "-4" are failures, mapped to messages below.
                    Result = dtList.Rows[0][0].ToString();

                    //0表示成功，-1表示大类已存在，-2表示增加操作错误，-4表示创建大类编号错误
                    if (Result.Equals("0"))
                    {
                        string UpCode = string.Empty;
                        DataTable dt = new DataTable();
                        strSql.Clear();
                        dt = new DataTable();
                        SqlParameter[] sqlParm ={
                                              new SqlParameter("@GoodsNo",info.PTypeCode.Trim()),
                                              new SqlParameter("@GoodsName", info.PTypeName.Trim())
                                           };
                        // The procedure does not hand back the new GoodsID, so it is looked up
                        // again by number and name. If nothing matches, UpCode stays empty and
                        // PTypeID is returned as an empty string.
                        strSql.Append(" SELECT GoodsID FROM BD_Goods WHERE GoodsNo=@GoodsNo AND GoodsName=@GoodsName ").Append(" \r\n ");
                        dt = SQLDBManger.getDbHelper(info.DbName).Query(strSql.ToString(), sqlParm).Tables[0];

                        if (dt.Rows.Count > 0)
                        {
                            UpCode = dt.Rows[0]["GoodsID"].ToString();
                        }

                        dictIM.Add("PTypeID", UpCode);

                        // This makes unit 1 of the new goods its default buy, sale and stock unit.
                        // The result of this statement is discarded, so it does not affect the
                        // reply.
                        string StrPriceSql = string.Format("UPDATE dbo.BD_Goods_Price SET IsBuyDefaultUnit = 1,IsSaleDefaultUnit = 1,IsStockDefaultUnit = 1 WHERE GoodsID = " + UpCode + " AND UnitID = 1"); ;

                        SQLDBManger.getDbDapperHelper(info.DbName).QueryToDataTable(StrPriceSql, null, null, 60, null);

                        if (info.ImageList.Count > 0)
                        {
                            //插入商品的时候，根据图片序号插入图片
                            //获取图片对应的编号
                            string GraphID1 = string.Empty, GraphID2 = string.Empty, GraphID3 = string.Empty, GraphID4 = string.Empty, GraphID5 = string.Empty;
                            bool isRetValue = true;

                            // One decoder serves every image; each Image string is decoded from
                            // base64 into the bytes stored in the Graph column.
                            Base64Decoder base64Dencoder = new Base64Decoder();

                            // i_1 is the 1-based image position, always i + 1, and selects which
                            // of the five GraphID slots receives the new identity.
                            int i_1 = 0;
                            for (int i = 0; i < info.ImageList.Count; i++)
                            {

                                i_1++;
                                strSql.Clear();
                                dt = new DataTable();

                                byte[] tmpYourByte = base64Dencoder.GetDecoded(info.ImageList[i].Image);
                                SqlParameter[] sqlParmImage ={
                                              new SqlParameter("@GraphName",info.ImageList[i].ImageNum.ToString()),
                                              new SqlParameter("@Graph", tmpYourByte)
                                           };

                                strSql.Append(" INSERT INTO dbo.BD_Goods_Graph(GraphName,Graph) VALUES (@GraphName,@Graph) ").Append("\r\n");
                                // SCOPE_IDENTITY returns the identity created by this INSERT
                                // within the same batch, giving the new GraphID.
                                strSql.Append(" SELECT SCOPE_IDENTITY() AS GraphID" + i_1.ToString()).Append(" \r\n ");

                                dt = SQLDBManger.getDbHelper(info.DbName).Query(strSql.ToString(), sqlParmImage).Tables[0];

                                if (dt.Rows.Count > 0 && dt != null)
                                {

                                    // Only positions 1 to 5 keep their ID. A sixth or later image
                                    // is still inserted, but its ID is dropped and never linked to
                                    // the goods.
                                    switch (i_1)
                                    {
                                        case 1:
                                            GraphID1 = dt.Rows[0][0].ToString();
                                            break;
                                        case 2:
                                            GraphID2 = dt.Rows[0][0].ToString();
                                            break;
                                        case 3:
                                            GraphID3 = dt.Rows[0][0].ToString();
                                            break;
                                        case 4:
                                            GraphID4 = dt.Rows[0][0].ToString();
                                            break;
                                        case 5:
                                            GraphID5 = dt.Rows[0][0].ToString();
                                            break;
                                        default:
                                            break;

                                    }

                                }
                                else
                                {
                                    // A failed image is recorded and the loop moves on, so later
                                    // images are still inserted. Example: if only the second of
                                    // three fails, msg becomes "GraphID2," and the reply names
                                    // GraphID2 in the partial-success message.
                                    isRetValue = false;
                                    msg += "GraphID" + i_1.ToString() + ",";
                                    continue;
                                }
                            }

                            if (isRetValue)
                            {
                                strSql.Clear();
                                dt = new DataTable();

                                // Slots that received no image pass empty strings into their Graph
                                // columns.
                                SqlParameter[] sqlPar ={
                                              new SqlParameter("@GoodsID",UpCode),
                                              new SqlParameter("@GoodsNo", info.PTypeCode.ToString()),
                                              new SqlParameter("@GraphID1",GraphID1.ToString()),
                                              new SqlParameter("@GraphID2",GraphID2.ToString()),
                                              new SqlParameter("@GraphID3",GraphID3.ToString()),
                                              new SqlParameter("@GraphID4",GraphID4.ToString()),
                                              new SqlParameter("@GraphID5",GraphID5.ToString())
                                           };
                                strSql.Append(" UPDATE BD_Goods SET Graph1=@GraphID1,Graph2=@GraphID2,Graph3=@GraphID3,Graph4=@GraphID4,Graph5=@GraphID5 ").Append(" \r\n ");
                                strSql.Append(" WHERE GoodsID =@GoodsID AND GoodsNo=@GoodsNo ").Append(" \r\n ");

                                // This block makes sure a BD_Goods_CustomVal row exists for the
                                // goods, inserting one with five empty values if needed. The
                                // self-assigning UPDATE leaves an existing row unchanged but still
                                // touches it, so either branch affects a row.
                                strSql.Append(" IF EXISTS(SELECT 1 FROM dbo.BD_Goods_CustomVal WHERE BaseID = @GoodsID) ").Append(" \r\n ");
                                strSql.Append(" UPDATE dbo.BD_Goods_CustomVal SET BaseID = BaseID WHERE BaseID = @GoodsID ").Append(" \r\n ");
                                strSql.Append(" ELSE ").Append(" \r\n ");
                                strSql.Append(" INSERT INTO dbo.BD_Goods_CustomVal(BaseID,CustVal1,CustVal2,CustVal3,CustVal4,CustVal5) ");
                                strSql.Append(" VALUES (@GoodsID,'','','','','') ").Append(" \r\n ");

                                int ret_1 = SQLDBManger.getDbHelper(info.DbName).ExecuteSql(strSql.ToString(), sqlPar);
                                // ret_1 is the count ExecuteSql reports for the whole batch; any
                                // positive value is treated as success.
                                if (ret_1 > 0)
                                {
                                    isSuccess = "1";
                                    msg = "SUC";
                                }
                                else
                                {
                                    isSuccess = "0";
                                    msg = "新增商品成功，图片ID写入商品表失败！";
                                }
                            }
                            else
                            {
                                isSuccess = "0";
                                // TrimEnd drops the trailing comma left by the list of failed
                                // image names.
                                msg = "新增商品成功，图片" + msg.TrimEnd(',') + " 插入失败！";
                            }
                        }
                        else
                        {
                            // Without images, the add is complete once the procedure and the
                            // default-unit update have run.
                            isSuccess = "1";
                            msg = "SUC";
                        }
                    }
                    else if (Result.Equals("-4"))
                    {
                        isSuccess = "0";
                        msg = "写入信息失败";
                    }
                    else
                    {
                        // The messages depend on the operation. For category flags, -1 means the
                        // category already exists and -2 means the step failed. For goods flags,
                        // -1 means the parent is missing and -2 means goods with the same number
                        // exists. Any other code under flags 1 to 6 leaves msg empty.
                        isSuccess = "0";
                        if (flag == 1 || flag == 2 || flag == 3)
                        {

                            if (Result == "-1")
                            {
                                msg = "大类信息已存在";
                            }
                            else if (Result == "-2")
                            {
                                msg = IxverixMsg + "大类信息失败";
                            }
                        }
                        else if (flag == 4 || flag == 5 || flag == 6)
                        {

                            if (Result == "-1")
                            {
                                msg = "父类不存在";
                            }
                            else if (Result == "-2")
                            {
                                msg = "相同编号的商品已存在";
                            }
                        }
                        else
                        {
                            msg = IxverixMsg + "商品失败!";
                        }
                    }
                }
                else
                {
                    // No rows means the batch gave no return code, so the add is reported as
                    // failed.
                    isSuccess = "0";
                    msg = "新增商品失败！";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including SQL errors from the batch, becomes a failure reply.
                // This code does not undo statements that already ran, such as the goods insert,
                // the price update or stored images.
                isSuccess = "0";
                msg = "接口有误：" + ex.Message.ToString();
            }

            return PublicParmBackClass.PhoneBackResult(isSuccess, msg, dictIM);

        }



        /// <summary>
        /// PC端-基类信息-商品-新增单位
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage SubmitAddUnit(dynamic jsonData)
        {
            string msg = string.Empty;
            // isSuccess becomes "1" only when the unit row is read back, so an empty result gives
            // a failure reply with an empty message.
            string isSuccess = "0";
            Dictionary<string, object> dictIM = new Dictionary<string, object>();
            // As in AddPTypeInfo, deserialization sits outside the try, so bad JSON propagates out
            // of the method.
            SubmitAddUnitModel info = JsonConvert.DeserializeObject<SubmitAddUnitModel>(jsonData.ToString().Trim());

            try
            {
                //插入商品的单位表：BD_Goods_UnitCommon
                //UnitCode不为NULL，且有唯一约束，所以需要UnitCode赋值与UnitName一样，然后插入数据
                string strSqlUnit = @"IF NOT EXISTS (SELECT 1 FROM BD_Goods_UnitCommon WHERE UnitName=@UnitName)
                                BEGIN
                                    INSERT INTO dbo.BD_Goods_UnitCommon
                                            ( UnitCode, UnitName, Remark )
                                    VALUES  ( @UnitName , -- UnitCode - varchar(200)
                                              @UnitName, -- UnitName - varchar(200)
                                              ''  -- Remark - varchar(256)
                                            )
                                END
                                SELECT id AS UnitID,UnitCode AS UserCode,UnitName AS FullName,CONVERT(VARCHAR(20),GETDATE(),120) IxverixMaxTime FROM dbo.BD_Goods_UnitCommon WHERE UnitName=@UnitName
                                ";
                SqlParameter[] parametersUnit = {
                                                 new SqlParameter("@UnitName",info.UnitName)
                                            };
                DataTable data = SQLDBManger.getDbHelper(info.DbName).Query(strSqlUnit.ToString(), parametersUnit).Tables[0];
                if (data.Rows.Count > 0)
                {

                    isSuccess = "1";
                    // The indexer assigns each key, so no duplicate-key error can arise as it
                    // could with Add.
                    dictIM["UnitID"] = data.Rows[0]["UnitID"].ToString();
                    dictIM["UserCode"] = data.Rows[0]["UserCode"].ToString();
                    dictIM["FullName"] = data.Rows[0]["FullName"].ToString();
                    dictIM["IxverixMaxTime"] = data.Rows[0]["IxverixMaxTime"].ToString();

                }

            }
            catch (Exception ex)
            {
                // A failed call keeps isSuccess at "0" and returns the exception message.
                msg = "接口有误：" + ex.Message.ToString();
            }
            return PublicParmBackClass.PhoneBackResult(isSuccess, msg, dictIM);

        }

        #endregion
    }
}
