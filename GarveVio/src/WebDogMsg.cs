using System;

namespace GarveVio
{
    /// <summary>
    /// 软件狗验证结果。联网验证时服务端返回的非 0 错误码（GetWebDogMsg 中的 2、64、2048……33554432 等）
    /// 原样转成本枚举返回，所以本地结果取服务端错误码不用的位（第 26 位起），
    /// 成功值（LOCAL_READ_OK、LOCAL_WRITE_OK、WEB_READ_OK）各占一位，可按位判断（见 GarveVio.findDog）。
    /// </summary>
    [Flags]
    public enum WebDogMsg
    {
        /// <summary>尚无结果</summary>
        MSG_NULL = 0,
        /// <summary>本地记录读取成功</summary>
        LOCAL_READ_OK = 1 << 26,
        /// <summary>联网结果已写入本地记录</summary>
        LOCAL_WRITE_OK = 1 << 27,
        /// <summary>验证通过（联网读取成功或登录本地验证通过）</summary>
        WEB_READ_OK = 1 << 28,
        /// <summary>本地无可用记录</summary>
        LOCAL_READ_FAIL = (1 << 29) | 1,
        /// <summary>本地记录与其加密值不一致</summary>
        LOCAL_DATA_INVALID = (1 << 29) | 2,
        /// <summary>本地记录已过验证期，需联网验证</summary>
        LOCAL_OUTDATE = (1 << 29) | 3,
        /// <summary>本地读写或联网过程异常</summary>
        LOCAL_CODE_FAIL = (1 << 29) | 4,
        /// <summary>登录验证过程异常</summary>
        WEB_CODE_FAIL = (1 << 29) | 5,
        /// <summary>用户数异常，需重新激活</summary>
        WEB_UUID_INVALID = (1 << 29) | 6,
        /// <summary>服务端返回的数据不完整</summary>
        WEB_DATA_INVALID = (1 << 29) | 7,
        /// <summary>服务端返回的有效天数与其加密值不一致</summary>
        WEB_LOCALCHECK_INVALID = (1 << 29) | 8
    }
}
