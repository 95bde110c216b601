/*
 * Serves the admin web pages for a mini-program back end: it stores this installation's server
 * address, manages mini-program user accounts, and lists provinces and cities from an XML file.
 * Most actions read their JSON body straight from the request stream, scope their SQL by
 * WebBaseController.D9PhoneCode, and answer through WebBaseController's WebBackResult with a
 * status of "1" or "0". Address and user changes are mirrored to a remote server whose base URL
 * comes from the MiniProgramServerUrl app setting, through POSTPage and GETPage, which both return
 * the inner XML of the reply's root element. For addresses the local write comes first and the
 * upload follows. User edits and deletions go remote-first, while new users are inserted locally
 * and then marked State '1' if the remote side refuses them.
 */
using D9App.DBManager;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Xml;

namespace D9App.Controllers
{
    public class D9WebMiniProgramController : WebBaseController
    {
        #region 案场版首页

        /// <summary>
        /// 获取录入地址信息列表
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult GetUserPCInfo(dynamic jsonData)
        {
            // The body is read here and assigned over the bound jsonData argument, which is why
            // every action below repeats this block before using jsonData.
            using (var sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());                    
            }

            // Returns only rows whose d9phonecode equals the current
            // WebBaseController.D9PhoneCode, so each phone code sees its own address record.
            var dt = GetPCInfo();

            var resultDic = new Dictionary<string, object>();
            resultDic.Add("TableList", SerializeDataTable(dt));

            return WebBackResult("1", "", resultDic);
        }

        /// <summary>
        /// 保存地址
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult SaveAddress(dynamic jsonData)
        {
            try
            {
                using (var sr = new StreamReader(Request.InputStream))
                {
                    // A missing FormAddress member or field throws at runtime on the dynamic
                    // access below, and the catch turns that into a "0" result carrying the
                    // exception message.
                    jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());                    
                }
                string SysID = jsonData.FormAddress.sysID.ToString().Trim(); //SysID
                string PCUrl = jsonData.FormAddress.linkAddress.ToString().Trim(); //地址
                string PCPort = jsonData.FormAddress.port.ToString().Trim(); //端口号
                string Compary = jsonData.FormAddress.comName.ToString().Trim(); //公司名称
                string Person = jsonData.FormAddress.people.ToString().Trim(); //联系人
                string Mobile = jsonData.FormAddress.tel.ToString().Trim(); //电话
                string Province = jsonData.FormAddress.provinceName.ToString().Trim(); //省份
                string City = jsonData.FormAddress.cityName.ToString().Trim(); //城市

                string strSql = "";

                // One parameter object serves the existence check, the update and the insert. Area
                // joins province and city with a comma, so "ProvinceA" and "CityB" are stored as
                // "ProvinceA,CityB".
                object parm = new
                {
                    SysID = SysID,
                    ComName = Compary,
                    Area = Province + "," + City,
                    People = Person,
                    Tel = Mobile,
                    LinkAddress = PCUrl,
                    Port = PCPort,
                    D9PhoneCode = WebBaseController.D9PhoneCode,
                };

                strSql = string.Format(@"SELECT SysID FROM [D9Master].[dbo].[MdD9_UserPCInfo] WHERE d9phonecode=@d9phonecode");

                // Decides between update and insert by whether any row already exists for this
                // phone code, so the table keeps at most one address per phone code as long as
                // this path is the only writer.
                if (SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSql, parm).Rows.Count > 0)
                {
                    // The WHERE clause also needs the posted SysID to match. If a row exists for
                    // the phone code but the client sends a different or empty sysID, no row
                    // changes and the method returns the save-failure result.
                    strSql = string.Format(@"   UPDATE [D9Master].[dbo].[MdD9_UserPCInfo] 
                                                SET Compary=@ComName,Area=@Area,Person=@People,Mobile=@Tel,PCUrl=@LinkAddress,PCPort=@Port 
                                                WHERE SysID=@SysID AND d9phonecode=@d9phonecode ");
                }
                else
                {
                    strSql = string.Format(@" INSERT  INTO [D9Master].[dbo].[MdD9_UserPCInfo] ( Compary, Area, Person, Mobile, PCUrl,PCPort,d9phonecode )
                                                VALUES  ( @ComName, @Area, @People, @Tel, @LinkAddress,@Port,@d9phonecode );");
                }

                // The remote upload runs only after a local row was actually written, because
                // UploadAddressServer re-reads that row and indexes its first row.
                if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(strSql, parm) > 0)
                {
                    UploadAddressServer("save", "");

                    // SysID is queried again after the write because the insert path has no SysID
                    // in the request. The first matching row's value is returned, or an empty
                    // string if none is found.
                    strSql = string.Format(@"SELECT SysID FROM [D9Master].[dbo].[MdD9_UserPCInfo] WHERE d9phonecode=@d9phonecode");

                    DataTable dtSysID = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSql, parm);

                    string sysId = "";

                    if (dtSysID.Rows.Count > 0)
                    {
                        sysId = dtSysID.Rows[0]["SysID"].ToString();
                    }

                    var resultDic = new Dictionary<string, object>();
                    resultDic.Add("SysID", sysId);

                    return WebBackResult("1", "", resultDic);
                }
                else
                {
                    return WebBackResult("0", "", "保存失败!");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed upload inside UploadAddressServer, ends here.
                // The local write may already be committed at that point.
                return WebBackResult("0", ex.Message, "");
            }
        }

        /// <summary>
        /// 获取地址信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetPCInfo()
        {
            var parm = new
            {
                D9PhoneCode = WebBaseController.D9PhoneCode,
            };

            // Shared by GetUserPCInfo and UploadAddressServer. The result can be empty when no
            // address has been saved for this phone code yet.
            string strSql = string.Format(@"SELECT  SysID, Compary, Industry, Area, Person, Mobile, PCUrl, PCPort,
                                                    WXSerUrl, Comment,d9phonecode
                                            FROM    [D9Master].[dbo].[MdD9_UserPCInfo] WHERE d9phonecode=@d9phonecode");

            DataTable dt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSql, parm);

            return dt;
        }

        /// <summary>
        /// 上传地址信息到商用服务器
        /// </summary>
        /// <param name="type"></param>
        /// <param name="SysID"></param>
        public void UploadAddressServer(string type, string SysID)
        {
            // The base URL is read on every call, so changing the setting takes effect without
            // restarting anything in this class.
            string WXSerUrl = System.Configuration.ConfigurationManager.AppSettings["MiniProgramServerUrl"];

            string PCID = WebBaseController.D9PhoneCode;

            // "delete" sends only the SysID and phone code. Any other type value is handled as a
            // save that resends the full stored record.
            if (type == "delete")
            {
                PCInfoModel pcInfoModel = new PCInfoModel();
                pcInfoModel.SysID = SysID;
                pcInfoModel.PCID = PCID;

                var strData = JsonConvert.SerializeObject(pcInfoModel);

                // Deletion uses the same ComparyBaseInfoVersion endpoint as a save. Only the
                // payload shape, a PCInfoModel instead of a PcInfoModel, differs.
                POSTPage(WXSerUrl + "/manage/WebService.asmx/ComparyBaseInfoVersion", "jsonvalue=" + strData);
            }
            else
            {
                PcInfoModel model = new PcInfoModel();

                // Requires at least one stored address for the phone code, since Rows[0] is read
                // below. SaveAddress calls this only after a successful write.
                var dt = GetPCInfo();

                var strSQL = "SELECT TypeValues FROM dbo.MdD9_Sysdata WHERE TypeName='SerVer'";

                // The version string sent upstream comes from the MdD9_Sysdata row whose TypeName
                // is 'SerVer', and goes out in model.Version.
                string serVerVersion = SQLDBManger.getDbDapperHelper(D9DbName).ExecuteScalar(strSQL, null).ToString();

                model.Codenumber = PCID;
                model.SysID = dt.Rows[0]["SysID"].ToString();
                model.Compary = dt.Rows[0]["Compary"].ToString();
                model.Industry = "";
                model.Area = dt.Rows[0]["Area"].ToString();
                model.Person = dt.Rows[0]["Person"].ToString();
                model.Mobile = dt.Rows[0]["Mobile"].ToString();
                if (dt.Rows[0]["PCUrl"].ToString().Contains("http://") || dt.Rows[0]["PCUrl"].ToString().Contains("https://"))
                {
                    model.PCUrl = dt.Rows[0]["PCUrl"].ToString();
                }
                else
                {
                    model.PCUrl = "http://" + dt.Rows[0]["PCUrl"].ToString();
                }
                model.PCPort = dt.Rows[0]["PCPort"].ToString();
                model.Comment = "";
                model.WXSerUrl = "";
                model.Version = serVerVersion;

                var strData = JsonConvert.SerializeObject(model, new DataTableConverter());

                POSTPage(WXSerUrl + "/manage/WebService.asmx/ComparyBaseInfoVersion", "jsonvalue=" + strData);

                // After the address, the current account-set list is pushed as well, so both
                // remote records are refreshed on every save.
                GetZT(WXSerUrl);
            }
        }

        /// <summary>
        /// Full address payload for a save upload, serialized to JSON and posted as the jsonvalue
        /// form field. Industry, Comment and WXSerUrl are always sent empty from
        /// UploadAddressServer.
        /// </summary>
        public class PcInfoModel
        {
            public string Codenumber { get; set; }

            public string SysID { get; set; }

            public string Compary { get; set; }

            public string Industry { get; set; }

            public string Area { get; set; }

            public string Person { get; set; }

            public string Mobile { get; set; }

            public string PCUrl { get; set; }

            public string PCPort { get; set; }

            public string Comment { get; set; }

            public string WXSerUrl { get; set; }

            public string Version { get; set; }
        }

        /// <summary>
        /// Payload for a delete upload. Its name differs from PcInfoModel only in letter case, so
        /// check which type a call site uses.
        /// </summary>
        public class PCInfoModel
        {
            public string SysID { get; set; }

            public string PCID { get; set; }
        }

        /// <summary>
        /// 获取账套
        /// </summary>
        /// <param name="WXSerUrl"></param>
        /// <returns></returns>
        private string GetZT(string WXSerUrl)
        {
            // Builds one UserPCZTModel per non-deleted account row for this phone code. With no
            // rows, the list stays empty and "[]" is posted.
            List<UserPCZTModel> list = new List<UserPCZTModel>();

            var PCID = WebBaseController.D9PhoneCode;

            var parm = new
            {
                D9PhoneCode = WebBaseController.D9PhoneCode,
            };

            string strSql = @" SELECT AId, UserCode, FullName, DbName, d9phonecode FROM [D9Master].[dbo].[D9AccountList] WHERE d9phonecode=@d9phonecode AND Deleted='0' ";

            DataTable dt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSql, parm);

            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    UserPCZTModel model = new UserPCZTModel();

                    model.Comment = "";
                    model.PCID = PCID;
                    // StartDate and LastDate are both set to today's date in yyyy-MM-dd form, and
                    // State is always "0" for every row sent.
                    model.StartDate = DateTime.Now.ToString("yyyy-MM-dd");
                    model.State = "0";
                    // The column mapping is crossed: SysID takes the d9phonecode column and
                    // D9PhoneCode takes the UserCode column. The remote side receives exactly this
                    // mapping.
                    model.SysID = dt.Rows[i]["d9phonecode"].ToString();
                    model.ZTDBName = dt.Rows[i]["DbName"].ToString();
                    model.ZTName = dt.Rows[i]["FullName"].ToString();
                    model.D9PhoneCode = dt.Rows[i]["UserCode"].ToString();
                    model.LastDate = DateTime.Now.ToString("yyyy-MM-dd");

                    list.Add(model);
                }
            }

            var strData = JsonConvert.SerializeObject(list, new DataTableConverter());

            // The raw reply text from POSTPage is returned to the caller.
            string result = POSTPage(WXSerUrl + "/manage/WebService.asmx/UserPCZTyBaseInfo", "jsonvalue=" + strData);

            return result;
        }

        /// <summary>
        /// One account-set record as sent to the UserPCZTyBaseInfo endpoint; all fields are
        /// strings.
        /// </summary>
        public class UserPCZTModel
        {
            public string SysID { get; set; }

            public string PCID { get; set; }

            public string ZTDBName { get; set; }

            public string ZTName { get; set; }

            public string StartDate { get; set; }

            public string LastDate { get; set; }

            public string State { get; set; }

            public string Comment { get; set; }

            public string D9PhoneCode { get; set; }
        }

        public class UserWeChatModel
        {
            public string SysID { get; set; }

            public string WeChatID { get; set; }

            public string LoginID { get; set; }

            public string Mobile { get; set; }

            public string Person { get; set; }

            public string State { get; set; }

            public string CreateTime { get; set; }

            public string Comment { get; set; }

        }

        /// <summary>
        /// 删除选中行
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult DeleteAddress(dynamic jsonData)
        {
            using (var sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());                    
            }

            // SysID is trimmed but not otherwise checked. An empty value matches no row, so the
            // delete reports failure and nothing is sent upstream.
            string SysID = jsonData.SysID.ToString().Trim();

            object parm = new
            {
                SysID = SysID,
                D9PhoneCode = WebBaseController.D9PhoneCode,
            };

            var strSQL = "DELETE FROM [D9Master].[dbo].[MdD9_UserPCInfo] WHERE SysID=@SysID AND d9phonecode=@d9phonecode";

            // The remote delete is sent only when a local row with this SysID and phone code was
            // removed. A remote failure or exception then surfaces as an unhandled error after the
            // local row is already gone.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(strSQL, parm) > 0)
            {
                UploadAddressServer("delete", SysID);

                return WebBackResult("1", "删除成功!", "");
            }
            else
            {
                return WebBackResult("0", "删除失败!", "");
            }
        }

        #endregion

        #region 用户管理

        /// <summary>
        /// 获取D9用户清单
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult GetD9SelectUser(dynamic jsonData)
        {
            using (var sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());                    
            }

            string strSQL = "";

            // Lists users whose SysType is not '8' and who are neither stopped nor deleted. This
            // query is not filtered by phone code.
            strSQL = string.Format("SELECT LoginID,LoginName FROM dbo.MdD9_User WHERE SysType<>'8' AND IsStop='0' AND Deleted='0';");

            var dt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSQL);

            var resultDic = new Dictionary<string, object>();
            resultDic.Add("TableList", SerializeDataTable(dt));

            return WebBackResult("1", "", resultDic);
        }

        /// <summary>
        /// 获取小程序用户信息
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult GetMiniUserData(dynamic jsonData)
        {
            using (var sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());                    
            }

            string strSQL = "";

            // Page is 1-based and PageSize is the row count per page. Non-numeric input makes
            // Convert.ToInt32 throw, and this action has no catch.
            int Page = Convert.ToInt32(jsonData.Page.ToString().Trim());//当前页码

            int PageSize = Convert.ToInt32(jsonData.PageSize.ToString().Trim());//页码大小

            string PersonFilter = jsonData.StrName.ToString().Trim();

            // The person filter is wrapped for a substring match, so "Li" becomes "%Li%" and
            // matches any Person containing it.
            string PersonFilterkey = "%" + PersonFilter + "%";

            string MiniProFilter = jsonData.SysID.ToString().Trim(); //小程序用户

            object parm = new
            {
                StrName = PersonFilterkey,
                SysID = MiniProFilter,
            };

            //筛选条件

            string ConditonSql = "";

            // Each filter is added only when non-empty. The same condition text is spliced into
            // the count query and into both the outer and inner paging queries, so their row sets
            // agree.
            if (!string.IsNullOrEmpty(PersonFilter))
            {
                ConditonSql = ConditonSql + " AND Person LIKE @StrName ";
            }

            if (!string.IsNullOrEmpty(MiniProFilter))
            {
                ConditonSql = ConditonSql + " AND USP.SysID=@SysID ";
            }

            strSQL = string.Format(@" SELECT  USP.SysID FROM MdD9_UserSmallPro USP WHERE State = '0' {0} ", ConditonSql);

            //总记录数
            var total = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSQL, parm).Rows.Count;

            // Paging keeps the first (Page-1)*PageSize SysIDs out of the result and takes the next
            // PageSize rows. With Page=3 and PageSize=10, the inner TOP 20 is excluded and rows 21
            // to 30 in SysID order come back. Page=1 gives TOP 0, which excludes nothing.
            strSQL = string.Format(@"SELECT TOP {0} USP.SysID, USP.LoginID, USP.PassWord, USP.Person, USP.Mobile, USP.State, USP.CreateTime, USP.Comment,U.LoginName
                                            FROM    MdD9_UserSmallPro USP
                                            LEFT JOIN dbo.MdD9_User U ON U.LoginID = USP.LoginID AND U.Deleted='0' AND U.IsStop='0'
                                            WHERE   USP.State = '0' {2}
                                                    AND USP.SysID NOT IN ( SELECT TOP {1} USP.SysID
                                                                       FROM     MdD9_UserSmallPro USP
                                                                       WHERE    State = '0' {2}
                                                                       ORDER BY SysID )
                                            ORDER BY SysID ", PageSize, (Page - 1) * PageSize, ConditonSql);

            var dt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSQL, parm);

            var resultDic = new Dictionary<string, object>();
            resultDic.Add("Total", total);
            resultDic.Add("TableList", SerializeDataTable(dt));

            return WebBackResult("1", "", resultDic);
        }

        /// <summary>
        /// 保存新增小程序用户
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult SaveAddMiniUser(dynamic jsonData)
        {
            try
            {
                using (var sr = new StreamReader(Request.InputStream))
                {
                    jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());                    
                }

                // An empty sysID means a new user and a non-empty one means an edit. Every later
                // branch keys off this value.
                string sysId = jsonData.FormUser.sysID.ToString().Trim();
                string userTel = jsonData.FormUser.userTel.ToString().Trim();
                string userName = jsonData.FormUser.userName.ToString().Trim();
                string passWord = jsonData.FormUser.passWord.ToString().Trim();
                string phoneUser = jsonData.FormUser.phoneUser.ToString().Trim();

                string oldPassWord = "";

                string strSQL = "";

                string strMode = "new";

                object parm = new
                {
                    LoginID = phoneUser,
                    PassWord = passWord,
                    Mobile = userTel,
                    Person = userName,
                    SysID = sysId,
                };

                string reDataCon = "";

                // When editing, the user's own row is excluded from both duplicate checks. Without
                // this, re-saving an unchanged user would collide with itself.
                if (!string.IsNullOrEmpty(sysId))
                {
                    reDataCon = " AND SysID<>@SysID ";
                }

                string strMoSql = string.Format(@" SELECT SysID FROM MdD9_UserSmallPro WHERE State='0' AND Mobile=@Mobile {0} ", reDataCon);
                string strSql = string.Format(@" SELECT SysID FROM MdD9_UserSmallPro WHERE State='0' AND Person=@Person {0} ", reDataCon);

                // Mobile and Person must each be unique among active (State '0') rows. The Mobile
                // check runs first, so when both collide only the mobile message is returned.
                if (SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strMoSql, parm).Rows.Count > 0)
                {
                    return WebBackResult("0", "手机号重复!", "");
                }

                if (SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSql, parm).Rows.Count > 0)
                {
                    return WebBackResult("0", "登录用户名重复!", "");
                }

                DataTable dt = new DataTable();

                if (!string.IsNullOrEmpty(sysId))
                {
                    strMode = "update";

                    // The stored password is fetched before the update so the remote edit call can
                    // send it as OldPassWord. If the row is missing, OldPassWord stays empty.
                    string passwordSQL = string.Format(@" SELECT ISNULL(PassWord,'') PassWord FROM dbo.MdD9_UserSmallPro WHERE SysID=@SysID ", sysId);

                    DataTable passwordDt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(passwordSQL, parm);

                    if (passwordDt.Rows.Count > 0)
                    {
                        oldPassWord = passwordDt.Rows[0]["PassWord"].ToString();
                    }

                    strSQL = string.Format(@"UPDATE dbo.MdD9_UserSmallPro SET LoginID=@LoginID,PassWord=@PassWord,Person=@Person,Mobile=@Mobile
                                                WHERE SysID=@SysID AND State='0'");
                }
                else
                {
                    strMode = "new";

                    strSQL = string.Format(@"INSERT  INTO dbo.MdD9_UserSmallPro ( LoginID, PassWord, Person, Mobile, State,
                                                                                     CreateTime, Comment )
                                                VALUES  ( @LoginID, @PassWord, @Person, @Mobile, '0', CONVERT(VARCHAR(50),GETDATE(),120), '' );");
                }

                if (strMode == "update")
                {
                    // Builds a one-row DataTable straight from the parameters, in the same column
                    // shape as a stored row. That lets UploadServerMiniProgramUserInfo read
                    // Rows[0] the same way for edits, new users and deletions.
                    dt = SQLDBManger.getDbDapperHelper(D9DbName)
                        .QueryToDataTable("select @LoginID LoginID,@PassWord PassWord,@Mobile Mobile,@Person Person,0 State,@SysID SysID,'' Comment", parm);

                    string reValue = UploadServerMiniProgramUserInfo(dt, strMode, oldPassWord);

                    // For an edit the remote server is updated first, and the local UPDATE runs
                    // only when it returns the exact save-success text. A remote refusal leaves
                    // the local row untouched.
                    if (reValue == "保存成功")
                    {
                        if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(strSQL, parm) > 0)
                        {
                            return WebBackResult("1", "", "修改成功!");
                        }
                        else
                        {
                            return WebBackResult("0", "修改失败!", "");
                        }
                    }
                    else
                    {
                        return WebBackResult("0", reValue, "");
                    }
                }

                // A new user is inserted locally first, because the SysID the remote server needs
                // only exists after the insert.
                if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(strSQL, parm) > 0)
                {
                    // The new SysID is found by Person among active rows. The duplicate-name check
                    // above keeps that match unique, so the first row is the user just inserted.
                    string maxSIDSQL = string.Format(@" SELECT ISNULL(SysID,'') SysID FROM dbo.MdD9_UserSmallPro WHERE Person=@Person AND State='0' ");

                    DataTable maxSIDDt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(maxSIDSQL, parm);

                    if (maxSIDDt.Rows.Count > 0)
                    {
                        sysId = maxSIDDt.Rows[0]["SysID"].ToString();
                    }

                    object newParm = new
                    {
                        LoginID = phoneUser,
                        PassWord = passWord,
                        Mobile = userTel,
                        Person = userName,
                        SysID = sysId,
                    };

                    dt = SQLDBManger.getDbDapperHelper(D9DbName)
                        .QueryToDataTable("select @LoginID LoginID,@PassWord PassWord,@Mobile Mobile,@Person Person,0 State,@SysID SysID,'' Comment", newParm);

                    string reValue = UploadServerMiniProgramUserInfo(dt, strMode, oldPassWord);

                    if (reValue == "保存成功")
                    {
                        return WebBackResult("1", "", "新增成功!");
                    }
                    else
                    {
                        // If the remote server refuses the new user, the local row is set to State
                        // '1' instead of being deleted. That hides it from every State '0' query
                        // in this class and keeps local and remote consistent.
                        strSQL = "UPDATE MdD9_UserSmallPro SET State='1' WHERE SysID=@SysID AND State='0' ";

                        SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(strSQL, newParm);

                        return WebBackResult("0", reValue, "");
                    }
                }
                else
                {
                    return WebBackResult("0", "新增失败!", "");
                }
            }
            catch (Exception ex)
            {
                return WebBackResult("0", ex.Message, "");
            }
        }

        /// <summary>
        /// 删除小程序用户
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult DeleteMiniUser(dynamic jsonData)
        {
            using (var sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }

            string SysID = jsonData.SysID.ToString().Trim();

            object parmId = new
            {
                SysID = SysID,
            };

            // Only an active row is loaded. If none matches, Rows[0] throws inside the upload's
            // try, the returned message is not the unbind-success text, and the action reports
            // failure without changing anything.
            DataTable dt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT SysID, LoginID, PassWord, Person, Mobile, State, CreateTime, Comment FROM dbo.MdD9_UserSmallPro WHERE State='0' AND SysID=@SysID ",parmId);

            string reValue = UploadServerMiniProgramUserInfo(dt, "delete", "");

            bool confirm = false;

            // The local soft delete (State '1') happens only after the remote server confirms the
            // unbind with its exact success text.
            if (reValue == "解除成功")
            {
                string strSql = " UPDATE MdD9_UserSmallPro SET State='1' WHERE SysID=@SysID ";

                if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(strSql, parmId) > 0)
                {
                    confirm = true;
                }
                else
                {
                    confirm = false;
                }
            }

            if (confirm)
            {
                return WebBackResult("1", "删除成功!", "");
            }
            else
            {
                return WebBackResult("0", "删除失败!", "");
            }
        }

        /// <summary>
        /// User payload sent to the remote server as JSON in the jsonvalue query parameter. It
        /// carries both the new PassWord and OldPassWord, plus the account-set database name and
        /// Cfilldt, a timestamp of the call.
        /// </summary>
        public class WxSmallProModel
        {
            public string ZTDBName { get; set; }
            public string ZTName { get; set; }
            public string Codenumber { get; set; }
            public string SysID { get; set; }
            public string PassWord { get; set; }
            public string OldPassWord { get; set; }
            public string LoginID { get; set; }
            public string Mobile { get; set; }
            public string Person { get; set; }
            public string State { get; set; }
            public string Comment { get; set; }
            public string Cfilldt { get; set; }
        }

        /// <summary>
        /// 上传数据到商用服务器线上
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="operation"></param>
        /// <param name="oldPassWord"></param>
        public string UploadServerMiniProgramUserInfo(DataTable dt,
            string operation, string oldPassWord)
        {
            // Returns a status string, not a bool. Callers compare it with the exact save-success
            // text for "new" and "update" and the unbind-success text for anything else, so those
            // literals must stay identical here and in the callers.
            try
            {
                string reValue = "";

                string WXSerUrl = System.Configuration.ConfigurationManager.AppSettings["MiniProgramServerUrl"];

                // Only the first non-deleted account set's DbName is sent. With no account rows,
                // zt.Rows[0] throws and the exception message becomes the return value.
                var zt = GetZT();

                string PCID = WebBaseController.D9PhoneCode;

                var wxData = new WxSmallProModel
                {
                    Cfilldt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    LoginID = dt.Rows[0]["LoginID"].ToString(),
                    Codenumber = PCID,
                    PassWord = dt.Rows[0]["PassWord"].ToString(),
                    OldPassWord = oldPassWord,
                    Mobile = dt.Rows[0]["Mobile"].ToString(),
                    Person = dt.Rows[0]["Person"].ToString(),
                    State = dt.Rows[0]["State"].ToString(),
                    SysID = dt.Rows[0]["SysID"].ToString(),
                    Comment = dt.Rows[0]["Comment"].ToString(),
                    ZTDBName = zt.Rows[0]["DbName"].ToString(),
                    ZTName = D9ZtName,
                };

                // "new" makes three sequential calls: a mobile check, a password check, then the
                // create. Each must answer "true" before the next one runs, and the first
                // non-"true" answer is returned as it stands.
                if (operation == "new")
                {
                    string value = GETPage(WXSerUrl + "/manage/WebService.asmx/CheckSmallProMobile?mobile="
                         + HttpUtility.UrlEncode(dt.Rows[0]["Mobile"].ToString()) + "&pcid=" + HttpUtility.UrlEncode(PCID));

                    if (value == "true")
                    {
                        value = GETPage(WXSerUrl + "/manage/WebService.asmx/CheckSmallProPass?mobile="
                         + HttpUtility.UrlEncode(dt.Rows[0]["Mobile"].ToString()) + "&pcid="
                         + HttpUtility.UrlEncode(PCID) + "&pass=" + HttpUtility.UrlEncode(dt.Rows[0]["PassWord"].ToString()));

                        if (value == "true")
                        {
                            var json = JsonConvert.SerializeObject(wxData);

                            // The reply is lower-cased before comparison, so "True" and "TRUE"
                            // both count as success. On failure the lower-cased reply text is what
                            // callers see.
                            value = GETPage(WXSerUrl + "/manage/WebService.asmx/WxProUserBaseInfo?jsonvalue=" + HttpUtility.UrlEncode(json)).ToLower();

                            if (value.ToLower() == "true")
                            {
                                reValue = "保存成功";
                            }
                            else
                            {
                                reValue = value;
                            }
                        }
                        else
                        {
                            reValue = value;
                        }
                    }
                    else
                    {
                        reValue = "当前手机号已被其他服务器绑定，请联系总部客服解绑后再绑定新服务器。";
                    }
                }
                else if (operation == "update")
                {
                    // "update" repeats only the mobile check, then calls the edit endpoint. That
                    // endpoint answers with codes: "1" maps to the save-success text, "2" to the
                    // wrong-password text, and anything else to the generic failure text.
                    string value = GETPage(WXSerUrl + "/manage/WebService.asmx/CheckSmallProMobile?mobile="
                         + HttpUtility.UrlEncode(dt.Rows[0]["Mobile"].ToString()) + "&pcid=" + HttpUtility.UrlEncode(PCID));

                    if (value == "true")
                    {
                        var json = JsonConvert.SerializeObject(wxData);

                        value = GETPage(WXSerUrl + "/manage/WebService.asmx/WxProUserEditBaseInfo?jsonvalue=" + HttpUtility.UrlEncode(json));

                        if (value == "1")
                        {
                            reValue = "保存成功";
                        }
                        else
                        {
                            if (value == "2")
                            {
                                reValue = "密码错误";
                            }
                            else
                            {
                                reValue = "保存失败";
                            }
                        }
                    }
                    else
                    {
                        reValue = "已存在相同手机号码用户, 请重新录入";
                    }
                }
                else
                {
                    // Any operation other than "new" or "update" is sent to the delete endpoint.
                    // DeleteMiniUser passes "delete".
                    string value = GETPage(WXSerUrl + "/manage/WebService.asmx/DeleteSmallProUser?jsonvalue=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(wxData))).ToLower();

                    if (value.ToLower() == "true")
                    {
                        reValue = "解除成功";
                    }
                    else
                    {
                        reValue = value;
                    }
                }

                return reValue;
            }
            catch (Exception ex)
            {
                // Network or parse failures, and empty tables, come back as the exception message.
                // Since that never equals a success literal, callers take the failure path.
                string reValue = "";

                reValue = ex.Message;

                return reValue;
            }
        }

        /// <summary>
        /// 获取账套
        /// </summary>
        /// <returns></returns>
        public DataTable GetZT()
        {
            // Same query as the private GetZT(string) overload, but it only returns the table and
            // uploads nothing.
            var parm = new
            {
                D9PhoneCode = WebBaseController.D9PhoneCode,
            };

            string strSql = @" SELECT AId, UserCode, FullName, DbName, d9phonecode FROM [D9Master].[dbo].[D9AccountList] WHERE d9phonecode=@d9phonecode AND Deleted='0' ";

            DataTable dt = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSql, parm);

            return dt;
        }

        #endregion

        #region 省市

        /// <summary>
        /// 获取省
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult GetProvincelist(dynamic jsonData)
        {
            using (var sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }

            List<Province> lst = new List<Province>();

            XmlDocument oXMLDoc = new XmlDocument();

            // The XML file is loaded from the application root on every request. Each direct child
            // element of /ProvinceCity is one province.
            oXMLDoc.Load(HttpContext.Current.Server.MapPath("~/") + "省市区.xml");

            XmlNodeList oXmlNodeList = oXMLDoc.SelectSingleNode("/ProvinceCity").ChildNodes;

            foreach (XmlNode xnode in oXmlNodeList)
            {
                Province model = new Province
                {
                    PID = xnode.Name,
                    ProvinceName = xnode.Name
                };

                lst.Add(model);
            }

            var resultDic = new Dictionary<string, object>();

            resultDic.Add("TableList", lst);

            return WebBackResult("1", "", resultDic);
        }

        /// <summary>
        /// 获取市
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult GetCitylist(dynamic jsonData)
        {
            using (var sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
            }

            string PID = jsonData.PID.ToString().Trim();

            XmlDocument oXMLDoc = new XmlDocument();

            List<City> lst = new List<City>();

            oXMLDoc.Load(HttpContext.Current.Server.MapPath("~/") + "省市区.xml");

            // PID goes straight into the XPath as an element name. An unknown province matches
            // nothing, so the list comes back empty.
            var strXML = string.Format(@"/ProvinceCity/{0}/City", PID);

            var oNodeList = oXMLDoc.SelectNodes(strXML);

            foreach (XmlNode xn1 in oNodeList)
            {
                City pmodel = new City();

                // Each City element must carry a Name attribute. It is used as both CID and
                // CityName, and ZipCode is left unset.
                pmodel.CID = xn1.Attributes["Name"].Value;
                pmodel.PID = PID;
                pmodel.CityName = xn1.Attributes["Name"].Value;

                lst.Add(pmodel);
            }

            var resultDic = new Dictionary<string, object>();

            resultDic.Add("TableList", lst);

            return WebBackResult("1", "", resultDic);
        }

        /// <summary>
        /// Element of the province list. PID and ProvinceName hold the same value.
        /// </summary>
        public class Province
        {
            public string PID { get; set; }

            public string ProvinceName { get; set; }
        }

        /// <summary>
        /// Element of the city list for one province, keyed back to it by PID.
        /// </summary>
        public class City
        {
            public string CID { get; set; }

            public string PID { get; set; }

            public string CityName { get; set; }

            public string ZipCode { get; set; }
        }

        #endregion

        /// <summary>
        /// 通过POST请求XmlTextReader方式需接收 web API
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string POSTPage(string url, string data)
        {
            // The data string is sent as given, UTF-8 encoded as a form body. Callers build it as
            // "jsonvalue=" followed by serialized JSON.
            byte[] bytes = Encoding.UTF8.GetBytes(data);

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

            httpWebRequest.Method = "POST";

            httpWebRequest.ContentLength = bytes.Length;

            httpWebRequest.ContentType = "application/x-www-form-urlencoded";

            using (var stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);

                stream.Close();
            }

            // Any HTTP error status surfaces as a WebException from GetResponse, which propagates
            // to the caller.
            using (var reader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream()))
            {
                XmlTextReader xmlReader = new XmlTextReader(reader);

                // With no resolver set, the reader fetches no external DTDs or entities while
                // parsing the reply.
                xmlReader.XmlResolver = null;

                // MoveToContent skips the declaration and whitespace to reach the root element.
                // ReadInnerXml then returns its contents, and the Replace calls turn escaped
                // brackets back into literal ones, so "<r>&lt;a&gt;</r>" gives "<a>".
                xmlReader.MoveToContent();

                return xmlReader.ReadInnerXml().Replace("&lt;", "<").Replace("&gt;", ">");
            }
        }

        /// <summary>
        /// GET counterpart of POSTPage. Callers put every parameter in the URL themselves,
        /// URL-encoding each value, and the reply is parsed the same way.
        /// </summary>
        public static string GETPage(string strURL)
        {
            HttpWebResponse rsp = (HttpWebResponse)HttpWebRequest.Create(strURL).GetResponse();

            XmlTextReader xmlReader = new XmlTextReader(rsp.GetResponseStream());

            xmlReader.XmlResolver = null;

            xmlReader.MoveToContent();

            // A reply whose root element holds just the text true yields "true", which is the
            // value the upload logic compares against.
            var resultStr = xmlReader.ReadInnerXml().Replace("&lt;", "<").Replace("&gt;", ">");

            xmlReader.Close();

            return resultStr;
        }
    }
}
