using Newtonsoft.Json.Linq;
using PostitCommon;

namespace SIMS8Sample
{
    public class ErrorCheck
    {
        /// <summary>
        /// False, after logging the reply, when it is empty or an OData error object.
        /// </summary>
        public static bool test(string response)
        {
            if (response == "" || (JToken.Parse(response) is JObject reply && reply["error"] != null))
            {
                Log.WriteShort(response);
                return false;
            }
            return true;
        }
    }
}
