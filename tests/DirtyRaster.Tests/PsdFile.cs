using System.Text;

namespace DirtyRaster.Tests;

/// <summary>
/// Writes small 8-bit RGB PSD files for tests, following the PSD file format: layer records and
/// their channel data run from the bottom layer up, and a group is written as its closing section
/// divider (lsct 3), its members, then its folder record (lsct 1 open, 2 closed). List layers
/// bottom to top, as in Picture.Layers:
/// <code>
/// new PsdFile(12, 10)
///     .Add("Base", new Rectangle(0, 0, 12, 10), Color.FromArgb(32, 64, 192), alpha: false)
///     .Open("Outer", blend: "norm", opacity: 128)
///         .Add("Accent", new Rectangle(5, 2, 4, 3), Color.FromArgb(128, 236, 0, 0), blend: "mul ")
///     .Close()
///     .Save(path);
/// </code>
/// Each layer is filled with one colour, written as RLE planes R, G, B and, unless alpha is false,
/// an alpha plane (id −1). Blend keys are PSD's four-character keys ("norm", "mul ", "pass", ...);
/// a folder's key goes into its record and its lsct block. Opacity is 0..255. Add takes an optional
/// user mask (channel −2), see <see cref="PsdMask"/>. The merged image is left black.
/// </summary>
internal sealed class PsdFile(int width, int height)
{
    private readonly List<(byte[] Record, byte[] Channels)> layers = [];
    private readonly Stack<(string Name, string Blend, byte Opacity, bool Closed)> folders = new();

    /// <summary>Adds a layer filled with color over rect (canvas coordinates).</summary>
    public PsdFile Add(string name, Rectangle rect, Color color, string blend = "norm", byte opacity = 255,
        bool alpha = true, PsdMask? mask = null)
    {
        var planes = new List<(short, byte[])>();
        byte[] Plane(byte value) => Channel(Enumerable.Repeat(value, rect.Width * rect.Height).ToArray(), rect.Width, rect.Height, true);
        if (alpha) planes.Add((-1, Plane(color.A)));
        planes.AddRange([(0, Plane(color.R)), (1, Plane(color.G)), (2, Plane(color.B))]);
        layers.Add(Record(name, rect, planes, blend, opacity, mask, 0));
        return this;
    }

    /// <summary>Opens a group folder; the layers added until Close are its members.</summary>
    public PsdFile Open(string name, string blend = "pass", byte opacity = 255, bool closed = false)
    {
        layers.Add(Record("</Layer group>", Rectangle.Empty, [], "norm", 255, null, 3));
        folders.Push((name, blend, opacity, closed));
        return this;
    }

    public PsdFile Close()
    {
        var (name, blend, opacity, closed) = folders.Pop();
        layers.Add(Record(name, Rectangle.Empty, [], blend, opacity, null, closed ? 2 : 1));
        return this;
    }

    public string Save(string path)
    {
        var info = new Out().Short(layers.Count);
        foreach (var layer in layers) info.Bytes(layer.Record);
        foreach (var layer in layers) info.Bytes(layer.Channels);
        if (info.Length % 2 != 0) info.Bytes([0]);
        var file = new Out().Key("8BPS").Short(1).Bytes(new byte[6]).Short(3).Int(height).Int(width).Short(8).Short(3)
            .Int(0).Int(0).Int(checked((int)info.Length + 8)).Int((int)info.Length).Bytes(info.ToArray()).Int(0)
            .Short(0).Bytes(new byte[width * height * 3]);
        File.WriteAllBytes(path, file.ToArray());
        return path;
    }

    private static (byte[], byte[]) Record(string name, Rectangle rect, List<(short Id, byte[] Data)> planes, string blend,
        byte opacity, PsdMask? mask, int section)
    {
        if (mask is { } m) planes.Add((-2, Channel(m.Samples, m.Bounds.Width, m.Bounds.Height, false)));
        var record = new Out().Int(rect.Top).Int(rect.Left).Int(rect.Bottom).Int(rect.Right).Short(planes.Count);
        foreach (var (id, data) in planes) record.Short(id).Int(data.Length);
        record.Key("8BIM").Key(blend).Bytes([opacity, 0, 0, 0]);
        var extra = new Out();
        if (mask is { } user)
        {
            // Background 255 and no flags, padded to the 20 bytes of a record without parameters.
            var block = new Out().Int(user.Bounds.Top).Int(user.Bounds.Left).Int(user.Bounds.Bottom).Int(user.Bounds.Right).Bytes([255, 0, 0, 0]);
            extra.Int((int)block.Length).Bytes(block.ToArray());
        }
        else extra.Int(0);
        extra.Int(0); // no blending ranges
        byte[] latin = Encoding.GetEncoding("iso-8859-1").GetBytes(name);
        extra.Bytes([(byte)latin.Length]).Bytes(latin).Bytes(new byte[(4 - (latin.Length + 1) % 4) % 4]);
        if (section != 0)
        {
            var divider = new Out().Int(section);
            if (section != 3) divider.Key("8BIM").Key(blend);
            extra.Key("8BIM").Key("lsct").Int((int)divider.Length).Bytes(divider.ToArray());
        }
        record.Int((int)extra.Length).Bytes(extra.ToArray());
        return (record.ToArray(), planes.SelectMany(plane => plane.Data).ToArray());
    }

    /// <summary>
    /// Compression 0 (raw) or 1: row byte counts, then PackBits rows in which runs of 2 to 128 equal
    /// bytes repeat and other bytes are one-byte literals.
    /// </summary>
    private static byte[] Channel(byte[] samples, int width, int height, bool rle)
    {
        var channel = new Out().Short(rle ? 1 : 0);
        if (!rle || width == 0) return channel.Bytes(samples).ToArray();
        var rows = Enumerable.Range(0, height).Select(y =>
        {
            var row = new List<byte>();
            for (int x = 0; x < width;)
            {
                int run = 1; while (run < 128 && x + run < width && samples[y * width + x + run] == samples[y * width + x]) run++;
                row.AddRange([(byte)(run > 1 ? 257 - run : 0), samples[y * width + x]]); x += run;
            }
            return row.ToArray();
        }).ToArray();
        foreach (var row in rows) channel.Short(row.Length);
        foreach (var row in rows) channel.Bytes(row);
        return channel.ToArray();
    }

    /// <summary>A big-endian byte sink.</summary>
    private sealed class Out : MemoryStream
    {
        public Out Bytes(byte[] bytes) { Write(bytes, 0, bytes.Length); return this; }
        public Out Int(int value) => Bytes([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
        public Out Short(int value) => Bytes([(byte)(value >> 8), (byte)value]);
        public Out Key(string key) => Bytes(Encoding.ASCII.GetBytes(key));
    }
}

/// <summary>
/// A user layer mask: raw Samples cover Bounds (canvas coordinates) row by row, and 255 applies
/// outside.
/// </summary>
internal sealed record PsdMask(Rectangle Bounds, byte[] Samples);
