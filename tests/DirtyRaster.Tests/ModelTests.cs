/*
 * Tests the raster model end to end: packing and unpacking a layered picture, opening PSD files
 * built by the PsdFile writer, flattening with blend modes, groups, masks and tile seams,
 * blend-mode name handling, and Unpack's refusal of edited documents. Fill and Stack build exact
 * straight-alpha layers that several tests flatten and then check pixel by pixel. Most expected
 * values are worked out from BaseColor and AccentColor, so changing either colour means
 * recomputing those ranges.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace DirtyRaster.Tests;

public class ModelTests
{
    /// <summary>
    /// Base is opaque, and Accent is red at alpha 128 (about 0.502), which makes half-strength
    /// blends easy to trace.
    /// </summary>
    static readonly Color BaseColor = Color.FromArgb(32, 64, 192), AccentColor = Color.FromArgb(128, 236, 0, 0);

    /// <summary>An exact straight-alpha bitmap of one colour (Graphics.Clear would premultiply).</summary>
    static Bitmap Fill(int width, int height, Color color) => Raster.FromBytes(new Size(width, height),
        Enumerable.Range(0, width * height * 4).Select(i => (i % 4) switch { 0 => color.B, 1 => color.G, 2 => color.R, _ => color.A }).ToArray());

    /// <summary>Base over the whole 12×10 page and a translucent red Multiply Accent at (5,2,4,3), both shifted by offset.</summary>
    static Picture Stack(int offset = 0) => new()
    {
        Width = offset == 0 ? 12 : 530, Height = 10,
        Layers = [new Layer("Base", Fill(12, 10, BaseColor), new Rectangle(offset, 0, 12, 10)),
            new Layer("Accent", Fill(4, 3, AccentColor), new Rectangle(offset + 5, 2, 4, 3)) { BlendMode = "multiply" }],
    };

    [Fact]
    public void PackedPictureKeepsLayersMasksSlicesAndRenders()
    {
        // Selected and FrameDelayMs are set to values other than their defaults, so the round trip
        // shows they are stored.
        using var page = new Picture { Width = 64, Height = 48, Selected = 1, FrameDelayMs = 120 };
        var red = Fill(16, 12, Color.Red);
        var mask = new Bitmap(16, 12);
        // The left 8 of the 16 mask columns are black and the rest white, so local columns 0..7
        // hide the layer.
        using (var g = Graphics.FromImage(mask)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 0, 0, 8, 12); }
        // The layer is at (11,9), so the hidden part covers canvas columns 11..18 and the shown
        // part covers 19..26.
        page.Layers.Add(new Layer("Masked layer", red, new Rectangle(11, 9, 16, 12)) { Mask = mask, Opacity = .5f });
        var ellipse = new Layer("Editable ellipse", new Bitmap(1, 1), new Rectangle(40, 20, 16, 16))
        { Kind = "Ellipse", Ink = Color.Blue.ToArgb(), Monochrome = true, Brightness = 24 };
        ellipse.Redraw(); page.Layers.Add(ellipse);
        var notes = new Layer("Notes", new Bitmap(1, 1), new Rectangle(0, 30, 19, 11)) { Kind = "Text", Caption = "Hi", FontSize = 8, Bold = true, TextAlignment = 2 };
        notes.Redraw(); page.Layers.Add(notes);
        page.Slices.Add(new ExportSlice("Masked detail", 11, 9, 16, 12));

        // Pack produces bytes that Unpack reads back from a stream, so this covers the whole saved
        // form.
        using var restored = Picture.Unpack(new MemoryStream(page.Pack()));
        Assert.Equal(["Masked layer", "Editable ellipse", "Notes"], restored.Layers.Select(layer => layer.Name));
        Assert.Equal((64, 48, 1, 120), (restored.Width, restored.Height, restored.Selected, restored.FrameDelayMs));
        // Assert.Equal compares the two collections element by element.
        Assert.Equal(page.Slices, restored.Slices);
        var (masked, shape, text) = (restored.Layers[0], restored.Layers[1], restored.Layers[2]);
        Assert.Equal((new Rectangle(11, 9, 16, 12), .5f), (masked.Bounds, masked.Opacity));
        // Mask column 3 is in the black half and column 12 in the white half.
        Assert.Equal((0, 255), (masked.Mask!.GetPixel(3, 5).R, masked.Mask.GetPixel(12, 5).R));
        Assert.Equal(("Ellipse", true, 24, Color.Blue.ToArgb()), (shape.Kind, shape.Monochrome, shape.Brightness, shape.Ink));
        Assert.Equal(("Text", "Hi", 8f, true, 2), (text.Kind, text.Caption, text.FontSize, text.Bold, text.TextAlignment));

        using var flat = restored.Flatten();
        // (12,11) is local (1,2), under the black part of the mask, so nothing of the layer shows.
        Assert.Equal(0, flat.GetPixel(12, 11).A);
        // (22,11) is local (11,2), under white mask: red at opacity .5 gives an alpha of 127.5,
        // rounded to 128.
        Assert.Equal(Color.FromArgb(128, 255, 0, 0), flat.GetPixel(22, 11));
        // Brightness first, then the Grayscale weights: (24·54 + 24·183 + 255·19) >> 8 = 41.
        Assert.Equal(Color.FromArgb(41, 41, 41).ToArgb(), flat.GetPixel(48, 28).ToArgb());
        // The stored pixels keep full alpha; mask and opacity apply only when flattening.
        Assert.Equal(255, masked.Pixels.GetPixel(1, 1).A);
    }

    [Fact]
    public void PsdOpensLayersMaskBlendAndGroups()
    {
        // GetTempFileName creates an empty file, which Save overwrites; the finally block removes
        // it even when an assert fails.
        string path = Path.GetTempFileName();
        try
        {
            // Mask columns 5..8 of rows 2..4: 255, 0, 96 and 64 in the middle row.
            byte[] samples = [255, 255, 255, 255, 255, 0, 96, 255, 255, 255, 64, 255];
            // Base has no alpha plane, Outer is a Normal folder at opacity 128, and Inner is a
            // closed folder with the default pass key; Accent uses Multiply and a 4×3 user mask.
            new PsdFile(12, 10)
                .Add("Base", new Rectangle(0, 0, 12, 10), BaseColor, alpha: false)
                .Open("Outer", blend: "norm", opacity: 128)
                    .Open("Inner", closed: true)
                        .Add("Accent", new Rectangle(5, 2, 4, 3), AccentColor, blend: "mul ",
                            mask: new PsdMask(new Rectangle(5, 2, 4, 3), samples))
                    .Close()
                .Close()
                .Save(path);
            var (picture, approximate) = Psd.Open(path);
            using (picture)
            {
                Assert.False(approximate);
                Assert.Equal((12, 10, 1), (picture.Width, picture.Height, picture.Selected));
                // The folders do not become layers of their own; they show up only as each
                // member's GroupPath.
                Assert.Equal(["Base", "Accent"], picture.Layers.Select(layer => layer.Name));
                var (background, accent) = (picture.Layers[0], picture.Layers[1]);
                // Even without an alpha channel, Base reads back opaque and exact.
                Assert.Equal(BaseColor.ToArgb(), background.Pixels.GetPixel(3, 7).ToArgb());
                Assert.Null(background.GroupPath);
                Assert.Equal(new Rectangle(5, 2, 4, 3), accent.Bounds);
                Assert.Equal(AccentColor.ToArgb(), accent.Pixels.GetPixel(1, 1).ToArgb());
                Assert.Equal("multiply", accent.BlendMode);
                Assert.Equal(["Outer", "Inner"], accent.GroupPath!);
                // The Normal folder Outer becomes isolated at 128/255, and the pass-through Inner
                // has no isolated opacity (null).
                Assert.Equal([128 / 255f, null], accent.IsolatedGroupOpacity!);
                // The mask samples run row by row over a width of 4, so local (1,1) is sample 5
                // (0), (2,1) is sample 6 (96) and (2,2) is sample 10 (64).
                Assert.Equal([255, 0, 96, 64], new[] { (0, 0), (1, 1), (2, 1), (2, 2) }.Select(p => (int)accent.Mask!.GetPixel(p.Item1, p.Item2).R));
            }
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PsdPixelBudgetCountsAMaskedLayerOnce()
    {
        string path = Path.GetTempFileName();
        try
        {
            // 6000 x 5001 pixels and the 2 x 2 mask stay within the 60-megapixel budget; counting
            // the layer twice would not.
            new PsdFile(6000, 5001)
                .Add("Large", new Rectangle(0, 0, 6000, 5001), BaseColor, alpha: false,
                    mask: new PsdMask(new Rectangle(0, 0, 2, 2), [255, 0, 0, 255]))
                .Save(path);
            // One count is 6000·5001 = 30,006,000 pixels, and twice that is 60,012,000, over the
            // budget; so opening without an exception shows the mask did not double the count.
            var (picture, _) = Psd.Open(path);
            using (picture) Assert.NotNull(Assert.Single(picture.Layers).Mask);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void MultiplyDarkensAnOpaqueBaseAndLeavesTransparencyAlone()
    {
        using var picture = Stack();
        using (var flat = picture.Flatten())
        {
            // (6,3) lies inside Accent's rectangle (columns 5..8, rows 2..4).
            var pixel = flat.GetPixel(6, 3);
            Assert.Equal(255, pixel.A);
            // Multiply gives 236·32/255 ≈ 29.6 for red, and mixing it at alpha 0.502 with Base's
            // 32 gives about 30.8; green and blue become 0.498·64 ≈ 32 and 0.498·192 ≈ 96.
            Assert.InRange(pixel.R, 30, 32); Assert.InRange(pixel.G, 31, 33); Assert.InRange(pixel.B, 95, 97);
            // Column 4 is left of Accent, so Base is untouched there.
            Assert.Equal(BaseColor.ToArgb(), flat.GetPixel(4, 3).ToArgb());
        }
        picture.Layers[0].Visible = false;
        using var alone = picture.Flatten();
        // Over transparency, Multiply leaves Accent's own colour and alpha, with no darkening.
        Assert.InRange(alone.GetPixel(6, 3).A, 127, 129); Assert.True(alone.GetPixel(6, 3).R >= 234);
    }

    /// <summary>
    /// Accent sits in Outer / Inner. Isolated: the child's Multiply meets only transparency inside
    /// the group (R≈83); Multiply on the group itself, or a Pass Through group, reaches the base
    /// (R≈31). A group mask of 255, 0, 128 over columns 5..7 must leave column 6 exactly Base.
    /// </summary>
    [Theory]
    [InlineData(false, null, false, 83)]
    [InlineData(false, "multiply", false, 31)]
    [InlineData(true, null, false, 31)]
    [InlineData(false, null, true, 83)]
    public void GroupBlendsStayInTheirGroupAndMatchAcrossTileSeams(bool passThrough, string? groupMode, bool masked, int red)
    {
        // Each call builds a new Stack, so the untiled and shifted pictures share no bitmaps.
        Picture Grouped(int offset)
        {
            var picture = Stack(offset);
            var accent = picture.Layers[1];
            accent.GroupPath = ["Outer", "Inner"];
            // There is one id for each GroupPath level, in the same order.
            accent.GroupIds = ["a0000000000000000000000000000000", "b0000000000000000000000000000000"];
            if (passThrough) accent.PassThroughGroupOpacity = [128 / 255f, null];
            else accent.IsolatedGroupOpacity = [128 / 255f, null];
            if (groupMode != null) accent.GroupBlendModes = [groupMode, null];
            // The group mask starts at column offset + 5, so it moves along with the layers in the
            // shifted case.
            if (masked) accent.GroupMasks = [new GroupRasterMask(offset + 5, 0, 3, 10, 3, 1, 255, [255, 0, 128]), null];
            return picture;
        }
        using var untiled = Grouped(0);
        using var flat = untiled.Flatten();
        // Column 6 has mask 0 when masked, so column 5 (mask 255) carries the blended value
        // instead.
        var pixel = flat.GetPixel(masked ? 5 : 6, 3);
        Assert.InRange(pixel.R, red - 2, red + 2);
        // Isolated case: Accent at the group opacity 128/255 has alpha ≈ 0.251, so green is
        // 0.749·64 ≈ 48 and red is 0.251·236 + 0.749·32 ≈ 83.
        Assert.Equal(255, pixel.A); Assert.InRange(pixel.G, 47, 49);
        Assert.InRange(pixel.B, 143, 146);
        if (masked)
        {
            Assert.Equal(BaseColor.ToArgb(), flat.GetPixel(6, 3).ToArgb());
            // A mask of 128 halves the group alpha to about 0.126, so green is 0.874·64 ≈ 56.
            Assert.InRange(flat.GetPixel(7, 3).G, 55, 57);
        }
        // Columns 4, 5 and 6 become 511, 512 and 513, either side of the 512-pixel tile edge.
        using var shifted = Grouped(507);
        // At offset 507 the picture is 530 wide, so Accent spans columns 512..515 and the flatten
        // crosses a tile edge inside it.
        using var tiled = shifted.Flatten();
        Assert.Equal(flat.GetPixel(4, 3), tiled.GetPixel(511, 3));
        Assert.Equal(flat.GetPixel(5, 3), tiled.GetPixel(512, 3));
        Assert.Equal(flat.GetPixel(6, 3), tiled.GetPixel(513, 3));
    }

    /// <summary>(204,51,153) over (102,153,51), both opaque, per the W3C blend formulas.</summary>
    [Theory]
    [InlineData("screen", 224, 173, 173)]
    [InlineData("overlay", 163, 92, 61)]
    [InlineData("darken", 102, 51, 51)]
    [InlineData("lighten", 204, 153, 153)]
    [InlineData("color-dodge", 255, 191, 128)]
    [InlineData("color-burn", 64, 0, 0)]
    [InlineData("hard-light", 194, 61, 92)]
    [InlineData("soft-light", 138, 116, 64)]
    [InlineData("difference", 102, 102, 102)]
    [InlineData("exclusion", 143, 143, 143)]
    [InlineData("hue", 190, 88, 156)]
    [InlineData("saturation", 90, 166, 13)]
    [InlineData("color", 222, 69, 171)]
    [InlineData("luminosity", 84, 135, 33)]
    public void BlendModesFollowTheirFormulas(string mode, int red, int green, int blue)
    {
        // The 2×1 target is the backdrop; only its column 1 is under the layer.
        using var target = Fill(2, 1, Color.FromArgb(102, 153, 51));
        using var layer = new Layer("Top", Fill(1, 1, Color.FromArgb(204, 51, 153)), new Rectangle(1, 0, 1, 1)) { BlendMode = mode };
        // Screen, for example, gives a red of 204 + 102 − 204·102/255 ≈ 224.4, and difference
        // gives |204 − 102| = 102 in every channel.
        BlendModes.Draw(target, layer, layer.Bounds);
        var pixel = target.GetPixel(1, 0);
        Assert.InRange(pixel.R, red - 1, red + 1); Assert.InRange(pixel.G, green - 1, green + 1); Assert.InRange(pixel.B, blue - 1, blue + 1);
        // Column 0 lies outside layer.Bounds, so Draw must leave it exactly as it was.
        Assert.Equal(Color.FromArgb(102, 153, 51).ToArgb(), target.GetPixel(0, 0).ToArgb());
    }

    [Fact]
    public void NormalizeAndPsdKeysKeepOnlyKnownModes()
    {
        // Empty, blank, unknown and unsupported names all fall back to source-over, and "Normal"
        // shows the fallback ignores case.
        foreach (var mode in new[] { null, "", "  ", "normal", "Normal", "lighter", "bogus" })
            Assert.Equal("source-over", BlendModes.Normalize(mode));
        // Surrounding spaces are trimmed and case is folded before the name is matched.
        Assert.Equal("color-dodge", BlendModes.Normalize(" Color-Dodge "));
        // Each option key is already in normal form, so normalising it changes nothing.
        Assert.All(BlendModes.Options, option => Assert.Equal(option.Key, BlendModes.Normalize(option.Key)));
        Assert.Equal(BlendModes.Options.Length, BlendModes.Options.Select(option => option.Key).Distinct().Count());
        // Keys with no mapping give null, and "MUL " giving null while "mul " gives multiply shows
        // the PSD keys are matched case-sensitively.
        Assert.Equal(["source-over", "multiply", "color-dodge", "color-burn", "exclusion", "luminosity", null, null, null],
            new[] { "norm", "mul ", "div ", "idiv", "smud", "lum ", "pass", "diss", "MUL " }.Select(BlendModes.FromPsd));
    }

    /// <summary>
    /// A packed one-layer picture in an isolated Multiply group is edited in its document.json;
    /// "accept" changes only the layer's mode, which Unpack normalises.
    /// </summary>
    [Theory]
    [InlineData("accept")]
    [InlineData("version")]
    [InlineData("size")]
    [InlineData("opacity")]
    [InlineData("unnormalized group mode")]
    [InlineData("group mode without isolation")]
    [InlineData("ids without path")]
    [InlineData("pass-through opacity")]
    public void UnpackRefusesInvalidDocuments(string edit)
    {
        // One layer in one isolated Multiply group at half opacity is the valid starting point
        // that each case then breaks.
        using var picture = new Picture { Width = 4, Height = 4 };
        picture.Layers.Add(new Layer("Only", Fill(4, 4, Color.Red), new Rectangle(0, 0, 4, 4))
        {
            GroupPath = ["Group"], GroupIds = ["c0000000000000000000000000000000"],
            IsolatedGroupOpacity = [.5f], GroupBlendModes = ["multiply"],
        });
        using var original = new ZipArchive(new MemoryStream(picture.Pack()));
        JsonNode document;
        using (var json = original.GetEntry("document.json")!.Open()) document = JsonNode.Parse(json)!;
        var layer = document["Layers"]![0]!;
        // Each case except accept changes exactly one field of the parsed JSON.
        switch (edit)
        {
            case "accept": layer["BlendMode"] = " Screen"; break;
            case "version": document["Version"] = 2; break;
            case "size": document["Width"] = 0; break;
            case "opacity": layer["Opacity"] = 1.5; break;
            // Unlike the layer mode, a group mode written as "Multiply" is refused rather than
            // normalised.
            case "unnormalized group mode": layer["GroupBlendModes"] = new JsonArray("Multiply"); break;
            // A group blend mode is set while the isolated opacity for that level becomes null.
            case "group mode without isolation": layer["IsolatedGroupOpacity"] = new JsonArray((JsonNode?)null); break;
            // The GroupIds stay while the path is removed.
            case "ids without path": layer["GroupPath"] = null; break;
            // A pass-through opacity of 2 is added beside the existing isolated opacity.
            case "pass-through opacity": layer["PassThroughGroupOpacity"] = new JsonArray(2); break;
        }
        var edited = new MemoryStream();
        // leaveOpen keeps the edited stream usable after the archive is disposed, and disposing
        // the archive writes the zip directory that Unpack needs.
        using (var copy = new ZipArchive(edited, ZipArchiveMode.Create, true))
            foreach (var entry in original.Entries)
            {
                // Every entry keeps its name; only document.json gets new content.
                using var target = copy.CreateEntry(entry.FullName).Open();
                if (entry.FullName == "document.json") { var bytes = System.Text.Encoding.UTF8.GetBytes(document.ToJsonString()); target.Write(bytes, 0, bytes.Length); }
                else using (var source = entry.Open()) source.CopyTo(target);
            }
        // The stream is rewound because writing left it at its end.
        edited.Position = 0;
        // Each invalid edit must fail with InvalidDataException, not any other exception type.
        if (edit != "accept") { Assert.Throws<InvalidDataException>(() => Picture.Unpack(edited)); return; }
        using var restored = Picture.Unpack(edited);
        Assert.Equal(("screen", "multiply"), (restored.Layers[0].BlendMode, restored.Layers[0].GroupBlendModes![0]));
    }
}
