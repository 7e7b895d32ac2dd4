/*
 * Reads 8-bit RGB or grayscale PSD files into a Picture of layers, or reads only the canvas size
 * from the fixed header. Open loads the whole file and validates it with ReadHeader. It parses
 * every layer record with ReadEntry and ReadMask, then turns each record's channel data into
 * bitmaps through Decode, BitmapFromPlanes and MaskBitmap. A stack of open groups, built while
 * walking the records, gives each layer its group path, ids, visibility, opacities, blend modes
 * and group masks. When no image layer results, the merged image after the layer block becomes a
 * single "Composite" layer. Features that cannot be reproduced set an approximate flag that is
 * returned with the picture.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace DirtyRaster;

internal static partial class Psd
{
    /// <summary>
    /// Running cap on the sum of layer and mask pixels in one import; the composite check compares
    /// width × height × channels against four times this value.
    /// </summary>
    private const int PixelBudget = 60_000_000;
    /// <summary>
    /// Checked before any read, which also keeps the file length within int range for the buffer
    /// allocation in Open.
    /// </summary>
    private const int FileBudget = 256 * 1024 * 1024;

    /// <summary>
    /// Reads just the 26 header bytes that ReadHeader consumes: 4 signature, 2 version, 6 skipped,
    /// 2 channels, 4 height, 4 width, 2 depth and 2 mode.
    /// </summary>
    public static Size ReadCanvasSize(string path)
    {
        using var input = File.OpenRead(path);
        if (input.Length > FileBudget) throw new InvalidDataException("PSD files must be 256 MiB or smaller.");
        byte[] header = new byte[26];
        input.ReadExactly(header);
        var reader = new Reader(header);
        var (width, height, _, _) = ReadHeader(reader);
        return new Size(width, height);
    }

    /// <summary>
    /// Accepts only signature "8BPS" with version 1, depth 8 and mode 1 (grayscale) or 3 (RGB), and
    /// needs at least 1 or 3 channels respectively but no more than 56.
    /// </summary>
    private static (int Width, int Height, int Channels, bool Gray) ReadHeader(Reader file)
    {
        if (file.Key() != "8BPS" || file.UShort() != 1) throw new InvalidDataException("Choose a PSD file. PSB is unsupported.");
        file.Take(6);
        int channels = file.UShort(); int height = file.Int(); int width = file.Int(); int depth = file.UShort(); int mode = file.UShort();
        bool gray = mode == 1;
        int required = gray ? 1 : 3;
        if (depth != 8 || mode is not (1 or 3)) throw new InvalidDataException("PSD import supports 8-bit RGB and grayscale documents.");
        if (!Raster.ValidSize(width, height) || channels < required || channels > 56) throw new InvalidDataException("PSD canvas dimensions or channel count are unsupported.");
        return (width, height, channels, gray);
    }

    /// <summary>
    /// Returns the picture and whether anything was dropped or simplified. Any exception disposes
    /// the partly built picture and is rethrown.
    /// </summary>
    public static (Picture Picture, bool Approximate) Open(string path)
    {
        using var input = File.OpenRead(path);
        if (input.Length > FileBudget) throw new InvalidDataException("PSD files must be 256 MiB or smaller.");
        // The cast cannot overflow because the length was just checked against FileBudget.
        byte[] file = new byte[(int)input.Length];
        input.ReadExactly(file);
        var r = new Reader(file);
        var header = ReadHeader(r); int width = header.Width, height = header.Height, channels = header.Channels; bool gray = header.Gray;
        int required = gray ? 1 : 3;
        r.Block(); r.Block(); // skip resources and color mode data
        // The third length-prefixed block holds the layer records; everything after it in r is the
        // merged image data used by the composite fallback.
        var layers = r.Block(); var picture = new Picture { Width = width, Height = height, Title = Path.GetFileNameWithoutExtension(path) };
        bool approximate = false; bool alpha = false;
        try
        {
            // Fewer than 4 bytes leaves no room for the inner block length, so the code goes
            // straight to the composite fallback.
            if (layers.Remaining >= 4)
            {
                var data = layers.Block();
                if (data.Remaining > 0)
                {
                    // The sign of the record count is kept in alpha, which later decides whether
                    // the composite's extra channel becomes its alpha plane; the magnitude is the
                    // number of records.
                    int count = data.Short(); alpha = count < 0; count = Math.Abs(count); if (count > 1024) throw new InvalidDataException("PSD has more than 1,024 layers.");
                    var entries = new Entry[count];
                    // All records must be read first because the channel data follows the last
                    // record.
                    for (int i = 0; i < entries.Length; i++) entries[i] = ReadEntry(data, ref approximate);
                    long pixels = 0; var groups = new List<(Entry Entry, string Id, GroupRasterMask? Mask)>();
                    // Records and channel data run from the bottom layer up, and a group's closing
                    // divider lies below its members while its folder record lies above them. The
                    // channel data is sliced in file order, and the entries are then walked from the
                    // top down, so each folder opens its group before its members.
                    var slices = entries.Select(entry => entry.Channels.Select(channel => data.Take(channel.Length)).ToArray()).ToArray();
                    for (int n = entries.Length - 1; n >= 0; n--)
                    {
                        var entry = entries[n];
                        // Markers 1 and 2 push a group with a fresh id; marker 3 pops one, and a 3
                        // with nothing open is ignored.
                        bool groupStart = entry.GroupMarker is 1 or 2;
                        if (groupStart)
                        {
                            if (groups.Count >= 64) throw new InvalidDataException("PSD groups exceed 64 nested levels.");
                            groups.Add((entry, Guid.NewGuid().ToString("N"), null));
                        }
                        else if (entry.GroupMarker == 3 && groups.Count > 0) groups.RemoveAt(groups.Count - 1);
                        var rect = entry.Bounds;
                        // Only non-group records with a non-empty rectangle and a channel 0 become
                        // image layers; other non-group records with area are counted as
                        // approximate further down.
                        bool imagePlane = entry.GroupMarker == 0 && rect.Width > 0 && rect.Height > 0 && entry.Channels.Any(channel => channel.Id == 0);
                        if (imagePlane)
                        {
                            // Example: three 4000 × 4000 layers total 48,000,000 pixels, and a
                            // fourth raises the sum to 64,000,000, which exceeds the budget and
                            // throws.
                            if (!Raster.ValidSize(rect.Width, rect.Height) || (pixels += (long)rect.Width * rect.Height) > PixelBudget) throw new InvalidDataException("PSD layers exceed the import pixel budget.");
                        }
                        var mask = entry.Mask;
                        byte[]? userSamples = null; bool hasUser = false;
                        if ((imagePlane || groupStart) && mask != null)
                        {
                            if ((pixels += (long)mask.Bounds.Width * mask.Bounds.Height) > PixelBudget) throw new InvalidDataException("PSD masks exceed the import pixel budget.");
                        }
                        // Slots 0..required-1 hold colour planes and the last slot holds alpha,
                        // the layout BitmapFromPlanes expects.
                        byte[][] planes = new byte[required + 1][];
                        foreach (var (c, slice) in entry.Channels.Zip(slices[n], (channel, slice) => (channel, slice)))
                        {
                            var channelData = new Reader(slice);
                            // Skipping is harmless because every channel was already sliced, so
                            // later channels stay aligned.
                            if (!imagePlane && !groupStart) continue;
                            // Channel -2 is decoded at the mask's own bounds. A mask with empty
                            // bounds still sets hasUser but leaves userSamples null, so it renders
                            // as background only.
                            if (c.Id == -2 && mask != null) { if (hasUser) throw new InvalidDataException("Duplicate PSD mask channel."); hasUser = true; if (mask.Bounds.Width > 0 && mask.Bounds.Height > 0) userSamples = Decode(channelData, channelData.UShort(), mask.Bounds.Width, mask.Bounds.Height); continue; }
                            if (!imagePlane) continue;
                            // Example for grayscale (required 1): id -1 maps to slot 1, id 0 to
                            // slot 0, and id 2 to -1, which is ignored.
                            int slot = c.Id == -1 ? required : (c.Id >= 0 && c.Id < required ? c.Id : -1);
                            if (slot >= 0) { if (planes[slot] != null) throw new InvalidDataException("Duplicate PSD channel."); planes[slot] = Decode(channelData, channelData.UShort(), rect.Width, rect.Height); }
                        }
                        // A group mask attaches to the top of the stack, which is the group this
                        // record just opened. Inverted samples are flipped in place and the
                        // background is flipped too, so the stored mask is already non-inverted.
                        if (groupStart && mask != null)
                        {
                            if (hasUser)
                            {
                                var raw = userSamples ?? Array.Empty<byte>();
                                if (mask.Inverted) for (int i = 0; i < raw.Length; i++) raw[i] = (byte)(255 - raw[i]);
                                var current = groups[^1]; var bounds = mask.Bounds;
                                groups[^1] = (current.Entry, current.Id, new GroupRasterMask(bounds.X, bounds.Y, bounds.Width, bounds.Height, bounds.Width, bounds.Height, (byte)(mask.Inverted ? 255 - mask.Background : mask.Background), raw, mask.Disabled, mask.Density, mask.FeatherRadius));
                            }
                            else approximate = true;
                        }
                        if (imagePlane)
                        {
                            // A layer is visible only when it and every enclosing group are
                            // visible. Each per-group array runs parallel to GroupIds, outermost
                            // first, and stays null when no group has that property.
                            var layer = new Layer(entry.Name, BitmapFromPlanes(planes, rect.Size, gray), rect)
                            {
                                Visible = entry.Visible && groups.All(group => group.Entry.Visible),
                                GroupPath = groups.Count == 0 ? null : groups.Select(group => group.Entry.Name[..Math.Min(255, group.Entry.Name.Length)]).ToArray(),
                                GroupIds = groups.Count == 0 ? null : groups.Select(group => group.Id).ToArray(), IsolatedGroupOpacity = groups.Any(group => group.Entry.IsolatedOpacity != null) ? groups.Select(group => group.Entry.IsolatedOpacity).ToArray() : null,
                                PassThroughGroupOpacity = groups.Any(group => group.Entry.PassThroughOpacity != null) ? groups.Select(group => group.Entry.PassThroughOpacity).ToArray() : null,
                                GroupBlendModes = groups.Any(group => group.Entry.GroupBlendMode != null) ? groups.Select(group => group.Entry.GroupBlendMode).ToArray() : null,
                                GroupMasks = groups.Any(group => group.Mask != null) ? groups.Select(group => group.Mask).ToArray() : null,
                                Opacity = entry.Opacity / 255f, BlendMode = entry.BlendMode
                            };
                            picture.Layers.Add(layer);
                            // A mask record without a -2 channel cannot be rendered, so it only
                            // marks the result approximate.
                            if (mask != null && hasUser) { layer.Mask = MaskBitmap(rect, mask, userSamples); layer.MaskDisabled = mask.Disabled; layer.MaskDensity = mask.Density; layer.FeatherRadius = mask.FeatherRadius; }
                            else if (mask != null) approximate = true;
                        }
                        else if (entry.GroupMarker == 0 && rect.Width > 0 && rect.Height > 0) approximate = true;
                    }
                    // Layers were added from the top down; reversing puts the bottom layer first.
                    picture.Layers.Reverse();
                }
            }
            if (picture.Layers.Count == 0)
            {
                // Example: a 5000 × 5000 RGB image with 4 channels needs 100,000,000, under the
                // limit of 240,000,000.
                if ((long)width * height * channels > PixelBudget * 4L) throw new InvalidDataException("PSD composite exceeds the import pixel budget.");
                // The merged image stores all channels as one stack of height × channels rows with
                // a single compression word.
                int compression = r.UShort(); int rows = checked(height * channels);
                byte[] decoded = Decode(r, compression, width, rows);
                int plane = width * height;
                var planes = new byte[required + 1][];
                // Example: width 100 and height 50 give 5,000-byte planes, so green starts at
                // offset 5,000 and blue at 10,000.
                for (int i = 0; i < required; i++) planes[i] = decoded.AsSpan(i * plane, plane).ToArray();
                // The first channel beyond the colour channels is used as alpha only when the
                // layer count was negative.
                if (alpha && channels > required) planes[required] = decoded.AsSpan(required * plane, plane).ToArray();
                picture.Layers.Add(new Layer("Composite", BitmapFromPlanes(planes, new Size(width, height), gray), new Rectangle(0, 0, width, height)));
            }
            // Selects the last layer, which after the reversal is the topmost one.
            picture.Selected = picture.Layers.Count - 1;
            return (picture, approximate);
        }
        catch { picture.Dispose(); throw; }
    }

    /// <summary>
    /// Parses one layer record and reports unsupported features through approximate. Group records
    /// use their section key, when present, for the group blend mode.
    /// </summary>
    private static Entry ReadEntry(Reader data, ref bool approximate)
    {
        int top = data.Int(), left = data.Int(), bottom = data.Int(), right = data.Int();
        // Edges are limited to ±262,144, and bottom and right may reach twice that, so an empty or
        // inverted rectangle throws instead of wrapping.
        if (top is < -262144 or > 262144 || left is < -262144 or > 262144 || bottom < top || right < left || bottom > 262144 + 262144 || right > 262144 + 262144) throw new InvalidDataException("Invalid PSD layer bounds.");
        int channelCount = data.UShort(); if (channelCount > 64) throw new InvalidDataException("Too many PSD layer channels.");
        var channels = new Channel[channelCount];
        // Each channel has a signed id followed by the byte length of its data.
        for (int i = 0; i < channels.Length; i++) channels[i] = new Channel(data.Short(), data.Int());
        if (data.Key() != "8BIM") throw new InvalidDataException("Invalid PSD blend signature.");
        // An unknown blend key gives a null blendMode; the record is then stored as "source-over"
        // and, for ordinary layers, marked approximate.
        string key = data.Key(); string? blendMode = BlendModes.FromPsd(key); int opacity = data.Byte(); int clipping = data.Byte();
        int flags = data.Byte();
        data.Byte();
        // The extra block nests the mask block, the blending ranges, the name and then tagged info
        // blocks.
        var extra = data.Block();
        UserMask? mask = ReadMask(extra.Block(), ref approximate);
        extra.Block(); // layer blending ranges
        int nameStart = extra.Offset;
        // The name is a length-prefixed string padded so that the length byte plus the text is a
        // multiple of 4. For example, 5 characters use 6 bytes and need 2 padding bytes.
        string name = Encoding.Latin1.GetString(extra.Take(extra.Byte()).Span);
        extra.Take((4 - (extra.Offset - nameStart) % 4) % 4);
        int marker = 0;
        approximate |= clipping != 0 || channels.Any(channel => channel.Id == -3);
        // Each tagged block needs 12 bytes for its signature, key and length; an unknown signature
        // stops the scan.
        while (extra.Remaining >= 12)
        {
            string signature = extra.Key(); string infoKey = extra.Key(); if (signature is not ("8BIM" or "8B64")) break;
            // Odd-length blocks are followed by one pad byte, which is skipped when present.
            var block = extra.Block(); if (block.Remaining % 2 != 0 && extra.Remaining > 0) extra.Take(1);
            // A "luni" block replaces the single-byte name with a big-endian UTF-16 name, but only
            // when its unit count fits the block.
            if (infoKey == "luni" && block.Remaining >= 4) { int units = block.Int(); if (units >= 0 && units <= block.Remaining / 2) name = Encoding.BigEndianUnicode.GetString(block.Take(units * 2).Span).TrimEnd('\0'); }
            // A section block sets the group marker and may supply the key used for the group
            // blend mode.
            if (infoKey is "lsct" or "lsdk" && block.Remaining >= 4) { int section = block.Int(); if (section is 1 or 2 or 3) { marker = section; if (block.Remaining >= 8 && block.Key() == "8BIM") key = block.Key(); } }
            if (infoKey is "lfx2" or "lrFX" or "vmsk" or "vsms") approximate = true;
        }
        string? mode = marker is 1 or 2 ? BlendModes.FromPsd(key) : null;
        float? isolated = mode == null ? null : opacity / 255f;
        // Pass-through opacity is kept only for "pass" groups with opacity below 255.
        float? passThrough = marker is 1 or 2 && key == "pass" && opacity < 255 ? opacity / 255f : null;
        // Ordinary layers are approximate when their mode is unknown, and groups when their mode
        // is unknown and not "pass"; closing markers never are.
        approximate |= marker switch { 0 => blendMode == null, 1 or 2 => isolated == null && key != "pass", _ => false };
        // Visibility comes from bit 2 of the flags being clear, and a "source-over" group mode is
        // stored as null.
        return new Entry(Rectangle.FromLTRB(left, top, right, bottom), channels, string.IsNullOrWhiteSpace(name) ? "Layer" : name, opacity, (flags & 2) == 0, marker, mask, blendMode ?? "source-over", isolated, mode == "source-over" ? null : mode, passThrough);
    }

    /// <summary>
    /// Returns null for an empty block or for any mask it cannot reproduce. The second case also
    /// sets approximate, while bounds outside the limits throw.
    /// </summary>
    private static UserMask? ReadMask(Reader data, ref bool approximate)
    {
        if (data.Remaining == 0) return null;
        bool extended = data.Remaining == 20;
        int top = data.Int(), left = data.Int(), bottom = data.Int(), right = data.Int(), background = data.Byte(), flags = data.Byte();
        // Masks are dropped if reserved flag bits are set, if the background is anything but 0 or
        // 255, or if a block other than 20 bytes lacks the parameter bit.
        if ((flags & 0b1110_1000) != 0 || background is not (0 or 255) || (!extended && (flags & 0b0001_0000) == 0)) { approximate = true; return null; }
        byte density = 255; int feather = 0;
        if ((flags & 0b0001_0000) != 0)
        {
            int parameters = data.Byte();
            if ((parameters & 0b1111_0000) != 0) { approximate = true; return null; }
            if ((parameters & 1) != 0) density = (byte)data.Byte();
            if ((parameters & 2) != 0)
            {
                double value = BinaryPrimitives.ReadDoubleBigEndian(data.Take(8).Span);
                if (!double.IsFinite(value) || value < 0) { approximate = true; return null; }
                // Rounds half up and caps at MaskFeather.Maximum. Example: 2.5 gives 3, and
                // because 2.5 ≠ 3 the import is approximate.
                feather = (int)Math.Min(MaskFeather.Maximum, Math.Floor(value + 0.5));
                approximate |= value != feather;
            }
            if ((parameters & 4) != 0) data.Take(1);
            if ((parameters & 8) != 0) data.Take(8);
            // After the known parameters, at most 3 trailing bytes are allowed and all must be
            // zero.
            if (data.Remaining > 3 || data.Take(data.Remaining).Span.IndexOfAnyExcept((byte)0) >= 0) { approximate = true; return null; }
            // Parameters 4 and 8 are skipped, so their presence makes the import approximate.
            approximate |= (parameters & 0b1100) != 0;
        }
        long width = (long)right - left, height = (long)bottom - top;
        if (top is < -262144 or > 262144 || left is < -262144 or > 262144 || width < 0 || width > 16384 || height < 0 || height > 16384 || width * height > 40_000_000) throw new InvalidDataException("Invalid PSD raster mask bounds.");
        // Flag bit 4 means inverted and bit 2 means disabled.
        return new UserMask(new Rectangle(left, top, (int)width, (int)height), (byte)background, (flags & 4) != 0, (flags & 2) != 0, density, feather);
    }

    /// <summary>
    /// Builds a layer-sized opaque gray BGRA mask filled with the background, then copies samples
    /// only where the mask rectangle overlaps the layer. Example: layer (10,10,100,100) and mask
    /// (50,50,100,100) overlap at (50,50)-(110,110); the sample at mask index 0 lands at byte ((40
    /// × 100) + 40) × 4.
    /// </summary>
    private static Bitmap MaskBitmap(Rectangle layer, UserMask mask, byte[]? samples)
    {
        byte[] raster = new byte[layer.Width * layer.Height * 4];
        var intersection = Rectangle.Intersect(layer, mask.Bounds); int backgroundColor = mask.Inverted ? 255 - mask.Background : mask.Background;
        raster.AsSpan().Fill((byte)backgroundColor); for (int i = 3; i < raster.Length; i += 4) raster[i] = 255;
        if (samples != null) for (int y = intersection.Top; y < intersection.Bottom; y++) for (int x = intersection.Left; x < intersection.Right; x++)
        { var sample = samples[(y - mask.Bounds.Y) * mask.Bounds.Width + x - mask.Bounds.X]; byte value = (byte)(mask.Inverted ? 255 - sample : sample); int destination = ((y - layer.Y) * layer.Width + x - layer.X) * 4; raster[destination] = raster[destination + 1] = raster[destination + 2] = value; }
        return Raster.FromBytes(layer.Size, raster);
    }

    private static Bitmap BitmapFromPlanes(byte[][] planes, Size size, bool gray)
    {
        // Planes are red, green and blue (or one gray plane) followed by alpha. A missing colour
        // plane reads as 0 and a missing alpha plane as opaque.
        byte[] raster = new byte[size.Width * size.Height * 4]; byte[]? alpha = planes[^1];
        // Writes B, G, R, A order: c = 0 (red) goes to byte 2. Grayscale repeats plane 0 in all
        // three bytes.
        for (int i = 0; i < raster.Length / 4; i++)
        { for (int c = 0; c < 3; c++) raster[i * 4 + 2 - c] = planes[gray ? 0 : c]?[i] ?? 0; raster[i * 4 + 3] = alpha?[i] ?? 255; }
        return Raster.FromBytes(size, raster);
    }

    /// <summary>
    /// Handles compression 0 (raw), 1 (run-length rows with 16-bit row byte counts up front), 2
    /// (zlib) and 3 (zlib with per-row byte deltas), always returning exactly width × rows bytes.
    /// </summary>
    private static byte[] Decode(Reader input, int compression, int width, int rows)
    {
        int expected = checked(width * rows); if (compression == 0) return input.Take(expected).ToArray();
        byte[] output = new byte[expected];
        if (compression == 1)
        {
            var counts = new int[rows]; for (int i = 0; i < rows; i++) counts[i] = input.UShort();
            for (int row = 0; row < rows; row++)
            {
                var encoded = new Reader(input.Take(counts[row])); var destination = output.AsSpan(row * width, width); int x = 0;
                // A header byte n below 128 copies n + 1 literal bytes, 128 is skipped, and any
                // other value repeats the next byte 257 − n times. For example, 253 gives 4
                // copies; any run that overshoots the row throws.
                while (encoded.Remaining > 0) { int n = encoded.Byte(); if (n == 128) continue; int count = n < 128 ? n + 1 : 257 - n; if (count > destination.Length - x) throw new InvalidDataException("Invalid PSD RLE row."); var slice = destination.Slice(x, count); if (n < 128) encoded.Take(count).Span.CopyTo(slice); else slice.Fill((byte)encoded.Byte()); x += count; }
                if (x != width) throw new InvalidDataException("Incomplete PSD RLE row.");
            }
        }
        else if (compression is 2 or 3)
        {
            // The zlib path consumes every remaining byte of input, so the reader must end where
            // this channel's data ends.
            using var source = new MemoryStream(input.Take(input.Remaining).ToArray(), false); using var zip = new ZLibStream(source, CompressionMode.Decompress);
            zip.ReadExactly(output); if (zip.ReadByte() != -1) throw new InvalidDataException("PSD channel exceeds its dimensions.");
            // Undoes the deltas modulo 256. Example: a row of 10, 5, 250 becomes 10, 15, 9.
            if (compression == 3) for (int row = 0; row < rows; row++) for (int i = row * width + 1; i < (row + 1) * width; i++) output[i] = (byte)(output[i] + output[i - 1]);
        }
        else throw new InvalidDataException("Unsupported PSD channel compression.");
        return output;
    }

    private sealed record Channel(int Id, int Length);
    private sealed record UserMask(Rectangle Bounds, byte Background, bool Inverted, bool Disabled, byte Density, int FeatherRadius);
    private sealed record Entry(Rectangle Bounds, Channel[] Channels, string Name, int Opacity, bool Visible, int GroupMarker, UserMask? Mask, string BlendMode, float? IsolatedOpacity, string? GroupBlendMode, float? PassThroughOpacity);

    /// <summary>
    /// Forward-only big-endian cursor over a memory slice. Every read goes through Take, which
    /// throws on negative counts or overruns, and Block reads a 32-bit length and returns a
    /// sub-reader over that many bytes.
    /// </summary>
    private sealed class Reader(ReadOnlyMemory<byte> bytes)
    {
        private ReadOnlyMemory<byte> data = bytes;
        private int offset;
        public int Remaining => this.data.Length - this.offset;
        public int Offset => this.offset;
        public ReadOnlyMemory<byte> Take(int count) { if (count < 0 || count > this.Remaining) throw new InvalidDataException("Truncated PSD data."); var value = this.data.Slice(this.offset, count); this.offset += count; return value; }
        public int Byte() => this.Take(1).Span[0];
        public int Short() => BinaryPrimitives.ReadInt16BigEndian(this.Take(2).Span);
        public int UShort() => BinaryPrimitives.ReadUInt16BigEndian(this.Take(2).Span);
        public int Int() => BinaryPrimitives.ReadInt32BigEndian(this.Take(4).Span);
        public string Key() => Encoding.ASCII.GetString(this.Take(4).Span);
        public Reader Block() => new(this.Take(this.Int()));
    }
}
