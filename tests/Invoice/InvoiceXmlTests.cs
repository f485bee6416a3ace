/*
 * Checks the CII XML export for the sample invoice, covering the totals and tax groups first. It
 * checks the context and routing elements that XRechnung 3.0 adds over ZUGFeRD EN 16931, and the
 * single zero-rate group each exempt tax type produces. It checks the German validation messages,
 * in their exact order, from the model's Validate and the exporter's ValidateForExport. Values
 * collects the text of every matching Ram element anywhere in the document, so header and line
 * elements sharing a name land in one array in document order. The last test checks that Save
 * writes what Create builds.
 */
using System.Xml.Linq;
using ElectronicInvoice.Export;
using ElectronicInvoice.Models;
using static Tests.Invoice.InvoiceSamples;

namespace Tests.Invoice;

public class InvoiceXmlTests
{
    /// <summary>
    /// Returns the texts in document order; an absent element gives an empty array.
    /// </summary>
    static string[] Values(XContainer x, string name) => x.Descendants(Ram + name).Select(e => e.Value).ToArray();

    [Fact]
    public void StandardInvoice_TaxGroupsAndTotalsRoundHalfAwayFromZero_XRechnungAddsReferenceAndProcess()
    {
        var invoice = Standard();
        // A prepayment of 50 makes the due amount differ from the gross total.
        invoice.PrepaymentTotal = 50m;
        var zugferd = XDocument.Parse(ElectronicInvoiceXmlExporter.ToXml(invoice, ElectronicInvoiceFormat.ZugferdEn16931));

        Assert.Equal(Rsm + "CrossIndustryInvoice", zugferd.Root!.Name);
        Assert.Equal("urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100", zugferd.Root.GetNamespaceOfPrefix("udt")?.NamespaceName);
        Assert.Equal("urn:cen.eu:en16931:2017", zugferd.Descendants(Ram + "GuidelineSpecifiedDocumentContextParameter").Single().Value);
        Assert.Empty(zugferd.Descendants(Ram + "BusinessProcessSpecifiedDocumentContextParameter"));
        Assert.Equal(["S", "S", "S"], zugferd.Descendants(Ram + "SpecifiedLineTradeSettlement").Select(s => s.Descendants(Ram + "CategoryCode").Single().Value));
        // Three line totals, then the header sum, which shares the element name: 3 × 80.05 − 10.10
        // = 230.05, 1 × 1.50 = 1.50, 2 × 0.275 = 0.55, together 232.10.
        Assert.Equal(["230.05", "1.50", "0.55", "232.10"], Values(zugferd, "LineTotalAmount"));
        Assert.Equal("10.10", Values(zugferd, "ActualAmount").Single());
        var groups = zugferd.Descendants(Ram + "ApplicableHeaderTradeSettlement").Elements(Ram + "ApplicableTradeTax")
            .Select(t => (t.Element(Ram + "RateApplicablePercent")!.Value, t.Element(Ram + "BasisAmount")!.Value, t.Element(Ram + "CalculatedAmount")!.Value));
        // The 19 % group has basis 230.05 + 0.55 = 230.60 and tax 43.814, rounded to 43.81. The 7
        // % group's tax of 0.105 rounds half away from zero to 0.11, where banker's rounding would
        // give 0.10. Groups come 19 before 7.
        Assert.Equal([("19", "230.60", "43.81"), ("7", "1.50", "0.11")], groups);
        // 43.81 + 0.11 = 43.92 tax; 232.10 + 43.92 = 276.02 gross; minus 50.00 prepaid leaves
        // 226.02 due.
        Assert.Equal(["43.92"], Values(zugferd, "TaxTotalAmount"));
        Assert.Equal(["276.02"], Values(zugferd, "GrandTotalAmount"));
        Assert.Equal(["50.00"], Values(zugferd, "TotalPrepaidAmount"));
        Assert.Equal(["226.02"], Values(zugferd, "DuePayableAmount"));
        // The model's own computed totals must agree with the exported ones.
        Assert.Equal((232.10m, 276.02m, 226.02m), (invoice.NetTotal, invoice.GrossTotal, invoice.AmountDue));

        var xrechnung = ElectronicInvoiceXmlExporter.Create(invoice, ElectronicInvoiceFormat.XRechnung30);
        Assert.Equal("urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", xrechnung.Descendants(Ram + "GuidelineSpecifiedDocumentContextParameter").Single().Value);
        Assert.Equal("urn:fdc:peppol.eu:2017:poacc:billing:01:1.0", xrechnung.Descendants(Ram + "BusinessProcessSpecifiedDocumentContextParameter").Single().Value);
        Assert.Equal(["991-12345-67"], Values(xrechnung, "BuyerReference"));
        // The seller's e-mail comes first, then the buyer's electronic address, both as
        // URIUniversalCommunication.
        Assert.Equal(["rechnung@muster.example", "0204:991-12345-67"], xrechnung.Descendants(Ram + "URIUniversalCommunication").Select(e => e.Value));
    }

    [Theory]
    [InlineData(InvoiceTaxType.SmallBusiness, "E", "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.")]
    [InlineData(InvoiceTaxType.ReverseCharge, "AE", "Steuerschuldnerschaft des Leistungsempfängers")]
    [InlineData(InvoiceTaxType.IntraCommunitySupply, "K", "Steuerfreie innergemeinschaftliche Lieferung.")]
    public void ExemptTaxTypes_OneZeroRateGroupWithCategoryReasonAndNote(InvoiceTaxType type, string category, string reason)
    {
        var invoice = Standard();
        invoice.TaxType = type;
        var xml = ElectronicInvoiceXmlExporter.Create(invoice, ElectronicInvoiceFormat.ZugferdEn16931);

        var tax = xml.Descendants(Ram + "ApplicableHeaderTradeSettlement").Elements(Ram + "ApplicableTradeTax").Single();
        // The one exempt group takes the full net 232.10 as basis with tax 0.00, plus the category
        // code and exemption reason of the tax type.
        Assert.Equal((category, "0", "232.10", "0.00", reason), (tax.Element(Ram + "CategoryCode")!.Value, tax.Element(Ram + "RateApplicablePercent")!.Value,
            tax.Element(Ram + "BasisAmount")!.Value, tax.Element(Ram + "CalculatedAmount")!.Value, tax.Element(Ram + "ExemptionReason")!.Value));
        Assert.All(xml.Descendants(Ram + "SpecifiedLineTradeSettlement"), s => Assert.Equal("0", s.Descendants(Ram + "RateApplicablePercent").Single().Value));
        // The model's single legal note appears exactly once, as the document's note.
        Assert.Equal(invoice.GetLegalNotes().Single(), xml.Descendants(Ram + "IncludedNote").Single().Value);
        // With no tax, the grand total equals the net total.
        Assert.Equal(["232.10"], Values(xml, "GrandTotalAmount"));
    }

    [Fact]
    public void Validation_ModelRulesAndFormatRules()
    {
        // Only price and rate are set on the line. The expected list shows the fixed order of
        // checks: invoice header, seller, buyer, then each line numbered from 1.
        var empty = new ElectronicInvoice.Models.ElectronicInvoice { Lines = [new InvoiceLine { UnitNetPrice = 5m, VatRate = 19m }] };
        Assert.Equal(["Rechnungsnummer fehlt.", "Rechnungsdatum fehlt.", "Verkäufer: Name fehlt.", "Verkäufer: Ort fehlt.", "Verkäufer: Ländercode (ISO-3166-1 Alpha-2) fehlt.",
            "Käufer: Name fehlt.", "Käufer: Ort fehlt.", "Käufer: Ländercode (ISO-3166-1 Alpha-2) fehlt.", "Position 1: Bezeichnung fehlt.", "Position 1: Einheitencode fehlt.", "Position 1: Menge fehlt."],
            empty.Validate());
        Assert.Contains("Die Rechnung enthält keine Position.", new ElectronicInvoice.Models.ElectronicInvoice().Validate());
        Assert.Contains("Leistungszeitraum: Beginn und Ende angeben, der Beginn liegt nicht nach dem Ende.",
            new ElectronicInvoice.Models.ElectronicInvoice { SupplyPeriodFrom = new DateOnly(2026, 2, 1) }.Validate());

        var invoice = Standard();
        // The unmodified sample passes the stricter XRechnung checks, so each message below comes
        // from one of the following changes.
        Assert.Empty(ElectronicInvoiceXmlExporter.ValidateForExport(invoice, ElectronicInvoiceFormat.XRechnung30));
        invoice.IsSelfBilling = true;
        invoice.DueDate = null;
        invoice.CurrencyCode = "USD";
        invoice.Lines[1].VatRate = 0m;
        invoice.DeliveryCountryCode = "AT";
        // Lower-case "de" fails the Alpha-2 check, and the delivery country AT differs from it,
        // giving two separate messages.
        invoice.DeliveryAddress = new PostalAddress { CountryCode = "de" };
        // An electronic address without SchemeId counts as incomplete.
        invoice.Buyer.ElectronicAddress = new ElectronicAddress { Value = "x" };
        string[] both =
        [
            "Steuerrechtliche Gutschriften werden in dieser Exportversion nicht unterstützt.",
            "Bei offenem Betrag sind Zahlungsziel oder Zahlungsbedingungen erforderlich.",
            "Lieferadresse: Straße fehlt.", "Lieferadresse: Ort fehlt.", "Lieferadresse: ISO-3166-1 Alpha-2 erwartet.",
            "Lieferland und Ländercode der Lieferadresse müssen übereinstimmen.",
            "Elektronische Adresse: Wert und EAS-Code sind erforderlich.",
            "Dieser Export unterstützt derzeit ausschließlich EUR (keine separate Steuerwährung).",
            "Bei Umsatzsteuerkategorie Standard muss der Umsatzsteuersatz größer als 0 sein."
        ];
        // These come from rules both formats share, in this order; a VatRate of 0 on a line still
        // in the standard category is refused.
        Assert.Equal(both, ElectronicInvoiceXmlExporter.ValidateForExport(invoice, ElectronicInvoiceFormat.ZugferdEn16931));

        invoice = Standard();
        invoice.DeliveryCountryCode = "DE";
        // A blank BuyerReference counts as missing.
        invoice.BuyerReference = " ";
        // The new seller keeps name and address but has no contact name, phone, e-mail or
        // electronic address.
        invoice.Seller = new InvoiceParty { Name = "Muster GmbH", Address = invoice.Seller.Address };
        invoice.Buyer.ElectronicAddress = null;
        invoice.Iban = null;
        invoice.DueDate = null;
        // With no due date and no IBAN, the ZUGFeRD rules raise only the payment-terms message; a
        // delivery country without an address passes there.
        Assert.Equal(["Bei offenem Betrag sind Zahlungsziel oder Zahlungsbedingungen erforderlich."], ElectronicInvoiceXmlExporter.ValidateForExport(invoice, ElectronicInvoiceFormat.ZugferdEn16931));
        Assert.Equal(
        [
            "Bei offenem Betrag sind Zahlungsziel oder Zahlungsbedingungen erforderlich.",
            "XRechnung: Für ein angegebenes Lieferland ist eine vollständige Lieferadresse erforderlich.",
            "XRechnung: BuyerReference (BT-10), z. B. Leitweg-ID oder Käuferreferenz, fehlt.",
            "XRechnung: elektronische Adresse des Verkäufers (BT-34) fehlt.",
            "XRechnung: elektronische Adresse des Käufers (BT-49) fehlt.",
            "XRechnung: Ansprechpartner/Kontaktstelle des Verkäufers (BT-41) fehlt.",
            "XRechnung: Telefonnummer des Verkäufers (BT-42) fehlt.",
            "XRechnung: Kontakt-E-Mail des Verkäufers (BT-43) fehlt.",
            "XRechnung: Für die im Beispiel verwendete Zahlungsart SEPA-Überweisung fehlt die IBAN.",
            "XRechnung: Zahlungsziel oder Zahlungsbedingungen fehlen."
        ], ElectronicInvoiceXmlExporter.ValidateForExport(invoice, ElectronicInvoiceFormat.XRechnung30));
        // Swaps the lone delivery country for an address lacking its postal code, which XRechnung
        // reports as BT-78.
        invoice.DeliveryCountryCode = null;
        invoice.DeliveryAddress = new PostalAddress { Street = "Werkstr. 2", City = "Bonn", CountryCode = "DE" };
        Assert.Contains("XRechnung: Postleitzahl der Lieferadresse (BT-78) fehlt.", ElectronicInvoiceXmlExporter.ValidateForExport(invoice, ElectronicInvoiceFormat.XRechnung30));
        var error = Assert.Throws<InvalidOperationException>(() => ElectronicInvoiceXmlExporter.ToBytes(invoice, ElectronicInvoiceFormat.XRechnung30));
        // ToBytes validates first and throws with the messages in its text, each one after " - ".
        Assert.Contains(" - XRechnung: BuyerReference (BT-10)", error.Message);
    }

    [Fact]
    public void Save_WritesTheSameDocumentAsCreate()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            ElectronicInvoiceXmlExporter.Save(Standard(), ElectronicInvoiceFormat.XRechnung30, path);
            // Comparing through XDocument.ToString leaves out the XML declaration and the file's
            // whitespace layout, so only the content must match.
            Assert.Equal(ElectronicInvoiceXmlExporter.Create(Standard(), ElectronicInvoiceFormat.XRechnung30).ToString(), XDocument.Load(path).ToString());
        }
        finally { File.Delete(path); }
    }
}
