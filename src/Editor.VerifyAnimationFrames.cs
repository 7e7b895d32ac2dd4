/*
 * Exercises the editor's animation-frame features end to end, failing through Check with a message
 * whenever a result differs from what is expected. VerifyPngSequence opens a ZIP and a browser
 * project, then checks frame titles, delays, undo and redo, page reordering, saving and reloading,
 * and APNG, GIF and PNG-sequence export, including a shared crop. The other two methods recover
 * Fireworks frames from a PNG and check that the recovered delays persist. Each method relies on
 * Current and the open tabs, so OpenPath must run first.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using System.Windows.Forms.VisualStyles;
using System.Windows.Forms;

namespace DirtyRaster;

sealed partial class Editor : Form
{
    internal void VerifyPngSequence(string zip, string browserProject)
    {
        OpenPath(zip);
        var set = Current.Project;
        var pages = set.Members.Select(member => member.Doc).ToArray();
        // The imported ZIP must give two 285x57 pages, each with one unlocked bitmap layer,
        // keeping their titles and the delays 70 and 137.
        Check(pages.Select(page => page.Title).SequenceEqual(["Frame 3 - Tab 2", "Frame 4 - Tab 3"]) &&
            pages.Select(page => page.FrameDelayMs).SequenceEqual([70, 137]) &&
            pages.All(page => page.Width == 285 && page.Height == 57 && page.Layers is [{ Kind: "Bitmap", Locked: false }]),
            "The native ZIP import lost frame names, timing, or editable raster layers.");
        var names = pages.Select(page => page.Title).ToArray();
        // Packs the pages into memory and unpacks them again; the unpacked pages belong to this
        // method, so the finally block disposes them.
        using (var roundTrip = new MemoryStream(PackPages(pages, 0)))
        {
            var (loaded, _) = UnpackPages(roundTrip, "Frames");
            try
            {
                Check(loaded[1].FrameDelayMs == 137, "Saving the native project lost the frame delay.");
            }
            finally { foreach (var page in loaded) page.Dispose(); }
        }

        // Selecting the second page's tab makes it Current, so the delay edits below apply only to
        // that page.
        tabs.SelectedTab = set.Members[1].Page;
        SetPageFrameDelay(Current, 250);
        Check(Current.Doc.FrameDelayMs == 250 && set.Members[0].Doc.FrameDelayMs == 70, "Editing a delay affected the wrong page.");
        Restore(false);
        Check(Current.Doc.FrameDelayMs == 137, "Undo did not restore the frame delay.");
        Restore(true);
        Check(Current.Doc.FrameDelayMs == 250, "Redo did not restore the edited frame delay.");
        // A delay of zero is stored as null, which means no delay, rather than as 0.
        SetPageFrameDelay(Current, 0);
        Check(Current.Doc.FrameDelayMs == null, "Clearing the frame delay failed.");
        OpenPath(browserProject);
        // The browser project must reopen with the zip's titles but a first-page delay of 215.
        pages = [.. Current.Project.Members.Select(member => member.Doc)];
        Check(pages.Select(page => page.Title).SequenceEqual(names) &&
            pages.Select(page => page.FrameDelayMs).SequenceEqual([215, 137]) &&
            pages.All(page => page.Width == 285 && page.Height == 57 && page.Layers is [{ Kind: "Bitmap", Locked: false }]),
            "The browser sequence project did not reopen in Windows.");

        // The 300x60 preview is larger than the 285x57 page, so pixel (299,59) falls in padding
        // and must stay transparent, while some other alpha byte must be nonzero.
        using var projectFrame = RenderProjectAnimationFrame(pages[1], new Size(300, 60));
        Check(projectFrame.Size == new Size(300, 60) && projectFrame.GetPixel(299, 59).A == 0 &&
            Raster.Read(projectFrame).Where((_, index) => index % 4 == 3).Any(alpha => alpha != 0) &&
            FireworksFrameInterval(4, pages[0].FrameDelayMs ?? 0) == 215 && FireworksFrameInterval(4, 0) == 250,
            "The project preview lost the page canvas, artwork, or saved timing.");
        using var apng = new MemoryStream();
        // Scale 50 halves the 300x60 canvas to 150x30, and the 3 passed before the format becomes
        // the APNG play count.
        WriteProjectAnimation(apng, pages, new Size(300, 60), [0, 1], 4, [215, 137], 3, FireworksExportFormat.Apng, 50, true, false, 0, false);
        var png = apng.ToArray().AsSpan();
        // Byte 16 is the first IHDR data byte after the 8-byte signature and the IHDR length and
        // type, so 16 and 20 hold width and height. IHDR ends at byte 33, so when acTL follows it
        // at once, 41 and 45 hold its frame count and play count.
        Check(BinaryPrimitives.ReadInt32BigEndian(png[16..]) == 150 && BinaryPrimitives.ReadInt32BigEndian(png[20..]) == 30 &&
            BinaryPrimitives.ReadInt32BigEndian(png[41..]) == 2 && BinaryPrimitives.ReadInt32BigEndian(png[45..]) == 3,
            "The project APNG lost its shared canvas, frame count, or play count.");
        var delays = new List<int>();
        // Walks the chunks; each one takes its data length plus 12 bytes for length, type and CRC.
        for (int offset = 8; offset < png.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png[offset..]);
            // fcTL data begins at offset+8, and after the sequence, width, height, x and y fields
            // comes the 16-bit delay numerator at offset+28.
            if (png.Slice(offset + 4, 4).SequenceEqual("fcTL"u8))
                delays.Add(BinaryPrimitives.ReadUInt16BigEndian(png[(offset + 28)..]));
            offset += length + 12;
        }
        Check(delays.SequenceEqual([215, 137]), "The project APNG lost the edited page delays.");

        using var faster = new MemoryStream();
        // Only the tenth argument changes, from true to false, and the resulting file must be
        // larger than the first APNG.
        WriteProjectAnimation(faster, pages, new Size(300, 60), [0, 1], 4, [215, 137], 3, FireworksExportFormat.Apng, 50, false, false, 0, false);
        Check(faster.Length > apng.Length, "Project Faster export did not use the faster encoder.");
        using var gifStream = new MemoryStream();
        WriteProjectAnimation(gifStream, pages, new Size(300, 60), [0, 1], 4, [215, 137], 3, FireworksExportFormat.Gif, 50, true, false, 0, false);
        gifStream.Position = 0;
        using var gif = Image.FromStream(gifStream);
        var dimensions = FrameDimension.Time;
        // GDI+ property 0x5100 holds GIF frame delays in hundredths of a second, so 215 ms reads
        // back as 22 and 137 ms as 14. Property 0x5101 holds the loop count, which is checked as 2
        // where the APNG stored 3 plays.
        var duration = gif.GetPropertyItem(0x5100)?.Value;
        var loop = gif.GetPropertyItem(0x5101)?.Value;
        Check(gif.Size == new Size(150, 30) && gif.GetFrameCount(dimensions) == 2 &&
            duration != null && duration.Length >= 8 && BitConverter.ToInt32(duration, 0) == 22 && BitConverter.ToInt32(duration, 4) == 14 &&
            loop != null && loop.Length >= 2 && BitConverter.ToUInt16(loop, 0) == 2,
            "The project GIF lost its canvas, timing or loop count.");
        gif.SelectActiveFrame(dimensions, 1);
        // The bottom-right pixel of the scaled second frame lies in page padding and must stay
        // transparent.
        using (var frame = new Bitmap(gif)) Check(frame.GetPixel(149, 29).A == 0, "The project GIF lost transparent page padding.");
        using var sequence = new MemoryStream();
        // Only page index 1 is exported, so the manifest lists one frame, numbered 2 from one, and
        // the archive holds just that PNG and frames.json.
        WriteProjectAnimation(sequence, pages, new Size(300, 60), [1], 4, [215, 137], 3, FireworksExportFormat.PngSequence, 50, true, false, 0, false);
        sequence.Position = 0;
        using var sequenceZip = new ZipArchive(sequence);
        using (var stream = sequenceZip.GetEntry("frames.json")!.Open())
        using (var document = JsonDocument.Parse(stream))
        {
            var entries = document.RootElement.GetProperty("frames");
            Check(sequenceZip.Entries.Count == 2 && entries.GetArrayLength() == 1 &&
                entries[0].GetProperty("frame").GetInt32() == 2 && entries[0].GetProperty("delayMs").GetInt32() == 137 &&
                entries[0].GetProperty("file").GetString() == "frame-002.png" && entries[0].GetProperty("name").GetString() == names[1],
                "The project PNG sequence lost its selected page number, title, or delay.");
        }
        using (var stream = sequenceZip.GetEntry("frame-002.png")!.Open())
        using (var image = new Bitmap(stream))
            Check(image.Size == new Size(150, 30) && image.GetPixel(149, 29).A == 0 &&
                Raster.Read(image).Where((_, index) => index % 4 == 3).Any(alpha => alpha != 0),
                "The project PNG sequence lost artwork or transparent padding.");

        // Give the two differently sized pages matching content in different positions.
        // A successful sequence export must crop both to one shared displayed-art box and
        // pad the cropped frames together, preserving the relative artwork positions.
        using var leftArt = new Picture { Width = 18, Height = 16, Title = "A:B" };
        // Worked crop: the red box spans x 2 to 4 and y 3 to 5, the blue box spans x 9 to 11 and y
        // 7 to 9, so together they give x=2, y=3, width 9 and height 6. A padding of 1 then makes
        // each frame 11x8.
        using var rightArt = new Picture { Width = 20, Height = 20, Title = "A?B" };
        var red = new Bitmap(2, 2);
        using (var graphics = Graphics.FromImage(red)) graphics.Clear(Color.Red);
        leftArt.Layers.Add(new Layer("Red", red, new Rectangle(2, 3, 2, 2)));
        var blue = new Bitmap(2, 2);
        using (var graphics = Graphics.FromImage(blue)) graphics.Clear(Color.Blue);
        rightArt.Layers.Add(new Layer("Blue", blue, new Rectangle(9, 7, 2, 2)));
        using var shared = new MemoryStream();
        // The arguments give scale 100, padding 1 and cropping on, which the manifest and frame
        // sizes below confirm.
        WriteProjectAnimation(shared, [leftArt, rightArt], new Size(20, 20), [0, 1], 4, [215, 137], 3, FireworksExportFormat.PngSequence, 100, true, true, 1, true);
        shared.Position = 0;
        using var sharedZip = new ZipArchive(shared);
        using (var stream = sharedZip.GetEntry("frames.json")!.Open())
        using (var document = JsonDocument.Parse(stream))
        {
            var crop = document.RootElement.GetProperty("crop");
            Check(crop.GetProperty("x").GetInt32() == 2 && crop.GetProperty("y").GetInt32() == 3 &&
                crop.GetProperty("width").GetInt32() == 9 && crop.GetProperty("height").GetInt32() == 6 &&
                document.RootElement.GetProperty("padding").GetInt32() == 1, "The project sequence lost its shared crop or padding metadata.");
            var entries = document.RootElement.GetProperty("frames");
            // Both titles sanitize to A_B, and only the frame number keeps the two file names
            // distinct, while the manifest keeps the raw titles.
            Check(entries[0].GetProperty("file").GetString() == "frame-001-A_B.png" && entries[1].GetProperty("file").GetString() == "frame-002-A_B.png" &&
                entries[0].GetProperty("name").GetString() == "A:B" && entries[1].GetProperty("name").GetString() == "A?B",
                "Project PNG filenames lost their numbering, sanitized titles, or original manifest titles.");
        }
        using (var stream = sharedZip.GetEntry("frame-001-A_B.png")!.Open())
        using (var leftFrame = new Bitmap(stream))
        using (var stream2 = sharedZip.GetEntry("frame-002-A_B.png")!.Open())
        using (var rightFrame = new Bitmap(stream2))
            Check(leftFrame.Size == new Size(11, 8) && rightFrame.Size == leftFrame.Size && leftFrame.GetPixel(1, 1).ToArgb() == Color.Red.ToArgb() &&
                rightFrame.GetPixel(8, 5).ToArgb() == Color.Blue.ToArgb() && leftFrame.GetPixel(0, 0).A == 0 && rightFrame.GetPixel(1, 1).A == 0,
                "The cropped project frames lost their shared alignment or transparent padding.");
        var session = Current;
        var projectSet = session.Project;
        // Current is the first page here, so moving it earlier must be a no-op that leaves
        // OrderDirty clear.
        MoveProjectPage(-1);
        Check(!projectSet.OrderDirty && ReferenceEquals(Current, session), "Moving the first page earlier changed the project.");
        // Moving the page later must mark the order dirty, keep the same session active, and move
        // its tab after the other page's tab.
        MoveProjectPage(1);
        Check(projectSet.OrderDirty && ReferenceEquals(Current, session) && ReferenceEquals(projectSet.Members[1], session) &&
            tabs.TabPages.IndexOf(session.Page) > tabs.TabPages.IndexOf(projectSet.Members[0].Page),
            "Moving a page did not preserve its active tab or update project order.");
        // The 1 passed to PackPages is the active index, which UnpackPages must return along with
        // the reversed titles and delays.
        using var moved = new MemoryStream(PackPages(projectSet.Members.Select(member => member.Doc).ToArray(), 1));
        var (reordered, activeIndex) = UnpackPages(moved, "Reordered pages");
        try
        {
            Check(activeIndex == 1 && reordered.Select(page => page.Title).SequenceEqual(Enumerable.Reverse(names)) &&
                reordered.Select(page => page.FrameDelayMs).SequenceEqual([137, 215]),
                "Reopening the reordered project lost page order, the active page, or frame delays.");
        }
        finally { foreach (var page in reordered) page.Dispose(); }
    }

    internal void VerifyDirectFireworksFrameDelay(string png)
    {
        OpenPath(png);
        var revision = Current;
        // Recovering the first Fireworks frame creates a new Current, while the earlier page keeps
        // a null delay.
        RecoverFireworksPageFrame(Current.Doc.FireworksSource!, 0, 1);
        Check(!ReferenceEquals(Current, revision) && Current.Doc.FrameDelayMs == 370 &&
            Current.Doc.Layers.Count > 0 && revision.Doc.FrameDelayMs == null,
            "Direct page recovery lost the Fireworks delay or changed the retained source.");
        // Packing with active index 1 expects the recovered page second in the project, with its
        // delay of 370 saved.
        using var saved = new MemoryStream(PackPages(Current.Project.Members.Select(member => member.Doc).ToArray(), 1));
        var (pages, active) = UnpackPages(saved, "Fireworks source delay");
        try
        {
            Check(active == 1 && pages[1].FrameDelayMs == 370 && pages[0].FrameDelayMs == null,
                "The directly recovered frame delay did not persist.");
        }
        finally
        {
            foreach (var page in pages) page.Dispose();
        }
    }

    internal void VerifyFireworksRecoveryRange(string png, string browserProject)
    {
        OpenPath(png);
        var original = Current.Doc.FireworksSource!;
        var check = new RangeRecoveryCheck { original = original, editor = this };
        // Reads the first four Fireworks pages through the check object, which also holds the
        // original source for its later checks.
        var frames = Enumerable.Range(0, 4).Select(check.ReadPage).ToArray();
        // Chooses recovery targets for the range 2 to 4 from the first frame's settings and from
        // whether each frame has any text or outlines.
        var targets = FireworksRangeRecoveryIndices(2, 4, frames[0].FrameSettings,
            [.. frames.Select(frame => frame.Text.Length + frame.Outlines.Length > 0)]);
        AddFireworksRecoveryFrames(frames, targets, true, [70, 370, 70, 137]);
        check.Verify();
        // Verify runs again after the browser project opens, so the recovered frames must still
        // check out once another project is open.
        OpenPath(browserProject);
        check.Verify();
    }
}
