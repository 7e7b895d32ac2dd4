/*
 * Exercises the editor's selection, layer, mask, group and filter commands through reflection,
 * with each test building a fresh Editor. The Stack helper swaps the session's document layers for
 * known ones. The Call helper invokes private methods by name and argument count, and the Get
 * helper reads private fields or properties. Dialog-driven commands go through Answer, which
 * starts a timer before the command so the tick can fill and confirm the modal dialog while its
 * message loop runs. Undo list lengths are read before and after commands to check how many
 * checkpoints each one takes.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace DirtyRaster.Tests;

/// <summary>
/// Selection, layer, mask, group and filter commands, run through the editor as Main creates it.
/// Private members are reached by reflection; dialogs are answered by a timer that fills the
/// open Options form and presses Apply.
/// </summary>
public class EditorLayerTests
{
    /// <summary>
    /// Covers every member kind, so both private instance helpers and static helpers such as
    /// GroupMembers can be found.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Builds the editor and creates its handle and child controls without showing the form, so the
    /// menus and layer list exist and messages can be handled.
    /// </summary>
    static Editor Open()
    {
        var editor = new Editor(null);
        editor.CreateControl();
        return editor;
    }

    /// <summary>
    /// Picks the one method with this name and this many parameters; Single throws if two overloads
    /// share that count, so arguments must match the count exactly.
    /// </summary>
    static object? Call(object target, string name, params object?[] args)
    {
        var method = target.GetType().GetMethods(All).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
        // Reflection wraps failures in TargetInvocationException; rethrowing the inner exception
        // with its stack lets Assert.Throws see the command's own exception type.
        try { return method.Invoke(method.IsStatic ? null : target, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException!).Throw(); throw; }
    }

    /// <summary>
    /// Tries a field first and falls back to a property, so private state and public properties are
    /// read the same way.
    /// </summary>
    static T Get<T>(object target, string name) => (T)(target.GetType().GetField(name, All)?.GetValue(target)
        ?? target.GetType().GetProperty(name, All)?.GetValue(target))!;

    /// <summary>
    /// Session, document, undo list and selection all go through the editor's Current object, so
    /// each reads the state of the session active at call time.
    /// </summary>
    static object Session(Editor editor) => Get<object>(editor, "Current");
    static Picture Doc(Editor editor) => Get<Picture>(Session(editor), "Doc");
    static int Undo(Editor editor) => Get<IList>(Session(editor), "Undo").Count;
    static Region? Selection(Editor editor) => Get<Region?>(Session(editor), "Selection");

    /// <summary>
    /// Region.GetBounds needs a Graphics; a throwaway 1×1 bitmap supplies one and both are disposed
    /// on return.
    /// </summary>
    static RectangleF Bounds(Region region)
    {
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        return region.GetBounds(graphics);
    }

    /// <summary>Replaces the page's layers with these, the last one active.</summary>
    static Picture Stack(Editor editor, params Layer[] layers)
    {
        // Works on the live document, so the session sees the new stack without any reload;
        // passing no layers would leave Selected at -1.
        var doc = Doc(editor);
        doc.Layers.Clear();
        doc.Layers.AddRange(layers);
        doc.Selected = layers.Length - 1;
        return doc;
    }

    /// <summary>
    /// The bitmap is sized to the bounds, so pixel (0,0) is the layer's top-left corner wherever
    /// the bounds sit on the canvas.
    /// </summary>
    static Layer Filled(string name, Rectangle bounds, Color color)
    {
        var layer = new Layer(name, new Bitmap(bounds.Width, bounds.Height), bounds);
        using var graphics = Graphics.FromImage(layer.Pixels);
        graphics.Clear(color);
        return layer;
    }

    /// <summary>
    /// GroupPath and GroupIds run outermost first and must have the same length; tests share ids
    /// between layers to put them in the same group.
    /// </summary>
    static Layer Grouped(string name, string[] path, string[] ids)
    {
        var layer = Filled(name, new Rectangle(0, 0, 4, 4), Color.Red);
        layer.GroupPath = path;
        layer.GroupIds = ids;
        return layer;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call yields a fresh group id.
    /// </summary>
    static string Id() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Runs the command and answers the first modal dialog it opens: fill receives the dialog's
    /// fields (labels left out) in the order they were added, then Apply is pressed.
    /// </summary>
    static void Answer(Action<Control[]> fill, Action command)
    {
        // The timer ticks on the UI thread, so it keeps firing inside the modal loop that
        // command() starts and blocks on.
        using var timer = new System.Windows.Forms.Timer { Interval = 10 };
        timer.Tick += (_, _) =>
        {
            // Until the dialog is open there is no modal form, and the tick just returns and waits
            // for the next one.
            if (Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal) is not { } dialog) return;
            // Stopping first means the fields are filled once, and a second dialog opened later is
            // left alone.
            timer.Stop();
            fill(dialog.Controls[0].Controls.Cast<Control>().Where(control => control is not Label).ToArray());
            // Setting DialogResult on a modal form closes it, which lets command() return with the
            // values filled in.
            dialog.DialogResult = DialogResult.OK;
        };
        timer.Start();
        command();
    }

    static NumericUpDown[] Numbers(Control[] fields) => fields.OfType<NumericUpDown>().ToArray();

    [Fact]
    public void MoveSelectionDialogShiftsTheOutlineWithoutCheckpoint()
    {
        using var editor = Open();
        Call(editor, "SetSelection", new Region(new Rectangle(10, 10, 5, 5)));
        int undo = Undo(editor);
        // Offsets 3 and -4 move the 10,10 corner to 13,6; the size stays 5×5.
        Answer(fields => { Numbers(fields)[0].Value = 3; Numbers(fields)[1].Value = -4; }, () => Call(editor, "ChooseMoveSelection"));
        Assert.Equal(new RectangleF(13, 6, 5, 5), Bounds(Selection(editor)!));
        // An unchanged undo count shows the move took no checkpoint.
        Assert.Equal(undo, Undo(editor));
    }

    [Fact]
    public void ScaleSelectionDialogScalesAboutTheCentre()
    {
        using var editor = Open();
        Call(editor, "SetSelection", new Region(new Rectangle(10, 10, 8, 4)));
        // The centre is (14,12); width 8 at 50% becomes 4 and height 4 at 200% becomes 8, so the
        // corner lands at 14-2, 12-4 = 12,8.
        Answer(fields => { Numbers(fields)[0].Value = 50; Numbers(fields)[1].Value = 200; }, () => Call(editor, "ChooseScaleSelection"));
        Assert.Equal(new RectangleF(12, 8, 4, 8), Bounds(Selection(editor)!));
    }

    [Fact]
    public void AlignSelectionToLayerUsesTheActiveLayerBounds()
    {
        using var editor = Open();
        Stack(editor, Filled("Target", new Rectangle(20, 30, 10, 10), Color.Red));
        Call(editor, "SetSelection", new Region(new Rectangle(0, 0, 4, 4)));
        Answer(fields =>
        {
            var combos = fields.OfType<ComboBox>().ToArray();
            // The expected bounds show the meaning of these indices: the 4×4 box ends flush with
            // the layer's right edge (20+10-4 = 26) and its top (30).
            combos[0].SelectedIndex = 3; combos[1].SelectedIndex = 1;
        }, () => Call(editor, "ChooseAlignSelection", true));
        Assert.Equal(new RectangleF(26, 30, 4, 4), Bounds(Selection(editor)!));
    }

    [Fact]
    public void InvertTwiceGivesBackAnLShapedSelection()
    {
        using var editor = Open();
        var shape = new Region(new Rectangle(20, 30, 50, 30));
        // The L shape is 50×30 plus 20×40, which is 1500 + 800 = 2300 square pixels, spanning y 30
        // to 100.
        shape.Union(new Rectangle(20, 60, 20, 40));
        Call(editor, "SetSelection", shape);
        Call(editor, "InvertSelection");
        using var identity = new System.Drawing.Drawing2D.Matrix();
        // Sums the rectangles of the region's scans, so overlapping parts would count twice;
        // inverted areas are checked against a 1200×800 page.
        float Area(Region region) => region.GetRegionScans(identity).Sum(scan => scan.Width * scan.Height);
        Assert.Equal(1200 * 800 - 2300, Area(Selection(editor)!));
        // Neither arm of the L may remain anywhere in the inverted selection.
        Assert.False(Selection(editor)!.IsVisible(new Rectangle(20, 30, 50, 30)) || Selection(editor)!.IsVisible(new Rectangle(20, 60, 20, 40)));
        Call(editor, "InvertSelection");
        Assert.Equal(2300, Area(Selection(editor)!));
        // The second invert must give back the exact outline, with bounds 50 wide and 70 tall.
        Assert.Equal(new RectangleF(20, 30, 50, 70), Bounds(Selection(editor)!));
        // The Wand on a one-pixel checker gives a selection of 120 × 200 = 24,000 scans.
        var checker = Filled("Checker", new Rectangle(0, 0, 240, 200), Color.White);
        // Each row starts at x = y % 2, so (0,0) is black and each row holds 120 black pixels;
        // over 200 rows that is 24,000 isolated pixels.
        for (int y = 0; y < 200; y++) for (int x = y % 2; x < 240; x += 2) checker.Pixels.SetPixel(x, y, Color.Black);
        Stack(editor, checker);
        // Wand is called on the session's Surface object at the black corner pixel, and the result
        // replaces the selection.
        Call(Get<object>(Session(editor), "Surface"), "Wand", 0, 0);
        Call(editor, "InvertSelection");
        Assert.Equal(1200 * 800 - 24000, Area(Selection(editor)!));
        Call(editor, "InvertSelection");
        Assert.Equal(24000, Area(Selection(editor)!));
        // Double inversion of the checker also keeps the outer bounds of the picked pixels.
        Assert.Equal(new RectangleF(0, 0, 240, 200), Bounds(Selection(editor)!));
    }

    [Fact]
    public void ToolKeyPicksItsToolWithoutOpeningTheMenuOfItsLetter()
    {
        using var editor = Open();
        // The form is shown so that key handling and menu dropdowns act as they do on screen.
        editor.Show();
        Call(editor, "OnKeyDown", new KeyEventArgs(Keys.T));
        // The same letter is then fed in as a raw window message carrying 't', through
        // PreProcessMessage, where menu mnemonics are processed.
        var message = Message.Create(editor.Handle, 0x102, (IntPtr)'t', IntPtr.Zero);
        editor.PreProcessMessage(ref message);
        var filters = Get<MenuStrip>(editor, "menu").Items.Cast<ToolStripMenuItem>().Single(item => item.Text == "Fil&ters");
        // The Text tool must be picked, and the Filters menu, whose caption has &t as its
        // mnemonic, must stay closed.
        Assert.Equal(("Text", false), (Get<string>(editor, "tool"), filters.DropDown.Visible));
    }

    [Fact]
    public void LayerListRowFollowsMaskToggleAndRasterize()
    {
        using var editor = Open();
        // An 8×8 mask is set from the start, so the row text includes a mask state before any
        // toggle.
        var shape = new Layer("Box", new Bitmap(1, 1), new Rectangle(0, 0, 8, 8)) { Kind = "Rectangle", Mask = new Bitmap(8, 8) };
        shape.Redraw();
        Stack(editor, shape);
        Call(editor, "RefreshUI");
        // The row is fetched once, so the asserts below show the same ListViewItem is updated in
        // place, not replaced.
        var row = Get<ListView>(editor, "layers").Items[0];
        Call(editor, "ToggleLayerMaskEnabled");
        Assert.Equal("Rectangle + mask off", row.SubItems[1].Text);
        Call(editor, "RasterizeLayer");
        Assert.Equal("Bitmap + mask off", row.SubItems[1].Text);
    }

    [Fact]
    public void ToggleMaskAddsARevealingMaskThenSwitchesPainting()
    {
        using var editor = Open();
        var layer = Stack(editor, Filled("Paint", new Rectangle(0, 0, 4, 3), Color.Red)).Active;
        int undo = Undo(editor);
        Call(editor, "ToggleMask");
        // The added mask matches the layer's 4×3 size and is white at its far corner, so the whole
        // layer stays visible.
        Assert.Equal(Color.White.ToArgb(), layer.Mask!.GetPixel(3, 2).ToArgb());
        Assert.True(Get<bool>(Session(editor), "EditMask"));
        // The second toggle only switches painting back to the pixels; the count check below shows
        // just one checkpoint for both toggles.
        Call(editor, "ToggleMask");
        Assert.False(Get<bool>(Session(editor), "EditMask"));
        Assert.Equal(undo + 1, Undo(editor));
    }

    [Fact]
    public void MaskDensityAndFeatherDialogsSetTheLayerMask()
    {
        using var editor = Open();
        var layer = Stack(editor, Filled("Masked", new Rectangle(0, 0, 4, 4), Color.Red)).Active;
        layer.Mask = new Bitmap(4, 4);
        int undo = Undo(editor);
        // The last argument selects which dialog opens; 50% density is stored as 50 × 255 / 100 =
        // 127.5, rounded to 128.
        Answer(fields => Numbers(fields)[0].Value = 50, () => Call(editor, "ChooseMaskDensity", false, false));
        Answer(fields => Numbers(fields)[0].Value = 3, () => Call(editor, "ChooseMaskDensity", false, true));
        Assert.Equal(128, Doc(editor).Active.MaskDensity);
        Assert.Equal(3, Doc(editor).Active.FeatherRadius);
        // Each confirmed dialog adds its own checkpoint.
        Assert.Equal(undo + 2, Undo(editor));
    }

    [Fact]
    public void LayerPropertiesEditAShapeInOneCheckpoint()
    {
        using var editor = Open();
        var shape = new Layer("Box", new Bitmap(1, 1), new Rectangle(2, 2, 20, 10)) { Kind = "Rectangle" };
        shape.Redraw();
        Stack(editor, shape);
        int undo = Undo(editor);
        Answer(fields =>
        {
            fields.OfType<TextBox>().First().Text = "Frame";
            var numbers = Numbers(fields);
            // The first three number boxes are opacity in percent (40 becomes .4f), stroke width
            // and corner radius, as the assertion below confirms.
            numbers[0].Value = 40; numbers[1].Value = 2; numbers[2].Value = 3;
            var blend = fields.OfType<ComboBox>().First();
            // The blend combo lists BlendModes.Options in order, so the option's index is its
            // position in that array.
            blend.SelectedIndex = Array.FindIndex(BlendModes.Options, option => option.Key == "multiply");
        }, () => Call(editor, "EditLayer"));
        Assert.Equal(("Frame", .4f, "multiply", 2, 3), (shape.Name, shape.Opacity, shape.BlendMode, shape.StrokeWidth, shape.CornerRadius));
        Assert.Equal(undo + 1, Undo(editor));
    }

    [Fact]
    public void LayerPropertiesReplaceAPolygonOutline()
    {
        using var editor = Open();
        var polygon = new Layer("Triangle", new Bitmap(1, 1), new Rectangle(0, 0, 10, 10)) { Kind = "Polygon", Vertices = [new(0, 0), new(10000, 0), new(5000, 10000)] };
        Stack(editor, polygon);
        // Outline points are typed as percentages of the layer box; a line with four numbers gives
        // a vertex and then a curve handle.
        Answer(fields => fields.OfType<TextBox>().Single(box => box.Multiline).Text = "0, 0\r\n100, 0\r\n0, 100, 50, 50",
            () => Call(editor, "EditLayer"));
        // Percent values are stored in units of 10,000, so 100 becomes 10000 and the handle 50,50
        // becomes 5000,5000 on the third vertex only.
        Assert.Equal([new Point(0, 0), new Point(10000, 0), new Point(0, 10000)], polygon.Vertices);
        Assert.Equal([null, null, new Point(5000, 5000)], polygon.CurveHandles);
    }

    [Fact]
    public void NewTextLayerDialogSetsTextFieldsWithoutCheckpoint()
    {
        using var editor = Open();
        // The layer is never added to the document, so the dialog edits a detached layer.
        var text = new Layer("Text", new Bitmap(1, 1), new Rectangle(0, 0, 80, 30)) { Kind = "Text" };
        int undo = Undo(editor);
        bool applied = false;
        Answer(fields =>
        {
            fields.OfType<TextBox>().Single(box => box.Multiline).Lines = ["Hi", "there"];
            var combos = fields.OfType<ComboBox>().ToArray();
            // The asserts show combos[1] index 1 turns right-to-left text on and combos[2] index 2
            // becomes TextAlignment 2.
            combos[1].SelectedIndex = 1; combos[2].SelectedIndex = 2;
            fields.OfType<CheckBox>().Single(box => box.Text == "Bold").Checked = true;
        }, () => applied = (bool)Call(editor, "LayerDialog", text, true)!);
        Assert.True(applied);
        // Lines are joined with a bare newline, not the TextBox's CR LF.
        Assert.Equal(("Hi\nthere", true, 2, true), (text.Caption, text.RightToLeftText, text.TextAlignment, text.Bold));
        // With the new-layer flag set the dialog takes no checkpoint, and the detached layer is
        // disposed here since no document owns it.
        Assert.Equal(undo, Undo(editor));
        text.Dispose();
    }

    [Fact]
    public void GroupWithLayerBelowGroupsAnUngroupedPair()
    {
        using var editor = Open();
        var doc = Stack(editor, Filled("Below", new Rectangle(0, 0, 2, 2), Color.Red), Filled("Above", new Rectangle(0, 0, 2, 2), Color.Blue));
        int undo = Undo(editor);
        // A null name gives the default group name "Group".
        Call(editor, "GroupWithLayerBelow", (string?)null);
        Assert.All(doc.Layers, layer => Assert.Equal(["Group"], layer.GroupPath!));
        Assert.Equal(doc.Layers[0].GroupIds!, doc.Layers[1].GroupIds!);
        // The upper layer stays selected and the grouping is one checkpoint.
        Assert.Equal((1, undo + 1), (doc.Selected, Undo(editor)));
    }

    [Fact]
    public void RenameGroupDialogRenamesTheChosenLevel()
    {
        using var editor = Open();
        string outer = Id(), inner = Id();
        var doc = Stack(editor, Grouped("A", ["Outer", "Inner"], [outer, inner]), Grouped("B", ["Outer", "Inner"], [outer, inner]));
        Answer(fields =>
        {
            // Index 0 picks the outermost level of the selected layer's path.
            fields.OfType<ComboBox>().Single().SelectedIndex = 0;
            // Surrounding spaces are trimmed, so the outer level is renamed "Top".
            fields.OfType<TextBox>().Single().Text = "  Top  ";
        }, () => Call(editor, "ChooseRenameGroup"));
        Assert.All(doc.Layers, layer => Assert.Equal(["Top", "Inner"], layer.GroupPath!));
        // Renaming changes only names; the group ids, which keep layers together, stay the same.
        Assert.All(doc.Layers, layer => Assert.Equal([outer, inner], layer.GroupIds!));
    }

    [Fact]
    public void ChooseDuplicateGroupCopiesAOneLevelGroupWithoutAsking()
    {
        using var editor = Open();
        string id = Id();
        var doc = Stack(editor, Grouped("A", ["G"], [id]), Grouped("B", ["G"], [id]));
        Call(editor, "ChooseDuplicateGroup");
        // A one-level group is copied without a dialog, and the copies, named with " copy", are
        // placed above the originals.
        Assert.Equal(["G", "G", "G copy", "G copy"], doc.Layers.Select(layer => layer.GroupPath![0]));
    }

    [Fact]
    public void ChooseMoveGroupMovesTheGroupPastItsNeighbour()
    {
        using var editor = Open();
        string id = Id();
        var loose = Filled("Loose", new Rectangle(0, 0, 2, 2), Color.Blue);
        var doc = Stack(editor, loose, Grouped("A", ["G"], [id]), Grouped("B", ["G"], [id]));
        // The group at indices 1 and 2 moves down past the loose layer, which ends on top at index
        // 2.
        Call(editor, "ChooseMoveGroup", -1);
        Assert.Same(loose, doc.Layers[2]);
        // The selected layer B moves from 2 to 1 with its group, and the selection follows it.
        Assert.Equal(1, doc.Selected);
    }

    [Fact]
    public void GroupOpacityDialogSetsPassThroughOpacity()
    {
        using var editor = Open();
        string id = Id();
        var doc = Stack(editor, Grouped("A", ["G"], [id]), Grouped("B", ["G"], [id]));
        Answer(fields => Numbers(fields)[0].Value = 25, () => Call(editor, "ChooseGroupOpacity"));
        // 25% is stored as .25f, one value for each group level of every member.
        Assert.All(doc.Layers, layer => Assert.Equal([.25f], layer.PassThroughGroupOpacity!));
    }

    /// <summary>
    /// The built-in PSD check sets an isolated group's opacity to 0, a nested Pass Through group's
    /// to 25% and back to 100%. Outer is an isolated group at opacity 128, Multiply in the first case.
    /// </summary>
    [Theory]
    [InlineData("layers-groupblend.psd", "mul ")]
    [InlineData("layers-isolated.psd", "norm")]
    public void VerifyPsdCommandsPassesForIsolatedGroups(string name, string outerBlend)
    {
        // A fresh temporary folder holds the file and is deleted with its contents in finally,
        // even if verification throws.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // The four-character blend keys follow the PSD format's own keys; Base is opaque and
            // Accent has half alpha with multiply blending.
            string path = new PsdFile(12, 10)
                .Add("Base", new Rectangle(0, 0, 12, 10), Color.FromArgb(32, 64, 192), alpha: false)
                .Open("Outer", blend: outerBlend, opacity: 128)
                    .Open("Inner")
                        .Add("Accent", new Rectangle(5, 2, 4, 3), Color.FromArgb(128, 236, 0, 0), blend: "mul ")
                    .Close()
                .Close()
                .Save(Path.Combine(folder, name));
            using var editor = Open();
            // The test passes when VerifyPsdCommands returns without throwing.
            editor.VerifyPsdCommands(path);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void GroupMembersWithoutDepthUsesTheInnermostGroup()
    {
        using var editor = Open();
        string outer = Id(), inner = Id();
        var first = Grouped("A", ["O", "I"], [outer, inner]);
        var second = Grouped("B", ["O", "I"], [outer, inner]);
        // Layer C is only in the outer group, so the innermost group of A holds A and B alone.
        Stack(editor, first, second, Grouped("C", ["O"], [outer]));
        // GroupMembers is called with the session and a layer and no depth argument.
        Assert.Equal([first, second], (Layer[])Call(editor, "GroupMembers", Session(editor), first)!);
    }

    [Fact]
    public void InvertColorsMenuEntryInvertsTheActiveLayer()
    {
        using var editor = Open();
        var layer = Stack(editor, Filled("Tone", new Rectangle(0, 0, 2, 2), Color.FromArgb(10, 20, 30))).Active;
        var filters = Get<MenuStrip>(editor, "menu").Items.Cast<ToolStripMenuItem>().Single(item => item.Text == "Fil&ters");
        // The menu entry is found by its text and clicked, so the test runs the same handler as
        // the user does.
        filters.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "Invert colors").PerformClick();
        // Each channel becomes 255 minus its value: 10, 20, 30 turn into 245, 235, 225.
        Assert.Equal(Color.FromArgb(245, 235, 225).ToArgb(), layer.Pixels.GetPixel(1, 1).ToArgb());
    }

    [Fact]
    public void BrightnessContrastDialogAdjustsPixels()
    {
        using var editor = Open();
        var layer = Stack(editor, Filled("Tone", new Rectangle(0, 0, 2, 2), Color.FromArgb(100, 150, 200))).Active;
        // Brightness 20 and contrast 50: red 100 gives (100+20-128)×1.5+128 = 116; blue 200 gives
        // 266, clamped to 255.
        Answer(fields => { Numbers(fields)[0].Value = 20; Numbers(fields)[1].Value = 50; }, () => Call(editor, "Brightness"));
        // (value + 20 − 128) × 150% + 128, clamped.
        Assert.Equal(Color.FromArgb(116, 191, 255).ToArgb(), layer.Pixels.GetPixel(0, 0).ToArgb());
    }

    [Fact]
    public void HueSaturationDialogTurnsRedToGreenAndDesaturates()
    {
        using var editor = Open();
        var layer = Stack(editor, Filled("Hue", new Rectangle(0, 0, 2, 2), Color.Red)).Active;
        // A 120 degree hue shift turns pure red into pure green.
        Answer(fields => Numbers(fields)[0].Value = 120, () => Call(editor, "HueSaturation"));
        Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), layer.Pixels.GetPixel(0, 0).ToArgb());
        // Saturation -100 on green gives lightness (255+0)/2 = 127.5, rounded to 128 on all three
        // channels.
        Answer(fields => Numbers(fields)[1].Value = -100, () => Call(editor, "HueSaturation"));
        Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), layer.Pixels.GetPixel(0, 0).ToArgb());
    }

    [Fact]
    public void LiveAdjustmentsStoreValuesWithoutTouchingPixels()
    {
        using var editor = Open();
        var layer = Stack(editor, Filled("Live", new Rectangle(0, 0, 2, 2), Color.Blue)).Active;
        // The pixels are read before the dialog so that the compare below proves live values leave
        // the bitmap alone.
        var pixels = Raster.Read(layer.Pixels);
        int undo = Undo(editor);
        Answer(fields =>
        {
            Numbers(fields)[0].Value = 24; Numbers(fields)[1].Value = -10;
            fields.OfType<CheckBox>().Single().Checked = true;
        }, () => Call(editor, "LiveAdjustments"));
        Assert.Equal((24, -10, true), (layer.Brightness, layer.Contrast, layer.Monochrome));
        Assert.Equal(pixels, Raster.Read(layer.Pixels));
        Assert.Equal(undo + 1, Undo(editor));
    }

    [Fact]
    public void SoftenSpreadsABrightPixelAndSharpenKeepsFlatAreas()
    {
        using var editor = Open();
        var layer = Stack(editor, Filled("Dot", new Rectangle(0, 0, 3, 3), Color.Black)).Active;
        layer.Pixels.SetPixel(1, 1, Color.White);
        // False picks softening and true picks sharpening.
        Call(editor, "Convolve", false);
        // The centre keeps 4/16 of white, an edge neighbour 2/16 and a corner 1/16.
        Assert.Equal([63, 31, 15], new[] { (1, 1), (1, 0), (0, 0) }.Select(p => (int)Doc(editor).Active.Pixels.GetPixel(p.Item1, p.Item2).R));
        var flat = Stack(editor, Filled("Flat", new Rectangle(0, 0, 3, 3), Color.FromArgb(90, 60, 30))).Active;
        Call(editor, "Convolve", true);
        // On a flat colour the sharpen weights cancel, so even an edge pixel keeps its value.
        Assert.Equal(Color.FromArgb(90, 60, 30).ToArgb(), flat.Pixels.GetPixel(0, 1).ToArgb());
    }

    [Fact]
    public void PolygonToolStoresVerticesInUnitsAndCoversTheClickedArea()
    {
        using var editor = Open();
        var surface = Get<object>(Session(editor), "Surface");
        // Three clicks place the vertices in canvas coordinates before the polygon is finished.
        foreach (var point in new[] { new PointF(5, 5), new PointF(30, 5), new PointF(5, 25) }) Call(surface, "PlacePolygonVertex", point);
        Call(surface, "FinishPolygon", false);
        var polygon = Doc(editor).Active;
        // The layer spans x 5..30 and y 5..25, 26 × 21 pixels: offset 25 becomes 25·10000/26.
        Assert.Equal(new Rectangle(5, 5, 26, 21), polygon.Bounds);
        // Likewise the y offset 20 over a height of 21 gives 20·10000/21 = 9523, truncated.
        Assert.Equal([new Point(0, 0), new Point(9615, 0), new Point(0, 9523)], polygon.Vertices);
        using var flat = Doc(editor).Flatten();
        // Both checked points lie inside the triangle, so the flattened page is opaque there.
        Assert.Equal(255, flat.GetPixel(12, 12).A);
        Assert.Equal(255, flat.GetPixel(20, 8).A);
    }

    [Fact]
    public void CommandsWithNothingToChangeTakeNoCheckpoint()
    {
        using var editor = Open();
        var shape = new Layer("Shape", new Bitmap(1, 1), new Rectangle(0, 0, 4, 4)) { Kind = "Ellipse" };
        shape.Redraw();
        var doc = Stack(editor, Filled("Bottom", new Rectangle(0, 0, 4, 4), Color.Red), shape);
        int undo = Undo(editor);
        // Each call below finds nothing to change: reordering the top layer, sharpening and mask
        // commands on a shape with no mask, rasterizing a bitmap, filtering a locked layer and
        // toggling a mask on it.
        Call(editor, "Reorder", 1);
        Call(editor, "Convolve", true);
        Call(editor, "ApplyLayerMask");
        Call(editor, "InvertLayerMask");
        doc.Selected = 0;
        Call(editor, "RasterizeLayer");
        doc.Active.Locked = true;
        Call(editor, "Filter", new Func<int, int, int, int, int, (int, int, int, int)>((r, g, b, a, _) => (0, 0, 0, a)));
        Call(editor, "ToggleMask");
        Assert.Equal(undo, Undo(editor));
        // The locked layer's red pixels survive the filter that would make them black.
        Assert.Equal(Color.Red.ToArgb(), doc.Active.Pixels.GetPixel(0, 0).ToArgb());
        Assert.Same(shape, doc.Layers[1]);
    }

    [Fact]
    public void RemovingTheLastLayerLeavesAnEmptyStack()
    {
        using var editor = Open();
        var doc = Stack(editor, Filled("Only", new Rectangle(0, 0, 2, 2), Color.Red));
        // The first removal empties the stack; the count is read after it so only the second
        // removal is measured.
        Call(editor, "RemoveLayer");
        int undo = Undo(editor);
        Call(editor, "RemoveLayer");
        // Removing from an empty stack leaves Selected at -1 and takes no checkpoint.
        Assert.Equal((0, -1, undo), (doc.Layers.Count, doc.Selected, Undo(editor)));
    }

    [Fact]
    public void GroupCommandsRefuseBadNamesMixedParentsAndDeepNesting()
    {
        using var editor = Open();
        string id = Id();
        var doc = Stack(editor, Filled("Loose", new Rectangle(0, 0, 2, 2), Color.Red), Grouped("A", ["G"], [id]));
        int undo = Undo(editor);
        // Blank names and names of 256 characters throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Call(editor, "RenameGroup", 1, "   "));
        Assert.Throws<InvalidOperationException>(() => Call(editor, "RenameGroup", 1, new string('x', 256)));
        // The layers below and above have different parents, so the call does nothing and throws
        // nothing, and the active layer keeps its group.
        Call(editor, "GroupWithLayerBelow", "Pair");
        Assert.Equal(["G"], doc.Active.GroupPath!);
        var deep = Enumerable.Range(0, 64).Select(i => "L" + i).ToArray();
        var ids = deep.Select(_ => Id()).ToArray();
        // Both layers share one 64-level path, and adding a further level is refused.
        Stack(editor, Grouped("Deep 1", deep, ids), Grouped("Deep 2", deep, ids));
        Assert.Throws<InvalidOperationException>(() => Call(editor, "GroupWithLayerBelow", "Too deep"));
        Assert.Equal(undo, Undo(editor));
    }

    [Fact]
    public void OpacityRangeDialogRefusesMinimumAboveMaximum()
    {
        using var editor = Open();
        var kept = new Region(new Rectangle(1, 1, 2, 2));
        Call(editor, "SetSelection", kept);
        // The exception comes out of the command through Answer, after the dialog is confirmed
        // with a minimum of 200 and a maximum of 100.
        Assert.Throws<InvalidOperationException>(() => Answer(fields => { Numbers(fields)[0].Value = 200; Numbers(fields)[1].Value = 100; },
            () => Call(editor, "ChooseOpacityRange", false, false)));
        // The old Region object is still the selection, so nothing replaced it before the refusal.
        Assert.Same(kept, Selection(editor));
    }

    [Fact]
    public void FilterAndMaskFromSelectionMapTheSelectionIntoOffsetLayerPixels()
    {
        using var editor = Open();
        var layer = Stack(editor, Filled("Offset", new Rectangle(10, 10, 4, 4), Color.Red)).Active;
        Call(editor, "SetSelection", new Region(new Rectangle(10, 10, 2, 4)));
        // The selection's canvas x 10 to 11 falls on layer x 0 to 1 because the layer starts at
        // 10; only those pixels turn from red to cyan.
        Call(editor, "Filter", new Func<int, int, int, int, int, (int, int, int, int)>(Editor.AdjustInvertPixel));
        Assert.Equal([Color.Cyan.ToArgb(), Color.Cyan.ToArgb(), Color.Red.ToArgb(), Color.Red.ToArgb()],
            Enumerable.Range(0, 4).Select(x => layer.Pixels.GetPixel(x, 3).ToArgb()));
        // The mask takes the same offset: white over the selected columns and black elsewhere.
        Call(editor, "SelectionMask");
        Assert.Equal([255, 255, 0, 0], Enumerable.Range(0, 4).Select(x => (int)layer.Mask!.GetPixel(x, 0).R));
    }
}
