/*
 * Pins the exact answers the API gives. A new record succeeds, and the same card sent again gives
 * 10001. An e-mail with no @ gives 10002 with remote code 09, and an empty mobile number gives the
 * general error message.
 */
using SafetokenEnrolmentAPI.SafeTokenProcess;
using Xunit;

namespace SafetokenEnrolmentAPI.Tests
{
    public class EnrolmentTests
    {
        [Fact]
        public void GoodRecordIsEnrolledOnceThenAnsweredAsAlreadyEnrolled()
        {
            SafetokenRawEntry entry = Api.Entry();

            Assert.Equal("90000 - Record has been successfully sent", Api.Enrol(entry));
            Assert.Equal("Record failed/returned response 10001", Api.Enrol(entry));
        }

        [Fact]
        public void EmailWithoutAtIsCustomerDataIncorrect()
        {
            SafetokenRawEntry entry = Api.Entry();
            entry.email = "ada.obi.example.com";

            Assert.Equal("10002 - Record failed with 09 - Customer Data Incorrect", Api.Enrol(entry));
        }

        [Fact]
        public void EmptyMobileNumberIsAnError()
        {
            SafetokenRawEntry entry = Api.Entry();
            entry.primaryMobileNumber = "";

            Assert.Equal("An error occurred during safetoken enrolment", Api.Enrol(entry));
        }
    }
}
