/*
 * Builds and edits the selection outline and runs the layer-stack and canvas commands of the
 * editor window. Pixel selections read an alpha channel, map each canvas pixel back to a source
 * pixel, and gather runs of matching pixels into a Region. Outline transforms rebuild that region
 * from its scan rectangles instead of transforming it. Every new selection passes through
 * SetSelection, which takes ownership and disposes the one it replaces. Reorder, remove,
 * duplicate, crop and resize call Checkpoint on the session before changing the layer list or
 * canvas.
 */
using System.Drawing.Drawing2D;

namespace DirtyRaster;

internal sealed partial class Editor : Form
{
    /// <summary>
    /// Each edge is clamped as a long, so a right or bottom edge computed as X + Width cannot
    /// overflow int before clamping. For example, X = -50 and Right = 150 on a 100-wide canvas give
    /// 0 to 100. Bounds wholly off the canvas clamp both edges to one value, which gives the zero
    /// width that callers test for.
    /// </summary>
    private static Rectangle ClipSelectionBounds(Session session, (long X, long Y, long Right, long Bottom) bounds) => Rectangle.FromLTRB(
        (int)Math.Clamp(bounds.X, 0, session.Doc.Width), (int)Math.Clamp(bounds.Y, 0, session.Doc.Height),
        (int)Math.Clamp(bounds.Right, 0, session.Doc.Width), (int)Math.Clamp(bounds.Bottom, 0, session.Doc.Height));

    /// <summary>
    /// The range 1 to 255 matches every pixel that is not fully transparent.
    /// </summary>
    private void SelectLayerPixels() => SelectLayerPixels(1, 255);

    private void SelectLayerMaskPixels() => SelectLayerPixels(1, 255, true);

    private void SelectLayerPixels(int minimum, int maximum, bool maskOnly = false)
    {
        if (Current is not { } session || Active is not { } layer) return;
        if (maskOnly && layer.Mask is null)
        {
            status.Text = "The active layer has no mask."; return;
        }
        // The bounds keep the layer's full placement, which is needed to map pixels back into it.
        // The area is only the part of it that lies on the canvas.
        var bounds = layer.Bounds;
        var area = ClipSelectionBounds(session, (bounds.X, bounds.Y, (long)bounds.X + bounds.Width, (long)bounds.Y + bounds.Height));
        if (area.Width <= 0 || area.Height <= 0)
        {
            status.Text = "The layer does not overlap the canvas."; return;
        }
        // In mask mode, Raster.Map turns every pixel into opaque white and is given the mask, its
        // density and its feather radius, so the alpha read later reflects how the mask is
        // applied. If PixelsWithLayerMask returns null, the layer's own pixels are used; that
        // bitmap is not covered by the using.
        using var coverage = maskOnly ? Raster.Map(layer.Pixels, (_, _, _, _, _) => (255, 255, 255, 255), layer.Mask, layer.MaskDensity, layer.FeatherRadius) : layer.PixelsWithLayerMask();
        string empty = maskOnly ? "No layer mask pixels match the selected coverage." : minimum == 1 && maximum == 255 ? "The layer has no pixels to select on the canvas." : "No layer pixels match the selected opacity range.";
        SelectPixelCoverage(coverage ?? layer.Pixels, bounds, area, empty, minimum, maximum);
    }

    private void ChooseOpacityRange(bool layer, bool maskOnly = false)
    {
        // A layer range needs an active layer, while a canvas range only needs an open session.
        if (Current is null || layer && Active is null) return;
        if (maskOnly && Active?.Mask is null)
        {
            status.Text = "The active layer has no mask."; return;
        }
        string title = maskOnly ? "Layer mask coverage range" : layer ? "Layer opacity range" : "Canvas opacity range";
        using var options = new Options(this, title);
        var (minimum, maximum) = OpacityRangeFields(options, maskOnly);
        // Nothing is selected unless Apply returns true.
        if (!options.Apply(this)) return;
        var (lower, upper) = ReadOpacityRange(minimum, maximum);
        if (layer) SelectLayerPixels(lower, upper, maskOnly);
        else SelectCanvasPixels(lower, upper);
    }

    private static (NumericUpDown Minimum, NumericUpDown Maximum) OpacityRangeFields(Options options, bool mask = false)
    {
        string quantity = mask ? "coverage" : "opacity";
        return (options.Number("Minimum " + quantity + " (0 to 255)", 1, 0, 255), options.Number("Maximum " + quantity + " (0 to 255)", 255, 0, 255));
    }

    private static (int Minimum, int Maximum) ReadOpacityRange(NumericUpDown minimum, NumericUpDown maximum)
    {
        // Equal bounds are allowed and select a single alpha value.
        if (minimum.Value > maximum.Value) throw new InvalidOperationException("The minimum must be less than or equal to the maximum.");
        return ((int)minimum.Value, (int)maximum.Value);
    }

    private void SelectCanvasPixels() => SelectCanvasPixels(1, 255);

    private void SelectCanvasPixels(int minimum, int maximum)
    {
        if (Current is not { } session) return;
        // Bounds and area are the same rectangle here, so each canvas pixel samples itself one to
        // one.
        using var flattened = session.Doc.Flatten();
        var bounds = new Rectangle(Point.Empty, flattened.Size);
        string empty = minimum == 1 && maximum == 255 ? "The canvas has no visible pixels to select." : "No canvas pixels match the selected opacity range.";
        SelectPixelCoverage(flattened, bounds, bounds, empty, minimum, maximum);
    }

    private void SelectPixelCoverage(Bitmap source, Rectangle bounds, Rectangle area, string emptyMessage, int minimum = 1, int maximum = 255)
    {
        // The offsets below assume Raster.Read packs rows at four bytes per pixel with alpha in
        // the fourth byte. Each column entry therefore ends in + 3, and each row entry is a
        // multiple of source.Width * 4.
        var pixels = Raster.Read(source);
        int[] columns = new int[area.Width];
        // Each pixel centre is mapped into the source, which may be stored at another size than
        // its bounds. For example, with bounds.X = 10, bounds.Width = 200, source width 100 and
        // canvas column 30: (30.5 - 10) * 100 / 200 = 10.25, which gives pixel 10 and byte 43.
        for (int x = 0; x < columns.Length; x++) columns[x] = (int)(((area.X + x + .5) - bounds.X) * source.Width / bounds.Width) * 4 + 3;
        int[] rows = new int[area.Height];
        for (int y = 0; y < rows.Length; y++) rows[y] = (int)(((area.Y + y + .5) - bounds.Y) * source.Height / bounds.Height) * source.Width * 4;
        // The lookup tables are built once, so each test costs two array reads.
        SelectMatchingPixels(area, (int x, int y) =>
        {
            int alpha = pixels[rows[y] + columns[x]];
            return alpha >= minimum && alpha <= maximum;
        }, emptyMessage);
    }

    private void SelectMatchingPixels(Rectangle area, Func<int, int, bool> matches, string emptyMessage)
    {
        // A parameterless Region is infinite, so it is emptied before runs are added to it.
        using var selection = new Region();
        selection.MakeEmpty();
        using var staged = new GraphicsPath(FillMode.Winding);
        bool found = false;
        for (int y = 0; y < area.Height; y++)
        {
            int first = -1;
            // The loop runs one step past the last column, so a run that reaches the right edge is
            // still closed and added.
            for (int x = 0; x <= area.Width; x++)
            {
                if (x < area.Width && matches(x, y))
                {
                    if (first < 0) first = x;
                    continue;
                }
                if (first < 0) continue;
                // Each horizontal run of matches becomes a rectangle one pixel high.
                staged.AddRectangle(new Rectangle(area.X + first, area.Y + y, x - first, 1));
                first = -1;
                found = true;
                // Each rectangle adds four points. About every 2048 rectangles, the path is merged
                // into the region and started again, which keeps each union small.
                if (staged.PointCount < 8192) continue;
                selection.Union(staged);
                staged.Reset();
                // Reset returns the path to Alternate fill mode, so Winding is set again.
                staged.FillMode = FillMode.Winding;
            }
        }
        if (!found)
        {
            status.Text = emptyMessage; return;
        }
        if (staged.PointCount > 0) selection.Union(staged);
        // The local region is disposed when the method ends, so SetSelection is given a clone to
        // own.
        SetSelection(selection.Clone());
    }

    private void InvertSelection()
    {
        if (Current is not { } session) return;
        var inverted = new Region(new Rectangle(0, 0, session.Doc.Width, session.Doc.Height));
        // With no selection, the inverse is the whole canvas. Mono's Region.Exclude is wrong for a
        // region that isn't a plain rectangle, and slow when the scans are excluded one by one, so
        // they are collected into one path and excluded at once.
        using var identity = new Matrix();
        using var path = new GraphicsPath(FillMode.Winding);
        // The scans are taken with an identity matrix, so they stay in canvas pixels.
        if (session.Selection is not null) foreach (var scan in session.Selection.GetRegionScans(identity)) path.AddRectangle(scan);
        inverted.Exclude(path);
        SetSelection(inverted);
    }

    /// <summary>
    /// Takes ownership of region. The previous selection is disposed unless it is the same object,
    /// and null clears the selection without keeping it for Reselect.
    /// </summary>
    private void SetSelection(Region? region)
    {
        // Ownership still passes when there is no session, so the region is disposed rather than
        // left behind.
        if (Current is not { } session) { region?.Dispose(); return; }
        // Without this check, passing the current selection back in would dispose the region that
        // is then stored.
        if (!ReferenceEquals(session.Selection, region)) session.Selection?.Dispose();
        session.Selection = region;
        session.Surface.Invalidate();
    }

    private void Deselect()
    {
        // With no selection this keeps the outline saved by the last Deselect.
        if (Current is not { Selection: { } selection } session) return;
        // Only one outline is kept, so an older saved one is disposed before it is replaced.
        session.DeselectedSelection?.Dispose();
        session.DeselectedSelection = selection;
        session.Selection = null;
        session.Surface.Invalidate();
    }

    private void Reselect()
    {
        if (Current is not { DeselectedSelection: { } saved } session) return;
        // The field is cleared first so that the region has a single owner once SetSelection
        // stores it. Any current selection is disposed by that call.
        session.DeselectedSelection = null;
        SetSelection(saved);
    }

    /// <summary>
    /// A plain translation; the bounds passed to the builder are not used.
    /// </summary>
    private void MoveSelection(int dx, int dy) => TransformSelection(_ => new Matrix(1, 0, 0, 1, dx, dy));

    /// <summary>
    /// Mirrors within the selection's own bounds, so x becomes 2·left + width − x and the bounds
    /// stay where they are.
    /// </summary>
    private void FlipSelection(bool horizontal) => TransformSelection(bounds => horizontal
        ? new Matrix(-1, 0, 0, 1, 2 * bounds.Left + bounds.Width, 0)
        : new Matrix(1, 0, 0, -1, 0, 2 * bounds.Top + bounds.Height));

    /// <summary>
    /// Turns a quarter about the bounds centre (cx, cy). Clockwise on screen, where y points down,
    /// maps (x, y) to (cx + cy − y, cy − cx + x); the integer matrix avoids the rounding of an
    /// angle.
    /// </summary>
    private void RotateSelection(bool clockwise) => TransformSelection(bounds =>
    {
        // Bounds 0, 0, 4, 2 give cx = 2 and cy = 1. Clockwise, corner (0, 0) goes to (3, -1) and
        // (4, 2) to (1, 3): a 2-wide, 4-tall rectangle with the same centre. Its part above y = 0
        // is then clipped off by TransformSelection.
        float cx = bounds.Left + bounds.Width / 2, cy = bounds.Top + bounds.Height / 2;
        return clockwise ? new Matrix(0, 1, -1, 0, cx + cy, cy - cx) : new Matrix(0, -1, 1, 0, cx - cy, cx + cy);
    });

    private void ScaleSelection(int percentX, int percentY) => TransformSelection(bounds =>
    {
        // The matrix computes cx + sx·(x − cx), so the centre stays fixed. At 200%, bounds from 10
        // to 30 (centre 20) become 0 to 40.
        float sx = percentX / 100f, sy = percentY / 100f, cx = bounds.Left + bounds.Width / 2, cy = bounds.Top + bounds.Height / 2;
        return new Matrix(sx, 0, 0, sy, cx - cx * sx, cy - cy * sy);
    });

    /// <summary>
    /// Uses the alignment codes of AlignmentOffset: 0 keep, 1 near edge, 2 centre, 3 far edge.
    /// </summary>
    private void AlignSelectionToBounds(Rectangle target, int horizontal, int vertical) => TransformSelection(bounds => new Matrix(1, 0, 0, 1,
        AlignmentOffset((long)Math.Floor(bounds.Left), (long)Math.Ceiling(bounds.Right), target.X, target.Width, horizontal),
        AlignmentOffset((long)Math.Floor(bounds.Top), (long)Math.Ceiling(bounds.Bottom), target.Y, target.Height, vertical)));

    /// <summary>
    /// Applies the matrix built from the selection bounds and clips the result to the canvas.
    /// When nothing of it is left on the canvas, the current selection object stays selected.
    /// Selection edits take no checkpoint and never dirty the document.
    /// </summary>
    private void TransformSelection(Func<RectangleF, Matrix> transform)
    {
        if (Current is not { Selection: { } selection } session) return;
        using var identity = new Matrix();
        // The scans are read in canvas pixels; an empty selection returns without any change.
        var scans = selection.GetRegionScans(identity);
        if (scans.Length == 0) return;
        // The union of all scans is the outline's bounding box, which the builder uses for its
        // centre or edges.
        using var matrix = transform(scans.Aggregate(RectangleF.Union));
        var canvas = new RectangleF(0, 0, session.Doc.Width, session.Doc.Height);
        // Every transform here keeps edges axis-aligned, so each scan rectangle maps to the
        // rectangle between its two transformed corners. Mono's Region.Transform loses mirrored
        // rectangles, so the region is rebuilt from its scans instead.
        using var path = new GraphicsPath(FillMode.Winding);
        foreach (var scan in scans)
        {
            // Only two opposite corners are mapped. Flips and rotations can swap them, so the
            // rectangle is rebuilt from their minimum and maximum.
            PointF[] corners = [scan.Location, new(scan.Right, scan.Bottom)];
            matrix.TransformPoints(corners);
            var moved = RectangleF.Intersect(canvas, RectangleF.FromLTRB(Math.Min(corners[0].X, corners[1].X),
                Math.Min(corners[0].Y, corners[1].Y), Math.Max(corners[0].X, corners[1].X), Math.Max(corners[0].Y, corners[1].Y)));
            // Each scan is clipped to the canvas, and scans pushed fully off it are dropped.
            if (moved.Width > 0 && moved.Height > 0) path.AddRectangle(moved);
        }
        if (path.PointCount == 0)
        {
            status.Text = "The selection outline would leave the canvas."; return;
        }
        SetSelection(new Region(path));
    }

    private void SelectLayerBounds()
    {
        if (Active is not { } layer) return;
        SelectCanvasBounds((layer.Bounds.X, layer.Bounds.Y, (long)layer.Bounds.X + layer.Bounds.Width, (long)layer.Bounds.Y + layer.Bounds.Height));
    }

    private void SelectCanvasBounds((long X, long Y, long Right, long Bottom) bounds)
    {
        if (Current is not { } session) return;
        var area = ClipSelectionBounds(session, bounds);
        if (area.Width <= 0 || area.Height <= 0)
        {
            status.Text = "The bounds do not overlap the canvas."; return;
        }
        SetSelection(new Region(area));
    }

    private void ChooseMoveSelection()
    {
        if (Current?.Selection is null)
        {
            status.Text = "Make a selection on the canvas first."; return;
        }
        using var options = new Options(this, "Move selection outline");
        var x = options.Number("Horizontal offset (px)", 0, -262144, 262144);
        var y = options.Number("Vertical offset (px)", 0, -262144, 262144);
        // Offsets are limited to ±262144 px. Nothing moves unless the dialog is applied.
        if (options.Apply(this)) MoveSelection((int)x.Value, (int)y.Value);
    }

    private void ChooseScaleSelection()
    {
        if (Current?.Selection is null)
        {
            status.Text = "Make a selection on the canvas first."; return;
        }
        using var options = new Options(this, "Scale selection outline");
        // Percentages run from 1 to 10000, so an outline can shrink to 1% but cannot collapse to
        // zero.
        var width = options.Number("Width (%)", 100, 1, 10000);
        var height = options.Number("Height (%)", 100, 1, 10000);
        if (options.Apply(this)) ScaleSelection((int)width.Value, (int)height.Value);
    }

    private void ChooseAlignSelection(bool toLayer)
    {
        if (Current is not { Selection: not null } session)
        {
            status.Text = "Make a selection on the canvas first."; return;
        }
        if (toLayer && Active is null) return;
        using var options = new Options(this, toLayer ? "Align selection outline to layer" : "Align selection outline to canvas");
        using var horizontal = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        using var vertical = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        AddAlignmentFields(options, horizontal, vertical);
        if (!options.Apply(this)) return;
        // The layer target is its bounds on the canvas, offset included.
        var target = toLayer ? Active!.Bounds : new Rectangle(0, 0, session.Doc.Width, session.Doc.Height);
        // The selected indices are passed on as the alignment codes, so the item order used by
        // AddAlignmentFields must follow those codes.
        AlignSelectionToBounds(target, horizontal.SelectedIndex, vertical.SelectedIndex);
    }

    private static void ScaleToLayer(Graphics g, Layer layer, Bitmap target)
    {
        // Maps canvas coordinates onto the layer's bitmap, which may differ in size from its
        // bounds. With bounds X = 10, width 200 and a 100-wide bitmap, sx = 0.5 and canvas x 30
        // becomes 30·0.5 − 5 = 10.
        float sx = (float)target.Width / layer.Bounds.Width, sy = (float)target.Height / layer.Bounds.Height;
        using var transform = new Matrix(sx, 0, 0, sy, -layer.Bounds.X * sx, -layer.Bounds.Y * sy);
        g.Transform = transform;
    }

    private void ClearPixels()
    {
        if (Active is not { Kind: "Bitmap" }) return;
        ChangeLayer(layer =>
        {
            using var g = Graphics.FromImage(layer.Pixels);
            if (Current?.Selection is { } selection)
            {
                ScaleToLayer(g, layer, layer.Pixels);
                // SourceCopy writes the transparent colour over the pixels; blending a fully
                // transparent brush would leave them unchanged.
                g.CompositingMode = CompositingMode.SourceCopy;
                using var transparent = new SolidBrush(Color.Transparent);
                g.FillRegion(transparent, selection);
            }
            else g.Clear(Color.Transparent);
        }, false);
    }

    private void Copy(bool cut)
    {
        // A cut needs an active bitmap layer that is not locked; a copy only needs a session.
        if (Current is not { } session || cut && Doc?.Active is not { Kind: "Bitmap", Locked: false }) return;
        var region = new Rectangle(0, 0, session.Doc.Width, session.Doc.Height);
        var selection = session.Selection;
        if (selection is not null)
        {
            using var g = session.Surface.CreateGraphics();
            // The selection's bounds are rounded outward, and the copied area is limited to that
            // box on the canvas.
            region.Intersect(Rectangle.Ceiling(selection.GetBounds(g)));
        }
        // A cut can only take pixels that the active layer covers.
        if (cut) region.Intersect(session.Doc.Active!.Bounds);
        if (region.IsEmpty || region.Width == 0 || region.Height == 0) return;
        // The clipboard keeps the bitmap and the PNG stream (Mono renders them only when another
        // program asks), so they are not disposed here.
        var bitmap = new Bitmap(region.Width, region.Height);
        using (var g = Graphics.FromImage(bitmap))
        {
            // Shifts drawing so that the top-left of the copied area lands at (0, 0) in the new
            // bitmap.
            g.TranslateTransform(-region.X, -region.Y);
            var clip = session.Selection;
            if (clip is not null) g.SetClip(clip, CombineMode.Replace);
            // A cut draws only the active layer at its bounds, while a copy draws the whole
            // document as it is composed.
            if (cut) g.DrawImage(session.Doc.Active!.Pixels, session.Doc.Active.Bounds); else session.Doc.Draw(g);
        }
        var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        var data = new DataObject();
        // The same image is offered as a PNG stream and as a plain bitmap, and SetDataObject with
        // true keeps it on the clipboard after the editor exits.
        data.SetData("PNG", false, stream);
        data.SetImage(bitmap);
        Clipboard.SetDataObject(data, true);
        // Pixels are only cleared after the clipboard has been set.
        if (cut) ClearPixels();
    }

    private void Paste()
    {
        if (Current is not { } session) return;
        // The PNG entry is tried first; the plain clipboard image is the fallback.
        Image? image = Clipboard.TryGetData("PNG", out MemoryStream? png) && png is not null ? ReadClipboardPng(png) : Clipboard.GetImage();
        try
        {
            if (image is null) return;
            if (!Raster.ValidSize(image.Width, image.Height)) throw new InvalidDataException("Clipboard image is too large.");
            // The pasted layer sits at the canvas origin at the image's own size. The clipboard
            // image is disposed in finally, so the layer holds the bitmap made by Raster.Scale.
            Insert(session, new Layer("Pasted image", Raster.Scale(image, image.Size), new Rectangle(Point.Empty, image.Size)));
        }
        finally { image?.Dispose(); }
    }

    private static Bitmap ReadClipboardPng(Stream stream)
    {
        if (stream.CanSeek) stream.Position = 0;
        // A GDI+ image from a stream needs that stream to stay open. Copying it into a new Bitmap
        // lets the stream-backed image be disposed here.
        using var image = Image.FromStream(stream);
        // Size is checked before the copy is made; Paste checks again because the GetImage path
        // skips this method.
        if (!Raster.ValidSize(image.Width, image.Height)) throw new InvalidDataException("Clipboard image is too large.");
        return new Bitmap(image);
    }

    private void Flip(RotateFlipType mode)
    {
        if (Active is not { Kind: "Bitmap" }) return;
        ChangeLayer(layer =>
        {
            layer.Pixels.RotateFlip(mode);
            // The mask is flipped the same way, so it stays lined up with the pixels.
            layer.Mask?.RotateFlip(mode);
        }, false);
    }

    private void RotateLayer()
    {
        if (Active is not { Kind: "Bitmap" }) return;
        ChangeLayer(layer =>
        {
            layer.Pixels.RotateFlip(RotateFlipType.Rotate90FlipNone);
            layer.Mask?.RotateFlip(RotateFlipType.Rotate90FlipNone);
            // Width and height swap while the top-left corner stays in place, so the layer does
            // not turn about its centre.
            layer.Bounds = new Rectangle(layer.Bounds.Location, new Size(layer.Bounds.Height, layer.Bounds.Width));
        }, false);
    }

    private void AddBlank()
    {
        if (Current is not { } session) return;
        var canvas = new Rectangle(0, 0, session.Doc.Width, session.Doc.Height);
        // Names come from the layer count, so a name can repeat after a layer has been removed.
        Insert(session, new Layer("Layer " + (session.Doc.Layers.Count + 1), new Bitmap(canvas.Width, canvas.Height), canvas));
    }

    /// <summary>
    /// Only the sign of step counts: a positive step moves the active layer one slot up the stack,
    /// otherwise one slot down. At an edge nothing changes and no checkpoint is taken.
    /// </summary>
    private void Reorder(int step)
    {
        if (Current is not { } session || Active is not { } layer) return;
        int target = session.Doc.Selected + (step > 0 ? 1 : -1);
        if (target < 0 || target >= session.Doc.Layers.Count) return;
        session.Checkpoint();
        // The target slot is next to the current one, so removing and then inserting at target
        // leaves the layer exactly one slot away.
        session.Doc.Layers.RemoveAt(session.Doc.Selected);
        session.Doc.Layers.Insert(target, layer);
        session.Doc.Selected = target;
        RefreshUI();
    }

    private void RemoveLayer()
    {
        if (Current is not { } session || Active is not { } layer) return;
        session.Checkpoint();
        session.Doc.Layers.Remove(layer);
        layer.Dispose();
        // The layer that slid into the slot becomes active, or the new top layer when the top one
        // was removed. An empty stack leaves -1.
        session.Doc.Selected = Math.Min(session.Doc.Selected, session.Doc.Layers.Count - 1);
        // Mask editing is turned off, so whichever layer becomes active starts in pixel mode.
        session.EditMask = false;
        RefreshUI();
    }

    private void DuplicateLayer()
    {
        if (Current is not { } session || Active is not { } layer) return;
        // The limit is checked before anything is copied.
        if (session.Doc.Layers.Count >= 1024) throw new InvalidOperationException("A page can contain up to 1,024 layers.");
        // The copy has its own pixels, mask and geometry but keeps the shared group mask records.
        var copy = layer.Duplicate(layer.Name + " copy");
        // If the checkpoint fails, the copy is disposed and never reaches the stack.
        try { session.Checkpoint(); } catch { copy.Dispose(); throw; }
        session.Doc.Layers.Insert(session.Doc.Selected + 1, copy);
        // The copy is placed directly above the original and becomes active.
        session.Doc.Selected++;
        session.EditMask = false;
        RefreshUI();
    }

    /// <summary>
    /// Locked layers and plain bitmaps are left alone and take no checkpoint.
    /// </summary>
    private void RasterizeLayer()
    {
        if (Active is not { Locked: false, Kind: not "Bitmap" }) return;
        ChangeLayer(Rasterize, false);
    }

    /// <summary>
    /// Keeps the rendered pixels and the mask objects and drops the vector data, which a reopened
    /// bitmap layer may not carry.
    /// </summary>
    private static void Rasterize(Layer layer)
    {
        layer.Kind = "Bitmap";
        layer.Gradient = null;
        layer.Vertices = null;
        layer.CurveHandles = layer.SecondCurveHandles = null;
        layer.ExtraContours = null;
        layer.OpenPath = false;
    }

    private void CropSelection()
    {
        if (Current is not { } session || session.Selection is not { } selection) return;
        using var graphics = session.Surface.CreateGraphics();
        // Cropping uses the selection's bounding box rounded outward, not its exact shape.
        Crop(Rectangle.Ceiling(selection.GetBounds(graphics)));
    }

    private void Crop(Rectangle region)
    {
        if (Current is not { } session) return;
        region.Intersect(new Rectangle(0, 0, session.Doc.Width, session.Doc.Height));
        // A crop that misses the canvas does nothing and takes no checkpoint.
        if (region.Width < 1 || region.Height < 1) return;
        session.Checkpoint(null);
        foreach (var layer in session.Doc.Layers)
            layer.Bounds = new Rectangle(layer.Bounds.X - region.X, layer.Bounds.Y - region.Y, layer.Bounds.Width, layer.Bounds.Height);
        // Group masks and slices get the same offset so they stay lined up with the layers.
        GroupRasterMask.Transform(session.Doc.Layers, -region.X, -region.Y, 1, 1);
        TransformSlices(session.Doc, region.Size, -region.X, -region.Y, 1, 1);
        session.Doc.Width = region.Width;
        session.Doc.Height = region.Height;
        // Both the saved and the live outline are in the old canvas coordinates, so both are
        // dropped.
        session.ForgetDeselectedSelection();
        SetSelection(null);
        Fit();
        RefreshUI();
    }

    private void ResizeImage(bool resizeLayers)
    {
        // Dimensions returns null when no size is chosen, and nothing changes then.
        if (Current is not { } session || Dimensions(resizeLayers ? "Image size" : "Canvas size", session.Doc.Width, session.Doc.Height, resizeLayers) is not { } size) return;
        float sx = (float)size.Width / session.Doc.Width, sy = (float)size.Height / session.Doc.Height;
        // New bounds are computed for every layer before the checkpoint, so a size-limit failure
        // leaves the document untouched. Math.Round rounds half to even: with sx = 0.5, X = 101
        // gives 50 and width 3 gives 2. Each side is at least 1 px.
        var resized = session.Doc.Layers.Select(layer => new Rectangle((int)Math.Round(layer.Bounds.X * sx), (int)Math.Round(layer.Bounds.Y * sy), Math.Max(1, (int)Math.Round(layer.Bounds.Width * sx)), Math.Max(1, (int)Math.Round(layer.Bounds.Height * sy)))).ToArray();
        if (resizeLayers && resized.Any(r => !Raster.ValidSize(r.Width, r.Height))) throw new InvalidOperationException("Resizing would create a layer beyond the editor's size limit.");
        session.Checkpoint(null);
        if (resizeLayers)
        {
            for (int i = 0; i < resized.Length; i++)
            {
                var layer = session.Doc.Layers[i]; layer.Bounds = resized[i];
                if (layer.Kind == "Text")
                {
                    // Text uses only the vertical factor for font size and paragraph spacing.
                    // Spacing is rounded away from zero and capped at 4096.
                    layer.FontSize = Math.Max(1, layer.FontSize * sy);
                    layer.ParagraphSpacing = Math.Min(4096, (int)Math.Round(layer.ParagraphSpacing * sy, MidpointRounding.AwayFromZero));
                }
                layer.Redraw();
            }
        }
        if (resizeLayers) GroupRasterMask.Transform(session.Doc.Layers, 0, 0, sx, sy);
        // A canvas-only resize keeps layers where they are and gives slices a scale of 1.
        TransformSlices(session.Doc, size, 0, 0, resizeLayers ? sx : 1, resizeLayers ? sy : 1);
        session.Doc.Width = size.Width;
        session.Doc.Height = size.Height;
        session.ForgetDeselectedSelection();
        SetSelection(null);
        Fit();
        RefreshUI();
    }

    private void SetZoom(float value)
    {
        if (Current is not { } session) return;
        // Zoom is held between 5% and 1600%.
        session.Zoom = Math.Clamp(value, .05f, 16);
        // The updating flag is raised while the zoom field is set, so code that checks it can tell
        // this change came from here.
        updating = true; zoomField.Value = (int)Math.Round(session.Zoom * 100); updating = false;
        UpdateCaption();
        session.Surface.Invalidate();
    }

    private void Fit()
    {
        if (Current is not { } session) return;
        session.Pan = PointF.Empty;
        // Zoom is the smaller of the width and height ratios, with 44 px of margin, and never
        // above 100%. A 1600×1200 canvas on an 844×644 surface gives 0.5; a small canvas stays at
        // 1.
        SetZoom(Math.Min(1, Math.Min((session.Surface.ClientSize.Width - 44f) / session.Doc.Width, (session.Surface.ClientSize.Height - 44f) / session.Doc.Height)));
    }
}
