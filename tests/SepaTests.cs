/*
 * Checks the SEPA direct-debit generator against the pain.008.001.02 namespace. It covers the
 * single-debtor overload and the list overload, and Gregorian date output under a non-Gregorian
 * culture. It covers input checks that throw ArgumentException and record the same message as the
 * last error. It also covers grouping by collection date and sequence type, and writing one file
 * per group. Creditor and Debit build valid inputs, and Debit sets the collection date relative to
 * today, so results do not depend on the day the tests run.
 */
using System.Globalization;
using System.Xml.Linq;
using SepaMandate;

namespace Tests;

public class SepaTests
{
    static readonly XNamespace Pain = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";

    static SepaCreditor Creditor() => new()
    {
        CreditorName = "Verein e.V.",
        CreditorIban = "DE89370400440532013000",
        CreditorBic = "COBADEFFXXX",
        CreditorId = "DE98ZZZ09999999999"
    };

    /// <summary>
    /// Defaults: collection five days ahead, sequence FRST and empty remittance text; the debtor
    /// name includes the mandate so rows stay distinguishable.
    /// </summary>
    static DirectDebitTransactionInput Debit(decimal amount, string mandate, int days = 5, string sequence = "FRST", string usage = "") => new()
    {
        Amount = amount,
        DebtorName = "Schuldner " + mandate,
        DebtorIban = "DE02120300000000202051",
        MandateReference = mandate,
        Usage = usage,
        SequenceType = sequence,
        CollectionDate = DateTime.Today.AddDays(days)
    };

    [Fact]
    public void GenerateSepaDirectDebit_OneDebtor()
    {
        var xml = SepaDirectDebitGenerator.GenerateSepaDirectDebit(
            Creditor(), "Max Muster", "AT611904300234573201", "BKAUATWW", 12.50m, "M-1", "Beitrag 2026", "RCUR", mandateSignatureDate: new DateTime(2024, 5, 17));
        var document = XDocument.Parse(xml);

        Assert.Equal(Pain + "Document", document.Root!.Name);
        Assert.Equal("1", document.Descendants(Pain + "NbOfTxs").First().Value);
        // The group header's control sum is written with two decimals and a point.
        Assert.Equal("12.50", document.Descendants(Pain + "GrpHdr").Single().Element(Pain + "CtrlSum")!.Value);
        // The identifiers stand in PmtId only.
        var transaction = document.Descendants(Pain + "DrctDbtTxInf").Single();
        var paymentId = transaction.Element(Pain + "PmtId")!;
        // The instruction and end-to-end identifiers must appear in this order inside PmtId, both
        // non-empty, and never directly under the transaction.
        Assert.Equal(["InstrId", "EndToEndId"], paymentId.Elements().Select(e => e.Name.LocalName));
        Assert.All(paymentId.Elements(), e => Assert.NotEmpty(e.Value));
        Assert.Null(transaction.Element(Pain + "InstrId"));
        Assert.Null(transaction.Element(Pain + "EndToEndId"));
        // The mandate signature date is written as ISO yyyy-MM-dd.
        Assert.Equal("2024-05-17", document.Descendants(Pain + "DtOfSgntr").Single().Value);
        // The mandate stands inside DrctDbtTx.
        Assert.Null(transaction.Element(Pain + "MndtRltdInf"));
        Assert.Equal("M-1", transaction.Element(Pain + "DrctDbtTx")!.Element(Pain + "MndtRltdInf")!.Element(Pain + "MndtId")!.Value);
        Assert.Contains("AT611904300234573201", xml);
        Assert.Equal("Beitrag 2026", document.Descendants(Pain + "Ustrd").Single().Value);
    }

    [Fact]
    public void GenerateSepaDirectDebit_SeveralDebtors()
    {
        var document = XDocument.Parse(SepaDirectDebitGenerator.GenerateSepaDirectDebit(
            Creditor(), new[] { Debit(10m, "M-1", usage: "Beitrag"), Debit(5.25m, "M-2") }));

        Assert.All(document.Descendants(Pain + "NbOfTxs"), n => Assert.Equal("2", n.Value));
        // 10 + 5.25 = 15.25, written in both the group header and the payment information block;
        // parsing invariantly keeps the check independent of the written format.
        Assert.Equal([15.25m, 15.25m], document.Descendants(Pain + "CtrlSum").Select(c => decimal.Parse(c.Value, System.Globalization.CultureInfo.InvariantCulture)));
        Assert.Equal(new[] { "M-1", "M-2" }, document.Descendants(Pain + "MndtId").Select(m => m.Value));
        // Only the first debit has usage text, so an empty usage produces no remittance block.
        Assert.Single(document.Descendants(Pain + "RmtInf"));
    }

    [Fact]
    public void GenerateSepaDirectDebit_WritesGregorianDates_WhateverTheCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar by default, so dates formatted with the current
        // culture would show a different year.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var document = XDocument.Parse(SepaDirectDebitGenerator.GenerateSepaDirectDebit(Creditor(), new[] { Debit(1m, "M-1") }));

            // Only the date and the T separator are compared, since the time of day varies.
            Assert.StartsWith(DateTime.UtcNow.ToString("yyyy-MM-ddT", CultureInfo.InvariantCulture), document.Descendants(Pain + "CreDtTm").Single().Value);
            Assert.Equal(DateTime.Today.AddDays(5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), document.Descendants(Pain + "ReqdColltnDt").Single().Value);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void InvalidInput_ThrowsAndSetsLastError()
    {
        var wrongLength = Debit(1m, "M-1");
        // 21 characters, one short of a German IBAN's 22.
        wrongLength.DebtorIban = "DE0212030000000020205";
        var wrongCheckDigits = Debit(1m, "M-1");
        // The length is right, but the changed last digit means the IBAN checksum no longer holds.
        wrongCheckDigits.DebtorIban = "DE02120300000000202052";
        var foreignWithoutBic = Debit(1m, "M-2");
        // An Austrian IBAN, and the debit has no BIC, which non-German accounts require.
        foreignWithoutBic.DebtorIban = "AT611904300234573201";
        var cases = new (SepaCreditor Creditor, DirectDebitTransactionInput Debit, string Error)[]
        {
            (Creditor(), wrongLength, "ungültige IBAN des Schuldners"),
            (Creditor(), wrongCheckDigits, "ungültige IBAN des Schuldners"),
            (Creditor(), foreignWithoutBic, "BIC ist für nicht-deutsche Konten Pflicht"),
            (Creditor(), Debit(1m, "M-3", days: -1), "Vergangenheit"),
            (Creditor(), Debit(1m, "M-4", sequence: "XXXX"), "ungültiger SequenceType"),
            (new SepaCreditor { CreditorName = "V", CreditorIban = "DE89370400440532013000" }, Debit(1m, "M-5"), "Gläubiger-ID ist erforderlich"),
        };

        // Each case must throw on its own, and GetLastError must return exactly the exception's
        // message.
        foreach (var (creditor, debit, error) in cases)
        {
            var exception = Assert.Throws<ArgumentException>(() => SepaDirectDebitGenerator.GenerateSepaDirectDebit(creditor, new[] { debit }));
            Assert.Contains(error, exception.Message);
            Assert.Equal(exception.Message, SepaDirectDebitGenerator.GetLastError());
        }
    }

    [Fact]
    public void GroupTransactionsByCollectionDate_GroupsByDateAndSequence()
    {
        var groups = SepaDirectDebitGenerator.GroupTransactionsByCollectionDate(new[]
        {
            Debit(3m, "A", days: 9), Debit(1m, "B", days: 2), Debit(2m, "C", days: 2), Debit(4m, "D", days: 2, sequence: "RCUR")
        });

        // B and C share day 2 and FRST, giving 2 debits totalling 1 + 2 = 3. D on day 2 is RCUR
        // and forms its own group, and A on day 9 stands alone. Groups are ordered by date, then
        // sequence type.
        Assert.Equal(
            new[] { (2, "FRST", 2, 3m), (2, "RCUR", 1, 4m), (9, "FRST", 1, 3m) },
            groups.Select(g => ((g.CollectionDate - DateTime.Today).Days, g.SequenceType, g.TransactionCount, g.TotalAmount)));
    }

    [Fact]
    public void GenerateSepaFilesByCollectionDate_WritesOneFilePerGroup_IntoAnAbsoluteFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "sepa-" + Guid.NewGuid().ToString("N"));
        var debits = new[] { Debit(1m, "A", days: 2), Debit(2m, "B", days: 3), Debit(3m, "C", days: 3) };
        try
        {
            var files = SepaDirectDebitGenerator.GenerateSepaFilesByCollectionDate(Creditor(), debits, folder);

            // File names carry the date and sequence of their group; the day-3 file holds B and C,
            // hence two transactions.
            Assert.Equal(new[] { $"DirectDebit_{DateTime.Today.AddDays(2):yyyy-MM-dd}_FRST.xml", $"DirectDebit_{DateTime.Today.AddDays(3):yyyy-MM-dd}_FRST.xml" },
                files.Select(f => f.FileName));
            Assert.All(files, f => Assert.True(File.Exists(f.FilePath)));
            Assert.Equal("2", XDocument.Load(files[1].FilePath).Descendants(Pain + "NbOfTxs").First().Value);
            // A successful run leaves LastError empty.
            Assert.Empty(SepaDirectDebitGenerator.LastError);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        // A relative folder does not throw: the method returns no files and explains why in
        // LastError.
        Assert.Empty(SepaDirectDebitGenerator.GenerateSepaFilesByCollectionDate(Creditor(), debits, "relative/out"));
        Assert.Contains("absolut", SepaDirectDebitGenerator.LastError);
    }
}
