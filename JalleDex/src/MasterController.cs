using JalleDex.App_Start;
using JalleDex.AuthAttributes;
using JalleDex.Common;
using JalleDex.Data;
using JalleDex.Model.Enum;
using System.Web;
using System.Web.Http;

namespace JalleDex.Controllers
{
    /// <summary>
    /// 控制器基类：令牌校验（auth、companyIdent 请求头），按令牌连接账套数据库，分页默认值及通用工具
    /// </summary>
    [ApiAuthorize, Filter]
    public abstract class MasterController : ApiController
    {
        /// <summary>
        /// 默认页号
        /// </summary>
        public int pageIndex = 1;

        /// <summary>
        /// 默认页大小
        /// </summary>
        public int pageSize = 50;

        /// <summary>
        /// 结果消息类型（ToolHelper.GetResultMsg 的 msgType）
        /// </summary>
        public int saveSuccess = (int)MessageEnum.保存成功;
        public int postSuccess = (int)MessageEnum.过账成功;
        public int auditSuccess = (int)MessageEnum.提交审核成功;
        public int none = (int)MessageEnum.无;
        public int saveException = (int)MessageEnum.无;

        /// <summary>
        /// 通用工具（属性注入）
        /// </summary>
        public ToolPublic toolPublic { get; set; }

        /// <summary>
        /// 审核工具（属性注入）
        /// </summary>
        public ToolAudit toolAudit { get; set; }

        /// <summary>
        /// 本次请求令牌（auth 请求头）对应的账套数据库；同一请求内的控制器与工具共用一个，事务因此相通
        /// </summary>
        public SqlContext sqlContext
        {
            get
            {
                // This must run on a request thread. HttpContext.Current is null elsewhere, and
                // this getter would then throw.
                HttpContext context = HttpContext.Current;
                // Items lives for one request, so each request builds its own SqlContext from its
                // own token and reuses it for every later read.
                if (context.Items["sqlContext"] == null)
                {
                    // A missing auth header gives an empty token instead of null.
                    context.Items["sqlContext"] = new SqlContext(context.Request.Headers["auth"] ?? "");
                }
                return (SqlContext)context.Items["sqlContext"];
            }
        }
    }
}
