/*
 * Checks a product's license ("dog") record against a locally stored row and a remote service,
 * returns a WebDogMsg code, and appends a trace to logString. The two public entry points,
 * validateDogRule and syncOnlineDog, both call init and then loadConfig before doing anything
 * else. init resets the connection-derived fields, and loadConfig fills the dog number, register
 * code and refresh settings from the stored config row. All state is held in static fields, so
 * each call rewrites them and later steps read whatever the current call left there. Local checks
 * compare plaintext columns with encrypted companions decoded using the dog number as key. Results
 * fetched from the service are written back with StoreData or through dataBaseOper.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using Carpa.Web.Script;
using Newtonsoft.Json;

namespace GarveVio {
	/// <summary>
	/// Static-only class; every member works on the shared static fields below, so the public entry
	/// points must run init and loadConfig first.
	/// </summary>
	public class WebDog {
        /// <summary>
        /// Set by init from the towsd argument, then passed to dataBaseOper.isOffLineDog and to
        /// every GarveVio.getValidDseriesDogData request.
        /// </summary>
        public static string wsd = "";
        /// <summary>
        /// ztVersion is "7" when the product name is "D9" and "0" otherwise; ReadData filters on it
        /// and StoreData inserts it. masterDb and ywDb are database names taken from the decoded
        /// connection strings and are used to qualify D9AccountList in the SQL.
        /// </summary>
        public static string ztVersion = "", masterDb = "", ywDb = "", productName = "";
        /// <summary>
        /// logString collects entries separated by "※" and is cleared by init at the start of each
        /// public call; the two desc strings hold the decoded connection strings that each DbHelper
        /// is created from.
        /// </summary>
        public static string logString = "",descSysdataDbStr = "",descCurrentDbStr = "";
        private const string CHECK_URL = "www.baidu.com";
        /// <summary>
        /// Filled by loadConfig only when the config row passes its checks, with registerCode
        /// decrypted first; webValidate replaces both when it is given a cloud dog number.
        /// </summary>
        private static string  dogNo, registerCode; 
        /// <summary>
        /// Refresh interval in days, from the rydays column. loginValidateDog refreshes once
        /// preValidateDate plus this many days has passed, and ReadData treats 0 as already
        /// expired.
        /// </summary>
        private static int rgDay=0;
        /// <summary>
        /// Encoded companion of rgDay. ReadData requires it to equal the MD5 of rgDay, and
        /// syncOnlineDog decodes it with the dog number to spot "99999".
        /// </summary>
        private static string desRgDay = "";

        /// <summary>
        /// Comes from the limitday column, or from the service reply with 30 as the default when
        /// the key is absent; StoreData writes it to LimitDays.
        /// </summary>
        public static int LimitDay { get; set; }

        /// <summary>
        /// 1 sends validateDogRule down the local-first branch. loadConfig reloads it from the
        /// issysedit column, and loginValidateDog sets it to 0 when the local row fails its
        /// cross-check.
        /// </summary>
        public static int IsSysEdit = 0;
        private static DateTime rgCheckDate;
        //最近一次验证日期
        private static DateTime preValidateDate;
        /// <summary>
        /// Loaded from the dogServerDate column, or today when that is empty; NeedSync compares it
        /// with syncDay.
        /// </summary>
        private static DateTime dogServerDate;

        /// <summary>
        /// Replaced with a fresh instance at the start of each validation, filled by webValidate,
        /// loginValidateDog or ReadData, and read by StoreData.
        /// </summary>
        private static DogData dogData = new DogData();
        /// <summary>
        /// NeedSync requires this to be above zero; FinishSync puts it back to 5.
        /// </summary>
        private static int syncCount = 5;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first sync in a process runs as long as
        /// dogServerDate has any later value.
        /// </summary>
        private static DateTime syncDay = DateTime.MinValue;
        private static string MatchDbName=String.Empty;
        private static string IpStr=string.Empty;

        /// <summary>
        /// Picks one of three paths. If isOffLineDog accepts towsd, only the local login check
        /// runs. If IsSysEdit is 1, the local check runs first and the service check runs only when
        /// the local one does not give WEB_READ_OK. Otherwise only the service-backed validateDog
        /// runs. The result code is returned and reHash receives the stamps that the chosen path
        /// sets.
        /// </summary>
        public static WebDogMsg validateDogRule(string productName, string sysdataDbConStr, string currentDbConStr,
                                                string requestStamp, ref Dictionary<string, object> reHash,
                                                string writeLog, string towsd, string isOnlineCheck = "0",string DbName="")
        {
            WebDogMsg reCode = WebDogMsg.MSG_NULL;
            // init must come before loadConfig: loadConfig only fills the dog fields when it finds
            // a valid row, so without a valid row dogNo and the other dog fields keep the values
            // from an earlier call.
            init(productName , sysdataDbConStr, currentDbConStr, towsd);

            logString = string.Format("登陆找狗正式开始：产品名称{0}/{1}", WebDog.productName,AppUtils.getCurrentTime());
            loadConfig(productName,sysdataDbConStr,currentDbConStr);

            // Offline dogs never reach the service from here, although loginValidateDog can still
            // start a refresh through runSyncDseriesDog when its interval has passed.
            if (dataBaseOper.isOffLineDog(towsd)) {
                reCode = loginValidateDog(requestStamp, ref reHash, DbName);
                logString = logString + "※" + string.Format("登陆验证,WebDog.IsSysEdit=1：返回代码{0}/{1}", reCode, AppUtils.getCurrentTime());
            } else if (WebDog.IsSysEdit == 1) {
                reCode = loginValidateDog(requestStamp, ref reHash, DbName);
                logString = logString + "※" + string.Format("登陆验证,WebDog.IsSysEdit=1：返回代码{0}/{1}", reCode,AppUtils.getCurrentTime());
                // Any local result other than WEB_READ_OK falls back to validateDog. For example,
                // LOCAL_DATA_INVALID leads to ReadData and then possibly webValidate, and a
                // successful web path there ends as LOCAL_WRITE_OK.
                if (reCode != WebDogMsg.WEB_READ_OK) {
                    reCode = validateDog(requestStamp, ref reHash, DbName);
                    logString = logString + "※" + string.Format("登陆验证,再次联网验证,WebDog.IsSysEdit=1：返回代码{0}/{1}", reCode, AppUtils.getCurrentTime());
                }
            } else {
                // Default path: ReadData first, then the service if the local row is expired or
                // unreadable.
                reCode = validateDog(requestStamp, ref reHash, DbName);
                logString = logString + "※" + string.Format("登陆验证,WebDog.IsSysEdit=0：返回代码{0}/{1}", reCode,AppUtils.getCurrentTime());
            }
            // The log is written only when writeLog is exactly "1", and it is keyed by the dogNo
            // that the path just run left behind.
            if (writeLog == "1") {
                dataBaseOper.writeFindDogLog(dogNo);
            }
            return reCode;
        }

        /// <summary>
        /// Runs a background refresh of the stored dog row at most as often as NeedSync allows,
        /// with no result returned to the caller; the outcome goes only into logString and, when
        /// writeLog is "1", into the log table.
        /// </summary>
        public static void syncOnlineDog(string productName, string sysdataDbConStr, string currentDbConStr, string writeLog, string towsd)
        {
            init(productName, sysdataDbConStr, currentDbConStr, towsd);
            logString = string.Format("在线同步验证正式开始：产品名称{0}/{1}", WebDog.productName,AppUtils.getCurrentTime());
            loadConfig(productName, sysdataDbConStr, currentDbConStr);
             
            // The gate is checked after loadConfig, because loadConfig is what sets dogServerDate.
            if (!NeedSync()) {
                return;
            }

            try
            {
                // When desRgDay decodes to "99999" the dog counts as offline and nothing is
                // synced. FinishSync is not called in that case, so NeedSync stays true for the
                // next call.
                if (AppUtils.pmDcr(desRgDay, dogNo) == "99999")
                {
                    logString = logString + "※" + string.Format("离线模式不同步软件狗：{0}/{1}", dogNo, AppUtils.getCurrentTime());
                }
                else {
                    // The int result is turned into readable text with GetWebDogMsg for the log
                    // only. Codes such as 100, 101 and 103 come from runSyncDseriesDog itself.
                    int reCode = runSyncDseriesDog(  1,dogNo);
                    logString = logString + "※" + string.Format("在线同步验证完成，返回值：{0}/{1}", GetWebDogMsg(reCode), AppUtils.getCurrentTime());
                    // FinishSync is called whatever code came back, so one attempt per gate
                    // opening is made even when the refresh fails.
                    FinishSync();
                }

            }
            catch (Exception exception)
            {
                // An exception skips FinishSync, leaving the gate open; the exception message is
                // not written into the log.
                logString = logString + "※" + string.Format("在线同步验证同步异常，异常信息：{0}/{1}", "syncOnlineDog：在线同步验证同步异常" , AppUtils.getCurrentTime());
            }
            if (writeLog == "1")
            {
                dataBaseOper.writeFindDogLog(dogNo);
            }
        }

        /// <summary>
        /// Resets the per-call statics and derives ztVersion, the decoded connection strings and
        /// the two database names from the arguments.
        /// </summary>
        private static void init(string productName, string sysdataDbConStr, string currentDbConStr, string towsd) {
            logString = "";
            // Only the exact product name "D9" gives "7"; any other name, including an empty one,
            // gives "0".
            ztVersion = (productName == "D9" ? "7" : "0");
            WebDog.productName = productName;
            // These fields are blanked before decoding, so if a decode or getDbName call throws
            // they are left empty rather than holding the previous call's values.
            masterDb = "";
            descSysdataDbStr = "";
            descCurrentDbStr = "";
            descSysdataDbStr = EncryptUtils.descSysdataDbConnectionString(sysdataDbConStr);
            descCurrentDbStr = EncryptUtils.descCurrentDbConnectionString(currentDbConStr);
            wsd = "";
            wsd = towsd;
            masterDb = AppUtils.getDbName(descSysdataDbStr);        
            ywDb = AppUtils.getDbName(descCurrentDbStr); 
        }

        private static WebDogMsg loginValidateDog(string requestStamp, ref Dictionary<string, object> reHash, string DbName = "")
        {
            reHash["requeststamp"] = requestStamp;
            //读取本地记录赋值
            dogData = new DogData();
            // Checks the newest locally stored dog row by comparing each plaintext column with its
            // encrypted companion, refreshing the row from the service first when the interval has
            // passed.
            WebDogMsg reMsg = WebDogMsg.MSG_NULL;
            try {
                // Without a dog number from loadConfig, no database or service call is made.
                if (string.IsNullOrEmpty(dogNo))
                {
                    return WebDogMsg.LOCAL_READ_FAIL;
                }

                // A refresh starts when preValidateDate plus rgDay is earlier than now. Example:
                // last validation ten days ago with rgDay 7 gives a point three days in the past,
                // so the refresh runs. With rgDay 0 the refresh runs on every call.
                if (preValidateDate.AddDays(rgDay) < DateTime.Now) {
                    //更新狗信息
                    logString = logString + "※" + string.Format("登录验证主动更新狗信息，当前狗号{0}/{1}", dogNo, AppUtils.getCurrentTime());
                    // The refresh result is only logged; validation then continues against
                    // whatever row loginValidateDogDb returns, whether or not the update
                    // succeeded.
                    int updateCode = runSyncDseriesDog(1,dogNo);
                    if (updateCode == 0) {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:更新狗信息成功！{0}/{1}", "", AppUtils.getCurrentTime());
                    }
                    else if (updateCode == -1) {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:更新狗信息失败！获取更新狗信息异常！{0}/{1}", "",AppUtils.getCurrentTime());
                    }
                    else if (updateCode == 2) {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:本地数据异常！{0}/{1}", "", AppUtils.getCurrentTime());
                    }
                    else if (updateCode == 8192)
                    {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:更新狗信息失败！该狗号已绑定到其他服务上！{0}/{1}", "", AppUtils.getCurrentTime());
                    }
                    else if (updateCode == 100)
                    {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:更新狗信息失败！未填写狗号，无法更新！{0}/{1}", "", AppUtils.getCurrentTime());
                    }
                    else if (updateCode == 101)
                    {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:更新狗信息失败！当前狗还未正式激活，无需更新狗信息，请先做【激活软件】操作！{0}/{1}", "", AppUtils.getCurrentTime());
                    }
                    else if (updateCode == 102)
                    {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:更新狗信息失败！加密狗服务器验证地址不匹配，请确认！{0}/{1}", "", AppUtils.getCurrentTime());
                    }
                    else if (updateCode == 103)
                    {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:更新狗信息失败！网络不通畅异常！{0}/{1}", "", AppUtils.getCurrentTime());
                    }
                    else {
                        logString = logString + "※" + string.Format("登录验证LoginValidateDog:更新狗信息失败！{0}/{1}", updateCode.ToString(),AppUtils.getCurrentTime());
                    }
                }

                // A null row means nothing usable is stored, and no cross-check is attempted.
                IHashObject accountRow = dataBaseOper.loginValidateDogDb();//获取本地数据库最新狗数据
                if (accountRow == null)
                {
                    return WebDogMsg.LOCAL_DATA_INVALID;
                }

                //取出数据进行加密验证 
                string userNumber = accountRow.GetValue<string>("usernumber");
                // Each encrypted column is decoded with the dog number as key. If a decoded date
                // cannot be parsed, DateTime.Parse throws and the catch returns WEB_CODE_FAIL.
                string desUserNumber = AppUtils.pmDcr(accountRow.GetValue<string>("enusernumber"), dogNo);
                string rgcheckdate = accountRow.GetValue<DateTime>("expiringdate").ToString("yyyy-MM-dd HH:mm:ss");
                // Both sides are formatted as yyyy-MM-dd HH:mm:ss before comparing, so only the
                // instant has to match and not the original text format.
                string desRgcheckdate =
                    DateTime.Parse(AppUtils.pmDcr(accountRow.GetValue<string>("enexpiringdate")
                        , dogNo)).ToString("yyyy-MM-dd HH:mm:ss");

                string ryDays = accountRow.GetValue<string>("rydays");
                string desRgDay = AppUtils.pmDcr(accountRow.GetValue<string>("enrydays"),
                    dogNo);

                string rgCheckDate = accountRow.GetValue<DateTime>("rydate").ToString("yyyy-MM-dd HH:mm:ss");
                string desRgCheckDate =
                     DateTime.Parse(AppUtils.pmDcr(accountRow.GetValue<string>("enrydate"),
                        dogNo)).ToString("yyyy-MM-dd HH:mm:ss");

                // int.Parse throws when the decoded user number is not numeric, which also ends in
                // the WEB_CODE_FAIL catch.
                int userCount = int.Parse(AppUtils.pmDcr(accountRow.GetValue<string>("enusernumber"), dogNo));

                string desSecDate = AppUtils.pmDcr(accountRow.GetValue<string>("desenddate"), dogNo);
               
                // All four pairs must match exactly; a single difference rejects the row.
                if (userNumber != desUserNumber || rgcheckdate != desRgcheckdate
                    || ryDays != desRgDay || rgCheckDate != desRgCheckDate )
                {
                    logString = logString + "※" + string.Format("登录狗验证LoginValidateDog:本地数据验证不通过!userNumber={0};desUserNumber={1};rgDay={2};desRgDay={3};rgCheckDate={4};desRgCheckDate={5}/{6}", userNumber, desUserNumber, ryDays, desRgDay, rgCheckDate, desRgcheckdate, AppUtils.getCurrentTime());
                    // On a mismatch, updateValidateRuleDb is called with ztVersion and IsSysEdit
                    // is cleared before returning. The returned LOCAL_DATA_INVALID then makes
                    // validateDogRule fall back to validateDog.
                    dataBaseOper.updateValidateRuleDb(ztVersion);
                    WebDog.IsSysEdit = 0;
                    return WebDogMsg.LOCAL_DATA_INVALID;
                }

                // Convert.ToInt32 throws on a non-numeric usernumber, leading to WEB_CODE_FAIL.
                dogData.UserNumber = Convert.ToInt32(userNumber);
                // A count of zero or less returns WEB_UUID_INVALID and discards the partly filled
                // dogData.
                if (dogData.UserNumber <= 0)
                {
                    dogData = new DogData();
                    logString = logString + "※" + string.Format("登录狗验证LoginValidateDog:软狗用户数异常变单机版,或搬移过服务器，请重新激活软狗！{0}/{1}", "", AppUtils.getCurrentTime());
                    return WebDogMsg.WEB_UUID_INVALID;
                }
                // Missing dognumber or registername columns fall back to empty strings through the
                // default argument.
                dogData.DogNO = accountRow.GetValue<string>("dognumber", "");
                dogData.RegisterName = accountRow.GetValue<string>("registername", "");
                dogData.RegFlag = accountRow.GetValue<int>("regflag");
                dogData.RegDate = accountRow.GetValue<string>("regdate");
                dogData.newRyDay = int.Parse(ryDays);
                LimitDay = accountRow.GetValue<int>("limitday");
                dogData.RyDays = ryDays;
                dogData.EnRydays = desRgDay;
                dogData.RyDate = rgCheckDate;
                dogData.EnRyDate = desRgCheckDate;

                logString = logString + "※" + string.Format("登录狗验证LoginValidateDog:通过！{0}/{1}", "", AppUtils.getCurrentTime());
                // "local" in getstamp with an empty finishstamp marks the result as coming from
                // the local row rather than the service.
                reHash["getstamp"] = "local";
                reHash["finishstamp"] = "";
                reHash["rydays"] = Convert.ToString(dogData.newRyDay);
                if (!string.IsNullOrEmpty(dogData.ExpiringDate)) {
                    reHash["expiringdate"] = dogData.ExpiringDate;
                }
                reMsg = WebDogMsg.WEB_READ_OK;

            } catch (Exception exception) {
                logString = logString + "※" + string.Format("登录狗验证失败LoginValidateDog！{0}/{1}", exception.Message, AppUtils.getCurrentTime());
                reMsg = WebDogMsg.WEB_CODE_FAIL;
            }
            return reMsg;
        }

        /// <summary>
        /// 更新加密狗数据
        /// </summary>
        private static int runSyncDseriesDog(int type = 1, string dno = "")
        {
            // Requests fresh dog data from the service and hands it to
            // dataBaseOper.updateFreshCacheDogData. Returns 100 for an empty dog number, 101 when
            // no local row has that number, 103 when getIpConnect fails, the update's own code
            // otherwise, or -1 on any exception.
            try {               
                if (string.IsNullOrEmpty(dno))
                {
                    return 100;
                }

                // A dog must already have a row in D9AccountList before it can be refreshed.
                // checkDogIsBind also returns false on a query error, so database failures are
                // reported here as 101.
                if (!checkDogIsBind( dno))
                {
                    return 101;
                }

                if (!AppUtils.getIpConnect())
                {
                    return 103;
                }

                // The request carries a hardware hash as uuid together with the product name as
                // version, so the service sees which machine and product are asking.
                string uuid = AppUtils.GetHardWareInfoHash();
                Dictionary<string, object> cloudData = GarveVio.getValidDseriesDogData(new Dictionary<string, object> { 
                                {"requestStamp","" },  {"dogNumber",dno }, 
                                {"registerCode",registerCode},
                                {"dcompname","" },{"flag",1},
                                {"version",productName},{"uuid",uuid}
                            }, wsd);

                // The updateFreshCacheDogData call is given the decoded sysdata connection string
                // and the business database name.
                return dataBaseOper.updateFreshCacheDogData(descSysdataDbStr, productName, cloudData, ywDb, 1);
            } catch (Exception exception) {
                // The exception message is not included; the log entry carries only a fixed text.
                logString = logString + "※" + string.Format("更新狗信息失败。错误原因：{0}/{1}", "runSyncDseriesDog：更新狗信息失败", AppUtils.getCurrentTime());
                return -1;
            }
        }
		
		/// <summary>
		/// Loads the config row and accepts it only if it has a dog number and registration code
		/// and its rydate, expiringdate and usernumber match their encrypted columns decoded with
		/// the dog number. An accepted row fills the static dog fields; a rejected one is cleared
		/// through dataBaseOper.clearDog.
		/// </summary>
		private static void loadConfig(string productName, string sysdataDbConStr,string currentDbConStr){
			try{			 
                IHashObject configRow = dataBaseOper.loadConfigDb();
                // Rows with an empty dognumber or registioncode are ignored entirely: nothing is
                // loaded and nothing is cleared.
                if (configRow != null &&
                    !string.IsNullOrEmpty(configRow.GetValue<string>("dognumber")) &&
                    !string.IsNullOrEmpty(configRow.GetValue<string>("registioncode")))
                {
                    // rydate is compared at seconds precision, expiringdate at date-only
                    // precision, and usernumber after trimming, each against posOmDecrypt output
                    // keyed by the dog number.
                    if (
                        Convert.ToDateTime(configRow["rydate"]).ToString("yyyy-MM-dd HH:mm:ss") ==
                        AppUtils.posOmDecrypt(configRow.GetValue<string>("enrydate"),
                            configRow.GetValue<string>("dognumber")) &&
                        Convert.ToDateTime(configRow["expiringdate"]).ToString("yyyy-MM-dd") ==
                        AppUtils.posOmDecrypt(configRow.GetValue<string>("enexpiringdate"),
                            configRow.GetValue<string>("dognumber")) &&
                        configRow["usernumber"].ToString().Trim() ==
                        AppUtils.posOmDecrypt(configRow.GetValue<string>("enusernumber"),
                            configRow.GetValue<string>("dognumber")))
                    {
                        // The registration code is stored encrypted and is decrypted here with the
                        // dog number, so registerCode holds the decrypted form.
                        dogNo = configRow.GetValue<string>("dognumber");
                        registerCode = AppUtils.posOmDecrypt(configRow.GetValue<string>("registioncode"),
                            configRow.GetValue<string>("dognumber"));
                        // The issysedit column selects the branch validateDogRule takes next.
                        IsSysEdit = configRow.GetValue<int>("issysedit");


                        // rgDay is read as an int while desRgDay stays in its encoded text form;
                        // ReadData later checks that the two agree.
                        rgDay = configRow.GetValue<int>("rydays");
                        desRgDay = configRow.GetValue<string>("enrydays");
                        string checkDate = configRow.GetValue<string>("rydate");
                        // An empty rydate falls back to today, which puts the next refresh rgDay
                        // days from now.
                        preValidateDate = string.IsNullOrEmpty(checkDate) ? DateTime.Today : Convert.ToDateTime(checkDate);

                        string dogServerTime = configRow.GetValue<string>("dogServerDate");
                        // An empty dogServerDate also becomes today; NeedSync compares this value
                        // with syncDay.
                        dogServerDate = string.IsNullOrEmpty(dogServerTime) ? DateTime.Today : Convert.ToDateTime(dogServerTime);
                    }
                    else
                    {
                        // The raw, still encrypted sysdata connection string is passed here, and
                        // the database name is taken from the raw current connection string.
                        dataBaseOper.clearDog(configRow.GetValue<string>("dognumber"), productName, sysdataDbConStr, AppUtils.getDbName(currentDbConStr));
                    }
                    // This entry is written after both the accept and the clear branches.
                    logString = logString + "※" + string.Format("loadConfig操作成功/{0}", AppUtils.getCurrentTime());
                }            
			}catch(Exception er){		 
				// On an exception the dog fields keep whatever values they had before this call.
				logString = logString + "※" + string.Format("loadConfig发生异常{0}/{1}", er.Message, AppUtils.getCurrentTime());
			}
        }

        /// <summary>
        /// Decides between the local row and the service. When cloudDogNo is given, the service is
        /// asked directly and the rgday and enddate keys are not added to reHash. validateDogRule
        /// passes neither cloud argument, so it always takes the local-first branch.
        /// </summary>
        private static WebDogMsg validateDog(string requestStamp, ref Dictionary<string, object> reHash, string dbname = "", string cloudDogNo = "", string cloudRegisterCode = "")
        {
            reHash["requeststamp"] = requestStamp;
            dogData = new DogData();
            WebDogMsg reMsg = WebDogMsg.MSG_NULL;

            //有传递狗号的
            if (!string.IsNullOrEmpty(cloudDogNo))
            {
                // webValidate adopts the supplied dog number and register code into the statics
                // before building its request.
                reMsg = webValidate(requestStamp, dbname, cloudDogNo, cloudRegisterCode, ref reHash);
            }
            else
            {
                // ReadData is called with canTry left false, so an expired interval gives
                // LOCAL_OUTDATE and moves on to the service.
                reMsg = ReadData(dbname);
                // A valid local row is enough; the service is not contacted in this case.
                if (reMsg == WebDogMsg.LOCAL_READ_OK)
                {
                    reHash["getstamp"] = "local";
                    reHash["finishstamp"] = "";
                }
                else
                {
                    // The service is asked with the dog number and register code that loadConfig
                    // loaded.
                    cloudDogNo = dogNo;
                    cloudRegisterCode = registerCode;

                    reMsg = webValidate(requestStamp, dbname, cloudDogNo, cloudRegisterCode, ref reHash);
                    // Only a clean service read is persisted; any other code is returned
                    // unchanged.
                    if (reMsg == WebDogMsg.WEB_READ_OK)
                    {
                        // The web path's final code is the store result, either LOCAL_WRITE_OK or
                        // LOCAL_CODE_FAIL, not WEB_READ_OK.
                        reMsg = StoreData(dbname);
                    }
                }

                // On the local path newRyDay is the configured rgDay; on the web path it is the
                // rgday value from the service.
                reHash["rgday"] = Convert.ToString(dogData.newRyDay);
                if (!string.IsNullOrEmpty(dogData.ExpiringDate))
                {
                    reHash["enddate"] = dogData.ExpiringDate;
                }
            }
            return reMsg;
        }

         //更新本地缓存加密狗数据
        private static int UpdateCacheDogData( Dictionary<string, object> updateData, int flag = 1)
        {
            // Writes a successful service reply into the row matching both the dog number and the
            // business database name. For error code 8192 or 2048 it calls clearDog, and in every
            // case it returns the service's code. Any exception returns 2.
            string dogNumber = String.Empty;
            try {
                // Only the text "0" counts as success; the error code is compared through
                // ToString, so it may be boxed as either text or a number here.
                if (updateData["DogErrorCode"].ToString() == "0")
                {  
                     dogNumber = updateData["dognumber"].ToString();
                     
                    // Parsed before the DbHelper is created, so an unparsable rgcheckdate leads
                    // straight to the catch and returns 2.
                    DateTime regCheckDateTemp = DateTime.Parse(updateData["rgcheckdate"].ToString());

                    // The enddate parameter is stored as yyyy-MM-dd, and the user count is
                    // encrypted with posOmEncrypt keyed by the dog number and upper-cased.
                    using (var dbHelper = AppUtils.CreateDbHelper(descSysdataDbStr))
                    {
                        dbHelper.AddParameter("@UserNumber", updateData["allowusercount"]);
                        dbHelper.AddParameter("@RegisterName", updateData["companyname"]);
                        dbHelper.AddParameter("@ExpiringDate", DateTime.Parse(updateData["enddate"].ToString()).ToString("yyyy-MM-dd"));
                        dbHelper.AddParameter("@EnUserNumber", AppUtils.posOmEncrypt(updateData["allowusercount"] + "", dogNumber).ToUpper());
                        dbHelper.AddParameter("@EnExpiringDate", updateData["desenddate"]);
                        dbHelper.AddParameter("@AccountNumber", updateData["accountnumber"]);
                        dbHelper.AddParameter("@regDate", DateTime.Parse(updateData["regtime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                        dbHelper.AddParameter("@LimitDays", updateData["limitday"]);
                        dbHelper.AddParameter("@RyDays", updateData["rgday"]);
                        dbHelper.AddParameter("@EnRyDays", updateData["desrgday"]);
                        dbHelper.AddParameter("@RyDate", regCheckDateTemp.ToString("yyyy-MM-dd HH:mm:ss"));
                        dbHelper.AddParameter("@EnRyDate", updateData["desrgcheckdate"]);
                        dbHelper.AddParameter("@DogNumber", dogNumber);
                        dbHelper.AddParameter("@RegistionCode", AppUtils.posOmEncrypt(updateData["registercode"].ToString(), dogNumber));
                        dbHelper.AddParameter("@Version", productName);
                        dbHelper.AddParameter("@ywDbName", WebDog.ywDb);
                        dbHelper.AddParameter("@regFlag", updateData["regflag"]);
                        // ztVersion is always written as 7 here, whatever the static ztVersion
                        // holds.
                        dbHelper.AddParameter("@ztVersion", 7);
                        dbHelper.AddParameter("@DogServerDate", DateTime.Parse(updateData["DogServerDate"].ToString()).ToString("yyyy-MM-dd"));
                        dbHelper.AddParameter("@EnFinDate", updateData["desd9enddate"]);
                        dbHelper.AddParameter("@islimitlogin", updateData["islimitlogin"]);

                        // The update also forces IsSysEdit=1 and Deleted=0, and touches only rows
                        // where both DogNumber and dbName match.
                        string sql = string.Format(" UPDATE [{0}].dbo.D9AccountList\r\n                                                        SET " +
                                                                          " RegistionCode=@RegistionCode,\r\n" +
                                                                          "    RegDate=@regDate,\r\n" +
                                                                          "    ExpiringDate=@ExpiringDate,\r\n" +
                                                                          "    EnExpiringDate=@EnExpiringDate,\r\n" +
                                                                          "    RyDays=@RyDays,\r\n" +
                                                                          "    EnRyDays=@EnRyDays,\r\n" +
                                                                          "    RyDate=@RyDate,\r\n" +
                                                                          "    EnRyDate=@EnRyDate,\r\n" +
                                                                          "    UserNumber=@UserNumber,\r\n" +
                                                                          "    EnUserNumber=@EnUserNumber,\r\n" +
                                                                          "    IsSysEdit=1,\r\n" +
                                                                          "    RegisterName=@RegisterName,\r\n" +
                                                                          "    LimitDays=@LimitDays,\r\n" +
                                                                          "    regFlag=@regFlag,\r\n" +
                                                                          "    ztVersion=@ztVersion,\r\n" +
                                                                          "    Deleted=0,\r\n" +
                                                                          "    DogServerDate = @DogServerDate,\r\n" +
                                                                          "    AccountNumber = @AccountNumber,\r\n" +
                                                                          "    EnFinDate = @EnFinDate,\r\n" +
                                                                          "    islimitlogin = @islimitlogin\r\n" +
                                                                  " WHERE   DogNumber=@DogNumber\r\n" +
                                                                  "    AND dbName = @ywDbName", masterDb);

                        // Success returns 0, the same code GetWebDogMsg reports as activated.
                        dbHelper.ExecuteNonQuerySQL(sql);				
						return 0;
					}
				} else if (updateData["DogErrorCode"].ToString().Equals("8192") || updateData["DogErrorCode"].ToString().Equals("2048")) {
					// Both 8192 and 2048 lead to a clearDog call before the code is returned.
					dataBaseOper.clearDog(dogNumber , productName, descSysdataDbStr, WebDog.ywDb);							 
				} 
				//返回错误 
				return (int)updateData["DogErrorCode"];				 
			} catch (Exception er) {
				// The cast on the return statement needs DogErrorCode to be a boxed int; any other
				// type throws here and the method returns 2.
				logString = logString + "※" + string.Format("更新狗信息本地记录异常：{0}/{1}", er.Message, AppUtils.getCurrentTime());
			}
			return 2;
		}

		/// <summary>
		/// Deletes every D9AccountList row with the given dog number, then resets dogData and dogNo
		/// so that later steps in the same call see no dog.
		/// </summary>
		private static void DeleteDog(string dogNumber) {			         
            // The DbHelper is disposed by the using block even when the delete throws.
            using (var dbHelper = AppUtils.CreateDbHelper(descSysdataDbStr)) {
                try {
                    dbHelper.AddParameter("@dogNumber", dogNumber);
                    dbHelper.AddParameter("@ztVersion", ztVersion);
                    // The delete filters only on dognumber.
                    dbHelper.ExecuteNonQuerySQL(string.Format("   DELETE  [{0}].dbo.D9AccountList WHERE dognumber=@dogNumber   ", masterDb));
                    // These resets happen only after the delete succeeds; on an exception both
                    // fields keep their values.
                    dogData = new DogData();
                    dogNo = "";                    
                 } catch (Exception er) {
                    logString = logString + "※" + string.Format("DeleteDog={0}/{1}", er.Message, AppUtils.getCurrentTime());
                }				 
			}  
		}

		/// <summary>
		/// Asks the service for the dog's data, copies the reply into dogData and reHash, and
		/// accepts it only if the decoded encrptvalid equals validday. Returns WEB_READ_OK, the
		/// service's own nonzero code, a WEB_*_INVALID code, or LOCAL_CODE_FAIL on any exception.
		/// </summary>
		private static WebDogMsg webValidate(string requestStamp, string dbName, string cloudDogNo, string cloudRegisterCode, ref Dictionary<string, object> reHash) {
            logString = logString + "※" + string.Format("网络狗数据dbName：{0}/{1}", dbName, AppUtils.getCurrentTime());
		 
			// A supplied cloud dog number replaces dogNo and registerCode for the rest of the
			// process, and later calls build on these values.
			if (!string.IsNullOrEmpty( cloudDogNo)) {
                dogNo = cloudDogNo;
                registerCode = cloudRegisterCode;			    
			}
             

			// This request omits the dcompname and flag entries that runSyncDseriesDog sends.
			Dictionary<string , object> cloudData = new Dictionary<string , object >();
			cloudData.Add("requestStamp" ,requestStamp);
			cloudData.Add("dogNumber" , dogNo);
            cloudData.Add("registerCode", registerCode);
            cloudData.Add("version", productName);
            string uuid = AppUtils.GetHardWareInfoHash();
            cloudData.Add("uuid", uuid);

            Dictionary<string, object> desData = new Dictionary<string, object>();

            try {
                // Any failure inside the try, including a missing key or a value of the wrong
                // type, ends in LOCAL_CODE_FAIL.
                desData = GarveVio.getValidDseriesDogData(cloudData, wsd);

                // DogErrorCode is read before ContainsKey is checked, so a reply without it throws
                // and ends in LOCAL_CODE_FAIL.
                logString = logString + "※" + string.Format("getValidDseriesDogData：{0}/{1}", desData["DogErrorCode"].ToString() + "_dogNo:" + dogNo, AppUtils.getCurrentTime());
                // A nonzero service code is returned directly as a WebDogMsg with the same numeric
                // value.
                if (desData.ContainsKey("DogErrorCode") && !desData["DogErrorCode"].ToString().Equals("0")) {
                	return (WebDogMsg)Convert.ToInt32(desData["DogErrorCode"]);
                }
               
                // This log line reads dognumber, allowusercount and enddate, so a reply missing
                // any of them throws before the ContainsKey check below.
                logString = logString + "※" + string.Format("网络狗数据：{0}/{1}", desData["dognumber"] + " \\ " + desData["allowusercount"] + " \\ " + desData["enddate"], AppUtils.getCurrentTime());
                if (desData.ContainsKey("allowusercount"))
				{
                    dogData.UserNumber = Convert.ToInt32(desData["allowusercount"]);
                    // The direct casts require these reply values to be strings; limitday and
                    // validday must be boxed ints, and other types throw.
                    dogData.DogNO =  (string)desData["dognumber"];
                    dogData.RegisterName = (string)desData["companyname"];
                    dogData.RegFlag = int.Parse((string)desData["regflag"]);
                    logString = logString + "※" + string.Format("时间转换firstusedate：{0}/{1}", desData["firstusedate"].ToString() + "regtime:" + desData["regtime"].ToString(), AppUtils.getCurrentTime());
                    logString = logString + "※" + string.Format("时间转换regtime：{0}/{1}", desData["regtime"].ToString(), AppUtils.getCurrentTime());
                    // An empty regtime is kept as an empty string instead of being parsed.
                    dogData.RegDate = string.IsNullOrEmpty(desData["regtime"].ToString()) ?
                        "" : DateTime.Parse(desData["regtime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                    logString = logString + "※" + string.Format("时间转换enddate：{0}/{1}", desData["enddate"].ToString(), AppUtils.getCurrentTime());
                    dogData.ExpiringDate = DateTime.Parse(desData["enddate"].ToString()).ToString("yyyy-MM-dd");
                    dogData.newRyDay = Convert.ToInt32(desData["rgday"]);
                    // When the reply has no limitday, LimitDay falls back to 30 days.
                    LimitDay = desData.ContainsKey("limitday") ? (int)desData["limitday"] : 30;
                    dogData.EnRydays = (string)desData["desrgday"];
                    dogData.RyDate = DateTime.Parse(desData["rgcheckdate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                    dogData.EnRyDate = (string)desData["desrgcheckdate"];
                    dogData.DogServerDate = DateTime.Parse(desData["DogServerDate"].ToString()).ToString("yyyy-MM-dd");
                    dogData.islimitlogin = (string)desData["islimitlogin"];
                    dogData.desd9enddate = (string)desData["desd9enddate"];

                    // The service's getstamp and finishstamp are returned to the caller through
                    // reHash.
                    reHash["getstamp"] = (string)desData["getstamp"];
                    reHash["finishstamp"] = (string)desData["finishstamp"];
 					if (desData.ContainsKey("enddate"))
					{
						// validday must equal encrptvalid decoded with the register code, or with
						// the dog number when no register code is set. Example: validday 30 passes
						// only if the decoded text parses to 30; text that does not parse as a
						// number throws.
						int validday = (int)desData["validday"];
                        int encryvalid = int.Parse(AppUtils.pmDcr((string)desData["encrptvalid"], string.IsNullOrEmpty(registerCode) ? dogNo : registerCode));
                        if (!validday.Equals(encryvalid) )
                        {
                            return WebDogMsg.WEB_LOCALCHECK_INVALID;
                        }
					} else {
						return WebDogMsg.WEB_DATA_INVALID;
					}						
				} else {
					return WebDogMsg.WEB_DATA_INVALID;
				}
				// Reaching this point means the user count was present and the validity pair
				// matched; dogData is now ready for StoreData.
				return WebDogMsg.WEB_READ_OK;
			} catch (Exception er) {
				// Only a fixed text is logged, not the exception itself.
				logString = logString + "※" + string.Format("WebValidate={0}/{1}", "异常", AppUtils.getCurrentTime());
			}
            return WebDogMsg.LOCAL_CODE_FAIL;
        }		

        /// <summary>
        /// 本地验证逻辑
        /// </summary>
        /// <param name="dbName"></param>
        /// <returns></returns>
		private static WebDogMsg ReadData(string dbName, bool canTry = false) {
			// Accepts the stored row only if the interval hash matches, the interval has not
			// passed, and the row's user count and end date agree with their encrypted columns.
			// Each failed check returns its own code, and validateDog treats anything other than
			// LOCAL_READ_OK as a reason to ask the service.
			try {				
				// An empty desRgDay counts as expired rather than invalid, so the service is asked
				// without the row being marked invalid.
				if (desRgDay == "") {
					return WebDogMsg.LOCAL_OUTDATE;
				}
                // The stored interval is protected only by its MD5; a changed rydays value without
                // a matching enrydays gives LOCAL_DATA_INVALID.
                if (AppUtils.GetMd5(rgDay.ToString()) != desRgDay)
                {
                    return WebDogMsg.LOCAL_DATA_INVALID;

                }

                // && binds tighter than ||, so the test is (rgDay > 0 and expired) or rgDay == 0.
                // Example: last validated three days ago with rgDay 3 gives today, CompareTo
                // returns 0, and the row is outdated. A negative rgDay passes this test.
                if (rgDay > 0 && preValidateDate.AddDays(rgDay).CompareTo(DateTime.Today) <= 0 || rgDay == 0)
                {
					if (!canTry) {
						return WebDogMsg.LOCAL_OUTDATE;
					}
				} 
				
				// The query is limited to the current ztVersion, so a row stored under the other
				// version reads as missing.
				using (var dbHelper = AppUtils.CreateDbHelper(descSysdataDbStr)) {
                    dbHelper.AddParameter("@dogNumber", dogNo ?? "");
					string sql = string.Format(@"SELECT TOP 1 UserNumber,DogNumber,RegDate,ExpiringDate,EnUserNumber,EnExpiringDate,limitday
                                                     FROM   [{0}].dbo.D9AccountList 
                                                     WHERE  dogNumber = @dogNumber 
                                                            AND ztVersion={1}", masterDb, ztVersion);

                    // TOP 1 without ORDER BY takes whichever matching row the server returns
                    // first.
                    IHashObjectList accountRows = dbHelper.Select(sql);
                    if (accountRows.Count == 0) {
                        dogData = new DogData();
                        return WebDogMsg.LOCAL_READ_FAIL;
                    }
                    IHashObject accountRow = accountRows[0];

                    // Both a positive user count and a non-empty enddate value are required before
                    // any field is copied.
                    if (accountRow.GetValue<int>("usernumber") > 0 &&
                        !string.IsNullOrEmpty(accountRow.GetValue<string>("enddate")))
                    {
						dogData.UserNumber = accountRow.GetValue<int>("usernumber");
                        dogData.DogNO = dogNo;
                        // The registration date is shortened to yyyy-MM-dd here, while the web
                        // path keeps the time of day.
                        dogData.RegDate = DateTime.Parse(accountRow.GetValue<string>("regdate")).ToString("yyyy-MM-dd");
                        dogData.ExpiringDate = accountRow.GetValue<string>("expiringdate");
                        dogData.RegFlag = accountRow.GetValue<int>("regflag");
                        dogData.newRyDay = rgDay;
                        LimitDay = accountRow.GetValue<int>("limitday");

                        // The encrypted columns are decoded with the dog number. A decoded count
                        // that is not numeric makes int.Parse throw, and the catch returns
                        // LOCAL_READ_FAIL.
                        int userCount = int.Parse(AppUtils.pmDcr(accountRow.GetValue<string>("enusernumber"), dogNo));
                        string desEndDate = AppUtils.pmDcr(accountRow.GetValue<string>("enexpiringdate"), dogNo);

                        // The dates are compared as DateTime values, so differing text formats
                        // still match when they denote the same instant.
                        if (userCount != accountRow.GetValue<int>("usernumber") || Convert.ToDateTime(desEndDate).CompareTo(Convert.ToDateTime(accountRow.GetValue<string>("expiringdate"))) != 0)
                        {
                            logString = logString + "※" + string.Format("ReadData=userCount!=usernumber:{0}/{1}", accountRow.GetValue<int>("usernumber"), AppUtils.getCurrentTime());
                            return WebDogMsg.LOCAL_DATA_INVALID;
                        }
                        else {
                            return WebDogMsg.LOCAL_READ_OK;
                        }			                         
					} else {
						return WebDogMsg.LOCAL_READ_FAIL;
					}
				}
			} catch (Exception er) {
				logString = logString + "※" + string.Format("ReadData=error:{0}/{1}", er.Message, AppUtils.getCurrentTime());
			}
            // Exceptions and every other unhandled path end here as LOCAL_READ_FAIL.
            return WebDogMsg.LOCAL_READ_FAIL;
        }

        //暂时用不到
        private static bool CheckLocalData(string desStr,string dno, int accountnum, int usercount, string uuid, int posusercount, int type)
        {
            // Decrypts desStr with a key built from four of the arguments and accepts it only if
            // the JSON holds the same accountnumber, allowusercount and posusercount. The uuid and
            // type arguments play no part in the check.
            try {
                // The order and exact punctuation of these entries determine the signature, so
                // both sides must build the string in the same way.
                StringBuilder tbs = new StringBuilder();
                tbs.AppendFormat("dognumber:{0},", dno);
                tbs.AppendFormat("accountnumber:{0},", accountnum);
                tbs.AppendFormat("allowusercount:{0},", usercount);
                tbs.AppendFormat("posusercount:{0},", posusercount);

               // The signature of the joined fields is used as the AES key for the decryption
               // below.
               string signStr= EncryptUtils.CreateSign(tbs.ToString());
                // If decryption or JSON parsing fails, the catch returns false.
                var dic =JsonConvert.DeserializeObject(EncryptUtils.AESDecrypt(desStr, signStr), typeof(Dictionary<string, object>)) as Dictionary<string, object>;

                // Values are compared after Convert.ToInt32, so the JSON numbers may be boxed as
                // any numeric type.
                if (Convert.ToInt32(dic["accountnumber"]) != accountnum||
                   Convert.ToInt32(dic["allowusercount"]) != usercount ||
                   Convert.ToInt32(dic["posusercount"]) != posusercount)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
		
		/// <summary>
		/// Writes dogData into D9AccountList as an update when a row with the dog number exists and
		/// an insert otherwise, in one SQL batch. Returns LOCAL_WRITE_OK, or LOCAL_CODE_FAIL on any
		/// exception.
		/// </summary>
		private static WebDogMsg StoreData(string dbName) {
			try {
				using (var dbHelper = AppUtils.CreateDbHelper(descSysdataDbStr)) {
                    string desRgDay = AppUtils.GetMd5(rgDay.ToString());
                    // The user count and expiry date are encrypted with pmEnc keyed by the static
                    // dogNo, while the DogNumber parameter comes from dogData.DogNO.
                    string sEnc = AppUtils.pmEnc(Convert.ToString(dogData.UserNumber), dogNo);
                    string strenddate = AppUtils.pmEnc(dogData.ExpiringDate, dogNo);

                    // Null strings are replaced with "" so that every parameter has a value.
                    dbHelper.AddParameter("@DogNumber", dogData.DogNO ?? "");
                    dbHelper.AddParameter("@UserNumber", dogData.UserNumber);
                    dbHelper.AddParameter("@EnUserNumber", sEnc ?? "");
                    dbHelper.AddParameter("@RegisterName", dogData.RegisterName ?? "");
                    dbHelper.AddParameter("@regDate", dogData.RegDate ?? "");
                    dbHelper.AddParameter("@ExpiringDate", dogData.ExpiringDate ?? "");
                    dbHelper.AddParameter("@EnExpiringDate", strenddate ?? "");
                    dbHelper.AddParameter("@LimitDays", LimitDay);
                    dbHelper.AddParameter("@RyDays", dogData.newRyDay);
                    dbHelper.AddParameter("@EnRyDays", dogData.EnRydays ?? "");
                    dbHelper.AddParameter("@RyDate", dogData.RyDate ?? "");
                    dbHelper.AddParameter("@EnRyDate", dogData.EnRyDate ?? "");
                    dbHelper.AddParameter("@regFlag", dogData.RegFlag);
                    dbHelper.AddParameter("@DogServerDate", dogData.DogServerDate ?? "");
                    dbHelper.AddParameter("@islimitlogin", dogData.islimitlogin ?? "");
                    dbHelper.AddParameter("@EnFinDate", dogData.desd9enddate ?? "");
                    dbHelper.AddParameter("@RegistionCode", registerCode ?? "");
                    dbHelper.AddParameter("@ztVersion", ztVersion ?? "");

                    // The existence test and the update match on DogNumber alone, regardless of
                    // ztVersion or database name; both branches set IsSysEdit to 1.
                    string sql = string.Format(@"IF EXISTS(SELECT TOP 1 1 FROM [{0}].dbo.D9AccountList WHERE DogNumber = @DogNumber)
	                                                        UPDATE  [{0}].dbo.D9AccountList 
                                                            SET     UserNumber=@UserNumber,
                                                                    EnUserNumber=@EnUserNumber,
                                                                    RegisterName=@RegisterName,
	                                                                regDate=@regDate,
                                                                    ExpiringDate=@ExpiringDate,
                                                                    EnExpiringDate = @EnExpiringDate,
                                                                    LimitDays=@LimitDays,
                                                                    RyDays=@RyDays,
                                                                    EnRyDays=@EnRyDays,
                                                                    RyDate=@RyDate,
                                                                    EnRyDate=@EnRyDate,
                                                                    regFlag=@regFlag,
                                                                    IsSysEdit=1,
                                                                    DogServerDate = @DogServerDate,
                                                                    islimitlogin = @islimitlogin,
                                                                    EnFinDate = @EnFinDate
                                                            WHERE DogNumber = @DogNumber ", masterDb);

                    // The insert adds RegistionCode and ztVersion, which the update branch leaves
                    // unchanged.
                    sql += string.Format(@"ELSE INSERT INTO [{0}].dbo.D9AccountList(UserNumber,DogNumber,RegisterName,regDate,ExpiringDate,EnUserNumber,EnExpiringDate,RegistionCode,ztVersion,LimitDays,RyDays,EnRyDays,RyDate,EnRyDate,regFlag,IsSysEdit,DogServerDate,islimitlogin,EnFinDate)
	                                                                          VALUES(@UserNumber,@DogNumber,@RegisterName,@regDate,@ExpiringDate,@EnUserNumber,@EnExpiringDate,@RegistionCode,@ztVersion,@LimitDays,@RyDays,@EnRyDays,@RyDate,@EnRyDate,@regFlag,1,@DogServerDate,@islimitlogin,@EnFinDate)", masterDb);
					dbHelper.ExecuteNonQuerySQL(sql);
				}
                // Returned only after ExecuteNonQuerySQL completes without throwing.
                return WebDogMsg.LOCAL_WRITE_OK;
			} catch (Exception er) {
				// Logs the stack trace instead of the message.
				logString = logString + "※" + string.Format("StoreData={0}/{1}", er.StackTrace, AppUtils.getCurrentTime());
			}
            return WebDogMsg.LOCAL_CODE_FAIL;
        }
		
		/// <summary>
		/// Returns true when at least one D9AccountList row carries the dog number;
		/// runSyncDseriesDog maps false to code 101.
		/// </summary>
		private static bool checkDogIsBind(string dogNumber) {
			try {
                IHashObjectList list = new HashObjectList();
			    using (var dbHelper = AppUtils.CreateDbHelper(descSysdataDbStr)) {
                    dbHelper.AddParameter("@dogNumber", dogNumber);
                    list = dbHelper.Select(string.Format("SELECT TOP 1 1 FROM [{0}].dbo.d9accountlist WHERE DogNumber=@dogNumber",masterDb));
				}
                // Only the row count matters; the query selects the constant 1.
                return list.Count > 0;
			} catch (Exception er) {
				// Query errors read as not bound.
				logString = logString + "※" + string.Format("CheckDogIsBindError:{0}/{1}", "checkDogIsBind：异常", AppUtils.getCurrentTime());
				return false;
			}
		}

        /// <summary>
        /// Turns a numeric result code into the message shown to the user. Codes 0, 2, 100, 101 and
        /// 103 are values this class itself returns from its sync paths; the others are only mapped
        /// to text here.
        /// </summary>
        public static string GetWebDogMsg(int code)
        {
            // Codes without a case, including -1 from runSyncDseriesDog, get the default network
            // message.
            switch (code)
            {
                case 0:
                    return "系统已成功激活！";
                case 2:
                    return "本地数据异常，请确认【SysDataDB】数据库是否完整！";
                case 3:
                    return "系统提示】\n\n保存失败！\n\n您的狗号已经绑定过其他虚拟目录！";
                case 4:
                    return "【系统提示】\n\n保存失败！\n\n虚拟目录已经绑定其他狗号，请解绑以后重试！";
                case 5:
                    return "【系统提示】\n\n保存失败！\n\n您的狗号已经注册过，请确认【注册客户名称】正确后重试！\n\n注：不同客户之间不能存在相同的注册客户名称！";
                case 6:
                    return "已经绑定其他狗号，请先解绑！";
                case 64:
                    return "校验信息不一致，请确认注册信息！";
                case 2048:
                    return "检测到此狗不属于软加密，请重新确认订货信息！";
                case 4096:
                    return "检测到此狗已经退货，请确认！";
                case 8192:
                    return "检测到此狗已经绑定其他服务器，请确认！";
                case 16384:
                    return "版本不匹配！";
                case 32768:
                    return "填写的【验证码】信息错误，请重新确认！";
                case 65535:
                    return "填写的【客户注册名称】信息错误，请重新确认！";
                case 131072:
                    // These four codes append the numeric code to their message.
                    return "检验信息不一致，请确认注册信息是否正确！\n错误码：" + code;
                case 262144:
                    return "校验信息不一致，请检查注册信息！\n错误码：" + code;
                case 1048576:
                    return "校验信息不一致，请检查注册信息！\n错误码：" + code;
                case 2097152:
                    return "校验信息不一致，请检查注册信息！\n错误码：" + code;
                case 4194304:
                    return "此狗还没有进行官网注册，请点击【官网注册】提交官网注册信息！";
                case 8388608:
                    return "此狗注册信息还未审核通过，请联系代理商或示范软件公司注册部予以审核！";
                case 8388609:
                    return "此狗注册信息审核未通过，请联系代理商或示范软件公司注册部！";
                case 16777216:
                    return "此狗已完成官网注册，请使用【狗号、验证码（或加客户注册名称）】一起激活软件！";
                case 33554432:
                    return "此狗还没有绑定当前服务器，无需解绑！";
                case 100:
                    return "狗号不能为空！";
                case 101:
                    return "当前狗还未正式激活，无需更新狗信息，请先做狗号【激活】操作！";
                case 102:
                    return "服务器验证地址不匹配，请确认！";
                case 103:
                    return "当前网络不通畅，请确认后重试！";
                case 104:
                    return "权限未设置！\\n设置步骤例：按Win+R（或点击开始-运行），并输入regedit后确定，启动注册表编辑器。\\n浏览到HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy，将Enabled的值改为0！";
                case 105:
                    return "批量解绑过程中出错！";
                default:
                    return "当前网络异常，请点击重试！";
            }
        }

        //同步规则
        private static bool NeedSync() {
            // True only when the loaded server date is later than the last sync day and syncCount
            // is above zero. Example: just after a sync both dates are today, CompareTo returns 0,
            // and no further sync runs until loadConfig loads a later date.
            return dogServerDate.CompareTo(syncDay) > 0 && syncCount > 0;
        }


		/// <summary>
		/// Marks a sync as done so that NeedSync stays false until a later dogServerDate is loaded.
		/// </summary>
		private static void FinishSync() {
			syncDay = DateTime.Today.Date;
			syncCount = 5;
            // Setting dogServerDate to today as well means the gate stays closed for the rest of
            // the process, unless loadConfig reads a later date.
            dogServerDate = DateTime.Today.Date;
            logString = logString + "※" + string.Format("sync complete:{0}/{1}", DateTime.Today, AppUtils.getCurrentTime());	
		}

		 
	}
}
