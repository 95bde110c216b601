using System;

namespace D9App.CodeHelper
{
    /// <summary>
    /// Base64 解码
    /// </summary>
    public class Base64Decoder
    {
        /// <summary>
        /// 解码 Base64 文本
        /// </summary>
        public byte[] GetDecoded(string base64)
        {
            return Convert.FromBase64String(base64);
        }
    }
}
