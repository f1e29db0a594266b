using System;

namespace torreRio.Model
{
    /// <summary>
    /// One call to the bank's REST API, as sent and as answered; a row of ExPay_API_Requests.
    /// </summary>
    public class RestAPIRequest
    {
        public string methodType { get; set; }
        public string URL { get; set; }
        public string contentType { get; set; }
        public string body { get; set; }
        public System.Collections.Generic.Dictionary<string, string> headers { get; set; }
        public string response { get; set; }
        public bool requireAuthorization { get; set; }
        public string httpStatus { get; set; }
    }
}
