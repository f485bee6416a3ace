// Stands in for the KillerPdf engine (KillerPdf.Engine.Fonts): TrueType fonts (cmap, hmtx, head, hhea, name).
using System.Buffers.Binary;
using System.Text;

namespace KillerPdf.Engine.Fonts;

public sealed class TrueTypeFont
{
    readonly Dictionary<int, int> glyphs = [];
    readonly ushort[] advances;

    internal byte[] Data { get; }
    internal string PostScriptName { get; } = "Font";
    internal int UnitsPerEm { get; }
    internal int[] BoundingBox { get; }
    internal int Ascent { get; }
    internal int Descent { get; }

    TrueTypeFont(byte[] data)
    {
        Data = data;
        var tables = new Dictionary<string, int>();
        for (int i = 0, count = U16(4); i < count; i++)
            tables[Encoding.ASCII.GetString(data, 12 + 16 * i, 4)] = (int)U32(12 + 16 * i + 8);
        int Table(string tag) => tables.TryGetValue(tag, out var offset) ? offset : throw new InvalidDataException($"TrueType table '{tag}' missing.");

        var head = Table("head");
        UnitsPerEm = U16(head + 18);
        BoundingBox = [Scale(S16(head + 36)), Scale(S16(head + 38)), Scale(S16(head + 40)), Scale(S16(head + 42))];
        var hhea = Table("hhea");
        Ascent = Scale(S16(hhea + 4));
        Descent = Scale(S16(hhea + 6));
        var hmtx = Table("hmtx");
        advances = new ushort[U16(hhea + 34)];
        for (var g = 0; g < advances.Length; g++) advances[g] = U16(hmtx + 4 * g);

        var cmap = Table("cmap");
        int format4 = -1, format12 = -1;
        for (int i = 0, count = U16(cmap + 2); i < count; i++)
        {
            var record = cmap + 4 + 8 * i;
            var subtable = cmap + (int)U32(record + 4);
            var (platform, encoding) = (U16(record), U16(record + 2));
            if (U16(subtable) == 12 && (platform == 0 || (platform == 3 && encoding == 10))) format12 = subtable;
            if (U16(subtable) == 4 && (platform == 0 || (platform == 3 && encoding == 1))) format4 = subtable;
        }
        if (format12 >= 0)
            for (long i = 0, groups = U32(format12 + 12); i < groups; i++)
            {
                var group = format12 + 16 + 12 * (int)i;
                for (long c = U32(group), first = c; c <= U32(group + 4); c++) glyphs[(int)c] = (int)(U32(group + 8) + c - first);
            }
        else if (format4 >= 0)
        {
            var segments = U16(format4 + 6) / 2;
            var ends = format4 + 14; var starts = ends + 2 * segments + 2; var deltas = starts + 2 * segments; var ranges = deltas + 2 * segments;
            for (var s = 0; s < segments; s++)
                for (int c = U16(starts + 2 * s); c <= U16(ends + 2 * s) && c != 0xFFFF; c++)
                {
                    var range = U16(ranges + 2 * s);
                    var glyph = range == 0 ? c : U16(ranges + 2 * s + range + 2 * (c - U16(starts + 2 * s)));
                    if (glyph != 0) glyphs[c] = (glyph + S16(deltas + 2 * s)) & 0xFFFF;
                }
        }
        else throw new InvalidDataException("The font has no Unicode cmap.");

        if (tables.TryGetValue("name", out var name))
            for (int i = 0, count = U16(name + 2), strings = name + U16(name + 4); i < count; i++)
            {
                var record = name + 6 + 12 * i;
                if (U16(record + 6) != 6) continue;
                var bytes = data.AsSpan(strings + U16(record + 10), U16(record + 8));
                PostScriptName = U16(record) is 0 or 3 ? Encoding.BigEndianUnicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                break;
            }
    }

    ushort U16(int offset) => BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(offset));
    short S16(int offset) => BinaryPrimitives.ReadInt16BigEndian(Data.AsSpan(offset));
    uint U32(int offset) => BinaryPrimitives.ReadUInt32BigEndian(Data.AsSpan(offset));
    int Scale(int units) => (int)Math.Round(units * 1000.0 / UnitsPerEm);

    public static TrueTypeFont Load(byte[] data) => new(data);

    /// <summary>The glyph for a Unicode code point, 0 (.notdef) where the font has none.</summary>
    public int GetGlyphId(int codePoint) => glyphs.TryGetValue(codePoint, out var glyph) ? glyph : 0;

    /// <summary>The glyph's advance width in text space units (1000 per em).</summary>
    public double GetPdfAdvanceWidth(int glyphId) => advances[Math.Min(glyphId, advances.Length - 1)] * 1000.0 / UnitsPerEm;
}
