using System;

namespace torreRio.Model
{
    /// <summary>
    /// The beneficiary of a payment, as the bank's API names it.
    /// </summary>
    public class BeneficiaryDetails
    {
        public string BeneficiaryName { get; set; }
        public string BeneficiaryAddress { get; set; }
        public string BeneficiaryIBAN { get; set; }
        public string BeneficiaryBankBIC { get; set; }
        public string BeneficiaryBankName { get; set; }
        public string BeneficiaryBankBranch { get; set; }
        public string BeneficiaryBankAddress { get; set; }
        public Russia Russia { get; set; }
    }
}
