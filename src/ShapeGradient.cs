/*
 * Describes a linear or radial gradient whose points are stored as fractions of a shape's width
 * and height, with entered percentages divided by 100. Parse reads the axis text and stop lines,
 * builds the record and then runs Valid, throwing InvalidOperationException on any bad input.
 * CreateBrush scales the fractions to pixels. Linear gradients become a LinearGradientBrush
 * stretched over the whole rectangle; radial ones are drawn per pixel from a 4097-entry color ramp
 * into a TextureBrush.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Windows.Forms;
using DirtyRaster;

namespace DirtyRaster;

internal sealed record ShapeGradient(float StartX, float StartY, float EndX, float EndY, FireworksGradientStop[] Stops, bool Radial = false, float? SideX = null, float? SideY = null)
{
    public bool Valid()
    {
        // Coordinates must lie in -8..9 (-800% to 900%), and the endpoints must differ by at least
        // .0001 on some axis. A side point is allowed only on radial gradients, and its cross
        // product with the main axis must be nonzero so the two axes are not collinear. Stop
        // positions must be in 0..1, and each must exceed the previous one by at least .00001.
        if (new[] { StartX, StartY, EndX, EndY }.All(value => float.IsFinite(value) && value >= -8f && value <= 9f) &&
            (Math.Abs(StartX - EndX) >= .0001f || Math.Abs(StartY - EndY) >= .0001f) &&
            ((SideX is null && SideY is null) ||
             (Radial && SideX is {} x && x >= -8f && x <= 9f && SideY is {} y && y >= -8f && y <= 9f &&
                Math.Abs(((double)EndX - StartX) * (y - StartY) - ((double)EndY - StartY) * (x - StartX)) > 1e-8)) &&
            Stops is { Length: >= 2 and <= 128 } &&
            !Stops.Select(stop => stop.Position).Where((position, index) =>
                !float.IsFinite(position) || position < 0f || position > 1f ||
                index > 0 && position - Stops[index - 1].Position < .00001f).Any())
            return true;
        return false;
    }
    /// <summary>
    /// Mirrors each point with v → 1 − v. A null SideX or SideY stays null, because lifted
    /// arithmetic on a nullable float yields null.
    /// </summary>
    public ShapeGradient Flip(bool horizontal) => horizontal
        ? this with { StartX = 1f - StartX, EndX = 1f - EndX, SideX = 1f - SideX }
        : this with { StartY = 1f - StartY, EndY = 1f - EndY, SideY = 1f - SideY };
    /// <summary>
    /// Formats a fraction as percent text with up to eight decimals, so 0.125 becomes "12.5".
    /// </summary>
    public static string Percent(float value) => (value * 100d).ToString("0.########", CultureInfo.InvariantCulture);
    public static ShapeGradient Parse(string axis, string stops, bool radial = false)
    {
        float ReadPercent(string value)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) || !double.IsFinite(percent))
                throw new InvalidOperationException("Enter percentages with decimal points.");
            return (float)(percent / 100d);
        }
        var values = axis.Split(',');
        // Four values give a start and end. Radial input may add a fifth and sixth value, which
        // form the second edge point.
        if (values.Length != 4 && !(radial && values.Length == 6))
            throw new InvalidOperationException(radial ? "Enter center X,Y, first edge X,Y, and optionally a second edge X,Y." : "Enter start X,Y followed by end X,Y.");
        var parsedStops = new List<FireworksGradientStop>();
        foreach (var line in stops.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            // Each stop line is "percent,#color". A line with any other comma count yields an
            // empty hex string and fails the check below.
            var hex = parts.Length == 2 ? parts[1].TrimStart('#') : "";
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var ink))
                throw new InvalidOperationException("Enter a percentage and a #RRGGBB or #AARRGGBB color per stop.");
            // Checked before adding, so the 129th stop line throws.
            if (parsedStops.Count == 128) throw new InvalidOperationException("Use at most 128 gradient stops.");
            // Six-digit colors get full alpha, so "50,#FF0000" becomes position 0.5 with ink
            // 0xFFFF0000.
            if (hex.Length == 6) ink |= 0xff000000;
            parsedStops.Add(new FireworksGradientStop(ReadPercent(parts[0]), (int)ink));
        }
        var gradient = new ShapeGradient(
            ReadPercent(values[0]), ReadPercent(values[1]), ReadPercent(values[2]), ReadPercent(values[3]),
            parsedStops.ToArray(), radial, values.Length == 6 ? ReadPercent(values[4]) : null, values.Length == 6 ? ReadPercent(values[5]) : null);
        if (!gradient.Valid())
            throw new InvalidOperationException("Use distinct endpoints, non-collinear radius axes, and 2-128 increasing stops from 0% to 100%.");
        return gradient;
    }
    public Brush CreateBrush(Size size, byte opacity)
    {
        var start = new PointF(StartX * size.Width, StartY * size.Height);
        var end = new PointF(EndX * size.Width, EndY * size.Height);
        if (Radial) return CreateRadialBrush(size, start, end, opacity);
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // Projects a pixel point onto the axis, giving 0 at start and 1 at end.
        double V(double x, double y) => ((x - start.X) * dx + (y - start.Y) * dy) / lengthSquared;
        PointF Point(double position) => new((float)(start.X + dx * position), (float)(start.Y + dy * position));
        var values = new[] { V(0, 0), V(size.Width, 0), V(0, size.Height), V(size.Width, size.Height) };
        // One pixel expressed in axis units.
        var margin = 1d / Math.Sqrt(lengthSquared);
        // The brush span covers 0..1 and every corner's projection plus the margin, so no part of
        // the rectangle reaches the brush's wrapping region.
        var minimum = Math.Min(0d, values.Min()) - margin;
        var maximum = Math.Max(1d, values.Max()) + margin;
        Color Ink(FireworksGradientStop stop)
        {
            var color = Color.FromArgb(stop.Ink);
            // Scales stop alpha by opacity with rounding: alpha 255 at opacity 128 gives
            // (32640+127)/255 = 128.
            return Color.FromArgb((color.A * opacity + 127) / 255, color);
        }
        var colors = Stops.Select(Ink).ToArray();
        // Remaps stops into the widened span. With a span of -0.5..1.5, stops at 0 and 1 land at
        // 0.25 and 0.75.
        var positions = Stops.Select(stop => (float)((stop.Position - minimum) / (maximum - minimum))).ToArray();
        var brush = new LinearGradientBrush(Point(minimum), Point(maximum), colors[0], colors[^1]);
        try
        {
            // ColorBlend needs positions starting at 0 and ending at 1. Repeating the end colors
            // there keeps areas beyond the outer stops flat.
            brush.InterpolationColors = new ColorBlend
            {
                Colors = [colors[0], .. colors, colors[^1]],
                Positions = [0, .. positions, 1]
            };
            return brush;
        }
        catch
        {
            // Disposes the brush if setting the blend throws, then rethrows.
            brush.Dispose();
            throw;
        }
    }
    private TextureBrush CreateRadialBrush(Size size, PointF center, PointF edge, byte opacity)
    {
        // The ramp holds BGRA bytes for positions 0, 1/4096, … 1.
        var ramp = new byte[(4096 + 1) * 4];
        var stopIndex = 1;
        for (var column = 0; column <= 4096; column++)
        {
            var position = column / 4096f;
            // Stop positions increase, so stopIndex only moves forward. Past the last stop, the
            // clamp holds blend at 1.
            for (; stopIndex < Stops.Length - 1 && Stops[stopIndex].Position < position; stopIndex++) { }
            var left = Stops[stopIndex - 1];
            var right = Stops[stopIndex];
            var blend = Math.Clamp((position - left.Position) / (right.Position - left.Position), 0f, 1f);
            var first = Color.FromArgb(left.Ink); var second = Color.FromArgb(right.Ink);
            // Color channels are weighted by each stop's alpha, so a transparent stop does not
            // tint the result. When the total alpha is zero, the color bytes stay zero.
            var firstAlpha = first.A * (1f - blend); var secondAlpha = second.A * blend; var alpha = firstAlpha + secondAlpha;
            if (alpha > 0f)
            {
                ramp[column * 4] = (byte)MathF.Round((first.B * firstAlpha + second.B * secondAlpha) / alpha);
                ramp[column * 4 + 1] = (byte)MathF.Round((first.G * firstAlpha + second.G * secondAlpha) / alpha);
                ramp[column * 4 + 2] = (byte)MathF.Round((first.R * firstAlpha + second.R * secondAlpha) / alpha);
            }
            ramp[column * 4 + 3] = (byte)MathF.Round(alpha * opacity / 255f);
        }
        double dx = edge.X - center.X;
        double dy = edge.Y - center.Y;
        // Without a side point, the second axis is the first turned 90°, which gives a circle. A
        // side point gives an ellipse.
        var bx = SideX is { } sx ? sx * size.Width - center.X : -dy;
        var by = SideY is { } sy ? sy * size.Height - center.Y : dx;
        var determinant = dx * by - dy * bx;
        var pixels = new byte[size.Width * size.Height * 4];
        for (var y = 0; y < size.Height; y++)
        {
            var relativeY = y + .5 - center.Y;
            for (var x = 0; x < size.Width; x++)
            {
                var relativeX = x + .5 - center.X;
                // Inverts relative = halfX·axis + halfY·side. The vector length is the radius,
                // with 1 at the edge points.
                var halfX = (by * relativeX - bx * relativeY) / determinant;
                var halfY = (dx * relativeY - dy * relativeX) / determinant;
                // Clamping to 1 makes outside pixels take the last ramp entry. Half radius gives
                // column 2048, or byte offset 8192.
                var column = (int)Math.Round(Math.Min(1d, Math.Sqrt(halfX * halfX + halfY * halfY)) * 4096d) * 4;
                var target = (y * size.Width + x) * 4;
                ramp.AsSpan(column, 4).CopyTo(pixels.AsSpan(target, 4));
            }
        }
        // The bitmap built from the pixels is disposed when the method returns.
        using var texture = Raster.FromBytes(size, pixels);
        return new TextureBrush(texture);
    }
}
