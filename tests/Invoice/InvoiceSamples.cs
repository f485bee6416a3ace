/*
 * Shared fixtures for the invoice tests. They provide the two CII namespaces used to query
 * exported XML and a fully populated sample invoice, built fresh on each call so that tests may
 * change it freely. They also provide a helper that runs an external tool and returns its standard
 * output, failing the test when the tool fails.
 */
using System.Diagnostics;
using System.Xml.Linq;
using ElectronicInvoice.Models;

namespace Tests.Invoice;

static class InvoiceSamples
{
    /// <summary>
    /// Root namespace of the CII document; Ram holds the business elements the tests query.
    /// </summary>
    public static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    public static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

    /// <summary>Standard rate, 19 % and 7 %, one discounted line; complete for both formats.</summary>
    public static ElectronicInvoice.Models.ElectronicInvoice Standard() => new()
    {
        InvoiceNumber = "RE-4711",
        IssueDate = new DateOnly(2026, 3, 2),
        SupplyDate = new DateOnly(2026, 2, 27),
        DueDate = new DateOnly(2026, 3, 16),
        BuyerReference = "991-12345-67",
        Iban = "DE02 1203 0000 0000 2020 51",
        Seller = new InvoiceParty
        {
            Name = "Muster GmbH", Address = new PostalAddress { Street = "Hauptstraße 1", PostalCode = "10115", City = "Berlin", CountryCode = "DE" },
            VatId = "DE123456789", ContactName = "Max Beispiel", Phone = "+49 30 123", Email = "rechnung@muster.example"
        },
        Buyer = new InvoiceParty
        {
            Name = "Kunde AG", Address = new PostalAddress { Street = "Am Markt 5", PostalCode = "50667", City = "Köln", CountryCode = "DE" },
            ElectronicAddress = new ElectronicAddress { Value = "0204:991-12345-67", SchemeId = "0204" }
        },
        Lines =
        [
            new InvoiceLine { Description = "Wartung", Quantity = 3, Unit = "Stunde", UnitCode = "HUR", UnitNetPrice = 80.05m, VatRate = 19m, DiscountNet = 10.10m, DiscountDescription = "Treuerabatt" },
            new InvoiceLine { Description = "Handbuch", Quantity = 1, Unit = "Stück", UnitCode = "H87", UnitNetPrice = 1.50m, VatRate = 7m },
            new InvoiceLine { Description = "Lizenz", Quantity = 2, Unit = "Stück", UnitCode = "H87", UnitNetPrice = 0.275m, VatRate = 19m }
        ]
    };

    /// <summary>
    /// Each argument goes through ArgumentList, so it reaches the tool as one argument without
    /// shell quoting. Standard output is read to the end before waiting, so a large output cannot
    /// fill the pipe and stall the child. A nonzero exit code fails the test with the tool's
    /// standard error as the message; the tool must be on the PATH.
    /// </summary>
    public static string Run(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, tool + ": " + process.StandardError.ReadToEnd());
        return output;
    }
}
