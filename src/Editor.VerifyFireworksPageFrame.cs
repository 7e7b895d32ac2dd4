/*
 * Exercises Fireworks PNG frame handling inside the editor: it opens a source PNG, reads single
 * frames of its one page, and checks that each frame carries only its own text and outlines. It
 * then runs the PNG-sequence, GIF and animated-PNG exporters into memory streams and inspects zip
 * entries, the JSON manifest, raw GIF and PNG header bytes and decoded pixels for numbering,
 * names, delays, play counts, trimming and transparency. Last, it turns frames into editable pages
 * and reopens a separately saved project to confirm the edited fourth frame and the untouched
 * source bytes. The steps run in order because later ones depend on Current and on the project
 * members added earlier.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace DirtyRaster;

sealed partial class Editor : Form
{
    internal void VerifyFireworksPageFrame(string png, string browserProject)
    {
        OpenPath(png);
        var full = Current;
        var source = full.Doc.FireworksSource;
        // With no hold the interval comes from the rate (20 fps gives 1000 / 20 = 50 ms); a
        // non-zero hold such as 350 ms wins over the 200 ms that 5 fps would give.
        Check(FireworksFrameInterval(20, 0) == 50 && FireworksFrameInterval(5, 350) == 350, "A Fireworks frame hold should override the preview frame rate.");
        // The third argument is a zero-based frame index, so these are frames 1, 2, 4 and 5;
        // Single() expects the read to yield exactly one page.
        var frame1 = FireworksPng.ReadNames(source, null, 0).Pages.Single();
        var frame2 = FireworksPng.ReadNames(source, null, 1).Pages.Single();
        var frame4 = FireworksPng.ReadNames(source, null, 3).Pages.Single();
        var frame5 = FireworksPng.ReadNames(source, null, 4).Pages.Single();
        Check(frame1.Frames == 4 && frame1.Text.Length == 0 && frame1.Outlines.Length == 0 &&
              frame2.Text.Any(item => item.Caption == "Home") && !frame2.Text.Any(item => item.Caption == "item 1") &&
              frame4.Text.Any(item => item.Caption == "item 1") && frame4.Outlines.Length > frame2.Outlines.Length &&
              frame5.Text.Length == 0 && frame5.Outlines.Length == 0,
            "Fireworks page frames mixed their objects.");
        // Both previews must keep the source canvas size, and rendering must not add members to
        // the project.
        using (var first = RenderFireworksPreview(frame1, null))
        using (var later = RenderFireworksPreview(frame4, null))
            Check(first.Size == new Size(570, 113) && later.Size == first.Size && !HasArtwork(first) && HasArtwork(later) &&
                  full.Project.Members.Count == 1, "Fireworks playback rendered the wrong frame or modified the source project.");
        using (var output = new MemoryStream())
        {
            // Indices 0 and 2 pick the first and third array entries, so files are numbered index
            // + 1. The 0 ms delay for entry 0 falls back to the 16 fps rate (1000 / 16 = 62.5,
            // expected as 63), while entry 2 keeps its 250 ms hold.
            WriteFireworksFrames([frame1 with { Width = 800 }, frame2, frame4 with { Width = 800 }], [0, 2], 16, [0, 370, 250], output);
            // The stream must be rewound before ZipArchive can read what was just written.
            output.Position = 0;
            using var archive = new ZipArchive(output, ZipArchiveMode.Read);
            Check(archive.Entries.Select(entry => entry.Name).SequenceEqual(["frame-001.png", "frame-003.png", "frames.json"]),
                "The PNG sequence did not preserve frame numbering.");
            using var manifestStream = archive.GetEntry("frames.json")!.Open();
            using var manifest = JsonDocument.Parse(manifestStream);
            var frames = manifest.RootElement.GetProperty("frames");
            Check(manifest.RootElement.GetProperty("version").GetInt32() == 1 && frames.GetArrayLength() == 2 &&
                  frames[0].GetProperty("frame").GetInt32() == 1 && frames[0].GetProperty("delayMs").GetInt32() == 63 &&
                  frames[1].GetProperty("frame").GetInt32() == 3 && frames[1].GetProperty("delayMs").GetInt32() == 250 &&
                  frames[1].GetProperty("file").GetString() == "frame-003.png" &&
                  frames[0].GetProperty("name").GetString() == "Symbol" &&
                  frames[1].GetProperty("name").GetString() == "Tab 2",
                "The sequence manifest did not preserve frame names and timing.");
            using var firstImage = archive.Entries[0].Open();
            using var thirdImage = archive.Entries[1].Open();
            using var decodedFirst = new Bitmap(firstImage);
            using var decodedThird = new Bitmap(thirdImage);
            // The first frame has no artwork, so its corner stays fully transparent; the third
            // must contain at least one pixel with non-zero alpha.
            Check(decodedFirst.Size == new Size(400, 57) && decodedThird.Size == decodedFirst.Size &&
                  decodedFirst.GetPixel(0, 0).A == 0 && Enumerable.Range(0, decodedThird.Height).Any(y =>
                      Enumerable.Range(0, decodedThird.Width).Any(x => decodedThird.GetPixel(x, y).A != 0)),
                "The PNG sequence lost full canvas dimensions, artwork, or transparency.");
        }

        // Expected results: unsafe characters become underscores, a name made only of dots adds no
        // suffix, and a long name keeps its first 79 characters while the emoji is dropped.
        Check(FireworksFrameFile(0, "../A:B?") == "frame-001-_A_B_.png" &&
              FireworksFrameFile(0, "...") == "frame-001.png" &&
              FireworksFrameFile(0, new string('a', 79) + "😀") == "frame-001-" + new string('a', 79) + ".png",
              "Named PNG export did not make a portable filename.");
        using (var output = new MemoryStream())
        {
            // The last argument turns on named files; only indices 0 and 3 are exported, so the
            // repeated second entry produces no file.
            WriteFireworksFrames([frame1, frame2, frame2, frame4], [0, 3], 4, [0, 0, 0, 0], output, 50, false, 0, true);
            output.Position = 0;
            using var archive = new ZipArchive(output);
            string[] names = ["frame-001-Symbol.png", "frame-004-Tab 3.png"];
            using (var stream = archive.GetEntry("frames.json")!.Open())
            using (var manifest = JsonDocument.Parse(stream))
                Check(archive.Entries.Select(entry => entry.Name).SequenceEqual(names.Append("frames.json")) &&
                      manifest.RootElement.GetProperty("frames").EnumerateArray()
                          .Select(entry => entry.GetProperty("file").GetString()).SequenceEqual(names),
                    "Named PNG filenames did not match the native archive manifest.");
        }

        using (var output = new MemoryStream())
        {
            // GIF delays are stored in hundredths of a second: 70 ms gives 7, 370 ms gives 37, and
            // the 0 ms entry falls back to 4 fps, 250 ms, giving 25.
            WriteFireworksAnimation([frame4, frame1, frame2], [0, 1, 2], 4, [70, 370, 0], output, false, 0, 50);
            output.Position = 0;
            using var image = Image.FromStream(output);
            var dimension = FrameDimension.Time;
            // 0x5100 is the GDI+ frame-delay property, one 32-bit value per frame, hence the
            // 12-byte minimum for three frames.
            var delays = image.GetPropertyItem(0x5100)?.Value;
            Check(image.Size == new Size(285, 57) && image.GetFrameCount(dimension) == 3 && delays is not null &&
                  delays.Length >= 12 && BitConverter.ToInt32(delays, 0) == 7 &&
                  BitConverter.ToInt32(delays, 4) == 37 && BitConverter.ToInt32(delays, 8) == 25,
                "Animated GIF lost the shared canvas, frame order, or preview delays.");
            // Frame 1 follows the fourth Fireworks frame and has no artwork, so a transparent
            // pixel here shows the earlier frame was not carried over.
            image.SelectActiveFrame(dimension, 1);
            using var second = new Bitmap(image);
            Check(second.GetPixel(150, 25).A == 0, "A transparent GIF frame retained the previous image.");
        }

        foreach (var play in new[] { 0, 1, 3 })
        {
            using var output = new MemoryStream();
            WriteFireworksAnimation([frame1, frame2], [0, 1], 4, [0, 0], output, false, play, 100);
            var bytes = output.ToArray().AsSpan();
            var playIndex = bytes.IndexOf("NETSCAPE2.0"u8);
            // The loop count sits 13 bytes after the start of the 11-byte NETSCAPE2.0 identifier.
            // A single play writes no loop block; otherwise the count stored is play - 1 (0 stays
            // 0, meaning forever; 3 becomes 2).
            Check(play == 1 ? playIndex < 0 :
                      playIndex >= 0 && BinaryPrimitives.ReadUInt16LittleEndian(bytes[(playIndex + 13)..]) == Math.Max(0, play - 1),
                "GIF play count did not match the export setting.");

            using (var frames = new MemoryStream())
            {
                WriteFireworksAnimation([frame1, frame2], [0, 1], 4, [0, 0], frames, true, play, 100);
                var data = frames.ToArray().AsSpan();
                // After the 8-byte signature and the 25-byte IHDR chunk, the acTL type lands at
                // bytes 37 to 41; its play count follows the 4-byte frame count at byte 45 and is
                // stored unchanged.
                Check(data[37..41].SequenceEqual("acTL"u8) &&
                      BinaryPrimitives.ReadUInt32BigEndian(data[45..]) == play,
                    "Animated PNG play count did not match the export setting.");
            }
        }

        using (var output = new MemoryStream())
        {
            WriteFireworksAnimation([frame4, frame1, frame2], [0, 1, 2], 4, [73, 370, 0], output, true, 0, 50);
            output.Position = 0;
            // Only the default image is read here, so the file must still decode as an ordinary
            // PNG at the 285 × 57 size.
            using (var opened = new Bitmap(output))
                Check(opened.Size == new Size(285, 57), "The first animated PNG frame could not be opened as a PNG.");
            // These variables let the encoded output, and a copy encoded with optimize off, be
            // written to disk for outside inspection.
            if (Environment.GetEnvironmentVariable("DIRTY_RASTER_APNG_NATIVE_OUTPUT") is { } path)
                File.WriteAllBytes(path, output.ToArray());
            if (Environment.GetEnvironmentVariable("DIRTY_RASTER_APNG_FAST_OUTPUT") is { } fastPath)
            {
                using var fast = File.Create(fastPath);
                WriteFireworksAnimation([frame4, frame1, frame2], [0, 1, 2], 4, [73, 370, 0], fast, true, 0, 50, optimize: false);
            }
        }

        // The points span a 0 to 10 000 square; the test later expects the tile to render partly
        // transparent.
        var small = new FireworksOutline("Tile", new Rectangle(3, 2, 2, 2), [new(0, 0), new(10_000, 0),
            new(10_000, 10_000), new(0, 10_000)], [], null, null, false, 0x60336699, 0, 0, false, null, null, null, 0, true);
        var firstFrame = frame1 with { Width = 20, Height = 12, Outlines = [small] };
        var secondFrame = firstFrame with { Outlines = [small with { Bounds = new(10, 7, 2, 2) }] };
        using (var output = new MemoryStream())
        {
            // Trimming keeps the union of both tiles, x 3 to 12 and y 2 to 9 (9 × 7), and adds 3
            // pixels of padding per side for 15 × 13. The crop records the union's top-left in
            // source coordinates.
            WriteFireworksFrames([firstFrame, secondFrame], [0, 1], 4, [0, 0], output, 100, true, 3);
            output.Position = 0;
            using var archive = new ZipArchive(output);
            using var manifestStream = archive.GetEntry("frames.json")!.Open();
            using var manifest = JsonDocument.Parse(manifestStream);
            var crop = manifest.RootElement.GetProperty("crop");
            using var firstStream = archive.Entries[0].Open();
            using var secondStream = archive.Entries[1].Open();
            using var first = new Bitmap(firstStream);
            using var second = new Bitmap(secondStream);
            using var rendered = RenderFireworksPreview(secondFrame, 100);
            var exportedAlpha = rendered.GetPixel(10, 7).A;
            // Each tile moves by minus the crop plus the padding: (3, 2) lands at (3, 3) and (10,
            // 7) lands at (10, 8).
            Check(first.Size == new Size(15, 13) && second.Size == first.Size &&
                  manifest.RootElement.GetProperty("padding").GetInt32() == 3 &&
                  crop.GetProperty("x").GetInt32() == 3 && crop.GetProperty("y").GetInt32() == 2 &&
                  exportedAlpha is > 0 and < 0xFF &&
                  first.GetPixel(0, 0).A == 0 && first.GetPixel(3, 3).A == exportedAlpha &&
                  second.GetPixel(0, 0).A == 0 && second.GetPixel(10, 8).A == exportedAlpha,
                $"Export trim mismatch: {first.Size}, {second.Size}, {crop}, alpha {first.GetPixel(0, 0).A}/{second.GetPixel(0, 0).A}/{second.GetPixel(7, 5).A}.");
        }

        // Both the GIF (false) and APNG (true) paths must size their canvas to the same trimmed 15
        // × 13 area.
        foreach (var shared in new[] { false, true })
        {
            using var output = new MemoryStream();
            WriteFireworksAnimation([firstFrame, secondFrame], [0, 1], 4, [0, 0], output, shared, 0, 100, true, 3);
            output.Position = 0;
            using var opened = new Bitmap(output);
            Check(opened.Size == new Size(15, 13), "The animation did not use the common trimmed dimensions.");
        }

        using (var output = new MemoryStream())
        {
            // Frame 0 has a black first column and red elsewhere, and frame 1 alternates black and
            // white columns, so the two differ in columns 1 to 7; the test expects both fcTL
            // chunks to use the full width of 8.
            AnimatedPng.Write(output, 8, 4, 2, index =>
            {
                var frame = new Bitmap(8, 4);
                for (var y = 0; y < 4; y++)
                    for (var x = 0; x < 8; x++)
                        frame.SetPixel(x, y, index == 0 && x > 0 ? Color.Red : x % 2 == 0 ? Color.Black : Color.White);
                return (frame, 70);
            }, 0, true);
            var bytes = output.ToArray().AsSpan();
            var widths = new List<int>();
            // The walk starts after the 8-byte signature; each chunk takes its data length plus 12
            // bytes for length, type and CRC, and an fcTL width follows its 4-byte sequence
            // number.
            for (var index = 8; index < bytes.Length;)
            {
                var length = BinaryPrimitives.ReadInt32BigEndian(bytes[index..]);
                if (bytes.Slice(index + 4, 4).SequenceEqual("fcTL"u8))
                    widths.Add(BinaryPrimitives.ReadInt32BigEndian(bytes[(index + 12)..]));
                index += length + 12;
            }
            Check(widths.SequenceEqual([8, 8]), "The encoder did not choose the smaller full-width APNG frame.");
        }

        // Captures the "item 1" bounds and the layer kinds from this recovered page so the
        // reopened project can be compared against them.
        AddFireworksRecoveryPage(frame4, [.. frame4.Text.Cast<IFireworksObject>(), .. frame4.Outlines], " - frame 4");
        var editableText = Current.Doc.Layers.Single(layer => layer.Kind == "Text" && layer.Caption == "item 1");
        var bounds = editableText.Bounds;
        var initialKinds = Current.Doc.Layers.Select(layer => layer.Kind).ToArray();
        // Reselects the source page before the batch recovery call.
        tabs.SelectedTab = full.Page;
        var batchFrame = FireworksPng.ReadNames(source, null, 2).Pages.Single();
        AddFireworksRecoveryFrames([frame1, frame2, batchFrame, frame4], [1, 2, 3]);
        string[] expectedRecovered = ["Page 1 - frame 2", "Page 1 - frame 3", "Page 1 - frame 4"];
        // Member 0 is the source and member 1 the page added above, so the batch pages start at
        // index 2; focus is expected on the first of them.
        Check(full.Project.Members.Skip(2).Select(member => member.Doc.Title).SequenceEqual(expectedRecovered) &&
              Current == full.Project.Members[2],
            "Native batch recovery did not create the supported frames in order.");
        OpenPath(browserProject);
        Check(Current.Project.Members.Skip(2).Select(member => member.Doc.Title).SequenceEqual(expectedRecovered),
            "The browser batch did not reopen with all three supported frames.");
        var recovered = Current.Doc;
        // The reopened fourth frame must keep the canvas, layer order and the bounds of the
        // renamed text, and member 0 must still hold the original PNG bytes.
        Check(recovered.Title == "Page 1 - frame 4" && recovered.Width == 570 && recovered.Height == 113 &&
              recovered.Layers.Select(layer => layer.Kind).SequenceEqual(initialKinds) &&
              recovered.Layers.Any(layer => layer.Kind == "Text" && layer.Caption == "Edited menu item" && layer.Bounds == bounds) &&
              recovered.Layers.Any(layer => layer.Kind == "Text" && layer.Caption == "item 2") &&
              Current.Project.Members[0].Doc.FireworksSource.SequenceEqual(source),
            "The edited fourth frame lost its canvas, objects, order, or retained PNG.");
        Console.WriteLine("PASS: Distinct Fireworks page frames and editable fourth frame reopened.");

        // Reports whether any pixel has non-zero alpha, scanning row by row with GetPixel.
        bool HasArtwork(Bitmap image) => Enumerable.Range(0, image.Height).Any(y =>
            Enumerable.Range(0, image.Width).Any(x => image.GetPixel(x, y).A != 0));
    }
}
