/*
 * Draws small line-art tool icons and writes them out as PNG files. Draw maps a tool name to a few
 * strokes on a new 24x24 bitmap, using one pen and one brush in the requested color. Its local
 * helpers Poly and Dot capture the graphics, pen and brush, so they only work inside the switch,
 * before those objects are disposed. Export calls Draw for every tool in two palettes and saves
 * each result.
 */
namespace DirtyRaster;

using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;

internal static class ToolIcons
{
    /// <summary>
    /// Returns a new bitmap that the caller must dispose. A name with no matching case skips the
    /// switch and returns a blank, transparent 24x24 image.
    /// </summary>
    public static Bitmap Draw(string tool, Color color)
    {
        var image = new Bitmap(24, 24);
        using var g = Graphics.FromImage(image);
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        // Round caps and joins soften the polyline corners at this thin, antialiased width.
        using var pen = new Pen(color, 1.65f) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round, LineJoin = Drawing2D.LineJoin.Round };
        using var ink = new SolidBrush(color);
        switch (tool)
        {
            case "Move": Poly(new[] { new Point(5, 3), new Point(17, 13), new Point(12, 14), new Point(15, 20), new Point(12, 21), new Point(9, 15), new Point(6, 18), new Point(5, 3) }); break;
            // Setting the dash style only affects this call, because the pen is created fresh each
            // time.
            case "Marquee": pen.DashStyle = Drawing2D.DashStyle.Dash; g.DrawRectangle(pen, 4, 5, 15, 13); break;
            // The control point at x = -3 is off the canvas, but it only bends the curve; both
            // endpoints, (7,18) and (16,7), are inside.
            case "Lasso": g.DrawBezier(pen, 7, 18, -3, 12, 6, 3, 16, 7); g.DrawBezier(pen, 16, 7, 24, 10, 19, 18, 9, 15); Poly(new[] { new Point(9, 15), new Point(7, 18), new Point(12, 21) }); break;
            case "Wand": Poly(new[] { new Point(5, 20), new Point(15, 10), new Point(13, 8), new Point(3, 18), new Point(5, 20) }); Poly(new[] { new Point(17, 3), new Point(17, 7) }); Poly(new[] { new Point(15, 5), new Point(19, 5) }); Dot(6, 5); Dot(18, 13); break;
            case "Crop": Poly(new[] { new Point(7, 3), new Point(7, 17), new Point(21, 17) }); Poly(new[] { new Point(3, 7), new Point(17, 7), new Point(17, 21) }); break;
            case "Brush": Poly(new[] { new Point(9, 14), new Point(17, 5), new Point(20, 4), new Point(19, 8), new Point(12, 17) }); g.DrawBezier(pen, 12, 17, 10, 22, 7, 19, 3, 20); g.DrawBezier(pen, 3, 20, 7, 18, 5, 13, 9, 14); Dot(17, 17); break;
            case "Eraser": Poly(new[] { new Point(4, 14), new Point(12, 5), new Point(19, 11), new Point(11, 19), new Point(8, 19), new Point(4, 14) }); Poly(new[] { new Point(8, 10), new Point(14, 15) }); Poly(new[] { new Point(10, 19), new Point(20, 19) }); break;
            case "Rectangle": g.DrawRectangle(pen, 4, 6, 16, 12); break;
            case "Ellipse": g.DrawEllipse(pen, 4, 6, 16, 12); break;
            case "Polygon": Poly(new[] { new Point(4, 18), new Point(7, 5), new Point(15, 3), new Point(20, 13), new Point(14, 20), new Point(4, 18) }); Dot(7, 5); Dot(15, 3); Dot(20, 13); break;
            case "Text": Poly(new[] { new Point(6, 7), new Point(6, 5), new Point(18, 5), new Point(18, 7) }); Poly(new[] { new Point(12, 5), new Point(12, 19) }); Poly(new[] { new Point(9, 19), new Point(15, 19) }); break;
            case "Sample": Poly(new[] { new Point(4, 20), new Point(5, 15), new Point(15, 5), new Point(19, 9), new Point(9, 19), new Point(4, 20) }); Poly(new[] { new Point(12, 6), new Point(18, 12) }); break;
            case "Hand": Poly(new[] { new Point(8, 13), new Point(8, 7), new Point(10, 6), new Point(11, 11), new Point(11, 4), new Point(13, 4), new Point(14, 11), new Point(15, 6), new Point(17, 6), new Point(17, 12), new Point(19, 9), new Point(20, 10), new Point(18, 17), new Point(15, 20), new Point(9, 20), new Point(4, 14), new Point(5, 12), new Point(8, 13) }); break;
            case "Zoom": g.DrawEllipse(pen, 4, 4, 12, 12); Poly(new[] { new Point(14, 14), new Point(20, 20) }); Poly(new[] { new Point(7, 10), new Point(13, 10) }); Poly(new[] { new Point(10, 7), new Point(10, 13) }); break;
        }

        return image;
        // DrawLines never closes a shape by itself, so closed outlines repeat their first point at
        // the end, as Move does with (5,3).
        void Poly(Point[] points) => g.DrawLines(pen, points);
        // Fills a 2x2 circle whose top-left corner is at (x, y).
        void Dot(int x, int y) => g.FillEllipse(ink, x, y, 2, 2);
    }

    public static void Export(string destination)
    {
        Directory.CreateDirectory(destination);
        // 14 tools times 2 palettes gives 28 files, named like "move-paper.png" or
        // "zoom-charcoal.png".
        foreach (var tool in new[] { "Move", "Marquee", "Lasso", "Wand", "Crop", "Brush", "Eraser", "Rectangle", "Ellipse", "Polygon", "Text", "Sample", "Hand", "Zoom" })
        foreach (var (name, color) in new[] { ("paper", Color.FromArgb(238, 223, 199)), ("charcoal", Color.FromArgb(27, 27, 25)) })
        {
            // The using statement disposes each bitmap as soon as it is saved, so only one icon is
            // held at a time.
            using var icon = Draw(tool, color);
            icon.Save(Path.Combine(destination, tool.ToLowerInvariant() + "-" + name + ".png"), Imaging.ImageFormat.Png);
        }
    }
}
