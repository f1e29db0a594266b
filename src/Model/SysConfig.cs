using System;

namespace torreRio.Model
{
    /// <summary>
    /// A row of SysConfig.
    /// </summary>
    public class SysConfig
    {
        public int ID { get; set; }
        public string mobileNbrsToAlert { get; set; }
    }
}
