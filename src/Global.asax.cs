/*
 * Once, when the application starts, registers the Web API configuration through
 * WebApiConfig.Register and then the MVC global filters.
 */
using System.Web.Http;
using System.Web.Mvc;

namespace SafetokenEnrolmentAPI
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
        }
    }
}
