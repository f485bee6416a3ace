// Stands in for the KillerPdf engine (KillerPdf.Engine.Authoring): building new documents and page content.
using System.Globalization;
using System.Security;
using System.Text;
using KillerPdf.Engine.Filters;
using KillerPdf.Engine.Fonts;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Syntax;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Authoring;

public sealed record PdfRgbColor(double Red, double Green, double Blue);

public sealed class PdfDocumentMetadata
{
    public string? Title { get; init; }
    public string? Author { get; init; }
    public string? Subject { get; init; }
    public string? Language { get; init; }
    public DateTimeOffset? CreationDate { get; init; }
    public DateTimeOffset? ModificationDate { get; init; }
}

public sealed class PdfIccProfile
{
    internal byte[] Data { get; }
    public int ComponentCount { get; }

    PdfIccProfile(byte[] data)
    {
        if (data.Length < 128 || !data.AsSpan(36, 4).SequenceEqual("acsp"u8)) throw new InvalidDataException("Not an ICC profile.");
        Data = data;
        ComponentCount = Encoding.ASCII.GetString(data, 16, 4) switch
        {
            "GRAY" => 1,
            "RGB " => 3,
            "CMYK" => 4,
            var space => throw new InvalidDataException($"Unsupported ICC colour space '{space}'.")
        };
    }

    public static PdfIccProfile Load(byte[] data) => new(data);
}

/// <summary>A page's content stream; text is shown in glyph ids of the current font (Identity-H).</summary>
public sealed class PdfContentStreamBuilder
{
    readonly StringBuilder content = new();
    TrueTypeFont? font;

    /// <summary>Resource name and the glyphs shown (glyph id to text) per font.</summary>
    internal Dictionary<TrueTypeFont, (string Name, Dictionary<int, string> Glyphs)> Fonts { get; } = [];
    internal byte[] Bytes => Encoding.ASCII.GetBytes(content.ToString());

    PdfContentStreamBuilder Op(string op, params double[] operands)
    {
        foreach (var operand in operands) content.Append(PdfSerializer.Number(operand)).Append(' ');
        content.Append(op).Append('\n');
        return this;
    }

    public PdfContentStreamBuilder SetFillRgb(double red, double green, double blue) => Op("rg", red, green, blue);
    public PdfContentStreamBuilder Rectangle(double x, double y, double width, double height) => Op("re", x, y, width, height);
    public PdfContentStreamBuilder Fill() => Op("f");
    public PdfContentStreamBuilder BeginText() => Op("BT");
    public PdfContentStreamBuilder EndText() => Op("ET");
    public PdfContentStreamBuilder MoveText(double x, double y) => Op("Td", x, y);

    public PdfContentStreamBuilder SetFont(TrueTypeFont font, double size)
    {
        if (!Fonts.TryGetValue(font, out var entry)) Fonts[font] = entry = ("F" + (Fonts.Count + 1), []);
        this.font = font;
        content.Append('/').Append(entry.Name).Append(' ');
        return Op("Tf", size);
    }

    public PdfContentStreamBuilder ShowUnicodeText(string text)
    {
        if (font is null) throw new InvalidOperationException("SetFont must precede ShowUnicodeText.");
        var glyphs = Fonts[font].Glyphs;
        content.Append('<');
        foreach (var rune in text.EnumerateRunes())
        {
            var glyph = font.GetGlyphId(rune.Value);
            glyphs.TryAdd(glyph, rune.ToString());
            content.Append(glyph.ToString("X4"));
        }
        content.Append("> ");
        return Op("Tj");
    }
}

public sealed class PdfDocumentBuilder(PdfVersion version)
{
    readonly List<PdfObject?> objects = [];
    readonly List<(double Width, double Height, PdfContentStreamBuilder Content)> pages = [];
    PdfDocumentMetadata metadata = new();
    PdfDictionary? outputIntent;

    static PdfName N(string name) => new(Encoding.ASCII.GetBytes(name));
    static KeyValuePair<PdfName, PdfObject> E(string key, PdfObject value) => new(N(key), value);
    static PdfDictionary D(params KeyValuePair<PdfName, PdfObject>?[] entries) => new(entries.OfType<KeyValuePair<PdfName, PdfObject>>());
    static PdfArray A(params PdfObject[] items) => new(items);
    static PdfObject R(double value) => value == Math.Floor(value) ? new PdfInteger((long)value) : new PdfReal(value);
    static PdfString Text(string text)
        => text.All(char.IsAscii) ? new(Encoding.ASCII.GetBytes(text), PdfStringForm.Literal) : new([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)], PdfStringForm.Hexadecimal);
    static string Date(DateTimeOffset d) => d.ToString("'D:'yyyyMMddHHmmss", CultureInfo.InvariantCulture) + (d.Offset < TimeSpan.Zero ? "-" : "+") + d.Offset.ToString("hh\\'mm\\'", CultureInfo.InvariantCulture);

    PdfIndirectReference Add(PdfObject? value) { objects.Add(value); return new PdfIndirectReference(objects.Count); }
    static PdfStream Compressed(PdfDictionary dictionary, byte[] data)
        => new(new PdfDictionary(dictionary.Append(E("Filter", N("FlateDecode")))), PdfStreamDecoder.Encode(data));

    public PdfDocumentBuilder SetMetadata(PdfDocumentMetadata metadata) { this.metadata = metadata; return this; }

    /// <summary>The output intent (GTS_PDFA1) with its ICC profile as destination.</summary>
    public PdfDocumentBuilder SetOutputIntent(PdfIccProfile profile, string outputConditionIdentifier, string? outputCondition, string? registryName, string? info)
    {
        var destination = Add(Compressed(D(E("N", new PdfInteger(profile.ComponentCount))), profile.Data));
        outputIntent = D(E("Type", N("OutputIntent")), E("S", N("GTS_PDFA1")), E("OutputConditionIdentifier", Text(outputConditionIdentifier)),
            outputCondition is null ? null : E("OutputCondition", Text(outputCondition)), registryName is null ? null : E("RegistryName", Text(registryName)),
            info is null ? null : E("Info", Text(info)), E("DestOutputProfile", destination));
        return this;
    }

    public PdfDocumentBuilder AddPage(double width, double height, PdfContentStreamBuilder content) { pages.Add((width, height, content)); return this; }

    public byte[] Build()
    {
        var catalog = Add(null);
        var pageTree = Add(null);
        var fonts = new Dictionary<TrueTypeFont, Dictionary<int, string>>();
        foreach (var (font, (_, glyphs)) in pages.SelectMany(p => p.Content.Fonts))
            foreach (var (glyph, text) in glyphs) (fonts.TryGetValue(font, out var all) ? all : fonts[font] = [])[glyph] = text;
        var fontReferences = fonts.ToDictionary(f => f.Key, f => AddFont(f.Key, f.Value));
        var kids = pages.Select(p => Add(D(E("Type", N("Page")), E("Parent", pageTree), E("MediaBox", A(R(0), R(0), R(p.Width), R(p.Height))),
            E("Resources", D(E("Font", new PdfDictionary(p.Content.Fonts.Select(f => E(f.Value.Name, fontReferences[f.Key])))))),
            E("Contents", Add(Compressed(D(), p.Content.Bytes)))))).ToList();
        objects[pageTree.ObjectNumber - 1] = D(E("Type", N("Pages")), E("Kids", new PdfArray(kids)), E("Count", new PdfInteger(kids.Count)));
        var xmp = Encoding.UTF8.GetBytes(Xmp());
        var metadataStream = Add(new PdfStream(D(E("Type", N("Metadata")), E("Subtype", N("XML"))), xmp));
        objects[catalog.ObjectNumber - 1] = D(E("Type", N("Catalog")), E("Pages", pageTree), E("Metadata", metadataStream),
            metadata.Language is null ? null : E("Lang", Text(metadata.Language)), outputIntent is null ? null : E("OutputIntents", A(outputIntent)));
        var info = Add(D(metadata.Title is null ? null : E("Title", Text(metadata.Title)), metadata.Author is null ? null : E("Author", Text(metadata.Author)),
            metadata.Subject is null ? null : E("Subject", Text(metadata.Subject)), metadata.CreationDate is { } created ? E("CreationDate", Text(Date(created))) : null,
            metadata.ModificationDate is { } modified ? E("ModDate", Text(Date(modified))) : null));
        return PdfFileWriter.Write(string.Create(CultureInfo.InvariantCulture, $"{(int)version / 10}.{(int)version % 10}"), objects.Select((o, i) => (i + 1, o!)), [E("Root", catalog), E("Info", info)]);
    }

    /// <summary>Embeds the font whole as a Type0 font (Identity-H) over a CIDFontType2 with widths and a ToUnicode map.</summary>
    PdfIndirectReference AddFont(TrueTypeFont font, Dictionary<int, string> glyphs)
    {
        var file = Add(Compressed(D(E("Length1", new PdfInteger(font.Data.Length))), font.Data));
        var descriptor = Add(D(E("Type", N("FontDescriptor")), E("FontName", N(font.PostScriptName)), E("Flags", new PdfInteger(32)),
            E("FontBBox", A([.. font.BoundingBox.Select(v => (PdfObject)new PdfInteger(v))])), E("ItalicAngle", new PdfInteger(0)),
            E("Ascent", new PdfInteger(font.Ascent)), E("Descent", new PdfInteger(font.Descent)), E("CapHeight", new PdfInteger(font.Ascent)),
            E("StemV", new PdfInteger(80)), E("FontFile2", file)));
        var widths = glyphs.Keys.Order().SelectMany(g => new PdfObject[] { new PdfInteger(g), A(R(Math.Round(font.GetPdfAdvanceWidth(g), 3))) });
        var cid = Add(D(E("Type", N("Font")), E("Subtype", N("CIDFontType2")), E("BaseFont", N(font.PostScriptName)),
            E("CIDSystemInfo", D(E("Registry", Text("Adobe")), E("Ordering", Text("Identity")), E("Supplement", new PdfInteger(0)))),
            E("FontDescriptor", descriptor), E("W", new PdfArray(widths)), E("CIDToGIDMap", N("Identity"))));
        var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
            .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        foreach (var chunk in glyphs.OrderBy(g => g.Key).Chunk(100))
        {
            cmap.Append(chunk.Length).Append(" beginbfchar\n");
            foreach (var (glyph, text) in chunk) cmap.Append('<').Append(glyph.ToString("X4")).Append("> <").Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text))).Append(">\n");
            cmap.Append("endbfchar\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        var toUnicode = Add(Compressed(D(), Encoding.ASCII.GetBytes(cmap.ToString())));
        return Add(D(E("Type", N("Font")), E("Subtype", N("Type0")), E("BaseFont", N(font.PostScriptName)), E("Encoding", N("Identity-H")),
            E("DescendantFonts", A(cid)), E("ToUnicode", toUnicode)));
    }

    string Xmp()
    {
        static string X(string? s) => SecurityElement.Escape(s ?? "");
        static string Iso(DateTimeOffset d) => d.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        var m = metadata;
        var properties = new StringBuilder("<dc:format>application/pdf</dc:format>");
        if (m.Title is not null) properties.Append($"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{X(m.Title)}</rdf:li></rdf:Alt></dc:title>");
        if (m.Author is not null) properties.Append($"<dc:creator><rdf:Seq><rdf:li>{X(m.Author)}</rdf:li></rdf:Seq></dc:creator>");
        if (m.Subject is not null) properties.Append($"<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">{X(m.Subject)}</rdf:li></rdf:Alt></dc:description>");
        if (m.CreationDate is { } created) properties.Append($"<xmp:CreateDate>{Iso(created)}</xmp:CreateDate>");
        if (m.ModificationDate is { } modified) properties.Append($"<xmp:ModifyDate>{Iso(modified)}</xmp:ModifyDate><xmp:MetadataDate>{Iso(modified)}</xmp:MetadataDate>");
        return "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
            + "<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">"
            + properties + "</rdf:Description></rdf:RDF></x:xmpmeta>\n<?xpacket end=\"w\"?>";
    }
}
