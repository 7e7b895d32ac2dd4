/*
 * Holds the editor's layer and gradient dialogs, plus two self-checks that recover button states
 * and nested layer sets from a layered Fireworks PNG. Each self-check opens the PNG, recovers
 * content, reopens a project saved by the browser, and compares titles, layers, delays and the
 * stored source bytes, stopping through Check at the first mismatch. Dimensions and LayerDialog
 * build an Options form and read its controls only after Apply succeeds. EditGradient and
 * ClearGradient parse or validate first, then checkpoint the session, change the active layer,
 * redraw and refresh; the reverse and flip commands hand their change to ChangeLayer instead.
 */
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace DirtyRaster;

sealed partial class Editor : Form
{
    /// <summary>
    /// Reads the preserved source three times, with -1, 0 and 2 as the second argument, and expects
    /// exactly one page from each read; the -1 read must carry the symbol name and a count of four
    /// frames.
    /// </summary>
    internal void VerifyFireworksSymbolFrame(string png, string browserProject)
    {
        OpenPath(png, false);
        byte[] source = Current.Doc.FireworksSource;
        FireworksPage root = FireworksPng.ReadNames(source, -1).Pages.Single();
        FireworksPage state = FireworksPng.ReadNames(source, 0).Pages.Single();
        FireworksPage last = FireworksPng.ReadNames(source, 2).Pages.Single();
        Check(root.Name == "Button_03" && root.Frames == 4 && state.Outlines[0].FillInk is null && last.Outlines[0].FillInk is not null && last.Outlines[1].FillInk is null, "The Fireworks button states did not recover distinct outline ordering.");
        // The third state is a copy of the last one moved 12 px right, so the alignment step can
        // be checked for keeping that offset rather than snapping every state to one origin.
        List<FireworksPage> states = [state, last, last with { Origin = last.Origin with { X = last.Origin.X + 12 } }];
        List<FireworksPage> aligned = AlignFireworksSymbolFrames(states);
        // Renders aligned[0] and aligned[1], which must match in size, be at least 113 px wide and
        // differ in at least one pixel, so two states that drew the same artwork fail.
        using (Bitmap firstPreview = RenderFireworksPreview(aligned[0]))
        using (Bitmap thirdPreview = RenderFireworksPreview(aligned[1]))
            Check(aligned[2].Outlines[0].Bounds.X - aligned[1].Outlines[0].Bounds.X == 12 && firstPreview.Size == thirdPreview.Size && firstPreview.Width >= 113
                && Enumerable.Range(0, firstPreview.Height).Any(y => Enumerable.Range(0, firstPreview.Width).Any(x => firstPreview.GetPixel(x, y) != thirdPreview.GetPixel(x, y))),
                "Symbol playback lost frame offsets or rendered the same artwork in both states.");
        // The 180 ms passed here must reach the document's FrameDelayMs unchanged.
        RecoverFireworksSymbolFrame(source, 0, 2, 180);
        Check(Current.Doc.FrameDelayMs == 180, "Direct symbol recovery lost the supplied delay.");
        // Runs once on the directly recovered frame and once after the project reopens; only the
        // expected caption differs, because the saved project carries edited text.
        void Verify(string caption)
        {
            Picture doc = Current.Doc;
            Layer[] polygons = doc.Layers.Where(layer => layer.Kind == "Polygon").ToArray();
            Check(doc.Title == "Button_03 - frame 3" && doc.Width is 101 && doc.Height is 32 && polygons.Length == 2 && polygons[0].Bounds.Width == 101 && polygons[1].Bounds.Width == 98
                && doc.Layers.Any(layer => layer.Kind == "Text" && layer.Caption == caption), "The recovered button lost its frame, layers or editable text.");
        }
        Verify("Button");
        // Opening the project replaces Current, so every check below reads the reopened session.
        OpenPath(browserProject, false);
        Verify("Edited button");
        List<Session> members = Current.Project.Members;
        // Members at indexes 2 to 5 must be frames 1 to 4 in order.
        Check(members.Skip(2).Take(4).Select(member => member.Doc.Title).SequenceEqual(Enumerable.Range(1, 4).Select(index => $"Button_03 - frame {index}")), "The browser symbol batch did not reopen with all four states.");
        // The reopened frame expects 185 ms rather than the 180 ms used above, so the delay comes
        // from the project, while member 0 must have no delay at all.
        Check(members.Count == 7 && members[6].Doc.Title == "Button_03 - frame 3" && members[6].Doc.FrameDelayMs == 185 && members[0].Doc.FrameDelayMs is null, "The browser's directly recovered symbol delay did not reopen in Windows.");
        // Byte-for-byte comparison of the first member's stored PNG with the bytes read at the
        // start.
        Check(Current.Project.Members[0].Doc.FireworksSource.AsSpan().SequenceEqual(source), "The symbol frame project did not preserve the original PNG.");
    }
    internal void VerifyFireworksLayerSets(string png, string browserProject)
    {
        OpenPath(png, false);
        byte[] preserved = Current.Doc.FireworksSource;
        FireworksPage[] pages = FireworksPng.ReadNames(preserved).Pages;
        AddFireworksObjectPage(pages.Single(page => page.Name == "Page 1"));
        // The hidden-set checks run only for a file whose name ends with that suffix, compared
        // without regard to case.
        bool hidden = png.EndsWith("hidden-layer-set.png", StringComparison.OrdinalIgnoreCase);
        void Verify(string caption)
        {
            Picture doc = Current.Doc;
            // Single throws on zero or several matches, so exactly one text layer may have these
            // bounds, caption and kind.
            Layer text = doc.Layers.Single(layer => layer.Bounds == new Rectangle(160, 264, 98, 18) && layer.Caption == caption && layer.Kind == "Text");
            // The list pattern requires exactly two path segments, outer set first.
            Check(text.GroupPath is ["Horizontal", "Second Level"] && text.GroupIds is not null && text.GroupIds.Length == 2, "Nested Fireworks layer-set paths were lost.");
            Layer[] members = GroupMembers(Current, text);
            Check(members.Any(layer => layer.Kind == "Polygon"), "The recovered layer set lost its vector objects or their identity.");
            // Every member of the hidden set must be hidden while at least one layer in the
            // document stays visible.
            if (hidden)
                Check(members.All(layer => !layer.Visible) && doc.Layers.Any(layer => layer.Visible),
                    "Hidden nested layers were shown or their visible siblings were hidden.");
        }
        Verify("Sub-Menu Item");
        OpenPath(browserProject, false);
        Verify("Updated menu item");
        Check(Current.Project.Members[0].Doc.FireworksSource.AsSpan().SequenceEqual(preserved), "Recovering layer sets modified the source PNG.");
    }
    /// <summary>
    /// Throws InvalidOperationException with the message, so a verification ends at its first
    /// failed condition.
    /// </summary>
    static void Check(bool result, string message) { if (!result) throw new InvalidOperationException(message); }
    /// <summary>
    /// Returns null when Apply returns false; otherwise returns the chosen size, or throws when
    /// Raster.ValidSize rejects it.
    /// </summary>
    Size? Dimensions(string title, int w, int h, bool proportional = false)
    {
        using Options o = new(this, title);
        NumericUpDown width = o.Number("Width (px)", w, 1, 16384), height = o.Number("Height (px)", h, 1, 16384);
        if (proportional)
        {
            CheckBox ratio = new() { Text = "Keep aspect ratio", Checked = true, AutoSize = true };
            o.Field("", ratio);
            // The change flag stops the two handlers from feeding each other: setting height.Value
            // raises height's ValueChanged, which returns at once instead of writing width back.
            bool change = false;
            width.ValueChanged += (_, _) =>
            {
                if (change || !ratio.Checked) return;
                change = true;
                // Keeps the starting ratio h:w, not the current values. With w=200, h=100, a width
                // of 301 gives 150.5, which decimal Math.Round turns into 150 (to even), clamped
                // to 1..16384.
                height.Value = Math.Clamp(Math.Round(width.Value * h / w), 1, 16384);
                change = false;
            };
            height.ValueChanged += (_, _) =>
            {
                if (change || !ratio.Checked) return;
                change = true;
                width.Value = Math.Clamp(Math.Round(height.Value * w / h), 1, 16384);
                change = false;
            };
        }
        if (!o.Apply(this)) return null;
        Size s = new((int)width.Value, (int)height.Value);
        if (!Raster.ValidSize(s.Width, s.Height)) throw new InvalidOperationException("Canvas area exceeds 40 megapixels.");
        return s;
    }
    void EditLayer()
    {
        // The UI refreshes only when the dialog reports that the layer was changed.
        if (Active is { } layer && LayerDialog(layer)) RefreshUI();
    }
    /// <summary>
    /// Edits what the layer saves, with the fields its kind uses. Input is read and checked before
    /// the checkpoint, and a new layer takes none because inserting it takes one. Returns false
    /// when cancelled.
    /// </summary>
    bool LayerDialog(Layer layer, bool isNew = false)
    {
        if (Current is not { } session) return false;
        bool text = layer.Kind == "Text", shape = layer.IsShape;
        using Options options = new(this, isNew ? "New " + layer.Kind.ToLowerInvariant() + " layer" : "Layer properties");
        // The colour pickers get this state as their owner; whatever state.color and
        // state.strokeInk hold after Apply is written to the layer.
        var state = new LayerOptions { layer = layer, options = options, color = Color.FromArgb(layer.Ink), strokeInk = Color.FromArgb(layer.StrokeInk) };
        using TextBox name = new() { Text = layer.Name, MaxLength = 255 };
        options.Field("Name", name);
        using CheckBox visible = new() { Text = "Visible", Checked = layer.Visible, AutoSize = true }, locked = new() { Text = "Locked", Checked = layer.Locked, AutoSize = true };
        options.Field("", visible); options.Field("", locked);
        // Opacity is shown as a whole percentage, so 0.5 shows as 50.
        decimal percent = (decimal)Math.Round(layer.Opacity * 100);
        var opacity = options.Number("Opacity (%)", percent, 0, 100);
        using ComboBox blend = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        blend.Items.AddRange([.. BlendModes.Options.Select(option => (object)option.Label)]);
        // FindIndex gives -1 when no mode matches; Math.Max turns that into the first option, so
        // SelectedIndex is always valid.
        blend.SelectedIndex = Math.Max(0, Array.FindIndex(BlendModes.Options, state.MatchesBlendMode));
        options.Field("Blend mode", blend);
        // Buttons cannot show a transparent color, so the swatches drop the alpha. The ink keeps
        // its own alpha unless a new color is picked.
        using Button fill = new() { Text = "Choose…", BackColor = Color.FromArgb(255, state.color), ForeColor = Color.Gray, FlatStyle = FlatStyle.Flat };
        fill.Click += new FillColorPicker { pick = fill, owner = state }.OnClick;
        using Button stroke = new() { Text = "Choose…", BackColor = Color.FromArgb(255, state.strokeInk), ForeColor = Color.Gray, FlatStyle = FlatStyle.Flat };
        stroke.Click += new StrokeColorPicker { pick = stroke, owner = state }.OnClick;
        using CheckBox filled = new() { Text = "Fill", Checked = layer.FillEnabled, AutoSize = true };
        using TextBox caption = new() { Multiline = true, AcceptsReturn = true, Height = 80, ScrollBars = ScrollBars.Vertical, Lines = layer.Caption.Split('\n') };
        using ComboBox direction = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        direction.Items.AddRange(["Left to right", "Right to left"]);
        direction.SelectedIndex = layer.RightToLeftText ? 1 : 0;
        state.caption = caption; state.direction = direction;
        direction.SelectedIndexChanged += state.OnDirectionChanged;
        // Called directly because SelectedIndex was set before the handler was attached, so no
        // event fired for the starting value.
        state.UpdateDirection();
        using TextBox family = new() { Text = layer.Family };
        using ComboBox alignment = new() { DropDownStyle = ComboBoxStyle.DropDownList }, verticalAlignment = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        // Clamping keeps an out-of-range stored alignment from throwing when SelectedIndex is set.
        alignment.Items.AddRange(["Left", "Center", "Right"]); alignment.SelectedIndex = Math.Clamp(layer.TextAlignment, 0, 2);
        verticalAlignment.Items.AddRange(["Top", "Middle", "Bottom"]); verticalAlignment.SelectedIndex = Math.Clamp(layer.VerticalTextAlignment, 0, 2);
        using CheckBox bold = new() { Text = "Bold", Checked = layer.Bold, AutoSize = true }, italic = new() { Text = "Italic", Checked = layer.Italic, AutoSize = true },
            underline = new() { Text = "Underline", Checked = layer.Underline, AutoSize = true }, strikethrough = new() { Text = "Strikethrough", Checked = layer.Strikethrough, AutoSize = true },
            aliased = new() { Text = "Hard glyph edges", Checked = layer.DisableTextAntialiasing, AutoSize = true };
        using TextBox vertices = new() { Multiline = true, Height = 120, ScrollBars = ScrollBars.Vertical, Lines = layer.Vertices is { } points ? [.. FormatContour(points, layer.CurveHandles, layer.SecondCurveHandles)] : [] };
        // These controls exist only for the kinds that use them; the null-forgiving reads below
        // rely on the same text and shape flags.
        NumericUpDown? size = null, spacing = null, width = null, strokeWidth = null, radius = null;
        if (text)
        {
            options.Field("Text", caption); options.Field("Direction", direction); options.Field("Font", family);
            size = options.Number("Font size (px)", (decimal)layer.FontSize, 1, 4096); size.DecimalPlaces = 1;
            foreach (var style in new[] { bold, italic, underline, strikethrough, aliased }) options.Field("", style);
            options.Field("Alignment", alignment); options.Field("Vertical alignment", verticalAlignment);
            spacing = options.Number("Paragraph spacing (px)", layer.ParagraphSpacing, 0, 4096);
            width = options.Number("Text width (%)", layer.TextWidthPercent, 25, 400);
        }
        // Text and shape layers share one colour button, labelled as text colour or fill colour.
        if (text || shape) options.Field(text ? "Text color" : "Fill color", fill);
        if (shape)
        {
            options.Field("", filled);
            strokeWidth = options.Number("Stroke width (px)", layer.StrokeWidth, 0, 4096);
            options.Field("Stroke color", stroke);
        }
        if (layer.Kind == "Rectangle") radius = options.Number("Corner radius (px)", layer.CornerRadius, 0, 8192);
        // The label tells the user the format ParseContour expects: a vertex per line, then up to
        // two control pairs.
        if (layer.Kind == "Polygon") options.Field("Vertices X,Y (%), one per line\r\nthen up to two control X,Y pairs", vertices);
        if (!options.Apply(this)) return false;
        // Parsing runs before the checkpoint, so an invalid outline leaves no undo step.
        PathContour? outline = layer.Kind == "Polygon" ? ParseContour(string.Join("\n", vertices.Lines), layer.OpenPath) : null;
        if (!isNew) session.Checkpoint(null);
        layer.Name = name.Text;
        layer.Visible = visible.Checked;
        layer.Locked = locked.Checked;
        // An unchanged percentage keeps an opacity such as 128/255 exact.
        if (opacity.Value != percent) layer.Opacity = (float)opacity.Value / 100;
        // Safe to index because the list is drop-down-only and its selection started at a valid
        // index.
        layer.BlendMode = BlendModes.Options[blend.SelectedIndex].Key;
        layer.Ink = state.color.ToArgb();
        if (text)
        {
            layer.Caption = string.Join("\n", caption.Lines);
            layer.RightToLeftText = direction.SelectedIndex == 1;
            // A blank or whitespace-only font name keeps the previous family.
            layer.Family = family.Text.Trim() is { Length: > 0 } font ? font : layer.Family;
            layer.FontSize = (float)size!.Value;
            (layer.Bold, layer.Italic, layer.Underline, layer.Strikethrough, layer.DisableTextAntialiasing) = (bold.Checked, italic.Checked, underline.Checked, strikethrough.Checked, aliased.Checked);
            (layer.TextAlignment, layer.VerticalTextAlignment) = (alignment.SelectedIndex, verticalAlignment.SelectedIndex);
            (layer.ParagraphSpacing, layer.TextWidthPercent) = ((int)spacing!.Value, (int)width!.Value);
        }
        if (shape)
        {
            layer.FillEnabled = filled.Checked;
            layer.StrokeWidth = (int)strokeWidth!.Value;
            layer.StrokeInk = state.strokeInk.ToArgb();
        }
        if (radius is not null) layer.CornerRadius = (int)radius.Value;
        // All three contour arrays are replaced together from the parsed outline.
        if (outline is not null) (layer.Vertices, layer.CurveHandles, layer.SecondCurveHandles) = (outline.Vertices, outline.CurveHandles, outline.SecondCurveHandles);
        // Only text and shape layers are redrawn, since their pixels come from the properties set
        // here.
        if (text || shape) layer.Redraw();
        return true;
    }
    void EditGradient(bool radial)
    {
        // Rejects an open path, a locked layer, or anything that is neither a shape nor text, with
        // a status message instead of an exception.
        if (Current is not { } session || Active is not { OpenPath: false, Locked: false } layer || !layer.IsShape && layer.Kind != "Text")
        {
            status.Text = "Select an unlocked text layer or closed shape.";
            return;
        }
        // The default runs left-middle to right-middle from the layer ink forced opaque to white;
        // ink 0x80FF0000 ORed with 0xFF000000 gives 0xFFFF0000.
        ShapeGradient template = layer.Gradient ?? new(0, .5f, 1, .5f, [new(0, layer.Ink | unchecked((int)0xFF000000)), new(1, System.Drawing.Color.White.ToArgb())], false);
        // A new radial gradient centres at (50%, 50%) with its edge at (100%, 50%).
        if (radial && layer.Gradient is null) template = template with { StartX = .5f };
        using Options options = new(this, radial ? "Radial gradient" : "Linear gradient");
        var values = new List<float> { template.StartX, template.StartY, template.EndX, template.EndY };
        // The second edge pair is shown only for radial gradients that have both coordinates.
        if (radial && template.SideX is { } sideX && template.SideY is { } sideY) values.AddRange([sideX, sideY]);
        using TextBox points = new() { Text = string.Join(", ", values.Select(ShapeGradient.Percent)) };
        using TextBox colors = new() { Multiline = true, Height = 120, ScrollBars = ScrollBars.Vertical, MaxLength = 8192, Lines = [.. template.Stops.Select(stop => $"{ShapeGradient.Percent(stop.Position)}, #{stop.Ink:X8}")] };
        options.Field(radial ? "Center X,Y and edge X,Y (%)\r\nOptional second edge X,Y" : "Start X,Y and end X,Y (%)", points);
        options.Field("Stops (%), one per line\r\nPosition, #AARRGGBB", colors);
        if (!options.Apply(this)) return;
        // If Parse throws, no checkpoint has been taken yet, so bad input leaves no undo step.
        ShapeGradient gradient = ShapeGradient.Parse(points.Text, colors.Text, radial);
        session.Checkpoint(null);
        layer.Gradient = gradient;
        // Applying a gradient also turns fill on, so the gradient shows at once.
        layer.FillEnabled = true;
        layer.Redraw();
        RefreshUI();
    }
    void ReverseGradientColors()
    {
        if (Active is not { Locked: false } layer || layer.Gradient is not { } gradient) return;
        ChangeLayer(new GradientReversal { gradient = gradient }.Apply, false);
    }
    void FlipGradient(bool horizontal)
    {
        if (Active is not { Locked: false } layer || layer.Gradient is not { } gradient) return;
        ShapeGradient flipped = gradient.Flip(horizontal);
        // The flipped gradient is checked before ChangeLayer, so an invalid flip leaves the layer
        // as it was.
        if (!flipped.Valid()) throw new InvalidOperationException("Move the gradient handles farther apart before flipping.");
        ChangeLayer(target => { target.Gradient = flipped; target.Redraw(); }, false);
    }
    void ClearGradient()
    {
        // Returns silently when there is no session, the layer is locked or it has no gradient.
        if (Current is not { } session || Active is not { Locked: false, Gradient: { } } layer) return;
        session.Checkpoint(null);
        layer.Gradient = null;
        layer.Redraw();
        RefreshUI();
    }
}
