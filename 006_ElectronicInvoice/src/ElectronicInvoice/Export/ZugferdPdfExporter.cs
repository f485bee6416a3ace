/*
 * Builds a Factur-X/ZUGFeRD invoice PDF in two passes. Create serializes the invoice to EN 16931
 * XML, loads an sRGB ICC profile and fonts (bundled resources unless option paths are given), and
 * lays the invoice out with Render and InvoiceLayout. ApplyPdfA3Extensions then reopens the built
 * PDF and, through an incremental update, attaches the XML, links it from the catalog and merges
 * Factur-X RDF into the XMP metadata. InvoiceLayout keeps one open page content stream and a
 * cursor y that moves downward, and a page is only committed by FinishPage. Save wraps Create with
 * a write to a staging file followed by a move.
 */
using System.Xml.Linq;
using System.Text;
using ElectronicInvoice.Models;
using KillerPdf.Engine.Fonts;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Filters;
using KillerPdf.Engine.Syntax;
using KillerPdf.Engine.Writing;

namespace ElectronicInvoice.Export;

/// <summary>
/// Erzeugt aus einer Rechnung eine Factur-X-/ZUGFeRD-PDF mit eingebetteter XML-Rechnung.
/// </summary>
public static partial class ZugferdPdfExporter
{
    /// <summary>
    /// Every number, amount and date on the page is formatted with German conventions, so
    /// Money(1234.5m) gives "1.234,50" followed by the currency code.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Colour components are fractions from 0 to 1. Ink is used for body text and the table-header
    /// fill, Pale for the party block and emphasized totals, and White for header text.
    /// </summary>
    private static readonly PdfRgbColor Ink = new PdfRgbColor(.098, .165, .239);
    private static readonly PdfRgbColor Pale = new PdfRgbColor(.918, .941, .961);
    private static readonly PdfRgbColor Rule = new PdfRgbColor(.804, .843, .878);
    private static readonly PdfRgbColor White = new PdfRgbColor(1, 1, 1);

    /// <summary>
    /// Returns null for a blank value, so Block and Meta drop the whole labelled line instead of
    /// printing a bare label; Line("Telefon", " ") gives null.
    /// </summary>
    internal static string? Line(string label, string? value) => string.IsNullOrWhiteSpace(value) ? null : $"{label}: {value}";
    /// <summary>
    /// Joins only non-blank parts with "\n", which Wrap later splits into separate printed lines;
    /// Block(null, "A", "") gives "A".
    /// </summary>
    internal static string Block(params string?[] values) => string.Join("\n", values.Where(s => !string.IsNullOrWhiteSpace(s)));
    /// <summary>
    /// Prefers the electronic address with its scheme id. It falls back to the e-mail tagged "EM",
    /// and returns null when neither exists.
    /// </summary>
    internal static string? Contact(InvoiceParty p)
    {
        var e = p.ElectronicAddress;
        return e is null ? (string.IsNullOrEmpty(p.Email) ? null : $"{p.Email} (EM)") : $"{e.Value} ({e.SchemeId})";
    }

    /// <summary>
    /// The XML, the colour profile and both fonts are all loaded before any layout starts, so an
    /// invalid input fails early. A single timestamp feeds both the document metadata and the
    /// embedded file's ModDate.
    /// </summary>
    public static byte[] Create(ElectronicInvoice.Models.ElectronicInvoice invoice, ZugferdPdfOptions options)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(options);
        var xml = ElectronicInvoiceXmlExporter.ToBytes(invoice, ElectronicInvoiceFormat.ZugferdEn16931);
        var icc = PdfIccProfile.Load(options.SrgbIccProfilePath is null ? ReadResource("sRGB.icc") : File.ReadAllBytes(options.SrgbIccProfilePath));
        // The output intent needs an RGB profile. A profile with any other component count, such
        // as a CMYK one with 4, is rejected.
        if (icc.ComponentCount != 3) throw new ArgumentException("Für den PDF-Export ist ein sRGB-ICC-Profil erforderlich.", nameof(options));
        var regular = TrueTypeFont.Load(options.FontPath is null ? ReadResource("DejaVuSans.ttf") : File.ReadAllBytes(options.FontPath));
        // An explicit bold path wins. Otherwise the bundled bold is only used with the bundled
        // regular font, and with a custom regular font and no bold path, bold text reuses the
        // regular font.
        var bold = !string.IsNullOrWhiteSpace(options.BoldFontPath) ? TrueTypeFont.Load(File.ReadAllBytes(options.BoldFontPath)) : options.FontPath is null ? TrueTypeFont.Load(ReadResource("DejaVuSans-Bold.ttf")) : regular;
        var now = DateTimeOffset.UtcNow;
        var builder = new PdfDocumentBuilder(PdfVersion.Pdf17)
            .SetMetadata(new PdfDocumentMetadata { Title = "Rechnung " + invoice.InvoiceNumber, Author = invoice.Seller.Name, Subject = "Elektronische Rechnung - Factur-X EN 16931", Language = "de-DE", CreationDate = now, ModificationDate = now })
            .SetOutputIntent(icc, "sRGB", null, "http://www.color.org", "sRGB IEC61966-2.1");
        // Render fills the builder's pages. The built bytes are then post-processed, so the
        // attachment is added to a finished file.
        Render(new InvoiceLayout(builder, regular, bold), invoice);
        return ApplyPdfA3Extensions(builder.Build(), xml, now);
    }

    private static byte[] ReadResource(string filename)
    {
        // The manifest name is the fixed namespace prefix plus the file name. A missing resource
        // raises InvalidOperationException rather than returning null.
        var name = "ElectronicInvoice.Resources." + filename;
        using var s = typeof(ZugferdPdfExporter).Assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("Eingebettete PDF-Ressource fehlt: " + filename);
        // The buffer is sized from the stream length. ReadExactly throws if fewer bytes arrive, so
        // a short read cannot return a partly filled array.
        var data = new byte[s.Length];
        s.ReadExactly(data);
        return data;
    }

    private static byte[] ApplyPdfA3Extensions(byte[] bytes, byte[] xml, DateTimeOffset now)
    {
        // Finds the catalog through the trailer's Root and the XMP stream through the catalog's
        // Metadata. The casts and null-forgiving operators throw if either is missing.
        var document = PdfDocument.Open(bytes);
        var rootReference = (PdfIndirectReference)document.Trailer[new PdfName("Root"u8)];
        var root = (PdfDictionary)document.Resolve(rootReference)!;
        var metadataReference = (PdfIndirectReference)root[new PdfName("Metadata"u8)]!;
        var metadata = (PdfStream)document.Resolve(metadataReference)!;
        var update = new PdfIncrementalUpdateBuilder(document);
        // Builds a PDF date string with a literal Z. This is correct here because the only caller
        // passes DateTimeOffset.UtcNow, whose offset is zero.
        var modification = now.ToString("'D:'yyyyMMddHHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // The attachment stream carries the raw XML bytes. Params/Size records their byte length.
        var embedded = update.AddObject(new PdfStream(new PdfDictionary([
            new KeyValuePair<PdfName, PdfObject>(new PdfName("Type"u8), new PdfName("EmbeddedFile"u8)),
            new KeyValuePair<PdfName, PdfObject>(new PdfName("Subtype"u8), new PdfName("text/xml"u8)),
            new KeyValuePair<PdfName, PdfObject>(new PdfName("Params"u8), new PdfDictionary([
                new KeyValuePair<PdfName, PdfObject>(new PdfName("Size"u8), new PdfInteger(xml.Length)),
                new KeyValuePair<PdfName, PdfObject>(new PdfName("ModDate"u8), new PdfString(Encoding.ASCII.GetBytes(modification), PdfStringForm.Literal)),
            ])),
        ]), xml));
        // One string object serves as F, as UF and as the name-tree key, so all three always
        // agree.
        var filename = new PdfString(Encoding.ASCII.GetBytes("factur-x.xml"), PdfStringForm.Literal);
        // AFRelationship Alternative marks the XML as another representation of the document. EF
        // points both F and UF to the same embedded stream.
        var filespec = update.AddObject(new PdfDictionary([
            new KeyValuePair<PdfName, PdfObject>(new PdfName("Type"u8), new PdfName("Filespec"u8)),
            new KeyValuePair<PdfName, PdfObject>(new PdfName("F"u8), filename),
            new KeyValuePair<PdfName, PdfObject>(new PdfName("UF"u8), filename),
            new KeyValuePair<PdfName, PdfObject>(new PdfName("Desc"u8), new PdfString("Elektronische Rechnung (EN 16931)"u8, PdfStringForm.Literal)),
            new KeyValuePair<PdfName, PdfObject>(new PdfName("AFRelationship"u8), new PdfName("Alternative"u8)),
            new KeyValuePair<PdfName, PdfObject>(new PdfName("EF"u8), new PdfDictionary([
                new KeyValuePair<PdfName, PdfObject>(new PdfName("F"u8), embedded),
                new KeyValuePair<PdfName, PdfObject>(new PdfName("UF"u8), embedded),
            ])),
        ]));
        // An EmbeddedFiles name tree with a single key/value pair in its Names array.
        var names = new PdfDictionary([new KeyValuePair<PdfName, PdfObject>(new PdfName("Names"u8), new PdfArray(new PdfObject[] { filename, filespec }))]);
        var embeddedFiles = new PdfDictionary([new KeyValuePair<PdfName, PdfObject>(new PdfName("EmbeddedFiles"u8), names)]);
        // The replacement catalog keeps every existing entry and appends AF and Names under the
        // same object number, so the trailer's Root stays valid.
        update.ReplaceObject(rootReference.ObjectNumber, new PdfDictionary(root.Concat([
            new KeyValuePair<PdfName, PdfObject>(new PdfName("AF"u8), new PdfArray(new PdfObject[] { filespec })),
            new KeyValuePair<PdfName, PdfObject>(new PdfName("Names"u8), embeddedFiles),
        ])));
        // The XMP stream may be filtered, so it is decoded before being parsed as XML.
        using var original = new MemoryStream(PdfStreamDecoder.Decode(metadata, 268435456));
        var rdf = XDocument.Load(original);
        var ns = (XNamespace)"http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        // Appends the child descriptions of the Factur-X RDF packet into the existing rdf:RDF
        // element under the root, keeping the metadata already written by the builder.
        rdf.Root!.Element(ns + "RDF")!.Add(XElement.Parse(FacturXMetadata.Create()).Element(ns + "RDF")!.Elements());
        // Length, Filter and DecodeParms are dropped because the new body is plain uncompressed
        // UTF-8, and stale values would misdescribe it. Type and other entries are carried over.
        var entries = metadata.Dictionary.Where(entry => entry.Key.ValueAsLatin1() is not ("Length" or "Filter" or "DecodeParms"));
        update.ReplaceObject(metadataReference.ObjectNumber, new PdfStream(new PdfDictionary(entries), Encoding.UTF8.GetBytes(rdf.ToString(SaveOptions.DisableFormatting))));
        // Reopens the incrementally updated bytes and writes the whole document again, keeping its
        // identifiers.
        return PdfDocumentWriter.Write(PdfDocument.Open(update.Build()), new PdfDocumentWriteOptions { PreserveDocumentIdentifiers = true });
    }

    /// <summary>
    /// The PDF is fully built before anything touches the disk. It is then written to a randomly
    /// named dot file in the target's own folder and moved into place. If the target exists and
    /// overwrite is false, Move throws and the finally block removes the staging file.
    /// </summary>
    public static void Save(ElectronicInvoice.Models.ElectronicInvoice invoice, string path, ZugferdPdfOptions options, bool overwrite = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var bytes = Create(invoice, options);
        var target = Path.GetFullPath(path);
        var staging = Path.Combine(Path.GetDirectoryName(target)!, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try { File.WriteAllBytes(staging, bytes); File.Move(staging, target, overwrite); }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    /// <summary>
    /// The order of layout calls is the order on the page. The title, the parties, the metadata
    /// lines, the item table, the totals and the payment notes run top to bottom, and the final
    /// FinishPage commits the last page.
    /// </summary>
    private static void Render(InvoiceLayout layout, ElectronicInvoice.Models.ElectronicInvoice invoice)
    {
        // Number drops trailing zeros, so 1.50m prints "1,5" and 19m prints "19". Date prints
        // day.month.year.
        static string Number(decimal n) => n.ToString("0.############################", De); static string Date(DateOnly d) => d.ToString("dd.MM.yyyy", De);
        // Without a postal code, the city stands alone on its line.
        static string Address(PostalAddress a) => Block(a.Street, string.IsNullOrWhiteSpace(a.PostalCode) ? a.City : a.PostalCode + " " + a.City, a.CountrySubdivision, a.CountryCode);
        static string Party(InvoiceParty p) => Block(p.Name, Address(p.Address));
        layout.Text("RECHNUNG", 27, true, 7);
        layout.Text(invoice.InvoiceNumber, 14, true, 19);
        var seller = Block(Party(invoice.Seller), Line("USt-IdNr.", invoice.Seller.VatId), Line("Steuernummer", invoice.Seller.TaxNumber), Line("Rechtsform", invoice.Seller.LegalForm), Line("Registergericht", invoice.Seller.RegisterCourt), Line("Registernummer", invoice.Seller.RegisterNumber), Line("Geschäftsführung", string.Join(", ", invoice.Seller.ManagingDirectors)), Line("Kontakt", invoice.Seller.ContactName), Line("Telefon", invoice.Seller.Phone), Line("E-Mail", invoice.Seller.Email), Line("E-Adresse", Contact(invoice.Seller)));
        var buyer = Block(Party(invoice.Buyer), Line("USt-IdNr.", invoice.Buyer.VatId), Line("E-Adresse", Contact(invoice.Buyer)));
        // Column widths are percentages of the content width and sum to 100.
        var headerWidths = new[] { 50, 50 };
        layout.Row(new[] { "Rechnungsaussteller", "Rechnungsempfänger" }, headerWidths, 9, true, Pale);
        layout.Row(new[] { seller, buyer }, headerWidths, 10, background: Pale);
        layout.Space(16);
        // Skips blank text, which drops every null returned by Line.
        void Meta(string? s) { if (!string.IsNullOrWhiteSpace(s)) layout.Text(s, 10, false, 4); }
        Meta("Rechnungsdatum: " + Date(invoice.IssueDate));
        if (invoice.SupplyDate is { } d) Meta("Leistungsdatum: " + Date(d));
        // A supply period is only printed when both ends are set.
        if (invoice.SupplyPeriodFrom is { } pf && invoice.SupplyPeriodTo is { } pt) Meta("Leistungszeitraum: " + Date(pf) + " - " + Date(pt));
        // A full delivery address takes precedence over the delivery country code.
        if (invoice.DeliveryAddress is { } delivery) Meta("Lieferadresse: " + Address(delivery)); else Meta(Line("Lieferland", invoice.DeliveryCountryCode));
        Meta(Line("Kundennummer", invoice.CustomerNumber)); Meta(Line("Bestellnummer", invoice.OrderNumber)); Meta(Line("Käuferreferenz", invoice.BuyerReference)); Meta("Rechnungswährung: " + invoice.CurrencyCode);
        string Money(decimal n) => n.ToString("N2", De) + " " + invoice.CurrencyCode;
        var columns = new[] { 7, 35, 13, 17, 10, 18 };
        var labels = new[] { "Pos.", "Leistung", "Menge", "Einzelpreis netto", "USt.", "Netto gesamt" };
        layout.Space(12);
        // Keeps the header row together with at least 24 pt of following content, so the header is
        // not stranded alone at the bottom of a page.
        layout.EnsureSpace(layout.RowHeight(labels, columns, 8, true) + 24);
        void Header() => layout.Row(labels, columns, 8, true, Ink, White);
        Header();
        for (var index = 0; index < invoice.Lines.Count; index++)
        {
            var line = invoice.Lines[index];
            // A positive discount adds a second line in the description cell, labelled "Rabatt"
            // unless a description is given.
            var description = line.Description; if (line.DiscountNet > 0) description += "\n" + (string.IsNullOrWhiteSpace(line.DiscountDescription) ? "Rabatt" : line.DiscountDescription) + ": -" + Money(line.DiscountNet);
            // Positions of zero or below fall back to the 1-based index. The VAT column shows 0 %
            // unless the tax type is Standard.
            layout.Row(new[] { (line.Position > 0 ? line.Position : index + 1).ToString(De), description, Number(line.Quantity) + "\n" + line.Unit + " (" + line.UnitCode + ")", Number(line.UnitNetPrice) + " " + invoice.CurrencyCode, Number(invoice.TaxType == InvoiceTaxType.Standard ? line.VatRate : 0) + " %", Money(line.NetAmount) }, columns, 9, false, null, null, 2, true, Header);
        }
        layout.Space(15);
        // Totals are collected first so their combined height can be measured and the block kept
        // on one page.
        var totals = new List<(string[] Cells, bool Emphasis)>();
        void Amount(string label, decimal value, bool emphasis = false) => totals.Add((new[] { label, Money(value) }, emphasis));
        Amount("Nettosumme", invoice.NetTotal);
        foreach (var breakdown in invoice.GetVatBreakdown()) Amount("Umsatzsteuer " + Number(breakdown.VatRate) + " % auf " + Money(breakdown.NetAmount), breakdown.VatAmount);
        Amount("Rechnungsbetrag brutto", invoice.GrossTotal, true);
        // A prepayment is printed negated, and only when it is non-zero.
        if (invoice.PrepaymentTotal != 0) Amount("Bereits gezahlt", -invoice.PrepaymentTotal);
        Amount("Offener Zahlbetrag", invoice.AmountDue, true);
        var totalColumns = new[] { 68, 32 };
        layout.EnsureSpace(totals.Sum(row => layout.RowHeight(row.Cells, totalColumns, row.Emphasis ? 12 : 10, row.Emphasis)));
        foreach (var (cells, emphasis) in totals) layout.Row(cells, totalColumns, emphasis ? 12 : 10, emphasis, emphasis ? Pale : null, null, 1);
        layout.Space(18);
        if (invoice.DueDate is { } due) Meta("Fällig am: " + Date(due));
        Meta(invoice.PaymentTermsText);
        if (!string.IsNullOrWhiteSpace(invoice.Iban)) Meta("Zahlungsart: SEPA-Überweisung\nIBAN: " + invoice.Iban.Replace(" ", ""));
        Meta(Line("Verwendungszweck", invoice.PaymentReference));
        foreach (var note in invoice.Notes.Concat(invoice.GetLegalNotes())) Meta(note);
        layout.Space(13); layout.Text("Elektronische Rechnung | Factur-X EN 16931", 8);
        // Without this call, the last page's content stream would never be added to the document.
        layout.FinishPage();
    }

    private sealed partial class InvoiceLayout(PdfDocumentBuilder document, TrueTypeFont regular, TrueTypeFont bold)
    {
        /// <summary>
        /// A4 in points with 40 pt side margins, so Width = 595.28 − 80 = 515.28 and Top = 841.89 −
        /// 42 = 799.89.
        /// </summary>
        const double PageWidth = 595.28, PageHeight = 841.89, Margin = 42, Left = 40, Width = PageWidth - 2 * Left, Top = PageHeight - Margin, Padding = 5;
        PdfContentStreamBuilder page = new();
        double y = Top;
        public void Space(double height) => y -= height;
        /// <summary>
        /// Breaks the page only when the block would cross the bottom margin and could fit on a
        /// fresh page. With y = 100 and height 80, 20 &lt; 42 forces a break. A block taller than
        /// 757.89 never triggers one.
        /// </summary>
        public void EnsureSpace(double height) { if (height <= PageHeight - 2 * Margin && y - height < Margin) FinishPage(); }
        public void FinishPage() { document.AddPage(PageWidth, PageHeight, page); page = new PdfContentStreamBuilder(); y = Top; }
        public void Text(string text, double size = 10, bool strong = false, double after = 0)
        {
            var font = strong ? bold : regular;
            // Each wrapped line checks space on its own, so long text flows across pages. The
            // baseline sits one font size below the cursor.
            foreach (var line in Wrap(text, font, size, Width)) { EnsureSpace(Leading(size)); Draw(line, font, size, Left, y - size, Ink); y -= Leading(size); }
            Space(after);
        }
        public double RowHeight(string[] cells, int[] columns, double size, bool strong)
            => WrapCells(cells, columns, strong ? bold : regular, size).Max(lines => lines.Length) * Leading(size) + 2 * Padding;
        static double Leading(double size) => size * 1.25;
        static string[][] WrapCells(string[] cells, int[] columns, TrueTypeFont font, double size)
            => cells.Select((cell, index) => Wrap(cell, font, size, Width * columns[index] / 100 - 2 * Padding).ToArray()).ToArray();
        static IEnumerable<string> Wrap(string text, TrueTypeFont font, double size, double width)
        {
            // Greedy wrapping per paragraph. An empty paragraph still yields one empty line, so
            // the cursor moves down by one blank line.
            foreach (var paragraph in text.ReplaceLineEndings("\n").Replace("\t", "    ").Split('\n'))
            {
                var remaining = paragraph.AsMemory();
                do
                {
                    int end = 0, lastBreak = -1; double current = 0;
                    foreach (var rune in remaining.Span.EnumerateRunes())
                    {
                        // The end > 0 check puts at least one rune on each line, so a single glyph
                        // wider than the column cannot loop forever.
                        var next = current + Advance(rune, font, size); if (next > width && end > 0) break;
                        if (rune.Value == ' ') lastBreak = end;
                        current = next; end += rune.Utf16SequenceLength;
                    }
                    // Falls back to the last space only when text remains and that space is not at
                    // offset 0. Otherwise the line is cut mid-word.
                    if (end < remaining.Length && lastBreak > 0) end = lastBreak;
                    yield return remaining[..end].ToString().TrimEnd();
                    // Leading spaces of the continuation are dropped, so the next line does not
                    // start indented.
                    remaining = remaining[end..].TrimStart();
                }
                while (!remaining.IsEmpty);
            }
        }
        static double Measure(string text, TrueTypeFont font, double size) => text.EnumerateRunes().Sum(rune => Advance(rune, font, size));
        static double Advance(Rune rune, TrueTypeFont font, double size)
        {
            // Glyph 0 means the font has no mapping for the code point. Such characters are
            // rejected instead of being drawn as a missing-glyph box.
            var glyph = font.GetGlyphId(rune.Value); if (glyph == 0) throw new ArgumentException($"Die Schrift enthält kein Zeichen für U+{rune.Value:X}.");
            // Advance widths are in thousandths of the font size, so 600 units at size 10 is 6 pt.
            return font.GetPdfAdvanceWidth(glyph) * size / 1000;
        }
        void Draw(string line, TrueTypeFont font, double size, double x, double baseline, PdfRgbColor color)
        {
            if (line.Length == 0) return;
            // Each line is emitted as its own text object with the fill colour set first.
            page.SetFillRgb(color.Red, color.Green, color.Blue).BeginText().SetFont(font, size).MoveText(x, baseline).ShowUnicodeText(line).EndText();
        }
    }
}
