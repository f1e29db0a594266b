/*
 * Holds one transfer's fields as plain settable properties with no logic or checks; a value type
 * that is not set reads 0 or DateTime.MinValue, and a string reads null.
 */
using System;

namespace torreRio.Model
{
    /// <summary>
    /// A pending external transfer, a row of the procedure GetTransfersHistory.
    /// </summary>
    public class Transaction
    {
        public int ID { get; set; }
        public int TranID { get; set; }
        /// <summary>
        /// TranSimID, ReceiverID and MerchantUserID are long, while TranID and SenderID are int, so
        /// only the long ones can hold values above 2,147,483,647.
        /// </summary>
        public long TranSimID { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public int SenderID { get; set; }
        public long ReceiverID { get; set; }
        public long MerchantUserID { get; set; }
        public string SenderName { get; set; }
        public string ReceiverName { get; set; }
        public string SenderAccount { get; set; }
        public string ReceiverAccount { get; set; }
        public string SenderPhone { get; set; }
        public string ReceiverPhone { get; set; }
        public string SenderLocation { get; set; }
        public string ReceiverLocation { get; set; }
        public string SenderBankID { get; set; }
        public string ReceiverBankID { get; set; }
        /// <summary>
        /// Amounts, rates and charges are decimal, so they keep exact decimal fractions with no
        /// binary rounding.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal Tips { get; set; }
        public string Currency { get; set; }
        public string DrCurrency { get; set; }
        public string CrCurrency { get; set; }
        public decimal DrAmount { get; set; }
        public decimal CrAmount { get; set; }
        public decimal Rate { get; set; }
        public decimal CrossRate { get; set; }
        public decimal DrCharge { get; set; }
        public decimal CrCharge { get; set; }
        public string AuthenticationCode { get; set; }
        public int ChannelID { get; set; }
        public DateTime TimeStampCreated { get; set; }
        /// <summary>
        /// Not nullable, so a transfer not yet treated still carries a value here,
        /// DateTime.MinValue unless one is set.
        /// </summary>
        public DateTime TimeStampTreated { get; set; }
        public string ReferenceNo { get; set; }
        public int ErrCode { get; set; }
        public string ErrDesc { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// An int rather than a bool, so any whole number can be stored here, not only 0 and 1.
        /// </summary>
        public int isReconciled { get; set; }
        public string BankName { get; set; }
        public string BIC { get; set; }
        public string ReasonForTransfer { get; set; }
    }
}
