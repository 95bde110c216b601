using System;

namespace JalleDex.Model.Token
{
    /// <summary>
    /// 传入对应数据
    /// </summary>
    public class ResultMsg
    {

        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public Object Data { get; set; }

        //返回的内含
        public string Message { get; set; }
    }
}
