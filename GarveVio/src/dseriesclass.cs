/*
 * Client side of a software dog system. GarveVio's static methods validate, activate, update and
 * unbind a dog by combining local database work (dataBaseOper, WebDog, AppUtils) with JSON calls
 * to a remote service whose base URL comes from the DogServiceUrl app setting. Each server call
 * follows the same steps: encrypt the request dictionary, add the result as encryptStr, serialize
 * it, POST it through WSHelper.NIWS, and deserialize the reply; the reply's DogErrorCode decides
 * the caller's result code. EncryptUtils supplies AES and MD5 helpers, and it reads the master
 * database name from an XOR-encoded config file, caching the result for the life of the process.
 * dbInfo holds connection strings in static fields that every caller shares.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using Carpa.Web.Script;
using System.Security.Cryptography;
using System.IO;
using System.Xml;
using System.Data;
using System.CodeDom.Compiler;
using System.Collections;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.Services.Discovery;
using System.Web.Services.Description;
using Microsoft.CSharp;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Web.SessionState;
using System.Net.NetworkInformation;

namespace GarveVio
{
    /// <summary>
    /// 安全加密解密5
    /// </summary>
    public class EncryptUtils
    {
        /// <summary>
        /// A fixed IV whose UTF-8 bytes are used by every AES encrypt and decrypt here, so both
        /// sides must use the same value; it must encode to 16 bytes to match Rijndael's default
        /// 128-bit block.
        /// </summary>
        private static string IV
        {
            get { return "L+\\~f4,Ir)b$=pkf"; }
        }
        #region 加密解密


        /// <summary> 
        /// AES加密 
        /// </summary> 
        /// <param name="plainStr">需要加密的字符串</param> 
        /// <param name="Key">加密密钥</param> 
        /// <returns></returns> 
        public static string AESEncrypt(string plainStr, string Key)
        {
            // The key's UTF-8 bytes are used directly, so they must total 16, 24 or 32 bytes; any
            // other length makes CreateEncryptor throw, the empty catch swallows it, and the
            // method returns null. With Rijndael's default CBC mode and PKCS7 padding, a 5-byte
            // plaintext fills one 16-byte block and gives 24 Base64 characters.
            byte[] keyArray = System.Text.UTF8Encoding.UTF8.GetBytes(Key);
            byte[] ivArray = System.Text.UTF8Encoding.UTF8.GetBytes(IV);
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(plainStr);
            string cypherText = null;
            Rijndael rDel = Rijndael.Create();
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, rDel.CreateEncryptor(keyArray, ivArray), CryptoStreamMode.Write))
                    {
                        cs.Write(toEncryptArray, 0, toEncryptArray.Length);
                        // FlushFinalBlock writes the padded last block, and the memory stream is
                        // read before the CryptoStream is disposed.
                        cs.FlushFinalBlock();
                        cypherText = Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Clears key material whether encryption succeeded or failed.
                rDel.Clear();
            }
            return cypherText;
        }
        /// <summary> 
        /// 用AES加密字符串
        /// </summary> 
        /// <param name="Params"></param> 
        /// <param name="plainStr"></param> 
        /// <param name="returnNull"></param> 
        /// <returns></returns> 
        public static string AESEncrypt(Dictionary<string, string> Params, string plainStr, bool returnNull)
        {
            //获取动态密钥 
            string AES_Key = CreateSign(Params, "", false);
            // CreateSign returns 32 hex characters, which are 32 UTF-8 bytes, so this key is a
            // 256-bit AES key.
            string cypherText = AESEncrypt(plainStr, AES_Key);

            // returnNull chooses whether a failed encryption reaches the caller as null or as an
            // empty string.
            if (returnNull)
            {
                return cypherText;
            }
            else
            {
                return cypherText != null ? cypherText : string.Empty;
            }
        }

        /// <summary> 
        /// AES解密 
        /// </summary> 
        /// <param name="encryptStr">需要解密的字符串</param> 
        /// <param name="Key">解密密钥</param> 
        /// <returns></returns> 
        public static string AESDecrypt(string encryptStr, string Key)
        {
            byte[] keyArray = System.Text.UTF8Encoding.UTF8.GetBytes(Key);
            byte[] ivArray = System.Text.UTF8Encoding.UTF8.GetBytes(IV);
            // Decoding happens outside the try, so bad Base64 surfaces as FormatException and a
            // null input as ArgumentNullException, both unwrapped.
            byte[] toEncryptArray = Convert.FromBase64String(encryptStr);
            string cypherText = null;
            Rijndael rDel = Rijndael.Create();
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // A wrong key or damaged data normally fails at FlushFinalBlock on the padding
                    // check, and the catch below rethrows that as a plain Exception.
                    using (CryptoStream cs = new CryptoStream(ms, rDel.CreateDecryptor(keyArray, ivArray), CryptoStreamMode.Write))
                    {
                        cs.Write(toEncryptArray, 0, toEncryptArray.Length);
                        cs.FlushFinalBlock();
                        cypherText = Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch(Exception ex)
            {
                throw new Exception(ex.Message);
            }
            rDel.Clear();
            return cypherText;
        }
        /// <summary> 
        /// 用AES解密字符串
        /// </summary> 
        /// <param name="key"></param> 
        /// <param name="encryptStr"></param> 
        /// <param name="returnNull"></param> 
        /// <returns></returns> 
        public static string AESDecrypt(string key, string encryptStr, bool returnNull)
        {
            // This overload takes the key first and swaps the order when forwarding to the
            // two-argument AESDecrypt.
            string plainStr = AESDecrypt(encryptStr, key);
            if (returnNull)
            {
                return plainStr;
            }
            else
            {
                return plainStr != null ? plainStr : string.Empty;
            }
        }

        /// <summary>          
        /// 使用DTD协议创建一个签名。          
        /// </summary> 
        /// <param name="txtParams">请求的参数和值数集合</param> 
        /// <returns>返回签名</returns> 
        public static string CreateSign(string txtParams)
        {
            // Hashes the UTF-8 text with MD5 and writes each byte as uppercase hex padded to two
            // digits. For example, byte 10 formats as "A" and is written "0A", so the result is
            // always 32 characters. A null argument throws.
            byte[] bytHash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(txtParams.ToString()));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytHash.Length; i++)
            {
                string strHex = bytHash[i].ToString("X");
                if (strHex.Length == 1)
                    sb.Append("0");
                sb.Append(strHex);
            }
            return sb.ToString();
        }

        /// <summary>          
        /// 使用DTD协议创建一个签名。          
        /// </summary> 
        /// <param name="txtParams">请求的参数和值数集合</param> 
        /// <param name="secret">秘钥</param>
        /// <returns>返回签名</returns> 
        public static string CreateSign(Dictionary<string, string> txtParams, string secret, bool qhs)
        {
            Dictionary<string, string> nonNullParams = new Dictionary<string, string>();
            IEnumerator<KeyValuePair<string, string>> it = nonNullParams.GetEnumerator();

            // The query text starts with secret, and when qhs is true the secret is appended again
            // at the end before hashing.
            StringBuilder query = new StringBuilder(secret);
            while (it.MoveNext())
            {
                String key = it.Current.Key;
                String value = it.Current.Value;
                if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }
            }
            if (qhs)
            {
                query.Append(secret);
            }
            // Uses the same two-digit uppercase hex formatting as the single-argument CreateSign.
            byte[] bytHash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytHash.Length; i++)
            {
                string strHex = bytHash[i].ToString("X");
                if (strHex.Length == 1)
                    sb.Append("0");
                sb.Append(strHex);
            }
            return sb.ToString();
        }
        /// <summary>
        /// 解密加密数据库连接串
        /// </summary>
        /// <param name="encrySysdataDbStr"></param>
        /// <returns></returns>
        public static string descSysdataDbConnectionString(string encrySysdataDbStr)
        {
            // Returns its argument unchanged, so callers get back the connection string they
            // passed in.
            string _reconnectionstring = encrySysdataDbStr;
            return _reconnectionstring;
        }

        /// <summary>
        /// 解密加密数据库连接串
        /// </summary>
        /// <param name="encryCurrentDbStr"></param>
        /// <returns></returns>
        public static string descCurrentDbConnectionString(string encryCurrentDbStr)
        {
            // Returns its argument unchanged, as descSysdataDbConnectionString does.
            string _reconnectionstring = encryCurrentDbStr;
            return _reconnectionstring;
        }
        /// <summary>
        /// 获取主数据库名称
        /// </summary>
        /// <returns></returns>
        private static string getEntryMasterDbName()
        {
            try
            {
                // Reads DBName from the cached config entity, and returns the fixed default name
                // only if getting the entity throws.
                ConnectionEntity connectionEty = GetConfigCacheEntity();
                return connectionEty.DBName;
            }
            catch
            {
                return "fxmasterdb";
            }
        }

        /// <summary>
        /// Shared by all threads of the process and holds at most one entry, under a constant key.
        /// </summary>
        protected static readonly ConcurrentDictionary<string, ConnectionEntity> connectionCache = new ConcurrentDictionary<string, ConnectionEntity>();

        // 获取配置文件数据
        private static ConnectionEntity GetConfigCacheEntity()
        {
            string cacheKey = "loadConfigConnection";

            //更新配置文件cache 
            return connectionCache.GetOrAdd(cacheKey, k =>
            {
                return GetFileConnectionEntity();
            });
        }

        /// <summary>
        /// 获取配置文件连接对象
        /// </summary>
        /// <returns></returns>
        private static ConnectionEntity GetFileConnectionEntity()
        {
            ConnectionEntity connectionEty = new ConnectionEntity();
            if (!isExists())
            {
                connectionEty.DBName = "";
            }
            // Decrypt returns an empty string when the file is missing or unreadable; LoadXml then
            // throws, and the catch yields an empty entity.
            string data = Decrypt(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Script\\acs.dat"));
            if (string.IsNullOrWhiteSpace(data))
            {
                connectionEty.DBName = "";
            }
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(data);

                // Expects a root element Config that contains a Connection element whose dbname
                // attribute holds the name.
                XmlNode node = xmlDoc.SelectSingleNode("Config/Connection");
                if (node == null)
                {
                    connectionEty.DBName = "";
                }
                //数据库库名
                connectionEty.DBName = GetValue(node, "dbname");

                if (string.IsNullOrWhiteSpace(connectionEty.DBName))
                {
                    connectionEty.DBName = "";
                }
            }
            catch
            {
                // Any parse failure replaces the result with a fresh entity whose properties are
                // all default, so DBName is null.
                connectionEty = new ConnectionEntity();
            }
            return connectionEty;
        }

        private static string GetValue(XmlNode node, string key)
        {
            // A missing attribute gives an empty string, never null.
            XmlAttribute attr = node.Attributes[key];
            if (attr == null)
            {
                return string.Empty;
            }
            return attr.Value ?? string.Empty;
        }

        private static bool isExists()
        {
            // Looks in a Script folder one level above the application base directory, the same
            // path that GetFileConnectionEntity reads.
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Script\\acs.dat"));
        }

        private static string Decrypt(string datFileName)
        {
            try
            {
                // Missing file or any I/O error gives an empty string, never an exception.
                if (File.Exists(datFileName))
                {
                    using (Stream aFile = new FileStream(System.IO.Path.GetFullPath(datFileName), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] bt = new byte[aFile.Length];
                        aFile.Read(bt, 0, bt.Length);

                        // Only bytes before the first carriage return (13) are decoded, so a
                        // trailing line break and anything after it are ignored.
                        int limit = bt.Length;
                        for (int i = 0; i < bt.Length; i++)
                        {
                            if (bt[i] == 13)
                            {
                                limit = i;
                                break;
                            }
                        }
                        for (int i = 0; i < limit; i++)
                        {
                            byte b = bt[i];
                            // XOR with 128 flips the high bit; for example 0xBC becomes 0x3C, and
                            // applying the step again restores the original byte.
                            bt[i] = (byte)(b ^ 128);
                        }
                        // Encoding.Default is the machine's ANSI code page on .NET Framework, so
                        // non-ASCII bytes decode according to the system locale.
                        return System.Text.Encoding.Default.GetString(bt, 0, limit);
                    }
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
        #endregion
    }

    /// <summary>
    /// Plain holder for connection settings; in this file only DBName is ever filled in, and the
    /// other properties keep their defaults.
    /// </summary>
    public class ConnectionEntity
    {
        /// <summary>
        /// 数据库主机地址
        /// </summary>
        public string DBServer { get; set; }

        /// <summary>
        /// 数据库登陆名
        /// </summary>
        public string DBUserName { get; set; }

        /// <summary>
        /// 数据库登陆密码
        /// </summary>
        public string DBPassword { get; set; }

        /// <summary>
        /// 数据库库名
        /// </summary>
        public string DBName { get; set; }

        /// <summary>
        /// 数据库连接池大小
        /// </summary>
        public int MaxPool { get; set; }

        /// <summary>
        /// 数据库连接池大小
        /// </summary>
        public int MinPool { get; set; }
    }
    /// <summary>
    /// 构建连接数据库connectionString
    /// </summary>
    public class dbInfo
    {
        /// <summary>
        /// 系统库数据库连接字符串
        /// </summary>
        public static string masterDbConStr = string.Empty;
        /// <summary>
        /// 业务数据库链接字符串
        /// </summary>
        public static string produceDbConStr = string.Empty;
        /// <summary>
        /// The static fields are process-wide, and findDog overwrites them on every call, so
        /// concurrent calls with different strings affect each other.
        /// </summary>
        public dbInfo()
        { }
    }

    /// <summary>
    /// 终端锁销售系统接口操作类
    /// </summary>
    public class GarveVio
    {
        /// <summary>
        /// Forwards the first five arguments to WebDog.syncOnlineDog.
        /// </summary>
        public static void syncOnlineCheck(string productName, string sysdataDbConStr, string currentDbConStr, string writeLog, string towsd, int webConfigUseAcSystem = 0)
        {

            WebDog.syncOnlineDog(productName, sysdataDbConStr, currentDbConStr, writeLog, towsd);
        }
        public static int findDog(string productName, string sysdataDbConStr, string currentDbConStr, string writeLog, string towsd, string isOnlineCheck = "0", int webConfigUseAcSystem = 0)
        {

            int errorCode = 0;//设置加密锁错误码
            // Resets the shared strings first, so an early -101 return leaves them empty rather
            // than holding the previous caller's values.
            dbInfo.masterDbConStr = string.Empty;
            dbInfo.produceDbConStr = string.Empty;

            if (string.IsNullOrEmpty(sysdataDbConStr) || string.IsNullOrEmpty(currentDbConStr))
            {
                // Either connection string null or empty returns -101 before any validation runs.
                errorCode = -101;
                return errorCode;
            }
            else
            {
                dbInfo.masterDbConStr = EncryptUtils.descSysdataDbConnectionString(sysdataDbConStr);
                dbInfo.produceDbConStr = EncryptUtils.descCurrentDbConnectionString(currentDbConStr);
                DogInfo dogInfo = new DogInfo();
                //获取本地软件狗纪序文件信息
                string flag = AppUtils.getFlag();

                Dictionary<string, object> dserieGdatas = new Dictionary<string, object>();
                // WebDog.validateDogRule fills dserieGdatas through the ref parameter; the flag
                // read from AppUtils.getFlag is passed through to it.
                WebDogMsg msg = WebDog.validateDogRule(productName, dbInfo.masterDbConStr, dbInfo.produceDbConStr, flag, ref dserieGdatas, writeLog, towsd, isOnlineCheck, ""); //验证软件狗信息

                if ((msg & WebDogMsg.LOCAL_READ_OK) != WebDogMsg.LOCAL_READ_OK
                    && (msg & WebDogMsg.WEB_READ_OK) != WebDogMsg.WEB_READ_OK
                    && (msg & WebDogMsg.LOCAL_WRITE_OK) != WebDogMsg.LOCAL_WRITE_OK
                    && dogInfo.intDogSymbol != -1 && dogInfo.ifDogValid.ToString() == "0")
                {
                    //本地读取软件狗信息失败，在线检测未通过，需要查询本地检测时间信息
                    errorCode = -5;
                    return errorCode;
                }
            }
            return errorCode;
        }

        /// <summary>
        /// 查询软件狗是否超过运作日期范围
        /// </summary>
        /// <param name="dogNumber"></param>
        /// <returns></returns>
        public static bool checkDogOutOfDateRange(string dogNumber, string productName, string sysdataDbConStr, string currentDbConStr, string towsd, ref string retMsg)
        {
            // Delegates entirely to dataBaseOper, which also sets retMsg.
            return dataBaseOper.getDogLimitDaysOutOfDateRange(dogNumber,productName, sysdataDbConStr, currentDbConStr, towsd, ref retMsg);
        }

        /// <summary>
        /// 获取服务器时间，计算软件狗是否过期，从系统数据库获取该软件狗过期的天数
        /// </summary>
        /// <param name="dogNumber">软件狗编号</param>
        /// <returns></returns>
        public static int checkRemainDays(string dogNumber, string productName, string sysdataDbConStr, string currentDbConStr, string defaultIp, ref string retMsg)
        {
            // Fetches the date from the server first, falling back to the local date, and passes
            // it to dataBaseOper as the date that remaining days are counted against.
            string verificaDate = getVerificaDate(defaultIp);
            return dataBaseOper.getDogRemainDays(dogNumber, productName, sysdataDbConStr, currentDbConStr, verificaDate, ref retMsg);
        }

        /// <summary>
        /// 从服务器获取和验证软件狗信息
        /// </summary>
        /// <param name="udata"></param>
        /// <returns></returns>
        public static Dictionary<string, object> getVerificaDogInfo(Dictionary<string, object> udata, string defaultIp)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            // encryptStr is computed from udata before being added to it, so the hash never covers
            // itself. The caller's dictionary is changed, and passing one that already holds
            // encryptStr makes Add throw.
            string encryptStr = AppUtils.EncryptClientData(udata);
            udata.Add("encryptStr", encryptStr);
            string jsParams = jss.Serialize(udata);
            string result = doExecServieceMenthed("getVerificaDogInfo", jsParams, defaultIp);
            //最新服务器返回的json字符串
            return (Dictionary<string, object>)jss.DeserializeObject(result);
        }
        /// <summary>
        /// 激活软件狗
        /// </summary>
        /// <param name="ywDbName">账套名称</param>
        /// <param name="productName">服务系统简称，如：称重WS</param>
        /// <param name="sysdataDbConStr">系统库连接字符串</param>
        /// <param name="par">活化激活软件狗post过来的数据</param>
        /// <param name="wsd">默认Ip</param>
        /// <returns></returns>
        public static int activateDogInformation(string ywDbName, string productName, string sysdataDbConStr, IHashObject par, string wsd)
        {
            string sj = "";
            sj = sj + "※" + string.Format("激活软件狗开始：{0}", DateTime.Now);
            int code = 0;

            string sysdataDbConnectionStr = EncryptUtils.descSysdataDbConnectionString(sysdataDbConStr);
            // A nonzero result from checkDogIsExists returns 6 without contacting the server.
            code = dataBaseOper.checkDogIsExists(productName, par, sysdataDbConnectionStr);
            if (code != 0)
            {
                code = 6;//本地已经有该软件狗
            }
            else
            {
                // Both dognumber and dcompname are required; if either is missing the result is
                // 100.
                if (!string.IsNullOrEmpty(par.GetValue<string>("dognumber")) && !string.IsNullOrEmpty(par.GetValue<string>("dcompname")))
                {
                    #region 查找Ip是否能链接
                    sj = sj + "※" + string.Format("网络查找开始：{0}", DateTime.Now);
                    if (!AppUtils.getIpConnect())
                    {
                        code = 103;
                    }
                    sj = sj + "※" + string.Format("网络查找结束：{0}", DateTime.Now);
                    #endregion

                    #region 查找服务器端是否有该软件狗信息
                    Dictionary<string, object> post = new Dictionary<string, object>();
                    post.Add("requestStamp", "");// 请求时间戳

                    post.Add("dogNumber", par.GetValue<string>("dognumber"));
                    post.Add("registerCode", par.GetValue<string>("registerCode"));
                    post.Add("dcompname", par.GetValue<string>("dcompname"));
                    post.Add("flag", par.GetValue<string>("flag"));
                    post.Add("version", productName);
                    // An empty or missing uuid in the posted data is replaced by the local
                    // hardware hash.
                    post.Add("uuid", par.GetValue<string>("uuid", "") == "" ? AppUtils.GetHardWareInfoHash() : par.GetValue<string>("uuid", ""));

                    sj = sj + "※" + string.Format("获取服务器软件狗数据开始：{0}", DateTime.Now);
                    // getValidDseriesDogData has already decrypted a successful reply, or changed
                    // its code to 2097152 if decryption failed.
                    Dictionary<string, object> dict = getValidDseriesDogData(post, wsd);
                    sj += string.Format("获取服务器软件狗数据结束：{0}", DateTime.Now);
                    #endregion

                    if (dict["DogErrorCode"].ToString() == "0")
                    {
                        #region 软件狗激活公司校验
                        // The company check runs before updateCacheInfo, so a mismatch returns 106
                        // and leaves the local cache unchanged.
                        if (!string.IsNullOrEmpty(par.GetValue<string>("dcompname")) && dict["companyname"].ToString() != par.GetValue<string>("dcompname"))
                        {
                            return 106;
                        }
                        #endregion
                        #region 一切条件满足，修改registerman表，激活软件狗
                        dataBaseOper.updateCacheInfo(ref dict, par, sysdataDbConStr, productName, ywDbName);
                        #endregion
                    }
                    // The final result is the server's DogErrorCode, where 0 means the dog was
                    // activated.
                    code = Convert.ToInt32(dict["DogErrorCode"]);
                }
                else
                {
                    code = 100;//参数不全
                }
                sj = sj + "※" + string.Format("激活软件狗结束：{0}", DateTime.Now);
            }
            return code;
        }

        /// <summary>
        /// 解除UUID绑定
        /// </summary>
        /// <param name="dno"></param>
        /// <param name="registerCode"></param>
        /// <param name="wsd"></param>
        /// <param name="par"></param>
        /// <returns></returns>
        public static string unbundlingUuid(string dno, string registerCode, int flag, string sysdataDbConStr, string wsd, string productName, string ywDbName, IHashObject par)
        {
            // Returns codes as strings: "0" on success, or the error codes produced below.
            string sysdataDbConnectionStr = EncryptUtils.descSysdataDbConnectionString(sysdataDbConStr);
            try
            {
                // An unbound dog returns "33554432" before any network access.
                if (!dataBaseOper.checkDogIsBind(dno, sysdataDbConnectionStr))
                {
                    return "33554432" + "";
                }
                if (!AppUtils.getIpConnect())
                {
                    return "103" + "";
                }
                Dictionary<string, object> post = new Dictionary<string, object>();
                post.Add("dogNumber", dno);
                post.Add("registerCode", registerCode);
                post.Add("uuid", par.GetValue<string>("uuid", "") == "" ? AppUtils.GetHardWareInfoHash() : par.GetValue<string>("uuid", ""));
                Dictionary<string, object> dic = UnbundlingUuid(post, wsd);
                int iCode = int.Parse(dic["DogErrorCode"].ToString());
                // Both 0 and 2048 count as success: local data for the dog is cleared and "0" is
                // returned.
                if (iCode == 0 || iCode == 2048)
                {
                    //清除本地和服务器缓存
                    dataBaseOper.clearDog(dno, productName, sysdataDbConnectionStr, ywDbName);
                    return "0" + "";
                }
                // Any other server code is passed back unchanged.
                return dic["DogErrorCode"].ToString() + "";
            }
            catch (Exception)
            {
                // Any exception, including a reply without DogErrorCode or with a non-numeric
                // code, becomes "524288".
                return "524288" + "";
            }
        }

        /// <summary>
        /// 软件狗信息更新，服务端
        /// </summary>
        /// <param name="dno"></param>
        /// <returns></returns>
        public static int updateDog(string dno, string sysdataDbConStr, string productName, string wsd, string ywDbName, IHashObject par)
        {
            string sysdataDbConnectionStr = EncryptUtils.descSysdataDbConnectionString(sysdataDbConStr);
            try
            {
                // Checks run in order: missing number (100), dog not bound (101), server
                // unreachable (103). The server is contacted only if all three pass.
                if (string.IsNullOrEmpty(dno))
                {
                    return 100;//参数不全
                }

                if (!dataBaseOper.checkDogIsBind(dno, sysdataDbConnectionStr))
                {
                    return 101;//软件狗未激活，请激活之后再更新
                }

                if (!AppUtils.getIpConnect())
                {
                    return 103;//无法连接到服务器
                }
                // Builds the request from the locally stored dog record.
                Dictionary<string, object> dictSnyValue = dataBaseOper.updateSyncParams(sysdataDbConnectionStr, productName, par, dno, 1);

                Dictionary<string, object> newDogData = getUpdateDseriesDogData(dictSnyValue, wsd);

                // The result code comes from writing the server reply into the local cache; any
                // exception on the way returns -1.
                return dataBaseOper.updateFreshCacheDogData(sysdataDbConnectionStr, productName, newDogData, ywDbName, 1);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 获取服务端软件狗完整信息
        /// </summary>
        /// <param name="udata"></param>
        /// <param name="defaultIp"></param>
        /// <returns></returns>
        public static Dictionary<string, object> getValidDseriesDogData(Dictionary<string, object> udata, string defaultIp)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            // Same pattern as getVerificaDogInfo: the caller's dictionary gains encryptStr, and
            // reusing it throws.
            string encryptStr = AppUtils.EncryptClientData(udata);
            udata.Add("encryptStr", encryptStr);
            string jsParams = jss.Serialize(udata);
            string result = doExecServieceMenthed("getValidTdSeriesDogData", jsParams, defaultIp);
            //最新服务器返回的json字符串
            Dictionary<string, object> dict = (Dictionary<string, object>)jss.DeserializeObject(result);
            // Only a successful reply is decrypted, and a failed decryption turns it into code
            // 2097152 so callers treat it as an error. A reply without DogErrorCode throws
            // KeyNotFoundException.
            if (dict["DogErrorCode"].ToString() == "0")
            {
                if (!AppUtils.DecryptValidServerData(dict))
                {
                    //错误结果变换
                    dict["DogErrorCode"] = "2097152";
                }
            }
            return dict;
        }
        /// <summary>
        /// 从服务器获取目录日期
        /// </summary>
        /// <param name="defaultIp"></param>
        /// <returns></returns>
        public static string getVerificaDate(string defaultIp)
        {
            string verDate = string.Empty;
            try
            {
                JavaScriptSerializer jss = new JavaScriptSerializer();
                string result = doExecServieceMenthed("getVerificaDate", "", defaultIp);
                // The deserialized reply is converted to a string as it is; any failure, network
                // errors included, falls back to today's local date as four-digit year, month and
                // day.
                verDate = jss.DeserializeObject(result).ToString();
            }
            catch
            {
                verDate = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.DateTimeFormatInfo.InvariantInfo).ToString();
            }
            return verDate;
        }
        /// <summary>
        /// 从服务器获取目录日期
        /// </summary>
        /// <returns></returns>
        private static string getVerificaDate()
        {
            string verDate = "";
            try
            {
                // Passes an empty defaultIp, so the configured URL is always used; quotes are
                // stripped from the reply before it is parsed as a date.
                verDate = DateTime.Parse(doExecServieceMenthed("getVerificaDate", "", "").Replace("\"", "")).ToString("yyyy-MM-dd");
            }
            catch (Exception)
            {
                verDate = DateTime.Now.ToString("yyyy-MM-dd");
            }
            return verDate;
        }
        /// <summary>
        /// 调用终端锁租赁系统相关服务
        /// </summary>
        /// <param name="menthed">终端锁租赁系统方法</param>
        /// <param name="Jsparams">json字符串格式调用参数</param>
        /// <param name="defaultIp"></param>
        /// <returns></returns>
        private static string doExecServieceMenthed(string menthed, string Jsparams, string defaultIp)
        {
            // A missing DogServiceUrl setting leaves this null, and the request URL then starts
            // with "/".
            string serviceUrl = System.Configuration.ConfigurationManager.AppSettings["DogServiceUrl"];
            //确认环境是否是内网环境
            if (!string.IsNullOrEmpty(defaultIp))
            {
                // A defaultIp equal to a fixed identifier, compared case-insensitively after
                // trimming, switches to a fixed alternate service URL and writes a marker file.
                if (defaultIp.ToUpper().Trim() == "D753C1D5-7DF5-411D-AF65-F096630C25E9")
                {
                    serviceUrl = "http://192.168.9.102/Api/GWSApi";
                    writeTxtFile("TorvaVikBeginTest");
                }
            }
            // The request URL is the base URL and the method name joined by "/", for example
            // ending in "/getVerificaDate". NIWS throws on failure, so its errors reach the caller
            // of this method.
            object objserv = WSHelper.NIWS(string.Format("{0}/{1}", serviceUrl, menthed), Jsparams, defaultIp);
            if (objserv is Exception)
            {
                return (objserv as Exception).Message;
            }
            return (string)objserv;
        }

        /// <summary>
        /// 创建测试文件程序
        /// </summary>
        private static void writeTxtFile(string msg)
        {
            try
            {
                // Creates or overwrites the file on each call; any error is ignored.
                FileStream fs1 = File.Create("C:/TorvaVikTest.txt");
                StreamWriter sw = new StreamWriter(fs1);
                sw.WriteLine(msg);
                sw.Close();
                fs1.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 获取同步参数
        /// </summary>
        /// <returns></returns>
        private static Dictionary<string, string> SyncParams(string dogNo = "", string registercode = "", string version = "", int flag = 1)
        {
            Dictionary<string, string> udata = new Dictionary<string, string>();
            // Returns a single entry keyed by the dog number. For example, dogNo "A1",
            // registercode "R" and version "V" give the value "A1;R;V;" followed by the hardware
            // hash.
            udata.Add(dogNo, dogNo + ";" + registercode + ";" + version + ";" + AppUtils.GetHardWareInfoHash());
            return udata;
        }

        /// <summary>
        /// 解除服务器UUID绑定
        /// </summary>
        /// <param name="udata">请求参数</param>
        /// <param name="defaultIp"></param>
        /// <returns></returns>
        private static Dictionary<string, object> UnbundlingUuid(Dictionary<string, object> udata, string defaultIp)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            // Same encryption step as the other server calls; the reply is returned without any
            // decryption or code check.
            string encryptStr = AppUtils.EncryptClientData(udata);
            udata.Add("encryptStr", encryptStr);
            string jsParams = jss.Serialize(udata);
            string result = doExecServieceMenthed("UnbundlingUuid", jsParams, defaultIp);
            //最新服务器返回的json字符串
            return (Dictionary<string, object>)jss.DeserializeObject(result);
        }

        private static Dictionary<string, object> getUpdateDseriesDogData(Dictionary<string, object> udata, string defaultIp)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            string encryptStr = AppUtils.EncryptClientData(udata);
            udata.Add("encryptStr", encryptStr);
            string jsParams = jss.Serialize(udata);
            // Calls the same server method as getValidDseriesDogData and applies the same
            // success-only decryption check.
            string result = doExecServieceMenthed("getValidTdSeriesDogData", jsParams, defaultIp);
            //最新服务器返回的json字符串
            Dictionary<string, object> dict = (Dictionary<string, object>)jss.DeserializeObject(result);
            if (dict["DogErrorCode"].ToString() == "0")
            {
                if (!AppUtils.DecryptValidServerData(dict))
                {
                    //错误结果变换
                    dict["DogErrorCode"] = "2097152";
                }
            }
            return dict;
        }
    }
}
