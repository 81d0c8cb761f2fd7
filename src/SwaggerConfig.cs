/*
 * Turns on Swagger document generation and its browsable UI for the Web API, describing one API
 * version, v1. The assembly-level PreApplicationStartMethod hook runs this before the application
 * starts.
 */
using System.Web.Http;
using WebActivatorEx;
using SafetokenEnrolmentAPI;
using Swashbuckle.Application;

[assembly: PreApplicationStartMethod(typeof(SwaggerConfig), "Register")]

namespace SafetokenEnrolmentAPI
{
    public class SwaggerConfig
    {
        public static void Register()
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;

            GlobalConfiguration.Configuration 
                .EnableSwagger(c => 
					{
						c.SingleApiVersion("v1", "SafetokenEnrolmentAPI");
						
					})
                .EnableSwaggerUi(c => 
					{
						
					});
        }
    }
}
