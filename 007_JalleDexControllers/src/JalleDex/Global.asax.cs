using System.Web.Http;

namespace JalleDex
{
    /// <summary>
    /// Start of the JalleDex Web API: routes, dependency injection and filters.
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
        }
    }
}
