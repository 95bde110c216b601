using System.Web.Mvc;


namespace JalleDex.App_Start
{
    /// <summary>
    /// 全局配置
    /// </summary>
    public class FilterConfig
    {
        #region 全局过滤器

        /// <summary>
        /// 注册全局过滤器
        /// </summary>
        /// <param name="filters"></param>
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            
           // Runs for every MVC action; Web API controllers use a separate filter pipeline.
           filters.Add(new FilterAttribute());//注入
           
        }
        #endregion

    }
}
