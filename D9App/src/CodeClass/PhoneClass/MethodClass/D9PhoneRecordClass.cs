/*
 * Builds a SQLite copy of one company database for a phone client and hands back the name of a zip
 * holding it. DownLoadD9DB runs under a lock and first reads a stored build time; if the last
 * build was under a minute ago it returns the existing zip name at once. Otherwise it refreshes
 * unit and price tables on the server, copies a template file, fills one SQLite table per list
 * query, moves the result to a fixed name, zips it with ZipFile and records the build times.
 * IsPathInFolder keeps the file names built from request values inside the D9DB folder.
 */
using D9App.CodeClass.PublicClass;
using D9App.Controllers;
using D9App.DBManager;
using Dapper;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Web;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneRecordClass : PhoneBaseClass
    {
        /// <summary>
        /// Expects jsonData to be JSON for DownLoadD9DBModel; DbName picks the server database and
        /// the file prefix, and the last five characters of D9PhoneCode tell apart the files for
        /// each phone.
        /// </summary>
        public System.Net.Http.HttpResponseMessage DownLoadD9DB(object jsonData)
        {
            // Callers sharing LockObj run one at a time, so two requests never rebuild, move or
            // delete the same files in D9DB at once.
            lock (LockObj)
            {
                DownLoadD9DBModel modelParm = JsonConvert.DeserializeObject<DownLoadD9DBModel>(jsonData.ToString().Trim());
              
                    // TimeCheck runs before any other work on the database; its result is not used
                    // here, so only an exception from it stops the request.
                    new D9WebLoginInfoController().TimeCheck(modelParm.DbName);
                    // 截取手机编码最后5个字符
                    string TestRandom = modelParm.D9PhoneCode.Substring(modelParm.D9PhoneCode.Length - 5, 5);
                    // The Substring above needs a D9PhoneCode of at least five characters. NewTime
                    // starts at 100 so that a missing or unreadable stored time counts as stale
                    // and forces a rebuild.
                    string OldTime = "";
                    double NewTime = 100;
                    string TimerSql = " select typevalues from MdD9_SysData where typename='DbDateTimer'  ";
                    // Reads the DbDateTimer value, written near the end of each successful build;
                    // only the first column of the first row is used.
                    DataTable TimerTb = D9App.DBManager.SQLDBManger.getDbDapperHelper(modelParm.DbName).QueryToDataTable(TimerSql, null);
                    if (TimerTb.Rows.Count > 0)
                    {
                        try
                        {
                            OldTime = TimerTb.Rows[0][0].ToString();
                        }
                        catch
                        {
                        }
                    }
                    // Formatting to whole seconds and parsing back drops fractions, so the gap is
                    // measured at one-second resolution.
                    string NewDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); ;
                    if (OldTime.Length > 0)
                    {
                        // The stored value must parse as a date; a value that cannot be parsed
                        // throws here, outside any try.
                        TimeSpan TS1 = Convert.ToDateTime(NewDateTime) - Convert.ToDateTime(OldTime);
                        NewTime = TS1.TotalMinutes;
                    }
                    // Example: a stored time 40 seconds ago gives TotalMinutes about 0.67, so the
                    // zip name for this database and phone is returned with code "1" and nothing
                    // is rebuilt.
                    if (NewTime < 1)
                    {
                        // 暂不更新
                        return PublicParmBackClass.PhoneBackResult("1", "", modelParm.DbName + TestRandom + ".zip");
                    }

                    #region =====1.0 拷贝数据库并解压处理======
                    // 开始处理
                    string PhycPath = HttpContext.Current.Request.PhysicalApplicationPath;
                    if (!Directory.Exists(PhycPath + "/D9DB/"))
                    {
                        Directory.CreateDirectory(PhycPath + "/D9DB/");
                    }

                    // The working file gets an extra FnameRandom suffix, so the build fills its
                    // own file and only later takes the fixed name.
                    string TeomDbFileName = modelParm.DbName + TestRandom + FnameRandom() + ".db";
                    // The zip name has no random part, so each database and phone pair always maps
                    // to the same zip, which the early return above relies on.
                    string CopyZipDbFileName = modelParm.DbName + TestRandom + ".zip";
                    string CopyZipLocationFile = PhycPath + "/D9DB/" + CopyZipDbFileName;
                    #endregion

                    
                    {
                        string NewTeomDbFileName = PhycPath + "/D9DB/" + TeomDbFileName;
                        string CopyDbFileName = modelParm.DbName + TestRandom + ".db";
                        string NewCopyDbFileName = PhycPath + "/D9DB/" + CopyDbFileName;
                        string cnnstring2 = "Data Source=" + NewTeomDbFileName;   //仓库位置//
                        string DbFileName = PhycPath + "/App_Data/D9DB.rar";
                        string DbFolder = PhycPath + "/D9DB/";
                        // DbName and the phone code come from the request; a value such as one
                        // containing "..\" could resolve outside D9DB, so any of the three paths
                        // failing the check ends the request with code "0".
                        if (!IsPathInFolder(DbFolder, NewTeomDbFileName) || !IsPathInFolder(DbFolder, NewCopyDbFileName) || !IsPathInFolder(DbFolder, CopyZipLocationFile))
                        {
                            return PublicParmBackClass.PhoneBackResult("0", "数据库名称或手机编码无效", "数据库名称或手机编码无效");
                        }
                        // MakeTemplate is given the template path before the existence check, so
                        // the check sees whatever it left there.
                        D9SQLiteFill.MakeTemplate(DbFileName);
                        if (!File.Exists(DbFileName))
                        {
                            return PublicParmBackClass.PhoneBackResult("0", "原始数据包丢失,请重新安装软件", "原始数据包丢失,请重新安装软件");
                        }
                        // Overwrites any file already at the working name.
                        File.Copy(DbFileName, NewTeomDbFileName, true);
                        // 更新单位信息
                        SQLDBManger.getDbDapperHelper(modelParm.DbName).ExecuteNonQuery($@" 
                    DELETE FROM MdD9_Units WHERE NOT EXISTS(SELECT 1 FROM BD_Goods_UnitCommon PU WHERE LTrim(RTrim(PU.UnitName)) = LTRIM(RTRIM(MdD9_Units.FullName)));
                    INSERT INTO MdD9_Units(UnitID_,UserCode,FullName,xiwamaxtime)
                    SELECT NEWID(),UnitCode,ltrim(rtrim(UnitName)) AS UnitName ,CONVERT(VARCHAR(20),GETDATE(),120) 
                    FROM BD_Goods_UnitCommon
                    WHERE 1=1 AND NOT EXISTS(SELECT 1 FROM MdD9_Units WHERE FullName=ltrim(rtrim(UnitName)))

                    ");

                        // 更新售价信息
                        SQLDBManger.getDbDapperHelper(modelParm.DbName).ExecuteNonQuery($@"TRUNCATE TABLE MdD9_PriceType;
                    INSERT INTO dbo.MdD9_PriceType(SortNum,PriceTypeID,PriceType,PriceName,Type,SaleOrBuy,FullName,Comment)
                    SELECT DPN.PriceID AS SortNum,  DPN.ColName AS PriceID,DPN.ColName AS PriceID,DPN.ColName AS PriceName,
                    '' AS Type,'Sale' AS SaleOrBuy,DisplayName AS FullName,'' AS Comment
                    FROM BD_PriceName DPN
                    WHERE IsDisplay>0 AND PriceID<=15 
                    UNION ALL 
				    SELECT 99, 'StockPrice', 'StockPrice', 'StockPrice', '', 'Sale', '库存均价', ''
                    DELETE FROM MdD9_UserPriceLimit WHERE loginid='1';
                    INSERT INTO MdD9_UserPriceLimit(LoginId,PriceType,FullName )
                    SELECT '1', PriceType,FullName from MdD9_PriceType  order by PriceType;");


                        #region =======更新其它数据======
                        // Both procedure arguments are passed as string parameters rather than
                        // built into the SQL text.
                        var parms = new DynamicParameters();
                        parms.Add("@SysType", "1");
                        parms.Add("@XiWaMaxNum", "0");
                        string sql = $@"exec PR_MdD9_UpdateUnitsPrice @SysType,@XiWaMaxNum;";
                        SQLDBManger.getDbDapperHelper(modelParm.DbName).ExecuteNonQuery(sql, parms);
                        #endregion


                     
                        string InsertSql = string.Empty;

                        #region  生成数据库数据

                        // Each call reads one list from the server database and writes it into the
                        // named table of the working SQLite file; these run after the updates
                        // above so Units, PriceType and MdD9_UserPriceLimit carry the refreshed
                        // rows.
                        D9SQLiteFill.SQLiteDataFill(GetFeiYongCYList(modelParm.DbName, null), "FeiYong", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetATypeCYList(modelParm.DbName, null), "AType", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetIncomeCYList(modelParm.DbName, null), "Income", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetPTypeCYList(modelParm.DbName, null), "PType", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetAreaTypeCYList(modelParm.DbName, null), "AreaType", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetPTypeUnitCYList(modelParm.DbName, null), "PTypeUnit", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetPTypeBarCodeCYList(modelParm.DbName, null), "PTypeBarCode", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetBTypeCYList(modelParm.DbName, null), "BType", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetEmployeeCYList(modelParm.DbName, null), "Employee", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetStockCYList(modelParm.DbName, null), "Stock", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetDepartmentCYList(modelParm.DbName, null), "Department", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetGoodsStocksCYList(modelParm.DbName, null), "GoodsStocks", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_PricePriorityCYList(modelParm.DbName, null), "MdD9_PricePriority", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_UserRightCYList(modelParm.DbName, null), "MdD9_UserRight", cnnstring2);
                        // The extra pair maps the TypeImage column to the image type for this
                        // table only.
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_SysdataCYList(modelParm.DbName, null), "MdD9_Sysdata", cnnstring2, new string[,] { { "TypeImage", "image" } });
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_UserCYList(modelParm.DbName, null), "MdD9_User", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_UserLimitCYList(modelParm.DbName, null), "MdD9_UserLimit", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_BillNameCYList(modelParm.DbName, null), "MdD9_BillName", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetUnitsCYList(modelParm.DbName, null), "Units", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetPriceTypeCYList(modelParm.DbName, null), "PriceType", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_UserPriceLimitCYList(modelParm.DbName, null), "MdD9_UserPriceLimit", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_LatitudeCYList(modelParm.DbName, null), "MdD9_Latitude", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_ImageTypeCYList(modelParm.DbName, null), "MdD9_ImageType", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetCargoInfoCYList(modelParm.DbName, null), "CargoInfo", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetPTypeDefaultStockCargoCYList(modelParm.DbName, null), "PTypeDefaultStockCargo", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_KTypeRightCYList(modelParm.DbName, null), "MdD9_KTypeRight", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_ATypeRightCYList(modelParm.DbName, null), "MdD9_ATypeRight", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_BTypeRightCYList(modelParm.DbName, null), "MdD9_BTypeRight", cnnstring2);
                        D9SQLiteFill.SQLiteDataFill(GetMdD9_BillDefinedConfigList(modelParm.DbName, null), "BillDefinedConfig", cnnstring2);


                        #endregion
                        // One batch stamps DbDateTimer with the server time, which the one-minute
                        // check reads, and copies three settings from SS_SysCfg; it runs before
                        // zipping, so a later failure still advances DbDateTimer.
                        InsertSql = @"UPDATE MdD9_SysData SET typevalues =Convert(varchar(100), getdate(), 120)  WHERE TypeName='DbDateTimer' UPDATE  MdD9_Sysdata SET  TypeValues=(SELECT CfgValue FROM SS_SysCfg WHERE CfgName='ElyDeptStrictMatch') WHERE  TypeName='ElyDeptStrictMatch' UPDATE  MdD9_Sysdata SET  TypeValues=(SELECT CfgValue FROM SS_SysCfg WHERE CfgName='HasWhsPt') WHERE  TypeName='HasWhsPt'UPDATE  MdD9_Sysdata SET  TypeValues=(SELECT CfgValue FROM SS_SysCfg WHERE CfgName='MustRecordedSubUnit') WHERE  TypeName='MustRecordedSubUnit'";

                        SQLDBManger.getDbDapperHelper(modelParm.DbName).ExecuteNonQuery(InsertSql);
                        try
                        {
                            //删除目标文件
                            if (File.Exists(NewCopyDbFileName))
                            {
                                // Clearing attributes first lets a read-only leftover file be
                                // deleted.
                                File.SetAttributes(NewCopyDbFileName, FileAttributes.Normal);
                                File.Delete(NewCopyDbFileName);
                            }

                            //删除目标文件
                            if (File.Exists(CopyZipLocationFile))
                            {
                                File.SetAttributes(CopyZipLocationFile, FileAttributes.Normal);
                                File.Delete(CopyZipLocationFile);
                            }

                            // Path.Combine with one argument returns it unchanged, so the working
                            // file is simply renamed to the fixed .db name freed above.
                            FileInfo info = new FileInfo(NewTeomDbFileName);
                            string DbPath = Path.Combine(NewCopyDbFileName);
                            info.MoveTo(DbPath);
                            // 压缩数据包
                            string err = string.Empty;
                            // A failed zip returns code "0" with the error text, before the
                            // UpdateDBTimer write.
                            if (!ZipFile(NewCopyDbFileName, CopyZipLocationFile, out err))
                            {
                                // The zip error is logged and returned as both message fields with
                                // code "0".
                                logError.Error(err);
                                return PublicParmBackClass.PhoneBackResult("0", err, err);
                            }

                            // 更新时间插入记录
                            SQLDBManger.getDbDapperHelper(modelParm.DbName).ExecuteNonQuery("update MdD9_SysData set typevalues='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'      where typename='UpdateDBTimer'  ");

                            // Success returns the fixed zip name, which the client uses to fetch
                            // the file.
                            return PublicParmBackClass.PhoneBackResult("1", "", CopyZipDbFileName);
                        }
                        catch (Exception e1)
                        {
                            // After logging, files in D9DB created more than a day ago are purged;
                            // example: a file created 30 hours ago gives 1.25 days and is deleted,
                            // while one from 20 hours ago stays.
                            logError.Error(e1.ToString());
                            DirectoryInfo FolderPath = new DirectoryInfo(PhycPath + "/D9DB/");
                            foreach (var info in FolderPath.GetFiles())
                            {
                                if ((new TimeSpan(DateTime.Now.Ticks).Subtract(new TimeSpan(info.CreationTime.Ticks))).TotalDays > 1)
                                {
                                    try
                                    {
                                        // A file that cannot be deleted is skipped so the rest of
                                        // the purge continues.
                                        info.Delete();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }


                            // Even after an exception the result code is "1", carrying the working
                            // .db name instead of the zip name.
                            return PublicParmBackClass.PhoneBackResult("1", "", TeomDbFileName);
                        }
                    }
            }
        }
        /// <summary>
        /// Normalizes the folder to a full path ending in exactly one separator, so a sibling such
        /// as "D9DBx" cannot pass a prefix match; the comparison ignores case, and any path error
        /// from GetFullPath yields false.
        /// </summary>
        private static bool IsPathInFolder(string folder, string filePath)
        {
            try
            {
                string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(filePath).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="zipFilePath"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        protected static bool ZipFile(string FilePath, string zipFilePath, out string err)
        {
            // A null FilePath does not equal string.Empty, so it passes this check and fails
            // inside the try, where the exception text becomes err.
            err = "";
            if (FilePath == string.Empty)
            {
                err = "要压缩的文件不能为空！";
                return false;
            }
            try
            {
                // File.Create replaces any existing zip at zipFilePath; the using block disposes
                // the stream on both paths.
                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFilePath)))
                {
                    // In SharpZipLib levels run from 0 to 9, so 9 asks for the strongest
                    // compression.
                    s.SetLevel(9); // 压缩质量和压缩速度的平衡点
                    byte[] buffer = new byte[4096];
                    // The entry takes only the file name, so the archive holds a single file with
                    // no folder path.
                    ZipEntry entry = new ZipEntry(Path.GetFileName(FilePath));
                    entry.DateTime = DateTime.Now;
                    s.PutNextEntry(entry);
                    using (FileStream fs = File.OpenRead(FilePath))
                    {
                        int sourceBytes;
                        do
                        {
                            // Copies in 4096-byte chunks; the last Read returns 0, the Write of
                            // zero bytes does nothing, and the loop ends.
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            s.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                    // Finish writes the zip's closing directory, without which the archive cannot
                    // be read.
                    s.Finish();
                    s.Close();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; the caller logs it and returns it.
                err = ex.Message;
                return false;
            }
            return true;
        }
    }
}
