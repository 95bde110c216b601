using System.Web.Mvc;
using System.Web.Routing;

namespace D9App
{
    /// <summary>
    /// Start of D9App: the MVC route {controller}/{action}.
    /// </summary>
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}");
        }
    }
}
