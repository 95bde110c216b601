using System;
using System.Collections.Generic;

namespace JalleDex.Models
{
    /// <summary>
    /// 令牌（JWT）内容
    /// </summary>
    public class AuthInfo
    {
        /// <summary>
        /// 公司标识
        /// </summary>
        public string CompanyIdent { get; set; }

        /// <summary>
        /// 公司标识、服务器名、数据库名
        /// </summary>
        public List<string> Roles { get; set; }

        /// <summary>
        /// 到期时间
        /// </summary>
        public DateTime ExpiryDateTime { get; set; }
    }
}
