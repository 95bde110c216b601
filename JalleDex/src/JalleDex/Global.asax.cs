using JalleDex.App_Start;
using System.Web.Http;

namespace JalleDex
{
    /// <summary>
    /// Start of the JalleDex Web API: routes, dependency injection and filters.
    /// The token filters of App_Start (ApiAuthorizeAttribute, FilterAttribute) are applied on
    /// Controllers.MasterController, so they guard every controller but TokenController.
    /// </summary>
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(config =>
            {
                config.MapHttpAttributeRoutes();
                config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
            });
            AutoFacConfig.Register();
        }
    }
}
