/*
 * Recognises PNG files that carry the extra chunks this program edits, and pulls group names,
 * layer names and pages out of their compressed metadata. Read and IsEditable walk the chunk list
 * (4-byte big-endian length, 4-byte type, data, 4-byte trailer) and accept a file only when a
 * zero-length IEND is reached after an IDAT chunk, an mkTS chunk and an mkBF chunk carrying the
 * expected marker have appeared. ReadNames validates again, inflates the first mkTS chunk under a
 * 16 MiB cap, and hands the result to FindNames and FireworksPageReader.
 */
namespace DirtyRaster;

static class FireworksPng
{
    public const string Entry = "source/fireworks.png";
    /// <summary>
    /// Upper bound on file size in bytes; it also keeps every chunk offset and length within int
    /// range.
    /// </summary>
    public const int Limit = 64 * 1024 * 1024;
    const int MetadataLimit = 16 * 1024 * 1024;
    /// <summary>
    /// Big-endian UTF-16 without a byte-order mark that throws on invalid sequences, so FindNames
    /// can skip a malformed name instead of producing replacement characters.
    /// </summary>
    static readonly System.Text.Encoding StrictUtf16 = new System.Text.UnicodeEncoding(true, false, true);
    public static byte[]? Read(string path)
    {
        // A wrong extension, an oversized file or a failed structural check gives null; I/O
        // failures while opening or reading still throw.
        if (!Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)) return null;
        using var file = File.OpenRead(path);
        if (file.Length > Limit) return null;
        var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes);
        return IsEditable(bytes) ? bytes : null;
    }
    public static bool IsEditable(ReadOnlySpan<byte> bytes)
    {
        ReadOnlySpan<byte> pngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!bytes.StartsWith(pngSignature) || bytes.Length > Limit) return false;
        bool background = false, thumbnail = false, imageData = false;
        // Each pass needs at least 12 bytes for a chunk's length, type and trailer; a buffer that
        // runs out before IEND falls through to false.
        for (int offset = 8; offset <= bytes.Length - 12;)
        {
            uint uintLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset, 4));
            // Rejects a chunk whose data would run past the buffer; comparing as uint also rejects
            // a length with the top bit set instead of turning it negative.
            if (uintLength > (uint)(bytes.Length - offset - 12)) return false;
            int length = (int)uintLength;
            var type = bytes.Slice(offset + 4, 4);
            // The first chunk must be a 13-byte IHDR, as the PNG standard requires.
            if (offset == 8 && (!type.SequenceEqual("IHDR"u8) || length != 13)) return false;
            if (type.SequenceEqual("mkBF"u8) && length >= 4)
                background |= System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset + 8, 4)) == 0xFADECAFE;
            if (type.SequenceEqual("mkTS"u8) && length > 2) thumbnail = true;
            if (type.SequenceEqual("IDAT"u8)) imageData = true;
            if (type.SequenceEqual("IEND"u8))
                return length == 0 && background && thumbnail && imageData;
            offset += length + 12; // offset + 12 <= Length cannot overflow.
        }
        return false;
    }
    internal static (string[] Groups, string[] Layers, FireworksPage[] Pages) ReadNames(byte[] source, int? symbolFrame = null, int pageFrame = 0)
    {
        if (!IsEditable(source)) throw new InvalidDataException("This is not a supported Fireworks PNG.");
        for (int offset = 8; offset <= source.Length - 12;)
        {
            // A signed read is enough here because IsEditable already bounded every length by the
            // buffer size.
            int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(source.AsSpan(offset, 4));
            if (source.AsSpan(offset + 4, 4).SequenceEqual("mkTS"u8))
            {
                // Chunk data starts 8 bytes past the chunk start; the first mkTS chunk found is
                // the one decoded.
                using var compressed = new MemoryStream(source, offset + 8, length);
                using var decompressor = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionMode.Decompress);
                using var decompressed = new MemoryStream();
                var buffer = new byte[64 * 1024]; int count;
                while ((count = decompressor.Read(buffer)) != 0)
                {
                    // Checks before writing, so decompression stops once the total would pass 16
                    // MiB, bounding memory for highly compressed input.
                    if (decompressed.Length + count > MetadataLimit)
                        throw new InvalidDataException("Fireworks source metadata exceeds 16 MiB.");
                    decompressed.Write(buffer, 0, count);
                }
                // GetBuffer avoids a copy; the slice trims the stream's unused capacity.
                var data = decompressed.GetBuffer().AsSpan(0, (int)decompressed.Length);
                if (!data.StartsWith("MKBv{"u8))
                    throw new InvalidDataException("Unsupported Fireworks source metadata.");
                // With a symbol frame requested, only pages are returned and both name lists are
                // empty.
                if (symbolFrame.HasValue) return ([], [], FireworksPageReader.Read(data, symbolFrame));
                return (FindNames(data, "PGNs{"u8, "}IMPb{"u8), FindNames(data, "LNMs{"u8, "}LLLi{"u8),
                    FireworksPageReader.Read(data, null, pageFrame));
            }
            offset += length + 12;
        }
        throw new InvalidDataException("No Fireworks source metadata found.");
    }
    static string[] FindNames(ReadOnlySpan<byte> data, ReadOnlySpan<byte> tag, ReadOnlySpan<byte> suffix)
    {
        var names = new List<string>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        int index;
        // Stops after 1024 distinct names or when no further tag occurs; every iteration narrows
        // data past the tag, so the search always moves forward.
        while (names.Count < 1024 && (index = data.IndexOf(tag)) >= 0)
        {
            data = data[(index + tag.Length)..];
            if (data.Length < 2) break;
            // The two bytes after the tag count UTF-16 code units, so 3 means a 6-byte name; the
            // record is accepted only if it is 1 to 1024 bytes long and immediately followed by
            // the suffix.
            int length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data) * 2;
            if (length > 0 && length <= 1024 && data.Length >= 2 + length
                && data[(2 + length)..].StartsWith(suffix))
            {
                string name;
                try { name = StrictUtf16.GetString(data.Slice(2, length)); }
                catch (System.Text.DecoderFallbackException) { continue; }
                // Blank names, names containing control characters and ordinal duplicates are
                // dropped, keeping first-seen order.
                if (!string.IsNullOrWhiteSpace(name) && !name.Any(char.IsControl) && seen.Add(name)) names.Add(name);
                data = data[(2 + length)..];
            }
        }
        return [.. names];
    }
}
