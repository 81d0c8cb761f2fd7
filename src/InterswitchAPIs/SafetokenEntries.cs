/*
 * Defines the JSON body that SendSafetoken posts for one enrolment. Json.NET writes its lower
 * camel case property names as they stand. Also defines the token reply, whose only field read is
 * access_token.
 */
namespace SafetokenEnrolmentAPI.InterswitchAPIs
{
    public class SafetokenEntries
    {
        public string accountNumber { get; set; }
        public string address1 { get; set; }
        public string address2 { get; set; }
        public int bankId { get; set; }
        /// <summary>
        /// A 16-digit card number such as 5061239999123456 fits in a ulong, whose maximum has 20
        /// digits.
        /// </summary>
        public ulong cardPan { get; set; }
        public string city { get; set; }
        public string country { get; set; }
        public string countryCode { get; set; }
        public string email { get; set; }
        public ushort expiryDate { get; set; }
        public int failureReason { get; set; }
        public string gender { get; set; }
        public string headerTerminalId { get; set; }
        public bool isApprovedAndEnabled { get; set; }
        public bool isFailure { get; set; }
        public bool isVerveEAccount { get; set; }
        public string lastName { get; set; }
        public string othernames { get; set; }
        public int postCode { get; set; }
        public string primaryMobileCountryCode { get; set; }
        /// <summary>
        /// This is held as a number, so a leading zero, as in the tests' 08031234567, cannot be
        /// kept here.
        /// </summary>
        public ulong primaryMobileNumber { get; set; }
        public int registrationChannel { get; set; }
        public ulong secondaryMobileNumber { get; set; }
        public string state { get; set; }
        public string terminalId { get; set; }
        public string title { get; set; }
    }

    public class TokenResult
    {
        /// <summary>
        /// Json.NET fills this property by name from the access_token key of the token reply.
        /// </summary>
        public string access_token { get; set; }
    }
}
