/*
 * Serves JSON endpoints over image upload records: each action reads the raw request body itself,
 * parses it as dynamic JSON, and queries or updates the MDD9_UpLoadImage header table and its
 * MDD9_UpLoadImage_list detail rows through the D9DbName helper. Listing builds a filter from
 * optional fields, pages the headers, then fetches each header's images and spreads the paths of
 * files found on disk into one column per image type. Soft delete and restore flip the Deleted
 * flag on a header and its details together. Downloading zips matching files into ~/UserData/ and
 * returns that relative path, which the removal action later accepts to delete the archive, but
 * only inside that folder.
 */
using System;
using System.Web.Mvc;
using System.Data;
using D9App.DBManager;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;
using System.Drawing;


namespace D9App.Controllers
{
    public class D9WebUploadImagesController : WebBaseController
    {
        #region 获取网估 上传图片
        public ActionResult GetD9WebUploadImage(dynamic jsonData)
        {
            // The body is read here and replaces whatever was bound to jsonData, so all input
            // comes from the raw JSON; a missing property such as Page fails at its ToString call.
            using (StreamReader reader = new StreamReader(this.Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd());
            }
            string sqlWhere = "";
            string PAGE = jsonData.Page.ToString().Trim();
            string PAGESIZE = jsonData.PageSize.ToString().Trim();
            string BEGINDATE = jsonData.BeginDate.ToString().Trim();
            string ENDDATE = jsonData.EndDate.ToString().Trim();
            string LOGINID = jsonData.LoginID.ToString().Trim();
            string BTypeID = jsonData.BTypeID.ToString().Trim();
            string isDeleted = jsonData.Deleted.ToString().Trim();
            // The parameter object is always built, even for empty fields, but a parameter only
            // takes effect once its clause is appended below.
            var obj = new
            {
                Page = Convert.ToInt32(PAGE),
                PageSize = Convert.ToInt32(PAGESIZE),
                BeginDate = BEGINDATE + " 00:00:00",
                EndDate = ENDDATE + " 23:59:59",
                LoginID = LOGINID,
                BTypeID = BTypeID
            };
            // The date filter needs both ends; a single date is ignored rather than used as an
            // open range.
            if (!String.IsNullOrEmpty(BEGINDATE) && !String.IsNullOrEmpty(ENDDATE))
            {
                sqlWhere += @" AND UI.BILLDATE BETWEEN @BeginDate AND @EndDate ";
            }
            if (!String.IsNullOrEmpty(LOGINID))
            {
                sqlWhere += @" AND UI.ETYPEID=@LoginID ";
            }
            if (!String.IsNullOrEmpty(BTypeID))
            {
                sqlWhere += @" AND UI.BTYPEID=@BTypeID ";
            }
            // Any non-empty Deleted value, whatever its text, widens the result to deleted and
            // active rows; empty keeps only active rows.
            if (!String.IsNullOrEmpty(isDeleted))
            {
                sqlWhere += @" AND (UI.DELETED=1 OR UI.DELETED=0) ";
            }
            else
            {
                sqlWhere += @" AND UI.DELETED=0 ";
            }
            Dictionary<string, object> dict = new Dictionary<string, object>();
            string sqlTotal = @"SELECT UI.NUM FROM MDD9_UpLoadImage UI WHERE 1=1 " + sqlWhere;
            // The total is the number of rows the unpaged query returns, counted client-side from
            // the fetched NUM column.
            int total = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sqlTotal, obj).Rows.Count;
            // Page is a row offset, not a page number: SYSID is numbered by NUM, so Page=20 and
            // PageSize=10 return rows 21 to 30.
            string sqlGetData = @"SELECT * FROM (SELECT ROW_NUMBER() OVER(ORDER BY UI.NUM) SYSID,ISNULL(B.BTYPENAME,'-') BTYPENAME,ISNULL(U.LOGINNAME,'-') LOGINNAME,
                UI.BILLDATE,UI.ADDRESS,UI.COMMENT,UI.NUM,UI.GPS,UI.BILLID,UI.DELETED 
                FROM MDD9_UpLoadImage UI LEFT JOIN MDD9_User U ON UI.ETYPEID=U.LOGINID AND U.DELETED=0
                LEFT JOIN BD_BTYPE B ON B.BTYPEID=UI.BTYPEID WHERE 1=1 " + sqlWhere + @") TB WHERE TB.SYSID BETWEEN @Page + 1 AND @Page + @PageSize ";
            DataTable list = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(sqlGetData, obj);
            DataColumn imageCount = new DataColumn("IMAGECOUNT");
            list.Columns.Add(imageCount);
            // IMAGECOUNT is moved to ordinal 5 so it sits before the image type columns inserted
            // at ordinal 6 below.
            list.Columns["IMAGECOUNT"].SetOrdinal(5);
            for (int i = 0; i < list.Rows.Count; i++)
            {
                var billId = new{ BillID = list.Rows[i]["BILLID"].ToString()};
                // Images come ordered by type and then by detail row, so all images of one type
                // are consecutive, which the grouping loop below depends on.
                DataTable pic = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT UL.IMGIN,ISNULL(IT.TYPENAME,'') TYPENAME FROM MDD9_UpLoadImage_list UL
                    LEFT JOIN MDD9_ImageType IT ON IT.TYPELID=UL.IMAGETYPEID WHERE UL.BILLID=@BillID  AND IT.DELETED=0 AND IT.ISSTOP=0  ORDER BY IT.TYPELID,UL.DETAILROWID", billId);
                // The count covers every listed image, including those whose file is missing on
                // disk and so never appear in a type column.
                list.Rows[i]["IMAGECOUNT"] = pic.Rows.Count;
                if (pic.Rows.Count > 0)
                {
                    string fristTYPENAME = pic.Rows[0]["TYPENAME"].ToString();
                    DataColumn column = new DataColumn(fristTYPENAME);
                    // Type columns are shared by the whole table; a header that has no images of a
                    // type leaves that cell unset.
                    if (!list.Columns.Contains(fristTYPENAME))
                    {
                        list.Columns.Add(column);
                        // Each new type column is inserted at ordinal 6, so a type added later
                        // pushes earlier ones to the right.
                        list.Columns[fristTYPENAME].SetOrdinal(6);
                    }
                    ArrayList typeimgs = new ArrayList();
                    for (int j = 0; j < pic.Rows.Count; j++)
                    {
                        // typeimgs collects the paths of the current type; after each existing
                        // file the cell is rewritten with all paths so far joined by "|", e.g.
                        // "a.jpg|b.jpg".
                        if (pic.Rows[j]["TYPENAME"].ToString() == fristTYPENAME)
                        {
                            if (System.IO.File.Exists(HttpContext.Current.Server.MapPath("~/" + pic.Rows[j]["IMGIN"].ToString())))
                            {
                                typeimgs.Add(pic.Rows[j]["IMGIN"].ToString());
                                list.Rows[i][fristTYPENAME] = string.Join("|", typeimgs.ToArray());
                            }
                        }
                        else
                        {
                            // A new type name starts a fresh list, and the same existence check
                            // and join are applied to the row that starts it.
                            typeimgs.Clear();
                            fristTYPENAME = pic.Rows[j]["TYPENAME"].ToString();
                            DataColumn column2 = new DataColumn(fristTYPENAME);
                            if (!list.Columns.Contains(fristTYPENAME))
                            {
                                list.Columns.Add(column2);
                                list.Columns[fristTYPENAME].SetOrdinal(6);
                            }
                            if (System.IO.File.Exists(HttpContext.Current.Server.MapPath("~/" + pic.Rows[j]["IMGIN"].ToString())))
                            {
                                typeimgs.Add(pic.Rows[j]["IMGIN"].ToString());
                                list.Rows[i][fristTYPENAME] = string.Join("|", typeimgs.ToArray());
                            }
                        }
                    }
                }
            }
            dict.Add("Total", total);
            dict.Add("TableList", SerializeDataTable(list));
            return WebBackResult("1", "", dict);
        }
        #endregion

        #region 查询单条 对应流水号的照片 JsonData
        public ActionResult GetD9WebUploadImage_List(dynamic jsonData)
        {
            using (StreamReader reader = new StreamReader(this.Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd());
            }
            var obj = new
            {
                BillID = jsonData.BillID.ToString().Trim(),
            };
            // WIDTH and HEIGHT start as empty strings so they stay blank for images that cannot be
            // measured.
            DataTable dt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT UL.IMGIN URL,UL.COMMENT,IT.TYPENAME,'' WIDTH,'' HEIGHT FROM MDD9_UPLOADIMAGE_LIST UL LEFT JOIN MDD9_IMAGETYPE IT ON IT.TYPELID=UL.IMAGETYPEID 
                WHERE UL.BILLID=@BillID AND IT.DELETED=0 ORDER BY UL.IMAGETYPEID,UL.DETAILROWID", obj);
            foreach (DataRow row in dt.Rows)
            {
                string imgPath = HttpContext.Current.Server.MapPath("~/" + row["URL"].ToString());
                // Rows whose file is missing are kept in the result with blank sizes, not removed.
                if (!System.IO.File.Exists(imgPath))
                {
                    continue;
                }
                try
                {
                    // The Bitmap constructor throws ArgumentException for a file it cannot read as
                    // an image; that row simply keeps its blank sizes.
                    using (Bitmap bitmap = new Bitmap(imgPath))
                    {
                        int width = bitmap.Size.Width;
                        int height = bitmap.Size.Height;
                        row["WIDTH"] = width.ToString();
                        row["HEIGHT"] = height.ToString();
                    }
                }
                catch (ArgumentException)
                {
                }
            }
            return WebBackResult("1", "", SerializeDataTable(dt));
        }
        #endregion

        #region 删除 网估图片 对应BILLNUM的 上传图片Deleted=1
        public ActionResult DeleteD9WebUploadImage(dynamic jsonData)
        {
            using (StreamReader reader = new StreamReader(this.Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd());
            }
            var obj = new
            {
                Num = jsonData.Num.ToString().Trim(),
            };
            // Both updates run as one batch; the detail update finds its BillIDs through the
            // header row, which still exists because deletion only sets the flag.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"update MDD9_UpLoadImage set Deleted=1 Where Num=@Num;
                update MDD9_UpLoadImage_list set Deleted=1 Where BillID in (Select BillID from MDD9_UpLoadImage where Num=@Num);", obj) > 0)
            {
                return WebBackResult("1", "删除成功。", "");
            }
            else
            {
                return WebBackResult("0", "删除失败。", "");
            }
        }
        #endregion

        #region 还原 网估图片 对应BILLNUM的 上传图片Deleted=0
        public ActionResult UpdateD9WebUploadImageDeleted(dynamic jsonData)
        {
            using (StreamReader reader = new StreamReader(this.Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd());
            }
            var obj = new
            {
                Num = jsonData.Num.ToString().Trim(),
            };
            // Mirrors the delete batch with Deleted=0, restoring the header and all its detail
            // images together.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"update MDD9_UpLoadImage set Deleted=0 Where Num=@Num;
                update MDD9_UpLoadImage_list set Deleted=0 Where BillID in (Select BillID from MDD9_UpLoadImage where Num=@Num);", obj) > 0)
            {
                return WebBackResult("1", "还原成功。", "");
            }
            else
            {
                return WebBackResult("0", "还原失败。", "");
            }
        }
        #endregion

        #region 获取对应单据信息 路径 生成ZIP压缩包
        public ActionResult DownLoadD9WebUploadImage(dynamic jsonData)
        {
            using (StreamReader reader = new StreamReader(this.Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd());
            }
            string sqlWhere = "";
            string BEGINDATE = jsonData.BeginDate.ToString().Trim();
            string ENDDATE = jsonData.EndDate.ToString().Trim();
            string LOGINID = jsonData.LoginID.ToString().Trim();
            string BTypeID = jsonData.BTypeID.ToString().Trim();
            string isDeleted = jsonData.Deleted.ToString().Trim();
            var obj = new { 
                BeginDate = BEGINDATE + " 00:00:00",
                EndDate = ENDDATE + " 23:59:59",
                LoginID = LOGINID,
                BTypeID = BTypeID
            };
            if (!String.IsNullOrEmpty(BEGINDATE) && !String.IsNullOrEmpty(ENDDATE))
            {
                sqlWhere += @" AND UI.BILLDATE BETWEEN @BeginDate AND @EndDate ";
            }
            if (!String.IsNullOrEmpty(LOGINID))
            {
                sqlWhere += @" AND UI.ETYPEID=@LoginID ";
            }
            if (!String.IsNullOrEmpty(BTypeID))
            {
                sqlWhere += @" AND UI.BTYPEID=@BTypeID ";
            }
            if (!String.IsNullOrEmpty(isDeleted))
            {
                sqlWhere += @" AND (UI.DELETED=1 OR UI.DELETED=0) ";
            }
            else
            {
                sqlWhere += @" AND UI.DELETED=0 ";
            }
            // Uses the same filter as the listing but no paging, so every matching detail image
            // path is returned.
            DataTable listPaths = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT UIL.IMGIN FROM MDD9_UpLoadImage UI,MDD9_UpLoadImage_list UIL WHERE UIL.BillId=UI.BillId " + sqlWhere, obj);
            if (listPaths.Rows.Count > 0)
            {
                // Paths are prefixed with "~/" so MapPath resolves them from the application root,
                // as in the listing.
                string[] filenames = listPaths.AsEnumerable().Select<DataRow, string>(d => { return "~/" + d.Field<string>("IMGIN"); }).ToArray();
                string[] existingFiles = filenames.Where<string>(f => { return System.IO.File.Exists(HttpContext.Current.Server.MapPath(f)); }).ToArray();
                // Only when no file exists is the request refused; otherwise missing files are
                // dropped silently and the rest are zipped.
                if (filenames.Length > 0 && existingFiles.Length == 0)
                {
                    return WebBackResult("0", "抱歉,我们查询到您有" + filenames.Length.ToString() + "张图片已被删除。", "");
                }
                // The archive name is the current time to the second; File.Create overwrites an
                // existing file of the same name.
                string ZipName = DateTime.Now.ToString("yyyyMMddHHmmss");
                string filePath = HttpContext.Current.Server.MapPath("~/UserData/" + ZipName + ".Zip");
                ZipOutputStream s = new ZipOutputStream(System.IO.File.Create(filePath));
                s.SetLevel(6);
                ZipFileDictory(existingFiles, s);
                // Finish writes the zip directory before Close releases the underlying file
                // stream.
                s.Finish();
                s.Close();
                if (System.IO.File.Exists(filePath))
                {
                    // The returned value is the relative path that RemoveD9WebUploadImageZip
                    // expects as its Path input.
                    return WebBackResult("1", "/UserData/" + ZipName + ".Zip", "");
                }
                else
                {
                    return WebBackResult("0", "压缩包生成失败,请重试。", "");
                }
            }
            else
            {
                return WebBackResult("0", "在此范围内未能找到任何图片。", "");
            }
        }
        #endregion

        #region 压缩文件(文件夹)
        /// <summary>
        /// 压缩文件(文件夹)
        /// </summary>
        /// <param name="files">文件路径集合</param>
        /// <param name="s">压缩对象</param>
        public void ZipFileDictory(string[] files, ZipOutputStream s)
        {
            ZipEntry entry = null;
            FileStream fs = null;
            Crc32 crc32 = new Crc32();
            try
            {
                // A "/" entry is written first, before any file entry.
                entry = new ZipEntry(@"/");
                s.PutNextEntry(entry);
                s.Flush();

                // 设置压缩文件目录
                foreach (string file in files)
                {
                    // 打开压缩文件
                    fs = System.IO.File.OpenRead(HttpContext.Current.Server.MapPath(file));
                    // Each file is read whole into memory, so the archive is built one full file
                    // buffer at a time.
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);
                    // Entries carry only the file name, so the folder part of each path is dropped
                    // inside the archive.
                    entry = new ZipEntry(Path.GetFileName(HttpContext.Current.Server.MapPath(file)));

                    entry.DateTime = DateTime.Now;
                    entry.Size = fs.Length;

                    fs.Close();

                    // Size and Crc are set on the entry before PutNextEntry, from the same buffer
                    // that is then written.
                    crc32.Reset();
                    crc32.Update(buffer);

                    entry.Crc = crc32.Value;
                    s.PutNextEntry(entry);

                    s.Write(buffer, 0, buffer.Length);
                }
            }
            finally
            {
                // 关闭资源
                if (fs != null)
                {
                    // Closes a stream left open if reading or writing threw; after a normal run it
                    // was already closed in the loop.
                    fs.Close();
                    fs = null;
                }
                if (entry != null)
                {
                    entry = null;
                }
                GC.Collect();
            }
        }
        #endregion

        #region 删除网讲ZIP压缩包
        public ActionResult RemoveD9WebUploadImageZip(dynamic jsonData)
        {
            using (StreamReader reader = new StreamReader(this.Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd());
            }
            string Path = jsonData.Path.ToString().Trim();
            // Path is joined after "~", so it is expected to start with "/"; it must resolve
            // inside ~/UserData/ and exist before anything is deleted.
            if (!String.IsNullOrEmpty(Path) && IsUserDataFile(HttpContext.Current.Server.MapPath("~" + Path)) && System.IO.File.Exists(HttpContext.Current.Server.MapPath("~" + Path)))
            {
                System.IO.File.Delete(HttpContext.Current.Server.MapPath("~" + Path));
                return WebBackResult("1", "删除成功。", "");
            }
            else
            {
                return WebBackResult("0", "参数错误。", "");
            }
        }

        /// <summary>
        /// Resolves both paths fully before comparing, so ".." segments are collapsed:
        /// "/UserData/a.Zip" passes, while "/UserData/../x" resolves outside and fails.
        /// </summary>
        private static bool IsUserDataFile(string file)
        {
            string folder = System.IO.Path.GetFullPath(HttpContext.Current.Server.MapPath("~/UserData/"));
            // A trailing separator is added so a sibling folder such as UserDataX cannot match the
            // prefix check.
            if (!folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                folder += System.IO.Path.DirectorySeparatorChar;
            }
            return System.IO.Path.GetFullPath(file).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region 照片类别 是否停用
        public ActionResult UpdateD9WebImageType(dynamic jsonData)
        {
            using (StreamReader reader = new StreamReader(this.Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd());
            }
            string sql = "";
            // ImageType is serialized back to text and reparsed as a JArray so each element can be
            // indexed by its field names.
            JArray obj = JsonConvert.DeserializeObject<dynamic>(jsonData.ImageType.ToString());
            foreach (var oj in obj) {
                if (!String.IsNullOrEmpty(oj["NUM"].ToString())) {
                    // Rows with a NUM are updated; SortNum is the element's position plus one, so
                    // the third element gets 3, and NUM and ISSTOP are converted to numbers before
                    // being placed into the text.
                    sql += "update MDD9_ImageType set TypeName='" + oj["TYPENAME"].ToString().Replace("'", "''") + "',SortNum=" + (obj.IndexOf(oj) + 1) + ",isStop=" + Convert.ToInt32(oj["ISSTOP"]) + " Where Num=" + Convert.ToInt64(oj["NUM"]) + ";";
                }
                else {
                    // Rows without a NUM are inserted with a new GUID in "N" format (32 hex
                    // digits, no hyphens) as TypelID; single quotes in the text values are
                    // doubled.
                    sql += "insert into MDD9_ImageType(SysType,TypelID,TypeName,TypeUserCode,IsStop,SortNum) values (0,'" + System.Guid.NewGuid().ToString("N") + "','" + oj["TYPENAME"].ToString().Replace("'", "''") + "','" + 
                        GetChars(oj["TYPENAME"].ToString()).ToString().Replace("'", "''") + "'," + Convert.ToInt32(oj["ISSTOP"]) + "," + (obj.IndexOf(oj) + 1) + ");";
                }
            }
            // All statements run as one batch, and any affected-row result above zero is reported
            // as saved.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(sql) > 0)
            {
                return WebBackResult("1", "保存成功。", "");
            }
            else
            {
                return WebBackResult("0", "保存失败。", "");
            }
        }

        #endregion

    }
}
