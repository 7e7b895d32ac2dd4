/*
 * Represents a group mask as a grid of Columns × Rows coverage bytes stretched over a Width ×
 * Height canvas rectangle at X, Y, with Outside used beyond the grid. Coverage maps a canvas pixel
 * to its cell, optionally averaging a box of cells through a MaskFeather summed-area table cached
 * per Samples array, and then weakens the result by Density. Paint writes into Samples and drops
 * the cached table first, so later feathered reads see the change. Transform moves and scales the
 * masks of every layer and hands equal masks one shared result.
 */
using System.Runtime.CompilerServices;

namespace DirtyRaster;

sealed record GroupRasterMask(int X, int Y, int Width, int Height, int Columns, int Rows,
    byte Outside, byte[] Samples, bool Disabled = false, byte Density = 255, int FeatherRadius = 0)
{
    /// <summary>
    /// Keyed by array identity, so records sharing one Samples array also share a table, and an
    /// entry lives only as long as its array.
    /// </summary>
    static readonly ConditionalWeakTable<byte[], MaskFeather> FeatherCache = new();

    /// <summary>
    /// Rounds half up, adds offset and clamps to ±1073741823; Scale(5, 1.5, 2) is floor(7.5 + 0.5)
    /// + 2 = 10.
    /// </summary>
    internal static int Scale(int value, double factor, int offset = 0) =>
        (int)Math.Clamp(Math.Floor(value * factor + 0.5) + offset,
            -1073741823d, 1073741823d);

    /// <summary>
    /// Keeps positions within the range Scale produces and requires Samples to hold exactly one
    /// byte per cell, with at most 16384 cells per side and 40,000,000 in total.
    /// </summary>
    public bool Valid() => Math.Abs((long)X) <= 1073741823L &&
        Math.Abs((long)Y) <= 1073741823L && Width >= 0 && Height >= 0 &&
        Columns is >= 0 and <= 16384 &&
        Rows is >= 0 and <= 16384 &&
        FeatherRadius is >= 0 and <= MaskFeather.Maximum &&
        Samples != null && (long)Columns * Rows == Samples.Length &&
        Samples.Length <= 40000000;

    public byte Coverage(int x, int y)
    {
        // A disabled mask or zero density lets everything through.
        if (Disabled || Density == 0) return 255;
        long dx = (long)x - X, dy = (long)y - Y;
        if (FeatherRadius > 0 && Width > 0 && Height > 0 && Samples.Length > 0)
        {
            // Feathered reads still sample cells up to FeatherRadius outside the grid, because
            // their boxes overlap it; farther out the result is Outside.
            double fx = Math.Floor(dx * (double)Columns / Width), fy = Math.Floor(dy * (double)Rows / Height);
            if (fx < -FeatherRadius || fx >= Columns + FeatherRadius ||
                fy < -FeatherRadius || fy >= Rows + FeatherRadius) return ApplyDensity(Outside);
            var feather = FeatherCache.GetValue(Samples, samples => new MaskFeather(Columns, Rows, i => samples[i]));
            return ApplyDensity((byte)feather.Sample((int)fx, (int)fy, FeatherRadius, Outside));
        }
        // A zero Width or Height always lands here and returns Outside, so the divisions below
        // never see zero.
        if (dx < 0 || dy < 0 || dx >= Width || dy >= Height || Samples.Length == 0) return ApplyDensity(Outside);
        // Uses integer scaling of the offset: with Width 100 and Columns 10, dx 57 falls in column
        // 5.
        int column = (int)(dx * Columns / Width), row = (int)(dy * Rows / Height);
        return ApplyDensity(Samples[row * Columns + column]);
    }

    /// <summary>
    /// Moves the value toward 255 as Density falls, with rounding: value 0 at Density 128 gives 255
    /// − (32640 + 127) / 255 = 127.
    /// </summary>
    byte ApplyDensity(byte value) => (byte)(255 - ((255 - value) * Density + 127) / 255);

    /// Paints a capsule between two points into the mask samples.
    public void Paint(PointF from, PointF to, float diameter, byte value, Rectangle canvas, Region? selection)
    {
        // With nothing to paint into, return early; this also keeps the divisions below off zero.
        if (Width == 0 || Height == 0 || Samples.Length == 0) return;
        // Samples are changed in place, so any cached feather table for them would be stale.
        FeatherCache.Remove(Samples);
        double radius = diameter / 2;
        double vx = to.X - from.X, vy = to.Y - from.Y, denominator = vx * vx + vy * vy;
        // Gives the cell range covering the capsule's bounding box, clamped to the grid; end and
        // bottom are exclusive.
        int first = (int)Math.Clamp(Math.Floor((Math.Min(from.X, to.X) - radius - X) * Columns / Width), 0, Columns);
        int end = (int)Math.Clamp(Math.Ceiling((Math.Max(from.X, to.X) + radius - X) * Columns / Width),
            0, Columns);
        int top = (int)Math.Clamp(Math.Floor((Math.Min(from.Y, to.Y) - radius - Y) * Rows / Height), 0, Rows);
        int bottom = (int)Math.Clamp(Math.Ceiling((Math.Max(from.Y, to.Y) + radius - Y) * Rows / Height), 0, Rows);
        for (int row = top; row < bottom; row++) for (int column = first; column < end; column++)
        {
            // Tests each cell at its centre in canvas coordinates; centres off the canvas or
            // outside the selection are left unchanged.
            double cx = X + (column + .5) * Width / Columns, cy = Y + (row + .5) * Height / Rows;
            if (cx < 0 || cy < 0 || cx >= canvas.Width || cy >= canvas.Height ||
                selection is { } active && !active.IsVisible((float)cx, (float)cy)) continue;
            // t projects the centre onto the segment, clamped to its ends, so the distance is
            // measured to the nearest point and a zero-length stroke paints a disc. From (0,0) to
            // (10,0) with radius 2, centre (12,1) gets t = 1 and a squared distance of 5 > 4, so
            // it is not painted.
            double t = denominator == 0 ? 0 : Math.Clamp(((cx - from.X) * vx + (cy - from.Y) * vy) / denominator, 0, 1);
            double px = cx - from.X - t * vx, py = cy - from.Y - t * vy;
            // The value overwrites the cell rather than blending with it.
            if (px * px + py * py <= radius * radius) Samples[row * Columns + column] = value;
        }
    }

    public static void Transform(List<Layer> layers, int dx, int dy, double sx = 1, double sy = 1)
    {
        // Records compare by value, so equal masks, including ones sharing the same Samples
        // reference, are transformed once and the result is shared across layers.
        var transformed = new Dictionary<GroupRasterMask, GroupRasterMask>();
        foreach (var layer in layers)
        {
            if (layer.GroupMasks is not { } masks) continue;
            var copy = new GroupRasterMask[masks.Length];
            for (int i = 0; i < masks.Length; i++)
            {
                var mask = masks[i];
                if (mask is null) continue;
                if (!transformed.TryGetValue(mask, out var result))
                {
                    // with keeps the Samples reference, so the result shares samples and the
                    // feather cache with the original; a non-zero size never scales below 1.
                    result = mask with { X = Scale(mask.X, sx, dx), Y = Scale(mask.Y, sy, dy),
                        Width = mask.Width == 0 ? 0 : Math.Max(1, Scale(mask.Width, sx)),
                        Height = mask.Height == 0 ? 0 : Math.Max(1, Scale(mask.Height, sy)) };
                    transformed.Add(mask, result);
                }
                copy[i] = result;
            }
            // Each layer gets a new array; the old one is not modified.
            layer.GroupMasks = copy;
        }
    }
}

/// Summed-area table over a mask's samples, used for box feathering.
sealed class MaskFeather
{
    public const int Maximum = 256;
    readonly uint[] sums;
    readonly int width, height, stride;

    public MaskFeather(int width, int height, Func<int, int> sample)
    {
        // The extra leading row and column of zeros let every box lookup use the same four-corner
        // formula at the edges.
        this.width = width; this.height = height; stride = width + 1;
        sums = new uint[stride * (height + 1)];
        for (int y = 1; y <= height; y++)
        {
            uint row = 0;
            for (int x = 1; x <= width; x++)
            {
                row += (uint)sample((y - 1) * width + x - 1);
                // Each entry holds the sum of all samples above and to the left of it.
                sums[y * stride + x] = row + sums[(y - 1) * stride + x];
            }
        }
    }

    public int Sample(int x, int y, int radius, int? outside = null)
    {
        // The box of side 2 × radius + 1 around the cell is clipped to the grid; right and bottom
        // are exclusive.
        int left = Math.Clamp(x - radius, 0, width), top = Math.Clamp(y - radius, 0, height);
        int right = Math.Clamp(x + radius + 1, 0, width), bottom = Math.Clamp(y + radius + 1, 0, height);
        int area = (right - left) * (bottom - top);
        uint total = sums[bottom * stride + right] - sums[top * stride + right] -
            sums[bottom * stride + left] + sums[top * stride + left];
        // With outside given, clipped-away cells count as that value and the full box is the
        // divisor; without it, only in-grid cells are averaged. At (0,0) with radius 1, outside 0
        // and all samples 255, four cells sum to 1020, and (1020 + 4) / 9 gives 113.
        int denominator = outside.HasValue ? (2 * radius + 1) * (2 * radius + 1) : area;
        total += (uint)((denominator - area) * (outside ?? 0));
        // Adding half the divisor rounds to nearest; an empty box returns 0.
        return denominator > 0 ? (int)((total + denominator / 2) / (uint)denominator) : 0;
    }
}
