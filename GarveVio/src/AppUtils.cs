/*
 * Static helpers for the dog-number workflow and general chores. Client data is serialized to JSON
 * and AES-encrypted under a key signed from the dog number, register code and machine uuid. Server
 * replies are checked by decrypting an embedded copy and comparing its counts with the plain
 * values. DES routines turn text into hex or Base64 ciphertext and back, and two routines pack a
 * random number, a small flag and a value into bit fields. The machine uuid comes from WMI, and
 * reachability is tested by pinging a configured host; the only static field is the byte array
 * used by getInfoV2.
 */
using System;
using System.Management;
using System.Data;
using System.IO;
using System.Text;
using Carpa.Web.Script;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarveVio
{
    /// <summary>
    /// 应用程序工具类
    /// </summary>
    public static class AppUtils
    {
        /// <summary>
        /// The whole model is serialized with JavaScriptSerializer, so every entry is encrypted,
        /// not just the three entries that feed the key.
        /// </summary>
        public static string EncryptClientData(Dictionary<string, object> model)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string jsParams = ser.Serialize(model);

            return EncryptClientData(model, jsParams);
        }

        private static string EncryptClientData(Dictionary<string, object> model, string jsParams)
        {
            // The key input is the text "dognumber:X,registercode:Y,uuid:Z," built from the
            // entries dogNumber, registerCode and uuid; a missing entry throws
            // KeyNotFoundException, and a change in any of the three gives a different key.
            StringBuilder str = new StringBuilder();
            str.AppendFormat("dognumber:{0},", model["dogNumber"]);
            str.AppendFormat("registercode:{0},", model["registerCode"]);
            str.AppendFormat("uuid:{0},", model["uuid"]);
            string key = EncryptUtils.CreateSign(str.ToString());
            return EncryptUtils.AESEncrypt(jsParams, key);
        }

        /// <summary>
        /// Base64-decodes decStr and DES-decrypts it, giving CreateDecryptor the UTF-8 bytes of the
        /// first eight characters of enValue and the static rgb array; any failure, such as an
        /// enValue shorter than eight characters or bad Base64, returns decStr unchanged, so a
        /// failed decryption looks the same as plain input.
        /// </summary>
        public static string getInfoV2(string decStr, string enValue)
        {
            try
            {
                string IV = enValue.Substring(0, 8);
                byte[] rgbs = System.Text.Encoding.UTF8.GetBytes(IV);
                byte[] rgbKey = rgb;
                byte[] inputByteArray = Convert.FromBase64String(decStr);
                DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
                MemoryStream MStream = new MemoryStream();
                CryptoStream CStream = new CryptoStream(MStream, DCSP.CreateDecryptor(rgbs, rgbKey), CryptoStreamMode.Write);

                CStream.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock processes the last block and removes its padding; without it the
                // final bytes of the plaintext would be missing.
                CStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(MStream.ToArray());
            }
            catch
            {
                return decStr;
            }
        }

        /// <summary>
        /// Descrypt server return data
        /// </summary>
        /// <param name="model">The string after Descrypt</param>
        /// <returns>ture/false</returns>
        public static bool DecryptValidServerData(Dictionary<string, object> model)
        {
            return DecryptValidServerData(model, 1);
        }

        private static bool DecryptValidServerData(Dictionary<string, object> rdata, int type)
        {
            if (type == 1)
            {
                // encryptStr is AES-decrypted with encryptKey from the same dictionary and parsed
                // as JSON, and its three counts must equal the plain values beside it; both sides
                // go through Convert.ToInt32, so an encrypted 5 matches a plain "5". Fields such
                // as enddate are not compared, and a missing key or non-numeric value throws
                // instead of returning false.
                string k = rdata["encryptKey"].ToString();
                object o1 = JsonConvert.DeserializeObject(EncryptUtils.AESDecrypt(rdata["encryptStr"].ToString(), k), typeof(Dictionary<string, object>));

                Dictionary<string, object> jdata = o1 as Dictionary<string, object>;

                if (Convert.ToInt32(jdata["posusercount"]) != Convert.ToInt32(rdata["posusercount"]) ||
                    Convert.ToInt32(jdata["accountnumber"]) != Convert.ToInt32(rdata["accountnumber"]) ||
                    Convert.ToInt32(jdata["allowusercount"]) != Convert.ToInt32(rdata["allowusercount"]))
                {
                    return false;
                }
            }
            else
            {
                string k = rdata["encryptKey"].ToString();
                Dictionary<string, object> jdata = new Dictionary<string, object>();
                jdata.Add("dognumber", rdata["dognumber"]);
                jdata.Add("accountnumber", rdata["accountnumber"]);
                jdata.Add("allowusercount", rdata["allowusercount"]);
                jdata.Add("enddate", rdata["enddate"]);
                jdata.Add("posusercount", rdata["posusercount"]);
                if (EncryptUtils.AESEncrypt(JsonConvert.SerializeObject(jdata), k) != rdata["encryptStr"].ToString())
                {
                    return false;
                }
            }
            return true;
        }

        #region Dog Function
        /// <summary>
        /// DES解密算法
        /// </summary>
        /// <param name="str"></param>
        /// <returns>成功返回解密后的字符串,失败返回0</returns>
        public static string pmDcr(string str, string vkInfo)
        {
            // Reverses pmEnc and posOmEncrypt: key and IV are both the ASCII bytes of the first
            // eight characters of vkInfo, and the plaintext is read as GB2312.
            try
            {
                DESCryptoServiceProvider destr = new DESCryptoServiceProvider();
                destr.Key = Encoding.ASCII.GetBytes(vkInfo.Substring(0, 8));
                destr.IV = Encoding.ASCII.GetBytes(vkInfo.Substring(0, 8));

                // Each pair of hex digits becomes one byte, so "0A1F" gives {0x0A, 0x1F}; with an
                // odd length the last character is ignored.
                byte[] buffer = new byte[str.Length / 2];
                for (int x = 0; x < str.Length / 2; x++)
                {
                    int i = (Convert.ToInt32(str.Substring(x * 2, 2), 16));
                    buffer[x] = (byte)i;
                }

                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, destr.CreateDecryptor(), CryptoStreamMode.Write);
                cs.Write(buffer, 0, buffer.Length);
                cs.FlushFinalBlock();
                // MemoryStream.ToArray still works after Close, so the stream can be closed before
                // the bytes are read.
                ms.Close();
                return Encoding.GetEncoding("GB2312").GetString(ms.ToArray());

            }
            catch
            {
                // A key shorter than eight characters, a non-hex pair or a padding error all end
                // here, and the caller sees the same "0" as for a plaintext that is itself "0".
                return "0";
            }
        }

        /// <summary>
        /// Reads the uuid property of each Win32_ComputerSystemProduct instance through WMI and
        /// returns the last one as is, with no hashing, or an empty string when there are none; WMI
        /// exceptions are not caught.
        /// </summary>
        public static string GetHardWareInfoHash()
        {
            string string1 = string.Empty;
            ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
            ManagementObjectCollection moc = mc.GetInstances();

            foreach (ManagementObject mo in moc)
            {
                string1 = mo["uuid"].ToString();
            }

            return string1;
        }

        /// <summary>
        /// 创建DbHelper对象
        /// </summary>
        /// <returns></returns>
        public static DbHelper CreateDbHelper(string connStr)
        {
            return new DbHelper(connStr, true);
        }

        /// <summary>
        /// 获取MD5
        /// </summary>
        /// <param name="passWord"></param>
        /// <returns>成功返回MD5密文,失败返回空</returns>
        public static string GetMd5(string passWord)
        {
            // Null or empty input returns "" rather than the digest of an empty string.
            if (string.IsNullOrEmpty(passWord))
                return "";

            string pwd = string.Empty;
            try
            {
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();//实例化一个md5对像 

                // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
                byte[] s = md5.ComputeHash(Encoding.UTF8.GetBytes(passWord));
                // MD5 gives 16 bytes, each written as two lowercase hex digits, so the result is
                // always 32 characters.
                for (int i = 0; i < s.Length; i++)
                {
                    // 将得到的字符串使用十六进制类型格式。格式后的字符是小写的字母，如果使用大写（X）则格式后的字符是大写字符 
                    pwd = pwd + s[i].ToString("x2");
                }
            }
            catch
            {
                pwd = "";
            }
            return pwd;
        }

        public static int CreateVlidate(Random rd, int Validate)
        {
            // rd.Next(15) yields 0 to 14, the increment makes 1 to 15, and the clamp below leaves
            // intFlag in 4 to 15.
            int intFlag = rd.Next(15) & 0xf;
            intFlag++;

            if (intFlag < 4)
                intFlag = 4;

            int intNum = rd.Next(200000);

            // Clears the low intFlag+6 bits of the random number so the added fields land in
            // zeroed bits; with intFlag 4 the mask is 1023, then Validate*16 + 4 is added, so the
            // low four bits hold 4 and Validate fits in bits 4 to 9 while it is below 64.
            int intTmp = (int)Math.Pow(2.0, (double)(intFlag + 6)) - 1;
            intTmp = ~intTmp;
            intNum = intNum & intTmp;

            intTmp = (int)Math.Pow(2.0, (double)intFlag) * Validate;
            return intNum + intTmp + intFlag;
        }

        public static string pmEnc(string str, string key)
        {
            // Encrypts the GB2312 bytes of str with DES, key and IV both from the first eight
            // ASCII characters of key, and returns uppercase hex; the default padding makes a
            // 3-byte input 8 bytes, written as 16 characters.
            try
            {
                DESCryptoServiceProvider endes = new DESCryptoServiceProvider();
                endes.Key = Encoding.ASCII.GetBytes(key.Substring(0, 8));
                endes.IV = Encoding.ASCII.GetBytes(key.Substring(0, 8));
                byte[] inputByteArray = Encoding.GetEncoding("GB2312").GetBytes(str);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, endes.CreateEncryptor(), CryptoStreamMode.Write);

                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();

                StringBuilder ret = new StringBuilder();

                foreach (byte b in ms.ToArray())
                {
                    ret.AppendFormat("{0:X2}", b);
                }

                ms.Close();
                return ret.ToString();

            }
            catch
            {
                return "0";
            }
        }

        public static int MakeValidate(Random rd, int intNum, int intVer, int intFlag)
        {
            int intValidate = 0;

            // A flag of 0 packs intVer the way CreateVlidate packs Validate; any other flag packs
            // intNum in a fixed layout.
            if (intFlag == 0)
            {
                int intAr = rd.Next(15) & 0xf;
                intAr++;
                if (intAr < 4)
                    intAr = 4;

                // Two draws give a sum from 0 to 399998 before the low intAr+6 bits are cleared.
                intValidate = rd.Next(200000);
                intValidate += rd.Next(200000);

                int k = (int)Math.Truncate(Math.Pow(2.0, (double)(intAr + 6)) - 1);
                k = ~k;
                intValidate &= k;

                // intVer is shifted left by intAr places and intAr itself fills the low bits, for
                // example intAr 4 and intVer 2 add 32 + 4.
                k = (int)Math.Truncate(Math.Pow(2.0, (double)intAr) * intVer);
                intValidate += k + intAr;
            }
            else
            {
                // intOld runs from 0 to 1999999 and has its low 18 bits cleared to form n1.
                int intOld = rd.Next(2000000);

                double a = ((Math.Pow(2.0, 18.0) - 1));
                int k = (int)Math.Truncate(a);
                k = (int)Math.Truncate(a);
                k = ~k;
                int n1 = intOld & k;

                // k is bits 18 to 20 and its inverse keeps every other bit, so n2 is intNum*4 with
                // those bits cleared; intNum 5 gives n2 20, binary 10100, and the added 3 fills
                // its two empty low bits.
                k = (int)Math.Truncate(Math.Pow(2.0, 21.0) - 1) ^ (int)Math.Truncate(Math.Pow(2.0, 18.0) - 1);
                k = ~k;
                int n2 = (int)Math.Truncate(Math.Pow(2.0, 2.0) * intNum);
                n2 = n2 & k;
                intValidate = n1 + n2 + 3;
            }

            return intValidate;
        }

        public static string getFlag()
        {
            // Whole seconds since the Unix epoch in UTC as a decimal string; Convert.ToInt64
            // rounds the fractional seconds to the nearest whole number.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }

        public static string getDbName(string dbConString)
        {
            string dbName = "";
            // The last segment containing "Initial" wins and only the exact text "Initial
            // Catalog=" is removed before trimming, so "Data Source=s;Initial Catalog=Shop;" gives
            // "Shop", and a string with no such segment gives "".
            foreach (string n in dbConString.Split(';'))
            {
                if(n.Contains("Initial"))
                {
                    dbName = n.Replace("Initial Catalog=","");
                }
            }
            return dbName.Trim();
        }

        public static string getCurrentTime()
        {
            // Local time in a fixed pattern; the invariant culture keeps the separators the same
            // on every machine.
            return System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        public static bool CheckExists(string chkStr, string arrStr)
        {
            // The match is exact and case-sensitive with no trimming, so "b" is not found in "a,
            // b" because the segment is " b"; a null arrStr throws.
            foreach (string s in arrStr.Split(','))
            {
                if (s == chkStr)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 检查是否可以连接网络
        /// </summary>
        /// <returns></returns>
        public static bool getIpConnect()
        {
            try
            {
                System.Net.NetworkInformation.Ping myping = new System.Net.NetworkInformation.Ping();
                // The host comes from the DogServiceHost app setting; any non-Success status such
                // as a timeout returns false, and so does any exception, including one from a
                // missing setting.
                System.Net.NetworkInformation.PingReply reply = myping.Send(System.Configuration.ConfigurationManager.AppSettings["DogServiceHost"]);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// POSDES加密算法
        /// </summary>
        /// <param name="str"></param>
        /// <returns>成功返回加密后的字符串,失败返回0</returns>
        public static string posOmEncrypt(string str, string key)
        {
            // Works the same way as pmEnc: GB2312 input, DES with key and IV from the first eight
            // characters, uppercase hex output, and "0" on any failure.
            try
            {
                DESCryptoServiceProvider endes = new DESCryptoServiceProvider();
                endes.Key = Encoding.ASCII.GetBytes(key.Substring(0, 8));
                endes.IV = Encoding.ASCII.GetBytes(key.Substring(0, 8));
                byte[] inputByteArray = Encoding.GetEncoding("GB2312").GetBytes(str);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, endes.CreateEncryptor(), CryptoStreamMode.Write);

                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();

                StringBuilder ret = new StringBuilder();

                foreach (byte b in ms.ToArray())
                {
                    ret.AppendFormat("{0:X2}", b);
                }

                ms.Close();
                return ret.ToString();

            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// Used only by getInfoV2, as the second byte array given to CreateDecryptor.
        /// </summary>
        private static byte[] rgb = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// POSDES解密算法
        /// </summary>
        /// <param name="str"></param>
        /// <returns>成功返回解密后的字符串,失败返回0</returns>
        public static string posOmDecrypt(string str, string key)
        {
            // Mirrors pmDcr: the hex pairs are decoded into bytes, then decrypted with key and IV
            // from the first eight ASCII characters of key; any failure returns "0".
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = Encoding.ASCII.GetBytes(key.Substring(0, 8));
                des.IV = Encoding.ASCII.GetBytes(key.Substring(0, 8));

                byte[] buffer = new byte[str.Length / 2];
                for (int x = 0; x < str.Length / 2; x++)
                {
                    int i = (Convert.ToInt32(str.Substring(x * 2, 2), 16));
                    buffer[x] = (byte)i;
                }

                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
                cs.Write(buffer, 0, buffer.Length);
                cs.FlushFinalBlock();
                ms.Close();
                return Encoding.GetEncoding("GB2312").GetString(ms.ToArray());
            }
            catch
            {
                return "0";
            }
        }

        #endregion
    }
}
