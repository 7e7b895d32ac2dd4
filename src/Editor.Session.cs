/*
 * Finishes canvas drags into selections, crops and new shape or text layers; paints brush and
 * eraser strokes; and builds magic-wand selections, merging each new selection with the old one
 * according to Shift or Alt. Session holds one open document's view, selection and mask-painting
 * state, plus packed undo and redo snapshots. Checkpoint records the state before an edit, Restore
 * swaps snapshots between the two lists, and ChangeLayer wraps a single layer edit in one
 * checkpoint. Options builds small modal dialogs row by row, and the records and PageGroup hold
 * export, multi-page and settings data.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json;
namespace DirtyRaster;

internal sealed partial class Editor : Form
{
    private sealed partial class Canvas : Control
    {
        /// <summary>
        /// The final pointer position goes through OnMouseMove first. The drag name is copied and
        /// cleared before capture is released, so the capture-change handler finds nothing left to
        /// cancel.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (drag is null)
                return;
            OnMouseMove(e);
            var action = drag;
            drag = null;
            Capture = false;
            // A polygon drag ends here without adding a selection.
            if (action == "Polygon")
                return;
            // The drag box is clipped to the work area, so any tool below may get an empty
            // rectangle.
            var box = Rectangle.Intersect(Box(start, last), WorkArea);
            editor.Run(() =>
            {
                // A polygon needs at least three points, so shorter lasso trails are ignored.
                if (action == "Lasso" && trail.Count >= 3)
                {
                    using var path = new GraphicsPath();
                    path.AddPolygon(trail.ToArray());
                    var selected = new Region(path);
                    selected.Intersect(WorkArea);
                    Combine(selected);
                }
                if (action == "Marquee")
                    Combine(new Region(box));
                if (action == "Crop")
                    editor.Crop(box);
                if (action is "Rectangle" or "Ellipse")
                {
                    if (box.Width > 0 && box.Height > 0)
                        AddObject(action, box);
                }
                if (action == "Text")
                {
                    // A click or a tiny drag gets a default 380 by 100 box at the start point. For
                    // example, with a work area of 0,0,200,200, a click at (10,20) gives
                    // 10,20,190,100 after clipping.
                    if (box.Width < 3 || box.Height < 3)
                        box = Rectangle.Intersect(new((int)start.X, (int)start.Y, 380, 100), WorkArea);
                    if (box.Width > 0 && box.Height > 0)
                        AddObject(action, box);
                }
                editor.RefreshInspector();
            });
            Invalidate();
        }
        /// <summary>
        /// Losing capture any other way, such as to another window, cancels the drag without
        /// running its action.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!Capture)
            {
                drag = null;
                Invalidate();
            }
        }
        /// <summary>
        /// Shift adds the new region to the old selection and wins if Alt is also held. Alt
        /// subtracts the new region from a copy of the old one and disposes the new region. With no
        /// modifier, or no old selection, the new region replaces the old one.
        /// </summary>
        private void Combine(Region region)
        {
            var old = session.Selection;
            if (old != null)
            {
                if (ModifierKeys.HasFlag(Keys.Shift))
                    region.Union(old);
                else if (ModifierKeys.HasFlag(Keys.Alt))
                    using (var removed = region)
                    {
                        region = old.Clone();
                        region.Exclude(removed);
                    }
            }
            editor.SetSelection(region);
        }
        /// <summary>
        /// The layer starts with a 1 by 1 bitmap and gets its real pixels from Redraw. A cancelled
        /// text dialog disposes the layer, so nothing is inserted.
        /// </summary>
        private void AddObject(string kind, Rectangle bounds)
        {
            var layer = new Layer(kind, new Bitmap(1, 1), bounds) { Kind = kind, Ink = editor.ink.ToArgb() };
            if (kind == "Text" && !editor.LayerDialog(layer, true))
            {
                layer.Dispose();
                return;
            }
            layer.Redraw();
            editor.Insert(session, layer);
            editor.UseTool("Move");
        }
        internal void PaintStroke(PointF a, PointF b)
        {
            var layer = Doc.Active;
            // A group mask index of zero or more takes priority over the layer mask and the
            // pixels. The eraser writes 0 and other strokes write 255.
            if (session.GroupMaskIndex >= 0)
            {
                layer.GroupMasks[session.GroupMaskIndex].Paint(a, b, (float)editor.brushSize.Value,
                    drag == "Eraser" ? (byte)0 : (byte)255, WorkArea, session.Selection);
                Invalidate();
                return;
            }
            var target = session.EditMask ? layer.Mask : layer.Pixels;
            if (target is null)
                return;
            using var graphics = Graphics.FromImage(target);
            Editor.ScaleToLayer(graphics, layer, target);
            graphics.SetClip(WorkArea);
            var selection = session.Selection;
            if (selection != null)
                graphics.SetClip(selection, CombineMode.Intersect);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var erase = drag == "Eraser";
            // Masks use white to reveal and black to hide. On pixels, erasing draws transparent.
            var color = session.EditMask ? (erase ? Color.Black : Color.White) : (erase ? Color.Transparent : editor.ink);
            // Under the default SourceOver mode a transparent colour would leave pixels unchanged,
            // so SourceCopy is needed to write zero alpha.
            if (erase && !session.EditMask)
                graphics.CompositingMode = CompositingMode.SourceCopy;
            float size = (float)editor.brushSize.Value;
            using var pen = new Pen(color, size) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            if (a != b)
                graphics.DrawLine(pen, a, b);
            using var brush = new SolidBrush(color);
            // The filled circle stamps a dot even when a equals b, so a single click still paints.
            graphics.FillEllipse(brush, b.X - size / 2, b.Y - size / 2, size, size);
            Invalidate();
        }

        /// <summary>
        /// Every pixel of the flattened picture within tolerance of the seed is selected, whether
        /// or not it touches the seed. Tolerance is the brush size capped at 255 and is checked per
        /// byte on all four channels. x and y must lie inside the flattened image.
        /// </summary>
        private void Wand(int x, int y)
        {
            using var flat = Doc.Flatten();
            var pixels = Raster.Read(flat);
            int width = flat.Width, tolerance = Math.Min(255, (int)editor.brushSize.Value);
            int seed = (y * width + x) * 4;
            bool Match(int index)
            {
                return Math.Abs(pixels[index] - pixels[seed]) <= tolerance &&
                    Math.Abs(pixels[index + 1] - pixels[seed + 1]) <= tolerance &&
                    Math.Abs(pixels[index + 2] - pixels[seed + 2]) <= tolerance &&
                    Math.Abs(pixels[index + 3] - pixels[seed + 3]) <= tolerance;
            }
            using var path = new GraphicsPath(FillMode.Winding);
            var region = new Region();
            region.MakeEmpty();
            for (int yy = 0; yy < flat.Height; yy++)
            {
                int run = -1;
                // The loop runs to width inclusive so that a run reaching the row's right edge is
                // closed. For example, matches at x = 2 to 4 close at x = 5 as a rectangle of
                // width 3.
                for (int xx = 0; xx <= width; xx++)
                {
                    bool match = xx < width && Match((yy * width + xx) * 4);
                    if (match)
                    {
                        if (run < 0)
                            run = xx;
                    }
                    else if (run >= 0)
                    {
                        path.AddRectangle(new(run, yy, xx - run, 1));
                        run = -1;
                        // Each rectangle adds four points, so about 2048 runs are merged into the
                        // region at a time.
                        if (path.PointCount >= 8192)
                        {
                            region.Union(path);
                            path.Reset();
                            // GraphicsPath.Reset sets the fill mode back to Alternate, so Winding
                            // is restored.
                            path.FillMode = FillMode.Winding;
                        }
                    }
                }
            }
            if (path.PointCount > 0)
                region.Union(path);
            Combine(region);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                output?.Dispose();
            base.Dispose(disposing);
        }
    }
    private sealed class Session : IDisposable
    {
        public Picture Doc;
        public TabPage Page;
        public PageGroup? Project;
        public Canvas? Surface;
        public PointF Pan;
        public float Zoom = 1;
        public Region? Selection;
        public Region? DeselectedSelection;
        /// <summary>
        /// Setting EditMask, even to false, resets GroupMaskIndex to -1 and so ends any group-mask
        /// painting.
        /// </summary>
        private bool editMask;
        public bool EditMask
        {
            get => editMask;
            set { editMask = value; GroupMaskIndex = -1; }
        }
        public int GroupMaskIndex = -1;
        /// <summary>
        /// Each entry is a packed document from Pack(false). The newest state is last.
        /// </summary>
        public readonly List<byte[]> Undo = [], Redo = [];
        public long Revision;

        public Session(Picture doc)
        {
            Doc = doc;
            Page = new TabPage(doc.Title) { Padding = Padding.Empty };
        }

        /// <summary>
        /// Called before an edit so that the undo entry holds the document as it was. A caller may
        /// pass a snapshot taken earlier. Any edit clears the redo list.
        /// </summary>
        public void Checkpoint(byte[]? snapshot = null)
        {
            Push(Undo, snapshot ?? Doc.Pack(false));
            Redo.Clear();
            Doc.Dirty = true;
            Revision++;
        }
        /// <summary>
        /// Drops the oldest states until the total is at most 160,000,000 bytes and the count is
        /// at most 32. The newest is always kept. For example, three 70 MB states make 210 MB,
        /// so the first is dropped, leaving 140 MB.
        /// </summary>
        public static void Push(List<byte[]> history, byte[] state)
        {
            history.Add(state);
            // Lengths are summed as long so that many large states cannot overflow int.
            long total = history.Sum(x => (long)x.Length);
            while (history.Count > 1 && (total > 160_000_000 || history.Count > 32))
            {
                total -= history[0].Length;
                history.RemoveAt(0);
            }
        }
        public void ForgetDeselectedSelection()
        {
            DeselectedSelection?.Dispose();
            DeselectedSelection = null;
        }
        /// <summary>
        /// Page and Surface are not disposed here.
        /// </summary>
        public void Dispose()
        {
            Doc.Dispose();
            Selection?.Dispose();
            ForgetDeselectedSelection();
        }
    }
    /// <summary>
    /// Undo (or redo) swaps the document for the newest stored state and keeps the current one on
    /// the other list. Stored states leave out the Fireworks source and the title, so those come
    /// from the document being replaced. The selection stays.
    /// </summary>
    private void Restore(bool redo = false)
    {
        if (Current is not { } session)
            return;
        var from = redo ? session.Redo : session.Undo;
        if (from.Count == 0)
        {
            status.Text = redo ? "Nothing to redo." : "Nothing to undo.";
            return;
        }
        Picture doc;
        using (var stream = new MemoryStream(from[^1]))
            doc = Picture.Unpack(stream);
        var old = session.Doc;
        // The entry is removed only after Unpack succeeds, so a failed unpack leaves both lists
        // unchanged.
        from.RemoveAt(from.Count - 1);
        // Going through Push applies the same size and count limits to the opposite list.
        Session.Push(redo ? session.Undo : session.Redo, old.Pack(false));
        doc.FireworksSource = old.FireworksSource;
        doc.Title = old.Title;
        doc.Dirty = true;
        session.Doc = doc;
        session.Revision++;
        // The replaced document is disposed only after it has been packed.
        old.Dispose();
        // Mask painting ends when the restored layer no longer has the mask being painted.
        if (session.EditMask && doc.Active?.Mask is null || session.GroupMaskIndex >= 0 && doc.Active?.GroupMasks?.ElementAtOrDefault(session.GroupMaskIndex) is null)
            session.EditMask = false;
        RefreshUI();
    }
    /// <summary>
    /// Changes the active layer in place as one undo step. With layout the layer list is rebuilt
    /// as well; without it the rows stay and only the active row's texts are brought up to date,
    /// with the canvas, inspector and caption.
    /// </summary>
    private void ChangeLayer(Action<Layer> change, bool layout = true)
    {
        if (Current is not { } session || session.Doc.Active is not { } layer)
            return;
        // The checkpoint comes before the change, so undo returns the layer as it was.
        session.Checkpoint();
        change(layer);
        if (layout)
            RefreshUI();
        else
        {
            foreach (ListViewItem row in layers.Items)
                if ((int)row.Tag == session.Doc.Selected) { var texts = LayerRow(layer); row.Text = texts[0]; row.SubItems[1].Text = texts[1]; }
            RefreshInspector();
            RefreshOutput();
            UpdateCaption();
        }
    }
    private sealed class Options : Form
    {
        private readonly TableLayoutPanel rows;
        public Options(Editor owner, string title)
        {
            rows = new() { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Padding = new(14) };
            Text = title;
            Font = owner.Font;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            MaximizeBox = MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new(385, 0);
            rows.ColumnStyles.Add(new(SizeType.Absolute, 137));
            rows.ColumnStyles.Add(new(SizeType.Absolute, 205));
            Controls.Add(rows);
        }

        /// <summary>
        /// Each call adds one auto-sized row, with the label in column 0 and the control in column
        /// 1.
        /// </summary>
        public void Field(string name, Control value)
        {
            var row = rows.RowCount++;
            rows.RowStyles.Add(new(SizeType.AutoSize));
            rows.Controls.Add(new Label { Text = name, AutoSize = true, Margin = new(3, 8, 5, 7) }, 0, row);
            value.Margin = new(3, 4, 3, 4);
            value.Dock = DockStyle.Top;
            rows.Controls.Add(value, 1, row);
        }

        public NumericUpDown Number(string name, decimal value, decimal minimum, decimal maximum)
        {
            var control = new NumericUpDown
            { Minimum = minimum, Maximum = maximum, Value = Math.Clamp(value, minimum, maximum), ThousandsSeparator = true };
            Field(name, control);
            return control;
        }

        /// <summary>
        /// The button row is added as the last field, so all other fields must be added before this
        /// call. Enter and Escape map to Apply and Cancel, and only Apply returns true.
        /// </summary>
        public bool Apply(Editor editor)
        {
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var ok = new Button { Text = "Apply", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            buttons.Controls.AddRange([ok, cancel]);
            AcceptButton = ok;
            CancelButton = cancel;
            Field("", buttons);
            return ShowDialog(editor) == DialogResult.OK;
        }
    }
    private readonly record struct FireworksExportOptions(int Plays, int Percent, bool Trim, int Padding, bool OptimizePng, bool NameFiles);
    private sealed class PageGroup
    {
        public List<Session> Members = [];
        public string Title = "Untitled";
        public string? Path;
        public bool OrderDirty;
        /// <summary>
        /// A group counts as unsaved when its page order changed or any member document is dirty.
        /// </summary>
        public bool Dirty => OrderDirty || Members.Any(page => page.Doc.Dirty);
    }
    private sealed record PageIndex(int Version, int Active, string[] Titles);
    private sealed record SequenceManifest(int Version, SequenceFrame[] Frames);
    private sealed record SequenceFrame(int Frame, string File, int DelayMs, string? Name);
    private sealed partial record Settings(int BrushSize, string Format, int Quality, int Ink, bool WheelZoom);
}
