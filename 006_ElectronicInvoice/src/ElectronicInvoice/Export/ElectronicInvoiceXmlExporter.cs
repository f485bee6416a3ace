/*
 * Turns an ElectronicInvoice model into a CrossIndustryInvoice XML document for either the ZUGFeRD
 * EN 16931 profile or XRechnung 3.0, and returns it as an XDocument, a string, UTF-8 bytes or a
 * file. Every output path runs through Create, which first calls ValidateForExport and throws if
 * any rule fails, so no XML is produced for an invoice that does not pass. Create then assembles
 * three top-level parts: the document context with the guideline (and, for XRechnung, the business
 * process), the exchanged document header, and the trade transaction. The transaction holds one
 * line item per invoice line, followed by the header agreement, delivery and settlement blocks.
 * These blocks are built by small helpers that share the namespace fields and the Money, Price,
 * Number and date formatters. The class keeps no mutable state.
 */
using System.Globalization;
using System.Text;

using System.Xml;
using System.Xml.Linq;

using ElectronicInvoice.Models;

namespace ElectronicInvoice.Export;

/// <summary>
/// ZUGFeRD (EN 16931) / XRechnung 3.0 CrossIndustryInvoice.
/// </summary>
public static class ElectronicInvoiceXmlExporter
{
    /// <summary>
    /// Guideline ID written for every format other than XRechnung30; Create picks between this and
    /// the XRechnung identifier.
    /// </summary>
    private const string ZugferdEn16931Guideline =
        "urn:cen.eu:en16931:2017";

    /// <summary>
    /// Chosen by Create only when the format is XRechnung30.
    /// </summary>
    private const string XRechnung30Guideline =
        "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";

    /// <summary>
    /// Business process ID written only into XRechnung output, and only when the invoice's
    /// BusinessProcessId is null or whitespace.
    /// </summary>
    private const string DefaultPeppolProcess =
        "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

    /// <summary>
    /// Root namespace: only the CrossIndustryInvoice root and its three direct children use it;
    /// everything below them is in Ram or Udt.
    /// </summary>
    private static readonly XNamespace Rsm =
        "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";

    /// <summary>
    /// Namespace of nearly every inner element, from IDs and parties to tax entries and totals.
    /// </summary>
    private static readonly XNamespace Ram =
        "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

    private static readonly XNamespace Qdt =
        "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

    /// <summary>
    /// Namespace of the leaf data types: the date string inside every date container and the
    /// Indicator inside an allowance's ChargeIndicator.
    /// </summary>
    private static readonly XNamespace Udt =
        "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

    /// <summary>
    /// Builds the full document only after validation has passed. A null invoice throws
    /// ArgumentNullException, and a format value outside the enum throws
    /// ArgumentOutOfRangeException from ValidateForExport.
    /// </summary>
    public static XDocument Create(
        ElectronicInvoice.Models.ElectronicInvoice invoice,
        ElectronicInvoiceFormat format)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        IReadOnlyList<string> errors =
            ValidateForExport(invoice, format);

        if (errors.Count > 0)
        {
            // The message puts every validation problem on its own line prefixed with " - ", so a
            // caller sees all failures at once rather than only the first.
            throw new InvalidOperationException(
                "Die Rechnung kann nicht exportiert werden:" +
                Environment.NewLine +
                string.Join(
                    Environment.NewLine,
                    errors.Select(x => " - " + x)
                )
            );
        }

        // Any defined format other than XRechnung30 falls back to the ZUGFeRD EN 16931 guideline.
        string guidelineId =
            format == ElectronicInvoiceFormat.XRechnung30
                ? XRechnung30Guideline
                : ZugferdEn16931Guideline;

        // Declaring the four prefixes on the root means the namespaces are declared once and every
        // descendant is written with those prefixes. The three children are appended in the order
        // the root sequence expects.
        XElement root =
            new XElement(
                Rsm + "CrossIndustryInvoice",

                new XAttribute(
                    XNamespace.Xmlns + "rsm",
                    Rsm
                ),

                new XAttribute(
                    XNamespace.Xmlns + "ram",
                    Ram
                ),

                new XAttribute(
                    XNamespace.Xmlns + "qdt",
                    Qdt
                ),

                new XAttribute(
                    XNamespace.Xmlns + "udt",
                    Udt
                ),

                CreateDocumentContext(
                    invoice,
                    format,
                    guidelineId
                ),

                CreateExchangedDocument(
                    invoice
                ),

                CreateSupplyChainTradeTransaction(
                    invoice
                )
            );

        // A null standalone value leaves standalone out of the declaration. When the document is
        // saved, the writer's encoding decides the encoding name written, which is why ToXml uses
        // Utf8StringWriter.
        return new XDocument(
            new XDeclaration(
                "1.0",
                "utf-8",
                null
            ),
            root
        );
    }

    /// <summary>
    /// Serializes through Utf8StringWriter so the declaration reports utf-8 even though the text is
    /// held in a .NET string; SaveOptions.None keeps the output indented. Throws exactly as Create
    /// does.
    /// </summary>
    public static string ToXml(
        ElectronicInvoice.Models.ElectronicInvoice invoice,
        ElectronicInvoiceFormat format)
    {
        XDocument document =
            Create(invoice, format);

        using StringWriter writer =
            new Utf8StringWriter();

        document.Save(
            writer,
            SaveOptions.None
        );

        return writer.ToString();
    }

    /// <summary>
    /// Encodes the ToXml string as UTF-8 without a byte order mark, so the bytes match the utf-8
    /// declaration and begin directly with the declaration's opening bracket.
    /// </summary>
    public static byte[] ToBytes(
        ElectronicInvoice.Models.ElectronicInvoice invoice,
        ElectronicInvoiceFormat format)
    {
        UTF8Encoding encoding =
            new(false);

        string xml =
            ToXml(invoice, format);

        return encoding.GetBytes(xml);
    }

    /// <summary>
    /// Writes straight to a file through an XmlWriter configured for BOM-less UTF-8, indentation
    /// and the platform's line ending.
    /// </summary>
    public static void Save(
        ElectronicInvoice.Models.ElectronicInvoice invoice,
        ElectronicInvoiceFormat format,
        string filename)
    {
        XmlWriterSettings settings =
            new()
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                NewLineChars = Environment.NewLine
            };

        // The document is built before the writer is opened, so an invoice that fails validation
        // throws without creating or truncating the target file.
        XDocument document =
            Create(invoice, format);

        using XmlWriter writer =
            XmlWriter.Create(
                filename,
                settings
            );

        document.Save(writer);
    }

    /// <summary>
    /// Returns the messages that would block export, or an empty list when the invoice can be
    /// written. It starts from the model's own Validate results, then adds export rules that apply
    /// to every format, then XRechnung-only rules. The messages are German, are de-duplicated in
    /// the order first seen, and are what Create joins into its exception.
    /// </summary>
    public static IReadOnlyList<string> ValidateForExport(
        ElectronicInvoice.Models.ElectronicInvoice invoice,
        ElectronicInvoiceFormat format)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        // An undefined value such as a cast integer never reaches the format branches below; it is
        // reported as an exception, not as a message.
        if (!Enum.IsDefined(format))
        {
            throw new ArgumentOutOfRangeException(nameof(format));
        }

        List<string> errors =
            invoice
                .Validate()
                .ToList();

        // Self-billing is always rejected here, so documents that Create builds take the
        // non-self-billing type code.
        if (invoice.IsSelfBilling)
        {
            errors.Add(
                "Steuerrechtliche Gutschriften werden in dieser Exportversion nicht unterstützt."
            );
        }

        // Only an open balance (AmountDue above zero) needs a due date or payment terms text; a
        // zero or fully settled invoice passes without either. The XRechnung branch requires one
        // of them for every invoice.
        if (
            invoice.AmountDue > 0m &&
            !invoice.DueDate.HasValue &&
            string.IsNullOrWhiteSpace(invoice.PaymentTermsText)
        )
        {
            errors.Add(
                "Bei offenem Betrag sind Zahlungsziel oder Zahlungsbedingungen erforderlich."
            );
        }

        // A null delivery country skips the check, but any other value must be exactly two ASCII
        // capitals: "DE" passes, while "de", "DEU" and an empty string each fail.
        if (
            invoice.DeliveryCountryCode is not null &&
            (
                invoice.DeliveryCountryCode.Length != 2 ||
                !invoice.DeliveryCountryCode.All(c => c is >= 'A' and <= 'Z')
            )
        )
        {
            errors.Add(
                "Lieferland: ISO-3166-1 Alpha-2 erwartet."
            );
        }

        // A delivery address must be complete: street, city and a two-letter uppercase country
        // code. The postal code is demanded only by the XRechnung rules.
        if (invoice.DeliveryAddress is { } deliveryAddress)
        {
            if (string.IsNullOrWhiteSpace(deliveryAddress.Street))
            {
                errors.Add(
                    "Lieferadresse: Straße fehlt."
                );
            }

            if (string.IsNullOrWhiteSpace(deliveryAddress.City))
            {
                errors.Add(
                    "Lieferadresse: Ort fehlt."
                );
            }

            // Unlike the invoice-level delivery country, a null code on the address is itself an
            // error.
            if (
                deliveryAddress.CountryCode is null ||
                deliveryAddress.CountryCode.Length != 2 ||
                !deliveryAddress.CountryCode.All(c => c is >= 'A' and <= 'Z')
            )
            {
                errors.Add(
                    "Lieferadresse: ISO-3166-1 Alpha-2 erwartet."
                );
            }

            // The two codes are compared with ordinal equality, so "DE" against "de" is reported
            // here as well as by the format checks.
            if (
                invoice.DeliveryCountryCode is not null &&
                invoice.DeliveryCountryCode !=
                deliveryAddress.CountryCode
            )
            {
                errors.Add(
                    "Lieferland und Ländercode der Lieferadresse müssen übereinstimmen."
                );
            }
        }

        // Seller and buyer are checked alike: an electronic address object that is present but has
        // a blank value or blank scheme is an error, while a missing object is not. Two incomplete
        // addresses add the same message twice, which the final Distinct reduces to one.
        InvoiceParty[] parties =
        [
            invoice.Seller,
            invoice.Buyer
        ];

        foreach (
            ElectronicAddress? address in
            parties.Select(
                p => p.ElectronicAddress
            )
        )
        {
            if (
                address is not null &&
                (
                    string.IsNullOrWhiteSpace(address.Value) ||
                    string.IsNullOrWhiteSpace(address.SchemeId)
                )
            )
            {
                errors.Add(
                    "Elektronische Adresse: Wert und EAS-Code sind erforderlich."
                );
            }
        }

        // The comparison is ordinal and case-sensitive, so "eur" is rejected as well.
        if (invoice.CurrencyCode != "EUR")
        {
            errors.Add(
                "Dieser Export unterstützt derzeit ausschließlich EUR (keine separate Steuerwährung)."
            );
        }

        // With the standard tax type, any line whose VatRate is zero or negative blocks export.
        // Other tax types skip this check, and CreateInvoiceLine writes 0 as their line rate
        // anyway.
        if (
            invoice.TaxType ==
            InvoiceTaxType.Standard &&
            invoice.Lines.Any(x => x.VatRate <= 0m)
        )
        {
            errors.Add(
                "Bei Umsatzsteuerkategorie Standard muss der Umsatzsteuersatz größer als 0 sein."
            );
        }

        // XRechnung-only rules. Some repeat earlier checks with stricter conditions, for example
        // payment terms are required even when nothing is owed.
        if (format == ElectronicInvoiceFormat.XRechnung30)
        {
            // Without this rule, a delivery country with no delivery address would be exported as
            // a ShipToTradeParty holding only CountryID; XRechnung output requires the full
            // address instead.
            if (
                invoice.DeliveryAddress is null &&
                !string.IsNullOrWhiteSpace(invoice.DeliveryCountryCode)
            )
            {
                errors.Add(
                    "XRechnung: Für ein angegebenes Lieferland ist eine vollständige Lieferadresse erforderlich."
                );
            }

            if (
                invoice.DeliveryAddress is not null &&
                string.IsNullOrWhiteSpace(invoice.DeliveryAddress.PostalCode)
            )
            {
                errors.Add(
                    "XRechnung: Postleitzahl der Lieferadresse (BT-78) fehlt."
                );
            }

            if (string.IsNullOrWhiteSpace(invoice.BuyerReference))
            {
                errors.Add(
                    "XRechnung: BuyerReference (BT-10), z. B. Leitweg-ID oder Käuferreferenz, fehlt."
                );
            }

            // GetElectronicAddress falls back to the party's Email, so a seller or buyer with only
            // an email address passes these two checks.
            if (GetElectronicAddress(invoice.Seller) is null)
            {
                errors.Add(
                    "XRechnung: elektronische Adresse des Verkäufers (BT-34) fehlt."
                );
            }

            if (GetElectronicAddress(invoice.Buyer) is null)
            {
                errors.Add(
                    "XRechnung: elektronische Adresse des Käufers (BT-49) fehlt."
                );
            }

            // Seller contact name, phone and email are each required separately; CreateSeller
            // writes whichever of them are present.
            if (string.IsNullOrWhiteSpace(invoice.Seller.ContactName))
            {
                errors.Add(
                    "XRechnung: Ansprechpartner/Kontaktstelle des Verkäufers (BT-41) fehlt."
                );
            }

            if (string.IsNullOrWhiteSpace(invoice.Seller.Phone))
            {
                errors.Add(
                    "XRechnung: Telefonnummer des Verkäufers (BT-42) fehlt."
                );
            }

            if (string.IsNullOrWhiteSpace(invoice.Seller.Email))
            {
                errors.Add(
                    "XRechnung: Kontakt-E-Mail des Verkäufers (BT-43) fehlt."
                );
            }

            // The IBAN is the only source of a payment means in the settlement block; without it
            // no SpecifiedTradeSettlementPaymentMeans would be written.
            if (string.IsNullOrWhiteSpace(invoice.Iban))
            {
                errors.Add(
                    "XRechnung: Für die im Beispiel verwendete Zahlungsart SEPA-Überweisung fehlt die IBAN."
                );
            }

            if (
                !invoice.DueDate.HasValue &&
                string.IsNullOrWhiteSpace(invoice.PaymentTermsText)
            )
            {
                errors.Add(
                    "XRechnung: Zahlungsziel oder Zahlungsbedingungen fehlen."
                );
            }
        }

        return
            errors.Distinct()
                  .ToList();
    }

    /// <summary>
    /// Builds the context block. For XRechnung the business process parameter comes before the
    /// guideline parameter; ZUGFeRD output carries only the guideline.
    /// </summary>
    private static XElement CreateDocumentContext(
        ElectronicInvoice.Models.ElectronicInvoice invoice,
        ElectronicInvoiceFormat format,
        string guidelineId)
    {
        XElement context =
            new(
                Rsm + "ExchangedDocumentContext"
            );

        if (format == ElectronicInvoiceFormat.XRechnung30)
        {
            context.Add(
                new XElement(
                    Ram + "BusinessProcessSpecifiedDocumentContextParameter",
                    new XElement(
                        Ram + "ID",
                        string.IsNullOrWhiteSpace(invoice.BusinessProcessId)
                            ? DefaultPeppolProcess
                            : invoice.BusinessProcessId
                    )
                )
            );
        }

        context.Add(
            new XElement(
                Ram + "GuidelineSpecifiedDocumentContextParameter",
                new XElement(
                    Ram + "ID",
                    guidelineId
                )
            )
        );

        return context;
    }

    /// <summary>
    /// Header of the document: invoice number, a type code that depends on IsSelfBilling, the issue
    /// date, and at most one IncludedNote.
    /// </summary>
    private static XElement CreateExchangedDocument(
        ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        XElement exchangedDocument =
            new(
                Rsm + "ExchangedDocument",

                new XElement(
                    Ram + "ID",
                    invoice.InvoiceNumber
                ),

                new XElement(
                    Ram + "TypeCode",
                    invoice.IsSelfBilling
                        ? "389"
                        : "380"
                ),

                CreateDateTime(
                    Ram + "IssueDateTime",
                    invoice.IssueDate
                )
            );

        // Free notes come first, then the model's legal notes. Blank entries are dropped, the rest
        // are trimmed and joined with a bare line feed into one Content. For example, " Thanks "
        // and "" followed by a legal note "L" give "Thanks\nL".
        string noteContent =
            string.Join(
                "\n",
                invoice.Notes
                       .Concat(
                           invoice.GetLegalNotes()
                       )
                       .Where(
                           n =>
                               !string.IsNullOrWhiteSpace(
                                   n
                               )
                       )
                       .Select(
                           n => n.Trim()
                       )
            );

        // When every entry was blank, no IncludedNote is written, which avoids an empty note
        // element.
        if (noteContent.Length > 0)
        {
            exchangedDocument.Add(
                new XElement(
                    Ram + "IncludedNote",
                    new XElement(
                        Ram + "Content",
                        noteContent
                    )
                )
            );
        }

        return exchangedDocument;
    }

    /// <summary>
    /// All line items come first, then agreement, delivery and settlement in that order. Reordering
    /// these Add calls changes the element sequence in the output.
    /// </summary>
    private static XElement CreateSupplyChainTradeTransaction(
        ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        XElement transaction =
            new(
                Rsm + "SupplyChainTradeTransaction"
            );

        // The one-based loop index is passed as the fallback line number for lines without a
        // positive Position.
        for (int index = 0; index < invoice.Lines.Count; index++)
        {
            transaction.Add(
                CreateInvoiceLine(
                    invoice,
                    invoice.Lines[index],
                    index + 1
                )
            );
        }

        transaction.Add(
            CreateHeaderTradeAgreement(
                invoice
            )
        );

        transaction.Add(
            CreateHeaderTradeDelivery(
                invoice
            )
        );

        transaction.Add(
            CreateHeaderTradeSettlement(
                invoice
            )
        );

        return transaction;
    }

    /// <summary>
    /// Builds one line item: line ID, product name, net unit price, billed quantity with its unit
    /// code, then the line settlement with tax, an optional discount and the line total. The tax
    /// category comes from the invoice-level tax type, so every line of an invoice carries the same
    /// category.
    /// </summary>
    private static XElement CreateInvoiceLine(
        ElectronicInvoice.Models.ElectronicInvoice invoice,
        InvoiceLine line,
        int fallbackPosition)
    {
        // A positive Position is used unchanged, even if another line uses the same value;
        // otherwise the fallback applies, so a third line with Position 0 gets LineID 3.
        int position =
            line.Position > 0
                ? line.Position
                : fallbackPosition;

        string category =
            GetTaxCategory(
                invoice
            );

        // Only the standard tax type writes the line's own rate. Every other type writes 0
        // whatever VatRate holds: a reverse-charge line with VatRate 19 shows
        // RateApplicablePercent 0.
        decimal rate =
            invoice.TaxType == InvoiceTaxType.Standard
                ? line.VatRate
                : 0m;

        XElement settlement =
            new(
                Ram + "SpecifiedLineTradeSettlement",

                new XElement(
                    Ram + "ApplicableTradeTax",

                    new XElement(
                        Ram + "TypeCode",
                        "VAT"
                    ),

                    new XElement(
                        Ram + "CategoryCode",
                        category
                    ),

                    new XElement(
                        Ram + "RateApplicablePercent",
                        Number(rate)
                    )
                )
            );

        // A discount is written only when DiscountNet is positive, as an allowance
        // (ChargeIndicator false). The amount is rounded to cents, and the reason is the trimmed
        // description, or "Rabatt" when the description is blank. Zero or negative values write
        // nothing.
        if (line.DiscountNet > 0m)
        {
            settlement.Add(
                new XElement(
                    Ram + "SpecifiedTradeAllowanceCharge",

                    new XElement(
                        Ram + "ChargeIndicator",
                        new XElement(
                            Udt + "Indicator",
                            "false"
                        )
                    ),

                    new XElement(
                        Ram + "ActualAmount",
                        Money(line.DiscountNet)
                    ),

                    new XElement(
                        Ram + "Reason",
                        string.IsNullOrWhiteSpace(
                            line.DiscountDescription
                        )
                            ? "Rabatt"
                            : line.DiscountDescription.Trim()
                    )
                )
            );
        }

        // LineTotalAmount is the model's NetAmount rounded by Money; the allowance above is
        // written beside it and is not deducted here.
        settlement.Add(
            new XElement(
                Ram + "SpecifiedTradeSettlementLineMonetarySummation",

                new XElement(
                    Ram + "LineTotalAmount",
                    Money(line.NetAmount)
                )
            )
        );

        // Children follow the line item's fixed sequence. The unit price keeps its extra decimals
        // through Price, while the quantity drops trailing zeros through Number, so 2.50 becomes
        // "2.5".
        return new XElement(
            Ram + "IncludedSupplyChainTradeLineItem",

            new XElement(
                Ram + "AssociatedDocumentLineDocument",
                new XElement(
                    Ram + "LineID",
                    position
                )
            ),

            new XElement(
                Ram + "SpecifiedTradeProduct",
                new XElement(
                    Ram + "Name",
                    line.Description
                )
            ),

            new XElement(
                Ram + "SpecifiedLineTradeAgreement",
                new XElement(
                    Ram + "NetPriceProductTradePrice",
                    new XElement(
                        Ram + "ChargeAmount",
                        Price(line.UnitNetPrice)
                    )
                )
            ),

            new XElement(
                Ram + "SpecifiedLineTradeDelivery",
                new XElement(
                    Ram + "BilledQuantity",
                    new XAttribute(
                        "unitCode",
                        line.UnitCode
                    ),
                    Number(
                        line.Quantity
                    )
                )
            ),

            settlement
        );
    }

    /// <summary>
    /// Agreement block: optional BuyerReference, seller, buyer (with the customer number as its
    /// ID), then the buyer's order number when given. A blank BuyerReference is omitted, which only
    /// ZUGFeRD output can reach because the XRechnung rules require one.
    /// </summary>
    private static XElement CreateHeaderTradeAgreement(
        ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        XElement agreement =
            new(
                Ram + "ApplicableHeaderTradeAgreement"
            );

        if (!string.IsNullOrWhiteSpace(
                invoice.BuyerReference
            ))
        {
            agreement.Add(
                new XElement(
                    Ram + "BuyerReference",
                    invoice.BuyerReference
                )
            );
        }

        agreement.Add(
            CreateSeller(
                invoice.Seller
            )
        );

        agreement.Add(
            CreateBuyer(
                invoice.Buyer,
                invoice.CustomerNumber
            )
        );

        if (!string.IsNullOrWhiteSpace(
                invoice.OrderNumber
            ))
        {
            agreement.Add(
                new XElement(
                    Ram + "BuyerOrderReferencedDocument",
                    new XElement(
                        Ram + "IssuerAssignedID",
                        invoice.OrderNumber
                    )
                )
            );
        }

        return agreement;
    }

    /// <summary>
    /// Writes the seller in this order: Name, Description, legal organisation, contact, postal
    /// address, electronic address and tax registrations. Each optional part is left out when its
    /// source is blank, so no empty optional element is written.
    /// </summary>
    private static XElement CreateSeller(
        InvoiceParty seller)
    {
        XElement party =
            new(
                Ram + "SellerTradeParty",
                new XElement(
                    Ram + "Name",
                    seller.Name
                )
            );

        // Legal form, register court and managing directors are combined into one text; null means
        // none of them is set.
        string? sellerDescription =
            BuildSellerDescription(
                seller
            );

        if (!string.IsNullOrWhiteSpace(
                sellerDescription
            ))
        {
            party.Add(
                new XElement(
                    Ram + "Description",
                    sellerDescription
                )
            );
        }

        if (!string.IsNullOrWhiteSpace(
                seller.RegisterNumber
            ))
        {
            party.Add(
                new XElement(
                    Ram + "SpecifiedLegalOrganization",
                    new XElement(
                        Ram + "ID",
                        seller.RegisterNumber
                    )
                )
            );
        }

        // The contact element is created only when at least one of name, phone or email is filled,
        // and then holds only the filled ones.
        if (
            !string.IsNullOrWhiteSpace(
                seller.ContactName
            ) ||
            !string.IsNullOrWhiteSpace(
                seller.Phone
            ) ||
            !string.IsNullOrWhiteSpace(
                seller.Email
            )
        )
        {
            XElement contact =
                new(
                    Ram + "DefinedTradeContact"
                );

            if (!string.IsNullOrWhiteSpace(
                    seller.ContactName
                ))
            {
                contact.Add(
                    new XElement(
                        Ram + "PersonName",
                        seller.ContactName
                    )
                );
            }

            if (!string.IsNullOrWhiteSpace(
                    seller.Phone
                ))
            {
                contact.Add(
                    new XElement(
                        Ram + "TelephoneUniversalCommunication",
                        new XElement(
                            Ram + "CompleteNumber",
                            seller.Phone
                        )
                    )
                );
            }

            if (!string.IsNullOrWhiteSpace(
                    seller.Email
                ))
            {
                contact.Add(
                    new XElement(
                        Ram + "EmailURIUniversalCommunication",
                        new XElement(
                            Ram + "URIID",
                            seller.Email
                        )
                    )
                );
            }

            party.Add(
                contact
            );
        }

        party.Add(
            CreatePostalAddress(
                seller.Address
            )
        );

        // Uses the explicit electronic address or, failing that, the seller's Email under scheme
        // EM. With neither, no URIUniversalCommunication is written.
        var electronicAddress =
            GetElectronicAddress(
                seller
            );

        if (electronicAddress is not null)
        {
            party.Add(
                CreateElectronicAddress(
                    electronicAddress
                )
            );
        }

        // VAT ID and tax number are independent: a seller with both gets two
        // SpecifiedTaxRegistration elements, marked VA and FC in that order.
        if (!string.IsNullOrWhiteSpace(
                seller.VatId
            ))
        {
            party.Add(
                CreateTaxRegistration(
                    seller.VatId,
                    "VA"
                )
            );
        }

        if (!string.IsNullOrWhiteSpace(
                seller.TaxNumber
            ))
        {
            party.Add(
                CreateTaxRegistration(
                    seller.TaxNumber,
                    "FC"
                )
            );
        }

        return party;
    }

    /// <summary>
    /// Like CreateSeller but leaner: an optional ID from customerNumber placed before Name, then
    /// the postal address and the electronic address with the same email fallback. The VAT ID is
    /// the only tax registration; no contact, description or tax number is written for the buyer.
    /// </summary>
    private static XElement CreateBuyer(
        InvoiceParty buyer,
        string? customerNumber)
    {
        XElement party =
            new(
                Ram + "BuyerTradeParty"
            );

        if (!string.IsNullOrWhiteSpace(
                customerNumber
            ))
        {
            party.Add(
                new XElement(
                    Ram + "ID",
                    customerNumber
                )
            );
        }

        party.Add(
            new XElement(
                Ram + "Name",
                buyer.Name
            )
        );

        party.Add(
            CreatePostalAddress(
                buyer.Address
            )
        );

        var electronicAddress =
            GetElectronicAddress(
                buyer
            );

        if (electronicAddress is not null)
        {
            party.Add(
                CreateElectronicAddress(
                    electronicAddress
                )
            );
        }

        if (!string.IsNullOrWhiteSpace(
                buyer.VatId
            ))
        {
            party.Add(
                CreateTaxRegistration(
                    buyer.VatId,
                    "VA"
                )
            );
        }

        return party;
    }

    /// <summary>
    /// Postal code and subdivision are passed as null when blank, and LINQ to XML skips null
    /// content, so those elements are simply not written. Street, city and country are always
    /// written, as empty elements when null; this method does not check them.
    /// </summary>
    private static XElement CreatePostalAddress(
        PostalAddress address)
    {
        return new XElement(
            Ram + "PostalTradeAddress",

            string.IsNullOrWhiteSpace(
                    address.PostalCode
                )
                ? null
                : new XElement(
                    Ram + "PostcodeCode",
                    address.PostalCode
                ),

            new XElement(
                Ram + "LineOne",
                address.Street
            ),

            new XElement(
                Ram + "CityName",
                address.City
            ),

            new XElement(
                Ram + "CountryID",
                address.CountryCode
            ),

            string.IsNullOrWhiteSpace(
                    address.CountrySubdivision
                )
                ? null
                : new XElement(
                    Ram + "CountrySubDivisionName",
                    address.CountrySubdivision
                )
        );
    }

    /// <summary>
    /// Writes the address value as URIID with its scheme code in the schemeID attribute; for
    /// example, the email fallback yields schemeID EM.
    /// </summary>
    private static XElement CreateElectronicAddress(
        ElectronicAddress address)
    {
        return new XElement(
            Ram + "URIUniversalCommunication",

            new XElement(
                Ram + "URIID",

                new XAttribute(
                    "schemeID",
                    address.SchemeId
                ),

                address.Value
            )
        );
    }

    /// <summary>
    /// Shared by seller and buyer; the scheme argument separates a VAT ID (VA) from a tax number
    /// (FC) in the schemeID attribute.
    /// </summary>
    private static XElement CreateTaxRegistration(
        string value,
        string scheme)
    {
        return new XElement(
            Ram + "SpecifiedTaxRegistration",

            new XElement(
                Ram + "ID",

                new XAttribute(
                    "schemeID",
                    scheme
                ),

                value
            )
        );
    }

    /// <summary>
    /// Writes the ship-to party in one of three forms: the full delivery address when present, a
    /// postal address holding only CountryID when only DeliveryCountryCode is set, or nothing. The
    /// full address wins, so DeliveryCountryCode is not written separately when both exist;
    /// ValidateForExport requires the two to agree.
    /// </summary>
    private static XElement CreateHeaderTradeDelivery(
        ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        XElement delivery =
            new(
                Ram + "ApplicableHeaderTradeDelivery"
            );

        if (invoice.DeliveryAddress is { } deliveryAddress)
        {
            delivery.Add(
                new XElement(
                    Ram + "ShipToTradeParty",
                    CreatePostalAddress(
                        deliveryAddress
                    )
                )
            );
        }
        else if (!string.IsNullOrWhiteSpace(
                     invoice.DeliveryCountryCode
                 ))
        {
            delivery.Add(
                new XElement(
                    Ram + "ShipToTradeParty",
                    new XElement(
                        Ram + "PostalTradeAddress",
                        new XElement(
                            Ram + "CountryID",
                            invoice.DeliveryCountryCode
                        )
                    )
                )
            );
        }

        // An ActualDeliverySupplyChainEvent follows only when SupplyDate has a value.
        if (invoice.SupplyDate.HasValue)
        {
            delivery.Add(
                new XElement(
                    Ram + "ActualDeliverySupplyChainEvent",
                    CreateDateTime(
                        Ram + "OccurrenceDateTime",
                        invoice.SupplyDate.Value
                    )
                )
            );
        }
        // The delivery element is always returned, and is empty when no address, country or supply
        // date is known.
        return delivery;
    }

    /// <summary>
    /// Builds the settlement block and derives the header totals. Line net amounts and tax group
    /// amounts are each summed and rounded to cents, then combined. For example, lines of 100.00
    /// and 50.00 with tax groups of 19.00 and 3.50 give LineTotal 150.00, TaxTotal 22.50 and
    /// GrandTotal 172.50, and a prepayment of 50.00 leaves DuePayable 122.50.
    /// </summary>
    private static XElement CreateHeaderTradeSettlement(
        ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        // ToList enumerates CreateTaxGroups once, so GetVatBreakdown is not run again between the
        // tax sum and the per-group tax elements. Any NotSupportedException for the tax type is
        // raised here when the breakdown has at least one group.
        IReadOnlyList<TaxGroup> taxGroups =
            CreateTaxGroups(
                invoice
            )
            .ToList();

        decimal totalTax =
            MoneyRound(
                taxGroups.Sum(
                    x => x.TaxAmount
                )
            );

        decimal lineTotal =
            MoneyRound(
                invoice.Lines.Sum(
                    x => x.NetAmount
                )
            );

        // The grand total is recomputed from the rounded parts rather than read from the model.
        decimal grandTotal =
            MoneyRound(
                lineTotal + totalTax
            );

        decimal prepaidAmount =
            MoneyRound(
                invoice.PrepaymentTotal
            );

        // A prepayment larger than the grand total gives a negative due amount, which is written
        // as is.
        decimal duePayableAmount =
            MoneyRound(
                grandTotal - prepaidAmount
            );

        XElement settlement =
            new(
                Ram + "ApplicableHeaderTradeSettlement",

                new XElement(
                    Ram + "InvoiceCurrencyCode",
                    invoice.CurrencyCode
                )
            );

        // AddFirst places PaymentReference ahead of the InvoiceCurrencyCode already added by the
        // constructor; Add would put it after.
        if (!string.IsNullOrWhiteSpace(
                invoice.PaymentReference
            ))
        {
            settlement.AddFirst(
                new XElement(
                    Ram + "PaymentReference",
                    invoice.PaymentReference
                )
            );
        }

        // The payment means block depends on the IBAN alone. Only spaces are stripped, so "AB12
        // 3456" becomes "AB123456", while other whitespace such as tabs stays.
        if (!string.IsNullOrWhiteSpace(
                invoice.Iban
            ))
        {
            settlement.Add(
                new XElement(
                    Ram + "SpecifiedTradeSettlementPaymentMeans",

                    new XElement(
                        Ram + "TypeCode",
                        "58"
                    ),

                    new XElement(
                        Ram + "PayeePartyCreditorFinancialAccount",

                        new XElement(
                            Ram + "IBANID",
                            invoice.Iban.Replace(
                                " ",
                                string.Empty
                            )
                        )
                    )
                )
            );
        }

        // One ApplicableTradeTax per breakdown group, in the order GetVatBreakdown returned them.
        foreach (TaxGroup group in
                 taxGroups)
        {
            settlement.Add(
                CreateTradeTax(
                    invoice,
                    group
                )
            );
        }

        // The billing period is written only when both ends are known; a start or end date on its
        // own is dropped.
        if (invoice.SupplyPeriodFrom.HasValue &&
            invoice.SupplyPeriodTo.HasValue)
        {
            settlement.Add(
                new XElement(
                    Ram + "BillingSpecifiedPeriod",

                    CreateDateTime(
                        Ram + "StartDateTime",
                        invoice.SupplyPeriodFrom.Value
                    ),

                    CreateDateTime(
                        Ram + "EndDateTime",
                        invoice.SupplyPeriodTo.Value
                    )
                )
            );
        }

        // Payment terms appear when either a text or a due date exists, with the description
        // placed before the due date.
        if (
            invoice.DueDate.HasValue ||
            !string.IsNullOrWhiteSpace(
                invoice.PaymentTermsText
            )
        )
        {
            XElement terms =
                new(
                    Ram + "SpecifiedTradePaymentTerms"
                );

            if (!string.IsNullOrWhiteSpace(
                    invoice.PaymentTermsText
                ))
            {
                terms.Add(
                    new XElement(
                        Ram + "Description",
                        invoice.PaymentTermsText
                    )
                );
            }

            if (invoice.DueDate.HasValue)
            {
                terms.Add(
                    CreateDateTime(
                        Ram + "DueDateDateTime",
                        invoice.DueDate.Value
                    )
                );
            }

            settlement.Add(
                terms
            );
        }

        // TaxBasisTotalAmount equals LineTotalAmount because this method writes no document-level
        // allowances or charges. Only TaxTotalAmount carries the currencyID attribute.
        XElement monetarySummation =
            new(
                Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",

                new XElement(
                    Ram + "LineTotalAmount",
                    Money(lineTotal)
                ),

                new XElement(
                    Ram + "TaxBasisTotalAmount",
                    Money(lineTotal)
                ),

                new XElement(
                    Ram + "TaxTotalAmount",

                    new XAttribute(
                        "currencyID",
                        invoice.CurrencyCode
                    ),

                    Money(totalTax)
                ),

                new XElement(
                    Ram + "GrandTotalAmount",
                    Money(grandTotal)
                )
            );

        // TotalPrepaidAmount is omitted when the rounded prepayment is zero, while
        // DuePayableAmount is always written.
        if (prepaidAmount != 0m)
        {
            monetarySummation.Add(
                new XElement(
                    Ram + "TotalPrepaidAmount",
                    Money(
                        prepaidAmount
                    )
                )
            );
        }

        monetarySummation.Add(
            new XElement(
                Ram + "DuePayableAmount",
                Money(
                    duePayableAmount
                )
            )
        );

        settlement.Add(
            monetarySummation
        );

        return settlement;
    }

    /// <summary>
    /// Lazily maps each VAT breakdown entry to a TaxGroup, taking rate, net and VAT amounts from
    /// the breakdown but the category from the invoice's tax type, so all groups of one invoice
    /// share a category. Nothing runs until the result is enumerated.
    /// </summary>
    private static IEnumerable<TaxGroup>
        CreateTaxGroups(
            ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        foreach (var group in
                 invoice.GetVatBreakdown())
        {
            yield return new TaxGroup(
                Category:
                    GetTaxCategory(
                        invoice
                    ),

                Rate:
                    group.VatRate,

                BasisAmount:
                    group.NetAmount,

                TaxAmount:
                    group.VatAmount
            );
        }
    }

    /// <summary>
    /// Writes one header tax entry in this order: CalculatedAmount, TypeCode, optional
    /// ExemptionReason, BasisAmount, CategoryCode and rate. Amounts pass through Money and are
    /// rounded to cents here, while the rate keeps its precision through Number.
    /// </summary>
    private static XElement CreateTradeTax(
        ElectronicInvoice.Models.ElectronicInvoice invoice,
        TaxGroup group)
    {
        XElement tax =
            new(
                Ram + "ApplicableTradeTax",

                new XElement(
                    Ram + "CalculatedAmount",
                    Money(
                        group.TaxAmount
                    )
                ),

                new XElement(
                    Ram + "TypeCode",
                    "VAT"
                )
            );

        string? exemptionReason =
            GetTaxExemptionReason(
                invoice
            );

        // An exemption reason is added only for categories other than S, and only when one is
        // available; a small-business or tax-exempt invoice with a blank reason gets no
        // ExemptionReason.
        if (!string.IsNullOrWhiteSpace(
                exemptionReason
            ) &&
            group.Category != "S")
        {
            tax.Add(
                new XElement(
                    Ram + "ExemptionReason",
                    exemptionReason
                )
            );
        }

        tax.Add(
            new XElement(
                Ram + "BasisAmount",
                Money(
                    group.BasisAmount
                )
            ),

            new XElement(
                Ram + "CategoryCode",
                group.Category
            ),

            new XElement(
                Ram + "RateApplicablePercent",
                Number(
                    group.Rate
                )
            )
        );
        return tax;
    }

    /// <summary>
    /// Maps the invoice-level tax type to its VAT category code; small business and tax exempt
    /// share E. Any other value throws NotSupportedException, which can surface from
    /// CreateInvoiceLine or CreateTaxGroups while Create is building the document.
    /// </summary>
    private static string GetTaxCategory(
        ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        return
            invoice.TaxType switch
            {
                InvoiceTaxType.Standard => "S",
                InvoiceTaxType.SmallBusiness => "E",
                InvoiceTaxType.TaxExempt => "E",
                InvoiceTaxType.ReverseCharge => "AE",
                InvoiceTaxType.IntraCommunitySupply => "K",
                _ =>
                    throw new NotSupportedException(
                        $"Umsatzsteuerart {invoice.TaxType} wird nicht unterstützt."
                    )
            };
    }

    /// <summary>
    /// Returns the exemption text for a tax type. Reverse charge and intra-community supply use
    /// fixed German texts, small business and tax exempt take the invoice's own reason fields, and
    /// standard or any other type gives null.
    /// </summary>
    private static string? GetTaxExemptionReason(
        ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        return
            invoice.TaxType switch
            {
                InvoiceTaxType.SmallBusiness =>
                    invoice.SmallBusinessExemptionReason,

                InvoiceTaxType.ReverseCharge =>
                    "Steuerschuldnerschaft des Leistungsempfängers",

                InvoiceTaxType.IntraCommunitySupply =>
                    "Steuerfreie innergemeinschaftliche Lieferung.",

                InvoiceTaxType.TaxExempt =>
                    invoice.TaxExemptionReason,

                _ => null
            };
    }

    /// <summary>
    /// Prefers the party's explicit electronic address when its Value is non-empty; a
    /// whitespace-only Value still counts as present here, and ValidateForExport reports it.
    /// Otherwise an address is built from Email with scheme EM, and null is returned when Email is
    /// blank too. The XRechnung checks and both party writers use this same rule, so what passes
    /// validation matches what is written.
    /// </summary>
    private static ElectronicAddress?
        GetElectronicAddress(
            InvoiceParty party)
    {
        if (
            !string.IsNullOrEmpty(
                party.ElectronicAddress?.Value
            )
        )
        {
            return party.ElectronicAddress;
        }

        if (
            string.IsNullOrWhiteSpace(
                party.Email
            )
        )
        {
            return null;
        }

        return new ElectronicAddress
        {
            Value = party.Email,
            SchemeId = "EM"
        };
    }


    /// <summary>
    /// Joins legal form, register court and managing directors with "; ": legal form "GmbH", court
    /// "X" and directors A and B give "GmbH; Registergericht: X; Geschäftsführung: A, B". Returns
    /// null when all three are empty, so CreateSeller writes no Description. Director entries are
    /// joined as given, without trimming.
    /// </summary>
    private static string? BuildSellerDescription(
    InvoiceParty seller)
{
    List<string> parts =
        [];

    if (!string.IsNullOrWhiteSpace(
            seller.LegalForm
        ))
    {
        parts.Add(
            seller.LegalForm
        );
    }

    if (!string.IsNullOrWhiteSpace(
            seller.RegisterCourt
        ))
    {
        parts.Add(
            $"Registergericht: {seller.RegisterCourt}"
        );
    }

    if (seller.ManagingDirectors.Count > 0)
    {
        parts.Add(
            "Geschäftsführung: " +
            string.Join(
                ", ",
                seller.ManagingDirectors
            )
        );
    }

    return parts.Count == 0
        ? null
        : string.Join(
            "; ",
            parts
        );
}
    /// <summary>
    /// Wraps a date in the given container as a DateTimeString of eight digits (year, month, day,
    /// no separators) with a fixed format attribute. The invariant culture keeps the calendar and
    /// digits independent of the thread's culture.
    /// </summary>
    private static XElement CreateDateTime(
        XName containerName,
        DateOnly date)
    {
        return new XElement(
            containerName,

            new XElement(
                Udt + "DateTimeString",

                new XAttribute(
                    "format",
                    "102"
                ),

                date.ToString(
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture
                )
            )
        );
    }

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero, so 2.345 becomes 2.35 and -2.345
    /// becomes -2.35; Math.Round's default banker's rounding would give 2.34.
    /// </summary>
    private static decimal MoneyRound(
        decimal value)
    {
        return Math.Round(
            value,
            2,
            MidpointRounding.AwayFromZero
        );
    }

    /// <summary>
    /// Rounds and always shows exactly two decimals with a dot and no thousands separator: 7
    /// becomes "7.00" and 1234.5 becomes "1234.50".
    /// </summary>
    private static string Money(
        decimal value)
    {
        return MoneyRound(value)
            .ToString(
                "0.00",
                CultureInfo.InvariantCulture
            );
    }

    /// <summary>
    /// Unit prices are not rounded: at least two decimals are shown and further significant digits
    /// are kept, so 12.5 gives "12.50" and 0.12345 gives "0.12345".
    /// </summary>
    private static string Price(
        decimal value)
    {
        return value.ToString(
            "0.00##########################",
            CultureInfo.InvariantCulture
        );
    }

    /// <summary>
    /// Quantities and rates without padding: trailing zeros and a bare decimal point are dropped,
    /// so 19.00 gives "19", 7.50 gives "7.5" and 0 gives "0".
    /// </summary>
    private static string Number(
        decimal value)
    {
        return value.ToString(
            "0.############################",
            CultureInfo.InvariantCulture
        );
    }

    /// <summary>
    /// One VAT breakdown entry as used by the settlement writer; Category holds the code from
    /// GetTaxCategory.
    /// </summary>
    private sealed record TaxGroup(
        string Category,
        decimal Rate,
        decimal BasisAmount,
        decimal TaxAmount);

    /// <summary>
    /// StringWriter reports UTF-16 as its encoding; overriding Encoding makes the XML declaration
    /// written through it say utf-8. The text itself is still a .NET string, and only ToBytes turns
    /// it into bytes.
    /// </summary>
    private sealed class Utf8StringWriter
        : StringWriter
    {
        public override Encoding Encoding =>
            Encoding.UTF8;
    }
}
