// Stands in for the KillerPdf engine (KillerPdf.Engine.Objects): the PDF object model.
using System.Collections;
using System.Text;

namespace KillerPdf.Engine.Objects;

public abstract class PdfObject
{
}

public enum PdfStringForm
{
    Literal,
    Hexadecimal
}

public sealed class PdfName : PdfObject, IEquatable<PdfName>
{
    internal readonly byte[] Bytes;

    public PdfName(ReadOnlySpan<byte> utf8) => Bytes = utf8.ToArray();

    public string ValueAsLatin1() => Encoding.Latin1.GetString(Bytes);
    public bool Equals(PdfName? other) => other is not null && Bytes.AsSpan().SequenceEqual(other.Bytes);
    public override bool Equals(object? obj) => Equals(obj as PdfName);
    public override int GetHashCode() { var hash = new HashCode(); hash.AddBytes(Bytes); return hash.ToHashCode(); }
}

public sealed class PdfDictionary : PdfObject, IEnumerable<KeyValuePair<PdfName, PdfObject>>
{
    private readonly List<KeyValuePair<PdfName, PdfObject>> entries = [];

    /// <summary>Later entries with the same key replace earlier ones.</summary>
    public PdfDictionary(IEnumerable<KeyValuePair<PdfName, PdfObject>> entries)
    {
        foreach (var entry in entries)
        {
            var index = this.entries.FindIndex(e => e.Key.Equals(entry.Key));
            if (index >= 0) this.entries[index] = entry; else this.entries.Add(entry);
        }
    }

    public PdfObject? this[PdfName key] => entries.FirstOrDefault(e => e.Key.Equals(key)).Value;

    public IEnumerator<KeyValuePair<PdfName, PdfObject>> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class PdfArray(IEnumerable<PdfObject> items) : PdfObject, IEnumerable<PdfObject>
{
    private readonly List<PdfObject> items = [.. items];

    public IEnumerator<PdfObject> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class PdfString(ReadOnlySpan<byte> bytes, PdfStringForm form) : PdfObject
{
    internal readonly byte[] Bytes = bytes.ToArray();
    internal readonly PdfStringForm Form = form;
}

public sealed class PdfInteger(long value) : PdfObject
{
    internal readonly long Value = value;
}

internal sealed class PdfReal(double value) : PdfObject
{
    internal readonly double Value = value;
}

internal sealed class PdfBoolean(bool value) : PdfObject
{
    internal readonly bool Value = value;
}

internal sealed class PdfNull : PdfObject
{
    internal static readonly PdfNull Instance = new();
}

/// <summary>A stream: its dictionary and its data as stored (still encoded by the dictionary's /Filter).</summary>
public sealed class PdfStream(PdfDictionary dictionary, byte[] data) : PdfObject
{
    public PdfDictionary Dictionary { get; } = dictionary;
    internal readonly byte[] Data = data;
}

public sealed class PdfIndirectReference(int objectNumber, int generation = 0) : PdfObject
{
    public int ObjectNumber { get; } = objectNumber;
    internal readonly int Generation = generation;
}
