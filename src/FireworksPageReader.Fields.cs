/*
 * Low-level readers for the tagged stream. Each record is four characters, whose last names the
 * kind ('v' container, 's' string, 'b', 'f' or 'i' atom), then '{', a payload and '}'. Typed
 * readers parse the payload and give a neutral value on bad content. Structural errors throw
 * InvalidDataException for Read to catch.
 */
using System.Buffers.Binary;
using System.Text;

namespace DirtyRaster;

internal ref partial struct FireworksPageReader
{
    /// <summary>
    /// Big-endian UTF-16 without a byte order mark that throws on invalid bytes instead of
    /// substituting them.
    /// </summary>
    private static readonly Encoding Utf16 = new UnicodeEncoding(true, false, true);

    private float Number()
    {
        position += 5;
        return float.TryParse(
            TakeAtom(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : float.NaN;
    }

    private string? ReadName()
    {
        position += 5;
        var bytes = TakeString();
        // A name must be 1–1024 bytes; blank text or text with control characters yields null.
        var text = bytes is [_, ..] and { Length: <= 1024 } ? Utf16.GetString(bytes) : null;
        return string.IsNullOrWhiteSpace(text) || text.Any(char.IsControl) ? null : text;
    }

    /// <summary>
    /// Accepts only plain decimal digits; zero, negative or unparsable values give 0.
    /// </summary>
    private int ReadDimension()
    {
        position += 5;
        return int.TryParse(
            TakeAtom(),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value) && value > 0
            ? value
            : 0;
    }

    /// <summary>
    /// Skips one record of any kind, recursing into containers; nesting deeper than 128 or an
    /// unknown kind throws.
    /// </summary>
    private void Skip(int depth = 0)
    {
        if (depth >= 128 || bytes.Length - position < 5 || bytes[position + 4] != (byte)'{')
            throw new InvalidDataException();
        var kind = bytes[position + 3];
        position += 5;
        switch (kind)
        {
            case (byte)'v':
                while (!End)
                    Skip(depth + 1);
                position++;
                break;
            case (byte)'s':
                TakeString();
                break;
            case (byte)'b' or (byte)'f' or (byte)'i':
                TakeAtom();
                break;
            default:
                throw new InvalidDataException();
        }
    }

    private ReadOnlySpan<byte> TakeAtom()
    {
        var length = bytes[position..].IndexOf((byte)'}');
        if (length < 0)
            throw new InvalidDataException();
        var start = position;
        position += length + 1;
        return bytes.Slice(start, length);
    }

    private ReadOnlySpan<byte> TakeString()
    {
        if (bytes.Length - position < 3)
            throw new InvalidDataException();
        // The two-byte prefix counts UTF-16 units, so a prefix of 3 means 6 bytes, and the byte
        // after them must be '}'.
        var length = BinaryPrimitives.ReadUInt16BigEndian(bytes[position..]) * 2;
        position += 2;
        if (length >= bytes.Length - position || bytes[position + length] != (byte)'}')
            throw new InvalidDataException();
        var start = position;
        position += length + 1;
        return bytes.Slice(start, length);
    }
}
