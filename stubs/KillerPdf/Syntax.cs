// Stands in for the KillerPdf engine (KillerPdf.Engine.Syntax): file versions, writing and reading PDF objects.
using System.Globalization;
using System.Text;
using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Syntax;

public enum PdfVersion
{
    Pdf17 = 17
}

internal static class PdfSerializer
{
    static readonly byte[] Delimiters = "()<>[]{}/%#"u8.ToArray();

    public static void Write(Stream output, string text) => output.Write(Encoding.ASCII.GetBytes(text));

    public static string Number(double value) => Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

    public static void Write(Stream output, PdfObject value)
    {
        switch (value)
        {
            case PdfName name:
                output.WriteByte((byte)'/');
                foreach (var b in name.Bytes)
                    if (b is < 0x21 or > 0x7E || Delimiters.Contains(b)) Write(output, "#" + b.ToString("X2")); else output.WriteByte(b);
                break;
            case PdfString { Form: PdfStringForm.Hexadecimal } hex:
                Write(output, "<" + Convert.ToHexString(hex.Bytes) + ">");
                break;
            case PdfString literal:
                output.WriteByte((byte)'(');
                foreach (var b in literal.Bytes)
                {
                    if (b is (byte)'(' or (byte)')' or (byte)'\\') output.WriteByte((byte)'\\');
                    if (b == '\r') Write(output, "\\r"); else if (b == '\n') Write(output, "\\n"); else output.WriteByte(b);
                }
                output.WriteByte((byte)')');
                break;
            case PdfInteger integer: Write(output, integer.Value.ToString(CultureInfo.InvariantCulture)); break;
            case PdfReal real: Write(output, Number(real.Value)); break;
            case PdfBoolean boolean: Write(output, boolean.Value ? "true" : "false"); break;
            case PdfNull: Write(output, "null"); break;
            case PdfIndirectReference reference: Write(output, $"{reference.ObjectNumber} {reference.Generation} R"); break;
            case PdfArray array:
                output.WriteByte((byte)'[');
                foreach (var item in array) { Write(output, item); output.WriteByte((byte)' '); }
                output.WriteByte((byte)']');
                break;
            case PdfDictionary dictionary:
                Write(output, "<<");
                foreach (var (key, item) in dictionary) { Write(output, key); output.WriteByte((byte)' '); Write(output, item); output.WriteByte((byte)'\n'); }
                Write(output, ">>");
                break;
            case PdfStream stream:
                var entries = stream.Dictionary.Where(e => e.Key.ValueAsLatin1() != "Length").Append(new(new PdfName("Length"u8), new PdfInteger(stream.Data.Length)));
                Write(output, new PdfDictionary(entries));
                Write(output, "\nstream\n");
                output.Write(stream.Data);
                Write(output, "\nendstream");
                break;
            default: throw new NotSupportedException(value.GetType().Name);
        }
    }
}

/// <summary>Reads PDF objects from a file's bytes; indirect stream lengths are looked up through <c>resolve</c>.</summary>
internal sealed class PdfParser(byte[] data, int position, Func<PdfIndirectReference, PdfObject?> resolve)
{
    public int Position => position;

    static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';
    Exception Error(string what) => new InvalidDataException($"PDF syntax error at offset {position}: {what}");

    public void SkipWhite()
    {
        while (position < data.Length)
        {
            if (IsWhite(data[position])) position++;
            else if (data[position] == '%') while (position < data.Length && data[position] is not (10 or 13)) position++;
            else break;
        }
    }

    public string Keyword()
    {
        SkipWhite();
        var start = position;
        while (position < data.Length && !IsWhite(data[position]) && !IsDelimiter(data[position])) position++;
        return Encoding.ASCII.GetString(data, start, position - start);
    }

    public void Expect(string keyword) { if (Keyword() != keyword) throw Error("expected " + keyword); }

    public bool PeekKeyword(string keyword)
    {
        var saved = position;
        var found = Keyword() == keyword;
        position = saved;
        return found;
    }

    public PdfObject ReadObject()
    {
        SkipWhite();
        if (position >= data.Length) throw Error("unexpected end of file");
        var c = data[position];
        switch (c)
        {
            case (byte)'/':
                position++;
                var name = new List<byte>();
                while (position < data.Length && !IsWhite(data[position]) && !IsDelimiter(data[position]))
                {
                    if (data[position] == '#') { name.Add(Convert.FromHexString(Encoding.ASCII.GetString(data, position + 1, 2))[0]); position += 3; }
                    else name.Add(data[position++]);
                }
                return new PdfName(name.ToArray());
            case (byte)'(':
                return ReadLiteral();
            case (byte)'<' when position + 1 < data.Length && data[position + 1] == '<':
                position += 2;
                var entries = new List<KeyValuePair<PdfName, PdfObject>>();
                while (true)
                {
                    SkipWhite();
                    if (data[position] == '>') { position += 2; break; }
                    if (ReadObject() is not PdfName key) throw Error("dictionary key is not a name");
                    entries.Add(new(key, ReadObject()));
                }
                var dictionary = new PdfDictionary(entries);
                return PeekKeyword("stream") ? ReadStream(dictionary) : dictionary;
            case (byte)'<':
                var end = Array.IndexOf(data, (byte)'>', position);
                var hex = new string(Encoding.ASCII.GetString(data, position + 1, end - position - 1).Where(char.IsAsciiHexDigit).ToArray());
                position = end + 1;
                return new PdfString(Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex + "0"), PdfStringForm.Hexadecimal);
            case (byte)'[':
                position++;
                var items = new List<PdfObject>();
                while (true)
                {
                    SkipWhite();
                    if (data[position] == ']') { position++; break; }
                    items.Add(ReadObject());
                }
                return new PdfArray(items);
        }
        var word = Keyword();
        switch (word)
        {
            case "true": return new PdfBoolean(true);
            case "false": return new PdfBoolean(false);
            case "null": return PdfNull.Instance;
            case "": throw Error("unexpected character '" + (char)c + "'");
        }
        if (!long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
            return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) ? new PdfReal(real) : throw Error("unknown token " + word);
        var afterNumber = position;
        if (int.TryParse(Keyword(), NumberStyles.None, CultureInfo.InvariantCulture, out var generation) && Keyword() == "R")
            return new PdfIndirectReference((int)integer, generation);
        position = afterNumber;
        return new PdfInteger(integer);
    }

    PdfString ReadLiteral()
    {
        var bytes = new List<byte>();
        var depth = 0;
        position++;
        while (true)
        {
            var b = data[position++];
            if (b == ')' && depth == 0) break;
            if (b == '(') depth++;
            if (b == ')') depth--;
            if (b != '\\') { bytes.Add(b); continue; }
            var e = data[position++];
            switch (e)
            {
                case (byte)'n': bytes.Add(10); break;
                case (byte)'r': bytes.Add(13); break;
                case (byte)'t': bytes.Add(9); break;
                case (byte)'b': bytes.Add(8); break;
                case (byte)'f': bytes.Add(12); break;
                case 13: if (data[position] == 10) position++; break;
                case 10: break;
                case >= (byte)'0' and <= (byte)'7':
                    var value = e - '0';
                    for (var k = 0; k < 2 && data[position] is >= (byte)'0' and <= (byte)'7'; k++) value = value * 8 + data[position++] - '0';
                    bytes.Add((byte)value);
                    break;
                default: bytes.Add(e); break;
            }
        }
        return new PdfString(bytes.ToArray(), PdfStringForm.Literal);
    }

    PdfStream ReadStream(PdfDictionary dictionary)
    {
        Expect("stream");
        if (data[position] == 13) position++;
        if (data[position] == 10) position++;
        var length = dictionary[new PdfName("Length"u8)] switch
        {
            PdfInteger direct => direct.Value,
            PdfIndirectReference reference when resolve(reference) is PdfInteger indirect => indirect.Value,
            _ => throw Error("stream without /Length")
        };
        if (length < 0 || position + length > data.Length) throw Error("stream length out of range");
        var content = data.AsSpan(position, (int)length).ToArray();
        position += (int)length;
        Expect("endstream");
        return new PdfStream(dictionary, content);
    }
}
