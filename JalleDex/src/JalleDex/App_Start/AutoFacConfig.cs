/*
 * Builds the Autofac container for Web API: registers every API controller in the running assembly
 * plus five helper and data types, then installs the container as the global dependency resolver
 * so controllers receive their constructor arguments from it.
 */
using Autofac;
using Autofac.Integration.WebApi;
using JalleDex.Common;
using JalleDex.Data;
using System.Reflection;
using System.Web.Http;

namespace JalleDex.App_Start
{
    /// <summary>
    /// 注入容器
    /// </summary>
    public class AutoFacConfig
    {
        /// <summary>
        /// 注入全部服务
        /// </summary>
        public static void Register()
        {
            // 创建容器
            var builder = new ContainerBuilder();
            // 指明装配Api控制器程序集
            var config = GlobalConfiguration.Configuration;
            // Controllers also get their public settable properties filled from the container, in
            // addition to constructor injection.
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly())
                .PropertiesAutowired(PropertyWiringOptions.None);

            builder.RegisterType<ToolPublic>();  //通用
            builder.RegisterType<ToolAudit>();  //Audit
            builder.RegisterType<SqlContextData>();
            builder.RegisterType<SqlContextApi>();
            builder.RegisterType<ToolHelper>();

            // 指明类型解析类
            var container = builder.Build();
            config.DependencyResolver = new AutofacWebApiDependencyResolver(container);
        }
    }
}
