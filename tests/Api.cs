/*
 * Entry builds a valid enrolment record with a card number that no other Entry call in the run
 * reuses. Enrol posts a record to api/Safetoken and unwraps the string answer. Query runs SQL
 * against the API's database and returns every row as a map from column name to text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SafetokenEnrolmentAPI.SafeTokenProcess;
using Xunit;

// The tests share the running API, its database and the Interswitch stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SafetokenEnrolmentAPI.Tests
{
    // Calls the running API (run.sh) and reads its database through the `config` setting.
    static class Api
    {
        public static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };
        /// <summary>
        /// Seeds card numbers from the clock so that separate runs start at different PANs. For
        /// example, ticks that end in 123456 give 5061239999000000 + 123456 = 5061239999123456. The
        /// offset stays below one million, so the numbers keep 16 digits, which the masking in
        /// DatabaseTests relies on.
        /// </summary>
        private static long nextPan = 5061239999000000 + DateTime.UtcNow.Ticks % 1000000;

        public static SafetokenRawEntry Entry()
        {
            return new SafetokenRawEntry
            {
                accountNumber = "0123456789",
                address = "1 Marina, Lagos",
                cardPan = Interlocked.Increment(ref nextPan),
                email = "ada.obi@example.com",
                expiryDate = 2712,
                lastName = "Obi",
                othernames = "Ada",
                primaryMobileNumber = "08031234567",
                title = "Mrs"
            };
        }

        public static string Enrol(SafetokenRawEntry entry)
        {
            var content = new StringContent(JsonConvert.SerializeObject(entry), Encoding.UTF8, "application/json");
            // Result blocks until the reply arrives. EnsureSuccessStatusCode throws on any status
            // outside 2xx, so a server error fails the test here rather than in an assertion.
            HttpResponseMessage response = Client.PostAsync("api/Safetoken", content).Result;
            response.EnsureSuccessStatusCode();
            // The answer arrives as a JSON string literal, so it is deserialized to remove the
            // quotes and escapes before tests compare it.
            return JsonConvert.DeserializeObject<string>(response.Content.ReadAsStringAsync().Result);
        }

        public static List<Dictionary<string, string>> Query(string sql, params SqlParameter[] parameters)
        {
            var rows = new List<Dictionary<string, string>>();
            using (var conn = new SqlConnection(ConfigurationManager.AppSettings["config"]))
            using (var comm = new SqlCommand(sql, conn))
            {
                conn.Open();
                comm.Parameters.AddRange(parameters);
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Every value is turned into text with ToString, so a database NULL
                            // reads as an empty string and numbers compare as their text, e.g.
                            // "0".
                            row[reader.GetName(i)] = reader[i].ToString();
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }
    }
}
