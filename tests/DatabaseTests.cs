/*
 * Checks what enrolment leaves in the database and the error log. Each attempt is recorded with
 * its result, a matching status and only a masked card number. A stored token is reused rather
 * than renewed. A token that the remote side refuses is retired and replaced, and the enrolment
 * still goes through.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SafetokenEnrolmentAPI.SafeTokenProcess;
using Xunit;

namespace SafetokenEnrolmentAPI.Tests
{
    public class DatabaseTests
    {
        private const string Tokens = "select Token, IsDeleted FROM [DisputeResolve].[dbo].[SafeTokenConfig]";

        [Fact]
        public void EnrolmentIsLoggedWithItsResultStatusAndMaskedPan()
        {
            SafetokenRawEntry bad = Api.Entry();
            bad.email = "no-at-sign";
            foreach (SafetokenRawEntry entry in new[] { Api.Entry(), bad })
            {
                // Keeps the first six and last four digits with six zeros between them. For
                // example, 5061239999123456 becomes 506123 + 000000 + 3456 = 5061230000003456.
                string pan = entry.cardPan.ToString(), masked = pan.Substring(0, 6) + "000000" + pan.Substring(12);
                string result = Api.Enrol(entry);

                var records = Api.Query("select * FROM [DisputeResolve].[dbo].[SafetokenRecords]");
                // Last is used because rows from earlier runs can carry the same masked number.
                var logged = records.Last(r => r["Record"].Contains(masked));
                Assert.Equal(result, logged["Result"]);
                // A result that starts with 90000 must be logged as Successful. Anything else,
                // such as the 10002 answer for the e-mail with no @, must be logged as Failed.
                Assert.Equal(result.StartsWith("90000") ? "Successful" : "Failed", logged["Status"]);
                Assert.DoesNotContain(records, r => r["Record"].Contains(pan));
                // Today's log file lies under ErrorLogPath, resolved from four folders above the
                // test binaries, and it must not hold the full PAN either.
                Assert.DoesNotContain(pan, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..",
                    ConfigurationManager.AppSettings["ErrorLogPath"], DateTime.Now.ToString("yyyy_MM_dd") + ".txt")));
            }
        }

        [Fact]
        public void StoredTokenIsKeptAndUsedByTheNextEnrolment()
        {
            Api.Enrol(Api.Entry());
            var before = Api.Query(Tokens);
            // The first enrolment makes sure a token is stored, and exactly one row may be live
            // with IsDeleted "0".
            Assert.Single(before, r => r["IsDeleted"] == "0");

            Assert.Equal("90000 - Record has been successfully sent", Api.Enrol(Api.Entry()));
            // An unchanged row count shows that the second enrolment reused the stored token
            // instead of inserting another.
            Assert.Equal(before.Count, Api.Query(Tokens).Count);
        }

        [Fact]
        public void RefusedTokenIsReplacedAndTheEnrolmentStillSucceeds()
        {
            Api.Enrol(Api.Entry());
            // Overwrites the live token with one the remote side never issued, so the next send is
            // refused and a new token must be fetched.
            Api.Query("UPDATE [DisputeResolve].[dbo].[SafeTokenConfig] set Token = @Token where IsDeleted = 0", new SqlParameter("@Token", "never-issued"));

            SafetokenRawEntry entry = Api.Entry();
            string pan = entry.cardPan.ToString();
            Assert.Equal("90000 - Record has been successfully sent", Api.Enrol(entry));
            // The enrolment is recorded once, even though a token had to be replaced on the way.
            Assert.Single(Api.Query("select * FROM [DisputeResolve].[dbo].[SafetokenRecords]"), r => r["Record"].Contains(pan.Substring(0, 6) + "000000" + pan.Substring(12)));
            var tokens = Api.Query(Tokens);
            Assert.Equal("1", tokens.Single(r => r["Token"] == "never-issued")["IsDeleted"]);
            Assert.NotEqual("never-issued", tokens.Single(r => r["IsDeleted"] == "0")["Token"]);
        }
    }
}
