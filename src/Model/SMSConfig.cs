using System;

namespace torreRio.Model
{
    /// <summary>
    /// The SMS gateway's settings, a row of SMS_Config.
    /// </summary>
    public class SMSConfig
    {
        public int ID { get; set; }
        public string SMSSender { get; set; }
        public string SMSSenderID { get; set; }
        public string SMSUsername { get; set; }
        public string SMSPassword { get; set; }
    }
}
