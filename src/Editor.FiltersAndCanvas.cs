/*
 * Holds the editor's pixel filters, the parsing and formatting of contour text, menu building and
 * the drawing canvas. The filters all run through Filter or Convolve, then MapSelectedPixels, then
 * ChangeLayer: each builds a changed copy of the active bitmap layer's pixels, merges it through
 * the selection mask when a selection exists, and swaps it into the layer. Contour coordinates are
 * held as integer hundredths, so ParseCoordinate and FormatPoint convert in opposite directions.
 * The Canvas turns screen positions into document positions through Origin and At. It keeps
 * per-drag state in its fields, set in OnMouseDown and read in OnMouseMove, and it caches an
 * encoded export preview keyed on format, quality, scale and document revision.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace DirtyRaster;

internal sealed partial class Editor : Form
{
    static readonly Color PanelInk = Color.FromArgb(42, 40, 36), WorkInk = Color.FromArgb(27, 27, 25),
        Accent = Color.FromArgb(81, 204, 179), Paper = Color.FromArgb(238, 223, 199);
    static readonly string SettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DirtyRaster");
    /// <summary>
    /// Passes one combined condition and its message to Check: the title, the 101 × 32 size,
    /// exactly two polygon layers with bounds 101 and 98 wide, and a text layer carrying the given
    /// caption.
    /// </summary>
    void CheckRecoveredButton(string caption)
    {
        var d = Current.Doc; var polys = d.Layers.Where(l => l.Kind == "Polygon").ToArray();
        Check(d.Title == "Button_03 - frame 3" && d.Width == 101 && d.Height == 32 && polys.Length == 2 &&
            polys[0].Bounds.Width == 101 && polys[1].Bounds.Width == 98 &&
            d.Layers.Any(l => l.Kind == "Text" && l.Caption == caption), "The recovered button lost its frame, layers or editable text.");
    }

    /// <summary>
    /// Coordinates are stored in hundredths, so 4761 prints as "47.61" and 5000 as "50"; the
    /// invariant culture always writes a dot as the decimal separator.
    /// </summary>
    internal static string FormatPoint(Point p) => FormattableString.Invariant($"{p.X / 100m:0.##}, {p.Y / 100m:0.##}");

    /// <summary>
    /// Builds one line per vertex, then appends the control points that exist at the same index;
    /// either handle array may be null.
    /// </summary>
    internal static IEnumerable<string> FormatContour(Point[] points, Point?[] first, Point?[] second) =>
        points.Select((p, i) => FormatPoint(p) + (first?[i] is { } a ? ", " + FormatPoint(a) : "") + (second?[i] is { } b ? ", " + FormatPoint(b) : ""));

    /// <summary>
    /// Each non-blank line holds a vertex and up to two control points. A handle list is kept only
    /// if at least one line supplies that handle; otherwise it becomes null, as FormatContour
    /// expects.
    /// </summary>
    internal static PathContour ParseContour(string block, bool open)
    {
        var vertices = new List<Point>(); var first = new List<Point?>(); var second = new List<Point?>();
        foreach (var line in block.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            var values = line.Split(','); if (values.Length is not (2 or 4 or 6)) throw new InvalidOperationException("Enter vertex X,Y followed by up to two control pairs on each line.");
            vertices.Add(new(Editor.ParseCoordinate(values[0]), Editor.ParseCoordinate(values[1]))); first.Add(values.Length >= 4 ? new(Editor.ParseCoordinate(values[2]), Editor.ParseCoordinate(values[3])) : null);
            second.Add(values.Length == 6 ? new(Editor.ParseCoordinate(values[4]), Editor.ParseCoordinate(values[5])) : null);
        }
        var result = new PathContour(vertices.ToArray(), first.Any(x => x.HasValue) ? first.ToArray() : null,
            second.Any(x => x.HasValue) ? second.ToArray() : null);
        if (!Layer.ValidVertices(result.Vertices, open)) throw new InvalidOperationException(open ? "Provide 2-128 unique vertices." : "Provide 3-128 unique vertices forming a polygon.");
        return result;
    }

    /// <summary>
    /// Inverse of FormatPoint: "12.345" becomes 1234.5 and rounds away from zero to 1235. Values
    /// outside 0..100, and text that does not parse, throw instead of being clamped.
    /// </summary>
    internal static int ParseCoordinate(string value)
    {
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) || number < 0 || number > 100)
            throw new InvalidOperationException("Use coordinates from 0 to 100 with decimal points.");
        return (int)Math.Round(number * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Adds the lightness offset to a chroma component and scales the sum from 0..1 to 0..255,
    /// rounding to the nearest whole value.
    /// </summary>
    private static int ToChannel(double value, ref ToneOffset offset) => (int)Math.Round((value + offset.baseValue) * 255);

    private struct ToneOffset { public double baseValue; }

    /// <summary>
    /// Maps the active unlocked bitmap layer's pixels as Raster.Map does, inside the selection only
    /// when there is one. One checkpoint.
    /// </summary>
    private void Filter(Func<int, int, int, int, int, (int, int, int, int)> pixel)
    {
        // Does nothing, and shows no status, when the active layer is not an unlocked bitmap.
        if (Active is not { Kind: "Bitmap", Locked: false }) return;
        ChangeLayer(layer => MapSelectedPixels(layer, source => Raster.Map(source, pixel)), false);
    }

    /// <summary>
    /// Replaces the layer pixels with the changed copy. With a selection, only pixels whose canvas
    /// position lies in it take the changed value.
    /// </summary>
    private void MapSelectedPixels(Layer layer, Func<Bitmap, Bitmap> change)
    {
        // The change is always computed over the whole layer, and the selection only decides which
        // results survive.
        var changed = change(layer.Pixels);
        if (Current?.Selection is { } selection)
        {
            // The mask has the layer's pixel size, so its byte offsets line up with those of the
            // layer and of the changed copy.
            using var inside = new Bitmap(layer.Pixels.Width, layer.Pixels.Height);
            // ScaleToLayer places the selection region, which is in canvas coordinates, onto this
            // layer's pixel grid before it is filled white.
            using (var g = Graphics.FromImage(inside)) { ScaleToLayer(g, layer, inside); g.FillRegion(Brushes.White, selection); }
            byte[] result = Raster.Read(layer.Pixels), mapped = Raster.Read(changed), mask = Raster.Read(inside);
            // Walks the mask's alpha bytes. Wherever the mask is painted, the whole 4-byte pixel
            // starting three bytes earlier is copied from the mapped copy; elsewhere the original
            // pixel stays.
            for (int i = 3; i < mask.Length; i += 4) if (mask[i] != 0) Array.Copy(mapped, i - 3, result, i - 3, 4);
            // The intermediate copy is disposed once merged. The result is built at the mask's
            // size, which equals the layer's size.
            changed.Dispose(); changed = Raster.FromBytes(inside.Size, result);
        }
        // The layer takes ownership of the new bitmap, and its previous pixels are released.
        layer.Pixels.Dispose(); layer.Pixels = changed;
    }

    private void Brightness()
    {
        if (Active is not { Kind: "Bitmap", Locked: false }) { status.Text = "Select an unlocked bitmap layer."; return; }
        using var options = new Options(this, "Brightness / contrast");
        var brightness = options.Number("Brightness", 0, -255, 255); var contrast = options.Number("Contrast (%)", 0, -100, 100);
        // A cancelled dialog returns before any checkpoint, so the layer stays untouched.
        if (!options.Apply(this)) return;
        // The same adjustment as the live one, baked into the pixels: brightness adds, then
        // contrast scales the distance from 128, so at +50% a channel of 200 becomes 236.
        int add = (int)brightness.Value, scale = (int)contrast.Value;
        // Alpha passes through unchanged; only the colour channels are adjusted.
        Filter((r, g, b, a, _) =>
        {
            var (red, green, blue) = Layer.Adjust(r, g, b, add, scale, false);
            return (red, green, blue, a);
        });
    }

    private void HueSaturation()
    {
        if (Active is not { Kind: "Bitmap", Locked: false }) { status.Text = "Select an unlocked bitmap layer."; return; }
        using var options = new Options(this, "Hue / saturation");
        var hue = options.Number("Hue (°)", 0, -180, 180); var saturation = options.Number("Saturation (%)", 0, -100, 100); var lightness = options.Number("Lightness (%)", 0, -100, 100);
        if (!options.Apply(this)) return;
        // Hue stays in degrees, while saturation and lightness become fractions from −1 to 1.
        double shift = (double)hue.Value, saturate = (double)saturation.Value / 100, lighten = (double)lightness.Value / 100;
        Filter((r, g, b, a, _) =>
        {
            // RGB to hue (degrees), saturation and lightness (0..1).
            double red = r / 255d, green = g / 255d, blue = b / 255d, max = Math.Max(red, Math.Max(green, blue)), min = Math.Min(red, Math.Min(green, blue));
            // A grey pixel has d = 0, so its saturation and hue are forced to 0, which avoids a
            // division by zero. Pure red (255, 0, 0) gives l = 0.5, d = 1 and s = 1.
            double l = (max + min) / 2, d = max - min, s = d == 0 ? 0 : d / (1 - Math.Abs(2 * l - 1));
            // Picks the hue sector by whichever channel is largest; pure red gives h = 0.
            double h = d == 0 ? 0 : max == red ? 60 * ((green - blue) / d) : max == green ? 60 * ((blue - red) / d + 2) : 60 * ((red - green) / d + 4);
            // Hue turns around the wheel; saturation scales; lightness moves toward white or black.
            h = ((h + shift) % 360 + 360) % 360;
            // A saturation of −100% gives s = 0, which is grey; results are clamped to 0..1.
            s = Math.Clamp(s * (1 + saturate), 0, 1);
            // At +50%, lightness 0.5 becomes 0.75, halfway to white; at −50% it becomes 0.25,
            // halfway to black.
            l = lighten >= 0 ? l + (1 - l) * lighten : l * (1 + lighten);
            // Back to RGB: chroma c, the second largest component x, and the offset m = l − c/2.
            double c = (1 - Math.Abs(2 * l - 1)) * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1));
            // Because h is in [0, 360), the sector index is 0 to 5, and the default arm covers
            // sector 5. For red shifted +120°, h = 120 selects sector 2, giving (0, c, x) = (0, 1,
            // 0).
            var (r1, g1, b1) = (int)(h / 60) switch { 0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x), 3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x) };
            var offset = new ToneOffset { baseValue = l - c / 2 };
            // Continuing the red example, m = 0.5 − 1/2 = 0, so the pixel becomes (0, 255, 0) with
            // its alpha kept.
            return (ToChannel(r1, ref offset), ToChannel(g1, ref offset), ToChannel(b1, ref offset), a);
        });
    }

    /// <summary>
    /// Sets the layer's stored adjustments, which are applied when it is drawn and leave its pixels
    /// and vector data editable.
    /// </summary>
    private void LiveAdjustments()
    {
        // Unlike the baked filters, this accepts an unlocked layer of any kind.
        if (Active is not { Locked: false } layer) { status.Text = "Select an unlocked layer."; return; }
        using var options = new Options(this, "Live layer adjustments");
        var brightness = options.Number("Brightness", layer.Brightness, -255, 255); var contrast = options.Number("Contrast (%)", layer.Contrast, -100, 100);
        using var monochrome = new CheckBox { Text = "Monochrome", Checked = layer.Monochrome, AutoSize = true };
        // An empty label puts the checkbox in the dialog without a caption of its own.
        options.Field("", monochrome);
        if (!options.Apply(this)) return;
        // Only the three stored settings change; the layer's pixels are left as they are.
        ChangeLayer(target => { target.Brightness = (int)brightness.Value; target.Contrast = (int)contrast.Value; target.Monochrome = monochrome.Checked; }, false);
    }

    /// <summary>
    /// A 3 × 3 pass over the active bitmap layer, inside the selection when there is one. Soften
    /// weights 1-2-1 / 2-4-2 / 1-2-1 over 16; sharpen is 5 at the centre and −1 at the four edges.
    /// Colors are weighted by alpha, so transparent neighbours add no dark fringe, and edge pixels
    /// repeat beyond the border.
    /// </summary>
    private void Convolve(bool sharpen)
    {
        if (Active is not { Kind: "Bitmap", Locked: false }) return;
        // The kernel is in row-major order, matching the dy-outer, dx-inner loop that advances k.
        // The sharpen weights sum to 1 and the soften weights to 16.
        int[] kernel = sharpen ? [0, -1, 0, -1, 5, -1, 0, -1, 0] : [1, 2, 1, 2, 4, 2, 1, 2, 1];
        int total = sharpen ? 1 : 16;
        ChangeLayer(layer => MapSelectedPixels(layer, source =>
        {
            // The source bytes are read once before mapping, so every neighbour comes from the
            // unfiltered image and not from pixels already changed. The bytes run blue, green,
            // red, alpha.
            byte[] pixels = Raster.Read(source); int width = source.Width, height = source.Height;
            return Raster.Map(source, (_, _, _, _, i) =>
            {
                // i is the pixel index, split into the column x and the row y.
                long sa = 0, sr = 0, sg = 0, sb = 0; int k = 0, x = i % width, y = i / width;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++, k++)
                    {
                        // Clamping the neighbour's row and column repeats the border pixels. Each
                        // weight is multiplied by the neighbour's alpha.
                        int p = (Math.Clamp(y + dy, 0, height - 1) * width + Math.Clamp(x + dx, 0, width - 1)) * 4, w = kernel[k] * pixels[p + 3];
                        sa += w; sb += w * pixels[p]; sg += w * pixels[p + 1]; sr += w * pixels[p + 2];
                    }
                // Colours are divided by the summed weighted alpha, and alpha by the kernel total.
                // Nine opaque soften neighbours give sa = 16·255, so alpha stays 255. A zero or
                // negative sum yields a fully transparent pixel.
                return sa <= 0 ? (0, 0, 0, 0) : ((int)(sr / sa), (int)(sg / sa), (int)(sb / sa), (int)(sa / total));
            });
        }), false);
    }

    /// <summary>
    /// The new modifier hides Form.Menu; this adds a top-level item to the editor's own menu strip
    /// and returns it for Entry calls.
    /// </summary>
    private new ToolStripMenuItem Menu(string name)
    {
        var menu = new ToolStripMenuItem(name); this.menu.Items.Add(menu); return menu;
    }

    /// <summary>
    /// The default of 0 for keys leaves the item without a shortcut. Each click goes through Run.
    /// </summary>
    private void Entry(ToolStripMenuItem group, string caption, Action command, Keys keys = 0)
    {
        var item = new ToolStripMenuItem(caption) { ShortcutKeys = keys };
        item.Click += (_, _) => Run(command);
        group.DropDownItems.Add(item);
    }

    private sealed partial class Canvas : Control
    {
        readonly Editor editor;
        readonly Session session;
        /// <summary>
        /// Holds the lasso points of the current drag, in document coordinates and capped at 10000.
        /// </summary>
        readonly List<PointF> trail = new();
        /// <summary>
        /// vertices and curveHandles are parallel lists: each placed vertex has one handle slot,
        /// which is null while the edge is straight.
        /// </summary>
        readonly List<Point> vertices = [];
        readonly List<Point?> curveHandles = [];
        /// <summary>
        /// start and last are document positions, while screenStart and panStart record the state
        /// needed to pan by screen distance.
        /// </summary>
        PointF start, last, polygonCursor;
        Point screenStart, polygonPress;
        PointF panStart;
        /// <summary>
        /// Holds the active layer's bounds at the start of a move, so each mouse move offsets from
        /// them rather than adding up rounding.
        /// </summary>
        Rectangle original;
        /// <summary>
        /// Holds the tool name of the drag in progress, or null between drags.
        /// </summary>
        string? drag;
        /// <summary>
        /// Becomes true once the current drag has taken its checkpoint, so later moves add no
        /// further checkpoints.
        /// </summary>
        bool changed;
        Bitmap? output;
        /// <summary>
        /// outputKey identifies the settings that output was encoded with; a different key forces a
        /// new encode.
        /// </summary>
        string? outputKey, previewError;
        long? outputBytes;

        public Canvas(Editor editor, Session session)
        {
            this.editor = editor; this.session = session;
            BackColor = WorkInk; DoubleBuffered = true; ResizeRedraw = true; TabStop = true;
        }

        Picture Doc => session.Doc;
        /// <summary>
        /// Centres the document in the control and then adds the pan. With a client 800 wide, a
        /// document 200 wide and zoom 2, X is (800 − 400)/2 = 200 plus Pan.X.
        /// </summary>
        PointF Origin => new((ClientSize.Width - Doc.Width * session.Zoom) / 2 + session.Pan.X, (ClientSize.Height - Doc.Height * session.Zoom) / 2 + session.Pan.Y);
        /// <summary>
        /// Inverse of Origin: converts a screen point into fractional document pixels.
        /// </summary>
        PointF At(Point point) => new((point.X - Origin.X) / session.Zoom, (point.Y - Origin.Y) / session.Zoom);
        Rectangle WorkArea => new(0, 0, Doc.Width, Doc.Height);
        /// <summary>
        /// Floors the low corner and ceils the high one, so every pixel the drag touches is
        /// included: (2.4, 3.6) to (5.1, 1.2) gives left 2, top 1, right 6, bottom 4.
        /// </summary>
        static Rectangle Box(PointF a, PointF b) => Rectangle.FromLTRB(
            (int)Math.Floor(Math.Min(a.X, b.X)), (int)Math.Floor(Math.Min(a.Y, b.Y)), (int)Math.Ceiling(Math.Max(a.X, b.X)), (int)Math.Ceiling(Math.Max(a.Y, b.Y)));

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); var g = e.Graphics;
            // From here on, drawing happens in document pixels.
            var p = Origin; g.TranslateTransform(p.X, p.Y); g.ScaleTransform(session.Zoom, session.Zoom);
            g.SetClip(WorkArea);
            using var checker = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.LargeCheckerBoard, Color.FromArgb(186, 181, 170), Color.FromArgb(233, 226, 209));
            g.FillRectangle(checker, WorkArea);
            // At 2× zoom and above, nearest-neighbour sampling keeps single pixels crisp.
            g.InterpolationMode = session.Zoom >= 2 ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            if (editor.preview.Checked)
            {
                var format = (string)editor.format.SelectedItem!; var exportScale = editor.ExportScalePercent;
                var exportSize = Editor.OutputSize(Doc.Width, Doc.Height, exportScale);
                // Including Revision means any edit to the document invalidates the cached
                // preview.
                var key = $"{format}:{editor.quality.Value}:{exportScale}:{session.Revision}";
                if (outputKey != key)
                {
                    output?.Dispose(); output = null; outputKey = key; outputBytes = null; previewError = null;
                    // When the export size is invalid, encoding is skipped; output stays null and
                    // the plain document is drawn.
                    if (Raster.ValidSize(exportSize.Width, exportSize.Height)) try
                    {
                        using var stream = new MemoryStream(); Editor.EncodeOutput(Doc, stream, format, editor.quality.Value, exportScale);
                        // Copying the decoded image into a new Bitmap lets the stream be disposed,
                        // because Image.FromStream needs its stream for the image's lifetime.
                        stream.Position = 0; using var image = Image.FromStream(stream);
                        output = new Bitmap(image); outputBytes = stream.Length;
                    }
                    catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or ExternalException)
                    {
                        previewError = "Export preview unavailable.";
                    }
                }
                // Only the session currently shown in the editor updates the shared export label.
                if (editor.Current == session) editor.exportDetails.Text = previewError ?? editor.DescribeExport(Doc, outputBytes);
                if (output == null) Doc.Draw(g);
                else g.DrawImage(output, WorkArea, 0, 0, output.Width, output.Height, GraphicsUnit.Pixel);
            }
            else
            {
                // Leaving preview frees the cached encode, so re-entering it encodes again.
                output?.Dispose(); output = null; outputKey = null; Doc.Draw(g);
                if (editor.showSlices && Doc.Slices.Count > 0)
                {
                    using Pen slicePen = new(Color.FromArgb(255, 184, 62), 1f / session.Zoom) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    foreach (var slice in Doc.Slices) g.DrawRectangle(slicePen, slice.Bounds);
                }
                // A pen width of 1/zoom makes these outlines one screen pixel wide at any zoom.
                using var pen = new Pen(Color.White, 1f / session.Zoom) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                using var shadow = new Pen(Color.FromArgb(11, 31, 34), 1f / session.Zoom);
                void Outline(RectangleF rect)
                {
                    if (rect is { Width: <= 0 } or { Height: <= 0 }) return;
                    g.DrawRectangle(shadow, rect.X, rect.Y, rect.Width, rect.Height);
                    g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                }
                if (editor.tool == "Move" && Doc.Active is { Visible: true } moved)
                    using (var movePen = new Pen(Accent, 1f / session.Zoom)) g.DrawRectangle(movePen, moved.Bounds);
                var selection = session.Selection;
                if (selection != null)
                {
                    using var matrix = new System.Drawing.Drawing2D.Matrix();
                    var scans = selection.GetRegionScans(matrix);
                    using var outside = selection.Clone();
                    using var edge = selection.Clone();
                    // Intersecting the selection with copies shifted one screen pixel in each of
                    // the four directions leaves its interior. Removing that from the selection
                    // leaves a one-pixel border band, which the hatched veil marks.
                    foreach (var direction in new[] { new PointF(-1,0), new PointF(1,0), new PointF(0,-1), new PointF(0,1) })
                    {
                        using var translated = selection.Clone();
                        translated.Translate(direction.X / session.Zoom, direction.Y / session.Zoom);
                        edge.Intersect(translated);
                    }
                    if (scans.Length > 0)
                    {
                        outside.Exclude(edge);
                        using var veil = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.Percent50,
                            Color.White, Color.FromArgb(16, 31, 32));
                        g.FillRegion(veil, outside);
                    }
                }
                switch (drag)
                {
                    case "Marquee": case "Crop": case "Rectangle": case "Text": Outline(Box(start, last)); break;
                }
                if (editor.tool == "Polygon" && vertices.Count > 0)
                {
                    using var path = new System.Drawing.Drawing2D.GraphicsPath();
                    // Each edge runs to the next vertex, and the last one runs to the pointer,
                    // showing the edge that the next click would add.
                    for (var i = 0; i < vertices.Count; i++)
                        Layer.AddPathEdge(path, vertices[i], i + 1 < vertices.Count ? vertices[i + 1] : polygonCursor, curveHandles[i], null);
                    g.DrawPath(shadow, path); g.DrawPath(pen, path);
                    // Shows the handle being dragged out from the newest vertex.
                    if (curveHandles[^1] is { } preview) g.DrawLine(pen, vertices[^1], preview);
                }
                if (drag == "Ellipse") { var r = Box(start, last); if (r.Width > 0 && r.Height > 0) g.DrawEllipse(pen, r); }
                if (drag == "Lasso" && trail.Count > 1) g.DrawLines(pen, trail.ToArray());
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Plain wheel turns are ignored unless wheel zoom is on. The Zoom tool's synthetic
            // event carries a button, so it still passes.
            if (!editor.wheelZoom && e.Button == MouseButtons.None) return;
            var focus = At(e.Location);
            // Zooms by a factor of 1.2 per step.
            editor.SetZoom(session.Zoom * (e.Delta > 0 ? 1.2f : 1 / 1.2f));
            var after = At(e.Location);
            // Shifts the pan by how far the document point under the pointer moved, so that point
            // stays under the pointer.
            session.Pan = new(session.Pan.X + (after.X - focus.X) * session.Zoom, session.Pan.Y + (after.Y - focus.Y) * session.Zoom);
            Invalidate();
        }

        public void PlacePolygonVertex(PointF location)
        {
            var placed = Point.Truncate(location);
            // Positions truncate to whole pixels. A duplicate, or a 129th vertex, is ignored, but
            // the preview cursor still moves.
            if (vertices.Count < 128 && !vertices.Contains(placed)) { vertices.Add(placed); curveHandles.Add(null); }
            polygonCursor = location;
            Invalidate();
        }

        public void CancelPolygon()
        {
            vertices.Clear(); curveHandles.Clear();
            if (drag == "Polygon") { drag = null; Capture = false; }
            Invalidate();
        }

        public void FinishPolygon(bool open = false)
        {
            // Does nothing while the export preview is on or too few vertices exist: two for an
            // open path, three for a polygon.
            if (vertices.Count < (open ? 2 : 3) || editor.preview.Checked) return;
            // An open path has no edge before its first vertex or after its last, so their handles
            // are dropped.
            var handles = open ? curveHandles.Select((h, i) => i == 0 || i == curveHandles.Count - 1 ? null : h).ToArray() : curveHandles.ToArray();
            // The bounds include handles, so curves that bulge past the vertices stay inside the
            // layer.
            var all = vertices.Concat(handles.OfType<Point>()).ToArray();
            var x = all.Min(p => p.X); var y = all.Min(p => p.Y);
            // Open paths get a 1-pixel margin on every side; vertices at x 5 and 24 give w = 24 −
            // 5 + 1 + 2 = 22.
            var pad = open ? 1 : 0;
            var w = all.Max(p => p.X) - x + 1 + 2 * pad; var h = all.Max(p => p.Y) - y + 1 + 2 * pad;
            if (!Raster.ValidSize(w, h)) throw new InvalidOperationException("Polygon area exceeds 40 megapixels.");
            // Vertices and handles are stored in units of 0..10000 across the layer bounds, as every
            // polygon layer is: offset 10 in a 21-wide layer becomes 10·10000/21 = 4761.
            Point Units(Point p) => new((p.X - x + pad) * 10000 / w, (p.Y - y + pad) * 10000 / h);
            var relative = vertices.Select(Units).ToArray();
            if (!Layer.ValidVertices(relative, open)) throw new InvalidOperationException(open ? "Place at least two distinct vertices." : "Place at least three non-collinear vertices.");
            var poly = new Layer(open ? "Open path" : "Polygon", new Bitmap(1, 1), new(x - pad, y - pad, w, h))
            {
                Kind = "Polygon", Vertices = relative, Ink = editor.ink.ToArgb(), OpenPath = open, FillEnabled = !open,
                StrokeWidth = open ? 2 : 0, StrokeInk = editor.ink.ToArgb(),
                CurveHandles = handles.Any(p => p.HasValue) ? handles.Select(p => p is { } q ? Units(q) : (Point?)null).ToArray() : null
            };
            // The new layer is drawn before insertion; afterwards the in-progress vertices are
            // cleared and the Move tool takes over.
            poly.Redraw(); editor.Insert(session, poly); CancelPolygon(); editor.UseTool("Move");
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus lets the canvas receive keys. Only the left and middle buttons act, and
            // middle always pans.
            Focus(); if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Middle) return;
            start = last = At(e.Location);
            var tool = e.Button == MouseButtons.Middle ? "Hand" : editor.tool;
            // Turns a Zoom-tool click into one wheel notch, with Alt zooming out instead of in.
            if (tool == "Zoom") { OnMouseWheel(new(e.Button, 1, e.X, e.Y, ModifierKeys.HasFlag(Keys.Alt) ? -120 : 120)); return; }
            // While previewing the export, only panning is allowed.
            if (editor.preview.Checked && tool != "Hand") return;
            // Clicks outside the document are ignored by every tool except Hand.
            if (tool != "Hand" && (start.X < 0 || start.Y < 0 || start.X >= Doc.Width || start.Y >= Doc.Height)) return;
            if (tool == "Polygon")
            {
                var before = vertices.Count; PlacePolygonVertex(start);
                // A drag to pull a curve handle starts only when the click actually added a
                // vertex.
                if (vertices.Count > before) { polygonPress = e.Location; drag = "Polygon"; Capture = true; }
                return;
            }
            // Samples the flattened visible image, not only the active layer.
            if (tool == "Sample") { editor.Run(() => { using var flat = Doc.Flatten(); editor.ink = flat.GetPixel((int)start.X, (int)start.Y); editor.RefreshInspector(); }); return; }
            if (tool == "Wand") { editor.Run(() => Wand((int)start.X, (int)start.Y)); return; }
            // When the click misses the active visible layer, the layer with the highest index
            // that is visible and contains the point becomes active; if none does, nothing
            // happens.
            if (tool == "Move" && (Doc.Active is not { Visible: true } active || !active.Bounds.Contains(Point.Truncate(start))))
            {
                var picked = Doc.Layers.FindLastIndex(l => l.Visible && l.Bounds.Contains(Point.Truncate(start)));
                if (picked < 0) return;
                Doc.Selected = picked;
                session.EditMask = false;
                editor.RefreshUI();
            }
            if (tool == "Move" && Doc.Active is not { Locked: false } movable) return;
            if (tool == "Move") original = Doc.Active!.Bounds;
            if ((tool == "Brush" || tool == "Eraser") && Doc.Active is not { Visible: true, Locked: false }) return;
            // Painting on a layer that is not a bitmap is allowed only while editing a mask.
            if ((tool == "Brush" || tool == "Eraser") && session.GroupMaskIndex < 0 && !session.EditMask &&
                Doc.Active?.Kind != "Bitmap") return;
            drag = tool; changed = false; screenStart = e.Location; panStart = session.Pan; trail.Clear(); trail.Add(start);
            Capture = true;
            // One checkpoint is taken before the first dab; the dabs that follow in OnMouseMove
            // add none.
            if (tool == "Brush" || tool == "Eraser") editor.Run(() => {
                session.Checkpoint(); changed = true; PaintStroke(start, start); editor.UpdateCaption(); });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The preview edge follows the pointer even when no button is held.
            if (editor.tool == "Polygon" && vertices.Count > 0)
            {
                polygonCursor = At(e.Location); Invalidate();
            }
            if (drag == null) return; var p = At(e.Location);
            switch (drag)
            {
                case "Polygon":
                    if (curveHandles.Count > 0)
                    {
                        // The handle is clamped into the document.
                        var handle = new Point(Math.Clamp((int)p.X, 0, Doc.Width - 1), Math.Clamp((int)p.Y, 0, Doc.Height - 1));
                        // Moves under 3 screen pixels in Manhattan distance, or a handle on the
                        // vertex itself, keep the edge straight.
                        curveHandles[^1] = Math.Abs(e.X - polygonPress.X) + Math.Abs(e.Y - polygonPress.Y) >= 3 && handle != vertices[^1] ? handle : null;
                    }
                    break;
                // Panning offsets the pan saved at press time by the screen distance moved, so it
                // does not drift.
                case "Hand": session.Pan = new(panStart.X + e.X - screenStart.X, panStart.Y + e.Y - screenStart.Y); break;
                case "Move":
                    // The checkpoint is taken lazily, on the first real movement, so a click
                    // without a drag records nothing.
                    if (Doc.Active is { } layer && (p != start || changed)) editor.Run(() => {
                        if (!changed) { session.Checkpoint(); changed = true; }
                        // The offset is rounded from the press point and applied to the original
                        // bounds: a drag of 3.6 pixels moves the layer by 4.
                        layer.Bounds = new((int)(original.X + Math.Round(p.X - start.X)), (int)(original.Y + Math.Round(p.Y - start.Y)),
                            original.Width, original.Height); editor.UpdateCaption(); });
                    break;
                case "Brush": case "Eraser":
                    // Painting continues only if the press already took its checkpoint. Each
                    // segment runs from the previous position.
                    if (changed) editor.Run(() => PaintStroke(last, p));
                    break;
                case "Lasso": if (trail.Count < 10000) trail.Add(p); break;
            }
            // Updating last after the switch is what chains the brush segments together.
            last = p; Invalidate();
        }
    }

}
