/*
 * Manages the devices registered against an account database. It pages and filters the local
 * device list, and it unbinds, blacklists or restores a device through a remote registration
 * service, then mirrors the result into the local MdD9_RegisterUser table. Each remote call builds
 * an envelope holding a method name, a timestamp and a ReqData object. It signs the envelope with
 * MD5Encrypt32 over method + date + serialized ReqData, posts it with HttpPost.regInfoWithJson,
 * and treats a ResCode of "0" in the JSON reply as success. TimeCheck resubmits the account
 * registration when the master account record and the local MdD9_Sysdata keys disagree.
 * GetDeviceList syncs the local table to the service's device list, and GetD9LoginInfo triggers it
 * from its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Web.Mvc;
using Newtonsoft.Json;
using D9App.DBManager;
using D9App.CodeClass.Utils;

namespace D9App.Controllers
{
    /// <summary>
    /// Actions read their JSON directly from the request body and answer through WebBackResult,
    /// with "1" for success and "0" for failure; the helper methods below return "0" for success
    /// and a minus-one text for failure.
    /// </summary>
    public class D9WebLoginInfoController : WebBaseController
    {
        /// <summary>
        /// Builds the device page: RegFlag, UserNumber and ExpiringDate from the master account
        /// row, UsingNumber and Total counts, and TableList with one page of device rows.
        /// </summary>
        public ActionResult GetD9LoginInfo(dynamic jsonData)
        {
            // The body is parsed here and replaces whatever was bound to jsonData, so callers must
            // post raw JSON.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            try
            {
                string wherestr = "";
                // All five keys (Page, PageSize, UserName, Imie, PhoneTel) must be present; a
                // missing key yields a null token and the ToString call throws, which escapes this
                // try since it has no catch.
                string pageIndex = jsonData["Page"].ToString().Trim();
                string rows = jsonData["PageSize"].ToString().Trim();
                string UserName = jsonData["UserName"].ToString().Trim();
                string Imie = jsonData["Imie"].ToString().Trim();
                string PhoneName = jsonData["PhoneTel"].ToString().Trim();

                // Text filters are wrapped in wildcards for substring LIKE matching; for example,
                // UserName "li" becomes "%li%". Page is a row offset, not a page number, and
                // Convert.ToInt32 throws on non-numeric text.
                var parms = new
                {
                    DbName = D9DbName,
                    UserName = "%" + UserName + "%",
                    Imie = "%" + Imie + "%",
                    PhoneTel = "%" + PhoneName + "%",
                    Page = Convert.ToInt32(pageIndex),
                    PageSize = Convert.ToInt32(rows)
                };
                // Each non-empty filter appends an AND clause that names a parameter already
                // present in parms; an empty filter adds nothing, so all rows match on that field.
                if (!string.IsNullOrEmpty(UserName))
                {
                    wherestr += " AND RU.USERNAME LIKE @UserName";
                }
                if (!string.IsNullOrEmpty(Imie))
                {
                    wherestr += " AND RU.IMIE LIKE @Imie";
                }
                if (!string.IsNullOrEmpty(PhoneName))
                {
                    wherestr += " AND RU.PHONETEL LIKE @PhoneTel";
                }

                Dictionary<string, dynamic> reDict = new Dictionary<string, dynamic>();
                // Reads the single live account row for this database; the code below takes
                // Rows[0], so an empty result throws IndexOutOfRangeException.
                string sql = string.Format(@"SELECT DOGNUMBER,REGFLAG,USERNUMBER,ENFINDATE FROM D9AccountList RU WHERE DBNAME=@DbName AND DELETED=0");
                DataTable dt = SQLDBManger.getDbDapperHelper("D9Master").QueryToDataTable(sql, parms, null, 60, null);

                reDict.Add("RegFlag", dt.Rows[0]["REGFLAG"]);
                reDict.Add("UserNumber", dt.Rows[0]["USERNUMBER"]);
                string expDate = string.Empty;
                // With REGFLAG "0", an expiry is produced only when DOGNUMBER is non-empty,
                // otherwise ExpiringDate is sent as an empty string; any other flag always
                // converts. The conversion passes ENFINDATE and DOGNUMBER to posOmDecrypt, parses
                // the result as a date and formats it as yyyy-MM-dd, so unparsable text throws.
                if (dt.Rows[0]["REGFLAG"].ToString().Trim() == "0")
                {
                    if (!string.IsNullOrEmpty(dt.Rows[0]["DOGNUMBER"].ToString().Trim()))
                    {
                        expDate = DateTime.Parse(posOmDecrypt(dt.Rows[0]["ENFINDATE"].ToString(), dt.Rows[0]["DOGNUMBER"].ToString())).ToString("yyyy-MM-dd");
                    }
                }
                else
                {
                    expDate = DateTime.Parse(posOmDecrypt(dt.Rows[0]["ENFINDATE"].ToString(), dt.Rows[0]["DOGNUMBER"].ToString())).ToString("yyyy-MM-dd");
                }
                
                reDict.Add("ExpiringDate", expDate);
                // UsingNumber counts every live, non-stopped device and ignores the request
                // filters; it is computed by loading the rows and taking Rows.Count.
                reDict.Add("UsingNumber", SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT RU.NUM FROM MdD9_RegisterUser RU WHERE RU.DELETED=0 AND RU.ISSTOP=0", null, null, 60, null).Rows.Count);
                // Total counts the filtered live devices before paging, so the client can derive
                // the page count.
                reDict.Add("Total", SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT RU.NUM FROM MdD9_RegisterUser RU WHERE RU.DELETED=0 " + wherestr, parms, null, 60, null).Rows.Count);
                // ROW_NUMBER over NUM gives the filtered rows 1-based SYSID values, and the outer
                // filter keeps a window; with Page=20 and PageSize=10, rows 21 through 30 are
                // returned.
                reDict.Add("TableList", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT * FROM (SELECT ROW_NUMBER() OVER(ORDER BY RU.NUM) SYSID,RU.GUID,RU.USERNAME,RU.IMIE,RU.LOGINDATE,RU.ISSTOP FROM MdD9_RegisterUser RU WHERE RU.DELETED=0 " + wherestr + ") TB WHERE TB.SYSID BETWEEN @Page + 1 AND @Page + @PageSize", parms, null, 60, null)));

                return WebBackResult("1", "", reDict);
            }
            finally
            {
                // Runs after the response value is built and also when an exception escapes,
                // refreshing the local device table from the service; its result is discarded, so
                // a failed sync never changes the response.
                new D9WebLoginInfoController().GetDeviceList(D9DbName,D9PhoneCode);
            }
        }

        /// <summary>
        /// Unbind type "1" makes RelieveDevice delete the local row once the service accepts it;
        /// the action maps helper result "0" to status "1".
        /// </summary>
        public ActionResult DeleteD9LoginInfo(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            string DeviceID = jsonData["DeviceID"].ToString().Trim();

            if (RelieveDevice(D9DbName, D9PhoneCode, DeviceID,"1") == "0")
            {
                return WebBackResult("1", "清除成功。", "");
            }
            else
            {
                return WebBackResult("0", "清除失败。", "");
            }
        }

        /// <summary>
        /// Unbind type "2" makes RelieveDevice mark the local row with IsStop '1' instead of
        /// deleting it.
        /// </summary>
        public ActionResult StopD9LoginInfo(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            string DeviceID = jsonData["DeviceID"].ToString().Trim();
            if (RelieveDevice(D9DbName, D9PhoneCode, DeviceID, "2") == "0")
            {
                return WebBackResult("1", "列入成功。", "");
            }
            else
            {
                return WebBackResult("0", "列入黑名单失败。", "");
            }
        }

        /// <summary>
        /// Restores a stopped device; RecoveryDeviceID clears IsStop once the service accepts the
        /// request.
        /// </summary>
        public ActionResult RecoveryD9LoginInfo(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            string DeviceID = jsonData["DeviceID"].ToString().Trim();

            if (RecoveryDeviceID(D9DbName, D9PhoneCode, DeviceID) == "0")
            {
                return WebBackResult("1", "恢复成功。", "");
            }
            else
            {
                return WebBackResult("0", "恢复失败。", "");
            }
        }

        /// <summary>
        /// 账套时间检查
        /// </summary>
        public string TimeCheck(string DbName)
        {
            // Returns the service ResCode only when a resubmission happened; it returns "0" both
            // when nothing differed and when any step threw, because the catch swallows every
            // failure.
            var parm = new { DbName = DbName.Trim() };
            string sql = string.Format(@"SELECT DogNumber,D9PhoneCode,RegisterName,regFlag,UserNumber,EnUserNumber,ExpiringDate,EnExpiringDate,ztVersion FROM [D9Master].[dbo].[D9AccountList] WHERE DbName=@DbName");
            try {
                // The connection is chosen by DbName, but the query names
                // [D9Master].[dbo].[D9AccountList] in full, so that table must be reachable from
                // this database's connection.
                DataTable dtAip = SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql, parm, null, 60, null);
                if (dtAip.Rows.Count > 0)
                {
                    // Seeds D9UserNumber and D9ExpiringDate together, with empty values, only when
                    // D9UserNumber is absent; RegisterHardWareInfo is not seeded here.
                    sql = string.Format(@"IF NOT EXISTS(SELECT 1 FROM MdD9_Sysdata WHERE TypeName='D9UserNumber')
                                        BEGIN
                                        INSERT INTO [dbo].[MdD9_Sysdata]
                                        ([SysValues],[TypeClass],[SortNum],[ValueType],[TypeName],[FullName],[ReadOnly],[TypeValues],[Deleted],[XiwaMaxTime])
                                        SELECT  19,'A服务器隐藏配置','','Char','D9UserNumber','D9用户数',0,'',0,CONVERT(VARCHAR(20),GETDATE(),120)
                                        UNION ALL 
                                        SELECT  19,'A服务器隐藏配置','','Char','D9ExpiringDate','D9到期日期',0,'',0,CONVERT(VARCHAR(20),GETDATE(),120)
                                        END");
                    SQLDBManger.getDbDapperHelper(DbName).ExecuteNonQuery(sql, null, null, 60, null);

                    sql = string.Format(@"SELECT TypeName,TypeValues FROM dbo.MdD9_Sysdata WHERE TypeName in ('RegisterHardWareInfo','D9UserNumber','D9ExpiringDate');");
                    DataTable dtSysdata = SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql, null, null, 60, null);

                    string RegisterHardWareInfo = string.Empty;
                    string D9UserNumber = string.Empty;
                    string D9ExpiringDate = string.Empty;

                    // Picks the three values out by TypeName; a key with no row stays empty, and
                    // if a key has duplicate rows the last one read wins.
                    foreach (DataRow dr in dtSysdata.Rows)
                    {
                        if (dr["TypeName"].ToString().Trim() == "RegisterHardWareInfo") { RegisterHardWareInfo = dr["TypeValues"].ToString().Trim(); }
                        if (dr["TypeName"].ToString().Trim() == "D9UserNumber") { D9UserNumber = dr["TypeValues"].ToString().Trim(); }
                        if (dr["TypeName"].ToString().Trim() == "D9ExpiringDate") { D9ExpiringDate = dr["TypeValues"].ToString().Trim(); }
                    }

                    string DogNumber = dtAip.Rows[0]["DogNumber"].ToString().Trim();
                    string UserNumber = dtAip.Rows[0]["UserNumber"].ToString().Trim();
                    string ExpiringDate = dtAip.Rows[0]["ExpiringDate"].ToString().Trim();
                    // When the account has no DogNumber, D9PhoneCode stands in for it; that
                    // substitute is compared, sent as CodeNumber and stored below.
                    if (DogNumber.Length == 0)
                    {
                        DogNumber = dtAip.Rows[0]["D9PhoneCode"].ToString().Trim();
                    }

                    // Any one mismatch triggers a full resubmission; when all three values match,
                    // the method skips the network call and returns "0".
                    if (RegisterHardWareInfo != DogNumber || D9UserNumber != UserNumber || D9ExpiringDate != ExpiringDate)
                    {
                        SubmitServerRegModel subRegData = new SubmitServerRegModel();
                        subRegData.Method = "SubmitServerReg";
                        // This timestamp doubles as SubNumber and is part of the signed text, so
                        // the same string must appear in both places.
                        subRegData.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ms");
                        ReqDataModel reqData = new ReqDataModel();
                        reqData.SubNumber = subRegData.Date;
                        reqData.CodeNumber = DogNumber;
                        reqData.Compary = dtAip.Rows[0]["RegisterName"].ToString().Trim();
                        reqData.Version = dtAip.Rows[0]["ztVersion"].ToString().Trim();
                        reqData.RegStatus = dtAip.Rows[0]["regFlag"].ToString().Trim();
                        // RegStatus "1" with a date other than "2999-12-01" sends PayType "00003"
                        // and the stored date; RegStatus "1" with "2999-12-01" sends "00002" and
                        // "2999-12-31"; any other status sends "00001" and "2099-12-31".
                        if (reqData.RegStatus == "1")
                        {
                            if (ExpiringDate != "2999-12-01")
                            {
                                reqData.PayType = "00003";
                                reqData.ExpireDate = ExpiringDate;
                            }
                            else
                            {
                                reqData.PayType = "00002";
                                reqData.ExpireDate = "2999-12-31";
                            }
                        }
                        else
                        {
                            reqData.PayType = "00001";
                            reqData.ExpireDate = "2099-12-31";
                        }
                        reqData.RegUserNum = dtAip.Rows[0]["UserNumber"].ToString().Trim();
                        subRegData.ReqData = reqData;
                        // The signed text serializes the same reqData object that goes into
                        // postData, so it matches the ReqData part of the posted body; changing
                        // ReqDataModel changes both.
                        string b = subRegData.Method + subRegData.Date + JsonConvert.SerializeObject(reqData);
                        subRegData.Token = MD5Encrypt32(b);
                        string postData = JsonConvert.SerializeObject(subRegData);
                        string postResult = HttpPost.regInfoWithJson(postData);
                        dynamic regInfo = JsonConvert.DeserializeObject<dynamic>(postResult);

                        // The local values are written before ResCode is checked, so they are
                        // stored whatever the service answered, and the next call sees matching
                        // values and does not resubmit.
                        sql = string.Format(@"UPDATE dbo.MdD9_Sysdata SET TypeValues =@DogNumber  WHERE TypeName='RegisterHardWareInfo';
                                            UPDATE dbo.MdD9_Sysdata SET TypeValues =@UserNumber  WHERE TypeName='D9UserNumber';
                                            UPDATE dbo.MdD9_Sysdata SET TypeValues =@ExpiringDate  WHERE TypeName='D9ExpiringDate';");

                        SQLDBManger.getDbDapperHelper(DbName).ExecuteNonQuery(sql, new { DogNumber, UserNumber, ExpiringDate }, null, 60, null);
                        return regInfo["ResCode"].ToString().Trim();
                    }
                }
            } catch{
                return "0";
            }
            return "0";
        }

        /// <summary>
        /// Asks the service to unbind DeviceID and, on ResCode "0", applies the change locally; any
        /// exception, including a missing RegisterHardWareInfo row on Rows[0], is returned as "-1".
        /// </summary>
        public string RelieveDevice(string DbName, string D9PhoneCode, string DeviceID, string UnBoundType)
        {
            var parm = new { DbName = DbName.Trim(), DeviceID = DeviceID.Trim() };
            try
            {
                string sql = string.Format(@"SELECT TypeValues FROM dbo.MdD9_Sysdata WHERE TypeName='RegisterHardWareInfo'");
                // CodeNumber comes from the local RegisterHardWareInfo value that TimeCheck
                // stores, not from the master account table.
                string DogNumber = SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql, null, null, 60, null).Rows[0]["TypeValues"].ToString().Trim();

                RelieveDeviceIDModel subRegData = new RelieveDeviceIDModel();
                subRegData.Method = "RelieveDeviceID";
                subRegData.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ms");
                RelieveDeviceIDReqDataModel reqData = new RelieveDeviceIDReqDataModel();
                reqData.CodeNumber = DogNumber;
                reqData.DeviceID = DeviceID;
                reqData.ZTCode = D9PhoneCode;
                reqData.UnBoundType = UnBoundType;
                subRegData.ReqData = reqData;
                string b = subRegData.Method + subRegData.Date + JsonConvert.SerializeObject(reqData);
                subRegData.Token = MD5Encrypt32(b);
                string postData = JsonConvert.SerializeObject(subRegData);
                string postResult = HttpPost.regInfoWithJson(postData);
                dynamic regInfo = JsonConvert.DeserializeObject<dynamic>(postResult);

                if (regInfo["ResCode"].ToString().Trim() == "0")
                {
                    // Type "1" removes the device row outright; every other type only flags it
                    // stopped, so it still appears in listings.
                    if (reqData.UnBoundType == "1")
                    {
                        sql = string.Format(@"DELETE FROM [dbo].[MdD9_RegisterUser] WHERE Imie=@DeviceID;");
                    }
                    else
                    {
                        sql = string.Format(@"UPDATE [dbo].[MdD9_RegisterUser] SET [IsStop] ='1' WHERE Imie=@DeviceID;");
                    }
                    SQLDBManger.getDbDapperHelper(DbName).ExecuteNonQuery(sql, parm, null, 60, null);
                }
                else
                {
                    return "-1";
                }
            }
            catch
            {
                return "-1";
            }
            return "0";
        }

        /// <summary>
        /// Uses the same envelope and signing as RelieveDevice but leaves UnBoundType unset; on
        /// ResCode "0" the local device is marked not stopped.
        /// </summary>
        public string RecoveryDeviceID(string DbName, string D9PhoneCode, string DeviceID)
        {
            var parm = new { DbName = DbName.Trim(), DeviceID = DeviceID.Trim() };
            try
            {
                string sql = string.Format(@"SELECT TypeValues FROM dbo.MdD9_Sysdata WHERE TypeName='RegisterHardWareInfo'");
                string DogNumber = SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql, null, null, 60, null).Rows[0]["TypeValues"].ToString().Trim();

                RelieveDeviceIDModel subRegData = new RelieveDeviceIDModel();
                subRegData.Method = "RecoveryDeviceID";
                subRegData.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ms");
                RelieveDeviceIDReqDataModel reqData = new RelieveDeviceIDReqDataModel();
                reqData.CodeNumber = DogNumber;
                reqData.DeviceID = DeviceID;
                reqData.ZTCode = D9PhoneCode;
                subRegData.ReqData = reqData;
                string b = subRegData.Method + subRegData.Date + JsonConvert.SerializeObject(reqData);
                subRegData.Token = MD5Encrypt32(b);
                string postData = JsonConvert.SerializeObject(subRegData);
                string postResult = HttpPost.regInfoWithJson(postData);
                dynamic regInfo = JsonConvert.DeserializeObject<dynamic>(postResult);

                if (regInfo["ResCode"].ToString().Trim() == "0")
                {
                    sql = string.Format(@"UPDATE [dbo].[MdD9_RegisterUser] SET [IsStop] ='0' WHERE Imie=@DeviceID;");
                    SQLDBManger.getDbDapperHelper(DbName).ExecuteNonQuery(sql, parm, null, 60, null);
                }
                else
                {
                    return "-1";
                }
            }
            catch
            {
                return "-1";
            }
            return "0";
        }

        /// <summary>
        /// Syncs MdD9_RegisterUser to the service's device list: each listed device is updated or
        /// inserted, and every local device the service did not list is deleted.
        /// </summary>
        public string GetDeviceList(string DbName, string D9PhoneCode)
        {
            var parm = new { DbName = DbName.Trim() };
            try
            {
                string sql = string.Format(@"SELECT TypeValues FROM dbo.MdD9_Sysdata WHERE TypeName='RegisterHardWareInfo'");
                string DogNumber = SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql, null, null, 60, null).Rows[0]["TypeValues"].ToString().Trim();

                RelieveDeviceIDModel subRegData = new RelieveDeviceIDModel();
                subRegData.Method = "GetDeviceList";
                subRegData.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ms");
                RelieveDeviceIDReqDataModel reqData = new RelieveDeviceIDReqDataModel();
                reqData.CodeNumber = DogNumber;
                reqData.ZTCode = D9PhoneCode;
                subRegData.ReqData = reqData;
                string b = subRegData.Method + subRegData.Date + JsonConvert.SerializeObject(reqData);
                subRegData.Token = MD5Encrypt32(b);
                string postData = JsonConvert.SerializeObject(subRegData);
                string postResult = HttpPost.regInfoWithJson(postData);
                dynamic regInfo = JsonConvert.DeserializeObject<dynamic>(postResult);

                if (regInfo["ResCode"].ToString().Trim() == "0")
                {
                    // ToString on the ReqData token gives JSON text, which is parsed again into
                    // the typed device list.
                    List<GetDeviceListBackModel> devList = JsonConvert.DeserializeObject<List<GetDeviceListBackModel>>(regInfo["ReqData"].ToString().Trim());
                    // The local snapshot is taken before the upserts, so rows inserted in the loop
                    // below are never candidates for deletion.
                    DataTable dtOld = SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable("select Imie from MdD9_RegisterUser;", null, null, 60, null);
                    HashSet<string> devIds = new HashSet<string>();
                    foreach (GetDeviceListBackModel dev in devList)
                    {
                        devIds.Add(dev.DeviceID);
                        // Updates logindate first and inserts only when no row matched; the new
                        // Guid is NEWID with dashes removed and lowercased, 32 hex characters.
                        SQLDBManger.getDbDapperHelper(DbName).ExecuteNonQuery(@"update MdD9_RegisterUser set logindate=@LastDate where Imie=@DeviceID;
                                       IF @@ROWCOUNT=0 insert into MdD9_RegisterUser(Guid, Imie, logindate) VALUES
                                       (LOWER(REPLACE(LTRIM(NEWID()), '-', '')), @DeviceID, @LastDate);", new { DeviceID = dev.DeviceID, LastDate = dev.LastDate }, null, 60, null);
                    }
                    foreach (DataRow dr in dtOld.Rows)
                    {
                        // Matching is exact and case-sensitive through the default HashSet
                        // comparer, so an Imie that differs only in case or spacing from the
                        // remote DeviceID is deleted.
                        if (!devIds.Contains(dr["Imie"].ToString()))
                        {
                            SQLDBManger.getDbDapperHelper(DbName).ExecuteNonQuery("delete from MdD9_RegisterUser where Imie=@DeviceID;", new { DeviceID = dr["Imie"].ToString() }, null, 60, null);
                        }
                    }
                }
                else
                {
                    return " - 1";
                }
            }
            catch
            {
                return "-1";
            }
            return "0";
        }

        /// <summary>
        /// Envelope posted by TimeCheck; its property names become the JSON keys the service
        /// receives.
        /// </summary>
        protected class SubmitServerRegModel
        {
            public string Method
            {
                get;
                set;
            }

            public string Date
            {
                get;
                set;
            }

            public string Token
            {
                get;
                set;
            }

            public ReqDataModel ReqData
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Registration payload; it is serialized twice, once into the token text and once inside
        /// the posted envelope.
        /// </summary>
        protected class ReqDataModel
        {
            public string SubNumber
            {
                get;
                set;
            }

            public string CodeNumber
            {
                get;
                set;
            }

            public string Compary
            {
                get;
                set;
            }

            public string Version
            {
                get;
                set;
            }

            public string RegStatus
            {
                get;
                set;
            }

            public string PayType
            {
                get;
                set;
            }

            public string ExpireDate
            {
                get;
                set;
            }

            public string RegUserNum
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Envelope shared by RelieveDevice, RecoveryDeviceID and GetDeviceList; each sets only the
        /// ReqData fields its method needs.
        /// </summary>
        protected class RelieveDeviceIDModel
        {
            public string Method
            {
                get;
                set;
            }

            public string Date
            {
                get;
                set;
            }

            public string Token
            {
                get;
                set;
            }

            public RelieveDeviceIDReqDataModel ReqData
            {
                get;
                set;
            }
        }

        /// <summary>
        /// UnBoundType is set only by RelieveDevice, where "1" means delete and other values mean
        /// stop in the local table.
        /// </summary>
        protected class RelieveDeviceIDReqDataModel
        {
            public string CodeNumber
            {
                get;
                set;
            }

            public string DeviceID
            {
                get;
                set;
            }
            public string ZTCode
            {
                get;
                set;
            }

            public string UnBoundType
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Same envelope shape as RelieveDeviceIDModel, typed to RecoveryDeviceIDReqDataModel.
        /// </summary>
        protected class RecoveryDeviceIDModel
        {
            public string Method
            {
                get;
                set;
            }

            public string Date
            {
                get;
                set;
            }

            public string Token
            {
                get;
                set;
            }

            public RecoveryDeviceIDReqDataModel ReqData
            {
                get;
                set;
            }
        }

        protected class RecoveryDeviceIDReqDataModel
        {
            public string CodeNumber
            {
                get;
                set;
            }

            public string DeviceID
            {
                get;
                set;
            }
            public string ZTCode
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Same envelope shape, typed to GetDeviceListReqDataModel, which carries only CodeNumber
        /// and ZTCode.
        /// </summary>
        protected class GetDeviceListModel
        {
            public string Method
            {
                get;
                set;
            }

            public string Date
            {
                get;
                set;
            }

            public string Token
            {
                get;
                set;
            }

            public GetDeviceListReqDataModel ReqData
            {
                get;
                set;
            }
        }

        protected class GetDeviceListReqDataModel
        {
            public string CodeNumber
            {
                get;
                set;
            }
            public string ZTCode
            {
                get;
                set;
            }
        }

        /// <summary>
        /// One device entry from the GetDeviceList reply; only DeviceID and LastDate are read when
        /// syncing the local table.
        /// </summary>
        protected class GetDeviceListBackModel
        {
            public string DeviceID
            {
                get;
                set;
            }

            public string BeginDate
            {
                get;
                set;
            }

            public string LastDate
            {
                get;
                set;
            }

            public string Status
            {
                get;
                set;
            }

            public string Comment
            {
                get;
                set;
            }
        }
    }
}
