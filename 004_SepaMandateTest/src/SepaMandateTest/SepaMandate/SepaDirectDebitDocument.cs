/*
 * Declares the XML shape of a pain.008.001.02 direct debit initiation for XmlSerializer, with each
 * property mapped to the element or attribute tag named in its attribute. The root holds one
 * initiation, which pairs a group header with one payment information block. A party is identified
 * either as an organisation or as a private person. XmlSerializer leaves reference properties that
 * are null out of the output.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SepaMandate;

[XmlRoot("Document", Namespace = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02")]
public class SepaDirectDebitDocument
{
    [XmlElement("CstmrDrctDbtInitn")]
    public CustomerDirectDebitInitiation CustomerDirectDebitInitiation { get; set; }
}

public class CustomerDirectDebitInitiation
{
    [XmlElement("GrpHdr")]
    public GroupHeader GroupHeader { get; set; } = new GroupHeader();

    [XmlElement("PmtInf")]
    public PaymentInformation PaymentInformation { get; set; } = new PaymentInformation();
}

public class GroupHeader
{
    [XmlElement("MsgId")]
    public string MessageId { get; set; } = Guid.NewGuid().ToString();

    [XmlElement("CreDtTm")]
    public string CreationDateTime { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

    [XmlElement("NbOfTxs")]
    public int NumberOfTransactions { get; set; } = 1;

    [XmlElement("CtrlSum")]
    public decimal TotalAmount { get; set; }

    [XmlElement("InitgPty")]
    public PartyIdentification InitiatingParty { get; set; } = new PartyIdentification();
}

public class PartyIdentification
{
    [XmlElement("Id")]
    public PartyIdentificationId Identification { get; set; }

    [XmlElement("Nm")]
    public string Name { get; set; } = string.Empty;
}

public class PartyIdentificationId
{
    [XmlElement("OrgId")]
    public OrganisationIdentification OrganisationId { get; set; }

    [XmlElement("PrvtId")]
    public PrivateIdentification PrivateId { get; set; }
}

public class OrganisationIdentification
{
    [XmlElement("BICOrBEI")]
    public string Bic { get; set; }

    [XmlElement("Othr")]
    public OtherIdentification Other { get; set; }
}

public class OtherIdentification
{
    [XmlAttribute("IdTp")]
    public string IdentificationType { get; set; } = "SEPA";

    [XmlElement("Id")]
    public string Identification { get; set; } = string.Empty;
}

public class PrivateIdentification
{
    [XmlElement("DtAndPlcOfBirth")]
    public DateAndPlaceOfBirth DateAndPlaceOfBirth { get; set; }

    /// <summary>
    /// XmlElement on a list writes each entry as its own repeated Othr element, with no wrapper
    /// element around them.
    /// </summary>
    [XmlElement("Othr")]
    public List<OtherIdentificationPrivate> Other { get; set; } = new List<OtherIdentificationPrivate>();
}

public class DateAndPlaceOfBirth
{
    [XmlElement("BirthDt")]
    public string BirthDate { get; set; } = string.Empty;

    [XmlElement("CityOfBirth")]
    public string CityOfBirth { get; set; } = string.Empty;
}

public class OtherIdentificationPrivate
{
    [XmlAttribute("IdTp")]
    public string IdentificationType { get; set; } = string.Empty;

    [XmlElement("Id")]
    public string Identification { get; set; } = string.Empty;
}
