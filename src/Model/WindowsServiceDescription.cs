using System;

namespace torreRio.Model
{
    /// <summary>
    /// One instance of the service, a row of TrsfExec_SrvDetails.
    /// </summary>
    public class WindowsServiceDescription
    {
        public int id { get; set; }
        public string srv_name { get; set; }
        public string srv_status { get; set; }
        public DateTime srv_dateCreated { get; set; }
        public DateTime srv_dateProcessed { get; set; }
        public int srv_TreatedBy { get; set; }
        public int priority { get; set; }
    }
}
