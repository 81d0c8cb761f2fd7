/*
 * Wraps the two remote calls an enrolment needs, with URLs and credentials read from app settings.
 * GetToken makes a client-credentials POST with basic authentication. On a 200 it retires the
 * stored tokens, stores the new one through ProcessSafetoken and returns it; any failure is logged
 * and gives null. SendSafetoken posts one enrolment as JSON with a bearer token. It returns the
 * response code from the XML reply as text, or "06" on a 401.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using SafetokenEnrolmentAPI.SafeTokenProcess;

namespace SafetokenEnrolmentAPI.InterswitchAPIs
{
    public class InterswitchAPIRoom
    {
        public string SendSafetoken(string token, SafetokenEntries body)
        {
            RestClient client = new RestClient(ConfigurationManager.AppSettings["SafetokenUrl"]);
            RestRequest request = new RestRequest(Method.POST);
            request.AddHeader("Authorization", "Bearer " + token);
            request.AddJsonBody(body);

            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 gives "06" before any parsing, because the body of a refusal need not be
                // the XML read below.
                return "06";
            }

            XmlSerializer serializer = new XmlSerializer(typeof(AddCardHolderResponse));
            using (StringReader reader = new StringReader(response.Content))
            {
                AddCardHolderResponse result = (AddCardHolderResponse)serializer.Deserialize(reader);
                return result.AddCardHolderResult.ResponseCode.ToString();
            }
        }

        public TokenResult GetToken()
        {
            try
            {
                RestClient client = new RestClient(ConfigurationManager.AppSettings["TokenUrl"]);
                client.Authenticator = new HttpBasicAuthenticator(ConfigurationManager.AppSettings["ClientId"], ConfigurationManager.AppSettings["ClientSecret"]);
                RestRequest request = new RestRequest(Method.POST);
                request.AddParameter("grant_type", "client_credentials");

                IRestResponse response = client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    new ErrorLog(string.Format("Token request returned {0}: {1}", (int)response.StatusCode, response.Content));
                    return null;
                }

                TokenResult tr = JsonConvert.DeserializeObject<TokenResult>(response.Content);
                ProcessSafetoken process = new ProcessSafetoken();
                // The update that carries IsDeleted "1" runs before the new token is inserted with
                // IsDeleted "0". The database tests expect exactly one row with IsDeleted 0 after
                // this.
                process.UpdateTokenConfig(new ConfigData() { IsDeleted = "1", DateUpdated = DateTime.Now });
                process.InsertTokenConfig(new ConfigData() { Token = tr.access_token, IsDeleted = "0", DateUpdated = DateTime.Now });
                return tr;
            }
            catch (Exception ex)
            {
                new ErrorLog(string.Format("Exception at method GetToken: {0}", ex));
                return null;
            }
        }
    }
}
