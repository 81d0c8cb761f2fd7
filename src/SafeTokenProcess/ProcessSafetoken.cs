/*
 * Enrols a card holder with the safetoken service and records the outcome. ProcessSafetokenRecords
 * maps the raw entry to a request, reads the current access token from the SafeTokenConfig table
 * and sends the request through InterswitchAPIRoom; a reply of 06 makes it fetch a fresh token and
 * send once more. Each outcome, including exceptions, goes to InsertProcessedRecords, which masks
 * the card number before it writes the entry to the error log and to the SafetokenRecords table.
 * The database methods open their own connection from the config app setting and log failures
 * rather than rethrow them, while Encrypt and IBS_Decrypt apply Triple DES with a key and IV
 * stored as binary-digit strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using log4net;
using log4net.Repository;
using log4net.Appender;
using RestSharp;
using System.Net.Http;
using SafetokenEnrolmentAPI.InterswitchAPIs;

namespace SafetokenEnrolmentAPI.SafeTokenProcess
{
    public class ProcessSafetoken
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns a readable result string. Conversion failures and service errors are caught
        /// below and recorded as Failed rather than thrown.
        /// </summary>
        public string ProcessSafetokenRecords(SafetokenRawEntry rawEntry)
        {
            string retString = string.Empty;

            try
            {
                // bankId 8, the NG codes and the terminal ID are the same for every record, and
                // address fills both address lines. The mobile number loses its first character
                // and gains a 234 prefix, so 0 followed by ten digits becomes 234 followed by
                // those ten; the secondary number is built from the primary one. Several inputs
                // throw here: an empty or null number, a negative cardPan, or an expiryDate
                // outside 0–65535. Each lands in the catch below.
                SafetokenEntries safetokenBody = new SafetokenEntries()
                {
                    accountNumber = rawEntry.accountNumber,
                    address1 = rawEntry.address,
                    address2 = rawEntry.address,
                    bankId = 8,
                    cardPan = Convert.ToUInt64(rawEntry.cardPan),
                    city = string.Empty,
                    country = "NG",
                    countryCode = "NG",
                    email = rawEntry.email,
                    expiryDate = Convert.ToUInt16(rawEntry.expiryDate),
                    failureReason = 0,
                    gender = string.Empty,
                    headerTerminalId = "3IWPDSBP",
                    isApprovedAndEnabled = true,
                    isFailure = false,
                    isVerveEAccount = false,
                    lastName = rawEntry.lastName,
                    othernames = rawEntry.othernames,
                    postCode = 1,
                    primaryMobileCountryCode = "NG",
                    primaryMobileNumber = Convert.ToUInt64("234" + rawEntry.primaryMobileNumber.Remove(0, 1)),
                    registrationChannel = 1,
                    secondaryMobileNumber = Convert.ToUInt64("234" + rawEntry.primaryMobileNumber.Remove(0, 1)),
                    state = string.Empty,
                    terminalId = "3IWPDSBP",
                    title = rawEntry.title
                };

                InterswitchAPIRoom initiate = new InterswitchAPIRoom();

                // Empty when the table holds no active row or the query fails, and in that case
                // SendSafetoken receives an empty token.
                string token = GetTokenConfig();

                new ErrorLog(string.Format("Customer Record sent for upload: {0}", safetokenBody));
                // The returned code picks the branch. 90000 is success, 10002 is incorrect
                // customer data and 06 leads to a token refresh and one retry; any other code is
                // recorded as a failure with the code in the text.
                string msg = initiate.SendSafetoken(token, safetokenBody);

                if (msg == "90000")
                {
                    // msg is overwritten with descriptive text here and in the 10002 branch, so
                    // the 06 check below cannot match after either.
                    msg = string.Format("{0} - Record has been successfully sent", msg);
                    retString = msg;
                    // InsertProcessedRecords masks rawEntry.cardPan in place, so the entry
                    // serialised in the next log line already shows the masked number.
                    InsertProcessedRecords(rawEntry, retString, "Successful");
                    new ErrorLog(string.Format("Record: {0} has been successfully sent", JsonConvert.SerializeObject(rawEntry)));
                }
                else if (msg == "10002")
                {
                    msg = string.Format("{0} - Record failed with 09 - Customer Data Incorrect", msg);
                    retString = msg;
                    InsertProcessedRecords(rawEntry, retString, "Failed");
                    new ErrorLog(string.Format("Record: {0} failed with 09 - Customer Data Incorrect", JsonConvert.SerializeObject(rawEntry)));
                }
                else if (msg != "06")
                {
                    retString = string.Format("Record failed/returned response {0}", msg);
                    InsertProcessedRecords(rawEntry, retString, "Failed");
                    new ErrorLog(string.Format("Record: {0} failed/returned response {1}", JsonConvert.SerializeObject(rawEntry), msg));
                }

                // Only the first reply can lead here. The retry's reply is fully handled below, so
                // a second 06 is recorded as a plain failure and is not retried.
                if (msg == "06")
                {
                    TokenResult tr = initiate.GetToken();

                    if (tr != null)
                    {
                        // The fresh token is used only for this retry, and this method does not
                        // write it to SafeTokenConfig.
                        token = tr.access_token;
                        // The same safetokenBody is sent again; only the token differs.
                        msg = initiate.SendSafetoken(token, safetokenBody);

                        if (msg == "90000")
                        {
                            msg = string.Format("{0} - Record has been successfully sent", msg);
                            retString = msg;
                            InsertProcessedRecords(rawEntry, retString, "Successful");
                            new ErrorLog(string.Format("Record: {0} has been successfully sent", JsonConvert.SerializeObject(rawEntry)));
                        }
                        else if (msg == "10002")
                        {
                            msg = string.Format("{0} - Record failed with 09 - Customer Data Incorrect", msg);
                            retString = msg;
                            InsertProcessedRecords(rawEntry, retString, "Failed");
                            new ErrorLog(string.Format("Record: {0} failed with 09 - Customer Data Incorrect", JsonConvert.SerializeObject(rawEntry)));
                        }
                        else
                        {
                            retString = string.Format("Record failed/returned response {0}", msg);
                            InsertProcessedRecords(rawEntry, retString, "Failed");
                            new ErrorLog(string.Format("Record: {0} failed/returned response:{1}", JsonConvert.SerializeObject(rawEntry), msg));
                        }
                    }
                    else
                    {
                        // A null from GetToken leaves nothing to retry with, so the record is
                        // stored as Failed with a generic message.
                        retString = "Unable to perform safetoken enrolment";
                        InsertProcessedRecords(rawEntry, retString, "Failed");
                        new ErrorLog("Unable to generate token from method GetToken");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from mapping, the token lookup or sending end here. The record is
                // still written as Failed with generic text, and the exception detail goes only to
                // the error log.
                retString = "An error occurred during safetoken enrolment";
                InsertProcessedRecords(rawEntry, retString, "Failed");
                new ErrorLog(string.Format("Exception: {0} at method ProcessSafetokenRecords", ex));
            }

            return retString;
        }

        /// <summary>
        /// Encrypts val with Triple DES using the configured key and IV and returns Base64
        /// ciphertext. The library defaults of CBC mode and PKCS7 padding apply, so the ciphertext
        /// is a multiple of 8 bytes. Unlike IBS_Decrypt, this method logs a failure and then
        /// rethrows it.
        /// </summary>
        public static string Encrypt(string val)
        {
            string encryptedString = string.Empty;
            MemoryStream ms = new MemoryStream(); 
            try
            {
                // The key and IV are stored as strings of 0s and 1s, eight digits per character;
                // BinaryToString turns them into text, and the UTF-8 bytes of that text become the
                // key material. Triple DES accepts a 16- or 24-byte key and an 8-byte IV. The
                // settings therefore need 128 or 192 digits and 64 digits, and they must decode to
                // characters below 128, because higher characters take two UTF-8 bytes.
                string key = ConfigurationManager.AppSettings["3DESKey"];
                key = BinaryToString(key);
                string IV = ConfigurationManager.AppSettings["3DESIV"];
                IV = BinaryToString(IV);
                byte[] keyArray = Encoding.GetEncoding("utf-8").GetBytes(key);
                byte[] IVArray = Encoding.GetEncoding("utf-8").GetBytes(IV);
                TripleDESCryptoServiceProvider alg = new TripleDESCryptoServiceProvider();
                byte[] toEncryptArray = Encoding.UTF8.GetBytes(val);

                CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(keyArray, IVArray), CryptoStreamMode.Write);
                cs.Write(toEncryptArray, 0, toEncryptArray.Length);
                // FlushFinalBlock writes the padded last block; without it, ms would lack the
                // final bytes of ciphertext.
                cs.FlushFinalBlock();
                encryptedString = Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex)
            {
                new ErrorLog("Error encrypting pan: " + ex.ToString());
                throw;
            }
            return encryptedString;
        }

        /// <summary>
        /// Reverses Encrypt with the same key and IV. On any failure, such as input that is not
        /// Base64 or a padding mismatch, it logs the exception and returns val unchanged, so the
        /// caller gets its input back rather than an error.
        /// </summary>
        public static string IBS_Decrypt(string val)
        {
            string decryptedString = String.Empty;
            try
            {
                string key = ConfigurationManager.AppSettings["3DESKey"];
                key = BinaryToString(key);
                string IV = ConfigurationManager.AppSettings["3DESIV"];
                IV = BinaryToString(IV);
                byte[] keyArray = Encoding.GetEncoding("utf-8").GetBytes(key);
                byte[] IVArray = Encoding.GetEncoding("utf-8").GetBytes(IV);
                TripleDESCryptoServiceProvider alg = new TripleDESCryptoServiceProvider();
                // Throws FormatException for input that is not Base64, and the catch then returns
                // val.
                byte[] toDecryptArray = Convert.FromBase64String(val);

                MemoryStream ms = new MemoryStream();

                CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(keyArray, IVArray), CryptoStreamMode.Write);

                cs.Write(toDecryptArray, 0, toDecryptArray.Length);
                cs.FlushFinalBlock();
                // Reads the bytes as UTF-8, matching how Encrypt encoded the plaintext.
                decryptedString = Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception ex)
            {
                new ErrorLog(string.Format("Exception at method IBS_Decrypt: {0}", ex));
                decryptedString = val;
            }
            return decryptedString;
        }

        /// <summary>
        /// Converts a string of binary digits to text, one character per 8-digit group read in base
        /// 2; for example, 01000001 gives 65, the character A. Null or empty input and a length not
        /// divisible by 8 throw, and a group that fails to parse is rethrown as an
        /// ArgumentException naming that group.
        /// </summary>
        static string BinaryToString(string binary)
        {
            if (String.IsNullOrEmpty(binary))
            {
                throw new ArgumentNullException("binary");
            }
            if (binary.Length % 8 != 0)
            {
                throw new ArgumentException(
                      "Binary string invalid (must divide by 8)", "binary");
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < binary.Length; i += 8)
            {
                String section = binary.Substring(i, 8);
                int value = 0;
                try
                {
                    value = Convert.ToInt32(section, 2);
                }
                catch
                {
                    throw new ArgumentException("Binary string contains invalid section: "
                          + section, "binary");
                }
                builder.Append((char)value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Sets IsDeleted and DateUpdated from input on every active row (IsDeleted = 0) of
        /// SafeTokenConfig; input.Token is not used. GetTokenConfig keeps the last active row it
        /// reads, with no ORDER BY, so running this before InsertTokenConfig leaves one active
        /// token and makes that read definite.
        /// </summary>
        public void UpdateTokenConfig(ConfigData input)
        {
            try
            {
                string sql = "UPDATE [DisputeResolve].[dbo].[SafeTokenConfig] set IsDeleted = @IsDeleted, DateUpdated = @DateUpdated where IsDeleted = 0";

                string ConnStr = ConfigurationManager.AppSettings["config"];
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    using (SqlCommand comm = new SqlCommand(sql, conn))
                    {
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        comm.CommandType = CommandType.Text;
                        comm.Parameters.AddWithValue("@IsDeleted", input.IsDeleted);
                        // The date goes as text in a sortable format with milliseconds, and SQL
                        // Server converts it to the column's type.
                        comm.Parameters.AddWithValue("@DateUpdated", input.DateUpdated.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                        comm.ExecuteNonQuery();
                        conn.Dispose();
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller cannot tell whether any rows
                // changed.
                new ErrorLog(string.Format("Exception at method UpdateTokenConfig: {0}", ex));
            }
        }

        public void InsertTokenConfig(ConfigData input)
        {
            try
            {
                // ConfigData does not override ToString, so this line logs the type name rather
                // than the token values.
                new ErrorLog(string.Format("token data sent to insert is: {0}", input));
                // The VALUES list is positional, so the table's columns must be in the order
                // Token, DateUpdated, IsDeleted.
                string sql = "Insert into [DisputeResolve].[dbo].[SafeTokenConfig] values (@Token,@DateUpdated,@IsDeleted);";

                string ConnStr = ConfigurationManager.AppSettings["config"];
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    using (SqlCommand comm = new SqlCommand(sql, conn))
                    {
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        comm.CommandType = CommandType.Text;
                        comm.Parameters.AddWithValue("@Token", input.Token);
                        comm.Parameters.AddWithValue("@DateUpdated", input.DateUpdated.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        comm.Parameters.AddWithValue("@IsDeleted", input.IsDeleted);

                        comm.ExecuteNonQuery();
                        conn.Dispose();
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                new ErrorLog(string.Format("Exception at method InsertTokenConfig: {0}", ex));
            }
        }

        /// <summary>
        /// Returns the Token of an active row, or an empty string when no row is active or the
        /// query fails. If several rows are active, the loop keeps the last one read, and without
        /// ORDER BY that row is not fixed.
        /// </summary>
        private string GetTokenConfig()
        {
            string data = string.Empty;

            string sql = "select Token FROM [DisputeResolve].[dbo].[SafeTokenConfig] where IsDeleted = 0";

            try
            {
                string ConnStr = ConfigurationManager.AppSettings["config"];
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    using (SqlCommand comm = new SqlCommand(sql, conn))
                    {
                        comm.CommandType = CommandType.Text;

                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        var reader = comm.ExecuteReader();

                        while (reader.Read())
                        {
                            data = reader["Token"].ToString();
                        }

                        comm.Dispose();
                    }
                    conn.Dispose();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                new ErrorLog(string.Format("Exception at method GetTokenConfig: {0}", ex));
            }

            return data;
        }

        /// <summary>
        /// Masks the card number, then logs the entry and stores it in SafetokenRecords with the
        /// result text, the status and the current local time. Errors are logged and swallowed, so
        /// the caller's result string is unaffected.
        /// </summary>
        public void InsertProcessedRecords(SafetokenRawEntry input, string result, string status)
        {
            try
            {
                // Keeps the first six and last four digits with six zeros between, so
                // 1234567890123456 becomes 1234560000003456. The caller's object is changed. A
                // longer number is cut to 16 digits, and one under six digits throws, so nothing
                // is stored.
                input.cardPan = Convert.ToInt64(input.cardPan.ToString().Substring(0, 6) + "000000" + input.cardPan.ToString().Substring(input.cardPan.ToString().Length - 4, 4));

                string outputData = string.Format("Details of safetoken entry logged: {0}, response given: {1}, with status: {2} on {3}", JsonConvert.SerializeObject(input), result, status, DateTime.Now.ToString());
                new ErrorLog(outputData);

                string sql = "Insert into [DisputeResolve].[dbo].[SafetokenRecords] values (@input,@result,@status,@dateProc);";

                string ConnStr = ConfigurationManager.AppSettings["config"];
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    using (SqlCommand comm = new SqlCommand(sql, conn))
                    {
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        comm.CommandType = CommandType.Text;
                        // The masked entry is stored as one JSON string rather than as separate
                        // columns.
                        comm.Parameters.AddWithValue("@input", JsonConvert.SerializeObject(input));
                        comm.Parameters.AddWithValue("@result", result);
                        comm.Parameters.AddWithValue("@status", status);
                        comm.Parameters.AddWithValue("@dateProc", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                        comm.ExecuteNonQuery();
                        conn.Dispose();
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                new ErrorLog(string.Format("Exception at method InsertTokenConfig: {0}", ex));
            }
        }
    }

    /// <summary>
    /// Holds one SafeTokenConfig row: the token, a soft-delete flag kept as text, and the time of
    /// the last update.
    /// </summary>
    public class ConfigData
    {
        public string Token { get; set; }
        public string IsDeleted { get; set; }
        public DateTime DateUpdated { get; set; }
    }

    /// <summary>
    /// Card-holder details that ProcessSafetokenRecords maps onto the service request. cardPan is
    /// numeric, so leading zeros are lost, and the first character of primaryMobileNumber is
    /// replaced by 234.
    /// </summary>
    public class SafetokenRawEntry
    {
        public string accountNumber { get; set; }
        public string address { get; set; }
        public long cardPan { get; set; }
        public string email { get; set; }
        public int expiryDate { get; set; }
        public string lastName { get; set; }
        public string othernames { get; set; }
        public string primaryMobileNumber { get; set; }
        public string title { get; set; }
    }

    /// <summary>
    /// XmlSerializer shape of an AddCardHolderResponse element in the services namespace; its
    /// single child carries the result.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true, Namespace = "http://services.interswitchng.com/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://services.interswitchng.com/", IsNullable = false)]
    public class AddCardHolderResponse
    {

        private AddCardHolderResponseAddCardHolderResult addCardHolderResultField;

        public AddCardHolderResponseAddCardHolderResult AddCardHolderResult
        {
            get
            {
                return this.addCardHolderResultField;
            }
            set
            {
                this.addCardHolderResultField = value;
            }
        }
    }

    /// <summary>
    /// ResponseCode is read as an unsigned number, so a negative or non-numeric code fails
    /// deserialisation, and ResponseDescription may be nil.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true, Namespace = "http://services.interswitchng.com/")]
    public class AddCardHolderResponseAddCardHolderResult
    {

        private uint responseCodeField;

        private object responseDescriptionField;

        /// <summary>
        /// Both elements sit in a different namespace from their parent element, and XmlSerializer
        /// fills them only when that namespace matches exactly.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Namespace = "http://schemas.datacontract.org/2004/07/TechQuest.Framework.ServiceFramework.Contract")]
        public uint ResponseCode
        {
            get
            {
                return this.responseCodeField;
            }
            set
            {
                this.responseCodeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Namespace = "http://schemas.datacontract.org/2004/07/TechQuest.Framework.ServiceFramework.Contract", IsNullable = true)]
        public object ResponseDescription
        {
            get
            {
                return this.responseDescriptionField;
            }
            set
            {
                this.responseDescriptionField = value;
            }
        }
    }
}
