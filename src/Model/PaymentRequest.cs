/*
 * Holds the request fields with no logic or checks; a field left unset stays null, or 0 for
 * InstructedAmount.
 */
using System;

namespace torreRio.Model
{
    /// <summary>
    /// Body of the bank's initiate payment call.
    /// </summary>
    public class PaymentRequest
    {
        public string PaymentIBAN { get; set; }
        public string InstrId { get; set; }
        public string EndToEndId { get; set; }
        /// <summary>
        /// Being decimal, the amount keeps its decimal fraction exact, with no binary rounding.
        /// </summary>
        public decimal InstructedAmount { get; set; }
        public string InstructedCCY { get; set; }
        public string ValueDate { get; set; }
        public string ChargingOption { get; set; }
        public string DetailsofPayment { get; set; }
        public string IntermediaryBankBIC { get; set; }
        public string ContactPhoneNumber { get; set; }
        public BeneficiaryDetails BeneficiaryDetails { get; set; }
    }
}
