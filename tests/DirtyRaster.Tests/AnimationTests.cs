/*
 * Checks the editor's animation exports end to end: project pages become a PNG-sequence zip with a
 * frames.json manifest, an animated GIF or an APNG, and Fireworks frames go through their own
 * writers and preview dialog. Private Editor members are reached by reflection. Results are
 * checked by decoding the bytes directly: zip entries and the manifest, PNG chunk offsets, GIF
 * frames and delays, and the NETSCAPE loop count. Dialog tests call a method that shows a modal
 * form, and Drive, on a WinForms timer, hands the newest open dialog to scripted steps. Preview
 * swaps the export callback for a compiled delegate that only records its arguments.
 */
using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

// Tests here and in other classes drive modal dialogs through Application.OpenForms, which every
// thread shares; run in parallel, one class's driver would press another's dialog.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DirtyRaster.Tests;

public class AnimationTests
{
    /// <summary>
    /// Covers static and instance members, so one constant finds the static WriteProjectAnimation
    /// as well as instance methods such as OpenPath and ShowFireworksPreview.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>A page with one bitmap layer: a solid rectangle, or a diagonal gradient when the colour is empty.</summary>
    static Picture Page(string title, int width, int height, Rectangle art, Color color)
    {
        // The bitmap has only the art's size and the layer's bounds place it on the page, so art
        // at (2, 3) puts the bitmap's top-left pixel at page pixel (2, 3).
        var pixels = new Bitmap(art.Width, art.Height);
        using (var graphics = Graphics.FromImage(pixels))
            if (color.IsEmpty)
                using (var brush = new LinearGradientBrush(new Rectangle(Point.Empty, art.Size), Color.Navy, Color.Orange, 30f))
                    graphics.FillRectangle(brush, 0, 0, art.Width, art.Height);
            else graphics.Clear(color);
        return new Picture { Width = width, Height = height, Title = title, Layers = [new Layer("Art", pixels, art)] };
    }

    /// <summary>
    /// Both pages are 20x10, which matches Export's default canvas. Red covers page pixels (2..5,
    /// 3..6) and blue covers (10..12, 5..7), so the two never overlap.
    /// </summary>
    static Picture[] Pages() => [Page("A:B", 20, 10, new Rectangle(2, 3, 4, 4), Color.Red), Page("Tab 2", 20, 10, new Rectangle(10, 5, 3, 3), Color.Blue)];

    /// <summary>Editor.WriteProjectAnimation at 4 FPS, as the project preview's export buttons call it.</summary>
    static byte[] Export(Picture[] pages, int[] indices, int[] holds, int plays, string format, int percent = 100, bool optimize = true,
        bool trim = false, int padding = 0, bool nameFiles = false, Size? canvas = null)
    {
        // The format enum is a private nested type, so its value is made from the name at run
        // time, and an unknown name makes Enum.Parse throw.
        var type = typeof(Editor).GetNestedType("FireworksExportFormat", BindingFlags.NonPublic)!;
        using var output = new MemoryStream();
        // Invoke wraps whatever the export throws in TargetInvocationException. Rethrowing the
        // inner exception lets Assert.Throws see InvalidOperationException itself.
        try
        {
            // The arguments are positional and follow the private method's order: stream, pages,
            // canvas, page indices, 4 FPS, per-page holds, plays, format, scale percent, optimize,
            // trim, padding and name files.
            typeof(Editor).GetMethod("WriteProjectAnimation", Private)!.Invoke(null, [output, pages, canvas ?? new Size(20, 10), indices, 4, holds, plays,
                Enum.Parse(type, format), percent, optimize, trim, padding, nameFiles]);
        }
        catch (TargetInvocationException error) { throw error.InnerException!; }
        return output.ToArray();
    }

    static JsonElement Manifest(ZipArchive zip)
    {
        using var stream = zip.GetEntry("frames.json")!.Open();
        // Clone detaches the root from the JsonDocument, so the returned element can be used on
        // its own.
        return JsonDocument.Parse(stream).RootElement.Clone();
    }

    static Bitmap Entry(ZipArchive zip, string name)
    {
        using var stream = zip.GetEntry(name)!.Open();
        using var memory = new MemoryStream();
        // Zip entry streams can't seek, and a GDI+ Bitmap keeps reading from its stream for as
        // long as it lives. The bytes therefore go into a fresh MemoryStream that is handed to the
        // bitmap and not disposed here.
        stream.CopyTo(memory);
        return new Bitmap(new MemoryStream(memory.ToArray()));
    }

    /// <summary>The data offsets of every chunk of one PNG type.</summary>
    static List<int> Chunks(byte[] png, string type)
    {
        var found = new List<int>();
        // Chunks start after the 8-byte signature. Each chunk is a 4-byte big-endian length, a
        // 4-byte type, the data and a 4-byte CRC, hence the step of length + 12: IHDR at 8 with 13
        // data bytes puts the next chunk at 33. The returned offsets point past the length and
        // type.
        for (int offset = 8; offset < png.Length; offset += BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset)) + 12)
            if (System.Text.Encoding.ASCII.GetString(png, offset + 4, 4) == type) found.Add(offset + 8);
        return found;
    }

    /// <summary>Frame count, per-frame delays in hundredths (libgdiplus keeps each in that frame's 0x5100 item) and the frames.</summary>
    static (int Count, int[] Delays, Bitmap[] Frames) ReadGif(byte[] gif)
    {
        using var image = Image.FromStream(new MemoryStream(gif));
        // Frames are counted along the time dimension, which is how GDI+ exposes the frames of a
        // GIF animation.
        int count = image.GetFrameCount(FrameDimension.Time);
        var delays = new int[count];
        var frames = new Bitmap[count];
        for (int frame = 0; frame < count; frame++)
        {
            image.SelectActiveFrame(FrameDimension.Time, frame);
            // Each delay is read as a 4-byte integer in hundredths of a second, so a 215 ms hold
            // written by the exporter reads back as 22.
            delays[frame] = BitConverter.ToInt32(image.GetPropertyItem(0x5100)!.Value!, 0);
            // new Bitmap copies the active frame, so later SelectActiveFrame calls leave the
            // frames already taken unchanged.
            frames[frame] = new Bitmap(image);
        }
        return (count, delays, frames);
    }

    /// <summary>The NETSCAPE2.0 loop count, or null without the extension.</summary>
    static int? GifLoop(byte[] gif)
    {
        // The 11-byte block name is followed by a sub-block size byte and a sub-block id byte, so
        // the 16-bit loop count starts 13 bytes after the name. Exporting 3 plays writes 2 and 0
        // plays writes 0, while 1 play writes no block at all.
        int at = gif.AsSpan().IndexOf("NETSCAPE2.0"u8);
        return at < 0 ? null : BinaryPrimitives.ReadUInt16LittleEndian(gif.AsSpan(at + 13));
    }

    [Fact]
    public void ProjectPngSequenceReopensAsPages()
    {
        // With nameFiles, each entry name adds the page title after the three-digit frame number,
        // with the colon turned into an underscore.
        using var zip = new ZipArchive(new MemoryStream(Export(Pages(), [0, 1], [215, 0], 3, "PngSequence", nameFiles: true)));
        Assert.Equal(["frame-001-A_B.png", "frame-002-Tab 2.png", "frames.json"], zip.Entries.Select(entry => entry.FullName));
        var manifest = Manifest(zip);
        Assert.Equal(1, manifest.GetProperty("version").GetInt32());
        // A page's hold replaces the 4 FPS interval of 250 ms; the manifest keeps the page titles.
        Assert.Equal(new[] { (1, "frame-001-A_B.png", 215, "A:B"), (2, "frame-002-Tab 2.png", 250, "Tab 2") },
            manifest.GetProperty("frames").EnumerateArray().Select(frame => (frame.GetProperty("frame").GetInt32(), frame.GetProperty("file").GetString(),
                frame.GetProperty("delayMs").GetInt32(), frame.GetProperty("name").GetString())));

        // The pages are exported again without names and read back. ReadPngSequence rebuilds each
        // title as "Frame N - name" from the manifest and takes each hold from delayMs.
        var pages = Editor.ReadPngSequence(new MemoryStream(Export(Pages(), [0, 1], [215, 0], 3, "PngSequence")));
        Assert.Equal(["Frame 1 - A:B", "Frame 2 - Tab 2"], pages.Select(page => page.Title));
        Assert.Equal([215, 250], pages.Select(page => page.FrameDelayMs ?? 0));
        // Each frame is drawn from its own page only. Frame 1 is red at (2, 3), and frame 2, whose
        // blue art starts at (10, 5), is transparent there.
        Assert.Equal(Color.Red.ToArgb(), pages[0].Layers[0].Pixels.GetPixel(2, 3).ToArgb());
        Assert.Equal(0, pages[1].Layers[0].Pixels.GetPixel(2, 3).A);
    }

    [Fact]
    public void PreviewAnimationExportsProjectGif()
    {
        // A unique temp folder keeps this run's project and GIF apart from other runs, and the
        // finally block removes it.
        string folder = Path.Combine(Path.GetTempPath(), "dirty-raster-animation-" + Guid.NewGuid().ToString("N")), project = Path.Combine(folder, "Tabs.draster"),
            target = Path.Combine(folder, "tabs.gif");
        Directory.CreateDirectory(folder);
        try
        {
            var pages = Pages();
            (pages[0].FrameDelayMs, pages[1].FrameDelayMs) = (215, 137);
            // The second argument makes page 0 the active page of the packed project.
            File.WriteAllBytes(project, Editor.PackPages(pages, 0));
            using var editor = new Editor(null);
            // CreateControl gives the editor its window handle before the project is opened and
            // the dialogs are shown.
            editor.CreateControl();
            // false opens the project as its own tab instead of inserting it into the current
            // picture.
            typeof(Editor).GetMethod("OpenPath", Private)!.Invoke(editor, [project, false]);
            // Pages > Preview animation, 3 plays, Export animated GIF, then the file name in the save dialog.
            Drive(() => typeof(Editor).GetMethod("PreviewProjectAnimation", Private)!.Invoke(editor, []), preview =>
            {
                Find<NumericUpDown>(preview, "Animation plays (0 loops forever)").Value = 3;
                var export = Find<Button>(preview, "Export animated GIF");
                // The click is posted rather than performed because its handler shows the modal
                // save dialog. Running it inside this timer tick would keep the step from
                // returning true until that dialog closed.
                preview.BeginInvoke(new Action(export.PerformClick));
                return true;
            }, save =>
            {
                // Until the save dialog is the newest visible form, the preview is still handed to
                // this step. Returning false makes Drive try again on the next tick.
                if (save.Text == "Tabs - animation") return false;
                // The file-name field is taken to be the first combo box whose style lets text be
                // typed.
                Controls(save).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = target;
                // The save button is matched with or without its ampersand accelerator.
                var confirm = Find<Button>(save, "&Save") ?? Find<Button>(save, "Save");
                save.BeginInvoke(new Action(confirm.PerformClick));
                return true;
            }, preview =>
            {
                // The last step waits until the save dialog has closed back to the preview and the
                // GIF exists. It then closes the preview so the modal call returns.
                if (preview.Text != "Tabs - animation" || !File.Exists(target)) return false;
                Find<Button>(preview, "Close").PerformClick();
                return true;
            });
            var gif = File.ReadAllBytes(target);
            var (count, delays, frames) = ReadGif(gif);
            // Holds of 215 and 137 ms become 22 and 14 hundredths, and 3 plays become a loop count
            // of 2. Page pixel (3, 4) lies inside the red art.
            Assert.Equal((2, new Size(20, 10)), (count, frames[0].Size));
            Assert.Equal([22, 14], delays);
            Assert.Equal(2, GifLoop(gif));
            Assert.Equal(Color.Red.ToArgb(), frames[0].GetPixel(3, 4).ToArgb());
            // The second page is transparent where the first was red: nothing of frame 0 shows through.
            Assert.Equal(0, frames[1].GetPixel(3, 4).A);
            Assert.Equal(Color.Blue.ToArgb(), frames[1].GetPixel(11, 6).ToArgb());
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ProjectApngKeepsCanvasPlaysDelaysAndCompressionChoice()
    {
        // The second page adds a white square to the first.
        Picture[] pages = [Page("One", 120, 60, new Rectangle(0, 0, 120, 60), Color.Empty), Page("Two", 120, 60, new Rectangle(0, 0, 120, 60), Color.Empty)];
        pages[1].Layers.Add(new Layer("Square", (Bitmap)pages[1].Layers[0].Pixels.Clone(new Rectangle(0, 0, 10, 10), PixelFormat.Format32bppArgb), new Rectangle(40, 20, 10, 10)) { Brightness = 255 });
        // Percent 50 halves the 120x60 canvas. IHDR data starts at 16, after the signature and the
        // chunk header. IHDR's 13 data bytes plus 12 bytes of length, type and CRC end at 33, so
        // the acTL type is read at 37 and its frame and play counts at 41 and 45.
        var smallest = Export(pages, [0, 1], [215, 137], 3, "Apng", 50, canvas: new Size(120, 60));
        // The bare false is the optimize argument, which selects the faster export.
        var faster = Export(pages, [0, 1], [215, 137], 3, "Apng", 50, false, canvas: new Size(120, 60));
        // IHDR holds 60x30; acTL follows right after it with 2 frames and 3 plays.
        Assert.Equal((60, 30, "acTL", 2, 3), (BinaryPrimitives.ReadInt32BigEndian(smallest.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(smallest.AsSpan(20)),
            System.Text.Encoding.ASCII.GetString(smallest, 37, 4), BinaryPrimitives.ReadInt32BigEndian(smallest.AsSpan(41)), BinaryPrimitives.ReadInt32BigEndian(smallest.AsSpan(45))));
        // fcTL data holds the sequence number, width, height, x and y as 4-byte fields, then the
        // delay numerator and denominator as 2-byte fields at 20 and 22, so 215 ms is stored as
        // 215/1000.
        Assert.Equal([(215, 1000), (137, 1000)], Chunks(smallest, "fcTL").Select(at =>
            ((int)BinaryPrimitives.ReadUInt16BigEndian(smallest.AsSpan(at + 20)), (int)BinaryPrimitives.ReadUInt16BigEndian(smallest.AsSpan(at + 22)))));
        // The first fcTL comes before the first IDAT, so the default image is also the first
        // animation frame.
        Assert.True(Chunks(smallest, "fcTL")[0] < Chunks(smallest, "IDAT")[0]);
        // Faster export writes whole frames; Smallest file writes only the box around the square.
        int[] Box(byte[] png, int frame) => [.. Enumerable.Range(0, 4).Select(field => BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(Chunks(png, "fcTL")[frame] + 4 + field * 4)))];
        Assert.Equal([60, 30, 0, 0], Box(faster, 1));
        Assert.InRange(Box(smallest, 1)[0], 5, 8);
        Assert.InRange(Box(smallest, 1)[2], 18, 20);
        Assert.True(faster.Length > smallest.Length);
        // A reader without APNG support sees only the default image, at the scaled 60x30 size.
        using var first = new Bitmap(new MemoryStream(smallest));
        Assert.Equal(new Size(60, 30), first.Size);
    }

    [Fact]
    public void TrimmedExportsShareOnePaddedCrop()
    {
        // Pages of different sizes share the 20x20 canvas. Across both pages the art spans x 2..10
        // and y 3..8, which gives the single 9x6 crop at (2, 3).
        Picture[] pages = [Page("A:B", 18, 16, new Rectangle(2, 3, 2, 2), Color.Red), Page("A?B", 20, 20, new Rectangle(9, 7, 2, 2), Color.Blue)];
        using var zip = new ZipArchive(new MemoryStream(Export(pages, [0, 1], [0, 0], 0, "PngSequence", trim: true, padding: 1, nameFiles: true, canvas: new Size(20, 20))));
        var manifest = Manifest(zip);
        var crop = manifest.GetProperty("crop");
        Assert.Equal((2, 3, 9, 6, 1), (crop.GetProperty("x").GetInt32(), crop.GetProperty("y").GetInt32(), crop.GetProperty("width").GetInt32(),
            crop.GetProperty("height").GetInt32(), manifest.GetProperty("padding").GetInt32()));
        // Both titles become A_B, because the colon and the question mark each turn into an
        // underscore. The frame number keeps the two names apart.
        using var left = Entry(zip, "frame-001-A_B.png");
        using var right = Entry(zip, "frame-002-A_B.png");
        // Padding 1 adds a pixel on each side, so 9x6 becomes 11x8. Page pixel (2, 3) maps to (1,
        // 1), and (9, 7) maps to (9 - 2 + 1, 7 - 3 + 1) = (8, 5). (0, 0) is padding, and the blue
        // page has nothing at (1, 1).
        Assert.Equal((new Size(11, 8), new Size(11, 8)), (left.Size, right.Size));
        Assert.Equal((Color.Red.ToArgb(), Color.Blue.ToArgb()), (left.GetPixel(1, 1).ToArgb(), right.GetPixel(8, 5).ToArgb()));
        Assert.Equal((0, 0), (left.GetPixel(0, 0).A, right.GetPixel(1, 1).A));
        // GIF and APNG exports apply the same padded crop as the sequence.
        using var gif = new Bitmap(new MemoryStream(Export(pages, [0, 1], [0, 0], 0, "Gif", trim: true, padding: 1, canvas: new Size(20, 20))));
        using var apng = new Bitmap(new MemoryStream(Export(pages, [0, 1], [0, 0], 0, "Apng", trim: true, padding: 1, canvas: new Size(20, 20))));
        Assert.Equal((new Size(11, 8), new Size(11, 8)), (gif.Size, apng.Size));
    }

    /// <summary>Frame of a three-frame Fireworks page: one translucent 2x2 tile at (x, y) on 20x12.</summary>
    static FireworksPage Frame(int x, int y) => new("Page 1", 20, 12, [], [], [new FireworksOutline("Tile", new Rectangle(x, y, 2, 2),
        [new(0, 0), new(10_000, 0), new(10_000, 10_000), new(0, 10_000)], [], null!, null!, false, 0x60336699, 0, 0, false)], 3, default,
        [new(0, true, "Symbol"), new(370, true, "A/B"), new(0, true, "Tab 3")]);

    [Fact]
    public void FireworksFramesExportAsSequenceAndAnimation()
    {
        // These are three frames of one page, with the tile moving between (3, 2), (10, 7) and (5,
        // 5).
        FireworksPage[] pages = [Frame(3, 2), Frame(10, 7), Frame(5, 5)];
        using (var output = new MemoryStream())
        {
            // The defaults export at half size with numbered names.
            Editor.WriteFireworksFrames(pages, [0, 2], 4, [0, 370, 0], output);
            using var zip = new ZipArchive(output);
            Assert.Equal(["frame-001.png", "frame-003.png", "frames.json"], zip.Entries.Select(entry => entry.FullName));
            Assert.Equal(new[] { (250, "Symbol"), (250, "Tab 3") }, Manifest(zip).GetProperty("frames").EnumerateArray()
                .Select(frame => (frame.GetProperty("delayMs").GetInt32(), frame.GetProperty("name").GetString())));
            using var half = Entry(zip, "frame-003.png");
            Assert.Equal(new Size(10, 6), half.Size);
        }
        using (var output = new MemoryStream())
        {
            // This export is full size, trimmed with 3 pixels of padding and with named files. The
            // crop covers only the exported frames: the tiles at (3, 2) and (5, 5) give x 3..6 and
            // y 2..6, a 4x5 box, and the skipped frame's tile at (10, 7) is left out.
            Editor.WriteFireworksFrames(pages, [0, 2], 4, [0, 0, 0], output, 100, true, 3, true);
            using var zip = new ZipArchive(output);
            var crop = Manifest(zip).GetProperty("crop");
            Assert.Equal((3, 2, 4, 5), (crop.GetProperty("x").GetInt32(), crop.GetProperty("y").GetInt32(), crop.GetProperty("width").GetInt32(), crop.GetProperty("height").GetInt32()));
            using var preview = Editor.RenderFireworksPreview(pages[2], 100);
            using var trimmed = Entry(zip, "frame-003-Tab 3.png");
            // Tiles span (3,2)-(7,7); the frame adds 3 pixels a side, so (5,5) lands at (5,6) with its alpha intact.
            Assert.Equal(new Size(10, 11), trimmed.Size);
            // The preview pixel must be neither clear nor opaque, so that the comparison below
            // shows alpha surviving the trim.
            Assert.InRange(preview.GetPixel(5, 5).A, 1, 254);
            Assert.Equal(preview.GetPixel(5, 5).A, trimmed.GetPixel(5, 6).A);
        }
        using (var output = new MemoryStream())
        {
            // The order [1, 0] puts source frame 1 first with its 370 ms hold, then frame 0 at the
            // 250 ms FPS interval. The last argument, 50, halves 20x12 to 10x6.
            Editor.WriteFireworksAnimation(pages, [1, 0], 4, [0, 370, 0], output, false, 0, 50);
            var (count, delays, frames) = ReadGif(output.ToArray());
            Assert.Equal((2, new Size(10, 6)), (count, frames[0].Size));
            Assert.Equal([37, 25], delays);
        }
    }

    [Fact]
    public void FrameFileNamesArePortable()
    {
        // Frame numbers are one-based and three digits long. Characters that can't be used in a
        // file name end up as underscores, so "../A:B?" becomes _A_B_. Outer spaces are trimmed,
        // and a name of only dots or a null name adds no suffix.
        Assert.Equal("frame-001-_A_B_.png", Editor.FireworksFrameFile(0, "../A:B?"));
        Assert.Equal("frame-001.png", Editor.FireworksFrameFile(0, "..."));
        Assert.Equal("frame-012.png", Editor.FireworksFrameFile(11, null));
        Assert.Equal("frame-004-Tab 3.png", Editor.FireworksFrameFile(3, " Tab 3 "));
        Assert.Equal("frame-001-a_b.png", Editor.FireworksFrameFile(0, "a\tb"));
        // An emoji across the 80-character cut is dropped whole.
        Assert.Equal("frame-001-" + new string('a', 79) + ".png", Editor.FireworksFrameFile(0, new string('a', 79) + "😀"));
        Assert.Equal("frame-001-" + new string('a', 78) + "😀.png", Editor.FireworksFrameFile(0, new string('a', 78) + "😀b"));
    }

    /// <summary>
    /// Runs open while a timer hands the newest dialog to each step until the step returns true.
    /// The last step closes the dialog; a failure closes every dialog and is rethrown.
    /// </summary>
    static void Drive(Action open, params Func<Form, bool>[] steps)
    {
        Exception? failure = null;
        int step = 0;
        // The 20-second limit counts from here, and it is checked only on ticks that find a
        // visible dialog.
        var started = DateTime.Now;
        // A WinForms timer ticks on the UI thread, including inside the modal loop that open()
        // blocks in, so the steps run while the dialog is showing.
        using var timer = new System.Windows.Forms.Timer { Interval = 40 };
        timer.Tick += (_, _) =>
        {
            // Application.OpenForms lists forms in opening order, so the last visible form that
            // isn't the editor is the newest dialog.
            var dialogs = Application.OpenForms.Cast<Form>().Where(form => form is not Editor && form.Visible).ToList();
            if (dialogs.Count == 0) return;
            try
            {
                while (step < steps.Length && steps[step](dialogs[^1])) step++;
                if (DateTime.Now - started > TimeSpan.FromSeconds(20)) throw new TimeoutException($"Step {step} never finished.");
            }
            catch (Exception error) { failure = error; }
            // Errors are stored instead of thrown, because an exception from a tick handler would
            // not reach the test. The timer stops once every step is done or one has failed.
            if (step == steps.Length || failure != null) timer.Stop();
            // Closing the newest dialog first ends each nested modal loop in turn, so open()
            // returns and the stored failure is rethrown.
            if (failure != null) foreach (var dialog in Enumerable.Reverse(dialogs)) dialog.Close();
        };
        timer.Start();
        try { open(); }
        catch (TargetInvocationException error) { throw error.InnerException!; }
        if (failure != null) throw failure;
    }

    /// <summary>
    /// Lists every descendant depth first, each control before its own children.
    /// </summary>
    static List<Control> Controls(Control parent) => [.. parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child))];

    /// <summary>A control of the dialog by accessible name, else by text or dialog result; null when none has it.</summary>
    static T Find<T>(Form dialog, string name) where T : Control
    {
        var controls = Controls(dialog);
        // Accessible-name matches come before text matches, whatever their order in the form. A
        // Button also matches by the name of its DialogResult, which is how "Retry" finds the
        // recover-range button below. With no match the result is null despite the non-nullable
        // type.
        return controls.OfType<T>().Where(control => control.AccessibleName == name).Concat(controls.OfType<T>()
            .Where(control => control.Text == name || control is Button { DialogResult: var result } && result.ToString() == name)).FirstOrDefault()!;
    }

    /// <summary>
    /// Editor.ShowFireworksPreview on four frames (frame 3 hidden and not recoverable) driven by the
    /// steps; returns the dialog's result and the recorded exportFrames calls.
    /// </summary>
    static (int[] Targets, bool Titles, int[] Holds, List<object[]> Exports) Preview(params Func<Form, bool>[] steps)
    {
        using var editor = new Editor(null);
        var show = typeof(Editor).GetMethod("ShowFireworksPreview", Private)!;
        // The export callback is a private delegate type, so it is taken from the seventh
        // parameter of ShowFireworksPreview.
        var exportType = show.GetParameters()[6].ParameterType;
        var calls = new List<object[]>();
        var arguments = exportType.GetMethod("Invoke")!.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
        // An expression lambda of exactly that delegate type is compiled. Each call boxes its
        // arguments, in parameter order, into one object[] and adds it to calls. The tests read
        // index 1 as the frame indices, 2 as FPS, 3 as holds, 4 as the format and 5 as the
        // options.
        var record = Expression.Lambda(exportType, Expression.Call(Expression.Constant(calls), typeof(List<object[]>).GetMethod("Add")!,
            Expression.NewArrayInit(typeof(object), arguments.Select(argument => Expression.Convert(argument, typeof(object))))), arguments).Compile();
        // Of the four frames, the third is the hidden one, and only the fourth has its own 90 ms
        // hold.
        FireworksFrameSettings[] settings = [new(0, true, "Symbol"), new(0, true, "Tab 2"), new(0, false), new(90, true, "Tab 3")];
        (int[], bool, int[]) result = default;
        // The 2 passed after the settings is the source's play count that "Use source loop count"
        // picks up. The tuple result can only be read after Drive returns and the dialog has
        // closed.
        Drive(() => result = ((int[], bool, int[]))show.Invoke(editor, ["Frames", Enumerable.Range(0, 4).Select(_ => new Bitmap(8, 6)).ToList(), 4, settings, 2,
            new[] { true, true, false, true }, record, false])!, steps);
        return (result.Item1, result.Item2, result.Item3, calls);
    }

    [Fact]
    public void PreviewDialogExportsItsRangeAndReturnsRecoveredFrames()
    {
        (string, bool, bool) shown = default;
        (decimal, bool) source = default;
        var (targets, titles, holds, calls) = Preview(dialog =>
        {
            Find<Button>(dialog, "Use source loop count").PerformClick();
            // This is read right after the click, before plays is set to 3 below.
            source = (Find<NumericUpDown>(dialog, "Export plays (0 loops forever)").Value, Find<CheckBox>(dialog, "Use export play count in preview").Checked);
            // First = 2 and Last = 3 select the frames at indices 1 and 2.
            Find<NumericUpDown>(dialog, "Last export frame").Value = 3;
            Find<NumericUpDown>(dialog, "First export frame").Value = 2;
            // The hold is edited on the current frame, so moving to frame 2 puts 300 ms at index 1
            // of the returned holds.
            Find<NumericUpDown>(dialog, "Frame").Value = 2;
            Find<NumericUpDown>(dialog, "Frame hold in milliseconds (0 uses FPS)").Value = 300;
            Find<NumericUpDown>(dialog, "Export plays (0 loops forever)").Value = 3;
            // Index 1 in each list gives 50% and the faster APNG setting, which show up as Percent
            // = 50 and OptimizePng = False in the recorded options.
            Find<ComboBox>(dialog, "Export scale").SelectedIndex = 1;
            Find<ComboBox>(dialog, "APNG compression").SelectedIndex = 1;
            Find<Button>(dialog, "Export animated GIF").PerformClick();
            Find<CheckBox>(dialog, "Skip hidden source states").Checked = true;
            Find<Button>(dialog, "Export animated PNG").PerformClick();
            // The button with the Retry dialog result is the recover-range button. Its text and
            // state are captured before it is pressed, and pressing it ends the dialog.
            var range = Find<Button>(dialog, "Retry");
            shown = (range.Text, range.Visible, range.Enabled);
            range.PerformClick();
            return true;
        });
        // Use source loop count takes the source's 2 plays and limits the preview by them.
        Assert.Equal((2m, true), source);
        Assert.Equal(("Recover export range (1)", true, true), shown);
        Assert.Equal([1], targets);
        Assert.False(titles);
        Assert.Equal([0, 300, 0, 0], holds);
        Assert.Equal(2, calls.Count);
        // Export frames 2..3 in GIF; with hidden states skipped only frame 2 is left for APNG.
        Assert.Equal([1, 2], (int[])calls[0][1]);
        Assert.Equal([1], (int[])calls[1][1]);
        Assert.Equal(("Gif", "Apng"), (calls[0][4].ToString(), calls[1][4].ToString()));
        Assert.Equal("FireworksExportOptions { Plays = 3, Percent = 50, Trim = False, Padding = 0, OptimizePng = False, NameFiles = False }", calls[1][5].ToString());
        Assert.Equal((4, 300), ((int)calls[0][2], ((int[])calls[0][3])[1]));
    }

    [Fact]
    public void PreviewPlaybackStopsAfterTheExportPlayCountInItsRange()
    {
        var seen = new List<decimal>();
        var (targets, _, _, _) = Preview(dialog =>
        {
            // Frames 2..3 are selected, and "Preview export range" keeps playback inside them.
            Find<NumericUpDown>(dialog, "First export frame").Value = 2;
            Find<NumericUpDown>(dialog, "Last export frame").Value = 3;
            Find<CheckBox>(dialog, "Preview export range").Checked = true;
            Find<NumericUpDown>(dialog, "Export plays (0 loops forever)").Value = 1;
            Find<CheckBox>(dialog, "Use export play count in preview").Checked = true;
            // 24 FPS keeps the single play short enough to finish well within Drive's time limit.
            Find<NumericUpDown>(dialog, "Frames per second").Value = 24;
            Find<Button>(dialog, "Play").PerformClick();
            // The handler is added after Play, so only frame changes made by playback itself are
            // recorded.
            Find<NumericUpDown>(dialog, "Frame").ValueChanged += (sender, _) => seen.Add(((NumericUpDown)sender!).Value);
            return true;
        }, dialog =>
        {
            // The step waits until a button found as Play is on the dialog again before
            // cancelling. Until then it returns false and is retried on the next tick.
            if (Find<Button>(dialog, "Play") == null) return false;
            Find<Button>(dialog, "Cancel").PerformClick();
            return true;
        });
        // Playback starts at frame 2, plays the range once and stops on its last frame; nothing is recovered on Close.
        Assert.Equal([3m], seen);
        Assert.Empty(targets);
    }

    [Fact]
    public void GifKeepsUpTo255ColoursExactlyAndQuantizesMore()
    {
        // 255 colours scattered over 96x96 pixels make the LZW table fill and clear several times.
        var exact = new Bitmap(96, 96);
        // A fixed seed makes the scatter, and so the LZW pattern, the same on every run.
        var random = new Random(7);
        // Red runs from 0 to 254, so all 255 colours differ.
        var colours = Enumerable.Range(0, 255).Select(i => Color.FromArgb(i, 255 - i, i * 7 % 256)).ToArray();
        for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++) exact.SetPixel(x, y, colours[random.Next(255)]);
        var smooth = new Bitmap(96, 96);
        // Each pixel gets its own red and green pair, 9216 colours in all, so this frame has to be
        // quantized.
        for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++) smooth.SetPixel(x, y, Color.FromArgb(x * 2, y * 2, (x + y) % 256));
        Bitmap[] sources = [exact, smooth];
        using var output = new MemoryStream();
        // The writer gets two 96x96 frames, each a clone of its source with a delay of 100.
        AnimatedGif.Write(output, 96, 96, 2, index => ((Bitmap)sources[index].Clone(), 100), 0);
        var (_, _, frames) = ReadGif(output.ToArray());
        for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
            {
                // Frame one must match exactly. Frame two may differ by less than 40, summed over
                // red, green and blue.
                Assert.Equal(exact.GetPixel(x, y).ToArgb(), frames[0].GetPixel(x, y).ToArgb());
                Color wanted = smooth.GetPixel(x, y), got = frames[1].GetPixel(x, y);
                Assert.True(Math.Abs(wanted.R - got.R) + Math.Abs(wanted.G - got.G) + Math.Abs(wanted.B - got.B) < 40, $"{x},{y}: {wanted} {got}");
            }
    }

    [Fact]
    public void ExportTimingFollowsPageHoldsAndPlayRules()
    {
        // Holds belong to page indices, whatever the export order; a hold past 16 bits of
        // milliseconds is written in hundredths.
        var apng = Export(Pages(), [1, 0], [655_350, 0], 0, "Apng");
        Assert.Equal([(250, 1000), (65535, 100)], Chunks(apng, "fcTL").Select(at =>
            ((int)BinaryPrimitives.ReadUInt16BigEndian(apng.AsSpan(at + 20)), (int)BinaryPrimitives.ReadUInt16BigEndian(apng.AsSpan(at + 22)))));
        // The acTL play count at 45 is 0 for plays 0, meaning loop forever.
        Assert.Equal(0, BinaryPrimitives.ReadInt32BigEndian(apng.AsSpan(45)));
        var forever = Export(Pages(), [1, 0], [655_350, 0], 0, "Gif");
        // The GIF stores hundredths directly, so 250 ms is 25 and 655,350 ms is 65,535.
        Assert.Equal([25, 65535], ReadGif(forever).Delays);
        Assert.Equal(0, GifLoop(forever));
        // A single play writes no NETSCAPE block at all.
        Assert.Null(GifLoop(Export(Pages(), [0, 1], [0, 0], 1, "Gif")));
    }

    [Fact]
    public void ExportRejectsEmptyOrOversizedSelectionsAndSkipsEmptyTrim()
    {
        // An empty page selection is refused.
        Assert.Throws<InvalidOperationException>(() => Export(Pages(), [], [0, 0], 0, "Gif"));
        // 200% of a 9000x9000 canvas would be 18000x18000, which is refused.
        Assert.Throws<InvalidOperationException>(() => Export(Pages(), [0, 1], [0, 0], 0, "Apng", 200, canvas: new Size(9000, 9000)));
        // Trimming frames with nothing visible keeps the full canvas and writes no crop.
        Picture[] blank = [new Picture { Width = 20, Height = 10, Title = "Empty" }];
        using var zip = new ZipArchive(new MemoryStream(Export(blank, [0], [0], 0, "PngSequence", trim: true, padding: 4)));
        Assert.Equal(JsonValueKind.Null, Manifest(zip).GetProperty("crop").ValueKind);
        // Padding 4 was asked for, but it is reported as 0 along with the null crop.
        Assert.Equal(0, Manifest(zip).GetProperty("padding").GetInt32());
        using var frame = Entry(zip, "frame-001.png");
        Assert.Equal(new Size(20, 10), frame.Size);
    }
}
