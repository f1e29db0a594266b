using System;

namespace torreRio.Model
{
    /// <summary>
    /// A key and value of Utilities, for the test or the production bank.
    /// </summary>
    public class Utility
    {
        public int id { get; set; }
        public string utilityKey { get; set; }
        public string utilityValue { get; set; }
        public bool isProduction { get; set; }
    }
}
