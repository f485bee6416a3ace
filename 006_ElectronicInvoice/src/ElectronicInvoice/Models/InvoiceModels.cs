/*
 * Holds one invoice's parties, addresses and lines, and derives every sum from the lines each time
 * it is read. Line net amounts feed a per-rate VAT breakdown, which feeds the gross total and then
 * the amount due, rounding to cents at each step. The tax type decides whether line VAT rates
 * count and which legal note applies. Validate reports every missing required field rather than
 * stopping at the first.
 */
namespace ElectronicInvoice.Models;

public enum InvoiceTaxType
{
    Standard,
    TaxExempt,
    SmallBusiness,
    ReverseCharge,
    IntraCommunitySupply
}

public sealed class ElectronicAddress
{
    public string Value { get; set; }
    public string SchemeId { get; set; }
}

public sealed class PostalAddress
{
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? CountrySubdivision { get; set; }
    public string? CountryCode { get; set; }
}

public sealed class InvoiceParty
{
    public string Name { get; set; }
    public PostalAddress Address { get; set; } = new();
    public string? VatId { get; set; }
    public string? TaxNumber { get; set; }
    public string? LegalForm { get; set; }
    public string? RegisterCourt { get; set; }
    public string? RegisterNumber { get; set; }
    public List<string> ManagingDirectors { get; set; } = [];
    public string? ContactName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public ElectronicAddress? ElectronicAddress { get; set; }
}

public sealed class InvoiceLine
{
    public int Position { get; set; }
    public string Description { get; set; }
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    public string UnitCode { get; set; }
    public decimal UnitNetPrice { get; set; }
    /// <summary>
    /// A percentage, so 19 means 19 %, because the breakdown divides by 100; the value is ignored
    /// unless the invoice's tax type is Standard.
    /// </summary>
    public decimal VatRate { get; set; }
    /// <summary>
    /// An absolute net amount taken off before rounding: 3 × 9.99 − 2.00 = 27.97.
    /// </summary>
    public decimal DiscountNet { get; set; }
    public string? DiscountDescription { get; set; }

    /// <summary>Menge mal Einzelpreis abzüglich Rabatt, kaufmännisch auf Cent gerundet.</summary>
    public decimal NetAmount => ElectronicInvoice.Round(Quantity * UnitNetPrice - DiscountNet);
}

/// <summary>
/// One entry per distinct effective rate, with the VAT computed from the group's rounded net.
/// </summary>
public sealed record VatBreakdown(decimal VatRate, decimal NetAmount, decimal VatAmount);

public sealed class ElectronicInvoice
{
    public string InvoiceNumber { get; set; }
    public DateOnly IssueDate { get; set; }
    public DateOnly? SupplyDate { get; set; }
    public DateOnly? SupplyPeriodFrom { get; set; }
    public DateOnly? SupplyPeriodTo { get; set; }
    public DateOnly? DueDate { get; set; }
    public InvoiceParty Seller { get; set; } = new();
    public InvoiceParty Buyer { get; set; } = new();
    public List<InvoiceLine> Lines { get; set; } = [];
    public InvoiceTaxType TaxType { get; set; }
    public string CurrencyCode { get; set; } = "EUR";
    public PostalAddress? DeliveryAddress { get; set; }
    public string? DeliveryCountryCode { get; set; }
    public string? CustomerNumber { get; set; }
    public string? OrderNumber { get; set; }
    public string? BuyerReference { get; set; }
    public string? BusinessProcessId { get; set; }
    public string? Iban { get; set; }
    public string? PaymentReference { get; set; }
    public string? PaymentTermsText { get; set; }
    /// <summary>
    /// Subtracted from the gross total to give the amount due; zero leaves both equal.
    /// </summary>
    public decimal PrepaymentTotal { get; set; }
    public List<string> Notes { get; set; } = [];
    public bool IsSelfBilling { get; set; }
    /// <summary>
    /// Returned as the legal note for SmallBusiness; setting it to null or blank suppresses the
    /// note.
    /// </summary>
    public string? SmallBusinessExemptionReason { get; set; } = "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.";
    public string? TaxExemptionReason { get; set; }

    public decimal NetTotal => Round(Lines.Sum(l => l.NetAmount));
    /// <summary>
    /// VAT is taken per rate group, not per line: three lines of 0.03 at 19 % give 0.09 × 0.19 =
    /// 0.0171, rounded to 0.02, where rounding per line would give 0.03. The breakdown is rebuilt
    /// on every read.
    /// </summary>
    public decimal GrossTotal => Round(NetTotal + GetVatBreakdown().Sum(b => b.VatAmount));
    public decimal AmountDue => Round(GrossTotal - PrepaymentTotal);

    /// <summary>
    /// Commercial rounding: 2.345 becomes 2.35 and −2.345 becomes −2.35, whereas Math.Round's
    /// default would give 2.34.
    /// </summary>
    internal static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Nettobetrag und Umsatzsteuer je Steuersatz; außerhalb der Kategorie Standard ein Satz von 0 %.</summary>
    public IReadOnlyList<VatBreakdown> GetVatBreakdown()
        => Lines.GroupBy(l => TaxType == InvoiceTaxType.Standard ? l.VatRate : 0m)
                .OrderByDescending(g => g.Key)
                .Select(g => { var net = Round(g.Sum(l => l.NetAmount)); return new VatBreakdown(g.Key, net, Round(net * g.Key / 100m)); })
                .ToList();

    /// <summary>Der Hinweis, den die Umsatzsteuerart auf der Rechnung verlangt.</summary>
    public IEnumerable<string> GetLegalNotes()
    {
        // Standard falls to the default arm and yields no note.
        var note = TaxType switch
        {
            InvoiceTaxType.SmallBusiness => SmallBusinessExemptionReason,
            InvoiceTaxType.TaxExempt => TaxExemptionReason,
            InvoiceTaxType.ReverseCharge => "Steuerschuldnerschaft des Leistungsempfängers (§ 13b UStG).",
            InvoiceTaxType.IntraCommunitySupply => "Steuerfreie innergemeinschaftliche Lieferung (§ 4 Nr. 1 Buchst. b, § 6a UStG).",
            _ => null
        };
        // A blank reason, for instance an unset TaxExemptionReason, yields an empty sequence
        // rather than an empty string.
        if (!string.IsNullOrWhiteSpace(note)) yield return note;
    }

    /// <summary>Was beide Formate verlangen: Nummer, Daten, Verkäufer und Käufer mit Name und Anschrift, Positionen.</summary>
    public IEnumerable<string> Validate()
    {
        // Runs lazily as an iterator: nothing is checked until the result is enumerated, and every
        // failed check adds its own message.
        if (string.IsNullOrWhiteSpace(InvoiceNumber)) yield return "Rechnungsnummer fehlt.";
        if (IssueDate == default) yield return "Rechnungsdatum fehlt.";
        // Either both period bounds or neither; with both null the comparison is false, so an
        // absent period passes.
        if (SupplyPeriodFrom.HasValue != SupplyPeriodTo.HasValue || SupplyPeriodFrom > SupplyPeriodTo)
            yield return "Leistungszeitraum: Beginn und Ende angeben, der Beginn liegt nicht nach dem Ende.";
        foreach (var (label, party) in new[] { ("Verkäufer", Seller), ("Käufer", Buyer) })
        {
            if (string.IsNullOrWhiteSpace(party?.Name)) yield return label + ": Name fehlt.";
            if (string.IsNullOrWhiteSpace(party?.Address?.City)) yield return label + ": Ort fehlt.";
            // Only the length is checked, so any two characters pass.
            if (party?.Address?.CountryCode is not { Length: 2 }) yield return label + ": Ländercode (ISO-3166-1 Alpha-2) fehlt.";
        }
        if (Lines.Count == 0) yield return "Die Rechnung enthält keine Position.";
        foreach (var line in Lines)
        {
            // A position of zero or less falls back to the 1-based list index; IndexOf finds the
            // first occurrence, so a line object listed twice reports the same index.
            var label = "Position " + (line.Position > 0 ? line.Position : Lines.IndexOf(line) + 1);
            if (string.IsNullOrWhiteSpace(line.Description)) yield return label + ": Bezeichnung fehlt.";
            if (string.IsNullOrWhiteSpace(line.UnitCode)) yield return label + ": Einheitencode fehlt.";
            // Only exactly zero is rejected; negative quantities pass.
            if (line.Quantity == 0m) yield return label + ": Menge fehlt.";
        }
    }
}
