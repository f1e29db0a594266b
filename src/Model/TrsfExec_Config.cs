/*
 * Holds the settings with no logic or checks: an unset int reads 0, srv_autoSwitch reads false,
 * and the string fields read null.
 */
using System;

namespace torreRio.Model
{
    /// <summary>
    /// The service's running settings, a row of TrsfExec_Config.
    /// </summary>
    public class TrsfExec_Config
    {
        public int id { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public DateTime dateCreated { get; set; }
        public DateTime dateTreated { get; set; }
        public int srv_minutesToNotifyMaintenance { get; set; }
        public bool srv_autoSwitch { get; set; }
        public string scheduledTime { get; set; }
        public string ContactPhoneNumber { get; set; }
    }
}
