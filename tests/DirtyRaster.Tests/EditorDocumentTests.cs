/*
 * Runs the editor's document handling through a live Editor. That covers new pictures, opening
 * projects, images, PSD files, PNG-sequence zips and Fireworks PNGs, importing as a layer, saving,
 * cut and paste, export scaling, undo and redo, closing tabs, size limits and the command-line
 * entry. xUnit builds a fresh instance per test, so each test starts with one editor tab and an
 * empty temp folder, both removed in Dispose. Get reads private state by name, and Call runs
 * private methods and rethrows the inner exception. Test files are written into the folder and
 * loaded through OpenPath.
 */
using System.Collections;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace DirtyRaster.Tests;

/// <summary>
/// Documents, files, undo and export through the editor as Program.Main creates it.
/// </summary>
public sealed class EditorDocumentTests : IDisposable
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Each test gets its own editor, and the tests count on it starting with exactly one session,
    /// which Current points to.
    /// </summary>
    readonly Editor editor = new(null);
    readonly string folder = Path.Combine(Path.GetTempPath(), "dirty-raster-docs-" + Guid.NewGuid().ToString("N"));

    public EditorDocumentTests() { editor.CreateControl(); Directory.CreateDirectory(folder); }
    public void Dispose() { editor.Dispose(); Directory.Delete(folder, true); }

    object? Call(string name, params object?[] args)
    {
        try { return typeof(Editor).GetMethod(name, All)!.Invoke(editor, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException!).Throw(); throw; }
    }
    static object? Get(object target, string name)
    {
        var field = target.GetType().GetField(name, All);
        // Fields are tried first, then properties. A name that is neither throws
        // NullReferenceException.
        return field != null ? field.GetValue(target) : target.GetType().GetProperty(name, All)!.GetValue(target);
    }
    /// <summary>
    /// Current is the selected session. Doc is its picture, and Project is the page group whose
    /// Members each carry a Doc of their own.
    /// </summary>
    object Current => Get(editor, "Current")!;
    Picture Doc => (Picture)Get(Current, "Doc")!;
    object Project => Get(Current, "Project")!;
    IList Members => (IList)Get(Project, "Members")!;
    int Sessions => ((IList)Get(editor, "sessions")!).Count;
    IList History(bool redo = false) => (IList)Get(Current, redo ? "Redo" : "Undo")!;
    void Open(string path, bool insert = false) => Call("OpenPath", path, insert);
    void ChangeLayer(Action<Layer> change) => Call("ChangeLayer", change, true);
    void Restore(bool redo = false) => Call("Restore", redo);

    string Write(string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }
    static Bitmap Filled(int width, int height, Color color) { var bitmap = new Bitmap(width, height); using (var g = Graphics.FromImage(bitmap)) g.Clear(color); return bitmap; }
    /// <summary>
    /// The page is encoded as PNG bytes, so files on disk go through the normal image loader.
    /// </summary>
    static byte[] Png(int width, int height, Color color) { using var bitmap = Filled(width, height, color); using var stream = new MemoryStream(); bitmap.Save(stream, ImageFormat.Png); return stream.ToArray(); }
    static Picture Page(string title, int width, int height, Color color)
    {
        var page = new Picture { Title = title, Width = width, Height = height };
        page.Layers.Add(new Layer(title + " layer", Filled(width, height, color), new Rectangle(0, 0, width, height)));
        return page;
    }
    static byte[] Zip(params (string Name, byte[] Bytes)[] entries)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive is what finishes the zip, so ToArray must come after the inner using.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in entries) using (var entry = archive.CreateEntry(name).Open()) entry.Write(bytes, 0, bytes.Length);
        return memory.ToArray();
    }

    [Fact]
    public void NewPictureOpensACleanTabWithOneLayer()
    {
        var first = Current;
        // Create takes the count of sessions from 1 to 2 and switches to the new one.
        Call("Create", 64, 48);
        Assert.Equal(2, Sessions);
        Assert.NotSame(first, Current);
        Assert.True(Doc is { Width: 64, Height: 48, Dirty: false, Selected: 0, Layers: [{ Kind: "Bitmap", Locked: false }] });
        Assert.Equal(new Rectangle(0, 0, 64, 48), Doc.Layers[0].Bounds);
        Assert.Empty(History());
    }

    [Fact]
    public void OpensAProjectOnItsActivePage()
    {
        using var one = Page("One", 20, 10, Color.Red); using var two = Page("Two", 30, 15, Color.Blue);
        // Page index 1 is packed as the active page, so opening lands on Two. The editor's first
        // tab plus the two pages make 3 sessions.
        var path = Write("pair.draster", Editor.PackPages([one, two], 1));
        Open(path);
        Assert.Equal(3, Sessions);
        Assert.Equal(2, Members.Count);
        Assert.True(Doc is { Title: "Two", Width: 30, Dirty: false });
        Assert.Equal(Color.Blue.ToArgb(), Doc.Layers[0].Pixels.GetPixel(3, 3).ToArgb());
        Assert.Equal(path, Get(Project, "Path"));
    }

    [Fact]
    public void AProjectLayerStoredAsAPalettePngOpensEditable()
    {
        using var page = Page("Palette", 4, 4, Color.Red);
        var packed = Editor.PackPages([page], 0);
        using var project = new MemoryStream();
        project.Write(packed, 0, packed.Length);
        using (var palette = new Bitmap(4, 4, PixelFormat.Format8bppIndexed))
        using (var archive = new ZipArchive(project, ZipArchiveMode.Update, true))
        {
            // The old entry is deleted first so the archive holds a single layers/0.png, now an
            // 8-bit indexed image.
            archive.GetEntry("layers/0.png")!.Delete();
            using var entry = archive.CreateEntry("layers/0.png").Open();
            palette.Save(entry, ImageFormat.Png);
        }
        Open(Write("palette.draster", project.ToArray()));
        // Clearing the layer and then reading alpha 0 shows that the palette layer was loaded as
        // an editable bitmap rather than left indexed.
        Call("ClearPixels");
        Assert.Equal(0, Doc.Layers[0].Pixels.GetPixel(2, 2).A);
    }

    [Fact]
    public void OpensAnImageAsOneLayer()
    {
        Open(Write("tile.png", Png(5, 4, Color.Teal)));
        // A plain image takes its title and its layer name from the file name without the
        // extension.
        Assert.True(Doc is { Title: "tile", Width: 5, Height: 4, FireworksSource: null, Layers: [{ Name: "tile", Kind: "Bitmap" }] });
        Assert.Equal(Color.Teal.ToArgb(), Doc.Layers[0].Pixels.GetPixel(4, 3).ToArgb());
        Assert.Null(Get(Project, "Path"));
    }

    [Fact]
    public void OpensAPsdAsItsLayers()
    {
        // Base is written without an alpha channel and Accent at alpha 128. The last layer,
        // Accent, ends up selected.
        var path = new PsdFile(12, 10).Add("Base", new Rectangle(0, 0, 12, 10), Color.FromArgb(32, 64, 192), alpha: false)
            .Add("Accent", new Rectangle(5, 2, 4, 3), Color.FromArgb(128, 236, 0, 0)).Save(Path.Combine(folder, "stack.psd"));
        Open(path);
        Assert.True(Doc is { Title: "stack", Width: 12, Height: 10, Selected: 1, Layers: [{ Name: "Base" }, { Name: "Accent", Bounds: { X: 5, Y: 2, Width: 4 } }] });
        Assert.Equal(Color.FromArgb(32, 64, 192).ToArgb(), Doc.Layers[0].Pixels.GetPixel(11, 9).ToArgb());
        Assert.Null(Get(Project, "Path"));
    }

    [Fact]
    public void OpensAPngSequenceAsTimedPages()
    {
        // The second frame has no name, so its title is just "Frame 2". Each delayMs becomes that
        // page's FrameDelayMs.
        var manifest = Encoding.UTF8.GetBytes("""{"version":1,"frames":[{"frame":1,"file":"a.png","delayMs":70,"name":"Intro"},{"frame":2,"file":"b.png","delayMs":90}]}""");
        Open(Write("frames.zip", Zip(("frames.json", manifest), ("a.png", Png(8, 6, Color.Red)), ("b.png", Png(8, 6, Color.Lime)))));
        var pages = Members.Cast<object>().Select(member => (Picture)Get(member, "Doc")!).ToArray();
        Assert.Equal(new[] { "Frame 1 - Intro", "Frame 2" }, pages.Select(page => page.Title));
        Assert.Equal(new[] { 70, 90 }, pages.Select(page => page.FrameDelayMs ?? 0));
        Assert.Equal(Color.Lime.ToArgb(), pages[1].Layers[0].Pixels.GetPixel(7, 5).ToArgb());
        Assert.Same(pages[0], Doc);
    }

    [Fact]
    public void OpensAFireworksPngWithItsSourceAndPreviewLayer()
    {
        var bytes = FireworksFile.Png([new("Page 1", 7, 5, [])]);
        Open(Write("design.png", bytes));
        Assert.True(Doc is { Width: 7, Height: 5, Layers: [{ Name: "Fireworks preview" }] });
        // The whole file is kept as the picture's FireworksSource, and the PNG image becomes a
        // single preview layer.
        Assert.Equal(bytes, Doc.FireworksSource);
        Assert.Single(Members);
        Assert.Equal(Color.Red.ToArgb(), Doc.Layers[0].Pixels.GetPixel(0, 0).ToArgb());
    }

    [Fact]
    public void ImportAsLayerIsOneUndoStep()
    {
        var picture = Doc;
        // Passing true adds the image to the current picture instead of opening a tab. It does so
        // as one undo entry, which Restore takes back.
        Open(Write("patch.png", Png(9, 9, Color.Navy)), true);
        Assert.Equal(1, Sessions);
        Assert.Same(picture, Doc);
        Assert.True(picture is { Selected: 1, Layers: [_, { Name: "patch", Bounds.Width: 9 }] });
        Assert.Single(History());
        Restore();
        Assert.Single(Doc.Layers);
    }

    [Fact]
    public void SaveWritesTheProjectAndReopens()
    {
        Open(Write("photo.png", Png(12, 8, Color.Gold)));
        var saved = Path.Combine(folder, "photo.draster");
        // Setting the group's Path gives Save a target file for the project.
        typeof(Editor).GetNestedType("PageGroup", All)!.GetField("Path")!.SetValue(Project, saved);
        // Locking the layer makes the picture dirty and gives the save something to preserve.
        ChangeLayer(layer => layer.Locked = true);
        Assert.True((bool)Call("Save", false)!);
        Assert.False(Doc.Dirty);
        Assert.Equal("photo", Get(Project, "Title"));
        Open(saved);
        // Reopening adds a third tab after the first one and the photo.
        Assert.Equal(3, Sessions);
        Assert.True(Doc is { Title: "photo", Width: 12, Layers: [{ Locked: true }] });
    }

    [Fact]
    public void CutThenPasteMovesThePixelsToANewLayer()
    {
        Call("Create", 40, 30);
        using (var g = Graphics.FromImage(Doc.Layers[0].Pixels)) g.Clear(Color.Red);
        // true makes this a cut, so the layer is left transparent.
        Call("Copy", true);
        Assert.Equal(0, Doc.Layers[0].Pixels.GetPixel(5, 5).A);
        Call("Paste");
        Assert.True(Doc is { Selected: 1, Layers: [_, { Name: "Pasted image", Bounds.Width: 40 }] });
        Assert.Equal(Color.Red.ToArgb(), Doc.Layers[1].Pixels.GetPixel(5, 5).ToArgb());
        // The cut and the paste are one undo entry each.
        Assert.Equal(2, History().Count);
    }

    [Fact]
    public void ExportsEveryFormatAtTheChosenScale()
    {
        Call("Create", 75, 45);
        using (var g = Graphics.FromImage(Doc.Layers[0].Pixels)) g.FillRectangle(Brushes.Red, 0, 0, 10, 10);
        ((ComboBox)Get(editor, "exportScale")!).SelectedItem = "50%";
        Assert.Contains("38 × 23 px", editor.DescribeExport(Doc));
        Assert.EndsWith(" bytes", editor.DescribeExport(Doc, 1234));
        foreach (var format in new[] { "PNG", "JPEG", "GIF", "BMP", "TIFF" })
        {
            using var stream = new MemoryStream();
            Editor.EncodeOutput(Doc, stream, format, 80, editor.ExportScalePercent);
            stream.Position = 0;
            using var image = new Bitmap(stream);
            Assert.Equal(new Size(38, 23), image.Size);
            // (30, 20) lies outside the scaled red square. PNG keeps it transparent, while JPEG,
            // which has no alpha, shows it near white.
            if (format == "PNG") Assert.Equal(0, image.GetPixel(30, 20).A);
            if (format == "JPEG") Assert.True(image.GetPixel(30, 20).R > 240 && image.GetPixel(2, 2) is { R: > 200, G: < 60 });
        }
        // Export scales its output only; the document stays 75 pixels wide.
        Assert.Equal(75, Doc.Width);
    }

    [Fact]
    public void UndoAndRedoSwapWholeDocumentsAndKeepTheSource()
    {
        var source = FireworksFile.Png([new("Page 1", 3, 3, [])]);
        Doc.FireworksSource = source; Doc.Title = "Kept";
        var before = Doc;
        ChangeLayer(layer => layer.Locked = true);
        // Undo puts back a different Picture instance that still carries the title and the same
        // FireworksSource array, and it leaves the document dirty.
        Restore();
        Assert.NotSame(before, Doc);
        Assert.True(Doc is { Title: "Kept", Dirty: true, Layers: [{ Locked: false }] });
        Assert.Same(source, Doc.FireworksSource);
        Assert.Single(History(true));
        // Redo moves the entry back from Redo to Undo.
        Restore(true);
        Assert.True(Doc.Layers[0].Locked);
        Assert.Single(History());
        Assert.Empty(History(true));
    }

    [Fact]
    public void CloseProjectAsksOnlyWhenChangedAndKeepsItOnCancel()
    {
        var first = Current;
        Call("Create", 64, 48);
        // A picture with no changes closes without any prompt, which returns the editor to the
        // first tab.
        Call("CloseTab");
        Assert.Equal(1, Sessions);
        Assert.Same(first, Current);
        ChangeLayer(layer => layer.Locked = true);
        // The save prompt is answered with Cancel (its Escape key) as soon as it shows.
        var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (_, _) => { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) if (form != editor) { timer.Stop(); form.DialogResult = DialogResult.Cancel; form.Close(); } };
        Call("CloseTab");
        timer.Dispose();
        Assert.Equal(1, Sessions);
        Assert.Same(first, Current);
    }

    [Fact]
    public void ClosingTheSelectedFirstTabShowsTheRemainingPage()
    {
        // The form is shown so that TabPage.Visible reflects what is actually on screen.
        editor.Show();
        Call("Create", 64, 48);
        var second = Current;
        ((TabControl)Get(editor, "tabs")!).SelectedIndex = 0;
        Call("CloseTab");
        Assert.Same(second, Current);
        Assert.True(((TabPage)Get(second, "Page")!).Visible);
    }

    [Fact]
    public void MainRunsChecksByNameAndRefusesOtherOptions()
    {
        // Program.Main gets its own argument array and returns an exit code. It gives 0 for the
        // known check, and 1 for a command name, an unknown check or a project file that doesn't
        // exist.
        int Main(params string[] args) => (int)typeof(Editor).Assembly.GetType("DirtyRaster.Program")!.GetMethod("Main", All)!.Invoke(null, [args])!;
        Assert.Equal(0, Main("--VerifyCommands"));
        Assert.Equal(1, Main("--CloseTab"));
        Assert.Equal(1, Main("--VerifyNothing"));
        Assert.Equal(1, Main("--verify-web-project", Path.Combine(folder, "missing.draster")));
    }

    [Fact]
    public void RefusesOversizeImagesExportsAndSequences()
    {
        // 16,385 pixels wide is refused on open. A 16,384-wide page can be built, but exporting it
        // at 200% would be 32,768 wide and is refused.
        Assert.Throws<InvalidDataException>(() => Open(Write("wide.png", Png(16385, 1, Color.Black))));
        using var wide = Page("Wide", 16384, 1, Color.Black);
        Assert.Throws<InvalidOperationException>(() => Editor.EncodeOutput(wide, new MemoryStream(), "PNG", 90, 200));
        // frames.json plus 33 frames is one frame past MaxPages.
        var entries = new[] { ("frames.json", new byte[0]) }.Concat(Enumerable.Range(0, 33).Select(i => ($"{i}.png", new byte[0]))).ToArray();
        Assert.Throws<InvalidDataException>(() => Open(Write("long.zip", Zip(entries))));
        // A refused open leaves no new tab behind.
        Assert.Equal(1, Sessions);
    }

    [Fact]
    public void UndoHistoryKeeps32StatesAndEmptyListsChangeNothing()
    {
        var doc = Doc;
        // With both lists empty, undo and redo keep the very same Picture.
        Restore(); Restore(true);
        Assert.Same(doc, Doc);
        // Each change adds an undo entry until the cap of 32 is reached.
        for (int i = 0; i < 40; i++) ChangeLayer(layer => layer.Opacity = i / 100f);
        Assert.Equal(32, History().Count);
    }

    [Fact]
    public void InsertRefusesMoreThan1024LayersWithoutAnUndoStep()
    {
        var layers = Enumerable.Range(0, 1024).Select(i => new Layer("L" + i, new Bitmap(1, 1), new Rectangle(0, 0, 1, 1))).ToArray();
        // 1024 new layers on top of the existing one go past the limit, and the picture and its
        // history stay unchanged.
        Assert.Throws<InvalidOperationException>(() => Call("Insert", Current, layers));
        Assert.Single(Doc.Layers);
        Assert.Empty(History());
        // A disposed GDI+ Bitmap throws ArgumentException on Width, so this shows that the refused
        // layers' bitmaps were disposed.
        Assert.Throws<ArgumentException>(() => layers[0].Pixels.Width);
    }

    [Fact]
    public void RepeatedImportsGetNewGroupIdentities()
    {
        using var page = Page("Grouped", 4, 4, Color.Red);
        // The page's single layer belongs to one group with a random id.
        page.Layers[0].GroupPath = ["Group"]; page.Layers[0].GroupIds = [Guid.NewGuid().ToString("N")];
        var path = Write("grouped.draster", Editor.PackPages([page], 0));
        // Importing twice adds two copies, and each gets a new group id that differs from the
        // stored one.
        Open(path, true); Open(path, true);
        Assert.Equal(3, Doc.Layers.Count);
        Assert.NotEqual(Doc.Layers[1].GroupIds![0], Doc.Layers[2].GroupIds![0]);
        Assert.NotEqual(page.Layers[0].GroupIds![0], Doc.Layers[2].GroupIds![0]);
    }
}
