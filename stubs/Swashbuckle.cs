// Stand-in for the Swashbuckle.Core package (not served here): EnableSwagger serves a Swagger 2.0
// document built from Web API's ApiExplorer at swagger/docs/{apiVersion}, and EnableSwaggerUi
// serves a plain HTML page at swagger/ui/index that lists the same operations.
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json.Linq;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            SwaggerDocsConfig docs = new SwaggerDocsConfig();
            configure(docs);
            SwaggerEnabledConfiguration swagger = new SwaggerEnabledConfiguration(httpConfig, docs);
            // This stub maps only the fixed swagger/docs/{apiVersion} template. Swashbuckle's
            // EnableSwagger also has an overload that takes another route template.
            httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerHandler(request =>
            {
                if ((string)request.GetRouteData().Values["apiVersion"] != docs.Version)
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                }
                return Answer(swagger.Document().ToString(), "application/json");
            }));
            return swagger;
        }

        internal static HttpResponseMessage Answer(string content, string mediaType)
        {
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(content, Encoding.UTF8, mediaType) };
        }
    }

    public class SwaggerDocsConfig
    {
        internal string Version { get; private set; }
        internal string Title { get; private set; }

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }
    }

    /// <summary>
    /// Empty in this stub, so the UI configure callback can set nothing. Swashbuckle's class has
    /// options such as InjectStylesheet and InjectJavaScript.
    /// </summary>
    public class SwaggerUiConfig
    {
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration httpConfig;
        private readonly SwaggerDocsConfig docs;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docs)
        {
            this.httpConfig = httpConfig;
            this.docs = docs;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            configure(new SwaggerUiConfig());
            // Maps only swagger/ui/index. Swashbuckle's UI route is a catch-all that also serves
            // the Swagger UI script and style files.
            httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null, new SwaggerHandler(request =>
            {
                JObject document = Document();
                StringBuilder html = new StringBuilder();
                html.AppendFormat("<!DOCTYPE html><html><head><title>{0}</title></head><body><h1>{0} {1}</h1>", WebUtility.HtmlEncode(docs.Title), WebUtility.HtmlEncode(docs.Version));
                html.AppendFormat("<p><a href=\"../docs/{0}\">Swagger document</a></p><ul>", WebUtility.HtmlEncode(docs.Version));
                foreach (JProperty path in document["paths"])
                {
                    foreach (JProperty operation in path.Value)
                    {
                        html.AppendFormat("<li><b>{0}</b> {1}<ul>", operation.Name.ToUpperInvariant(), WebUtility.HtmlEncode(path.Name));
                        foreach (JToken parameter in operation.Value["parameters"])
                        {
                            html.AppendFormat("<li>{0} ({1})</li>", WebUtility.HtmlEncode((string)parameter["name"]), parameter["in"]);
                        }
                        html.Append("</ul></li>");
                    }
                }
                return HttpConfigurationExtensions.Answer(html.Append("</ul></body></html>").ToString(), "text/html");
            }));
        }

        internal JObject Document()
        {
            JObject paths = new JObject();
            JObject definitions = new JObject();
            foreach (ApiDescription api in httpConfig.Services.GetApiExplorer().ApiDescriptions)
            {
                string path = "/" + api.RelativePath.Split('?')[0];
                JArray parameters = new JArray();
                foreach (ApiParameterDescription parameter in api.ParameterDescriptions)
                {
                    JObject schema = Schema(parameter.ParameterDescriptor.ParameterType, definitions);
                    JObject item = new JObject { ["name"] = parameter.Name, ["required"] = !parameter.ParameterDescriptor.IsOptional };
                    if (parameter.Source == ApiParameterSource.FromBody)
                    {
                        item["in"] = "body";
                        item["schema"] = schema;
                    }
                    else
                    {
                        item["in"] = path.Contains("{" + parameter.Name + "}") ? "path" : "query";
                        item.Merge(schema);
                    }
                    parameters.Add(item);
                }
                JObject ok = new JObject { ["description"] = "OK" };
                Type responseType = api.ResponseDescription.ResponseType ?? api.ResponseDescription.DeclaredType;
                if (responseType != null && responseType != typeof(void))
                {
                    ok["schema"] = Schema(responseType, definitions);
                }
                JObject pathItem = (JObject)paths[path] ?? new JObject();
                pathItem[api.HttpMethod.Method.ToLowerInvariant()] = new JObject
                {
                    ["operationId"] = api.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + api.ActionDescriptor.ActionName,
                    ["parameters"] = parameters,
                    ["responses"] = new JObject { ["200"] = ok }
                };
                paths[path] = pathItem;
            }
            // The stub sets basePath to "/" and writes no host. Swashbuckle derives host and
            // basePath from the request's root URL.
            return new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["version"] = docs.Version, ["title"] = docs.Title },
                ["basePath"] = "/",
                ["paths"] = paths,
                ["definitions"] = definitions
            };
        }

        /// <summary>
        /// Unlike Swashbuckle, this stub writes no format such as int64 or date-time. It also gives
        /// enums and collections an object definition named after the type, where Swashbuckle gives
        /// enum values or an array schema.
        /// </summary>
        private static JObject Schema(Type type, JObject definitions)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(char) || type == typeof(DateTime))
            {
                return new JObject { ["type"] = "string" };
            }
            if (type == typeof(bool))
            {
                return new JObject { ["type"] = "boolean" };
            }
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                return new JObject { ["type"] = "number" };
            }
            if (type.IsPrimitive)
            {
                return new JObject { ["type"] = "integer" };
            }
            if (definitions[type.Name] == null)
            {
                JObject properties = new JObject();
                definitions[type.Name] = new JObject { ["type"] = "object", ["properties"] = properties };
                foreach (var property in type.GetProperties())
                {
                    properties[property.Name] = Schema(property.PropertyType, definitions);
                }
            }
            return new JObject { ["$ref"] = "#/definitions/" + type.Name };
        }
    }

    internal class SwaggerHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> respond;

        public SwaggerHandler(Func<HttpRequestMessage, HttpResponseMessage> respond)
        {
            this.respond = respond;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(respond(request));
        }
    }
}
