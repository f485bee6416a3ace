/*
 * Describes a creditor and two debits and passes them to the generator together with the absolute
 * output path. The first debit sets only the basic fields. The second also sets a debtor BIC, a
 * sequence type, a collection date ten days ahead and a mandate signature date. An empty array of
 * files means failure, and the reason is then read from the generator's last error.
 */
using SepaMandate;

// Writes the direct-debit files for two debtors into the folder named on the command line.
static class SepaExample
{
    public static int Run(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("Usage: sepa <output folder>");
            return 1;
        }

        var creditor = new SepaCreditor
        {
            CreditorName = "Musterverein e.V.",
            CreditorIban = "DE89370400440532013000",
            CreditorBic = "COBADEFFXXX",
            CreditorId = "DE98ZZZ09999999999"
        };
        var debits = new[]
        {
            new DirectDebitTransactionInput { Amount = 25.00m, DebtorName = "Erika Mustermann", DebtorIban = "DE02120300000000202051", MandateReference = "MANDAT-001", Usage = "Mitgliedsbeitrag" },
            new DirectDebitTransactionInput { Amount = 12.50m, DebtorName = "Max Huber", DebtorIban = "AT611904300234573201", DebtorBic = "BKAUATWW", MandateReference = "MANDAT-002", SequenceType = "RCUR", CollectionDate = DateTime.Today.AddDays(10), MandateSignatureDate = new DateTime(2025, 3, 1) }
        };

        // GetFullPath resolves a relative folder against the current directory before the
        // generator receives it.
        var files = SepaDirectDebitGenerator.GenerateSepaFilesByCollectionDate(creditor, debits, Path.GetFullPath(args[0]));
        if (files.Length == 0)
        {
            Console.WriteLine("Fehler: " + SepaDirectDebitGenerator.GetLastError());
            return 1;
        }

        // Each generated file reports its own transaction count and total, printed here with two
        // decimals.
        foreach (var file in files)
        {
            Console.WriteLine($"{file.FilePath} ({file.TransactionCount} Lastschrift(en), {file.TotalAmount:0.00} EUR)");
        }
        return 0;
    }
}
