/*
 * Drives Fireworks PNG recovery through a real Editor, reaching its private members by reflection,
 * on PNG bytes built by FireworksFile: Pages holds seven pages and the four-state symbol, Frames
 * one page with four frame settings. Most tests open a PNG by path, call recovery methods by name,
 * then either assert on the current Picture and the project's members or save a browser project
 * that a second, fresh editor checks through a Verify method. Each test instance owns a temporary
 * folder that Dispose deletes. Tests that open a window let a WinForms timer find it by title and
 * work its controls while the call runs.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;
using static DirtyRaster.Tests.FireworksFile;

namespace DirtyRaster.Tests;

/// <summary>
/// Fireworks source recovery, pages and previews through the editor as Program.Main creates it, on
/// PNG files that FireworksFile writes.
/// </summary>
public sealed class FireworksTests : IDisposable
{
    /// <summary>
    /// Instance, static, public and non-public together, so Call and Get reach private editor
    /// members as well as public ones.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    Editor? started;
    /// <summary>
    /// The editor is built on first use, so a test that never touches it, such as the chunk test,
    /// creates no control, and Dispose skips it.
    /// </summary>
    Editor editor => started ??= Started();
    /// <summary>
    /// A GUID in the folder name keeps each test instance's files apart; Dispose deletes the folder
    /// recursively.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "dirty-raster-fireworks-" + Guid.NewGuid().ToString("N"));

    public FireworksTests() => Directory.CreateDirectory(folder);
    public void Dispose() { started?.Dispose(); Directory.Delete(folder, true); }

    /// <summary>
    /// Builds an editor and creates its control; tests use a second one made here so a saved
    /// project is checked by an editor that holds none of the first one's state.
    /// </summary>
    static Editor Started() { var editor = new Editor(null); editor.CreateControl(); return editor; }
    object? Call(string name, params object?[] args)
    {
        // Single needs exactly one method with this name and argument count, so an overload with
        // the same count fails the lookup. Invoke wraps thrown exceptions in
        // TargetInvocationException; the catch rethrows the inner one with its stack, which lets
        // Assert.Throws see InvalidDataException or InvalidOperationException directly.
        try { return typeof(Editor).GetMethods(All).Single(method => method.Name == name && method.GetParameters().Length == args.Length).Invoke(editor, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException!).Throw(); throw; }
    }
    /// <summary>
    /// A field of that name wins; otherwise the property is read, and a name that is neither
    /// throws.
    /// </summary>
    static object? Get(object target, string name) => target.GetType().GetField(name, All) is { } field ? field.GetValue(target) : target.GetType().GetProperty(name, All)!.GetValue(target);
    /// <summary>
    /// Doc is the picture of the editor's current member, Members the project's member list and
    /// Docs their pictures in member order, the order that Select and Project(active) index.
    /// </summary>
    Picture Doc => (Picture)Get(Get(editor, "Current")!, "Doc")!;
    IList Members => (IList)Get(Get(Get(editor, "Current")!, "Project")!, "Members")!;
    Picture[] Docs => [.. Members.Cast<object>().Select(member => (Picture)Get(member, "Doc")!)];
    /// <summary>
    /// Switching the selected tab is how the tests pick a member before calls that act on the
    /// current page.
    /// </summary>
    void Select(int member) => ((TabControl)Get(editor, "tabs")!).SelectedTab = (TabPage)Get(Members[member]!, "Page")!;
    string Write(string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }
    /// <summary>
    /// Returns the path so a Verify method can reread the same PNG the project came from.
    /// </summary>
    string Open(byte[] png) { var path = Write("source.png", png); Call("OpenPath", path, false); return path; }
    /// <summary>Saves the open project the way the browser editor stores one, with the given page active.</summary>
    string Project(int active) => Write("browser.draster", Editor.PackPages(Docs, active));
    /// <summary>
    /// frame picks which frame's items the read gathers and index which page comes back; index 2 is
    /// "Inner". A positional second argument goes to symbolFrame, not frame.
    /// </summary>
    static FireworksPage Read(byte[] source, int? symbolFrame = null, int frame = 0, int index = 0) => FireworksPng.ReadNames(source, symbolFrame, frame).Pages[index];

    /// <summary>
    /// A 60 x 16 text block at x, y with the default font, size and ink.
    /// </summary>
    static Text Caption(string name, string caption, int x, int y) => new(name, caption, new(x, y, 60, 16));

    /// <summary>
    /// Seven pages: "a" with nine text blocks, "Named" with two layer names, "Inner" with groups,
    /// a hidden layer set and outlines of every kind, four small ones; plus the four-state
    /// symbol "Button_03".
    /// </summary>
    static readonly byte[] Pages = Png([
        new("a", 820, 924, [new("Text", [[new Text("bar-text", "Header or Footer", new(108, 208, 97, 16)),
            .. Enumerable.Range(1, 8).Select(i => Caption($"t{i}", $"Line {i}", 100, 300 + 30 * i))]])]),
        new("Named", 40, 30, [new("Back", [[]]), new("Front", [[]])]),
        new("Inner", 200, 120, [new("Shapes", [[
            new Group("Outer", true, new Group("Nested", true, Caption("nested", "DETAILS", 10, 10),
                new Shape("edge", [Box(10, 40, 99, 28)], Stroke: 0xFF000000))),
            new Shape("ring", [Box(100, 10, 80, 40), Box(120, 20, 40, 20)], Fill: 0xFF3366CC),
            new Shape("line", [[new(10, 100), new(60, 100)]], Open: true, Stroke: 0xFF000000),
            new Shape("ramp", [Box(120, 70, 40, 30)], Gradient: [(0, 0xFFFFCC00), (1, 0xFFFF9900)], Handles: [140, 70, 140, 100], Locked: true),
            new Shape("curve", [[new(20, 60, OutX: 30, OutY: 50), new(50, 60, InX: 45, InY: 75), new(35, 80)]], Fill: 0xFF00FF00),
            new LayerSet("Hidden set", false, Caption("hidden", "Gone", 130, 100))]])]),
        .. Enumerable.Range(3, 4).Select(i => new Page($"p{i}", 20, 10, [new("Layer", [[]])]))],
        [new("Button_03", 4, [new("States", [
            [new Shape("back", [Box(0, 0, 101, 32)], Stroke: 0xFF000000)],
            [new Shape("back", [Box(0, 0, 101, 32)], Fill: 0xFF808080)],
            [new Shape("back", [Box(0, 0, 101, 32)], Fill: 0xFF2060C0), new Shape("edge", [Box(1, 2, 98, 28)], Stroke: 0xFFFFFFFF),
                new Text("label", "Button", new(20, 8, 60, 16), Ink: 0xFFFFFFFF)],
            [new Shape("back", [Box(0, 0, 101, 32)], Fill: 0xFF000000)]])])]);

    /// <summary>One page "Page 1" with four frames: an empty one, a hidden one and two named ones.</summary>
    static readonly byte[] Frames = Png([new("Page 1", 60, 20, [new("Menu", [[], [Caption("home", "Home", 2, 2)],
            [Caption("item", "item 1", 2, 2)], [Caption("item", "item 1", 2, 2), Caption("item2", "item 2", 2, 2)]])], 4,
        [new(0, true, "Symbol"), new(370, false), new(70, true, "Tab 2"), new(130, true, "Tab 3")], 2)]);

    [Fact]
    public void SourceChunksAreAcceptedAndTruncatedFilesRefused()
    {
        Assert.True(FireworksPng.IsEditable(Pages));
        var (groups, layers, pages) = FireworksPng.ReadNames(Pages);
        // Pages come back in source order with their declared names.
        Assert.Equal(["a", "Named", "Inner", "p3", "p4", "p5", "p6"], pages.Select(page => page.Name));
        Assert.Equal(pages.Select(page => page.Name), groups);
        // The symbol's layer "States" comes first because the MKBv record precedes the pages, and
        // "Layer", used by all four small pages, is listed once.
        Assert.Equal(["States", "Text", "Back", "Front", "Shapes", "Layer"], layers);
        Assert.Equal(new Size(820, 924), new Size(pages[0].Width, pages[0].Height));
        // Dropping the last 20 bytes cuts off the 12-byte IEND chunk and the tail of the chunk
        // before it; such a file must be refused.
        Assert.False(FireworksPng.IsEditable(Pages.AsSpan(0, Pages.Length - 20)));
    }

    [Fact]
    public void OpenedFireworksPngKeepsItsSourceThroughSaveAndReopen()
    {
        Open(Pages);
        Assert.Equal("Fireworks preview", Assert.Single(Doc.Layers).Name);
        var path = Path.Combine(folder, "saved.draster");
        // Sets the project's Path field directly so Save(false) writes to saved.draster.
        Get(Get(editor, "Current")!, "Project")!.GetType().GetField("Path")!.SetValue(Get(Get(editor, "Current")!, "Project"), path);
        Assert.True((bool)Call("Save", false)!);
        Call("OpenPath", path, false);
        // The reopened project must hold the original PNG bytes exactly, not a re-encoding.
        Assert.Equal(Pages, Doc.FireworksSource);
        Assert.Equal("Fireworks preview", Assert.Single(Doc.Layers).Name);
    }

    [Fact]
    public void RecoveredTextSurvivesTheBrowserProject()
    {
        var png = Open(Pages);
        // Adds page "a" as a recovered text page; the next line edits it as the current member,
        // and Project(1) saves it as the active one.
        Call("AddFireworksTextPage", Read(Pages));
        Doc.Layers.Single(layer => layer.Name == "bar-text").Caption = "Edited after recovery";
        using var check = Started();
        check.VerifyFireworksText(png, Project(1));
    }

    [Fact]
    public void RecoveredOpenLineSurvivesTheBrowserProject()
    {
        // A filled box and a two-knot open line three pixels long, the line needing its open flag
        // kept through the project.
        byte[] source = Png([new("Global Assets and Styles", 320, 300, [new("Layer", [[
            new Shape("solid", [Box(0, 145, 320, 130)], Fill: 0xFF000000),
            new Shape("line", [[new(92, 219), new(95, 219)]], Open: true, Stroke: 0xFF000000)]])])]);
        var png = Open(source);
        Call("AddFireworksOutlinePage", Read(source));
        // An edit made after recovery, which the check editor must find in the saved project.
        Doc.Layers.Single(layer => layer.Name == "line").Vertices![1] = new(500, 0);
        using var check = Started();
        check.VerifyFireworksOpenOutlines(png, Project(1));
    }

    [Fact]
    public void RecoveredObjectsKeepOrderGroupsShapesAndVisibility()
    {
        Open(Pages);
        Call("AddFireworksObjectPage", Read(Pages, index: 2));
        Assert.Equal(["Inner - objects", 200, 120], new object[] { Doc.Title, Doc.Width, Doc.Height });
        // Items come in source order with groups flattened: the text and outline inside
        // Outer/Nested first, the layer set's text last.
        Assert.Equal(["nested", "edge", "ring", "line", "ramp", "curve", "hidden"], Doc.Layers.Select(layer => layer.Name));
        var (text, edge, ring, line, ramp, curve, hidden) = (Doc.Layers[0], Doc.Layers[1], Doc.Layers[2], Doc.Layers[3], Doc.Layers[4], Doc.Layers[5], Doc.Layers[6]);
        Assert.Equal(("Text", "DETAILS", "Arial", 12f), (text.Kind, text.Caption, text.Family, text.FontSize));
        Assert.Equal(["Outer", "Nested"], text.GroupPath);
        Assert.Equal(text.GroupIds, edge.GroupIds);
        // The ring's second path becomes an extra contour that cuts a hole: local (40, 20) is page
        // (140, 30), inside the inner box 120..160 x 20..40, so clear, while (5, 5) is page (105,
        // 15) in the outer band, so painted.
        Assert.True(ring.FillEnabled && ring.ExtraContours?.Length == 1 && ring.Pixels.GetPixel(40, 20).A == 0 && ring.Pixels.GetPixel(5, 5).A > 0);
        Assert.True(line is { OpenPath: true, FillEnabled: false, Vertices.Length: 2 });
        Assert.True(ramp is { FillEnabled: true, Locked: true, Gradient.Stops.Length: 2 });
        // The first knot's out handle and the second knot's in handle both bend edge 0, so each
        // handle list holds a value at index 0.
        Assert.True(curve.CurveHandles?[0] != null && curve.SecondCurveHandles?[0] != null);
        Assert.Equal(["Hidden set"], hidden.GroupPath);
        // Only the layer from the hidden layer set is hidden; the other six stay visible.
        Assert.Equal([false, true], new[] { hidden.Visible, Doc.Layers.Take(6).All(layer => layer.Visible) });
        // The opened PNG member keeps the source bytes; the recovered page carries none.
        Assert.Equal([Pages, null], Docs.Select(page => page.FireworksSource));
    }

    [Fact]
    public void PageFrameRecoveryKeepsTheDelayAndTheStateNameOnRequest()
    {
        editor.VerifyDirectFireworksFrameDelay(Write("frames.png", Frames));
        Select(0);
        // Frame index 2 is the third setting, 70 ms named "Tab 2"; it was written as 7 hundredths,
        // so 70 ms is read back, and true adds the state name to the title.
        Call("RecoverFireworksPageFrame", Doc.FireworksSource, 0, 2, true);
        Assert.Equal(("Page 1 - frame 3 - Tab 2", 70), (Doc.Title, Doc.FrameDelayMs));
    }

    [Fact]
    public void FrameRangeRecoveryAddsVisibleFramesWithHoldsAndStateNames()
    {
        var png = Open(Frames);
        var frames = Enumerable.Range(0, 4).Select(frame => Read(Frames, frame: frame)).ToArray();
        Call("AddFireworksRecoveryFrames", frames, FireworksFrameRange(frames), true, new[] { 70, 370, 70, 137 });
        using var check = Started();
        check.VerifyFireworksRecoveryRange(png, Project(1));
    }

    /// <summary>
    /// Frame 0 has an empty cell, so its text flag is false; frames 1 to 3 hold captions.
    /// </summary>
    static int[] FireworksFrameRange(FireworksPage[] frames) =>
        Editor.FireworksRangeRecoveryIndices(2, 4, frames[0].FrameSettings, [.. frames.Select(frame => frame.Text.Length > 0)]);

    [Fact]
    public void SymbolFramesRecoverAndAlignForPlayback()
    {
        var png = Open(Pages);
        Call("RecoverFireworksSymbolFrame", Pages, 0, 2, 180);
        Select(0);
        // Each read passes the frame number as symbolFrame, so the four pages hold the four
        // Button_03 states in order.
        Call("AddFireworksRecoveryFrames", Enumerable.Range(0, 4).Select(frame => Read(Pages, frame)).ToList(), new[] { 0, 1, 2, 3 }, false, null);
        Select(0);
        Call("RecoverFireworksSymbolFrame", Pages, 0, 2, 185);
        Doc.Layers.Single(layer => layer.Kind == "Text").Caption = "Edited button";
        using var check = Started();
        check.VerifyFireworksSymbolFrame(png, Project(6));
    }

    /// <summary>The scaffold layout: one blank page per source page, then "Named" again with its layer names.</summary>
    string AddBlankPages()
    {
        var png = Open(Pages);
        var pages = FireworksPng.ReadNames(Pages).Pages;
        Call("AddFireworksPages", pages, false);
        Select(0);
        // With 1 opened member, 7 blank pages and this repeat of "Named", the project has 9
        // members, so Project(8) makes the repeat active.
        Call("AddFireworksPages", new[] { pages[1] }, true);
        return png;
    }

    [Fact]
    public void BlankFireworksPagesReopenFromTheBrowserLayout()
    {
        var png = AddBlankPages();
        using var check = Started();
        check.VerifyFireworksScaffold(png, Project(8));
    }

    [Fact]
    public void PsdLoadsIntoABlankFireworksPage()
    {
        AddBlankPages();
        // The layout is saved before the PSD replaces the preview of member 8, so the check can
        // compare both states.
        var layout = Write("layout.draster", Editor.PackPages(Docs, 8));
        // 40 x 30, the size of page "Named"; an opaque blue base and a small red layer at (5, 2).
        var psd = new PsdFile(40, 30).Add("Base", new(0, 0, 40, 30), Color.Blue, alpha: false).Add("Accent", new(5, 2, 4, 3), Color.Red).Save(Path.Combine(folder, "page.psd"));
        Call("ReplaceFireworksPreview", psd, true);
        using var check = Started();
        check.VerifyFireworksPagePsd(layout, psd, Project(8));
    }

    [Fact]
    public void PreviewedPageFramesRecoverWithSourceDelaysAndStateNames()
    {
        Open(Frames);
        // Each tick looks for the frames window by title and returns until it exists; then it
        // picks source delays, turns on state names and recovers.
        using var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Page 1 - frames") is not { } window) return;
            // Flattens one level: the window's panels and the controls inside them.
            var controls = window.Controls.Cast<Control>().SelectMany(panel => panel.Controls.Cast<Control>()).ToArray();
            ((Button)controls.Single(control => control.Text == "Use source delays")).PerformClick();
            ((CheckBox)controls.Single(control => control.Text == "Include state names in page titles")).Checked = true;
            ((Button)controls.Single(control => control.Text == "Recover all supported frames (3)")).PerformClick();
        };
        Call("PreviewFireworksFrames", false);
        // The empty first frame is skipped, so three pages come back; the hidden second frame is
        // kept, and the titles number frames from 1.
        Assert.Equal(["Page 1 - frame 2", "Page 1 - frame 3 - Tab 2", "Page 1 - frame 4 - Tab 3"], Docs.Skip(1).Select(page => page.Title));
        // Source delays: the hidden frame's 370 ms and the named frames' 70 and 130 ms.
        Assert.Equal([370, 70, 130], Docs.Skip(1).Select(page => page.FrameDelayMs));
        // The first recovered page becomes the current member.
        Assert.Same(Docs[1], Doc);
    }

    [Fact]
    public void InspectReportsPagesFramesGradientsAndSymbols()
    {
        Open(Pages);
        string report = "";
        using var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Fireworks source") is not { } window) return;
            // The report is read before closing, so the inspect call can return.
            report = window.Controls.OfType<TextBox>().Single().Text;
            window.Close();
        };
        Call("InspectFireworksSource");
        // Nine text blocks are the bar text and the eight captions.
        Assert.Contains("Page a: 820 x 924 px, 1 frame(s), 9 text blocks, 0 outlines", report);
        // Stops at 0 and 1 print as 0% and 100%, and the four handle values as start and end
        // points.
        Assert.Contains("  ramp | 0% #FFFFCC00, 100% #FFFF9900 | source handles (140, 70) to (140, 100)", report);
        Assert.Contains("Symbol Button_03: 4 frame(s)", report);
    }

    [Fact]
    public void SavesTheOriginalPngUnchanged()
    {
        // A three-byte file already at the path must be replaced by the exact source bytes.
        var path = Write("original.png", [1, 2, 3]);
        Call("SaveFireworksSource", Pages, path);
        Assert.Equal(Pages, File.ReadAllBytes(path));
        // Only original.png stays in the folder afterwards.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void RecoveryAndPageCreationRefuseBeforeChangingTheProject()
    {
        // With no retained PNG page open, the preview only reports a status message.
        Call("PreviewFireworksFrames", false);
        Assert.Equal("Open the retained Fireworks PNG page first.", ((Label)Get(editor, "status")!).Text);
        Open(Frames);
        var frames = Enumerable.Range(0, 4).Select(frame => Read(Frames, frame: frame)).ToArray();
        // One page of width 0 makes the whole call throw.
        Assert.Throws<InvalidDataException>(() => Call("AddFireworksPages", new[] { frames[0], frames[0] with { Width = 0 } }, false));
        Call("AddFireworksPages", Enumerable.Repeat(frames[0], 30).ToArray(), false);
        Select(0);
        Assert.Throws<InvalidOperationException>(() => Call("AddFireworksRecoveryFrames", frames, new[] { 2, 3 }, false, null));
        // 1 opened member plus the 30 added pages; neither refused call added anything.
        Assert.Equal(31, Docs.Length);
        // symbolFrame 9 is past Button_03's four states; that page must pass alignment unchanged
        // and preview at 1 x 1.
        var empty = Read(Pages, 9);
        Assert.Equal([empty, empty], Editor.AlignFireworksSymbolFrames([empty, empty]));
        using var preview = Editor.RenderFireworksPreview(empty);
        Assert.Equal(new Size(1, 1), preview.Size);
    }
}
