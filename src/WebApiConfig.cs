/*
 * Attribute routes are mapped first so they take precedence. Any other URL of the form
 * api/{controller}/{id} is then routed by convention, with id optional.
 */
using System.Web.Http;

namespace SafetokenEnrolmentAPI
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
