namespace DirtyRaster;

/// <summary>
/// Writes an animated GIF89a: full-canvas frames, each with its own palette (exact up to 255
/// colours, median cut beyond), index 0 transparent, and disposal to background so a transparent
/// pixel never shows the frame before it.
/// </summary>
internal static class AnimatedGif
{
    /// <summary>
    /// Disposes each frame bitmap and leaves the output open. plays 1 writes no loop extension;
    /// otherwise the NETSCAPE2.0 loop count is plays - 1, and 0 loops forever.
    /// </summary>
    public static void Write(Stream output, int width, int height, int count, Func<int, (Bitmap Image, int DelayMs)> frame, int plays)
    {
        using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true);
        writer.Write("GIF89a"u8.ToArray());
        writer.Write((ushort)width);
        writer.Write((ushort)height);
        // No global colour table, background index 0, square pixels.
        writer.Write(new byte[3]);
        if (plays != 1)
        {
            writer.Write(new byte[] { 0x21, 0xFF, 11 });
            writer.Write("NETSCAPE2.0"u8.ToArray());
            writer.Write(new byte[] { 3, 1 });
            writer.Write((ushort)(plays <= 0 ? 0 : Math.Min(ushort.MaxValue, plays - 1)));
            writer.Write((byte)0);
        }
        for (int index = 0; index < count; index++)
        {
            var (image, delay) = frame(index);
            byte[] pixels;
            int[] palette;
            Size size;
            using (image)
            {
                size = image.Size;
                (pixels, palette) = Quantize(image);
            }
            // Graphic control: disposal 2 (restore to background) and transparent index 0. The
            // delay is in hundredths of a second.
            writer.Write(new byte[] { 0x21, 0xF9, 4, 2 << 2 | 1 });
            writer.Write((ushort)Math.Max(1, Math.Min(ushort.MaxValue, Math.Round(delay / 10d, MidpointRounding.AwayFromZero))));
            writer.Write(new byte[] { 0, 0 });
            int bits = 1;
            while (1 << bits < palette.Length) bits++;
            writer.Write((byte)0x2C);
            writer.Write(0u);
            writer.Write((ushort)size.Width);
            writer.Write((ushort)size.Height);
            writer.Write((byte)(0x80 | bits - 1));
            for (int entry = 0; entry < 1 << bits; entry++)
            {
                int colour = entry < palette.Length ? palette[entry] : 0;
                writer.Write(new[] { (byte)(colour >> 16), (byte)(colour >> 8), (byte)colour });
            }
            Lzw(writer, pixels, Math.Max(2, bits));
        }
        writer.Write((byte)0x3B);
    }

    /// <summary>
    /// Palette indices per pixel and the RGB palette. Pixels under half alpha take index 0.
    /// Median cut keeps splitting the box with the widest channel at its weighted median; with
    /// 255 colours or fewer every colour ends in a box of its own.
    /// </summary>
    private static (byte[] Pixels, int[] Palette) Quantize(Bitmap image)
    {
        var bgra = Raster.Read(image);
        var counts = new Dictionary<int, int>();
        for (int i = 0; i < bgra.Length; i += 4)
            if (bgra[i + 3] >= 128)
            {
                int colour = bgra[i + 2] << 16 | bgra[i + 1] << 8 | bgra[i];
                counts[colour] = counts.TryGetValue(colour, out int seen) ? seen + 1 : 1;
            }
        var boxes = new List<(KeyValuePair<int, int>[] Colours, int Shift, int Range)>();
        if (counts.Count != 0) boxes.Add(Box(counts.ToArray()));
        while (boxes.Count < 255)
        {
            int widest = 0;
            for (int i = 1; i < boxes.Count; i++) if (boxes[i].Range > boxes[widest].Range) widest = i;
            if (boxes.Count == 0 || boxes[widest].Range == 0) break;
            var (colours, shift, _) = boxes[widest];
            Array.Sort(colours, (a, b) => (a.Key >> shift & 255).CompareTo(b.Key >> shift & 255));
            long half = colours.Sum(colour => (long)colour.Value) / 2, total = 0;
            int split = 1;
            while (split < colours.Length - 1 && (total += colours[split - 1].Value) < half) split++;
            boxes[widest] = Box(colours[..split]);
            boxes.Add(Box(colours[split..]));
        }
        var palette = new int[boxes.Count + 1];
        var lookup = new Dictionary<int, byte>();
        for (int i = 0; i < boxes.Count; i++)
        {
            long weight = 0, red = 0, green = 0, blue = 0;
            foreach (var (colour, count) in boxes[i].Colours)
            {
                weight += count;
                red += (long)(colour >> 16 & 255) * count;
                green += (long)(colour >> 8 & 255) * count;
                blue += (long)(colour & 255) * count;
                lookup[colour] = (byte)(i + 1);
            }
            palette[i + 1] = (int)(red / weight) << 16 | (int)(green / weight) << 8 | (int)(blue / weight);
        }
        var pixels = new byte[bgra.Length / 4];
        for (int i = 0; i < pixels.Length; i++)
            if (bgra[i * 4 + 3] >= 128) pixels[i] = lookup[bgra[i * 4 + 2] << 16 | bgra[i * 4 + 1] << 8 | bgra[i * 4]];
        return (pixels, palette);
    }

    /// <summary>A box with the shift of its widest channel and that channel's range.</summary>
    private static (KeyValuePair<int, int>[], int, int) Box(KeyValuePair<int, int>[] colours)
    {
        (int Shift, int Range) widest = (0, -1);
        foreach (int shift in new[] { 16, 8, 0 })
        {
            int low = 255, high = 0;
            foreach (var colour in colours)
            {
                int value = colour.Key >> shift & 255;
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }
            if (high - low > widest.Range) widest = (shift, high - low);
        }
        return (colours, widest.Shift, widest.Range);
    }

    /// <summary>
    /// Variable-width LZW of up to 12 bits in sub-blocks of at most 255 bytes. A full table is
    /// answered with a clear code.
    /// </summary>
    private static void Lzw(BinaryWriter writer, byte[] pixels, int minimum)
    {
        writer.Write((byte)minimum);
        int clear = 1 << minimum, next = clear + 2, size = minimum + 1, buffer = 0, filled = 0;
        var codes = new Dictionary<int, int>();
        var data = new List<byte>();
        void Emit(int code)
        {
            buffer |= code << filled;
            for (filled += size; filled >= 8; filled -= 8, buffer >>= 8) data.Add((byte)buffer);
            // The code size grows once the next code no longer fits, as decoders expect.
            if (code == clear) size = minimum + 1;
            else if (next >= 1 << size && size < 12) size++;
        }
        Emit(clear);
        int prefix = pixels[0];
        for (int i = 1; i < pixels.Length; i++)
        {
            int key = prefix << 8 | pixels[i];
            if (codes.TryGetValue(key, out int code))
            {
                prefix = code;
                continue;
            }
            Emit(prefix);
            if (next < 4096) codes[key] = next++;
            else
            {
                codes.Clear();
                next = clear + 2;
                Emit(clear);
            }
            prefix = pixels[i];
        }
        Emit(prefix);
        Emit(clear + 1);
        if (filled > 0) data.Add((byte)buffer);
        for (int start = 0; start < data.Count; start += 255)
        {
            int length = Math.Min(255, data.Count - start);
            writer.Write((byte)length);
            writer.Write(data.GetRange(start, length).ToArray());
        }
        writer.Write((byte)0);
    }
}
