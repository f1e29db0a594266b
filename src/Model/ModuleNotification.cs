using System;

namespace torreRio.Model
{
    /// <summary>
    /// A back-office notification, a row of Modules_Notifications.
    /// </summary>
    public class ModuleNotification
    {
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public DateTime date { get; set; }
    }
}
