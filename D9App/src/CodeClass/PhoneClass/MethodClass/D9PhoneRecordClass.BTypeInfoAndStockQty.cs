/*
 * Handles three phone requests: creating a trading-partner record, finding a product's stock row
 * by serial number in one warehouse, and reading stock quantities for a list of products. Each
 * method serializes the dynamic request back to JSON and deserializes it into a typed model. It
 * then picks the database named by DbName through SQLDBManger, runs parameterized SQL or a stored
 * procedure, and wraps the outcome with PublicParmBackClass.PhoneBackResult, using flag "1" for
 * success and "0" for failure. The nested classes below describe the JSON shapes of other phone
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using System.Web.Http;
using D9App.DBManager;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneRecordClass : PhoneBaseClass
    {

        #region 往来单位档案接口

        /// <summary>
        /// Resolves the parent category, area and price level to database IDs. It then rejects a
        /// parent category with children and calls UP_BD_Insert_BD_BType. After a successful insert
        /// it reads back the new BTypeID and stores the longitude and latitude for it. BackInfo
        /// carries BTypeID to the phone.
        /// </summary>
        public System.Net.Http.HttpResponseMessage AddBTypeInfo(dynamic jsonData)
        {
            // Serializing and deserializing again turns the dynamic payload into a typed model.
            // This line runs before the try block, so an exception here is not turned into a
            // "接口有误" message.
            BTypeInfoModel jsonObject = JsonConvert.DeserializeObject<BTypeInfoModel>(JsonConvert.SerializeObject(jsonData).Trim().ToString());
            Dictionary<string, object> BackInfo = new Dictionary<string, object>();
            String msg = String.Empty;
            String flag = "0";
            DataTable dt = new DataTable();
            string BtypeTypeID = string.Empty;
            string AreaID = string.Empty;
            string PriceLvl = string.Empty;
            string strSQL = string.Empty;
            string returnFlagValue = string.Empty;
            string strMethod = string.Empty;
            int DBFlag = 0;
            try
            {
                // With both code and name filled in, 4 is sent to the procedure as @flag;
                // otherwise 1 is sent. Both values choose the "新增" wording.
                if (jsonObject.BTypeCode != "" && jsonObject.BTypeName != "")
                {
                    DBFlag = 4;
                }
                else
                {
                    DBFlag = 1;
                }
                // strMethod only feeds the failure messages built further down.
                if (DBFlag == 1 || DBFlag == 4)
                {
                    strMethod = "新增";
                }
                else if (DBFlag == 2 || DBFlag == 3)
                {
                    strMethod = "修改";
                }
                else
                {
                    strMethod = "删除";
                }
                // ParID is the parent category's Path. If no category matches, BtypeTypeID stays
                // an empty string and is still passed to the procedure.
                var parameters = new
                {
                    @Path = jsonObject.ParID.Trim()
                };

                strSQL = string.Format(" SELECT BtypeTypeID FROM dbo.BD_Btype_Type WHERE Path=@Path ");
                dt = SQLDBManger.getDbDapperHelper(jsonObject.DbName).QueryToDataTable(strSQL, parameters, null, 60, null);
                if (dt.Rows.Count > 0)
                {
                    BtypeTypeID = dt.Rows[0][0].ToString();
                }
                // A blank or "0" area skips the query and sends "0". Any other value is matched
                // against either Path or AreaID. If nothing matches, AreaID stays empty.
                if (jsonObject.AreaID.Trim() == "" || jsonObject.AreaID.Trim() == "0")
                {
                    AreaID = "0";
                }
                else
                {
                    parameters = new
                    {
                        @Path = jsonObject.AreaID.Trim()
                    };
                    strSQL = string.Format(" SELECT AreaID FROM dbo.BD_Area WHERE Path =@Path OR AreaID =@Path ");
                    dt = SQLDBManger.getDbDapperHelper(jsonObject.DbName).QueryToDataTable(strSQL, parameters, null, 60, null);
                    if (dt.Rows.Count > 0)
                    {
                        AreaID = dt.Rows[0][0].ToString();
                    }
                }
                // Maps the price column name to a level number, for example "Price3" gives "3".
                // Any other value, including an empty one, falls back to level "1".
                switch (jsonObject.PriceType.Trim())
                {
                    case "Price1":
                        {
                            PriceLvl = "1";
                            break;
                        }
                    case "Price2":
                        {
                            PriceLvl = "2";
                            break;
                        }
                    case "Price3":
                        {
                            PriceLvl = "3";
                            break;
                        }
                    case "Price4":
                        {
                            PriceLvl = "4";
                            break;
                        }
                    case "Price5":
                        {
                            PriceLvl = "5";
                            break;
                        }
                    default:
                        {
                            PriceLvl = "1";
                            break;
                        }
                }                

                // The parent category must be a leaf: a SonNum other than "0" returns flag "0"
                // before anything is written.
                strSQL = "SELECT SonNum  FROM dbo.BD_Btype_Type WHERE Path=@Path";
                if (SQLDBManger.getDbDapperHelper(jsonObject.DbName).ExecuteScalar(strSQL, new { @Path = jsonObject.ParID.Trim() }, 60, null, null).ToString() != "0")
                {
                    flag = "0";
                    msg = "新增失败,请重新选择非父类节点的类别";
                    return PublicParmBackClass.PhoneBackResult(flag, msg, BackInfo);
                }
                // The order of this array matters, because ReturnValue is the 26th entry and is
                // read as param[25] below. Adding or removing a parameter before it shifts that
                // index. Blank PaidCircle, StatementPeriod and PaidDeadline become "0", and a
                // blank PriceTrack becomes "1". BTypeAbbName reuses the full name, and Remark gets
                // a fixed prefix.
                SqlParameter[] param ={
                                          new SqlParameter("@flag",DBFlag),
						                  new SqlParameter("@BTypeTypeId",BtypeTypeID),
                                          new SqlParameter("@TypeCode",jsonObject.ParCode.Trim()),
                                          new SqlParameter("@TypeName",jsonObject.ParName.Trim()),
                                          new SqlParameter("@ParId",""),
                                          new SqlParameter("@BTypeName",jsonObject.BTypeName.Trim()),
                                          new SqlParameter("@BTypeCode",jsonObject.BTypeCode.Trim()),
                                          new SqlParameter("@Spell",jsonObject.NamePy.Trim()),
                                          new SqlParameter("@BTypeAbbName",jsonObject.BTypeName.Trim()),
                                          new SqlParameter("@AreaID",AreaID),
                                          new SqlParameter("@PriceLvl",PriceLvl),
                                          new SqlParameter("@LinkMan",jsonObject.Person.Trim()),
                                          new SqlParameter("@Tel",jsonObject.Tel.Trim()),
                                          new SqlParameter("@MTel",jsonObject.Mobile.Trim()),
                                          new SqlParameter("@Email",jsonObject.Email.Trim()),
                                          new SqlParameter("@Bank",jsonObject.BankName.Trim()),
                                          new SqlParameter("@BankAcntNo",jsonObject.BankAcntNo.Trim()),
                                          new SqlParameter("@TaxNo",jsonObject.TaxNo.Trim()),
                                          new SqlParameter("@Boss",""),
                                          new SqlParameter("@Remark","【手机新增】"+jsonObject.Comment.Trim()),
                                          new SqlParameter("@Adress",jsonObject.Address.Trim()),
                                          new SqlParameter("@PaidCircle",jsonObject.PaidCircle.Trim()==""?"0":jsonObject.PaidCircle.Trim()),
                                          new SqlParameter("@StatementPeriod",jsonObject.StatementPeriod.Trim()==""?"0":jsonObject.StatementPeriod.Trim()),
                                          new SqlParameter("@PriceTrack",jsonObject.PriceTrack.Trim()==""?"1":jsonObject.PriceTrack.Trim()),
                                          new SqlParameter("@PaidDeadline",jsonObject.PaidDeadline.Trim()==""?"0":jsonObject.PaidDeadline.Trim()),
						                  new SqlParameter("@ReturnValue", SqlDbType.Int)//返回值1
				
				                              };
                // Marking the parameter as ReturnValue makes it receive the procedure's RETURN
                // code after execution.
                param[25].Direction = ParameterDirection.ReturnValue;
                SQLDBManger.getDbHelper(jsonObject.DbName).IsRunProcedure("UP_BD_Insert_BD_BType", param);
                // "0" means the record was written. Negative codes are translated into messages
                // below, and their meaning depends on @flag.
                returnFlagValue = param[25].Value.ToString();
                if (returnFlagValue == "0")
                {
                    // The new ID is found by code and name together. If no row matches, an empty
                    // BTypeID is returned and used for the coordinate row.
                    string BTypeID = string.Empty;
                    var idParameters = new
                    {
                        @BTypeCode = jsonObject.BTypeCode.Trim(),
                        @BTypeName = jsonObject.BTypeName.Trim()
                    };

                    strSQL = string.Format(" SELECT BTypeID FROM BD_Btype WHERE BTypeCode=@BTypeCode AND BTypeName=@BTypeName ");
                    dt = SQLDBManger.getDbDapperHelper(jsonObject.DbName).QueryToDataTable(strSQL, idParameters, null, 60, null);
                    if (dt.Rows.Count > 0)
                    {
                        BTypeID = dt.Rows[0]["BTypeID"].ToString();
                    }

                    BackInfo.Add("BTypeID", BTypeID);

                    // The parameter name @Logitude must stay in step with the SQL text below. The
                    // timestamp is the server's local time formatted as text.
                    var positionParameters = new
                    {
                        @BTypeID = BTypeID.Trim(),
                        @Logitude = jsonObject.Longitude.Trim(),
                        @Latitude = jsonObject.Latitude.Trim(),
                        @XiWaMaxTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };

                    strSQL = string.Format(" INSERT dbo.MdD9_Latitude (BTypeID,Longitude,Latitude,XiWaMaxTime) VALUES (@BTypeID,@Logitude,@Latitude,@XiWaMaxTime) ");
                    // Flag "1" is set only when both the partner row and the coordinate row were
                    // written. If the partner was created but the coordinate insert affected no
                    // rows, flag stays "0" while BackInfo still holds the new BTypeID.
                    if (SQLDBManger.getDbDapperHelper(jsonObject.DbName).ExecuteNonQuery(strSQL, positionParameters, null, 60, null) >= 1)
                    {
                        flag = "1";
                        msg = "SUC";
                    }
                    else
                    {
                        msg = "新增往来单位成功,插入坐标信息失败！";
                    }
                }
                else if (returnFlagValue == "-4")
                {
                    msg = "写入信息失败";
                }
                else if (DBFlag == 1 || DBFlag == 2 || DBFlag == 3)
                {
                    if (returnFlagValue == "-1")
                    {
                        msg = "大类信息已存在";
                    }
                    else if (returnFlagValue == "-2")
                    {
                        msg = strMethod + "大类信息失败";
                    }
                }
                else if (DBFlag == 4 || DBFlag == 5 || DBFlag == 6)
                {
                    if (returnFlagValue == "-1")
                    {
                        msg = "相同编号的往来单位已存在";
                    }
                    else if (returnFlagValue == "-2")
                    {
                        msg = "相同编号的往来单位已存在";
                    }
                    else if (returnFlagValue == "-3")
                    {
                        msg = "地区信息不存在";
                    }
                }
                else
                {
                    msg = strMethod + "往来单位失败";
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the try, such as a null field reaching Trim, comes back as
                // flag "0" with the exception text.
                msg = "接口有误：" + ex.Message.ToString();
            }
            return PublicParmBackClass.PhoneBackResult(flag, msg, BackInfo);
        }


        #endregion

        #region 条码

        /// <summary>
        /// Returns the product, batch, dates, storage location and cost price of one serial number
        /// held in one warehouse. The result is a table that may have zero rows.
        /// </summary>
        public System.Net.Http.HttpResponseMessage BillHeadGetPTypeBySerial(dynamic jsonData)
        {
            StringBuilder strSql = new StringBuilder();

            BillHeadGetPTypeBySerialRootObject jsonObject = JsonConvert.DeserializeObject<BillHeadGetPTypeBySerialRootObject>(JsonConvert.SerializeObject(jsonData).Trim().ToString());
            // The warehouse and serial are bound as parameters, so only fixed text is ever
            // appended to the SQL string.
            var parameters = new
            {
                @KTypeID = jsonObject.KTypeID.Trim(),
                @Serial = jsonObject.Serial.Trim()
            };
            StringBuilder strSW = new StringBuilder();

            // An empty bill type is rejected with flag "0" before the database is queried.
            if (jsonObject.BillType.Length == 0)
            {
                return PublicParmBackClass.PhoneBackResult("0", "请传入单据类型", "");
            }
            else
            {
                // These four bill types only accept serial rows whose Flag is 1; every other bill
                // type accepts any Flag value.
                if (jsonObject.BillType == "Sale" || jsonObject.BillType == "BuyBack" || jsonObject.BillType == "SameMove" || jsonObject.BillType == "OtherOutBill")
                {
                    strSW.Append(" AND s.Flag = 1 ");
                }
            }

            // This filter and the optional Flag filter are inserted at {0} in the query below.
            strSW.Append(" AND g.WhsID = @KTypeID AND s.Serial=@Serial ");
            // The serial row must match the stock detail on goods, warehouse, location, both
            // property IDs, batch, production date and end date. CostPrice comes from the stock
            // row when CostMethod is 1 and from the detail row when it is 2. Any other CostMethod
            // yields NULL.
            strSql.AppendFormat(@"SELECT pd.GoodsID AS PTypeID,p.GoodsNo AS PTypeCode,p.GoodsName AS PTypeName,
pd.BatchNumber AS GoodsNumber,pd.ProductDate AS ProduceDate,pd.EndDate AS ValidDate,s.WhsPtID as CargoID ,s.WhsID as KTypeID,
CASE WHEN p.CostMethod=1 THEN CAST(g.Price AS NVARCHAR(18)) WHEN p.CostMethod=2 THEN CAST(pd.CostPrice AS NVARCHAR(18)) END AS CostPrice,s.Serial
FROM dbo.PD_GoodsStock g,dbo.BD_Goods p,dbo.PD_GoodsStock_Detail pd,dbo.PD_GoodsSerial s
WHERE g.GoodsID=pd.GoodsID AND g.GoodsID=p.GoodsID AND g.StockID=pd.StockID AND p.GoodsID=s.GoodsID 
AND g.WhsID=s.WhsID AND pd.WhsPtID=s.WhsPtID AND pd.Ppt1ID=s.Ppt1ID 
AND pd.Ppt2ID=s.Ppt2ID AND pd.BatchNumber=s.BatchNumber 
AND pd.ProductDate=s.ProductDate AND pd.EndDate=s.EndDate
{0} ",
                strSW.ToString());          

            // Flag "1" is returned even when no row matched, so the caller must check for an empty
            // table.
            return PublicParmBackClass.PhoneBackResult("1", "", SQLDBManger.getDbDapperHelper(jsonObject.DbName).QueryToDataTable(strSql.ToString(), parameters, null, 60, null));
        }
    

     public System.Net.Http.HttpResponseMessage GetPTypeStockQty(dynamic jsonData)
        {      
            GetPTypeStockQtyRootObject jsonObject = JsonConvert.DeserializeObject<GetPTypeStockQtyRootObject>(JsonConvert.SerializeObject(jsonData).Trim().ToString());
            // An empty list is rejected with flag "0" because the loop would otherwise produce an
            // empty SQL string.
            if (jsonObject.PTypeList.Count == 0)
            {
                return PublicParmBackClass.PhoneBackResult("0", "APP请求PTypeList为空", "");
            }
            string where = "";
            DynamicParameters parameters = new DynamicParameters();

            for (int i = 0; i < jsonObject.PTypeList.Count; i++)
            {
                string wherePtID = "";
                string where2 = "";
                // Without a CargoID the location filter is left out, so the item's stock comes
                // back as one row per location.
                if (!string.IsNullOrEmpty(jsonObject.PTypeList[i].CargoID.ToString()))
                {
                    wherePtID = " AND GD.WhsPtID=@CargoID" + i;
                    parameters.Add("@CargoID" + i, jsonObject.PTypeList[i].CargoID.ToString());
                }
                // Without a KTypeID the warehouse filter is left out, and rows for every warehouse
                // holding the product are returned.
                if (!string.IsNullOrEmpty(jsonObject.PTypeList[i].KTypeID.ToString()))
                {
                    where2 = " and  gs.WhsID=@KTypeID" + i;
                    parameters.Add("@KTypeID" + i, jsonObject.PTypeList[i].KTypeID.ToString());
                }
                // The product filter always applies. Results are grouped by product, location and
                // warehouse, and a product with no detail rows produces no row at all.
                parameters.Add("@PTypeID" + i, jsonObject.PTypeList[i].PTypeID.ToString());
                where += string.Format(
                    @"Select GS.GoodsID as PTypeID,CAST(ISnull(Sum(GD.Qty),'0') AS NVARCHAR(50)) as BaseQty ,GD.WhsPtID AS CargoID,gs.WhsID AS KTypeID From 
                                          PD_GoodsStock_Detail GD INNER JOIN
                                          PD_GoodsStock GS  ON GS.StockID = GD.StockID 
                                          where  gs.GoodsID=@PTypeID" + i + where2 + wherePtID + " GROUP BY gs.GoodsID,GD.WhsPtID ,gs.WhsID"
                   );
                // Adds the separator after every branch except the last. With three items it
                // follows branches 0 and 1, and with one item it is never added.
                if (jsonObject.PTypeList.Count > 1 && jsonObject.PTypeList.Count != i + 1)
                {
                    where += " UNION ALL ";
                }
            }
           
            Dictionary<string, Object> dicParam = new Dictionary<string, object>();
            dicParam["isNeedPaging"] = false;

            // Every row carries PTypeID, KTypeID and CargoID, so the phone can match rows back to
            // the items it requested.
            return PublicParmBackClass.PhoneBackResult("1", "", SQLDBManger.getDbDapperHelper(jsonObject.DbName).QueryToDataTable(where.ToString(), parameters, null, 60, null));

        }
    #endregion


        /// <summary>
        /// 下载资料库的对象模型
        /// </summary>
        protected class DownLoadD9DBModel
        {
            public String DbName { get; set; }

            /// <summary>
            /// 手机编码
            /// </summary>
            public String D9PhoneCode { get; set; }
        }



        /// <summary>
        /// 同步资料的对象模型
        /// </summary>
        protected class SyncRenewalDataModel
        {
            public String DbName { get; set; }

            /// <summary>
            /// 手机编码
            /// </summary>
            public String D9PhoneCode { get; set; }

            /// <summary>
            /// 用户编码
            /// </summary>
            public String LoginID { get; set; }

            /// <summary>
            /// 用户编码
            /// </summary>
            public String D9UserID { get; set; }

            /// <summary>
            /// One entry per group of tables, each holding the last Max marker the phone received
            /// for every table in that group.
            /// </summary>
            public List<SyncTeamList> SyncTeamList { get; set; }
        }



        public class SyncTeamList
        {
            /// <summary>
            ///  集团表的名称
            /// </summary>
            public String TableTeam { get; set; }

            /// <summary>
            ///  集团表：表名，每个表的Max标识
            /// </summary>
            public Dictionary<String, String> TableMaxTag { get; set; }
        }

        /// <summary>
        /// Because the field is static, a single lock object is shared by every instance of this
        /// class across all requests.
        /// </summary>
        private static object LockObj = new object();

        /// <summary>
        /// Request shape for a bill: a header in BillIndex, detail lines in BillList and payment
        /// lines in BillPayList. BillNumberID appears both here and in the header.
        /// </summary>
        public class RootObject
        {
            public string DbName { get; set; }

            public string LoginID { get; set; }

            /// <summary>
            /// 单据的ID
            /// </summary>
            public string BillNumberID { get; set; }

            public BillIndex BillIndex { get; set; }

            public List<BillList> BillList { get; set; }

            public List<BillPayList> BillPayList { get; set; }
        }





        /// <summary>
        /// Every field, including dates, amounts and quantities, arrives as text and has to be
        /// converted before use.
        /// </summary>
        public class BillIndex
        {
            public string STypeID_ { get; set; }

            public string STypeID2_ { get; set; }

            public string LoginId { get; set; }

            public string LoginName { get; set; }

            /// <summary>
            /// 往来单位编码
            /// </summary>
            public string BTypeID_ { get; set; }

            /// <summary>
            /// 单据日期
            /// </summary>
            public string BillDate { get; set; }

            /// <summary>
            /// 手机端临时单号
            /// </summary>
            public string BillCode { get; set; }

            /// <summary>
            /// 唯一标识
            /// </summary>
            public string BillNumberID { get; set; }

            /// <summary>
            /// 单据类型
            /// </summary>
            public string BillType { get; set; }

            /// <summary>
            /// 备注
            /// </summary>
            public string Comment { get; set; }

            /// <summary>
            /// 物流公司
            /// </summary>
            public string DTypeID_ { get; set; }

            /// <summary>
            /// 部门
            /// </summary>
            public string ETypeID_ { get; set; }

            /// <summary>
            /// 调入仓库
            /// </summary>
            public string KTypeID2_ { get; set; }

            /// <summary>
            /// 仓库
            /// </summary>
            public string KTypeID_ { get; set; }

            /// <summary>
            /// 订货价格
            /// </summary>
            public string PriceTrack { get; set; }

            /// <summary>
            /// 业务员
            /// </summary>
            public string UserFullName { get; set; }

            public string UserTypeID { get; set; }

            /// <summary>
            /// Dates and money fields such as ArriveDate and PreferenceMoney are carried as strings
            /// like the rest of the header.
            /// </summary>
            public String ArriveDate { get; set; }

            public String PreferenceMoney { get; set; }

            public String PayATypeID_ { get; set; }

            public String PayATypeName { get; set; }

            public String PayMoney { get; set; }

            /// <summary>
            /// 单据数量
            /// </summary>
            public String sumQty { get; set; }

            /// <summary>
            /// 单据金额
            /// </summary>
            public String sumTotal { get; set; }

            public string OrderCode { get; set; }

            public string VipCardID { get; set; }

            public string IfEditBill { get; set; }

            public string DlyAccount { get; set; }

            public string Explain { get; set; }
        }

        /// <summary>
        /// One payment line per entry, with the amount kept as text in PayTotal.
        /// </summary>
        public class BillPayList
        {
            public string BillID { get; set; }

            public string PayID { get; set; }

            public string PayTotal { get; set; }

            public string Comment { get; set; }
        }


        public partial class BillList
        {
            /// <summary>
            /// Ties a detail line to its bill; DetailRowID identifies the line within that bill.
            /// </summary>
            public string BillNumberID { get; set; }

            /// <summary>
            /// 备注
            /// </summary>
            public string Comment { get; set; }

            public string DetailRowID { get; set; }

            /// <summary>
            /// 调入仓位
            /// </summary>
            public string KTypeID2_ { get; set; }
        }
    }
}
