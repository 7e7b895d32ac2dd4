using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace DirtyRaster;

/// <summary>
/// Layer blend modes under their HTML canvas names ("source-over" is normal), the Photoshop keys
/// that map to them, and compositing of one layer onto a bitmap by the W3C Compositing and
/// Blending rules, with the backdrop in straight alpha.
/// </summary>
internal static class BlendModes
{
    /// <summary>Every mode's stored key and its label, normal first.</summary>
    public static readonly (string Key, string Label)[] Options =
    [
        ("source-over", "Normal"), ("multiply", "Multiply"), ("screen", "Screen"), ("overlay", "Overlay"),
        ("darken", "Darken"), ("lighten", "Lighten"), ("color-dodge", "Color Dodge"), ("color-burn", "Color Burn"),
        ("hard-light", "Hard Light"), ("soft-light", "Soft Light"), ("difference", "Difference"), ("exclusion", "Exclusion"),
        ("hue", "Hue"), ("saturation", "Saturation"), ("color", "Color"), ("luminosity", "Luminosity"),
    ];

    /// <summary>The PSD blend key of each entry of Options, in the same order.</summary>
    private static readonly string[] PsdKeys =
        ["norm", "mul ", "scrn", "over", "dark", "lite", "div ", "idiv", "hLit", "sLit", "diff", "smud", "hue ", "sat ", "colr", "lum "];

    /// <summary>
    /// A known mode, trimmed and lower-cased, is returned as is; null, blank, "normal" and unknown
    /// names give "source-over".
    /// </summary>
    public static string Normalize(string? mode)
    {
        string key = mode?.Trim().ToLowerInvariant() ?? "";
        return Options.Any(option => option.Key == key) ? key : "source-over";
    }

    /// <summary>
    /// The mode of a PSD blend key, or null for keys without one here, Pass Through ("pass")
    /// included.
    /// </summary>
    public static string? FromPsd(string key)
    {
        int index = Array.IndexOf(PsdKeys, key);
        return index < 0 ? null : Options[index].Key;
    }

    /// <summary>
    /// Renders the layer as its own Draw would (mask, adjustments and opacity) and blends it onto
    /// the target within destination. Only pixels the layer covers change: where its alpha is 0
    /// the target keeps its exact pixel.
    /// </summary>
    public static void Draw(Bitmap target, Layer layer, Rectangle destination)
    {
        var area = Rectangle.Intersect(destination, new Rectangle(Point.Empty, target.Size));
        if (area.Width <= 0 || area.Height <= 0) return;
        byte[] source;
        using (var rendered = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(rendered))
            {
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                var local = destination; local.Offset(-area.X, -area.Y);
                layer.Draw(g, local);
            }
            source = Raster.Read(rendered);
        }
        // Only the part of the target under the layer is read, so source and backdrop share indices.
        byte[] backdrop;
        using (var under = target.Clone(area, target.PixelFormat)) backdrop = Raster.Read(under);
        string mode = layer.BlendMode;
        double[] cs = new double[3], cb = new double[3];
        for (int i = 0; i < source.Length; i += 4)
        {
            if (source[i + 3] == 0) { Array.Copy(backdrop, i, source, i, 4); continue; }
            double alphaSource = source[i + 3] / 255d, alphaBackdrop = backdrop[i + 3] / 255d;
            double alpha = alphaSource + alphaBackdrop * (1 - alphaSource);
            for (int c = 0; c < 3; c++) { cs[c] = source[i + 2 - c] / 255d; cb[c] = backdrop[i + 2 - c] / 255d; }
            double[] mixed = Mix(mode, cb, cs);
            for (int c = 0; c < 3; c++)
            {
                double blended = (1 - alphaBackdrop) * cs[c] + alphaBackdrop * mixed[c];
                source[i + 2 - c] = (byte)Math.Round(255 * (alphaSource * blended + (1 - alphaSource) * alphaBackdrop * cb[c]) / alpha);
            }
            source[i + 3] = (byte)Math.Round(255 * alpha);
        }
        using var result = Raster.FromBytes(area.Size, source);
        using var graphics = Graphics.FromImage(target);
        // Mono's SourceCopy also clears what lies outside the drawn image unless it is clipped.
        graphics.CompositingMode = CompositingMode.SourceCopy; graphics.SetClip(area);
        graphics.DrawImageUnscaled(result, area.Location);
    }

    /// <summary>B(Cb, Cs) for one pixel's red, green and blue in 0..1.</summary>
    private static double[] Mix(string mode, double[] b, double[] s) => mode switch
    {
        "hue" => SetLuminosity(SetSaturation(s, Saturation(b)), Luminosity(b)),
        "saturation" => SetLuminosity(SetSaturation(b, Saturation(s)), Luminosity(b)),
        "color" => SetLuminosity(s, Luminosity(b)),
        "luminosity" => SetLuminosity(b, Luminosity(s)),
        _ => [Separable(mode, b[0], s[0]), Separable(mode, b[1], s[1]), Separable(mode, b[2], s[2])],
    };

    /// <summary>A separable mode per channel; source-over and unknown modes give the source.</summary>
    private static double Separable(string mode, double b, double s) => mode switch
    {
        "multiply" => b * s,
        "screen" => b + s - b * s,
        "overlay" => Separable("hard-light", s, b),
        "darken" => Math.Min(b, s),
        "lighten" => Math.Max(b, s),
        "color-dodge" => b == 0 ? 0 : s >= 1 ? 1 : Math.Min(1, b / (1 - s)),
        "color-burn" => b >= 1 ? 1 : s <= 0 ? 0 : 1 - Math.Min(1, (1 - b) / s),
        "hard-light" => s <= 0.5 ? b * 2 * s : Separable("screen", b, 2 * s - 1),
        "soft-light" => s <= 0.5 ? b - (1 - 2 * s) * b * (1 - b)
            : b + (2 * s - 1) * ((b <= 0.25 ? ((16 * b - 12) * b + 4) * b : Math.Sqrt(b)) - b),
        "difference" => Math.Abs(b - s),
        "exclusion" => b + s - 2 * b * s,
        _ => s,
    };

    private static double Luminosity(double[] c) => 0.3 * c[0] + 0.59 * c[1] + 0.11 * c[2];

    private static double Saturation(double[] c) => c.Max() - c.Min();

    /// <summary>Stretches the channels so that max − min equals the saturation; grey stays 0.</summary>
    private static double[] SetSaturation(double[] c, double saturation)
    {
        double min = c.Min(), range = c.Max() - min;
        return c.Select(value => range > 0 ? (value - min) * saturation / range : 0).ToArray();
    }

    /// <summary>Shifts the colour to the luminosity, then pulls channels outside 0..1 toward it.</summary>
    private static double[] SetLuminosity(double[] c, double luminosity)
    {
        double shift = luminosity - Luminosity(c);
        double[] color = c.Select(value => value + shift).ToArray();
        double min = color.Min(), max = color.Max();
        if (min < 0) color = color.Select(value => luminosity + (value - luminosity) * luminosity / (luminosity - min)).ToArray();
        if (max > 1) color = color.Select(value => luminosity + (value - luminosity) * (1 - luminosity) / (max - luminosity)).ToArray();
        return color;
    }
}
