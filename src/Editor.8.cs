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
    internal void VerifyFireworksSymbolFrame(string png, string browserProject)
    {
        OpenPath(png, false);
        byte[] source = Current.Doc.FireworksSource;
        // Index -1 reads the root symbol; 0 and 2 are zero-based states, so 2 is titled "frame 3".
        FireworksPage root = FireworksPng.ReadNames(source, -1).Pages.Single();
        FireworksPage state = FireworksPng.ReadNames(source, 0).Pages.Single();
        FireworksPage last = FireworksPng.ReadNames(source, 2).Pages.Single();
        Check(root.Name == "Button_03" && root.Frames == 4 && state.Outlines[0].FillInk is null && last.Outlines[0].FillInk is not null && last.Outlines[1].FillInk is null, "The Fireworks button states did not recover distinct outline ordering.");
        // The third entry is the last state moved 12 px right, so alignment must keep that 12 px
        // offset.
        List<FireworksPage> states = [state, last, last with { Origin = last.Origin with { X = last.Origin.X + 12 } }];
        List<FireworksPage> aligned = AlignFireworksSymbolFrames(states);
        // The two previews must match in size yet differ in at least one pixel.
        using (Bitmap firstPreview = RenderFireworksPreview(aligned[0]))
        using (Bitmap thirdPreview = RenderFireworksPreview(aligned[1]))
            Check(aligned[2].Outlines[0].Bounds.X - aligned[1].Outlines[0].Bounds.X == 12 && firstPreview.Size == thirdPreview.Size && firstPreview.Width >= 113
                && Enumerable.Range(0, firstPreview.Height).Any(y => Enumerable.Range(0, firstPreview.Width).Any(x => firstPreview.GetPixel(x, y) != thirdPreview.GetPixel(x, y))),
                "Symbol playback lost frame offsets or rendered the same artwork in both states.");
        RecoverFireworksSymbolFrame(source, 0, 2, 180);
        Check(Current.Doc.FrameDelayMs == 180, "Direct symbol recovery lost the supplied delay.");
        void Verify(string caption)
        {
            Picture doc = Current.Doc;
            Layer[] polygons = doc.Layers.Where(layer => layer.Kind == "Polygon").ToArray();
            Check(doc.Title == "Button_03 - frame 3" && doc.Width is 101 && doc.Height is 32 && polygons.Length == 2 && polygons[0].Bounds.Width == 101 && polygons[1].Bounds.Width == 98
                && doc.Layers.Any(layer => layer.Kind == "Text" && layer.Caption == caption), "The recovered button lost its frame, layers or editable text.");
        }
        Verify("Button");
        OpenPath(browserProject, false);
        Verify("Edited button");
        List<Session> members = Current.Project.Members;
        // Members 2 to 5 must be frames 1 to 4 in order.
        Check(members.Skip(2).Take(4).Select(member => member.Doc.Title).SequenceEqual(Enumerable.Range(1, 4).Select(index => $"Button_03 - frame {index}")), "The browser symbol batch did not reopen with all four states.");
        // Only the directly recovered member carries a delay; the first member has none.
        Check(members.Count == 7 && members[6].Doc.Title == "Button_03 - frame 3" && members[6].Doc.FrameDelayMs == 185 && members[0].Doc.FrameDelayMs is null, "The browser's directly recovered symbol delay did not reopen in Windows.");
        Check(Current.Project.Members[0].Doc.FireworksSource.AsSpan().SequenceEqual(source), "The symbol frame project did not preserve the original PNG.");
    }
    internal void VerifyFireworksLayerSets(string png, string browserProject)
    {
        OpenPath(png, false);
        byte[] preserved = Current.Doc.FireworksSource;
        FireworksPage[] pages = FireworksPng.ReadNames(preserved).Pages;
        AddFireworksObjectPage(pages.Single(page => page.Name == "Page 1"));
        // The hidden-set case is chosen by the fixture file name.
        bool hidden = png.EndsWith("hidden-layer-set.png", StringComparison.OrdinalIgnoreCase);
        void Verify(string caption)
        {
            Picture doc = Current.Doc;
            Layer text = doc.Layers.Single(layer => layer.Bounds == new Rectangle(160, 264, 98, 18) && layer.Caption == caption && layer.Kind == "Text");
            Check(text.GroupPath is ["Horizontal", "Second Level"] && text.GroupIds is not null && text.GroupIds.Length == 2, "Nested Fireworks layer-set paths were lost.");
            Layer[] members = GroupMembers(Current, text);
            Check(members.Any(layer => layer.Kind == "Polygon"), "The recovered layer set lost its vector objects or their identity.");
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
    /// Throws on the first failed check, so later checks do not run.
    /// </summary>
    static void Check(bool result, string message) { if (!result) throw new InvalidOperationException(message); }
    Size? Dimensions(string title, int w, int h, bool proportional = false)
    {
        using Options o = new(this, title);
        NumericUpDown width = o.Number("Width (px)", w, 1, 16384), height = o.Number("Height (px)", h, 1, 16384);
        if (proportional)
        {
            CheckBox ratio = new() { Text = "Keep aspect ratio", Checked = true, AutoSize = true };
            o.Field("", ratio);
            // Guards the two handlers so setting one box from the other does not trigger the
            // reverse update.
            bool change = false;
            width.ValueChanged += (_, _) =>
            {
                if (change || !ratio.Checked) return;
                change = true;
                // Keeps the ratio of the starting size. For 200 x 100, a width of 300 gives
                // round(300 * 100 / 200) = 150. The clamp keeps the result inside the box's
                // 1..16384 range.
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
        // Each side may reach 16384, but the area is checked on its own. Too large a size throws,
        // so null only means the dialog was cancelled.
        if (!Raster.ValidSize(s.Width, s.Height)) throw new InvalidOperationException("Canvas area exceeds 40 megapixels.");
        return s;
    }
    void EditLayer()
    {
        if (Active is { } layer && LayerDialog(layer)) RefreshUI();
    }
    void EditGradient(bool radial)
    {
        // Rejects when there is no document, no unlocked layer with a closed path, or a layer that
        // is neither a shape nor text; the && binds tighter than the ||.
        if (Current is not { } s || Active is not { OpenPath: false, Locked: false } layer || !layer.IsShape && layer.Kind != "Text")
        {
            status.Text = "Select an unlocked text layer or closed shape.";
            return;
        }
        // With no gradient yet, the default runs across the vertical middle from the layer ink to
        // white; OR-ing 0xFF000000 forces the ink's alpha to 255.
        ShapeGradient template = layer.Gradient ?? new(0, .5f, 1, .5f, [new(0, layer.Ink | unchecked((int)0xFF000000)), new(1, System.Drawing.Color.White.ToArgb())], false);
        // A new radial gradient is centred at (50%, 50%), with its edge at the right middle.
        if (radial && layer.Gradient is null) template = template with { StartX = .5f };
        using Options options = new(this, radial ? "Radial gradient" : "Linear gradient");
        var values = new List<float> { template.StartX, template.StartY, template.EndX, template.EndY };
        // The second edge is offered only when both of its coordinates exist.
        if (radial && template.SideX is { } sideX && template.SideY is { } sideY) values.AddRange([sideX, sideY]);
        using TextBox points = new() { Text = string.Join(", ", values.Select(ShapeGradient.Percent)) };
        using TextBox colors = new() { Multiline = true, Height = 120, ScrollBars = ScrollBars.Vertical, MaxLength = 8192, Lines = [.. template.Stops.Select(stop => $"{ShapeGradient.Percent(stop.Position)}, #{stop.Ink:X8}")] };
        options.Field(radial ? "Center X,Y and edge X,Y (%)\r\nOptional second edge X,Y" : "Start X,Y and end X,Y (%)", points);
        options.Field("Stops (%), one per line\r\nPosition, #AARRGGBB", colors);
        if (!options.Apply(this)) return;
        ShapeGradient gradient = ShapeGradient.Parse(points.Text, colors.Text, radial);
        // Parsing runs before the checkpoint, so input that fails to parse leaves no undo step.
        s.Checkpoint(null);
        layer.Gradient = gradient;
        // Fill is enabled so the new gradient is drawn.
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
        // Checked before ChangeLayer, so a flip that fails validation leaves the layer untouched.
        if (!flipped.Valid()) throw new InvalidOperationException("Move the gradient handles farther apart before flipping.");
        ChangeLayer(target => { target.Gradient = flipped; target.Redraw(); }, false);
    }
    void ClearGradient()
    {
        if (Current is not { } s || Active is not { Locked: false, Gradient: { } } layer) return;
        s.Checkpoint(null);
        layer.Gradient = null;
        layer.Redraw();
        RefreshUI();
    }
}
