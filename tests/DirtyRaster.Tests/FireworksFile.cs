// Test-side writer of PNG files that carry Fireworks source chunks, as src/FireworksPng.cs and
// src/FireworksPageReader.*.cs read them. The file is a GDI+ PNG of the preview with two private
// chunks put after IHDR: mkBF (starts 0xFADECAFE) and mkTS (zlib of the metadata). The metadata is
// a tree of records "TAGk{...}" whose fourth tag letter gives the kind: v holds records until '}',
// s holds a big-endian UTF-16 unit count and the text, b/f/i hold invariant text. It is one MKBv
// record (holding MSLv/MSTv symbols) followed by one PDCv record per page:
//   PDCv{ PGNs name IMPb WIDf HITf FRCi(hex) LYLv{LAYv{LNMs LLLi CLLv{CELv{ELMv{items}} per frame}
//         VIFv{VISb per frame}}} EXPv{FLPi FNLv{FNMv{FNDi(hex, 1/100 s) VISb OBNs}}} }
// Items: TXTv (text), PTHv (outline: PATv paint, gradient handles, PBLv{PBPv{ISCb PBTv knots}}),
// GRPv (group: VISb OBNs ELMv) and LSLv (layer set: LNMs CLLv VIFv). Page names followed by IMPb
// are what ReadNames lists as groups, and layer names followed by LLLi as layers.
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace DirtyRaster.Tests;

internal static class FireworksFile
{
    public sealed record Text(string Name, string Caption, Rectangle Bounds, string Font = "Arial", float Size = 12, uint Ink = 0xFF000000,
        bool Bold = false, bool Italic = false, bool Underline = false, int Alignment = 0, bool Locked = false);
    /// <summary>An anchor with optional XSC (out) and XPC (in) handle coordinates.</summary>
    public sealed record Knot(float X, float Y, float? OutX = null, float? OutY = null, float? InX = null, float? InY = null);
    /// <summary>
    /// An outline of one or more paths. Gradient stops make a linear (or radial) fill whose handles
    /// are start x,y, end x,y and an optional focus x,y; Opacity is the separate opacity ramp.
    /// </summary>
    public sealed record Shape(string Name, Knot[][] Paths, bool Open = false, uint? Fill = null, uint? Stroke = null, int StrokeWidth = 1,
        (float At, uint Ink)[]? Gradient = null, float[]? Handles = null, bool Radial = false, (float At, uint Ink)[]? Opacity = null,
        bool Locked = false, string Brush = "bn_1-Pixel");
    public sealed record Group(string? Name, bool Visible, params object[] Items);
    public sealed record LayerSet(string Name, bool Visible, params object[] Items);
    /// <summary>A layer with one item list per frame, and optionally its visibility per frame.</summary>
    public sealed record Layer(string Name, object[][] Cells, bool[]? Visible = null);
    public sealed record Frame(int DelayMs, bool Visible = true, string? Name = null);
    public sealed record Page(string Name, int Width, int Height, Layer[] Layers, int Frames = 1, Frame[]? Settings = null, uint? Autoplay = null);
    public sealed record Symbol(string Name, int Frames, Layer[] Layers);

    /// <summary>A rectangle outline as four anchors.</summary>
    public static Knot[] Box(float x, float y, float width, float height) =>
        [new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height)];

    public static byte[] Png(IEnumerable<Page> pages, IEnumerable<Symbol>? symbols = null, Size? preview = null)
    {
        var list = pages.ToList();
        byte[] metadata = [.. V("MKBv", symbols?.Any() == true ? [V("MSLv", symbols.Select(Record))] : []), .. list.SelectMany(Record)];
        using var image = new Bitmap(preview?.Width ?? list[0].Width, preview?.Height ?? list[0].Height);
        image.SetPixel(0, 0, Color.Red);
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        var png = stream.ToArray();
        // The signature and IHDR take the first 33 bytes.
        return [.. png.Take(33), .. Chunk("mkBF", [0xFA, 0xDE, 0xCA, 0xFE, 0, 0, 0, 0]), .. Chunk("mkTS", Zlib(metadata)), .. png.Skip(33)];
    }

    static byte[] Record(object item) => item switch
    {
        Page p => V("PDCv", [S("PGNs", p.Name), A("IMPb", 0), A("WIDf", p.Width), A("HITf", p.Height), A("FRCi", p.Frames.ToString("X")),
            V("LYLv", p.Layers.Select(Record)), .. p.Settings is { } frames ? [V("EXPv", [.. p.Autoplay is { } play ? [A("FLPi", play.ToString("X"))] : Array.Empty<byte[]>(),
                V("FNLv", frames.Select(f => V("FNMv", [A("FNDi", (f.DelayMs / 10).ToString("X")), A("VISb", f.Visible ? 1 : 0), .. f.Name is { } n ? [S("OBNs", n)] : Array.Empty<byte[]>()])))])] : Array.Empty<byte[]>()]),
        Symbol s => V("MSTv", [S("UNMs", s.Name), A("FRCi", s.Frames.ToString("X")), V("LYLv", s.Layers.Select(Record))]),
        Layer l => V("LAYv", [S("LNMs", l.Name), A("LLLi", 0), V("CLLv", l.Cells.Select(cell => V("CELv", [V("ELMv", cell.Select(Record))]))),
            .. l.Visible is { } shown ? [V("VIFv", shown.Select(v => A("VISb", v ? 1 : 0)))] : Array.Empty<byte[]>()]),
        Group g => V("GRPv", [A("VISb", g.Visible ? 1 : 0), .. g.Name is { } n ? [S("OBNs", n)] : Array.Empty<byte[]>(), V("ELMv", g.Items.Select(Record))]),
        LayerSet set => V("LSLv", [S("LNMs", set.Name), V("CLLv", [V("CELv", [V("ELMv", set.Items.Select(Record))])]), V("VIFv", [A("VISb", set.Visible ? 1 : 0)])]),
        Text t => V("TXTv", [A("LFTf", t.Bounds.Left), A("TOPf", t.Bounds.Top), A("RITf", t.Bounds.Right), A("BOTf", t.Bounds.Bottom), A("PTSf", t.Size),
            S("FONs", t.Font), S("OBNs", t.Name), A("LCKb", t.Locked ? 1 : 0), A("BOLb", t.Bold ? 1 : 0), A("ITLb", t.Italic ? 1 : 0),
            A("UNDb", t.Underline ? 1 : 0), A("JSTi", t.Alignment), V("TFSv", [A("FCLi", t.Ink.ToString("X8")), S("TRNs", t.Caption)])]),
        Shape s => V("PTHv", [S("OBNs", s.Name), A("LCKb", s.Locked ? 1 : 0), V("PATv", Paint(s)),
            .. (s.Handles ?? []).Select((value, i) => A(new[] { "PSXf", "PSYf", "PEXf", "PEYf", "PFXf", "PFYf" }[i], value)),
            V("PBLv", s.Paths.Select(path => V("PBPv", [A("ISCb", s.Open ? 0 : 1), .. path.Select(Anchor)])))]),
        _ => throw new ArgumentException(item.ToString()),
    };

    static IEnumerable<byte[]> Paint(Shape s)
    {
        if (s.Fill is { } fill) yield return A("FCLi", fill.ToString("X8"));
        if (s.Fill != null || s.Gradient != null)
            yield return V("FPLv", [S("CATs", s.Gradient == null ? "fc_Solid" : s.Radial ? "fc_Circular" : "fc_Linear"),
                .. s.Gradient is { } stops ? [V("FGLv", [V("FGVv", stops.Select(Stop)), .. s.Opacity is { } ramp ? [V("FGYv", [V("FG1v", ramp.Select(Stop))])] : Array.Empty<byte[]>()])] : Array.Empty<byte[]>()]);
        if (s.Stroke is { } stroke)
        {
            yield return A("BCLi", stroke.ToString("X8"));
            yield return V("BPLv", [S("INMs", s.Brush), A("BDIi", s.StrokeWidth.ToString("X")), A("BSEi", 0), A("NDIi", 0)]);
        }
    }

    static byte[] Stop((float At, uint Ink) stop) => V("FGIv", [A("FGPf", stop.At), A("FGCi", stop.Ink.ToString("X8"))]);

    static byte[] Anchor(Knot k) => V("PBTv", [A("XLCf", k.X), A("YLCf", k.Y), .. k.InX is { } ix ? [A("XPCf", ix), A("YPCf", k.InY!)] : Array.Empty<byte[]>(),
        .. k.OutX is { } ox ? [A("XSCf", ox), A("YSCf", k.OutY!)] : Array.Empty<byte[]>(), V("BZLv", [A("BZCi", 1)])]);

    static byte[] Tagged(string tag, IEnumerable<byte> body) => [.. Encoding.ASCII.GetBytes(tag + "{"), .. body, (byte)'}'];
    static byte[] V(string tag, IEnumerable<byte[]> children) => Tagged(tag, children.SelectMany(child => child));
    static byte[] S(string tag, string text) => Tagged(tag, [(byte)(text.Length >> 8), (byte)text.Length, .. Encoding.BigEndianUnicode.GetBytes(text)]);
    static byte[] A(string tag, object value) => Tagged(tag, Encoding.ASCII.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!));

    static byte[] Chunk(string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        return [.. BigEndian((uint)data.Length), .. body, .. BigEndian(System.IO.Hashing.Crc32.HashToUInt32(body))];
    }

    static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        output.Write([0x78, 0x9C], 0, 2);
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true)) deflate.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (var value in data) { a = (a + value) % 65521; b = (b + a) % 65521; }
        output.Write(BigEndian(b << 16 | a), 0, 4);
        return output.ToArray();
    }
}
