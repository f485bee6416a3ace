// Stands in for the KillerPdf engine (KillerPdf.Engine.Documents): opening existing files and incremental updates.
using System.Globalization;
using System.Text;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Syntax;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Documents;

/// <summary>A PDF file read through its cross-reference tables (the newest revision wins) and its trailer.</summary>
public sealed class PdfDocument
{
    static readonly PdfName Prev = new("Prev"u8);
    readonly Dictionary<int, (long Offset, int Generation)> xref = [];
    readonly Dictionary<int, PdfObject?> cache = [];

    internal byte[] Bytes { get; }
    internal long StartXref { get; }
    internal string Version { get; }
    public PdfDictionary Trailer { get; }

    PdfDocument(byte[] bytes)
    {
        Bytes = bytes;
        if (!bytes.AsSpan().StartsWith("%PDF-"u8)) throw new InvalidDataException("Not a PDF file.");
        Version = Encoding.ASCII.GetString(bytes, 5, 3);
        var tail = bytes.AsSpan().LastIndexOf("startxref"u8);
        if (tail < 0) throw new InvalidDataException("startxref missing.");
        var parser = new PdfParser(bytes, tail + 9, Resolve);
        StartXref = long.Parse(parser.Keyword(), CultureInfo.InvariantCulture);
        var seen = new HashSet<long>();
        for (long? section = StartXref; section is { } offset && seen.Add(offset);)
        {
            var trailer = ReadSection(offset);
            Trailer ??= trailer;
            section = trailer[Prev] is PdfInteger prev ? prev.Value : null;
        }
    }

    public static PdfDocument Open(byte[] bytes) => new(bytes);

    PdfDictionary ReadSection(long offset)
    {
        var parser = new PdfParser(Bytes, checked((int)offset), Resolve);
        parser.Expect("xref");
        while (!parser.PeekKeyword("trailer"))
        {
            var start = int.Parse(parser.Keyword(), CultureInfo.InvariantCulture);
            var count = int.Parse(parser.Keyword(), CultureInfo.InvariantCulture);
            for (var number = start; number < start + count; number++)
            {
                var position = long.Parse(parser.Keyword(), CultureInfo.InvariantCulture);
                var generation = int.Parse(parser.Keyword(), CultureInfo.InvariantCulture);
                var kind = parser.Keyword();
                if (!xref.ContainsKey(number) && number != 0) xref[number] = (kind == "n" ? position : -1, generation);
            }
        }
        parser.Expect("trailer");
        return parser.ReadObject() as PdfDictionary ?? throw new InvalidDataException("Trailer is not a dictionary.");
    }

    internal IEnumerable<int> ObjectNumbers => xref.Where(e => e.Value.Offset >= 0).Select(e => e.Key);
    internal int Size => xref.Count == 0 ? 1 : xref.Keys.Max() + 1;
    internal int Generation(int number) => xref.TryGetValue(number, out var entry) ? entry.Generation : 0;

    /// <summary>The object the reference points to, or null for a free or unknown object.</summary>
    public PdfObject? Resolve(PdfIndirectReference reference)
    {
        if (cache.TryGetValue(reference.ObjectNumber, out var cached)) return cached;
        if (!xref.TryGetValue(reference.ObjectNumber, out var entry) || entry.Offset < 0) return null;
        cache[reference.ObjectNumber] = null;
        var parser = new PdfParser(Bytes, checked((int)entry.Offset), Resolve);
        if (int.Parse(parser.Keyword(), CultureInfo.InvariantCulture) != reference.ObjectNumber) throw new InvalidDataException($"Object {reference.ObjectNumber} is not at its offset.");
        parser.Keyword();
        parser.Expect("obj");
        return cache[reference.ObjectNumber] = parser.ReadObject();
    }
}

/// <summary>Collects new and replaced objects and appends them to the original file as a new revision.</summary>
public sealed class PdfIncrementalUpdateBuilder(PdfDocument document)
{
    readonly SortedDictionary<int, PdfObject> changes = [];
    int next = document.Size;

    public PdfIndirectReference AddObject(PdfObject value)
    {
        changes[next] = value;
        return new PdfIndirectReference(next++);
    }

    public void ReplaceObject(int objectNumber, PdfObject value) => changes[objectNumber] = value;

    public byte[] Build() => PdfFileWriter.Append(document.Bytes, changes.Select(c => (c.Key, c.Value)), document.Trailer, document.StartXref, next);
}
