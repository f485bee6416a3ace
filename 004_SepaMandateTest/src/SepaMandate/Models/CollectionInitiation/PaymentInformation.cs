/*
 * Defines the XML-serializable object graph for one direct debit payment information block, whose
 * element names are set by the XmlElement and XmlAttribute attributes. PaymentInformation carries
 * creditor-side data and a list of per-debtor transactions, and each transaction nests payment
 * ids, an amount, debtor data and mandate data. Several classes supply defaults through
 * initializers ("SEPA", "CORE", "FRST", "EUR"), so a freshly built graph already serializes those
 * codes. Properties marked XmlIgnore are shortcuts that read and write nested objects and add no
 * elements of their own.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SepaMandate;

public class PaymentInformation
{
	[XmlElement("PmtInfId")]
	public string? PaymentInformationId { get; set; }

	[XmlElement("PmtMtd")]
	public string? PaymentMethod { get; set; }

	[XmlElement("BtchBookg")]
	public bool BatchBooking { get; set; }

	/// <summary>
	/// Stored independently of DirectDebitTransactionInformations, as is ControlSum; nothing here
	/// derives either from the list, so callers must keep them consistent.
	/// </summary>
	[XmlElement("NbOfTxs")]
	public int NumberOfTransactions { get; set; }

	[XmlElement("CtrlSum")]
	public decimal ControlSum { get; set; }

	[XmlElement("PmtTpInf")]
	public PaymentTypeInformation? PaymentTypeInformation { get; set; }

	[XmlElement("ReqdColltnDt")]
	public string? RequestedCollectionDate { get; set; }

	[XmlElement("Cdtr")]
	public PartyIdentification? Creditor { get; set; }

	[XmlElement("CdtrAcct")]
	public CashAccount? CreditorAccount { get; set; }

	[XmlElement("CdtrAgt")]
	public FinancialInstitution? CreditorAgent { get; set; }

	[XmlElement("ChrgBr")]
	public string? ChargeBearer { get; set; }

	/// <summary>
	/// Each list item becomes a repeated DrctDbtTxInf element with no wrapper element; a null list
	/// writes no transactions.
	/// </summary>
	[XmlElement("DrctDbtTxInf")]
	public List<DirectDebitTransactionInformation>? DirectDebitTransactionInformations { get; set; }
}

public class PaymentTypeInformation
{
	[XmlElement("LclInstrm")]
	public LocalInstrument? LocalInstrument { get; set; }

	/// <summary>
	/// Initialized rather than nullable, so SeqTp is always written, with FRST unless a caller
	/// changes it; ServiceLevel behaves the same way.
	/// </summary>
	[XmlElement("SeqTp")]
	public SequenceType SequenceType { get; set; } = new();

	[XmlElement("CoIrctDbt")]
	public string? CoreOrInstant { get; set; }

	[XmlElement("SvcLvl")]
	public ServiceLevel ServiceLevel { get; set; } = new();
}

/// <summary>
/// ServiceLevel
/// </summary>
public class ServiceLevel
{
	[XmlElement("Cd")]
	public string Code { get; set; } = "SEPA";
}

/// <summary>
/// LocalInstrument
/// </summary>
public class LocalInstrument
{
	[XmlElement("Cd")]
	public string Code { get; set; } = "CORE";
}

/// <summary>
/// SequenceType
/// </summary>
public class SequenceType
{
	[XmlElement("Cd")]
	public string Code { get; set; } = "FRST";
}

/// <summary>
/// CashAccount
/// </summary>
public class CashAccount
{
	[XmlElement("Id")]
	public AccountIdentification? Identification { get; set; }

	[XmlElement("Ccy")]
	public string Currency { get; set; } = "EUR";
}

/// <summary>
/// AccountIdentification
/// </summary>
public class AccountIdentification
{
	/// <summary>
	/// XmlSerializer omits null reference properties, so whichever of Iban or Other is left null
	/// produces no element.
	/// </summary>
	[XmlElement("IBAN")]
	public string? Iban { get; set; }

	[XmlElement("Othr")]
	public OtherAccountIdentification? Other { get; set; }
}

public class OtherAccountIdentification
{
	[XmlElement("Id")]
	public string Identification { get; set; } = string.Empty;
}

/// <summary>
/// FinancialInstitution
/// </summary>
public class FinancialInstitution
{
	[XmlElement("FinInstnId")]
	public FinancialInstitutionIdentification? Identification { get; set; }
}

/// <summary>
/// FinancialInstitutionIdentification
/// </summary>
public class FinancialInstitutionIdentification
{
	[XmlElement("BIC")]
	public string? Bic { get; set; }
}

public class DirectDebitTransactionInformation
{
	[XmlElement("PmtId")]
	public PaymentIdentification PaymentId { get; set; } = new();

	/// <summary>
	/// Reads and writes PaymentId directly, so assigning a new PaymentId object changes what these
	/// shortcuts see.
	/// </summary>
	[XmlIgnore]
	public string InstructionId { get => PaymentId.InstructionId; set => PaymentId.InstructionId = value; }

	[XmlIgnore]
	public string EndToEndId { get => PaymentId.EndToEndId; set => PaymentId.EndToEndId = value; }

	[XmlElement("Amt")]
	public AmountType Amount { get; set; } = new();

	[XmlElement("Dbtr")]
	public PartyIdentification Debtor { get; set; } = new();

	[XmlElement("DbtrAcct")]
	public CashAccount DebtorAccount { get; set; } = new();

	[XmlElement("DbtrAgt")]
	public FinancialInstitution DebtorAgent { get; set; } = new();

	/// <summary>
	/// The setter creates DirectDebitTransaction on first use through ??=, so assigning mandate
	/// data also causes DrctDbtTx to be written; the getter returns null while no transaction
	/// exists.
	/// </summary>
	[XmlIgnore]
	public MandateRelatedInformation? MandateRelatedInformation { get => DirectDebitTransaction?.MandateRelatedInformation; set => (DirectDebitTransaction ??= new()).MandateRelatedInformation = value; }

	[XmlElement("CdtrAgt")]
	public FinancialInstitution? CreditorAgent { get; set; }

	[XmlElement("DrctDbtTx")]
	public DirectDebitTransaction? DirectDebitTransaction { get; set; }

	[XmlElement("RmtInf")]
	public RemittanceInformation? RemittanceInformation { get; set; }
}

/// <summary>
/// PaymentIdentification
/// </summary>
public class PaymentIdentification
{
	[XmlElement("InstrId")]
	public string? InstructionId { get; set; }

	[XmlElement("EndToEndId")]
	public string? EndToEndId { get; set; }
}

public class AmountType
{
	/// <summary>
	/// Serializes as, for example, &lt;Amt Ccy="EUR"&gt;12.50&lt;/Amt&gt;, with Value as the
	/// element text.
	/// </summary>
	[XmlAttribute("Ccy")]
	public string Currency { get; set; } = "EUR";

	[XmlText]
	public decimal Value { get; set; }
}

public class MandateRelatedInformation
{
	[XmlElement("MndtId")]
	public string MandateId { get; set; } = string.Empty;

	/// <summary>
	/// Computed once per instance at construction, from the current UTC date in invariant culture,
	/// so an unset mandate gets the date it was created, such as 2024-03-05.
	/// </summary>
	[XmlElement("DtOfSgntr")]
	public string DateOfSignature { get; set; } = System.DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

	[XmlElement("AmdmntInd")]
	public bool AmendmentIndicator { get; set; }

	[XmlElement("MndtHldr")]
	public PartyIdentification? MandateHolder { get; set; }
}

public class DirectDebitTransaction
{
	[XmlElement("MndtRltdInf")]
	public MandateRelatedInformation? MandateRelatedInformation { get; set; }
}

public class RemittanceInformation
{
	[XmlElement("Ustrd")]
	public string Unstructured { get; set; } = string.Empty;
}
