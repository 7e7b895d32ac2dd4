/*
 * Self-checks that open a Fireworks PNG, recover one named page with AddFireworksOutlinePage, and
 * assert the geometry, gradients and opacity of the resulting layers. Each check then opens a
 * browser-saved project made from the same file, asserts that the browser's edit came back, and
 * compares the first member's FireworksSource byte for byte with the bytes captured at the start.
 * OpenPath replaces Current, so each method reads FireworksSource before reopening. A failed Check
 * reports its message, and a line starting with PASS is printed when the method reaches its end.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Windows.Forms;
using System.Text;
using System.Text.Json;
using Encoding = System.Text.Encoding;

namespace DirtyRaster;

internal sealed partial class Editor : Form
{
    internal void VerifyFireworksOutlines(string png, string browserProject)
    {
        OpenPath(png);
        // The raw Fireworks bytes are kept here so the reopened project can later be compared
        // against them.
        var source = Current.Doc.FireworksSource;
        var pages = FireworksPng.ReadNames(source).Pages;
        // Single throws unless exactly one page has this name, so a fixture with a renamed or
        // duplicated page fails here.
        AddFireworksOutlinePage(pages.Single(page => page.Name == "a"));
        var doc = Current.Doc;
        // The environment variable selects the wide fixture, which changes the expected bounds,
        // the stroke width (10 instead of 1) and the centered stroke.
        bool wide = Environment.GetEnvironmentVariable("DIRTY_RASTER_FIREWORKS_WIDE_CLOSED") == "1";
        var bounds = wide ? new Rectangle(56, 180, 210, 70) : new Rectangle(61, 185, 200, 60);
        var closed = doc.Layers.Single(layer => layer.Bounds == bounds);
        // The wide case also samples two pixels, so the centered stroke is checked in the rendered
        // raster as well as in the fields.
        Check(closed.Kind == "Polygon" && closed.FillEnabled && closed.Gradient != null &&
            closed.StrokeWidth == (wide ? 10 : 1) && closed.CenteredStroke == wide &&
            (!wide || closed.Pixels.GetPixel(100, 2).ToArgb() == -14013910 && closed.Pixels.GetPixel(100, 35).A == 255) &&
            closed.StrokeInk == unchecked((int)0xFF2A2A2A) && closed.Vertices is { Length: 4 } &&
            closed.Vertices[0] == new Point(0, 0) && closed.Vertices[1] == new Point(10000, 0) &&
            closed.Vertices[2] == new Point(10000, 10000) && closed.Vertices[3] == new Point(0, 10000),
            "Native Fireworks outline geometry changed.");

        OpenPath(browserProject);
        var edited = Current.Doc.Layers.Single(layer => layer.Bounds == bounds);
        // The browser edit moved the first vertex to (500, 0), while the stroke settings must stay
        // the same as in the native recovery.
        Check(edited.Vertices?[0] == new Point(500, 0) && edited.CenteredStroke == wide &&
            edited.StrokeWidth == (wide ? 10 : 1) &&
            Current.Project.Members[0].Doc.FireworksSource.SequenceEqual(source),
            "Edited browser outline or retained Fireworks source did not survive reopen.");
        Console.WriteLine("PASS: closed Fireworks outline vertices, browser edit and native reopen.");
    }

    internal void VerifyFireworksOpenOutlines(string png, string browserProject)
    {
        OpenPath(png);
        var source = Current.Doc.FireworksSource;
        var pages = FireworksPng.ReadNames(source).Pages;
        AddFireworksOutlinePage(pages.Single(page => page.Name == "Global Assets and Styles"));
        bool wide = Environment.GetEnvironmentVariable("DIRTY_RASTER_FIREWORKS_WIDE_OUTLINE") == "1";
        // Narrow lines expect both vertices on row 5000; wide ones expect them on row 0.
        var bounds = wide ? new Rectangle(87, 214, 14, 10) : new Rectangle(91, 218, 5, 2);
        int y = wide ? 0 : 5000;
        // The file name picks the expectation: a file ending in alpha-stroke.png must keep stroke
        // alpha 128, and any other file must keep 255.
        bool alphaStroke = png.EndsWith("alpha-stroke.png", StringComparison.OrdinalIgnoreCase);
        int sourceAlpha = alphaStroke ? 128 : 255, savedAlpha = alphaStroke ? 64 : 255;
        // A file ending in alpha-fill.png expects fill ink 0x80408040 on the solid layer; any
        // other file expects opaque black.
        int fillInk = png.EndsWith("alpha-fill.png", StringComparison.OrdinalIgnoreCase) ?
            unchecked((int)0x80408040) : Color.Black.ToArgb();
        bool Solid(Layer layer) => layer.Kind == "Polygon" && layer.Bounds == new Rectangle(0, 145, 320, 130) &&
            layer.FillEnabled && layer.FillInk == fillInk;
        // An open line is unfilled and has exactly two vertices, both on vertex row y, and its stroke
        // keeps the source alpha. A closed outline would fail this test.
        bool Outline(Layer layer) => layer.Kind == "Polygon" && layer.Bounds == bounds && !layer.FillEnabled &&
            layer.Vertices is { Length: 2 } vertices && layer.CenteredStroke == wide &&
            layer.StrokeWidth == 1 && vertices.All(vertex => vertex.Y == y) && layer.StrokeInk >>> 24 == sourceAlpha;
        Check(Current.Doc.Layers.Any(Solid), "Native recovery lost the solid fill.");
        Check(Current.Doc.Layers.Any(Outline), "Native Fireworks open line geometry changed.");

        OpenPath(browserProject);
        // The browser edit moved the second endpoint to (500, 0); the solid fill must still be
        // present.
        Check(Current.Doc.Layers.Any(Solid) && Current.Doc.Layers.Any(layer =>
            layer.Bounds == bounds && layer.Vertices?[1] == new Point(500, 0)) &&
            Current.Project.Members[0].Doc.FireworksSource.SequenceEqual(source),
            "Edited open outline or retained Fireworks source did not survive reopen.");
        Console.WriteLine("PASS: Fireworks open line, browser endpoint edit and native reopen.");
    }

    internal void VerifyFireworksGradientLayer(string png, string browserProject)
    {
        OpenPath(png);
        var source = Current.Doc.FireworksSource;
        var pages = FireworksPng.ReadNames(source).Pages;
        AddFireworksOutlinePage(pages.Single(page => page.Name == "New releases"));
        // Shared by the native check only: the linear gradient must have two stops, from
        // 0xFFFFCC00 at 0 to 0xFFFF9900 at 1.
        void VerifyGradient(Picture doc)
        {
            var gradientLayer = doc.Layers.Single(layer => layer.Bounds == new Rectangle(113, 75, 11, 10) && layer.Gradient != null);
            Check(gradientLayer.FillEnabled && gradientLayer.Gradient!.Stops is { Length: 2 } stops &&
                stops[0] is { Position: 0, Ink: unchecked((int)0xFFFFCC00) } && stops[1].Position == 1f &&
                stops[1].Ink == unchecked((int)0xFFFF9900), "Recovered shape lost its gradient stops.");
            gradientLayer.Redraw();
            var start = gradientLayer.Pixels.GetPixel(6, 3);
            var end = gradientLayer.Pixels.GetPixel(6, 6);
            // Pixels (6,3) and (6,6) lie on the same column, so a green difference of more than 8
            // shows the ramp runs vertically.
            Check(start.A > 240 && end.A > 240 && start.R > 245 && end.R > 245 && start.G > end.G + 8,
                $"Gradient fill did not render along its recovered axis: {start}, {end}.");
        }
        bool skewed = png.EndsWith("skewed-fill.png", StringComparison.OrdinalIgnoreCase);
        void VerifyCircular(bool edited)
        {
            var circular = Current.Doc.Layers.Single(item => item.Bounds == new Rectangle(113, 75, 11, 10) && item.Gradient != null);
            // The center is (0.5, 0.5) and the radius is stored as EndX. For example, 8.5 / 11 ≈
            // 0.7727 of the 11-pixel-wide bounds.
            Check(circular.FillEnabled && circular.Gradient is { Radial: true, StartX: 0.5f, StartY: 0.5f, EndY: 0.5f } gradient &&
                Math.Abs(gradient.EndX - 8.5 / 11) < 0.0001 && gradient.Stops[1].Ink == unchecked((int)0xFFFF9900),
                "Recovered radial fill lost its center, radius or color.");
            var final = circular.Gradient!;
            // Only skewed fills carry a second axis. SideX is 6.5 / 11 ≈ 0.5909 when native and
            // 7.5 / 11 ≈ 0.6818 after the browser edit, and SideY is 0.9. Circular fills must
            // leave both null.
            Check(skewed ? final.SideX is not null && Math.Abs(final.SideX.Value - (edited ? 7.5 : 6.5) / 11) < 0.0001 &&
                final.SideY == .9f : final.SideX is null && final.SideY is null,
                "The radial gradient lost its second radius axis.");
            // The layer is redrawn before sampling so the pixels come from the recovered gradient;
            // the center must be greener than the pixel two rows above it.
            circular.Redraw();
            var center = circular.Pixels.GetPixel(5, 4);
            var edge = circular.Pixels.GetPixel(5, 2);
            Check(center.A >= 240 && center.G > edge.G + 15, "Recovered radial gradient did not redraw.");
        }

        // Radial fixtures take this branch and return early, so the linear checks below run only
        // for other files.
        if (skewed || png.EndsWith("circular-fill.png", StringComparison.OrdinalIgnoreCase))
        {
            VerifyCircular(false);
            OpenPath(browserProject);
            VerifyCircular(true);
            Console.WriteLine("PASS: Fireworks radial fill geometry and rendering survived the browser round trip.");
            Check(Current.Project.Members[0].Doc.FireworksSource.SequenceEqual(source),
                "Original radial gradient PNG changed.");
            return;
        }
        VerifyGradient(Current.Doc);
        // This parses the native field format directly. Here y 100 maps to StartY 1 and y 0 maps
        // to EndY 0, and the first stop becomes red.
        var parsed = ShapeGradient.Parse("50, 100, 50, 0", "0, #FF0000\n100, #FF0000FF", false);
        Check(parsed.StartY == 1 && parsed.EndY == 0 && parsed.Stops[0].Ink == Color.Red.ToArgb(),
            "Native gradient fields did not parse.");
        OpenPath(browserProject);
        var layer = Current.Doc.Layers.Single(item => item.Bounds == new Rectangle(113, 75, 11, 10) && item.Gradient != null);
        // The reopened gradient must have the flipped handles and exactly the stops produced by
        // the parse above.
        Check(layer.Gradient!.StartY == 1 && layer.Gradient.EndY == 0 &&
            layer.Gradient.Stops.AsSpan().SequenceEqual(parsed.Stops),
            "Edited gradient handles or colors did not survive reopening.");
        layer.Redraw();
        var top = layer.Pixels.GetPixel(6, 3);
        var bottom = layer.Pixels.GetPixel(6, 6);
        // After the edit the top pixel must be bluer and the bottom pixel redder, each by more
        // than 25.
        Check(top.B > bottom.B + 25 && bottom.R > top.R + 25, "Native redraw did not apply the edited gradient.");
        Check(Current.Project.Members[0].Doc.FireworksSource.SequenceEqual(source),
            "Recovering a gradient altered the original PNG.");
    }

    internal void VerifyShapeGradients(string browserProject)
    {
        OpenPath(browserProject);
        // The same browser project holds one Rectangle, which must have a linear gradient, and one
        // Ellipse, which must have a radial gradient centered at 0.5.
        foreach (string kind in new[] { "Rectangle", "Ellipse" })
        {
            var layer = Current.Doc.Layers.Single(item => item.Kind == kind);
            bool radial = kind == "Ellipse";
            // Both stops carry alpha 0x80 (128), which is why the pixel checks below accept alpha
            // from 127 to 129.
            Check(layer.FillEnabled && layer.Gradient is { } gradient &&
                gradient.Radial == radial && gradient.StartX == (radial ? .5f : 0) && gradient.EndX == (radial ? .75f : 1) &&
                gradient.Stops is { Length: 2 } stops && stops[0].Ink == unchecked((int)0x80FF0000) &&
                stops[1].Ink == unchecked((int)0x800000FF), "The " + kind + " gradient did not survive reopening.");
            layer.Redraw();
            var start = layer.Pixels.GetPixel(5, 12);
            var end = layer.Pixels.GetPixel(26, 12);
            var border = layer.Pixels.GetPixel(16, 1);
            var center = layer.Pixels.GetPixel(15, 11);
            // For the linear rectangle, the left sample is red-dominant and the right one
            // blue-dominant. For the ellipse, both side samples are blue at the outer stop and the
            // center is red.
            bool stopsPlaced = !radial ? start.R > start.B + 70 && end.B > end.R + 70 :
                start.B > 245 && end.B > 245 && center.R > 220 && center.A is >= 127 and <= 129;
            // The checks also require the border pixel (16,1) to be green and nearly opaque, and
            // corner (0,0) to stay fully transparent.
            Check(start.A is >= 127 and <= 129 && end.A is >= 127 && end.A <= 129 && stopsPlaced &&
                border.G >= 240 && border.A >= 240 && layer.Pixels.GetPixel(0, 0).A == 0,
                "The " + kind + " gradient, border, or transparent corner did not redraw.");
        }
        Console.WriteLine("PASS: Browser rectangle and ellipse gradients reopened and redrew in Windows.");
    }

    internal void VerifyFireworksOpacityRamp(string png, string browserProject)
    {
        OpenPath(png);
        var source = Current.Doc.FireworksSource;
        var pages = FireworksPng.ReadNames(source).Pages;
        AddFireworksOutlinePage(pages.Single(page => page.Name == "Background"));
        void Verify()
        {
            var doc = Current.Doc;
            // The full-canvas background polygon must come back locked.
            Check(doc.Layers.Any(item => item.Kind == "Polygon" && item.Bounds == new Rectangle(0, 0, 208, 320) && item.Locked),
                "The Fireworks background editing lock did not survive recovery.");
            var ramped = doc.Layers.Single(item => item.Bounds == new Rectangle(138, 40, 64, 29) && item.Gradient != null);
            // The opacity ramp is merged into the color stops as three stops with alphas 255, 202
            // and 153, and the middle stop sits at about 0.520202.
            Check(ramped.Gradient!.Stops is { Length: 3 } stops &&
                Color.FromArgb(stops[0].Ink).A == 255 && Color.FromArgb(stops[2].Ink).A == 153 &&
                Math.Abs(stops[1].Position - 0.520202f) < 0.00001f && Color.FromArgb(stops[1].Ink).A == 202,
                "The source opacity ramp did not merge with the color stops.");
            ramped.Redraw();
            byte first = ramped.Pixels.GetPixel(27, 4).A, last = ramped.Pixels.GetPixel(27, 22).A;
            // Pixel row 4 must be more opaque than row 22 by more than 25, and row 22 must land
            // between 150 and 230.
            Check(first > last + 25 && last is > 150 and < 230, $"Gradient fade did not render: {first}, {last}.");
        }
        // The same assertions run on the native recovery and again after the browser project is
        // reopened.
        Verify();
        OpenPath(browserProject);
        Verify();
        // The bytes kept from the first open must be unchanged in the reopened project's first
        // member.
        Check(Current.Project.Members[0].Doc.FireworksSource.SequenceEqual(source),
            "The retained source PNG changed.");
    }
}
