/*
 * Holds the answer fields with no logic; TransactionDetails, Charges, Authorization and
 * TransactionHistoryList are typed only as object, so code that reads them has to cast or inspect
 * them itself.
 */
using System;

namespace torreRio.Model
{
    /// <summary>
    /// The bank's answer to initiate and submit payment; a row of External_Payments.
    /// </summary>
    public class PaymentResponse
    {
        public string PaymentId { get; set; }
        public string PaymentStatus { get; set; }
        public string PaymentIBAN { get; set; }
        public string ContactPhoneNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public string TotalAmountCCY { get; set; }
        /// <summary>
        /// ExchangeRate and ExpiryDate are strings, so no number or date parsing happens in this
        /// class.
        /// </summary>
        public string ExchangeRate { get; set; }
        public string ExpiryDate { get; set; }
        public string ResponseMessage { get; set; }
        public BeneficiaryDetails BeneficiaryDetails { get; set; }
        public object TransactionDetails { get; set; }
        public object Charges { get; set; }
        public object Authorization { get; set; }
        public object TransactionHistoryList { get; set; }
    }
}
