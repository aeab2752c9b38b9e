namespace CalmeTro
{
    /// <summary>
    /// Class encapsulating the status code and body of a HTTP request result
    /// </summary>
    public class PSApiWebRequestResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PSApiWebRequestResult(int code, string responseBody)
        {
            StatusCode = code;
            Body = responseBody;
        }
        /// <summary>
        /// Status code of HTTP response, e.g. 200, 500 etc
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Body of response
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// This method determines if a HTTP request result constitutes a good result or not
        /// </summary>
        public bool GoodResult()
        {
            // Integer division maps any 2xx code to 2, e.g. 204/100 == 2, while 199 and 300 fail.
            if (StatusCode/100 == 2)
                return true;
            return false;
        }
    }
}
