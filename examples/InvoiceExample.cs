/*
 * Builds one invoice in memory and passes the same object to three exporters: two XML profiles and
 * one PDF. Each exporter writes its own file into the folder given as the first argument. The
 * folder is created before any export, so every exporter gets an existing directory. The last line
 * prints the invoice's net, gross and due totals with its currency code and the folder's full
 * path.
 */
using ElectronicInvoice.Export;
using ElectronicInvoice.Models;

/// <summary>Writes a sample invoice as ZUGFeRD and XRechnung XML and as Factur-X PDF into a folder.</summary>
static class InvoiceExample
{
    public static int Run(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("Usage: dotnet run --project examples -- invoice <folder>");
            return 1;
        }
        // CreateDirectory does nothing when the folder already exists, so reruns into the same
        // folder work.
        Directory.CreateDirectory(args[0]);
        var invoice = Sample();
        ElectronicInvoiceXmlExporter.Save(invoice, ElectronicInvoiceFormat.ZugferdEn16931, Path.Combine(args[0], "zugferd.xml"));
        ElectronicInvoiceXmlExporter.Save(invoice, ElectronicInvoiceFormat.XRechnung30, Path.Combine(args[0], "xrechnung.xml"));
        // The PDF exporter takes an options object and an explicit overwrite flag, passed as true
        // here.
        ZugferdPdfExporter.Save(invoice, Path.Combine(args[0], "rechnung.pdf"), new ZugferdPdfOptions(), overwrite: true);
        // The N2 format shows two decimals with the current culture's separators.
        Console.WriteLine($"{invoice.InvoiceNumber}: netto {invoice.NetTotal:N2}, brutto {invoice.GrossTotal:N2}, offen {invoice.AmountDue:N2} {invoice.CurrencyCode} -> {Path.GetFullPath(args[0])}");
        return 0;
    }

    /// <summary>
    /// The lines use two VAT rates. At 19 %: 1 × 850 = 850, and 6 × 95 = 570 with a 57 discount,
    /// which is the 10 % its description names. At 7 %: 2 × 39.90 = 79.80.
    /// </summary>
    static ElectronicInvoice.Models.ElectronicInvoice Sample() => new()
    {
        InvoiceNumber = "RE-2026-0042",
        IssueDate = new DateOnly(2026, 12, 1),
        SupplyDate = new DateOnly(2026, 11, 28),
        DueDate = new DateOnly(2026, 12, 15),
        BuyerReference = "04011000-12345-34",
        CustomerNumber = "K-1001",
        OrderNumber = "B-778",
        Iban = "DE02 1203 0000 0000 2020 51",
        PaymentReference = "RE-2026-0042",
        PaymentTermsText = "Zahlbar innerhalb von 14 Tagen ohne Abzug.",
        Seller = new InvoiceParty
        {
            Name = "Muster Software GmbH",
            Address = new PostalAddress { Street = "Hauptstraße 1", PostalCode = "10115", City = "Berlin", CountryCode = "DE" },
            VatId = "DE123456789", TaxNumber = "30/123/45678", LegalForm = "GmbH", RegisterCourt = "Amtsgericht Charlottenburg", RegisterNumber = "HRB 12345",
            ManagingDirectors = ["Erika Mustermann"], ContactName = "Max Beispiel", Phone = "+49 30 1234567", Email = "rechnung@muster-software.example"
        },
        Buyer = new InvoiceParty
        {
            Name = "Stadtwerke Beispielstadt",
            Address = new PostalAddress { Street = "Am Markt 5", PostalCode = "50667", City = "Köln", CountryCode = "DE" },
            Email = "eingang@stadtwerke.example"
        },
        Lines =
        [
            new InvoiceLine { Description = "Softwarewartung November", Quantity = 1, Unit = "Monat", UnitCode = "MON", UnitNetPrice = 850m, VatRate = 19m },
            new InvoiceLine { Description = "Schulung vor Ort", Quantity = 6, Unit = "Stunde", UnitCode = "HUR", UnitNetPrice = 95m, VatRate = 19m, DiscountNet = 57m, DiscountDescription = "Treuerabatt 10 %" },
            new InvoiceLine { Description = "Fachbuch Elektronische Rechnung", Quantity = 2, Unit = "Stück", UnitCode = "H87", UnitNetPrice = 39.90m, VatRate = 7m }
        ]
    };
}
