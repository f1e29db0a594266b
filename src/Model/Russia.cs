using System;

namespace torreRio.Model
{
    /// <summary>
    /// Beneficiary details the bank asks for payments to Russia.
    /// </summary>
    public class Russia
    {
        public string BenBankCentralBankAccount { get; set; }
        public string BeneficiaryType { get; set; }
        public string BIKCode { get; set; }
        public string IIN { get; set; }
        public string KPP { get; set; }
        public string VOCode { get; set; }
    }
}
