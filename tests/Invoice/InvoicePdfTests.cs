/*
 * Checks the ZUGFeRD PDF export end to end. Each test writes a PDF for a sample invoice to a
 * temporary file, then inspects it two ways: through the PDF engine's object model and through
 * external command-line tools started by Run. Get walks from the trailer's Root catalog to the
 * embedded attachment and the XMP metadata. SaveTemp supplies the file, and each test deletes it
 * in its finally block. The third test checks that explicitly named font and colour-profile files
 * are used, and that unsuitable input is refused with specific exception types.
 */
using System.Text;
using ElectronicInvoice.Export;
using ElectronicInvoice.Models;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Filters;
using KillerPdf.Engine.Objects;
using static Tests.Invoice.InvoiceSamples;

namespace Tests.Invoice;

public class InvoicePdfTests
{
    /// <summary>
    /// Looks up one key in a dictionary or in a stream's dictionary, resolving one level of
    /// indirect reference before and after the lookup; a value that is neither a dictionary nor a
    /// stream makes the cast throw.
    /// </summary>
    static PdfObject Get(PdfDocument pdf, PdfObject? value, string key)
    {
        var dictionary = value is PdfIndirectReference reference ? pdf.Resolve(reference) : value;
        var entry = (dictionary as PdfDictionary ?? ((PdfStream)dictionary!).Dictionary)[new PdfName(Encoding.ASCII.GetBytes(key))]!;
        return entry is PdfIndirectReference indirect ? pdf.Resolve(indirect)! : entry;
    }

    static string SaveTemp(ElectronicInvoice.Models.ElectronicInvoice invoice, ZugferdPdfOptions options)
    {
        // A random GUID name keeps concurrent runs from colliding; the caller owns the file and
        // deletes it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        ZugferdPdfExporter.Save(invoice, path, options);
        return path;
    }

    [Fact]
    public void Pdf_EmbedsTheFacturXXmlAndMetadata_AndShowsTheInvoice()
    {
        var invoice = Standard();
        var path = SaveTemp(invoice, new ZugferdPdfOptions());
        try
        {
            var pdf = PdfDocument.Open(File.ReadAllBytes(path));
            var root = pdf.Trailer[new PdfName("Root"u8)];
            // The catalog's AF array must list exactly one associated file, otherwise Single
            // throws.
            var filespec = ((PdfArray)Get(pdf, root, "AF")).Single();
            // The attachment stream sits under the file specification's EF dictionary, key F.
            var embedded = (PdfStream)Get(pdf, Get(pdf, filespec, "EF"), "F");
            // After decoding, the attachment must equal byte for byte the XML that the XML
            // exporter produces for the same invoice in the ZUGFeRD EN 16931 format.
            Assert.Equal(ElectronicInvoiceXmlExporter.ToBytes(invoice, ElectronicInvoiceFormat.ZugferdEn16931), PdfStreamDecoder.Decode(embedded, 1 << 20));
            var xmp = Encoding.UTF8.GetString(PdfStreamDecoder.Decode((PdfStream)Get(pdf, root, "Metadata"), 1 << 20));
            Assert.Contains("<fx:DocumentType>INVOICE</fx:DocumentType>", xmp);
            // pdfaid:part 3 is the XMP marker for PDF/A-3, the part of the standard that permits
            // embedded files.
            Assert.Contains("<pdfaid:part>3</pdfaid:part>", xmp);
            Assert.Contains("<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">Rechnung RE-4711</rdf:li>", xmp);

            // The external tool must list the attachment as its first entry under the name
            // factur-x.xml.
            Assert.Contains("1: factur-x.xml", Run("pdfdetach", "-list", path));
            var text = Run("pdftotext", "-layout", path, "-");
            Assert.Contains("RE-4711", text);
            // Totals as the visible page prints them in German number format: 232,10 net, 43,81
            // and 0,11 VAT for the 19 % and 7 % groups, 276,02 gross; the XML tests trace the
            // arithmetic.
            foreach (var amount in new[] { "Nettosumme", "232,10 EUR", "Umsatzsteuer 19 % auf 230,60 EUR", "43,81 EUR", "0,11 EUR", "Rechnungsbetrag brutto", "276,02 EUR", "Kunde AG" })
                Assert.Contains(amount, text);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ManyLines_SpillOntoAnotherPage_WithTheTableHeaderRepeated()
    {
        var invoice = Standard();
        // Forty-five one-piece lines priced 1 to 45, enough that the assertion below can demand at
        // least two pages.
        invoice.Lines = Enumerable.Range(1, 45).Select(n => new InvoiceLine { Description = "Leistung " + n, Quantity = 1, Unit = "Stück", UnitCode = "H87", UnitNetPrice = n, VatRate = 19m }).ToList();
        var path = SaveTemp(invoice, new ZugferdPdfOptions());
        try
        {
            // pdftotext separates pages with form feeds; empty fragments, such as the one after
            // the last form feed, are dropped.
            var pages = Run("pdftotext", "-layout", path, "-").Split('\f', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.True(pages.Length >= 2);
            // Every page that shows line items must repeat the column header.
            Assert.All(pages.Where(p => p.Contains("Leistung ")), p => Assert.Contains("Einzelpreis netto", p));
            Assert.Contains("Leistung 45", pages[^1]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Options_NamedFilesAreUsed_UnsuitableOnesRefused()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var resources = typeof(ZugferdPdfExporter).Assembly;
            string Extract(string name)
            {
                var file = Path.Combine(directory, name);
                using (var target = File.Create(file)) resources.GetManifestResourceStream("ElectronicInvoice.Resources." + name)!.CopyTo(target);
                return file;
            }
            var options = new ZugferdPdfOptions { FontPath = Extract("DejaVuSans-Bold.ttf"), SrgbIccProfilePath = Extract("sRGB.icc") };
            var path = SaveTemp(Standard(), options);
            // pdffonts must list the named bold face as an embedded CID TrueType font, and no
            // regular DejaVuSans CID font may appear.
            Assert.Matches(@"DejaVuSans-Bold\s+CID TrueType", Run("pdffonts", path));
            Assert.DoesNotMatch(@"DejaVuSans\s+CID", Run("pdffonts", path));
            File.Delete(path);

            // A 128-byte ICC header with the GRAY colour space at offset 16 and the acsp signature
            // at offset 36; a profile that is not RGB must be rejected with ArgumentException.
            var gray = new byte[128];
            Encoding.ASCII.GetBytes("GRAY").CopyTo(gray, 16);
            Encoding.ASCII.GetBytes("acsp").CopyTo(gray, 36);
            File.WriteAllBytes(Path.Combine(directory, "gray.icc"), gray);
            Assert.Throws<ArgumentException>(() => ZugferdPdfExporter.Create(Standard(), new ZugferdPdfOptions { SrgbIccProfilePath = Path.Combine(directory, "gray.icc") }));

            var chinese = Standard();
            chinese.Lines[0].Description = "漢字";
            // CJK text in a line description makes Create throw, and the message names the
            // character by its code point.
            Assert.Contains("U+6F22", Assert.Throws<ArgumentException>(() => ZugferdPdfExporter.Create(chinese, new ZugferdPdfOptions())).Message);
            // On the platform these tests run on, WindowsDefaults must throw instead of returning
            // options.
            Assert.Throws<PlatformNotSupportedException>(ZugferdPdfOptions.WindowsDefaults);
            // Saving onto a path where a file already exists must fail with IOException.
            Assert.Throws<IOException>(() => ZugferdPdfExporter.Save(Standard(), Path.Combine(directory, "gray.icc"), new ZugferdPdfOptions()));
            // AttributesToSkip = 0 also counts hidden and system files, so no temporary file of
            // any kind may remain after the failed save.
            Assert.Empty(Directory.GetFiles(directory, "*.tmp", new EnumerationOptions { AttributesToSkip = 0 }));
        }
        finally { Directory.Delete(directory, true); }
    }
}
