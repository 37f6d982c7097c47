using System.Net;

namespace APICommon
{
    /// <summary>
    /// Class that contains a Rest API Http response data
    /// </summary>
    public class RestResponse
    {
        /// <summary>
        /// Status code of the response, kept apart from its body text.
        /// </summary>
        public HttpStatusCode statusCode;
        public string asString;
    }
}
