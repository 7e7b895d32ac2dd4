/*
 * Checks Layer drawing rules: shape kinds rebuilt by Redraw into Pixels sized to Bounds, vertex
 * and handle points on a 0 to 10000 scale across those bounds, masks, drawing adjustments, text
 * options, copying, and a pack and unpack round trip. Shape starts a layer with a 1 x 1
 * placeholder bitmap that Redraw replaces; Pixels builds an exact source bitmap, and Alphas and
 * Inked read results back. Expected pixels are derived from bounds and coordinates, so changing a
 * helper's sizes changes every worked number below.
 */
using System.Drawing.Drawing2D;

namespace DirtyRaster.Tests;

public class LayerTests
{
    /// <summary>
    /// Kind is set both as the layer name and as Kind, which picks how Redraw draws it.
    /// </summary>
    static Layer Shape(string kind, int width, int height) => new(kind, new Bitmap(1, 1), new Rectangle(0, 0, width, height)) { Kind = kind };

    /// <summary>An exact straight-alpha bitmap from one colour per pixel, row by row.</summary>
    static Bitmap Pixels(int width, params Color[] colors) => Raster.FromBytes(new Size(width, colors.Length / width),
        colors.SelectMany(c => new[] { c.B, c.G, c.R, c.A }).ToArray());

    /// <summary>
    /// Every fourth byte starting at index 3 is the alpha in that byte order.
    /// </summary>
    static byte[] Alphas(Bitmap bitmap) => Raster.Read(bitmap).Where((_, i) => i % 4 == 3).ToArray();

    /// <summary>
    /// True when any pixel in columns x to x + width - 1 and the given rows has alpha; a height of
    /// -1 means every row.
    /// </summary>
    static bool Inked(Bitmap bitmap, int x, int width, int y = 0, int height = -1) =>
        Enumerable.Range(x, width).Any(column => Enumerable.Range(y, height < 0 ? bitmap.Height : height).Any(row => bitmap.GetPixel(column, row).A > 0));

    [Fact]
    public void RoundedRectangleRendersItsStrokeInsideTheBounds()
    {
        using var frame = Shape("Rectangle", 19, 11);
        frame.FillEnabled = false; frame.CornerRadius = 4; frame.StrokeWidth = 2; frame.StrokeInk = Color.Red.ToArgb();
        frame.Redraw();
        Assert.Equal(new Size(19, 11), frame.Pixels.Size);
        // Corner radius 4 leaves the corner pixel nearly clear.
        Assert.True(frame.Pixels.GetPixel(0, 0).A < 32);
        // With fill off, the centre stays empty; (9, 1) lies in the 2-pixel stroke along the top
        // edge.
        Assert.Equal(0, frame.Pixels.GetPixel(9, 5).A);
        Assert.Equal(Color.Red.ToArgb(), frame.Pixels.GetPixel(9, 1).ToArgb());
    }

    [Fact]
    public void EllipseFillsItsBoundsWithTheInk()
    {
        using var ellipse = Shape("Ellipse", 16, 16);
        ellipse.Ink = Color.Blue.ToArgb();
        ellipse.Redraw();
        Assert.Equal(Color.Blue.ToArgb(), ellipse.Pixels.GetPixel(8, 8).ToArgb());
        // Both corners fall outside the ellipse.
        Assert.Equal(0, ellipse.Pixels.GetPixel(0, 0).A);
        Assert.Equal(0, ellipse.Pixels.GetPixel(15, 15).A);
    }

    [Fact]
    public void PolygonEdgesBendWithQuadraticAndCubicHandles()
    {
        using var polygon = Shape("Polygon", 19, 11);
        polygon.Vertices = [new(0, 0), new(10000, 0), new(0, 10000)]; polygon.Ink = Color.Magenta.ToArgb();
        polygon.Redraw();
        // On 19 x 11 the triangle's hypotenuse runs from (19, 0) to (0, 11); (17, 9) lies beyond
        // it, (4, 3) and (9, 1) inside.
        Assert.Equal((255, 0, 255), (polygon.Pixels.GetPixel(4, 3).A, polygon.Pixels.GetPixel(17, 9).A, polygon.Pixels.GetPixel(9, 1).A));
        polygon.CurveHandles = [new Point(5000, 6000), null, null];
        polygon.Redraw();
        // The handle (5000, 6000) pulls edge 0 down: at its middle the quadratic is at (5000,
        // 3000), about y 3.3, so (9, 1) is cleared while (4, 5) stays filled.
        Assert.Equal((0, 255), (polygon.Pixels.GetPixel(9, 1).A, polygon.Pixels.GetPixel(4, 5).A));
        // The cubic edge reaches y ≈ 4.8 at x 9.5, so (9,4) is only about 18 % covered.
        polygon.SecondCurveHandles = [new Point(7000, 6000), null, null];
        polygon.Redraw();
        Assert.InRange(polygon.Pixels.GetPixel(9, 4).A, 30, 63);
    }

    [Fact]
    public void OpenLineStrokesWithoutAClosingEdgeOrFill()
    {
        using var line = Shape("Polygon", 19, 11);
        line.OpenPath = true; line.StrokeWidth = 2; line.StrokeInk = Color.Red.ToArgb();
        line.Vertices = [new(0, 5000), new(10000, 5000)];
        line.Redraw();
        // y 5000 on height 11 is 5.5 pixels, so the 2-pixel stroke spans 4.5 to 6.5 and fills row
        // 5 fully.
        Assert.Equal(Color.Red.ToArgb(), line.Pixels.GetPixel(9, 5).ToArgb());
        Assert.Equal(0, line.Pixels.GetPixel(9, 0).A);
        // Square caps carry the full stroke to the end pixels.
        Assert.Equal(255, line.Pixels.GetPixel(0, 5).A);

        using var path = Shape("Polygon", 31, 17);
        path.OpenPath = true; path.FillEnabled = true; path.StrokeWidth = 2;
        path.Vertices = [new(0, 0), new(10000, 0), new(0, 10000)];
        path.Redraw();
        // (15, 1) lies on the top edge's stroke and (15, 8) near the diagonal, where y is 17 x (1
        // - 15 / 31), about 8.8.
        Assert.True(path.Pixels.GetPixel(15, 1).A > 0 && path.Pixels.GetPixel(15, 8).A > 0);
        // Although FillEnabled is true, the open path gets no fill at (5, 5) and no closing stroke
        // along the left side at (1, 10).
        Assert.Equal((0, 0), (path.Pixels.GetPixel(5, 5).A, path.Pixels.GetPixel(1, 10).A));
    }

    [Fact]
    public void RightAlignedTextLeavesTheLeftColumnsEmpty()
    {
        using var notes = Shape("Text", 19, 11);
        notes.Caption = "Hi"; notes.FontSize = 8; notes.Bold = notes.Italic = notes.Underline = true; notes.TextAlignment = 2;
        notes.Redraw();
        // Right alignment puts ink in columns 10 to 18 and leaves 0 to 5 clear.
        Assert.True(Inked(notes.Pixels, 10, 9));
        Assert.False(Inked(notes.Pixels, 0, 6));
    }

    [Fact]
    public void DuplicateKeepsGeometryButOwnsItsPixelsMaskAndArrays()
    {
        // One group mask instance, used to tell a shared reference from a copied list.
        var shared = new GroupRasterMask(0, 0, 1, 1, 1, 1, 255, [255]);
        using var primary = Shape("Polygon", 10, 8);
        primary.Vertices = [new(0, 0), new(10000, 0), new(0, 10000)]; primary.CurveHandles = [new Point(1, 2), null, null];
        primary.Gradient = new ShapeGradient(0, 0, 1, 1, [new(0, Color.Red.ToArgb()), new(1, Color.Blue.ToArgb())]);
        primary.GroupPath = ["Outer"]; primary.GroupIds = [Guid.NewGuid().ToString("N")]; primary.GroupMasks = [shared];
        primary.Mask = Pixels(1, Color.White); primary.Locked = true;
        primary.Redraw();
        using var copy = primary.Duplicate("Copy");
        Assert.Equal(("Copy", primary.Bounds, "Polygon", true), (copy.Name, copy.Bounds, copy.Kind, copy.Locked));
        Assert.Equal(primary.Vertices, copy.Vertices); Assert.NotSame(primary.Vertices, copy.Vertices);
        Assert.Equal(primary.CurveHandles, copy.CurveHandles); Assert.NotSame(primary.CurveHandles, copy.CurveHandles);
        Assert.Equal(primary.Gradient.Stops, copy.Gradient!.Stops); Assert.NotSame(primary.Gradient.Stops, copy.Gradient.Stops);
        Assert.Equal(Raster.Read(primary.Pixels), Raster.Read(copy.Pixels)); Assert.NotSame(primary.Pixels, copy.Pixels);
        // Group masks are shared by reference, while the list that holds them is new.
        Assert.Same(shared, copy.GroupMasks![0]); Assert.NotSame(primary.GroupMasks, copy.GroupMasks);
        copy.GroupPath![0] = "Renamed"; copy.Mask!.SetPixel(0, 0, Color.Black);
        // Editing the copy's group path and mask leaves the primary's untouched.
        Assert.Equal(("Outer", 255), (primary.GroupPath[0], primary.Mask.GetPixel(0, 0).R));
        // The display name joins the group path and the name with " / ".
        Assert.Equal("Renamed / Copy", copy.DisplayName);
    }

    [Fact]
    public void VertexAndHandleRules()
    {
        Point[] triangle = [new(0, 0), new(10000, 0), new(0, 10000)];
        // A closed outline needs three points, an open one two.
        Assert.True(Layer.ValidVertices(triangle, false));
        Assert.True(Layer.ValidVertices([new(0, 0), new(10000, 0)], true));
        Assert.False(Layer.ValidVertices([new(0, 0), new(10000, 0)], false));
        Assert.False(Layer.ValidVertices(null, true));
        // Three collinear points enclose no area, so they fail when closed and pass when open.
        Assert.False(Layer.ValidVertices([new(0, 0), new(5000, 5000), new(10000, 10000)], false));
        Assert.True(Layer.ValidVertices([new(0, 0), new(5000, 5000), new(10000, 10000)], true));
        // Two equal consecutive points are refused even for an open path.
        Assert.False(Layer.ValidVertices([new(0, 0), new(0, 0), new(10000, 0)], true));
        // Coordinates must stay in 0 to 10000; 10001 here and -1 below are refused.
        Assert.False(Layer.ValidVertices([new(0, 0), new(10001, 0), new(0, 10000)], false));
        Assert.False(Layer.ValidVertices([new(0, -1), new(10000, 0)], true));
        Assert.False(Layer.ValidVertices(Enumerable.Range(0, 129).Select(i => new Point(i, i * i % 997)).ToArray(), true));
        // 128 points pass and 129 fail; i, i * i % 997 keeps consecutive points distinct.
        Assert.True(Layer.ValidVertices(Enumerable.Range(0, 128).Select(i => new Point(i, i * i % 997)).ToArray(), true));

        Assert.True(Layer.ValidCurveHandles(null, null));
        // Handles need one entry per vertex, null for a straight edge.
        Assert.True(Layer.ValidCurveHandles(triangle, [null, new Point(10000, 0), null]));
        Assert.False(Layer.ValidCurveHandles(triangle, [null, null]));
        Assert.False(Layer.ValidCurveHandles(null, [null]));
        // A handle coordinate of 10001 is out of range just like a vertex.
        Assert.False(Layer.ValidCurveHandles(triangle, [new Point(0, 10001), null, null]));
    }

    [Fact]
    public void MaskCoverageRules()
    {
        // Red, clear, red at half alpha, red; the mask hides only the last pixel.
        using var layer = new Layer("Masked", Pixels(4, Color.Red, Color.Transparent, Color.FromArgb(128, Color.Red), Color.Red), new Rectangle(0, 0, 4, 1))
        { Mask = Pixels(4, Color.White, Color.White, Color.White, Color.Black) };
        using (var masked = layer.PixelsWithLayerMask())
            Assert.Equal([255, 0, 128, 0], Alphas(masked!));
        // Density 128 leaves coverage 255 − 128 = 127 under black.
        layer.MaskDensity = 128;
        using (var masked = layer.PixelsWithLayerMask()) Assert.Equal(127, Alphas(masked!)[3]);
        layer.MaskDensity = 255; layer.FeatherRadius = 1;
        // Feathering by 1 mixes the black mask pixel with its white neighbour, giving coverage
        // near the middle.
        using (var masked = layer.PixelsWithLayerMask()) Assert.InRange(Alphas(masked!)[3], 100, 155);
        layer.FeatherRadius = 0;
        // A half-alpha mid-gray sample gives about 128·128/255 = 64 coverage.
        layer.Mask.Dispose(); layer.Mask = Pixels(1, Color.FromArgb(128, 128, 128, 128));
        using (var masked = layer.PixelsWithLayerMask()) Assert.InRange(Alphas(masked!)[0], 63, 65);
        // A mask of another size is sampled by nearest pixel.
        layer.Mask.Dispose(); layer.Mask = Pixels(2, Color.White, Color.Black);
        // The 2-pixel mask spans 4 pixels: pixels 0 and 1 take white, 2 and 3 black, so only the
        // first alpha remains.
        using (var masked = layer.PixelsWithLayerMask()) Assert.Equal([255, 0, 0, 0], Alphas(masked!));
        layer.MaskDisabled = true;
        // With the mask disabled there is no masked copy, and Draw uses the raw alphas.
        Assert.Null(layer.PixelsWithLayerMask());
        using var target = new Bitmap(4, 1);
        using (var g = Graphics.FromImage(target)) layer.Draw(g, layer.Bounds);
        Assert.Equal([255, 0, 128, 255], Alphas(target));
    }

    [Fact]
    public void DrawRules()
    {
        using var layer = new Layer("Blocks", Pixels(4, Color.Red, Color.Transparent, Color.FromArgb(128, Color.Red), Color.Red), new Rectangle(0, 0, 8, 2));
        using var stretched = new Bitmap(10, 2);
        using (var g = Graphics.FromImage(stretched)) { g.InterpolationMode = InterpolationMode.NearestNeighbor; layer.Draw(g, new Rectangle(1, 0, 8, 2)); }
        // Each of the 4 source pixels fills two columns of both rows from x 1, leaving columns 0
        // and 9 clear.
        Assert.Equal([0, 255, 255, 0, 0, 128, 128, 255, 255, 0, 0, 255, 255, 0, 0, 128, 128, 255, 255, 0], Alphas(stretched));
        layer.Visible = false;
        using var hidden = new Bitmap(8, 2);
        using (var g = Graphics.FromImage(hidden)) layer.Draw(g, layer.Bounds);
        // A hidden layer draws nothing.
        Assert.All(Alphas(hidden), alpha => Assert.Equal(0, alpha));
        // Bitmap layers keep their pixels through Redraw.
        var pixels = layer.Pixels;
        layer.Redraw();
        Assert.Same(pixels, layer.Pixels);


        // Brightness adds to each channel; contrast 100 doubles the distance from 128.
        using var tones = new Layer("Tones", Pixels(2, Color.FromArgb(20, 120, 250), Color.FromArgb(64, 128, 192)), new Rectangle(0, 0, 2, 1)) { Brightness = 20 };
        Color[] Drawn()
        {
            using var target = new Bitmap(2, 1);
            using (var g = Graphics.FromImage(target)) tones.Draw(g, tones.Bounds);
            return [target.GetPixel(0, 0), target.GetPixel(1, 0)];
        }
        // Brightness 20 gives 20 to 40, 120 to 140, and 250 to 255 after clamping.
        Assert.Equal([Color.FromArgb(40, 140, 255), Color.FromArgb(84, 148, 212)], Drawn());
        tones.Brightness = 0; tones.Contrast = 100;
        // Contrast 100 maps 64 to 0 and 192 to 256, clamped to 255, and keeps 128.
        Assert.Equal(Color.FromArgb(0, 128, 255), Drawn()[1]);
        // Adjustments apply only while drawing; the stored pixels keep their values.
        Assert.Equal(Color.FromArgb(20, 120, 250), tones.Pixels.GetPixel(0, 0));
    }

    [Fact]
    public void TranslucentShapeCompositesTheSameAfterReopening()
    {
        using var page = new Picture { Width = 40, Height = 30 };
        var shape = Shape("Polygon", 31, 21);
        shape.Bounds.Offset(3, 4);
        shape.Vertices = [new(0, 0), new(10000, 2000), new(3000, 10000)]; shape.CurveHandles = [new Point(5000, 6000), null, null];
        // Both gradient stops are translucent, alpha 0x80 and 0xC0, as is the 0x90 stroke.
        shape.Gradient = new ShapeGradient(0, 0, 1, 1, [new(0, unchecked((int)0x80FF0000)), new(1, unchecked((int)0xC00000FF))]);
        shape.StrokeWidth = 3; shape.StrokeInk = unchecked((int)0x9000FF00);
        shape.Redraw(); page.Layers.Add(shape);
        var pixels = Raster.Read(shape.Pixels);
        using var before = page.Flatten();
        // Neither drawing nor reading may move the stored translucent colours.
        Assert.Equal(pixels, Raster.Read(shape.Pixels));
        // Pack and Unpack go through a stream, so the check covers the saved form and not a shared
        // object.
        using var reopened = Picture.Unpack(new MemoryStream(page.Pack()));
        using var after = reopened.Flatten();
        Assert.Equal(pixels, Raster.Read(reopened.Layers[0].Pixels));
        Assert.Equal(Raster.Read(before), Raster.Read(after));
    }

    [Fact]
    public void ShapeFillAndStrokeRules()
    {
        // The inner contour is a hole whatever its orientation.
        using var compound = Shape("Polygon", 220, 39);
        compound.Vertices = [new(0, 0), new(10000, 0), new(10000, 10000), new(0, 10000)];
        compound.ExtraContours = [new PathContour([new(2500, 2500), new(7500, 2500), new(7500, 7500), new(2500, 7500)], null!, null!)];
        compound.Redraw();
        // The hole spans 25 % to 75 % of 220 x 39, columns 55 to 165, so (110, 19) is clear while
        // (10, 10) in the outer band is filled.
        Assert.Equal((0, 255), (compound.Pixels.GetPixel(110, 19).A, compound.Pixels.GetPixel(10, 10).A));
        // A closed polygon stroke stays inside the outline.
        compound.StrokeWidth = 2; compound.StrokeInk = Color.Red.ToArgb();
        compound.Redraw();
        Assert.Equal(Color.Red.ToArgb(), compound.Pixels.GetPixel(0, 19).ToArgb());
        // (54, 19) sits just outside the hole's left edge at 55, so the hole's contour gets the
        // inward stroke too.
        Assert.Equal(Color.Red.ToArgb(), compound.Pixels.GetPixel(54, 19).ToArgb());
        // (2, 19) lies past the 2-pixel stroke and shows the black fill.
        Assert.Equal(Color.Black.ToArgb(), compound.Pixels.GetPixel(2, 19).ToArgb());

        // A centred 10 px stroke covers rows 0..9 of the outline inset by 5.
        using var wide = Shape("Polygon", 210, 70);
        wide.Vertices = compound.Vertices; wide.StrokeWidth = 10; wide.CenteredStroke = true; wide.StrokeInk = unchecked((int)0xFF2A2A2A);
        wide.Gradient = new ShapeGradient(0, 0, 0, 1, [new(0, Color.Red.ToArgb()), new(1, Color.Blue.ToArgb())]);
        wide.Redraw();
        // -14013910 is 0xFF2A2A2A as a signed int, the stroke ink at row 2.
        Assert.Equal(-14013910, wide.Pixels.GetPixel(100, 2).ToArgb());
        // The middle row is inside the outline and filled by the gradient.
        Assert.Equal(255, wide.Pixels.GetPixel(100, 35).A);

        // The ink alpha is the fill opacity, for solid and gradient fills alike.
        using var rectangle = Shape("Rectangle", 11, 10);
        rectangle.Ink = Color.FromArgb(128, Color.Blue).ToArgb();
        rectangle.Redraw();
        Assert.All(Alphas(rectangle.Pixels), alpha => Assert.Equal(128, alpha));
        rectangle.Gradient = new ShapeGradient(.5f, 0, .5f, 1, [new(0, unchecked((int)0xFFFFCC00)), new(1, unchecked((int)0xFFFF9900))]);
        rectangle.Redraw();
        var (start, end) = (rectangle.Pixels.GetPixel(6, 3), rectangle.Pixels.GetPixel(6, 6));
        // Alpha 128 from the ink still applies under the gradient.
        Assert.Equal((128, 128), (start.A, end.A));
        // The upper sample is nearer the first stop, whose green 0xCC beats the second stop's
        // 0x99.
        Assert.True(start.G > end.G + 8);
    }

    [Fact]
    public void TextOptionRules()
    {
        using var text = Shape("Text", 40, 80);
        text.Caption = "Hi\nHi"; text.FontSize = 8; text.Underline = text.Strikethrough = true; text.TextAlignment = 1;
        text.ParagraphSpacing = 12; text.Ink = Color.FromArgb(128, Color.Black).ToArgb(); text.DisableTextAntialiasing = true;
        text.Redraw();
        // Without antialiasing each pixel is either empty or the ink's 128 alpha.
        Assert.Equal([0, 128], Alphas(text.Pixels).Distinct().OrderBy(alpha => alpha).ToArray());
        text.DisableTextAntialiasing = false; text.Redraw();
        long half = Alphas(text.Pixels).Sum(alpha => (long)alpha);
        text.Ink |= unchecked((int)0xFF000000); text.Redraw();
        long full = Alphas(text.Pixels).Sum(alpha => (long)alpha);
        // Half-alpha ink gives about half the total alpha of opaque ink.
        Assert.InRange(half, full * .45, full * .55);
        text.Strikethrough = false; text.Redraw();
        // Removing the strikethrough removes its ink.
        Assert.True(Alphas(text.Pixels).Sum(alpha => (long)alpha) < full);

        // Top: the first line with its underline fits rows 0..10, the spacing keeps 11..18 empty.
        Assert.True(Inked(text.Pixels, 0, 40, 0, 11) && !Inked(text.Pixels, 0, 40, 11, 8) && Inked(text.Pixels, 0, 40, 21, 13));
        text.VerticalTextAlignment = 1; text.Redraw();
        // Centred vertically, the two lines move down to start at row 20.
        Assert.True(!Inked(text.Pixels, 0, 40, 0, 20) && Inked(text.Pixels, 0, 40, 20, 13));
        text.VerticalTextAlignment = 2; text.Redraw();
        // Bottom alignment leaves rows 0 to 44 empty.
        Assert.True(!Inked(text.Pixels, 0, 40, 0, 45) && Inked(text.Pixels, 0, 40, 45, 35));

        int InkedColumns() => Enumerable.Range(0, 40).Count(x => Inked(text.Pixels, x, 1));
        int normal = InkedColumns();
        text.TextWidthPercent = 50; text.Redraw();
        // At 50 % width the text covers at most two thirds of its normal columns.
        Assert.InRange(InkedColumns(), 1, normal * 2 / 3);

        // Right-to-left reorders the mixed text, yet the alignment stays physical.
        using var mixed = Shape("Text", 180, 30);
        mixed.FontSize = 18; mixed.Caption = "ABC - \u05E9\u05DC\u05D5\u05DD";
        mixed.Redraw();
        var leftToRight = Raster.Read(mixed.Pixels);
        mixed.RightToLeftText = true; mixed.Redraw();
        Assert.NotEqual(leftToRight, Raster.Read(mixed.Pixels));
        // With the default alignment, ink stays in the left columns and 140 to 179 stay clear.
        Assert.True(Inked(mixed.Pixels, 0, 12) && !Inked(mixed.Pixels, 140, 40));
        mixed.TextAlignment = 2; mixed.Redraw();
        // Right alignment moves ink to columns 168 to 179 and clears 0 to 39.
        Assert.True(Inked(mixed.Pixels, 168, 12) && !Inked(mixed.Pixels, 0, 40));
    }
}
