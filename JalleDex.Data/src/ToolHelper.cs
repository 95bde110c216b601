/*
 * Static helpers shared by the data layer: DES encryption with two fixed keys and a fixed IV, MD5
 * hashing, SQL Server connection strings, result and HTTP response envelopes, bill model mapping,
 * and hierarchical Path codes for type tables. Token payloads are decrypted with the default key
 * and parsed as JSON into a server record, whose encrypted password GetConnection decrypts with
 * the DB key. GetPath reads sibling and parent rows through a SqlContext and extends their Path
 * codes in five-digit segments.
 */
using JalleDex.Model.Common;
using JalleDex.Model.Enum;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Linq;
using System.Net;
using System.Web;

namespace JalleDex.Data
{
    public class ToolHelper
    {
        /// <summary>
        /// Used as the IV by both EncryptDES and DecryptDES, so text encrypted with a given key
        /// decrypts only with the same key and this same IV.
        /// </summary>
        private static byte[] Keys = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        /// <summary>
        /// Key for token payloads, used by the one-argument EncryptDES and DecryptDES and therefore
        /// by GetServerConfig.
        /// </summary>
        private static string DefEncryptKey = "KEY_PH_1";
        /// <summary>
        /// Key for database secrets: config connection strings and ServerConfigModel passwords.
        /// </summary>
        private static string DefDbEncryptKey = "KEY_PH_2";

        /// <summary>
        /// MD5加密操作
        /// </summary>
        /// <param name="rawPass">字符串，源密码</param>
        /// <returns></returns>
        public static string MD5Encoding(string rawPass)
        {
            // Null, empty or whitespace-only input yields an empty string rather than a hash.
            if (string.IsNullOrWhiteSpace(rawPass))
                return string.Empty;
            MD5 md5 = MD5.Create();

            byte[] data = Encoding.UTF8.GetBytes(rawPass);

            //加密，返回一个byte数组
            byte[] computedData = md5.ComputeHash(data);

            //将byte数组转换成字符串
            var encodedPassword = new StringBuilder();
            // Each of the 16 hash bytes becomes two lowercase hex digits, so the result is always
            // 32 characters.
            foreach (var s in computedData)
            {
                //X 返回大写的十六进制转码，x小写
                encodedPassword.Append(s.ToString("x2"));
            }

            return encodedPassword.ToString();


        }


        /// <summary>
        /// 服务器连接字符串
        /// </summary>
        /// <returns></returns>
        public static string GetConnection(ServerConfigModel serverConfig)
        {
            StringBuilder connStr = new StringBuilder();
            // Produces text like "Data Source=S; User ID=U; Password=P; Initial Catalog=D; ", with
            // P decrypted by the DB key; a password that fails to decrypt is written as stored.
            connStr.AppendFormat("Data Source={0}; ", serverConfig.ServerName);
            connStr.AppendFormat("User ID={0}; ", serverConfig.Account);
            connStr.AppendFormat("Password={0}; ", ToolHelper.DecryptDbDES(serverConfig.PassWord));
            connStr.AppendFormat("Initial Catalog={0}; ", serverConfig.DatabaseName);
            return connStr.ToString();
        }

        public static DateTime GetStartTime()
        {
            // Builds "year-month- 01 00:00:00" from the current local time and parses it back,
            // giving midnight on the first day of the current month.
            string year = (DateTime.Now).Year.ToString();
            string month = (DateTime.Now).Month.ToString();
            return DateTime.Parse(year + "-" + month + "- 01 00:00:00");

        }

        /// <summary>
        /// 将Object 对象转化为Byte[]
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static byte[] ObjectToBytes(object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // BinaryFormatter needs obj's type to be marked serializable, otherwise Serialize
                // throws.
                System.Runtime.Serialization.IFormatter formatter = new
                  System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(ms, obj);
                return ms.GetBuffer();
            }
        }

        /// <summary>
        /// 取得小数后面的位数
        /// </summary>
        /// <param name="Number">要取得小数位数的原小数</param>
        /// <returns>返回小数的位数</returns>
        public static int DecimalPlaces(decimal Number)
        {
            string stringNum = Number.ToString();
            int pointIndex = stringNum.IndexOf('.');
            // Counts the characters after the first '.', so trailing zeros kept in the decimal's
            // scale count: 1.250m gives "1.250", point at index 1, length 5, result 3; 7m has no
            // point and gives 0.
            return pointIndex < 0 ? 0 : stringNum.Length - pointIndex - 1;
        }

        /// <summary>
        /// 返回结果
        /// </summary>
        /// <param name="title"></param>
        /// <param name="msg"></param>
        public static ResultMsg GetResultMsg(string title, StringBuilder msg)
        {
            ResultMsg resultMsg = new ResultMsg();
            // Any text in msg makes the result a failure whose message is title followed by msg;
            // an empty builder means success with a fixed save message and title is ignored.
            if (!string.IsNullOrEmpty(msg.ToString()))
            {
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = title + msg.ToString();
            }
            else
            {
                resultMsg.Success = true;
                resultMsg.Data = "";
                resultMsg.Message = "保存成功";
            }
            return resultMsg;
        }

        /// <summary>
        /// 返回结果
        /// </summary>
        /// <param name="title"></param>
        /// <param name="msgType"></param>
        public static ResultMsg GetResultMsg(string title, int msgType)
        {
            ResultMsg resultMsg = new ResultMsg();
            // A non-empty title always means failure and msgType is ignored.
            if (!string.IsNullOrEmpty(title))
            {
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = title;
            }
            else
            {
                // The message is the enum member's name; a number with no matching member becomes
                // its digits as text.
                MessageEnum messageEnum = (MessageEnum)msgType;
                string msg = messageEnum.ToString();
                resultMsg.Success = true;
                resultMsg.Data = "";
                resultMsg.Message = msg;
            }
            return resultMsg;
        }

        /// <summary>
        /// 返回失败结果，提示 title
        /// </summary>
        /// <param name="title"></param>
        public static ResultMsg GetResultMsg(string title)
        {
            // A null or empty title gives success whose message is the name of MessageEnum.无.
            return GetResultMsg(title, (int)MessageEnum.无);
        }

        /// <summary>
        /// 返回结果：title 不为空时失败并提示 title，否则成功并提示 msg
        /// </summary>
        /// <param name="title"></param>
        /// <param name="msg"></param>
        public static ResultMsg GetResultMsg(string title, string msg)
        {
            ResultMsg resultMsg = GetResultMsg(title, (int)MessageEnum.无);
            if (resultMsg.Success)
            {
                // Data stays "" on both branches; only the success message is swapped.
                resultMsg.Message = msg;
            }
            return resultMsg;
        }

        /// <summary>
        /// 返回结果
        /// </summary>
        /// <param name="actionContext"></param>
        /// <param name="state"></param>
        /// <param name="msg"></param>
        public static HttpResponseMessage GetRequestMeg(HttpActionContext actionContext, int state, string msg)
        {

            ResultMsg resultMsg = new ResultMsg();
            resultMsg.Success = false;
            resultMsg.Data = state.ToString();
            resultMsg.Message = msg;
            // The HTTP status is always 200; the failure shows only in the body, with state
            // carried as text in Data.
            return actionContext.Request.CreateResponse(HttpStatusCode.OK, resultMsg, "application/json");
        }

        /// <summary>
        /// 返回单据模型
        /// </summary>
        /// <param name="item"></param>
        /// <param name="PayRecTotal"></param>
        /// <param name="billType"></param>
        /// <param name="MainTable"></param>
        /// <param name="DetailTable"></param>
        /// <returns></returns>
        public static BillModel GetBillModel(dynamic item, decimal? PayRecTotal, int billType, string MainTable, string DetailTable)
        {
            // item is dynamic, so a missing BillNo, DeptID, AuditStatus or Total throws only at
            // run time when read.
            BillModel billModel = new BillModel();
            billModel.BillNo = item.BillNo;
            billModel.BillType = billType;
            billModel.DeptID = item.DeptID;
            billModel.AuditStatus = Convert.ToInt32(item.AuditStatus);
            billModel.ConfirmAuditStt = 0;
            billModel.MainTable = MainTable;
            billModel.DetailTable = DetailTable;
            billModel.Total = item.Total;
            // BTypeID is looked up by reflection on the runtime type, so an item whose type
            // declares no such property gets 0 instead of a binder error.
            billModel.BTypeID = item.GetType().GetProperty("BTypeID") != null ? item.BTypeID : 0;
            billModel.PayRecTotal = PayRecTotal;
            return billModel;
        }


        /// <summary>
        /// 获取基础类型Path
        /// </summary>
        /// <param name="sqlContext"></param>
        /// <param name="parid"></param>
        /// <param name="leveal"></param>
        /// <returns></returns>
        public static string GetPath(SqlContext sqlContext, string parid, int leveal, string baseType)
        {
            // tableName and typeStr come only from the fixed switch values below and are formatted
            // into the SQL text, while ParID and Lvl go in as parameters.
            string typeStr = GetTypeStr(baseType);
            string tableName = GetTableName(baseType);

            //查找PATH的语句
            string sql_path = string.Format("select path from {0} where {1} = (select MAX({1}) from {0} where path<>'' and ParID =@ParID and Lvl= @Lvl)", tableName, typeStr);
            var path = sqlContext.db.Ado.GetString(sql_path, new { ParID = parid, Lvl = leveal });
            string nextPath;
            if (string.IsNullOrEmpty(path))
            {
                //如果该父级下没有节点，则添加子节点后  与父级path比较
                string parSql = string.Format("select Path from {0} where {1} = @ParID", GetTableName(baseType), typeStr);
                // With no siblings the new path is the parent's path plus "00001": parent "00002"
                // gives "0000200001".
                nextPath = sqlContext.db.Ado.GetString(parSql, new { ParID = parid, Lvl = leveal }) + "00001";
            }
            else
            {
                //如果该父级下存在子节点，则添加节点后  与父级path比较
                string endc = path.Substring(0, path.Length - 5);
                string lastPath = path.Substring(path.Length - 5, 5);//将后面的路径截掉，将前面的拼接组合
                nextPath = endc + GetLastPath(lastPath);
            }
            return nextPath;
        }

        /// <summary>
        /// 获取字段名称
        /// </summary>
        /// <param name="baseType"></param>
        /// <returns></returns>
        static string GetTypeStr(string baseType)
        {
            // A null or unknown code falls to default, so both lookups treat it as a goods type.
            switch (baseType)
            {
                case "B":
                    return "BtypeTypeID";
                case "K":
                    return "WhsTypeID";
                case "I":
                    return "GoodsTypeID";
                default:
                    return "GoodsTypeID";
            }
        }

        /// <summary>
        /// 获取表名
        /// </summary>
        /// <param name="baseType"></param>
        /// <returns></returns>
        static string GetTableName(string baseType)
        {
            switch (baseType)
            {
                case "B":
                    return "BD_Btype_Type";
                case "K":
                    return "BD_Whs_Type";
                case "I":
                    return "BD_Goods_Type";
                default:
                    return "BD_Goods_Type";
            }
        }


        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        static string GetLastPath(string path)
        {
            // The segment is parsed as an integer, incremented and left-padded with zeros to five
            // digits: "00009" becomes "00010".
            string addp = (System.Convert.ToInt32(path) + 1).ToString();
            string zeroStr = String.Empty;
            // When the sum already has five or more digits the loop does not run, so "99999"
            // becomes the six-character "100000".
            for (int i = 0; i < 5 - addp.Length; i++)
            {
                zeroStr += "0";
            }
            return zeroStr + addp;
        }


        /// <summary>
        /// Token解密为ServerModel
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static ServerConfigModel GetServerConfig(string token)
        {
            // If decryption fails, the token text itself is handed to the JSON parser unchanged.
            return JsonConvert.DeserializeObject<ServerConfigModel>(DecryptDES(token));
        }

        #region 加密算法
        /// <summary>
        /// DES加密.
        /// </summary>
        /// <param name="encryptString">待加密的字符串</param>
        /// <returns>加密成功返回加密后的字符串，失败返源串.</returns>
        public static string EncryptDES(string encryptString)
        {
            return EncryptDES(encryptString, DefEncryptKey);
        }

        /// <summary>
        /// DES加密.
        /// </summary>
        /// <param name="encryptString">待加密的字符串</param>
        /// <returns>加密成功返回加密后的字符串，失败返源串.</returns>
        public static string EncryptDbDES(string encryptString)
        {
            return EncryptDES(encryptString, DefDbEncryptKey);
        }

        /// <summary>
        /// DES解密.
        /// </summary>
        /// <param name="decryptString">待解密的字符串</param>
        /// <returns>解密成功返回解密后的字符串，失败返回源串.</returns>
        public static string DecryptDbDES(string decryptString)
        {
            return DecryptDES(decryptString, DefDbEncryptKey);
        }

        /// <summary>
        /// DES加密.
        /// </summary>
        /// <param name="encryptString">待加密的字符串</param>
        /// <param name="encryptKey">加密密钥,要求为8位</param>
        /// <returns>加密成功返回加密后的字符串，失败返回源串.</returns>
        public static string EncryptDES(string encryptString, string encryptKey)
        {
            try
            {
                // Only the first eight characters of the key are used; the key bytes and the fixed
                // IV feed DES in its default CBC mode with PKCS7 padding, and the ciphertext is
                // returned as Base64.
                byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                DESCryptoServiceProvider dcsp = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dcsp.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                // Any exception, such as a key shorter than eight characters or null input,
                // returns the input unchanged with no error.
                return encryptString;
            }
        }

        /// <summary>
        /// DES解密.
        /// </summary>
        /// <param name="decryptString">待解密的字符串</param>
        /// <returns>解密成功返回解密后的字符串，失败返回源串.</returns>
        public static string DecryptDES(string decryptString)
        {
            return DecryptDES(decryptString, DefEncryptKey);
        }

        /// <summary>
        /// DES解密.
        /// </summary>
        /// <param name="decryptString">待解密的字符串</param>
        /// <param name="decryptKey">解密密钥,要求为8位,和加密密钥相同</param>
        /// <returns>解密成功返回解密后的字符串，失败返回源串.</returns>
        public static string DecryptDES(string decryptString, string decryptKey)
        {
            try
            {
                // Unlike EncryptDES the whole key is used, so DES accepts it only if its UTF-8
                // form is exactly eight bytes; otherwise creating the decryptor throws and the
                // catch returns the input.
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey);
                byte[] rgbIV = Keys;
                // Text that is not valid Base64 throws here, so plaintext passed in comes back as
                // is.
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, DCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                // Callers cannot tell a failed decryption from a plaintext that equals its input.
                return decryptString;
            }
        }
        #endregion


    }
}
