/*
 * Holds the cursor state shared by all reader methods and the entry point. Read picks symbol or
 * page reading and turns InvalidDataException or DecoderFallbackException into an empty array.
 */
using System.Text;

namespace DirtyRaster;

internal ref partial struct FireworksPageReader
{
    private readonly ReadOnlySpan<byte> bytes;
    private int position;
    private int groupIndex;

    private FireworksPageReader(ReadOnlySpan<byte> bytes)
    {
        this.bytes = bytes;
    }

    private bool At(ReadOnlySpan<byte> marker)
        => bytes[position..].StartsWith(marker);

    /// <summary>
    /// At the buffer's end End is false, so a loop there reaches Skip, which throws for fewer than
    /// five bytes.
    /// </summary>
    private bool End => position < bytes.Length && bytes[position] == (byte)'}';

    internal static FireworksPage[] Read(
        ReadOnlySpan<byte> payload, int? symbolFrame = null, int pageFrame = 0)
    {
        try
        {
            var reader = new FireworksPageReader(payload);
            return symbolFrame is int frame
                ? reader.ReadSymbols(frame)
                : reader.ReadPages(pageFrame);
        }
        catch (Exception ex) when (
            ex is InvalidDataException or DecoderFallbackException)
        {
            return [];
        }
    }
}
