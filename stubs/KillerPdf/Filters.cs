// Stands in for the KillerPdf engine (KillerPdf.Engine.Filters): stream filters.
using System.IO.Compression;
using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Filters;

public static class PdfStreamDecoder
{
    static readonly PdfName FlateDecode = new("FlateDecode"u8);

    /// <summary>The stream's data with its /Filter undone; throws once the result would exceed <paramref name="maxLength"/> bytes.</summary>
    public static byte[] Decode(PdfStream stream, long maxLength)
    {
        var filters = stream.Dictionary[new PdfName("Filter"u8)] switch
        {
            null => [],
            PdfName name => [name],
            PdfArray array => array.ToList(),
            _ => throw new InvalidDataException("Invalid /Filter.")
        };
        var data = stream.Data;
        foreach (var filter in filters)
        {
            if (!FlateDecode.Equals(filter)) throw new NotSupportedException("Unsupported filter /" + (filter as PdfName)?.ValueAsLatin1());
            using var inflater = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            for (int read; (read = inflater.Read(buffer)) > 0;)
            {
                if (output.Length + read > maxLength) throw new InvalidDataException($"Decoded stream exceeds {maxLength} bytes.");
                output.Write(buffer, 0, read);
            }
            data = output.ToArray();
        }
        if (data.Length > maxLength) throw new InvalidDataException($"Decoded stream exceeds {maxLength} bytes.");
        return data;
    }

    internal static byte[] Encode(byte[] data)
    {
        using var output = new MemoryStream();
        using (var deflater = new ZLibStream(output, CompressionLevel.Optimal)) deflater.Write(data);
        return output.ToArray();
    }
}
