/*
 * Fetches the v1 Swagger document from the running API and checks its title. It also checks that
 * POST /api/Safetoken takes a body parameter. Following the body schema's $ref into definitions,
 * it checks that cardPan is an integer and primaryMobileNumber a string.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace SafetokenEnrolmentAPI.Tests
{
    public class SwaggerTests
    {
        [Fact]
        public void DocsListPostSafetokenWithItsBodyProperties()
        {
            JObject docs = JObject.Parse(Api.Client.GetStringAsync("swagger/docs/v1").Result);

            Assert.Equal("SafetokenEnrolmentAPI", (string)docs["info"]["title"]);
            JToken body = docs["paths"]["/api/Safetoken"]["post"]["parameters"][0];
            Assert.Equal("body", (string)body["in"]);
            JToken properties = docs["definitions"][((string)body["schema"]["$ref"]).Replace("#/definitions/", "")]["properties"];
            Assert.Equal("integer", (string)properties["cardPan"]["type"]);
            Assert.Equal("string", (string)properties["primaryMobileNumber"]["type"]);
        }
    }
}
