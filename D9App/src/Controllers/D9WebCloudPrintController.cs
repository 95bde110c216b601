/*
 * Serves HTTP actions that manage one stored app print image and a set of Bluetooth print styles,
 * all kept in SQL tables. Each action that takes a JsonData argument overwrites it with the JSON
 * parsed from the raw request body. Queries run through the Dapper helper for the database named
 * by D9DbName. Results go back through WebBackResult with "1" for success and "0" for failure. An
 * image upload is written as a dated .jpg by Base64StringToFile, and its relative URL and decoded
 * bytes are then stored in the AppPrintImage row of MdD9_Sysdata, which the get and delete actions
 * read and blank. The style actions read paper, bill and field tables to build configuration data,
 * and insert, update, restore, list, fetch or delete rows of MdD9_Print_Style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Web.Mvc;
using System.Data;
using Newtonsoft.Json;
using log4net;

namespace D9App.Controllers
{
    /// <summary>
    /// Relies on D9DbName, WebBackResult and SerializeDataTable from WebBaseController;
    /// SubmitBluetoothPrintStyle also uses its LoginID.
    /// </summary>
    public class D9WebCloudPrintController : WebBaseController
    {
        /// <summary>
        /// 删除 APP 打印图片
        /// </summary>
        /// <param name="jsondata"></param>
        /// <returns></returns>
        public ActionResult DeleteClouldPrintImage(object JsonData)
        {//1-01、清除APP打印图片
            // The parsed body replaces the bound argument but is not read afterwards, so the
            // body's content has no effect on this action.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }
            string sqlstr = string.Empty;
            Dictionary<string, object> ReturnData = new Dictionary<string, object>();
            // The timestamp is sent as text in yyyy-MM-dd HH:mm:ss form, not as a DateTime
            // parameter.
            var pars = new
            {
                xiwamaxtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            
            // Only TypeValues, which holds the URL, is blanked; TypeImage and the file already on
            // disk are left as they are.
            sqlstr = string.Format(" UPDATE dbo.MdD9_Sysdata SET TypeValues='',xiwamaxtime=@xiwamaxtime WHERE TypeName='AppPrintImage'");
            // Success rests only on the returned count being above zero, so a missing
            // AppPrintImage row is reported with the same failure message as a failed save.
            if (DBManager.SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(sqlstr, pars) > 0)
            {
                return WebBackResult("1", "保存成功", "");//保存成功
            }
            else
            {
                return WebBackResult("0", "保存失败", "");//保存失败
            }
        }

        /// <summary>
        /// 保存 APP 打印图片
        /// </summary>
        /// <param name="jsondata"></param>
        /// <returns></returns>
        public ActionResult SaveCloudPrintImage(dynamic JsonData)
        {//1-02、上传并保存APP打印图片接口 
            // ImageName and ImageBase64 must both be present in the body; if either is absent,
            // calling ToString on the null member throws instead of returning a "0" result.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }
            // The same folder in two forms: the backslash form is joined to the site root to make
            // the disk path, and the slash form becomes the stored relative URL.
            string filePath = "UserData\\CloudPrintImage\\";
            string filePaths = "UserData/CloudPrintImage/";
            string imageName = JsonData.ImageName.ToString().Trim();
            string base64String = JsonData.ImageBase64.ToString().Trim();
            // Only the base64 text is checked; an empty ImageName still passes, and the file name
            // is then just the timestamp plus .jpg.
            if (string.IsNullOrEmpty(base64String))
            {
                return WebBackResult("0", "数据不正确请重新上传！", "");
            }

            // An empty URL comes back if writing the file failed for any reason. Nothing is
            // stored in that case.
            string imageUrl = Base64StringToFile(filePath, filePaths, imageName, base64String);
            if (string.IsNullOrEmpty(imageUrl))
            {
                return WebBackResult("0", "保存失败", "");//保存失败
            }

            string sqlstr = string.Empty;
            Dictionary<string, object> ReturnData = new Dictionary<string, object>();
            // The base64 text is decoded a second time for the database, skipping everything up to
            // and including the first comma so that a data-URI prefix is dropped; when there is no
            // comma, IndexOf gives -1 and Substring(0) keeps the whole string.
            var pars = new
            {
                ImageUrl = imageUrl,
                ImageBase64 = Convert.FromBase64String(base64String.Trim().Substring(base64String.IndexOf(",") + 1)),
                xiwamaxtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            // The URL and the raw bytes go into the same AppPrintImage row; if this update affects
            // no row, the file written just before still stays on disk.
            sqlstr = string.Format(" UPDATE dbo.MdD9_Sysdata SET TypeValues=@ImageUrl,TypeImage=@ImageBase64,xiwamaxtime=@xiwamaxtime WHERE TypeName='AppPrintImage'");
            if (DBManager.SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(sqlstr, pars) > 0)
            {
                return WebBackResult("1", "保存成功", "");//保存成功
            }
            else
            {
                return WebBackResult("0", "保存失败", "");//保存失败
            }
        }

        /// <summary>
        /// 下载 APP 打印图片
        /// </summary>
        /// <param name="jsondata"></param>
        /// <returns></returns>
        public ActionResult GetCloudPrintImage(object JsonData)
        {//1-10、下载APP打印图片
            // The parsed body is not used; the result depends only on the stored row.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }
            string sqlstr = string.Empty;
            DataTable retDataTable = new DataTable();
            string ImageUrl = string.Empty;
            Dictionary<string, object> ReturnData = new Dictionary<string, object>();
            // Only the relative URL is read; the bytes kept in TypeImage are not returned.
            sqlstr = string.Format(" SELECT  TypeValues FROM   dbo.MdD9_Sysdata WHERE TypeName='AppPrintImage'");
            retDataTable = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sqlstr);
            // If the row is missing, or DeleteClouldPrintImage has blanked it, ImageUrl stays
            // empty but the status is still "1".
            if (retDataTable.Rows.Count > 0)
            {
                ImageUrl = retDataTable.Rows[0][0].ToString();
            }
            // Clients always get an ImageUrl key, e.g. "UserData/CloudPrintImage/logo" followed by
            // 14 timestamp digits and ".jpg", or an empty string.
            ReturnData.Add("ImageUrl", ImageUrl);
            return WebBackResult("1", "", ReturnData);
        }


        /// <summary>
        /// 将前台Base64转为图片并保存到指定路径返回Url(已接入)
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        /// <param name="base64String"></param>
        public string Base64StringToFile(string filePath, string filePaths, string fileName, string base64String)
        {
            // An empty string is the failure signal that SaveCloudPrintImage checks.
            string strurl = "";
            try
            {
                //获取虚拟路径服务器根地址
                string basePath1 = Server.MapPath("~/").TrimEnd('\\');
                // MapPath("~/") gives the application root and MapPath("/") the site root;
                // trailing backslashes are trimmed so that the last folder name of each can be cut
                // out and compared.
                string basePath2 = Server.MapPath("/").TrimEnd('\\');
                string basePath = "";
                // Example: an app root of ...\Web\D9App and a site root of ...\Web give "D9App"
                // and "Web", which differ, so the app root is used; when the last names match, the
                // site root is used.
                string basePath1string = basePath1.Substring(basePath1.LastIndexOf("\\") + 1);
                string basePath2string = basePath2.Substring(basePath2.LastIndexOf("\\") + 1);
                if (basePath1string == basePath2string)
                {
                    basePath = basePath2 + "\\";
                }
                else
                {
                    basePath = basePath1 + "\\";
                }
                //取保存路径
                filePath = basePath + filePath;

                // CreateDirectory also makes any missing parent folders.
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                // Trim strips the listed characters from the name, then the timestamp without
                // separators and ".jpg" are added whatever the real format. For example,
                // "logo.png" becomes "logopng" plus 14 digits plus ".jpg". Two uploads with the
                // same name in the same second target the same file.
                fileName = Trim(fileName) + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss").Replace("-", "").Replace(":", "").Replace(" ", "") + ".jpg";
                // This uses the same comma-skipping decode as the caller; bad base64 throws
                // FormatException, which the catch below turns into an empty result.
                MemoryStream ms = new MemoryStream(Convert.FromBase64String(base64String.Trim().Substring(base64String.IndexOf(",") + 1)));
                // OpenOrCreate opens an existing file of that name or creates a new one for
                // writing.
                var fs1 = new FileStream(filePath + fileName, FileMode.OpenOrCreate, FileAccess.Write);
                byte[] buffer = ms.ToArray();
                fs1.Write(buffer, 0, buffer.Length);
                fs1.Close();
                // The returned URL has no leading slash and uses forward slashes, so it stays
                // relative to the site.
                strurl = filePaths + fileName;
            }
            catch (Exception)
            {
                // Any exception from path mapping, directory creation, decoding or writing ends
                // here as an empty URL.
                strurl = "";
            }
            return strurl;
        }

        /// <summary>
        /// 文字去掉非法字符,//\/”:*?<>| 
        /// </summary>
        /// <param name="zifu"></param>
        /// <returns></returns>
        public string Trim(string zifu)
        {
            // Removes each listed character wherever it appears, not only at the ends. For
            // example, "a b/c.d" gives "abcd", while hyphens, underscores and letters are kept. A
            // null input throws.
            return zifu.Replace(",", "").Replace("'", "").Replace(";", "").Replace(":", "").Replace("/", "").Replace("?", "").Replace("<", "").Replace(">", "").Replace(".", "").Replace("#", "").Replace("%", "").Replace(" ", "").Replace("^", "")
                       .Replace("//", "").Replace("@", "").Replace("(", "").Replace(")", "").Replace("*", "").Replace("~", "").Replace("`", "").Replace("$", "").Replace("|", "").Replace("\\", "")
                       .Replace("\n", "").Replace("\r", "").Replace("\t", "");
        }

        /// <summary>
        /// 按文件夹名称排序
        /// </summary>
        /// <param name="dirs"></param>
        private void SortAsFolderName(ref DirectoryInfo[] dirs)
        {
            // Sorts the array in place by Name using string.CompareTo, which compares text and not
            // numbers, so "Folder10" sorts before "Folder2".
            Array.Sort(dirs, (x, y) => x.Name.CompareTo(y.Name));
        }


        #region 蓝牙打印相关 
        #region 配置样式

        /// <summary>
        /// Bound from the request body in SubmitBluetoothPrintStyle. Every property is a string and
        /// is passed to SQL unchanged. Type "edit" selects an update, and any other value, null
        /// included, selects an insert.
        /// </summary>
        public class BluetoothPrintStyle
        {
            /// <summary>
            /// 操作类型（add、edit）
            /// </summary>
            public string Type { get; set; }

            /// <summary>
            /// 打印样式流水号
            /// </summary>
            public string SysID { get; set; }

            /// <summary>
            /// 打印样式名称
            /// </summary>
            public string StyleName { get; set; }

            /// <summary>
            /// 单据类型
            /// </summary>
            public string BillType { get; set; }

            /// <summary>
            /// 纸张编号
            /// </summary>
            public string PaperID { get; set; }

            /// <summary>
            /// 行间距
            /// </summary>
            public string LineSpacing { get; set; }

            /// <summary>
            /// 左右边距
            /// </summary>
            public string Padding { get; set; }

            /// <summary>
            /// 上边距
            /// </summary>
            public string TopMargin { get; set; }

            /// <summary>
            /// 下边距
            /// </summary>
            public string BottomMargin { get; set; }

            /// <summary>
            /// 表格打印
            /// </summary>
            public string PrintTable { get; set; }

            /// <summary>
            /// 组合列打印
            /// </summary>
            public string PrintCombination { get; set; }

            /// <summary>
            /// 固定表体行打印
            /// </summary>
            public string BodyFixedRows { get; set; }

            /// <summary>
            /// 打印样式Json
            /// </summary>
            public string StyleJson { get; set; }
        }

        /// <summary>
        /// 10-1.根据大单据类型设置列表（App打印样式配置）
        /// </summary>
        /// <param name="JsonData"></param>
        /// <returns></returns>
        public ActionResult GetBluetoothPrintTypeConfig(object JsonData)
        {
            // The parsed body is not used; the tree and paper list are the same for every call.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }

            //单据列表
            string sqlstr = "SELECT ClassID,ClassName,BillTypes FROM MdD9_Print_BillTypeTeam ORDER BY SysID";
            // Each group row triggers its own query in GetBluetoothPrintBills, so N groups cost
            // N+1 queries in all.
            DataTable dt = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sqlstr);
            List<object> billLists = new List<object>();
            foreach (DataRow dr in dt.Rows)
            {
                // BillTypes is a comma-separated list of bill type codes, which become this
                // group's child nodes.
                billLists.Add(new
                {
                    name = dr["ClassName"].ToString(),
                    id = dr["ClassID"].ToString(),
                    isFatherNode = true,
                    children = GetBluetoothPrintBills(dr["BillTypes"].ToString())
                });
            }
            // All groups are wrapped under a single root node with id "Top", so billList always
            // has exactly one element.
            var billList = new List<object>() { new { name = "单据列表", id = "Top", isFatherNode = true, children = billLists } };

            //纸张样式
            DataTable paperList = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT PaperID,PaperName FROM MdD9_Print_Paper WHERE DELETED=0 ORDER BY SysID");

            // The paper list holds only rows with DELETED=0, ordered by SysID.
            Dictionary<string, object> dic = new Dictionary<string, object>()
            {
                { "billList", billList},
                { "paperList", SerializeDataTable(paperList)},
            };
            return WebBackResult("1", "", dic);
        }
        /// <summary>
        /// Turns "A,B" into IN ('A','B') by swapping each comma for "','". Rows come back in
        /// MdD9_BillName SysID order, not in list order, and an empty list becomes IN (''), which
        /// matches only an empty BillType.
        /// </summary>
        private List<object> GetBluetoothPrintBills(string bills)
        {
            List<object> bilList = new List<object>();
            //单据列表
            string sqlstr = $@"SELECT BillType,BillName 
                     FROM dbo.MdD9_BillName 
                     WHERE BillType IN ('{bills.Replace(",", "','")}') ORDER  BY SysID";
            DataTable dt = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sqlstr);
            foreach (DataRow dr in dt.Rows)
            {
                bilList.Add(new
                {
                    name = dr["BillName"].ToString(),
                    id = dr["BillType"].ToString()
                });
            }
            return bilList;
        }


        /// <summary>
        /// 10-2.根据纸张类型ID获取字段明细（App打印样式配置）
        /// </summary>
        /// <param name="JsonData"></param>
        /// <returns></returns>
        public ActionResult GetBluetoothPrintStyleConfig(dynamic JsonData)
        {//10-2.根据纸张类型ID获取字段明细
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }
            // This action needs both billType and printTypeID in the body; printTypeID is used as
            // the paper ID.
            string billType = JsonData.billType.ToString().Trim();
            string paperID = JsonData.printTypeID.ToString().Trim();

            //根据纸张确定内间距
            string paperSql = @"SELECT TOP 1 WidthLength,PaperName,CASE WHEN PaperID IN ('Paper58','Paper114') THEN 5 
                                                                                    WHEN PaperID IN ('Paper80') THEN 4 WHEN PaperID='Paper76' THEN 6 ELSE 0 END paddingLeftRight  FROM MdD9_Print_Paper WHERE PaperID=@paperID";
            // The left and right padding is chosen in SQL from the paper ID: Paper58 and Paper114
            // give 5, Paper80 gives 4, Paper76 gives 6, and any other paper gives 0.
            DataTable dtPaper = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(paperSql, new { paperID });

            // The paper width is written into the SQL as a literal, so every field row carries it
            // as the Length column; if the paper is not found, Rows[0] throws. The inner join
            // keeps only fields that have a matching FieldStyle. InnerRow, BarCode, BaseBarCode
            // and MoneyUpper get fixed defaults. The two OR branches together select every field
            // of the bill type.
            string sqlstr = $@"SELECT CAST ({dtPaper.Rows[0]["WidthLength"].ToString()} AS DECIMAL(18,0)) [Length],bField.FieldTeam,CAST(1 AS BIT) InnerRow,bField.BillType,
                                                bField.FieldID,bField.FieldName,bField.FieldName FieldTitle,CAST(bField.SupportMultiple AS BIT) SupportMultiple,CAST(bField.BarCodeTag AS BIT) BarCodeTag,
		                                        CAST(bField.MoneyTag AS BIT) MoneyTag,bField.SupportPrintType,bField.PrintType,bField.SmallFontDefaultLength,bField.SmallFontMinLength,
		                                        bField.LargeFontDefaultLength,bField.LargeFontMinLength,
		                                        sField.Font,CAST(sField.Bold AS BIT) Bold,CAST(sField.Underline AS BIT) Underline,sField.Layout,
                                                CAST(0 AS BIT) BarCode,CAST(0 AS BIT)  BaseBarCode,'Lower'  MoneyUpper
                                       FROM    dbo.MdD9_Print_BillField bField
                                                INNER JOIN dbo.MdD9_Print_FieldStyle sField ON bField.FieldStyleID = sField.FieldStyleID
                                                --LEFT JOIN Belrator_BillUserField uf ON  bField.FieldID=uf.FieldName AND uf.BillType = @billType AND HeadBody=1
                                       WHERE   
                                            ( bField.BillType = @billType  AND bField.FieldID NOT IN ('UserField1','UserField2','UserField3','UserField4','UserField5','UserField6') )
                                                OR 
                                            ( bField.BillType = @billType  AND bField.FieldID IN ('UserField1','UserField2','UserField3','UserField4','UserField5','UserField6'))";
            DataTable dt = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sqlstr, new { billType });
            // Rows are split by FieldTeam; rows with any value other than Header, Body or Footer
            // appear in none of the three tables.
            List<DataRow> headers = dt.AsEnumerable().Where(t => t["FieldTeam"].ToString() == "Header").ToList();
            List<DataRow> bodys = dt.AsEnumerable().Where(t => t["FieldTeam"].ToString() == "Body").ToList();
            List<DataRow> footers = dt.AsEnumerable().Where(t => t["FieldTeam"].ToString() == "Footer").ToList();

            // Clone copies only the schema, and ImportRow copies each row, so all three tables
            // share the source columns and none of them depends on dt.
            DataTable dtHeader = dt.Clone();
            foreach (DataRow dr in headers)
            {
                dtHeader.ImportRow(dr);
            }
            DataTable dtBody = dt.Clone();
            foreach (DataRow dr in bodys)
            {
                dtBody.ImportRow(dr);
            }
            DataTable dtFooter = dt.Clone();
            foreach (DataRow dr in footers)
            {
                dtFooter.ImportRow(dr);
            }
            // Clearing the source is safe here because every row has already been imported into
            // its own table.
            dt.Clear();
            // The lookup of PaddingLeftRight finds the SQL alias paddingLeftRight because
            // DataTable column names match case-insensitively. The (int) unboxing casts work only
            // when a column's runtime type is Int32. CombinationTag is always false here.
            Dictionary<string, object> dic = new Dictionary<string, object>()
            {
                { "PaperName", dtPaper.Rows[0]["PaperName"].ToString()},
                { "PaddingLeftRight", (int)dtPaper.Rows[0]["PaddingLeftRight"]},
                { "Width", (int)dtPaper.Rows[0]["WidthLength"]},
                { "CombinationTag", false},
                { "Header", SerializeDataTable(dtHeader)},
                { "Body", SerializeDataTable(dtBody)},
                { "Footer", SerializeDataTable(dtFooter)}
            };
            return WebBackResult("1", "", dic);
        }


        /// <summary>
        /// 根据纸张获取支持多行字段（纸张改变，多行字段）
        /// </summary>
        /// <param name="BillType">单据</param>
        /// <param name="FieldName">字段</param>
        /// <returns></returns>
        public ActionResult GetSupportMultipleStyleConfig(string BillType, string FieldName)
        {
            // BillType and FieldName come from ordinary action binding, not from the request body;
            // the filter uses the FieldName column.
            string sql = @"SELECT SupportPrintType FROM MdD9_Print_BillField WHERE  FieldName=@FieldName AND BillType=@BillType";
            DataTable dt = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sql, new { FieldName, BillType });

            Dictionary<string, object> dic = new Dictionary<string, object>();

            // Only the first matching row is used, and no match gives an empty string; the value
            // is returned under the key SupportMultiple.
            string supportPrintType = dt.Rows.Count > 0 ? dt.Rows[0]["SupportPrintType"].ToString() : string.Empty;
            dic.Add("SupportMultiple", supportPrintType);

            return WebBackResult("1", "", dic);
        }

        /// <summary>
        /// 根据单据类型、差异字段，判断是否存在差异设置（“合并订单”是否需要合并）
        /// </summary>
        /// <param name="billType">单据类型</param>
        /// <param name="differenceID">差异字段</param>
        /// <returns>“合并订单”填true，无需合并填false</returns>
        public bool GetPrintBillTypeDifferenceSet(string billType, string differenceID)
        {
            bool isExistence = false;

            DataTable dt = new DataTable();
            // Commas are wrapped around both BillTypes and the searched type so that only whole
            // items match: ",A,AB," LIKE "%,AB,%" is true, while ",AB," LIKE "%,A,%" is false.
            string sql = @" SELECT COUNT(*) FROM  Belrator_BluetoothPrintBillTypeDifference
                            WHERE  DifferenceID=@differenceID AND ','+BillTypes+',' LIKE '%,'+@billType+',%' ";
            dt = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sql, new { differenceID, billType });
            // COUNT(*) returns one row; any count above zero means a difference setting exists.
            if (dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0][0].ToString()) > 0)
            {
                isExistence = true;
            }
            return isExistence;
        }

        /// <summary>
        /// 12-2 提交蓝牙打印样式 
        /// </summary>
        /// <param name="JsonData"></param>
        /// <returns></returns>
        public ActionResult SubmitBluetoothPrintStyle(dynamic JsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }
            Dictionary<string, object> ReturnData = new Dictionary<string, object>();

            string sql = string.Empty;
            DataTable dt = new DataTable();
            // The dynamic body is serialized and read back to bind it to BluetoothPrintStyle;
            // Json.NET matches property names case-insensitively by default, and ParData is null
            // only when the body is JSON null.
            BluetoothPrintStyle ParData = JsonConvert.DeserializeObject<BluetoothPrintStyle>(JsonConvert.SerializeObject(JsonData));
            if (ParData != null)
            {
                // Names must be unique across all styles, whatever their bill type or paper; an
                // edit leaves its own row out of the check.
                string countSql = " SELECT COUNT(*) FROM MdD9_Print_Style WHERE StyleName=@CheckStyleName ";
                string newGuid = string.Empty;
                if (ParData.Type == "edit")
                {
                    countSql += " AND SysID<>@SysID";
                    // An edit marks the row as user-modified and refreshes XiWaMaxTime, but leaves
                    // StyleID, BillType and PaperID as they are.
                    sql = @"
                                    UPDATE  dbo.MdD9_Print_Style
                                    SET UserModify = '1',StyleName = @StyleName,LineSpacing = @LineSpacing,Padding = @Padding,TopMargin = @TopMargin,BottomMargin = @BottomMargin,PrintTable = @PrintTable,PrintCombination = @PrintCombination,StyleJson = @StyleJson,BodyFixedRows=@BodyFixedRows,XiWaMaxTime=CONVERT(VARCHAR(20),GETDATE(),120)
                                    WHERE   SysID = @SysID";

                }
                else
                {
                    // A new style gets a 32-character hex GUID with no hyphens; on edit StyleID
                    // stays empty, and the UPDATE does not use it.
                    newGuid = Guid.NewGuid().ToString("N");

                    sql = @"
                                    INSERT INTO  dbo.MdD9_Print_Style 
                                    (StyleID,StyleName,BillType,PaperID,LineSpacing,Padding,TopMargin,BottomMargin,PrintTable,PrintCombination,StyleJson,CreateLoginID,CreateTime,XiWaMaxTime,BodyFixedRows)
                                    VALUES  (@StyleID,@StyleName,@BillType,@PaperID,@LineSpacing,@Padding,@TopMargin,@BottomMargin,@PrintTable,@PrintCombination,@StyleJson,@LoginID,CONVERT(VARCHAR(20),GETDATE(),120),CONVERT(VARCHAR(20),GETDATE(),120),@BodyFixedRows)";
                }

                // One parameter object serves both the count query and the write. The duplicate
                // check compares the trimmed name, and Trim throws if StyleName is null.
                var pars = new
                {
                    CheckStyleName = ParData.StyleName.Trim(),
                    ParData.SysID,
                    StyleID = newGuid,
                    ParData.StyleName,
                    ParData.BillType,
                    ParData.PaperID,
                    ParData.LineSpacing,
                    ParData.Padding,
                    ParData.TopMargin,
                    ParData.BottomMargin,
                    ParData.PrintTable,
                    ParData.PrintCombination,
                    ParData.StyleJson,
                    ParData.BodyFixedRows,
                    LoginID = LoginID
                };

                // The duplicate check must run before the write; on a duplicate the action returns
                // "0" and writes nothing.
                int count = Convert.ToInt32(DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(countSql, pars).Rows[0][0].ToString());
                if (count > 0)
                {
                    return WebBackResult("0", "样式已存在！", "");
                }

                if (DBManager.SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(sql, pars) > 0)
                {
                    return WebBackResult("1", "保存成功！", "");
                }
                else
                {
                    return WebBackResult("0", "保存失败！", "");
                }
            }
            else
            {
                // Reached only when the body deserialized to null.
                return WebBackResult("0", "保存失败！", "");
            }
        }

        /// <summary>
        /// 12-3、查询蓝牙打印样式
        /// </summary>
        /// <param name="JsonData"></param>
        /// <returns></returns>
        public ActionResult GetBluetoothPrintStyleTab(dynamic JsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }

            // This action reads the key paperID, unlike GetBluetoothPrintStyleConfig, which reads
            // printTypeID.
            string billType = JsonData.billType.ToString().Trim();
            string paperID = JsonData.paperID.ToString().Trim();

            // Only summary columns are listed here; GetBluetoothPrintStyleOfSysID returns the full
            // style.
            string sql = @" SELECT SysID,StyleID,StyleName,BillType,PaperID FROM  MdD9_Print_Style
                            WHERE BillType=@billType AND PaperID=@paperID ORDER BY SysID";

            DataTable dt = new DataTable();

            dt = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sql, new { billType, paperID });
            return WebBackResult("1", "查询成功！", SerializeDataTable(dt));
        }


        /// <summary>
        /// 12-4、还原蓝牙系统样式
        /// </summary>
        /// <param name="JsonData"></param>
        /// <returns></returns>
        public ActionResult RestoreSystemBluetoothPrintStyle(dynamic JsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }

            string sql = string.Empty;

            string sysId = JsonData.SysID.ToString().Trim();

            // Layout values are copied from the MdD9_Print_StyleModel row with the same BillType
            // and PaperID, while StyleName, BodyFixedRows and UserModify stay as they are. Without
            // a matching model row nothing is updated and the action reports failure. If several
            // model rows match, SQL Server does not define which one is used.
            sql = @" UPDATE  bps  SET  bps.LineSpacing = bpsm.LineSpacing,bps.Padding = bpsm.Padding,bps.TopMargin = bpsm.TopMargin,bps.BottomMargin = bpsm.BottomMargin,
		                                      bps.PrintTable = bpsm.PrintTable,bps.PrintCombination = bpsm.PrintCombination,bps.StyleJson = bpsm.StyleJson
                            FROM   MdD9_Print_Style bps
                            INNER JOIN MdD9_Print_StyleModel bpsm ON bps.BillType = bpsm.BillType AND bps.PaperID = bpsm.PaperID
                            WHERE  bps.SysID =@SysID";

            if (DBManager.SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(sql, new { SysID = sysId }) > 0)
            {
                return WebBackResult("1", "还原成功！", "");
            }
            else
            {
                return WebBackResult("0", "还原失败！", "");
            }
        }

        /// <summary>
        /// 12-4、删除蓝牙打印样式
        /// </summary>
        /// <param name="JsonData"></param>
        /// <returns></returns>
        public ActionResult DeletedBluetoothPrintStyle(dynamic JsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }

            string sql = string.Empty;

            string sysId = JsonData.SysID.ToString().Trim();

            // T-SQL accepts DELETE without FROM; an unknown SysID deletes nothing, and the action
            // returns the failure message.
            sql = @" DELETE MdD9_Print_Style WHERE SysID=@SysID ";
            if (DBManager.SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(sql, new { SysID = sysId }) > 0)
            {
                return WebBackResult("1", "删除成功！", "");
            }
            else
            {
                return WebBackResult("0", "删除失败！", "");
            }
        }


        /// <summary>
        /// 12-6、根据SysID查询蓝牙打印样式（编辑样式）
        /// </summary>
        /// <param name="JsonData"></param>
        /// <returns></returns>
        public ActionResult GetBluetoothPrintStyleOfSysID(dynamic JsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                JsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }

            string sysId = JsonData.SysID.ToString().Trim();

            // An unknown SysID gives an empty table, and the status is still "1".
            string sql = @" SELECT  BodyFixedRows,StyleID,StyleName,BillType,PaperID,LineSpacing,Padding,TopMargin,BottomMargin,PrintTable,PrintCombination,StyleJson
                            FROM    MdD9_Print_Style
                            WHERE   SysID = @SysID ";

            DataTable dt = new DataTable();

            dt = DBManager.SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sql, new { SysID = sysId });

            return WebBackResult("1", "查询成功！", SerializeDataTable(dt));
        }

        #endregion

        #endregion
    }
}
