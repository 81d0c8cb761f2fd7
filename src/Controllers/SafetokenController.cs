/*
 * Takes an enrolment record posted in the request body and returns the result string that a new
 * ProcessSafetoken produces for it.
 */
using System.Web.Http;
using SafetokenEnrolmentAPI.SafeTokenProcess;

namespace SafetokenEnrolmentAPI.Controllers
{
    public class SafetokenController : ApiController
    {
        // POST api/Safetoken
        public string Post([FromBody] SafetokenRawEntry rawEntry)
        {
            return new ProcessSafetoken().ProcessSafetokenRecords(rawEntry);
        }
    }
}
