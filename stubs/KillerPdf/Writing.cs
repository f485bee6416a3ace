// Stands in for the KillerPdf engine (KillerPdf.Engine.Writing): writing whole files and cross-reference sections.
using System.Security.Cryptography;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Syntax;

namespace KillerPdf.Engine.Writing;

public sealed class PdfDocumentWriteOptions
{
    /// <summary>Keeps the trailer's /ID; otherwise a new one is computed from the written objects.</summary>
    public bool PreserveDocumentIdentifiers { get; init; }
}

public static class PdfDocumentWriter
{
    /// <summary>Rewrites the document in full: every object in use once, one cross-reference table, no earlier revisions.</summary>
    public static byte[] Write(PdfDocument document, PdfDocumentWriteOptions options)
    {
        var objects = document.ObjectNumbers.Order().Select(n => (n, document.Resolve(new PdfIndirectReference(n, document.Generation(n))))).Where(o => o.Item2 is not null).Select(o => (o.n, o.Item2!));
        var kept = document.Trailer.Where(e => e.Key.ValueAsLatin1() is "Root" or "Info" || (e.Key.ValueAsLatin1() == "ID" && options.PreserveDocumentIdentifiers));
        return PdfFileWriter.Write(document.Version, objects, kept);
    }
}

internal static class PdfFileWriter
{
    static readonly PdfName Size = new("Size"u8), Prev = new("Prev"u8), Id = new("ID"u8);

    /// <summary>A complete file; a missing /ID is derived from the written bytes.</summary>
    public static byte[] Write(string version, IEnumerable<(int Number, PdfObject Value)> objects, IEnumerable<KeyValuePair<PdfName, PdfObject>> trailer)
    {
        using var output = new MemoryStream();
        output.Write($"%PDF-{version}\n%\u00e2\u00e3\u00cf\u00d3\n".Select(c => (byte)c).ToArray());
        var offsets = WriteObjects(output, objects);
        var entries = trailer.ToList();
        if (!entries.Any(e => e.Key.Equals(Id)))
        {
            var hash = new PdfString(MD5.HashData(output.ToArray()), PdfStringForm.Hexadecimal);
            entries.Add(new(Id, new PdfArray([hash, hash])));
        }
        var size = offsets.Count == 0 ? 1 : offsets.Keys.Max() + 1;
        WriteTail(output, offsets, Enumerable.Range(0, size), entries, size, null);
        return output.ToArray();
    }

    /// <summary>Appends an incremental update: the objects, a cross-reference section for them alone and a trailer with /Prev.</summary>
    public static byte[] Append(byte[] original, IEnumerable<(int Number, PdfObject Value)> objects, PdfDictionary previousTrailer, long previousXref, int size)
    {
        using var output = new MemoryStream();
        output.Write(original);
        if (original.Length > 0 && original[^1] is not (10 or 13)) output.WriteByte(10);
        var offsets = WriteObjects(output, objects);
        var entries = previousTrailer.Where(e => e.Key.ValueAsLatin1() is not ("Size" or "Prev" or "XRefStm")).ToList();
        WriteTail(output, offsets, offsets.Keys.Order(), entries, size, previousXref);
        return output.ToArray();
    }

    static Dictionary<int, long> WriteObjects(MemoryStream output, IEnumerable<(int Number, PdfObject Value)> objects)
    {
        var offsets = new Dictionary<int, long>();
        foreach (var (number, value) in objects)
        {
            offsets[number] = output.Position;
            PdfSerializer.Write(output, $"{number} 0 obj\n");
            PdfSerializer.Write(output, value);
            PdfSerializer.Write(output, "\nendobj\n");
        }
        return offsets;
    }

    static void WriteTail(MemoryStream output, Dictionary<int, long> offsets, IEnumerable<int> numbers, List<KeyValuePair<PdfName, PdfObject>> trailer, int size, long? previousXref)
    {
        var xref = output.Position;
        PdfSerializer.Write(output, "xref\n");
        var list = numbers.ToList();
        for (var start = 0; start < list.Count;)
        {
            var end = start;
            while (end + 1 < list.Count && list[end + 1] == list[end] + 1) end++;
            PdfSerializer.Write(output, $"{list[start]} {end - start + 1}\n");
            for (var k = start; k <= end; k++)
                PdfSerializer.Write(output, offsets.TryGetValue(list[k], out var offset) ? $"{offset:D10} 00000 n\r\n" : $"0000000000 {(list[k] == 0 ? 65535 : 0):D5} f\r\n");
            start = end + 1;
        }
        trailer.Insert(0, new(Size, new PdfInteger(size)));
        if (previousXref is { } prev) trailer.Add(new(Prev, new PdfInteger(prev)));
        PdfSerializer.Write(output, "trailer\n");
        PdfSerializer.Write(output, new PdfDictionary(trailer));
        PdfSerializer.Write(output, $"\nstartxref\n{xref}\n%%EOF\n");
    }
}
