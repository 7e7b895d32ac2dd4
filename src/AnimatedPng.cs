using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;

namespace DirtyRaster;

/// <summary>
/// Writes an animated PNG: IHDR, acTL, then per frame an fcTL with the image in IDAT (frame 0,
/// so plain PNG readers show it) or fdAT. Frames replace their area (blend source) and stay in
/// place (dispose none), so a later frame may cover only the area that changed.
/// </summary>
internal static class AnimatedPng
{
    /// <summary>
    /// Disposes each frame bitmap and leaves the output open. plays is written as given, 0 loops
    /// forever. optimize also tries adaptive row filters and, after the first frame, the box of
    /// pixels that changed, keeping whichever compresses smaller; otherwise every frame is whole.
    /// </summary>
    public static void Write(Stream output, int width, int height, int count, Func<int, (Bitmap Image, int DelayMs)> frame, int plays, bool optimize)
    {
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        Chunk(output, "IHDR", header);
        var control = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(control, count);
        BinaryPrimitives.WriteInt32BigEndian(control.AsSpan(4), plays);
        Chunk(output, "acTL", control);
        int sequence = 0;
        byte[]? previous = null;
        for (int index = 0; index < count; index++)
        {
            var (image, delay) = frame(index);
            byte[] pixels;
            int frameWidth;
            using (image)
            {
                pixels = Raster.Read(image);
                frameWidth = image.Width;
            }
            // BGRA to RGBA.
            for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
            var area = new Rectangle(0, 0, frameWidth, pixels.Length / 4 / frameWidth);
            var data = Compress(pixels, frameWidth, area, optimize);
            if (optimize && previous?.Length == pixels.Length && Changed(previous, pixels, frameWidth) is var changed && changed != area)
            {
                var part = Compress(pixels, frameWidth, changed, true);
                if (part.Length < data.Length) (data, area) = (part, changed);
            }
            previous = pixels;
            var fcTL = new byte[26];
            BinaryPrimitives.WriteInt32BigEndian(fcTL, sequence++);
            BinaryPrimitives.WriteInt32BigEndian(fcTL.AsSpan(4), area.Width);
            BinaryPrimitives.WriteInt32BigEndian(fcTL.AsSpan(8), area.Height);
            BinaryPrimitives.WriteInt32BigEndian(fcTL.AsSpan(12), area.X);
            BinaryPrimitives.WriteInt32BigEndian(fcTL.AsSpan(16), area.Y);
            // The delay is num/den seconds: milliseconds over 1000, or hundredths once the
            // milliseconds no longer fit 16 bits (holds reach 655,350 ms).
            bool fine = delay <= ushort.MaxValue;
            BinaryPrimitives.WriteUInt16BigEndian(fcTL.AsSpan(20), (ushort)(fine ? Math.Max(0, delay) : Math.Min(ushort.MaxValue, (int)Math.Round(delay / 10d, MidpointRounding.AwayFromZero))));
            BinaryPrimitives.WriteUInt16BigEndian(fcTL.AsSpan(22), (ushort)(fine ? 1000 : 100));
            Chunk(output, "fcTL", fcTL);
            if (index == 0)
            {
                Chunk(output, "IDAT", data);
                continue;
            }
            var fdAT = new byte[data.Length + 4];
            BinaryPrimitives.WriteInt32BigEndian(fdAT, sequence++);
            data.CopyTo(fdAT, 4);
            Chunk(output, "fdAT", fdAT);
        }
        Chunk(output, "IEND", []);
    }

    /// <summary>Length, type, data and the CRC-32 of type and data.</summary>
    private static void Chunk(Stream output, string type, byte[] data)
    {
        var head = new byte[8];
        var tail = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        var crc = new Crc32();
        crc.Append(head.AsSpan(4));
        crc.Append(data);
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc.GetCurrentHashAsUInt32());
        output.Write(head);
        output.Write(data);
        output.Write(tail);
    }

    /// <summary>The box of pixels that differ between two frames, or the first pixel when none does.</summary>
    private static Rectangle Changed(byte[] before, byte[] after, int width)
    {
        int left = width, top = -1, right = -1, bottom = -1;
        for (int i = 0; i < after.Length; i += 4)
        {
            if (BitConverter.ToInt32(before, i) == BitConverter.ToInt32(after, i)) continue;
            int x = i / 4 % width, y = i / 4 / width;
            if (top < 0) top = y;
            left = Math.Min(left, x); right = Math.Max(right, x); bottom = y;
        }
        return top < 0 ? new Rectangle(0, 0, 1, 1) : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    /// <summary>
    /// The area's RGBA scanlines, each led by its filter byte, in a zlib stream. The fast path uses
    /// filter 0. The optimized one also tries per row the filter with the smallest sum of signed
    /// bytes and keeps the smaller result, since the deflate level alone may be ignored (Mono does).
    /// </summary>
    private static byte[] Compress(byte[] pixels, int width, Rectangle area, bool optimize)
    {
        int stride = width * 4, length = area.Width * 4;
        byte[] Deflate(int filters)
        {
            using var memory = new MemoryStream();
            using (var zlib = new ZLibStream(memory, optimize ? CompressionLevel.Optimal : CompressionLevel.Fastest, true))
            {
                var filtered = new byte[length + 1];
                var best = new byte[length + 1];
                for (int y = 0; y < area.Height; y++)
                {
                    long smallest = long.MaxValue;
                    for (int type = 0; type < filters; type++)
                    {
                        filtered[0] = (byte)type;
                        long sum = 0;
                        for (int x = 0, at = (area.Y + y) * stride + area.X * 4; x < length; x++, at++)
                        {
                            int a = x >= 4 ? pixels[at - 4] : 0, b = y > 0 ? pixels[at - stride] : 0, c = x >= 4 && y > 0 ? pixels[at - stride - 4] : 0;
                            int predictor = type switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, _ => Paeth(a, b, c) };
                            byte value = (byte)(pixels[at] - predictor);
                            filtered[x + 1] = value;
                            sum += Math.Abs((int)(sbyte)value);
                        }
                        if (sum < smallest)
                        {
                            smallest = sum;
                            filtered.CopyTo(best, 0);
                        }
                    }
                    zlib.Write(best, 0, best.Length);
                }
            }
            return memory.ToArray();
        }
        var plain = Deflate(1);
        if (!optimize) return plain;
        var adaptive = Deflate(5);
        return adaptive.Length < plain.Length ? adaptive : plain;
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
