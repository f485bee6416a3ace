/*
 * Holds the input for one direct debit. Unless set otherwise, the sequence type is FRST, the
 * collection date is five days after the UTC time of creation, and the signature date is that UTC
 * time.
 */
using System;

namespace SepaMandate;

public class DirectDebitTransactionInput
{
    public decimal Amount { get; set; }
    public string DebtorName { get; set; } = string.Empty;
    public string DebtorIban { get; set; } = string.Empty;
    public string DebtorBic { get; set; } = string.Empty;
    public string MandateReference { get; set; } = string.Empty;
    public string Usage { get; set; } = string.Empty;
    public string SequenceType { get; set; } = "FRST";
    public DateTime CollectionDate { get; set; } = DateTime.UtcNow.AddDays(5);
    public DateTime MandateSignatureDate { get; set; } = DateTime.UtcNow;
}
