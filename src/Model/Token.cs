using System;

namespace torreRio.Model
{
    /// <summary>
    /// OAuth token answered by the bank's token endpoint and kept in ExPay_API_Tokens; expires_in holds the lifetime in seconds as answered, then the expiry as yyyyMMddHHmmssfff.
    /// </summary>
    public class Token
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string scope { get; set; }
        public string refresh_Token { get; set; }
        public string refresh_token_expires_in { get; set; }
        public string consented_on { get; set; }
    }
}
