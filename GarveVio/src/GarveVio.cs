/*
 * Stores licence-dongle state in D9AccountList rows and checks it against a verification date.
 * DogInfo holds one dongle's fields, with defaults and a copy method. dataBaseOper is a set of
 * static methods, and each one opens its own DbHelper from a connection string or from the shared
 * WebDog settings, runs parameterized SQL and disposes the helper. WebDog carries the shared
 * state: the connection strings, the master and business database names, the IsSysEdit flag, and
 * logString, which the catch blocks append to with "※" separators and writeFindDogLog saves.
 * updateSyncParams builds a request dictionary from a stored row, and updateCacheInfo and
 * updateFreshCacheDogData write dictionaries keyed like a dog response back into the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Management;
using System.Data;
using System.Web.Services.Protocols;
using Newtonsoft.Json;
using Carpa.Web.Script;

namespace GarveVio
{
    /// <summary>
    /// Public mutable fields describe one dongle, so any holder can change them in place; Clone is
    /// the way to get an independent snapshot.
    /// </summary>
    public class DogInfo : ICloneable 
    {
        public string strDogRegionName;		//当前加密锁的区域中文名称; 
        public string strDogRegionCode;		//当前加密锁的区域英文编码; 
        public string strDogID;					//当前加密锁的ID编码;
        public string strDogType;				//当前加密锁的类型;
        public string strFirstUseDate;	//当前加密锁的首次使用日期
        public string strRegDate;	//当前加密锁的注册日期
        public string strUserCardNo;			//当前加密锁的关联账套数
        public string strRegClientName;	//软件注册客户名称
        public string strRegFlag;				//软件是否注册，Y注册，N未注册												   
        public string strBrainPower;		//加密锁的锁级 （00超级狗，01业务狗，02账号狗）
        public string strIpLimit;				//登陆限制狗类型（00登陆限制，01登陆不限制） 
        public int intAccountNumber;		//单机版最大账套个数
        public int intDogUserCount;			//加密锁允许用户个数
        public int intDogSymbol;				//加密锁的对应盘符
        public int ifDogValid;					//当前加密锁是否有效 如果发生异常时的标志 （0正常，-1验证锁时出错）
        /// <summary>
        /// An int flag that starts at 0, like ifDogValid, rather than a "Y"/"N" string like
        /// strRegFlag.
        /// </summary>
        public int isUseAcSystem;
        public string CentificateNum;		//证书编号
        public string CentificateNo;		//证书编号(带V)
        public int remainDay;            //剩余使用日期
        public string isTopDog ;          //是否母锁
        public string CorpTel;
        public string Mobil;
        public string EMail;
        public bool isSstages;         //加密锁是否分期
        public string isSstagesEndDate;//加密锁分期截至日期
        /// <summary>
        /// Kept as a string with "0" as its starting value, even though it sits next to integer
        /// counters.
        /// </summary>
        public string rgday;
        /// <summary>
        /// The constructor never sets posDno or posUserCount, so a new instance has posDno null and
        /// posUserCount 0, while every other string field starts non-null.
        /// </summary>
        public string posDno;
        public int posUserCount;

        /// <summary>
        /// Every string field except posDno gets an empty string or a fixed code, so callers can
        /// compare them without null checks. strBrainPower "00" and strIpLimit "01" match the codes
        /// listed in their field comments.
        /// </summary>
        public DogInfo()
        {

            this.strDogID = string.Empty;

            this.strDogType = string.Empty;

            this.strUserCardNo = string.Empty;

            this.strRegClientName = string.Empty;

            this.strRegFlag = string.Empty;

            this.strDogRegionName = string.Empty;

            this.strDogRegionCode = string.Empty;

            this.strFirstUseDate = string.Empty;
            this.strRegDate = string.Empty;
            this.strBrainPower = "00";
            this.strIpLimit = "01";

            // A new instance allows 3 accounts until the real value is loaded.
            this.intAccountNumber = 3;
            this.intDogUserCount = 0;
            // -1 is the starting drive value until one is recorded, so 0 is not taken as a real
            // drive.
            this.intDogSymbol = -1;
            this.ifDogValid = 0;
            this.isUseAcSystem = 0;
            this.CentificateNo = string.Empty;
            this.CentificateNum = string.Empty;
            this.remainDay= 0 ;
            this.isTopDog = "0";
            this.CorpTel = string.Empty;
            this.Mobil = string.Empty;
            this.EMail = string.Empty;
            this.isSstages = false;
            this.isSstagesEndDate = string.Empty;
            this.rgday = "0";
        }

        #region ICloneable 成员
        /// <summary>
        /// The explicit ICloneable member forwards to the typed Clone, so interface callers and
        /// direct callers get the same copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion

        /// <summary>
        /// MemberwiseClone copies every field. All fields are strings, ints or a bool, so changing
        /// a field on the copy never changes the original.
        /// </summary>
        public DogInfo Clone()
        {
            return (DogInfo)this.MemberwiseClone();
        }

    }

    /// <summary>
    /// Holds no state of its own. Results either come back through return values and ref strings,
    /// or are written into WebDog fields and dictionaries passed in by the caller.
    /// </summary>
    public static class dataBaseOper
    {
        /// <summary>
        /// 判断狗是否出错
        /// </summary>
        /// <param name="dogNumber"></param>
        /// <returns></returns>
        public static  int getDogRemainDays(string dogNumber, string productName, string sysdataDbConStr, string currentDbConStr, string dogServerDate,ref string retMsg)
        {
            // Result codes: 1 means there is no row with this dog number and regflag = 1; 2 means
            // the decrypted end date is 2999-12-01; 3 means already past the end date; 4 means 0
            // to 30 days remain; 0 means more than 30 days remain. For code 0, retMsg keeps
            // whatever the caller passed in.
            int retFlag = 0;
            using (DbHelper sp = AppUtils.CreateDbHelper(sysdataDbConStr))
            {
                //修改D9AccountList里面的日期
                sp.AddParameter("@dogServerDate", dogServerDate);
                // Runs before the lookup and has no WHERE clause, so every row in the table gets
                // the new dogserverdate, even when the dog is later found unregistered.
                sp.ExecuteNonQuerySQL(string.Format(@"update D9AccountList set dogserverdate = @dogServerDate"));

                sp.AddParameter("@dognumber", dogNumber);

                // Only a registered row counts, so an unregistered or unknown dog returns 1 before
                // any date parsing.
                DataRow dataRow = sp.ExecuteFirstRowSQL("select * from D9AccountList where DogNumber = @dognumber and regflag = 1");
                if (dataRow == null)
                {
                    retFlag = 1;
                    retMsg = "";
                    return retFlag;
                }
                // The end date is stored encrypted, with the dog number as the key. Removing "
                // 00:00:00" makes the date-only and midnight forms of the same day compare equal
                // in the check below.
                string enfindate = AppUtils.posOmDecrypt(dataRow["enfindate"].ToString(), dogNumber).Replace(" 00:00:00", "");
                if (enfindate == "2999-12-01 00:00:00" || enfindate == "2999-12-01")
                {


                    retFlag = 2;
                    retMsg = "";
                    return retFlag;
                }
                // Convert.ToDateTime throws on text it cannot parse. Nothing here catches it, so
                // the exception reaches the caller after the using block disposes the helper.
                DateTime serverTime = Convert.ToDateTime(dogServerDate);
                DateTime enfinDate = Convert.ToDateTime(enfindate);
                // Both sides are cut to .Date, so the time of day never adds or removes a day. For
                // example, an end date ten days after the server date gives remainDays 10, code 4,
                // and a message naming 10 days.
                TimeSpan span = enfinDate.Date - serverTime.Date;
                int remainDays = span.Days; //剩余天数
                if (remainDays < 0)
                {
                    retMsg = "对不起，您使用的软件已过期，请联系您的软件销售商进行续费，谢谢您的支持！";
                    retFlag = 3;
                }
                // This does not overlap the expired branch. 0 days shows "今" (today), so a licence
                // ending on the server date still gets code 4, not 3.
                if (remainDays >= 0 && remainDays <= 30)
                {
                    retMsg = string.Format("【欢迎使用本软件】\n\n您使用的软件即将到期，如果不续费该软件将在 {0} 天之后不能使用！\n\n 请联系您的软件销售商进行续费，谢谢您的支持！", remainDays == 0 ? "今" : remainDays.ToString());
                    retFlag = 4;
                }
            }
            return retFlag;
        }

        /// <summary>
        /// 检验狗的使用时间是否超出限制时间
        /// </summary>
        /// <param name="dogNumber"></param>
        public static bool getDogLimitDaysOutOfDateRange(string dogNumber,string productName, string sysdataDbConStr, string currentDbConStr, string towsd,ref string retMsg)
        {
            // Returns true and fills retMsg only when the days since first use are at least 0 and
            // below LimitDays. For example, with a limit of 30 and 12 days used, the message says
            // 18 days remain and 12 are used. Otherwise it returns false and retMsg is unchanged.
            bool retFlag = false;
            //获取狗的首次使用日期
            DateTime firstUserDate = GetFirstUseData(dogNumber, productName, sysdataDbConStr);
            //获取服务器日期
            DateTime hostTime = Convert.ToDateTime(GarveVio.getVerificaDate(towsd));
            TimeSpan span = hostTime.Date - firstUserDate.Date;

            //获取限制日期
            int limitDay = getDogLimitDay(dogNumber, sysdataDbConStr);
            //判断相差天数
            int days = span.Days;
            if (days >= 0 && days < limitDay)
            {
                if (days < limitDay)
                {
                    retMsg = string.Format("【欢迎使用本软件】\n\n"
                          + "（1） 您使用的软件还没有被注册，如果不注册该软件将在 {0} 天后不能使用！\n\n"
                          + "（2） 首次使用时间为 {1} ，当前服务器时间为 {2} ，已使用 {3} 天，剩余使用时间 {0} 天；\n\n"
                          + "（3） 注册后将不再显示本窗口，您的注册会使您的软件更加的完善，同时您的合法权益将得到保障；\n\n"
                          + "（4） 电子注册功能请使用在线注册功能，谢谢您的支持！", limitDay - days, firstUserDate.ToString("yyyy-MM-dd"), hostTime.ToString("yyyy-MM-dd"), days);
                    retFlag = true;
                }
                else
                {
                    retMsg = string.Format("【欢迎使用本软件】\n\n"
                         + "（1） 您使用的软件还没有被注册，如果不注册该软件将在今天后不能使用！\n\n"
                         + "（2） 首次使用时间为 {0} ，当前服务器时间为 {1} ，已使用 {2} 天；\n\n"
                         + "（3） 注册后将不再显示本窗口，您的注册会使您的软件更加的完善，同时您的合法权益将得到保障；\n\n"
                         + "（4） 电子注册功能请使用在线注册功能，谢谢您的支持！",
                         firstUserDate.ToString("yyyy-MM-dd"), hostTime.ToString("yyyy-MM-dd"), days);

                    retFlag = true;

                }

            }

            return retFlag;
        }

        /// <summary>
        /// 获取限制日期
        /// </summary>
        /// <param name="dogNumber"></param>
        /// <returns></returns>
        private static int getDogLimitDay(string dogNumber, string sysdataDbConStr)
        {
            // Rows whose dognumber is NULL or empty are skipped, and TOP 1 picks a single row if
            // the number repeats. Without a matching row the limit stays 0. A NULL LimitDays would
            // make Convert.ToInt32 throw.
            int retFlag = 0;
            using (DbHelper sp = AppUtils.CreateDbHelper(sysdataDbConStr))
            {
                sp.AddParameter("@dogNumber", dogNumber);
                DataRow dataRow = sp.ExecuteFirstRowSQL("SELECT TOP 1 v.LimitDays FROM dbo.D9AccountList v  WHERE ISNULL(V.dognumber,'')<>'' AND [dogNumber] = @dogNumber");
                if (dataRow != null)
                {
                    retFlag = Convert.ToInt32(dataRow["LimitDays"]);
                }
            }

            return retFlag;
        }

        /// <summary>
        /// 获取加密锁的首次使用日期
        /// </summary>
        /// <param name="dogNumber"></param>
        /// <returns></returns>
        public static DateTime GetFirstUseData(string dogNumber, string productName,string sysdataDbConStr)
        {
            // Today's date is the starting value and also the GetValue default, so a missing
            // regdate makes the dog count as first used today.
            DateTime retFlag = DateTime.Now.Date;
            using (DbHelper sp = AppUtils.CreateDbHelper(sysdataDbConStr))
            {
                sp.AddParameter("@dogNumber", dogNumber);
                // The query matches on dognumber only, ignoring regflag and dbName, unlike
                // getDogRemainDays.
                retFlag = sp.SelectFirstRow("select regdate from D9AccountList where  dogNumber=@dogNumber").GetValue<DateTime>("regdate", DateTime.Now.Date);
            }
            return retFlag;
        }
        /// <summary>
        /// 登陆验证锁信息
        /// </summary>
        /// <returns></returns>
        public static IHashObject loginValidateDogDb()
        {
            // Reads the first D9AccountList row in the master database whose dbName equals the
            // current business database, as named by WebDog, and returns it as-is for login
            // checks.
            IHashObject hoD9AccountList;
            using (DbHelper sp = AppUtils.CreateDbHelper(WebDog.descSysdataDbStr))
            {
                sp.AddParameter("@ztVersion", WebDog.ztVersion);
                sp.AddParameter("@ywDbName", WebDog.ywDb);
                hoD9AccountList = sp.SelectFirstRow(string.Format(@" SELECT   * 
                                                              FROM    [{0}].dbo.D9AccountList 
                                                              WHERE    dbName=@ywDbName", WebDog.masterDb));
            }
            return hoD9AccountList;
        }

        /// <summary>
        /// 更新内存类中是否更新规则库选项
        /// </summary>
        /// <param name="ztVersion"></param>
        public static void updateValidateRuleDb(string ztVersion)
        {
            // Clears IsSysEdit in the table for every row with this ztVersion, then mirrors 0 into
            // WebDog.IsSysEdit. The memory flag changes only after the SQL succeeds, so a failed
            // update leaves it as it was. updateCacheInfo and updateFreshCacheDogData set the
            // column back to 1.
            using (DbHelper sp = AppUtils.CreateDbHelper(WebDog.descSysdataDbStr))
            {
                sp.AddParameter("@ztVersion", ztVersion);
                sp.ExecuteNonQuerySQL(string.Format(@"  UPDATE  [{0}].dbo.D9AccountList 
                                                                SET     IsSysEdit=0  
                                                                WHERE    ztVersion=@ztVersion", WebDog.masterDb));
                WebDog.IsSysEdit = 0;
            }
        }

        /// <summary>
        /// 载入系统配置文件
        /// </summary>
        public static IHashObject loadConfigDb()
        {
            // Returns the business database's row, with the plain and encrypted (en-prefixed)
            // copies of days, check date, expiry and user count side by side. isnull turns a NULL
            // issysedit into 0, so callers always see a number.
            IHashObject hoD9AccountList;
            using (DbHelper sp = AppUtils.CreateDbHelper(WebDog.descSysdataDbStr))
            {
                sp.AddParameter("@ywDbName", WebDog.ywDb);
                hoD9AccountList = sp.SelectFirstRow(string.Format(@"
                                                    SELECT  dognumber,
	                                                        registioncode ,
                                                            isnull(issysedit,0) issysedit,
	                                                        rydays,                         --验证天数 rgday 
                                                            enrydays,                       --加密验证天数 desRgDay
	                                                        rydate,                         --最后一次验证更新日期 rgcheckdate
	                                                        enrydate,                       
                                                            expiringdate,
                                                            enexpiringdate,
                                                            usernumber,
                                                            enusernumber,
                                                            dogserverdate
                                                     FROM   [{0}].dbo.d9accountlist
                                                     WHERE  dbName = @ywDbName", WebDog.masterDb));
            }
            return hoD9AccountList;
        }
        public static int checkDogIsExists(string productName, IHashObject par, string sysdataDbConStr)
        {
            // Returns 6 when the same business database already has a row holding a different
            // non-empty dog number, and 0 otherwise. Rows with an empty dognumber never count as a
            // conflict.
            int retFlag = 0;
            using (DbHelper sp = AppUtils.CreateDbHelper(sysdataDbConStr))
            {
                sp.AddParameter("@DogNumber", par.GetValue<string>("dognumber"));
                sp.AddParameter("@dbname", par.GetValue<string>("dbname")); 
                if (sp.ExecuteIntSQL(string.Format(@"SELECT COUNT(*) 
                                                     FROM   [{0}].dbo.D9AccountList 
                                                     WHERE  ISNULL(dognumber,'')<>'' 
                                                            AND dognumber<>@DogNumber and dbname=@dbname", AppUtils.getDbName(sysdataDbConStr))) > 0)
                {
                    retFlag = 6;
                }
            }
            return retFlag;
        }
        /// <summary>
        /// 记录同步加装失败日志
        /// </summary>
        /// <param name="dogNo"></param>
        public static void writeFindDogLog(string dogNo)
        {
            // Does nothing when no log text has built up. The table name uses the sysdata
            // database, even though the connection comes from descCurrentDbStr, so the write lands
            // in the sysdata copy of D9AccountList.
            if (String.IsNullOrEmpty(WebDog.logString))
            {
                return;
            }
            // logString is not cleared here, so later calls write the whole text again along with
            // any new entries.
            try
            {
                using (DbHelper db = AppUtils.CreateDbHelper(WebDog.descCurrentDbStr))
                {
                    db.AddParameter("@dogLog", WebDog.logString);
                    db.AddParameter("@dogNo", dogNo);
                    string sqlStr = string.Format("update  [{0}].dbo.D9AccountList set dogLog =@dogLog where DogNumber=@dogNo ", AppUtils.getDbName(WebDog.descSysdataDbStr));
                    db.ExecuteNonQuerySQL(sqlStr);
                }
            }
            catch
            {
                // If the main write fails, the fallback stores a fixed marker text instead, so the
                // column still shows that logging was attempted.
                writeDogLogException(dogNo);
            }
        }

        /// <summary>
        /// Swallows every exception, so a second failure while logging never reaches
        /// writeFindDogLog's caller.
        /// </summary>
        private static void writeDogLogException(string dogNo)
        {
            try
            {
                using (DbHelper db = AppUtils.CreateDbHelper(WebDog.descCurrentDbStr))
                {
                    db.AddParameter("@dogNo", dogNo);
                    string sqlStr = string.Format("update  [{0}].dbo.D9AccountList set dogLog ='{1}' where DogNumber=@dogNo ", AppUtils.getDbName(WebDog.descSysdataDbStr), "写狗日志异常！");
                    db.ExecuteNonQuerySQL(sqlStr);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// 更新缓存中的狗数据
        /// </summary>
        /// <param name="dogData"></param>
        /// <param name="sysdataDbConStr"></param>
        /// <param name="productName"></param>
        public static void updateCacheInfo(ref Dictionary<string, Object> dogData, IHashObject par, string sysdataDbConStr, string productName, string ywDbName)
        {
            // Upserts the business database's row from an activation response and reports the
            // result in dogData["DogErrorCode"]. A missing key, a null value or an unparsable date
            // throws inside the try, which sets code 2 and adds a line to WebDog.logString.
            string dbName = AppUtils.getDbName(sysdataDbConStr);
            try
            {
                using (DbHelper dbhelper = AppUtils.CreateDbHelper(sysdataDbConStr))
                {
                    dbhelper.AddParameter("@DogNumber", dogData["dognumber"]);
                    // The register code is encrypted with the dog number as the key.
                    // updateSyncParams decrypts it the same way.
                    dbhelper.AddParameter("@RegistionCode", AppUtils.posOmEncrypt(dogData["registercode"].ToString(), dogData["dognumber"].ToString()));
                    dbhelper.AddParameter("@UserNumber", dogData["allowusercount"]);
                    dbhelper.AddParameter("@EnUserNumber", dogData["desallowusercount"]);
                    dbhelper.AddParameter("@RegisterName", dogData["companyname"]);
                    dbhelper.AddParameter("@ExpiringDate", DateTime.Parse(dogData["enddate"].ToString()).ToString("yyyy-MM-dd"));
                    dbhelper.AddParameter("@EnExpiringDate", dogData["desenddate"]);
                    dbhelper.AddParameter("@AccountNumber", dogData["accountnumber"]);
                    dbhelper.AddParameter("@regFlag", dogData["regflag"]);
                    // Uses regtime when the response has one, and otherwise falls back to
                    // firstusedate. Both are normalised to "yyyy-MM-dd HH:mm:ss".
                    dbhelper.AddParameter("@regDate", string.IsNullOrEmpty(dogData["regtime"].ToString()) ? DateTime.Parse(dogData["firstusedate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss") : DateTime.Parse(dogData["regtime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                    // Product "D9" is stored as ztVersion "7" and any other product as "0".
                    dbhelper.AddParameter("@ztVersion", productName == "D9" ? "7" : "0");
                    dbhelper.AddParameter("@Version", productName);
                    dbhelper.AddParameter("@LimitDays", dogData["limitday"]);
                    dbhelper.AddParameter("@RyDays", dogData["rgday"]);
                    dbhelper.AddParameter("@EnRyDays", dogData["desrgday"]);
                    dbhelper.AddParameter("@RyDate", DateTime.Parse(dogData["rgcheckdate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                    dbhelper.AddParameter("@EnRyDate", dogData["desrgcheckdate"]);
                    dbhelper.AddParameter("@ywDbName", ywDbName);
                    dbhelper.AddParameter("@DogServerDate", DateTime.Parse(dogData["DogServerDate"].ToString()).ToString("yyyy-MM-dd"));
                    dbhelper.AddParameter("@EnFinDate", dogData["desd9enddate"]);
                    dbhelper.AddParameter("@islimitlogin", dogData["islimitlogin"]);
                    dbhelper.AddParameter("@FirstUseDate", DateTime.Parse(dogData["firstusedate"].ToString()).ToString("yyyy-MM-dd"));

                    // Matches on DbName only, so a business database keeps at most one row here,
                    // and a new dog replaces the old number. The INSERT branch leaves
                    // RegisterName, regFlag, EnRyDays and CloudFeeDate to their column defaults,
                    // which only the UPDATE branch fills. CloudFeeDate is FirstUseDate plus the
                    // dealer's YearsLimit years in style 23 (yyyy-mm-dd). Without a DealerInfo
                    // row, DATEADD yields NULL.
                    string updateSql = string.Format(@"DECLARE @Error INT=0                                              

                                                IF EXISTS (SELECT TOP 1 1 FROM [{0}].dbo.D9AccountList WHERE DbName = @ywDbName)
                                                BEGIN
                                                    UPDATE  [{0}].dbo.D9AccountList
                                                    SET     DogNumber = @DogNumber,
                                                            RegistionCode=@RegistionCode,
                                                            RegDate=@regDate,
                                                            ExpiringDate=@ExpiringDate,
                                                            EnExpiringDate=@EnExpiringDate,
                                                            RyDays=@RyDays,
                                                            EnRyDays=@EnRyDays,
                                                            RyDate=@RyDate,
                                                            EnRyDate=@EnRyDate,
                                                            UserNumber=@UserNumber,
                                                            EnUserNumber=@EnUserNumber,
                                                            IsSysEdit=1,
                                                            RegisterName=@RegisterName,
                                                            LimitDays=@LimitDays,
                                                            regFlag=@regFlag,
                                                            ztVersion=@ztVersion,
                                                            Deleted=0,
                                                            DogServerDate = @DogServerDate,
                                                            AccountNumber = @AccountNumber,
                                                            EnFinDate = @EnFinDate,
                                                            islimitlogin = @islimitlogin,
                                                            CloudFeeDate = CONVERT(varchar,DATEADD(year,(select YearsLimit from [{0}].dbo.DealerInfo where DealerID = [{0}].dbo.D9AccountList.DealerID),@FirstUseDate),23)  
                                                    WHERE   DbName = @ywDbName	     
                                                END 
                                                ELSE 
                                                BEGIN 
                                                    INSERT INTO [{0}].dbo.D9AccountList
                                                    ( 
                                                        DogNumber ,
                                                        RegistionCode ,
                                                        ExpiringDate ,
                                                        EnExpiringDate ,
                                                        RyDays,
                                                        RyDate ,
                                                        EnRyDate ,
                                                        Deleted,
                                                        UserNumber ,
                                                        EnUserNumber,                                                        
                                                        ztVersion,
                                                        IsSysEdit,
                                                        DbName,
                                                        DogServerDate,
                                                        AccountNumber,
                                                        EnFinDate,
                                                        islimitlogin,
                                                        RegDate,
                                                        LimitDays
                                                    )VALUES( 
                                                        @DogNumber , 
                                                        @RegistionCode , 
                                                        @ExpiringDate ,
                                                        @EnExpiringDate , 
                                                        @RyDays, 
                                                        @RyDate , 
                                                        @EnRyDate , 
                                                        0 , 
                                                        @UserNumber, 
                                                        @EnUserNumber,                                                         
                                                        @ztVersion,
                                                        1,
                                                        @ywDbName,
                                                        @DogServerDate,
                                                        @AccountNumber,
                                                        @EnFinDate,
                                                        @islimitlogin,
                                                        @regDate,
                                                        @LimitDays
                                                    )
                                                 END ", dbName);

                    // The integer ExecuteIntSQL returns for the whole script becomes the error
                    // code read by callers.
                    dogData["DogErrorCode"] = dbhelper.ExecuteIntSQL(updateSql);
                }
            }
            catch (Exception e)
            {

                // Code 2 marks any failure. The log line records the dog number, the exception
                // message and the current time.
                dogData["DogErrorCode"] = 2;
                WebDog.logString = WebDog.logString + "※" + string.Format("激活保存狗信息dogNo:{0},报错原因:{1}/{2}", dogData["dognumber"].ToString(), e.Message, AppUtils.getCurrentTime());

            }
        }

        /// <summary>
        /// 检查狗是否已被绑定
        /// </summary>
        /// <param name="dogNumber"></param>
        /// <returns></returns>
        public static bool checkDogIsBind(string dogNumber, string sysdataDbConStr)
        {
            // Checks for the dog number in any row, whatever the business database. An error is
            // logged and reported as false, so a failed query looks the same as an unbound dog.
            string dbName = AppUtils.getDbName(sysdataDbConStr);
            try
            {
                IHashObjectList hoList = new HashObjectList();
                using (DbHelper db = AppUtils.CreateDbHelper(sysdataDbConStr))
                {
                    db.AddParameter("@dogNumber", dogNumber);
                    hoList = db.Select(string.Format(@"SELECT TOP 1 1 FROM [{0}].dbo.D9AccountList WHERE dognumber=@dogNumber", dbName));
                }
                return hoList.Count > 0;

            }
            catch (Exception e)
            {
                WebDog.logString = WebDog.logString + "※" + string.Format("checkDogIsBind Error：{0}/{1}", e.Message, AppUtils.getCurrentTime());
                return false;
            }
        }
        /// <summary>
        /// 清空狗
        /// </summary>
        public static void clearDog(string dogNumber, string productName, string sysdataDbConStr, string ywDbName)
        {
            // Resets the business database's row to an unbound state: empty dog number, register
            // code, server date and end date; regFlag 0; UserNumber 1; login limit off.
            // ExpiringDate, RyDays, RyDate and the other columns keep their values. A failure is
            // only appended to WebDog.logString.
            string dbName = AppUtils.getDbName(sysdataDbConStr);
            using (DbHelper dbhelper = AppUtils.CreateDbHelper(sysdataDbConStr))
            {
                try
                {
                    string updateSql = string.Format(@"UPDATE  [{0}].dbo.[D9AccountList]  
                                                 SET    DogNumber='',
                                                        RegistionCode='',
                                                        regFlag = 0,
                                                        UserNumber = 1,
                                                        RegisterName = '',
                                                        islimitlogin = 0,
                                                        DogServerDate = '',
                                                        EnFindate = '' 
                                                 WHERE  dbName = @ywDbName", dbName);

                    dbhelper.AddParameter("@ywDbName", ywDbName);
                    dbhelper.ExecuteIntSQL(updateSql);
                }
                catch (Exception e)
                {
                    WebDog.logString = WebDog.logString + "※" + string.Format("DeleteDog Error={0}/{1}", e.Message, AppUtils.getCurrentTime());
                }
            }
        }

        /// <summary>
        /// Builds the request dictionary from the row holding dogNo. When no row matches, for
        /// example with the default empty dogNo against non-empty numbers, the dictionary comes
        /// back empty.
        /// </summary>
        public static Dictionary<string, Object> updateSyncParams(string sysdataDbConStr, string productName, IHashObject par, string dogNo = "", int flag = 1)
        {
            string dbName = AppUtils.getDbName(sysdataDbConStr);

            //同步给服务器的 request 包
            Dictionary<string, Object> updateSyncParamspar = new Dictionary<string, Object>();
            string hardWareInfo = AppUtils.GetHardWareInfoHash();

            IHashObject d9accoutlist;
            using (DbHelper dbhelper = AppUtils.CreateDbHelper(sysdataDbConStr))
            {
                dbhelper.AddParameter("@dognumber", dogNo);
                d9accoutlist = dbhelper.SelectFirstRow(string.Format(@"SELECT dognumber,registioncode FROM [{0}].dbo.D9AccountList WHERE dognumber=@dognumber", dbName));
            }

            if (d9accoutlist != null)
            {
                updateSyncParamspar.Add("requestStamp", "");
                updateSyncParamspar.Add("dogNumber", d9accoutlist.GetValue<string>("dognumber"));
                // The stored register code is decrypted with the dog number, the same key
                // updateCacheInfo used to encrypt it.
                updateSyncParamspar.Add("registerCode", AppUtils.posOmDecrypt(d9accoutlist.GetValue<string>("registioncode"), d9accoutlist.GetValue<string>("dognumber")));
                updateSyncParamspar.Add("dcompname", par.GetValue<string>("dcompname"));
                updateSyncParamspar.Add("flag", "1");
                updateSyncParamspar.Add("version", productName);
                // A non-empty uuid from par is used as given. Otherwise the local hardware hash
                // stands in, so the entry is always filled.
                updateSyncParamspar.Add("uuid", par.GetValue<string>("uuid","")=="" ? AppUtils.GetHardWareInfoHash() : par.GetValue<string>("uuid", ""));//uuid传过来不为空就用，为空就用本机硬件信息
            }
            return updateSyncParamspar;
        }

        /// <summary>
        /// 同步完服务器后的更新值
        /// </summary>
        /// <param name="sysdataDbConStr"></param>
        /// <param name="productName"></param>
        /// <param name="updateData"></param>
        /// <param name="flag"></param>
        /// <returns></returns>
        public static int updateFreshCacheDogData(string sysdataDbConStr, string productName, Dictionary<string, Object> updateData, string ywDbName, int flag = 1)
        {
            // For DogErrorCode "0", writes the response into the row matching both the dog number
            // and the business database, and returns 0. For 8192 or 2048 it clears the row and
            // returns that code. Other codes are returned unchanged. Any exception, including a
            // non-int DogErrorCode failing the final cast, returns 2.
            string dbName = AppUtils.getDbName(sysdataDbConStr);
            string dogNo = string.Empty;

            try
            {
                if (updateData["DogErrorCode"].ToString() == "0")
                {
                    dogNo = updateData["dognumber"].ToString();

                    using (DbHelper dbhelper = AppUtils.CreateDbHelper(sysdataDbConStr))
                    {
                        dbhelper.AddParameter("@UserNumber", updateData["allowusercount"]);
                        // The encrypted user count is rebuilt from allowusercount with the dog
                        // number and uppercased, instead of being taken from desallowusercount as
                        // updateCacheInfo does.
                        dbhelper.AddParameter("@EnUserNumber", AppUtils.posOmEncrypt(updateData["allowusercount"] + "", dogNo).ToUpper());
                        dbhelper.AddParameter("@RegisterName", updateData["companyname"]);
                        dbhelper.AddParameter("@ExpiringDate", DateTime.Parse(updateData["enddate"].ToString()).ToString("yyyy-MM-dd"));
                        dbhelper.AddParameter("@EnExpiringDate", updateData["desenddate"]);
                        dbhelper.AddParameter("@AccountNumber", updateData["accountnumber"]);
                        dbhelper.AddParameter("@regDate", string.IsNullOrEmpty(updateData["regtime"].ToString()) ? DateTime.Parse(updateData["firstusedate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss") : DateTime.Parse(updateData["regtime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                        dbhelper.AddParameter("@LimitDays", updateData["limitday"]);
                        // When the decrypted end date is 2999-12-01, RyDays becomes "99999" and
                        // EnRyDays its encryption. isOffLineDog selects rows by that "99999"
                        // value.
                        dbhelper.AddParameter("@RyDays", AppUtils.posOmDecrypt(updateData["desd9enddate"].ToString(), dogNo) == "2999-12-01" ? "99999" : updateData["rgday"]);
                        dbhelper.AddParameter("@EnRyDays", AppUtils.posOmDecrypt(updateData["desd9enddate"].ToString(), dogNo) == "2999-12-01" ? AppUtils.posOmEncrypt("99999", dogNo) : updateData["desrgday"]);
                        dbhelper.AddParameter("@RyDate", DateTime.Parse(updateData["rgcheckdate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                        dbhelper.AddParameter("@EnRyDate", updateData["desrgcheckdate"]);
                        dbhelper.AddParameter("@DogNumber", dogNo);
                        dbhelper.AddParameter("@RegistionCode", AppUtils.posOmEncrypt(updateData["registercode"].ToString(), dogNo));
                        dbhelper.AddParameter("@Version", productName);
                        dbhelper.AddParameter("@ywDbName", ywDbName);
                        dbhelper.AddParameter("@regFlag", updateData["regflag"]);
                        // ztVersion is always 7 here, whatever productName is.
                        dbhelper.AddParameter("@ztVersion", 7);
                        dbhelper.AddParameter("@DogServerDate", DateTime.Parse(updateData["DogServerDate"].ToString()).ToString("yyyy-MM-dd"));
                        dbhelper.AddParameter("@EnFinDate", updateData["desd9enddate"]);
                        dbhelper.AddParameter("@islimitlogin", updateData["islimitlogin"]);

                        // An UPDATE only, with no insert. If no row matches both keys, nothing is
                        // written but the method still returns 0.
                        string updateSql = string.Format(@" UPDATE [{0}].dbo.D9AccountList
                                                      SET   RegistionCode=@RegistionCode,
                                                            RegDate=@regDate,
                                                            ExpiringDate=@ExpiringDate,
                                                            EnExpiringDate=@EnExpiringDate,
                                                            RyDays=@RyDays,
                                                            EnRyDays=@EnRyDays,
                                                            RyDate=@RyDate,
                                                            EnRyDate=@EnRyDate,
                                                            UserNumber=@UserNumber,
                                                            EnUserNumber=@EnUserNumber,
                                                            IsSysEdit=1,
                                                            RegisterName=@RegisterName,
                                                            LimitDays=@LimitDays,
                                                            regFlag=@regFlag,
                                                            ztVersion=@ztVersion,
                                                            Deleted=0,
                                                            DogServerDate = @DogServerDate,
                                                            AccountNumber = @AccountNumber,
                                                            EnFinDate = @EnFinDate,
                                                            islimitlogin = @islimitlogin
                                                    WHERE   DogNumber=@DogNumber
                                                            AND dbName = @ywDbName", dbName);

                        dbhelper.ExecuteNonQuerySQL(updateSql);
                        return 0;
                    }
                }
                else if (updateData["DogErrorCode"].ToString() == "8192" || updateData["DogErrorCode"].ToString() == "2048")
                {
                    clearDog(dogNo, productName, sysdataDbConStr, ywDbName);
                }
                return (int)updateData["DogErrorCode"];
            }
            catch (Exception) { return 2; }
        }
        /// <summary>
        /// 更新数据库服务器日期(单例)
        /// </summary>
        /// <param name="dogServerDate"></param>
        public static void updateDogServerDate(string dogServerDate, string sysdataDbConStr)
        {
            // Has no WHERE clause, so every D9AccountList row in the database the connection opens
            // gets the same date.
            using (DbHelper sp = AppUtils.CreateDbHelper(sysdataDbConStr))
            {
                sp.AddParameter("@dogServerDate", dogServerDate);
                sp.ExecuteNonQuerySQL("update D9AccountList set dogServerDate = @dogServerDate");
            }
        }

        public static Boolean isOffLineDog(string towsd)
        {
            // Looks for the business database's row with a non-empty dog number and rydays
            // '99999'. When one exists, it stamps the verification time into rydate and enrydate,
            // spreads the date to every row's dogServerDate, and returns true. Otherwise it
            // returns false and changes nothing.
            bool retFlag = false;
            IHashObject d9AccountList;
            using (DbHelper sp = AppUtils.CreateDbHelper(WebDog.descSysdataDbStr))
            {
                sp.AddParameter("@ywDb", WebDog.ywDb);
                d9AccountList = sp.SelectFirstRow(string.Format(@"
                                                    SELECT  top 1
                                                            dognumber,
	                                                        registioncode ,
                                                            isnull(issysedit,0) issysedit,
	                                                        rydays,                         --验证天数 rgday 
                                                            enrydays,                       --加密验证天数 desRgDay
	                                                        rydate,                         --最后一次验证更新日期 rgcheckdate
	                                                        enrydate,                       
                                                            expiringdate,
                                                            enexpiringdate,
                                                            usernumber,
                                                            enusernumber,
                                                            dogserverdate
                                                     FROM   [{0}].dbo.d9accountlist
                                                     WHERE  dbName = @ywDb
                                                            AND rydays = '99999'
                                                            AND ISNULL(dogNumber,'')<>''", WebDog.masterDb));
                if (d9AccountList != null)
                {
                    // Parsing and reformatting to "yyyy-MM-dd HH:mm:ss" makes the plain and
                    // encrypted copies hold exactly the same text.
                    string thisTimes = DateTime.Parse(GarveVio.getVerificaDate(towsd)).ToString("yyyy-MM-dd HH:mm:ss");
                    // The timestamp is encrypted with the row's dog number as the key, matching
                    // how the other en-prefixed columns are written.
                    string thisEnrydate = AppUtils.posOmEncrypt(thisTimes, d9AccountList["dognumber"].ToString());
                    sp.AddParameter("@rydate", thisTimes);
                    sp.AddParameter("@enrydate", thisEnrydate);
                    sp.AddParameter("@ywDbName", WebDog.ywDb);
                    sp.ExecuteNonQuerySQL(string.Format(@"update [{0}].dbo.d9accountlist set rydate = @rydate,enrydate = @enrydate where dbName = @ywDbName", WebDog.masterDb));
                    // getVerificaDate is called again here, so dogServerDate uses the raw value
                    // from that second call, not the reformatted thisTimes.
                    updateDogServerDate(GarveVio.getVerificaDate(towsd), WebDog.descSysdataDbStr);
                    retFlag = true;

                }
            }
            return retFlag;
        }
    }
}
