/*
 * Holds one account row with no logic; Balance is decimal, so amounts keep exact decimal
 * fractions.
 */
using System;

namespace torreRio.Model
{
    /// <summary>
    /// A row of SysAccounts.
    /// </summary>
    public class SysAccount
    {
        public int id { get; set; }
        public string Description { get; set; }
        public string AccountNo { get; set; }
        public decimal Balance { get; set; }
        public string Status { get; set; }
        public DateTime DateChanged { get; set; }
    }
}
