/*
 * Builds SEPA core direct debit XML (pain.008) from a creditor and debtor transactions, and can
 * split transactions into one file per collection date and sequence type. Both generators first
 * run Validate. The string generator throws ArgumentException on errors, while the file writer
 * reports them through LastError and returns an array. The file writer sorts and groups the
 * transactions and then calls the string generator once per group, so each document holds
 * transactions that share one date and one sequence type. LastError is static and shared by every
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace SepaMandate;

public static partial class SepaDirectDebitGenerator
{
    /// <summary>
    /// The string generator sets this only when validation fails; GenerateSepaFilesByCollectionDate
    /// clears it at the start of each call.
    /// </summary>
    public static string LastError { get; private set; } = string.Empty;

    public static string GetLastError()
    {
        return LastError;
    }

    /// <summary>
    /// Wraps the arguments into a one-element array. A null collection date becomes UTC now plus
    /// five days, and a null signature date becomes UTC now.
    /// </summary>
    public static string GenerateSepaDirectDebit(
        SepaCreditor sepaCreditor,
        string debtorName,
        string debtorIban,
        string debtorBic,
        decimal amount,
        string mandateReference,
        string usage = "",
        string sequenceType = "FRST",
        DateTime? collectionDate = null,
        DateTime? mandateSignatureDate = null)
    {
        var transaction = new DirectDebitTransactionInput
        {
            DebtorName = debtorName,
            DebtorIban = debtorIban,
            DebtorBic = debtorBic,
            Amount = amount,
            MandateReference = mandateReference,
            Usage = usage,
            SequenceType = sequenceType,
            CollectionDate = collectionDate ?? DateTime.UtcNow.AddDays(5),
            MandateSignatureDate = mandateSignatureDate ?? DateTime.UtcNow
        };

        return GenerateSepaDirectDebit(sepaCreditor, new[] { transaction });
    }

    /// <summary>
    /// The first transaction's collection date and sequence type are used for the whole payment
    /// block, so callers must pass transactions that share both; the grouping in
    /// GenerateSepaFilesByCollectionDate provides that.
    /// </summary>
    public static string GenerateSepaDirectDebit(SepaCreditor sepaCreditor, DirectDebitTransactionInput[] transactions)
    {
        var errors = Validate(sepaCreditor, transactions);
        if (errors.Count > 0)
        {
            // All messages are joined with "; " into LastError and the exception message, so two
            // failures A and B give "A; B".
            LastError = string.Join("; ", errors);
            throw new ArgumentException(LastError);
        }

        // Index 0 exists because Validate reports a null or empty array, and the method has
        // already thrown in that case.
        var collectionDate = transactions[0].CollectionDate;
        // The same sum and count fill both the header's CtrlSum/NbOfTxs and the payment block,
        // since each document has one payment block; amounts 10.50 and 4.50 give 15.00 and 2.
        var totalAmount = transactions.Sum(t => t.Amount);
        var transactionCount = transactions.Length;

        // The creditor appears twice, as initiating party in the header and as creditor in the
        // payment block, each time with the same name, BIC and creditor id. Currency is fixed to
        // EUR, the instrument to CORE and the charge bearer to SLEV. Each transaction gets new
        // GUIDs for its instruction and end-to-end ids. RmtInf is null, and therefore omitted,
        // when the usage text is blank.
        var document = new SepaDirectDebitDocument
        {
            CustomerDirectDebitInitiation = new CustomerDirectDebitInitiation
            {
                GroupHeader = new GroupHeader
                {
                    NumberOfTransactions = transactionCount,
                    TotalAmount = totalAmount,
                    InitiatingParty = new PartyIdentification
                    {
                        Name = sepaCreditor.CreditorName,
                        Identification = new PartyIdentificationId
                        {
                            OrganisationId = new OrganisationIdentification
                            {
                                Bic = sepaCreditor.CreditorBic,
                                Other = new OtherIdentification
                                {
                                    IdentificationType = "SEPA",
                                    Identification = sepaCreditor.CreditorId
                                }
                            }
                        }
                    }
                },
                PaymentInformation = new PaymentInformation
                {
                    PaymentInformationId = Guid.NewGuid().ToString(),
                    NumberOfTransactions = transactionCount,
                    ControlSum = totalAmount,
                    PaymentMethod = "DD",
                    BatchBooking = false,
                    PaymentTypeInformation = new PaymentTypeInformation
                    {
                        ServiceLevel = new ServiceLevel { Code = "SEPA" },
                        LocalInstrument = new LocalInstrument { Code = "CORE" },
                        SequenceType = new SequenceType { Code = transactions[0].SequenceType }
                    },
                    RequestedCollectionDate = collectionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Creditor = new PartyIdentification
                    {
                        Name = sepaCreditor.CreditorName,
                        Identification = new PartyIdentificationId
                        {
                            OrganisationId = new OrganisationIdentification
                            {
                                Bic = sepaCreditor.CreditorBic,
                                Other = new OtherIdentification
                                {
                                    IdentificationType = "SEPA",
                                    Identification = sepaCreditor.CreditorId
                                }
                            }
                        }
                    },
                    CreditorAccount = new CashAccount
                    {
                        Identification = new AccountIdentification { Iban = sepaCreditor.CreditorIban },
                        Currency = "EUR"
                    },
                    CreditorAgent = new FinancialInstitution
                    {
                        Identification = new FinancialInstitutionIdentification { Bic = sepaCreditor.CreditorBic }
                    },
                    ChargeBearer = "SLEV",
                    DirectDebitTransactionInformations = transactions.Select(t => new DirectDebitTransactionInformation
                    {
                        PaymentId = new PaymentIdentification(),
                        InstructionId = Guid.NewGuid().ToString(),
                        EndToEndId = Guid.NewGuid().ToString(),
                        Amount = new AmountType { Value = t.Amount, Currency = "EUR" },
                        MandateRelatedInformation = new MandateRelatedInformation
                        {
                            MandateId = t.MandateReference,
                            DateOfSignature = t.MandateSignatureDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            AmendmentIndicator = false
                        },
                        Debtor = new PartyIdentification { Name = t.DebtorName },
                        DebtorAccount = new CashAccount
                        {
                            Identification = new AccountIdentification { Iban = t.DebtorIban },
                            Currency = "EUR"
                        },
                        DebtorAgent = new FinancialInstitution
                        {
                            Identification = new FinancialInstitutionIdentification { Bic = t.DebtorBic }
                        },
                        RemittanceInformation = !string.IsNullOrWhiteSpace(t.Usage)
                            ? new RemittanceInformation { Unstructured = t.Usage }
                            : null
                    }).ToList()
                }
            }
        };

        var serializer = new XmlSerializer(typeof(SepaDirectDebitDocument));
        // When XmlWriter writes to a TextWriter, the encoding in the declaration comes from that
        // writer, not from these settings, which is why Utf8StringWriter is used.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            OmitXmlDeclaration = false,
            Encoding = new UTF8Encoding(false)
        };

        using var stringWriter = new Utf8StringWriter(CultureInfo.InvariantCulture);
        // The XmlWriter must be disposed, which flushes it, before stringWriter.ToString runs;
        // reading the string inside this block could return incomplete XML.
        using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
        {
            serializer.Serialize(xmlWriter, document);
        }

        return stringWriter.ToString();
    }

    /// <summary>
    /// Sorts by calendar day only and ignores the time of day. OrderBy is stable, so debits on the
    /// same day keep their input order. A null array yields an empty array.
    /// </summary>
    public static DirectDebitTransactionInput[] SortTransactionsByCollectionDate(DirectDebitTransactionInput[] transactions)
    {
        if (transactions == null)
        {
            return Array.Empty<DirectDebitTransactionInput>();
        }

        return transactions.OrderBy(t => t.CollectionDate.Date).ToArray();
    }

    /// <summary>
    /// Groups by day plus sequence type and orders the groups by date, then by sequence type. For
    /// example, FRST and RCUR debits on the same day form two groups, with FRST first. Each group
    /// carries its own sum and count, and the input order is kept within a group.
    /// </summary>
    public static GroupedTransactionResult[] GroupTransactionsByCollectionDate(DirectDebitTransactionInput[] transactions)
    {
        return SortTransactionsByCollectionDate(transactions)
            .GroupBy(t => new { Date = t.CollectionDate.Date, t.SequenceType })
            .OrderBy(g => g.Key.Date)
            .ThenBy(g => g.Key.SequenceType)
            .Select(g => new GroupedTransactionResult
            {
                CollectionDate = g.Key.Date,
                SequenceType = g.Key.SequenceType,
                Transactions = g.ToArray(),
                TotalAmount = g.Sum(t => t.Amount),
                TransactionCount = g.Count()
            })
            .ToArray();
    }

    /// <summary>
    /// Writes one XML file per group and returns one result per file written. Errors are caught,
    /// not thrown. They set LastError and return either an empty array or, when a later group
    /// fails, the results for files already written, which stay on disk.
    /// </summary>
    public static GeneratedFileResult[] GenerateSepaFilesByCollectionDate(SepaCreditor sepaCreditor, DirectDebitTransactionInput[] transactions, string outputDirectory)
    {
        LastError = string.Empty;

        try
        {
            // Removes whitespace, then surrounding double quotes, then whitespace again, so a
            // quoted path padded with spaces reduces to the bare path; null becomes empty and is
            // reported below.
            outputDirectory = outputDirectory?.Trim().Trim('"').Trim() ?? string.Empty;

            // Directory errors join the same list, so one LastError can report creditor,
            // transaction and directory problems together.
            var errors = Validate(sepaCreditor, transactions);
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                errors.Add("Ausgabeverzeichnis ist erforderlich");
            }
            else if (!Path.IsPathFullyQualified(outputDirectory))
            {
                // Relative and drive-relative paths fail Path.IsPathFullyQualified, so the output
                // location never depends on the working directory.
                errors.Add("Ausgabeverzeichnis muss absolut sein (z. B. C:\\SepaOut oder \\\\server\\share\\SepaOut)");
            }

            if (errors.Count > 0)
            {
                LastError = string.Join("; ", errors);
                return Array.Empty<GeneratedFileResult>();
            }

            try
            {
                if (!Directory.Exists(outputDirectory))
                {
                    // This also creates missing parent directories; failures such as denied access
                    // go to LastError.
                    Directory.CreateDirectory(outputDirectory);
                }
            }
            catch (Exception ex)
            {
                LastError = "Ausgabeverzeichnis konnte nicht erstellt werden: " + ex.Message;
                return Array.Empty<GeneratedFileResult>();
            }

            var results = new List<GeneratedFileResult>();

            // GenerateSepaDirectDebit validates each group again and throws ArgumentException on
            // failure, which the catch below turns into LastError.
            foreach (var group in GroupTransactionsByCollectionDate(transactions))
            {
                try
                {
                    var dateText = group.CollectionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // The name follows DirectDebit_<yyyy-MM-dd>_<sequence type>.xml and is unique
                    // per group; WriteAllText overwrites a file that already has this name.
                    var fileName = $"DirectDebit_{dateText}_{group.SequenceType}.xml";
                    var filePath = Path.Combine(outputDirectory, fileName);
                    var xml = GenerateSepaDirectDebit(sepaCreditor, group.Transactions);

                    // File.WriteAllText writes UTF-8 without a byte order mark, which matches the
                    // utf-8 declaration in the XML.
                    File.WriteAllText(filePath, xml);

                    results.Add(new GeneratedFileResult
                    {
                        FileName = fileName,
                        FilePath = filePath,
                        CollectionDate = group.CollectionDate,
                        SequenceType = group.SequenceType,
                        TransactionCount = group.TransactionCount,
                        TotalAmount = group.TotalAmount
                    });
                }
                catch (Exception ex)
                {
                    LastError = "Datei konnte nicht erstellt werden: " + ex.Message;
                    // Processing stops at the first failing group; files from earlier groups stay
                    // written and are returned.
                    return results.ToArray();
                }
            }

            return results.ToArray();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return Array.Empty<GeneratedFileResult>();
        }
    }

    /// <summary>
    /// Collects every problem rather than stopping at the first, except that a null or empty
    /// transaction array ends the checks right after the creditor checks. Transaction numbers in
    /// the messages start at 1.
    /// </summary>
    private static List<string> Validate(SepaCreditor sepaCreditor, DirectDebitTransactionInput[] transactions)
    {
        var errors = new List<string>();

        if (sepaCreditor == null)
        {
            errors.Add("Gläubiger-Informationen sind erforderlich");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(sepaCreditor.CreditorName))
            {
                errors.Add("Gläubiger-Name ist erforderlich");
            }

            if (!IsValidIban(sepaCreditor.CreditorIban))
            {
                errors.Add("Ungültige IBAN des Gläubigers");
            }

            // An empty creditor BIC passes; only a BIC that is not blank is checked for format.
            if (!string.IsNullOrWhiteSpace(sepaCreditor.CreditorBic) && !IsValidBic(sepaCreditor.CreditorBic))
            {
                errors.Add("Ungültiger BIC des Gläubigers");
            }

            if (string.IsNullOrWhiteSpace(sepaCreditor.CreditorId))
            {
                errors.Add("Gläubiger-ID ist erforderlich");
            }
        }

        if (transactions == null || transactions.Length == 0)
        {
            errors.Add("Mindestens eine Transaktion ist erforderlich");
            return errors;
        }

        for (var i = 0; i < transactions.Length; i++)
        {
            var transaction = transactions[i];
            var prefix = $"Transaktion {i + 1}: ";

            if (transaction == null)
            {
                errors.Add(prefix + "ist leer");
                continue;
            }

            if (!IsValidIban(transaction.DebtorIban))
            {
                errors.Add(prefix + "ungültige IBAN des Schuldners: " + transaction.DebtorIban);
            }

            if (!string.IsNullOrWhiteSpace(transaction.DebtorBic) && !IsValidBic(transaction.DebtorBic))
            {
                errors.Add(prefix + "ungültiger BIC des Schuldners: " + transaction.DebtorBic);
            }

            // A debtor BIC may be blank only for IBANs starting with DE in any letter case. A null
            // IBAN counts as non-German here, so a null IBAN with a blank BIC yields both this
            // message and the IBAN message above.
            if (string.IsNullOrWhiteSpace(transaction.DebtorBic) && !(transaction.DebtorIban ?? string.Empty).ToUpperInvariant().StartsWith("DE"))
            {
                errors.Add(prefix + "BIC ist für nicht-deutsche Konten Pflicht");
            }

            if (string.IsNullOrWhiteSpace(transaction.MandateReference))
            {
                errors.Add(prefix + "Mandatsreferenz ist erforderlich");
            }

            // The check compares against the local calendar day, so a collection date of today is
            // accepted.
            if (transaction.CollectionDate.Date < DateTime.Today)
            {
                errors.Add(prefix + "das Fälligkeitsdatum darf nicht in der Vergangenheit liegen");
            }

            if (!IsValidSequenceType(transaction.SequenceType))
            {
                errors.Add(prefix + "ungültiger SequenceType: " + transaction.SequenceType + " (erlaubt: FRST, RCUR, OOFF, FNAL)");
            }
        }

        return errors;
    }

    private static bool IsValidSequenceType(string sequenceType)
    {
        // The match is exact and case-sensitive, so "rcur" fails.
        return sequenceType is "FRST" or "RCUR" or "OOFF" or "FNAL";
    }

    /// <summary>
    /// The checks run in order: not blank; length 15 to 34 after uppercasing and removing spaces;
    /// the exact length for DE, AT, CH, FR and NL; letters and digits only; and finally the mod-97
    /// check digits.
    /// </summary>
    private static bool IsValidIban(string iban)
    {
        if (string.IsNullOrWhiteSpace(iban))
        {
            return false;
        }

        iban = iban.ToUpperInvariant().Replace(" ", "");

        if (iban.Length < 15 || iban.Length > 34)
        {
            return false;
        }

        if (iban.StartsWith("DE") && iban.Length != 22)
        {
            return false;
        }

        if (iban.StartsWith("AT") && iban.Length != 20)
        {
            return false;
        }

        if (iban.StartsWith("CH") && iban.Length != 21)
        {
            return false;
        }

        if (iban.StartsWith("FR") && iban.Length != 23)
        {
            return false;
        }

        if (iban.StartsWith("NL") && iban.Length != 18)
        {
            return false;
        }

        // This must run before the checksum loop because it ensures every character is a digit or
        // A–Z, so letters map to 10–35 and the running value stays below 97·100+35.
        if (!Iban().IsMatch(iban))
        {
            return false;
        }

        // Prüfziffer (ISO 7064, Modulo 97): die ersten vier Zeichen ans Ende, Buchstaben als 10 bis 35.
        var remainder = 0;
        // Moves the first four characters behind the rest, so "XX00" followed by the account part
        // becomes the account part followed by "XX00".
        foreach (var c in iban[4..] + iban[..4])
        {
            // Works one character at a time to avoid big numbers. A digit shifts the remainder by
            // 10 and a letter by 100, since a letter stands for two digits. For example, remainder
            // 5 followed by D (13) gives (500 + 13) % 97 = 28.
            remainder = char.IsDigit(c) ? (remainder * 10 + c - '0') % 97 : (remainder * 100 + c - 'A' + 10) % 97;
        }

        return remainder == 1;
    }

    private static bool IsValidBic(string bic)
    {
        if (string.IsNullOrWhiteSpace(bic))
        {
            return false;
        }

        return Bic().IsMatch(bic.ToUpperInvariant().Replace(" ", ""));
    }

    [GeneratedRegex("^[A-Z0-9]+$")]
    private static partial Regex Iban();

    /// <summary>
    /// Six letters, then two letters or digits, then an optional three-character block, for 8 or 11
    /// characters in total.
    /// </summary>
    [GeneratedRegex("^[A-Z]{6}[A-Z0-9]{2}(?:[A-Z0-9]{3})?$")]
    private static partial Regex Bic();

    /// <summary>
    /// StringWriter reports UTF-16 as its Encoding; overriding it makes XmlWriter declare utf-8,
    /// which matches the file written later.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter(IFormatProvider formatProvider) : base(formatProvider)
        {
        }

        public override Encoding Encoding => new UTF8Encoding(false);
    }

    /// <summary>
    /// One group from GroupTransactionsByCollectionDate; CollectionDate holds only the date part.
    /// </summary>
    public class GroupedTransactionResult
    {
        public DateTime CollectionDate { get; set; }
        public decimal TotalAmount { get; set; }
        public int TransactionCount { get; set; }
        public string SequenceType { get; set; } = "FRST";
        public DirectDebitTransactionInput[] Transactions { get; set; } = Array.Empty<DirectDebitTransactionInput>();
    }

    public class GeneratedFileResult
    {
        public DateTime CollectionDate { get; set; }
        public int TransactionCount { get; set; }
        public decimal TotalAmount { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string SequenceType { get; set; } = "FRST";
    }
}
