/*
 * Runs a scripted self-check of PSD import against one fixture file and stops at the first failed
 * Check. The document is opened, its two-layer stack is inspected, and suffixes and prefixes of
 * the file name then pick which feature branches run. Those branches cover feather, density,
 * disabled masks, raster masks, blend modes, groups, pass-through and group masks. The "feather-"
 * and "disabled-" branches return early. All other paths reopen the same file as an inserted
 * import and undo it with Restore. They then round-trip the project through Pack and Unpack. Some
 * branches finish by driving editor commands such as paint, crop and group opacity, and use the
 * checks to prove undo and reopen.
 */
namespace DirtyRaster;

internal sealed partial class Editor : Form
{
    /// <summary>
    /// The path's file name decides which checks run, and the suffix flags are independent. A name
    /// ending "-pass-groupmask.psd" enables only the group-mask branch, because it does not end
    /// with "-pass.psd". "-groupblend.psd" and "-isolated.psd" both set groupBlend, but only the
    /// first sets groupBlendMode.
    /// </summary>
    internal void VerifyPsdCommands(string path)
    {
        // The later OpenPath(path, true) is expected to keep this same session and grow the stack
        // to four layers. This first call with false therefore has to produce the two-layer
        // document that every following check indexes by position.
        OpenPath(path, false);
        var session = Current;
        var picture = session.Doc;
        Check(picture.Width == 12 && picture.Height == 10 && picture.Layers.Count == 2,
            "PSD document dimensions or layer count changed.");
        // Layer 0 is the backdrop and layer 1 is the imported accent. Every branch below treats
        // them that way.
        var accent = picture.Layers[1];
        Check(picture.Layers[0].Name == "Base" && accent.Name == "Accent" && accent.Bounds == new Rectangle(5, 2, 4, 3),
            "PSD stack order, names or offsets changed.");
        // The sample is kept so that the final reopen check can compare its alpha after Pack and
        // Unpack.
        var sample = accent.Pixels.GetPixel(1, 1);
        Check(sample is { R: 236, A: >= 127 and <= 129 },
            "PSD raster colors or transparency changed.");

        // Feather fixtures end the method here. They never reach the second import or the common
        // undo and round-trip checks.
        if (Path.GetFileName(path).StartsWith("feather-", StringComparison.OrdinalIgnoreCase))
        {
            // The feather can sit either on the first group mask or on the layer itself. The same
            // choice is reused for the edit and for the reopen check.
            bool group = accent.GroupMasks?[0] is not null;
            Check((group ? accent.GroupMasks![0].FeatherRadius : accent.FeatherRadius) == 1,
                "PSD raster mask feather radius was lost.");
            using var rendered = picture.Flatten();
            // This render, taken while the radius is 1, is the reference that the undo-and-reopen
            // check must reproduce exactly.
            int before = rendered.GetPixel(6, 3).ToArgb();

            // Turn the feather off through the editor's own commands.
            if (group)
                SetGroupMask(session, accent, 0, accent.GroupMasks![0] with { FeatherRadius = 0 });
            else
                ChangeLayer(layer => layer.FeatherRadius = 0);
            using (var changed = picture.Flatten())
                Check(changed.GetPixel(6, 3).ToArgb() != before,
                    "Changing feather radius did not change rendering.");

            // Restore undoes the feather edit. The document is then packed and unpacked, so the
            // reopen check covers undo and serialization together.
            Restore();
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            using var final = reopened.Flatten();
            Check((group ? reopened.Active?.GroupMasks?[0]?.FeatherRadius : reopened.Active?.FeatherRadius) == 1
                && final.GetPixel(6, 3).ToArgb() == before,
                "Feather was lost on undo and reopen.");
            Console.WriteLine("PASS: native PSD feather import, rendering, edit, undo and reopen.");
            return;
        }

        // The two density flags come from distinct suffixes, so at most one of these two branches
        // runs for a path.
        bool layerDensity = path.EndsWith("-layer-density.psd", StringComparison.OrdinalIgnoreCase);
        bool groupDensity = path.EndsWith("-group-density.psd", StringComparison.OrdinalIgnoreCase);
        if (layerDensity)
        {
            // A mask sample of 0 at (1,1) would hide the pixel fully. Density 128 is what the next
            // check expects to weaken that.
            Check(accent.MaskDensity == 128 && accent.Mask?.GetPixel(1, 1).R == 0,
                "PSD layer density or underlying samples changed.");
            using var half = new Bitmap(4, 3);
            using (var g = Graphics.FromImage(half))
                accent.Draw(g, new Rectangle(0, 0, 4, 3));
            // The accent pixel alpha is about 128 with a fully hiding sample at half density. The
            // window of 62 to 65 is roughly half of that alpha, so it proves density reduced the
            // mask's strength.
            byte alpha = half.GetPixel(1, 1).A;
            Check(alpha is >= 62 and <= 65,
                "PSD layer density did not reduce mask strength.");
        }
        if (groupDensity)
        {
            var mask = accent.GroupMasks?[0];
            // With an underlying sample of 0, coverage 127 at (6,3) equals 255 minus the density
            // of 128. That shows density is applied on top of the stored samples instead of being
            // baked into them.
            Check(mask is not null && mask.Density == 128 && mask.Samples[0] == 0
                && mask.Coverage(6, 3) == 127 && mask.Coverage(7, 3) == 191,
                "PSD group density or underlying samples changed.");
            using var half = picture.Flatten();
            byte green = half.GetPixel(6, 3).G;
            Check(green is >= 55 and <= 57,
                "PSD group density did not reduce mask strength.");

            // Density is part of Dirty Raster's layer model, not decorative metadata.
            SetGroupMaskDensity(session, accent, 0, 0);
            using (var revealed = session.Doc.Flatten())
                Check(revealed.GetPixel(6, 3).G is >= 47 and <= 49,
                    "Group density edit did not reveal the group.");
            Restore();
            // After Restore the code rereads session.Doc and layer 1 rather than reusing the
            // earlier references.
            picture = session.Doc;
            accent = picture.Layers[1];
            Check(accent.GroupMasks?[0]?.Density == 128,
                "Undo lost the imported group density.");
        }

        // Disabled-mask fixtures also return early, from inside the using block.
        if (Path.GetFileName(path).StartsWith("disabled-", StringComparison.OrdinalIgnoreCase))
        {
            // Disabled masks keep their data on PSD boundaries without applying
            // hidden regions in Dirty Raster's compositor, canvas or export path.
            bool group = accent.GroupMasks?[0] is not null;
            Check(group ? accent.GroupMasks[0].Disabled : accent.Mask is not null && accent.MaskDisabled,
                "PSD disabled mask or its samples were lost.");
            using (var withMask = picture.Flatten())
            {
                // This is the render with the mask disabled. Re-enabling the mask must change it,
                // and the reopened document must reproduce it exactly.
                int visible = withMask.GetPixel(6, 3).ToArgb();
                if (group) ToggleGroupMask(0);
                else ToggleLayerMaskEnabled();
                using (var enabled = picture.Flatten())
                    Check(enabled.GetPixel(6, 3).ToArgb() != visible,
                        "Reenabling the PSD mask did not change rendering.");
                // Restore undoes the toggle. The following checks then require the disabled flag
                // and the unmasked render to survive both undo and Pack/Unpack.
                Restore();
                using var stream = new MemoryStream(session.Doc.Pack(true));
                using var reopened = Picture.Unpack(stream);
                using var final = reopened.Flatten();
                Check((group ? reopened.Active?.GroupMasks?[0]?.Disabled : reopened.Active?.MaskDisabled) == true
                    && final.GetPixel(6, 3).ToArgb() == visible,
                    "Disabled mask did not survive undo and reopen.");
                Console.WriteLine("PASS: native PSD disabled mask import, toggle, render, undo and reopen.");
                return;
            }
        }

        // The suffix "-mask.psd" does not match "-groupmask.psd", because that name has "p" before
        // "mask.psd" rather than "-".
        bool mask8 = path.EndsWith("-mask.psd", StringComparison.OrdinalIgnoreCase);
        if (mask8)
        {
            var imported = accent.Mask;
            // The four mask samples span the values 255, 0, 96 and 64. The message ties them to
            // mask bounds, background and RLE decoding.
            Check(imported is not null && imported.GetPixel(0, 0).R == 255
                && imported.GetPixel(1, 1).R == 0
                && imported.GetPixel(2, 1).R == 96
                && imported.GetPixel(2, 2).R == 64,
                "PSD mask bounds, background or RLE changed.");
            using var rendered = picture.Flatten();
            // Page pixel (6,3) is accent pixel (1,1), where the mask is 0, so it must be fully
            // transparent. Pixel (7,3) takes the 64 sample and pixel (5,2) the 255 sample.
            Check(rendered.GetPixel(6, 3).A == 0
                && rendered.GetPixel(7, 3).A is >= 47 and <= 49
                && rendered.GetPixel(5, 2).A is >= 127 and <= 129,
                "PSD mask coverage did not affect compositing.");
        }

        bool blend = path.EndsWith("-blend.psd", StringComparison.OrdinalIgnoreCase);
        if (blend)
        {
            Check(accent.BlendMode == "multiply",
                "PSD Multiply mode was not mapped.");
            using var flattened = picture.Flatten();
            Color imported = flattened.GetPixel(6, 3);
            Check(imported.R >= 30 && imported.R <= 32
                && imported.G is >= 31 and <= 33
                && imported.B is >= 95 and <= 97
                && imported.A == 255,
                "Multiply did not composite the translucent layer.");

            // The same Picture model must drive flattened export and canvas
            // drawing: PNG is lossless here.
            using (var png = new MemoryStream())
            {
                // The PNG round trip is compared with exact ARGB equality. A lossless format is
                // needed for that comparison to hold.
                EncodeOutput(picture, png, "PNG", 90, 100);
                png.Position = 0;
                using var decoded = new Bitmap(png);
                Check(decoded.GetPixel(6, 3).ToArgb() == imported.ToArgb(),
                    "PNG export lost the layer blend.");
                // Canvas drawing through Picture.Draw must match Flatten bit for bit at the same
                // pixel.
                using var canvas = new Bitmap(picture.Width, picture.Height);
                using (var g = Graphics.FromImage(canvas))
                    picture.Draw(g);
                Check(canvas.GetPixel(6, 3).ToArgb() == imported.ToArgb(),
                    "Canvas and flattened blend differed.");
                // The finally block restores the backdrop's visibility even when the Check inside
                // fails, so later branches still see a visible layer 0.
                try
                {
                    // Multiply is relative to transparency, not black: hiding
                    // the backdrop must reveal the unchanged layer.
                    picture.Layers[0].Visible = false;
                    using var isolated = picture.Flatten();
                    Color value = isolated.GetPixel(6, 3);
                    Check(value.A is >= 127 and <= 129
                        && value.R >= 234,
                        "Multiply changed the layer against transparency.");
                }
                finally { picture.Layers[0].Visible = true; }
            }
        }

        bool groups = path.EndsWith("-groups.psd", StringComparison.OrdinalIgnoreCase);
        if (groups)
        {
            // The accent is stored hidden, and its ancestry is Outer then Inner. The backdrop has
            // no group path at all.
            Check(picture.Layers[0].Visible && picture.Layers[0].GroupPath is null
                && !accent.Visible && accent.GroupPath is { Length: 2 }
                && accent.GroupPath[0] == "Outer" && accent.GroupPath[1] == "Inner",
                "PSD group ancestry or visibility was lost.");
            // The layer panel's first item shows the group path joined with " / ". The check
            // expects the accent to be listed first.
            Check(layers.Items[0].Text == "Outer / Inner / Accent",
                "The layer panel lost the group path.");
            using var rendered = picture.Flatten();
            // Only the backdrop color may appear at (6,3). A hidden ancestor must suppress the
            // child even if the child's own data would draw.
            Check(rendered.GetPixel(6, 3).ToArgb() == Color.FromArgb(32, 64, 192).ToArgb(),
                "A hidden PSD parent allowed the child to render.");
        }

        bool groupBlendMode = path.EndsWith("-groupblend.psd", StringComparison.OrdinalIgnoreCase);
        bool groupBlend = groupBlendMode
            || path.EndsWith("-isolated.psd", StringComparison.OrdinalIgnoreCase);
        if (groupBlend)
        {
            // PSD normal, pass-through and isolated Multiply all import to
            // Dirty Raster's current isolated group blend contract.
            Check(accent.BlendMode == "multiply"
                && accent.IsolatedGroupOpacity is { Length: 2 }
                && accent.IsolatedGroupOpacity[0].HasValue
                && Math.Abs(accent.IsolatedGroupOpacity[0]!.Value - 128f / 255f) < 0.001f
                && accent.IsolatedGroupOpacity[1] is null,
                "PSD Normal and Pass Through groups were not identified.");
            using var composite = picture.Flatten();
            Color grouped = composite.GetPixel(6, 3);
            // A group Multiply fixture expects red near 31. An isolated fixture with a normal
            // group expects red near 83, and the same tolerance of 2 applies to both.
            int expectedRed = groupBlendMode ? 31 : 83;
            // Only groupBlendMode fixtures must carry per-level blend modes. For an
            // "-isolated.psd" file the first operand is true and the rest is skipped.
            Check(!groupBlendMode
                || accent.GroupBlendModes is { Length: 2 }
                && accent.GroupBlendModes[0] == "multiply"
                && accent.GroupBlendModes[1] is null,
                "PSD group Multiply was not imported.");
            // The child blends inside its group before the 128/255 group opacity is applied. The
            // expected red tells whether the child's Multiply escaped to the backdrop.
            Check(Math.Abs(grouped.R - expectedRed) <= 2
                && grouped.G is >= 47 and <= 49
                && grouped.B is >= 143 and <= 146
                && grouped.A == 255,
                "Child Multiply escaped isolation or group opacity was applied incorrectly.");

            // Run the same groups through the real virtual-tile renderer.
            picture.Width = 530;
            // With the page widened to 530 and every layer shifted 507 columns, original columns 5
            // and 6 land on 512 and 513. Those are the two sides of the seam that the check names.
            foreach (var layer in picture.Layers) layer.Bounds.Offset(507, 0);
            using var tiled = picture.Flatten();
            Check(tiled.GetPixel(512, 3).ToArgb() == grouped.ToArgb()
                && tiled.GetPixel(513, 3).ToArgb() == grouped.ToArgb(),
                "A group render changed at a tile boundary.");
            // The shift and the width are undone by hand so that the later insert and round-trip
            // checks see the original 12-pixel page.
            foreach (var layer in picture.Layers) layer.Bounds.Offset(-507, 0);
            picture.Width = 12;
        }

        bool passThrough = path.EndsWith("-pass.psd", StringComparison.OrdinalIgnoreCase);
        if (passThrough)
        {
            // PSD Pass Through group opacity is kept as nested-group
            // metadata, with no isolated coverage.
            Check(accent.PassThroughGroupOpacity is { Length: 2 }
                && accent.PassThroughGroupOpacity[0].HasValue
                && Math.Abs(accent.PassThroughGroupOpacity[0]!.Value - 128f / 255f) < 0.001f
                && accent.PassThroughGroupOpacity[1] is null
                && accent.IsolatedGroupOpacity is null,
                "Partial Pass Through opacity metadata did not import.");
            using var rendered = picture.Flatten();
            Color passed = rendered.GetPixel(6, 3);
            Check(passed.R >= 30 && passed.R <= 32 && passed.G is >= 47 and <= 49
                && passed.B is >= 143 and <= 146 && passed.A == 255,
                "Pass Through child failed to blend with the backdrop.");

            // With the backdrop hidden, the accent alone must keep near-full red with alpha around
            // 64. That is about half its own alpha of roughly 128, so the 50% pass-through opacity
            // was weighted into alpha.
            picture.Layers[0].Visible = false;
            using var alpha = picture.Flatten();
            Color visibleOnly = alpha.GetPixel(6, 3);
            Check(visibleOnly.R is >= 234 and <= 238
                && visibleOnly.A is >= 63 and <= 65,
                "Pass Through color was not weighted by alpha.");
            // This reset has no finally block, so a failed Check above leaves the backdrop hidden.
            picture.Layers[0].Visible = true;

            // Pass Through must render the same across tile seams.
            picture.Width = 530;
            foreach (var layer in picture.Layers) layer.Bounds.Offset(507, 0);
            using var tiled = picture.Flatten();
            Check(tiled.GetPixel(512, 3) == passed
                && tiled.GetPixel(513, 3) == passed,
                "Pass Through opacity changed at a tile edge.");
            foreach (var layer in picture.Layers) layer.Bounds.Offset(-507, 0);
            picture.Width = 12;
        }

        bool groupMask = path.EndsWith("-groupmask.psd", StringComparison.OrdinalIgnoreCase);
        if (groupMask)
        {
            var masks = accent.GroupMasks;
            // Group mask coverage is read in page coordinates. At columns 5, 6 and 7 on row 3 it
            // must be 255, 0 and 128.
            Check(masks is { Length: 2 } && masks[0] is not null && masks[1] is null
                && masks[0]!.Coverage(5, 3) == 255 && masks[0]!.Coverage(6, 3) == 0
                && masks[0]!.Coverage(7, 3) == 128,
                "PSD group mask samples or placement changed.");
            using var revealed = picture.Flatten();
            bool passCase = path.EndsWith("-pass-groupmask.psd", StringComparison.OrdinalIgnoreCase);
            // At column 6 the mask is 0, so only the backdrop green of 64 shows. Column 7 at
            // coverage 128 gives the partial 55 to 57 range.
            Check(Math.Abs(revealed.GetPixel(5, 3).R - (passCase ? 31 : 83)) <= 2
                && revealed.GetPixel(5, 3).G is >= 47 and <= 49
                && revealed.GetPixel(6, 3).G == 64
                && revealed.GetPixel(7, 3).G is >= 55 and <= 57,
                "Group mask coverage did not affect the group composite.");
        }
        // Reopening with true must add the PSD to the current session instead of replacing it,
        // which makes layers 2 and 3 the new copies.
        OpenPath(path, true);
        Check(ReferenceEquals(Current, session) && picture.Layers.Count == 4,
            "PSD import did not insert the complete stack.");
        if (groups)
        {
            // The active layer is expected to be the freshly inserted accent. Its outer group
            // identity must differ from the first import even though the names match.
            var child = picture.Active!;
            Check(child.GroupIds is { Length: 2 } && accent.GroupIds is { Length: 2 }
                && child.GroupIds[0] != accent.GroupIds[0],
                "Repeated PSD imports reused group identities.");
            // Layer 2 is assigned directly, not through a command, into a sibling group that
            // shares the child's outer identity. That makes "Outer" a real shared parent for the
            // hide test.
            var sibling = picture.Layers[2];
            sibling.GroupPath = new[] { "Outer", "Sibling" };
            sibling.GroupIds = [child.GroupIds[0], Guid.NewGuid().ToString("N")];
            // Group level 1 is the outermost ancestor. Hiding it must hide both layers that carry
            // that identity and leave the backdrop untouched.
            SetGroupVisibility(1, false);
            Check(!sibling.Visible && !child.Visible && picture.Layers[0].Visible,
                "Hide parent did not cover the nested group.");
            SetGroupVisibility(1, true);
            // The original accent, with a different outer identity, must stay hidden when the new
            // parent is shown.
            Check(sibling.Visible && child.Visible && !accent.Visible,
                "Show parent crossed into an identically named import.");
            // The first Restore undoes the show, and the check requires both nested layers to be
            // hidden again together. The second Restore undoes the hide.
            Restore();
            Check(!session.Doc.Layers[2].Visible && !session.Doc.Layers[3].Visible,
                "Group visibility did not undo together.");
            Restore();
        }
        // This single Restore must remove the whole four-layer insert in one step.
        Restore();
        Check(session.Doc.Layers.Count == 2, "One undo did not remove the PSD import.");
        if (mask8)
        {
            Check(session.Doc.Layers[1].Mask?.GetPixel(2, 1).R == 96, "Undo lost PSD mask.");
        }
        // Layer bounds and the accent pixel alpha must survive Pack and Unpack after the insert
        // was undone.
        using (var stream = new MemoryStream(session.Doc.Pack(true)))
        using (var reopened = Picture.Unpack(stream))
            Check(reopened.Layers.Count == 2
                && reopened.Layers[1].Bounds == new Rectangle(5, 2, 4, 3)
                && reopened.Layers[1].Pixels.GetPixel(1, 1).A == sample.A,
                "Dirty Raster project did not preserve the imported PSD layers.");
        if (mask8)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            Check(reopened.Layers[1].Mask?.GetPixel(2, 1).R == 96,
                "Reopening lost the PSD raster mask.");
        }
        if (layerDensity)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            Check(reopened.Layers[1].MaskDensity == 128,
                "Layer mask density was lost on reopen.");
        }
        if (groupDensity)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            Check(reopened.Layers[1].GroupMasks?[0]?.Density == 128,
                "Group mask density was lost on reopen.");
        }
        if (blend)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            Check(reopened.Layers[1].BlendMode == "multiply",
                "Undo or reopening lost the PSD blend mode.");
        }
        if (groupBlend)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            Check(reopened.Layers[1].IsolatedGroupOpacity is { Length: 2 }
                && reopened.Layers[1].IsolatedGroupOpacity[0].HasValue
                && Math.Abs(reopened.Layers[1].IsolatedGroupOpacity[0]!.Value - 128f / 255f) < 0.001f
                && reopened.Layers[1].IsolatedGroupOpacity[1] is null,
                "Undo or reopening lost PSD group compositing.");
        }
        if (passThrough)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            Check(reopened.Layers[1].PassThroughGroupOpacity is { Length: 2 }
                && reopened.Layers[1].PassThroughGroupOpacity[0].HasValue
                && Math.Abs(reopened.Layers[1].PassThroughGroupOpacity[0]!.Value - 128f / 255f) < 0.001f
                && reopened.Layers[1].PassThroughGroupOpacity[1] is null,
                "Undo or reopening lost Pass Through opacity.");
        }
        if (groupBlendMode)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            Check(reopened.Layers[1].GroupBlendModes is { Length: 2 }
                && reopened.Layers[1].GroupBlendModes![0] == "multiply"
                && reopened.Layers[1].GroupBlendModes![1] is null,
                "Undo or reopening lost the PSD group blend mode.");
        }
        // The reopened group identities must equal the first import's, because undoing the insert
        // must not rewrite them.
        if (groups)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            var layer = reopened.Layers[1];
            Check(layer.GroupPath is { Length: 2 } && layer.GroupPath[0] == "Outer"
                && layer.GroupPath[1] == "Inner" && !layer.Visible
                && layer.GroupIds is { Length: 2 }
                && layer.GroupIds.SequenceEqual(accent.GroupIds!),
                "Undo or reopening lost PSD group ancestry or visibility.");
        }
        if (groupMask)
        {
            using var stream = new MemoryStream(session.Doc.Pack(true));
            using var reopened = Picture.Unpack(stream);
            Check(reopened.Layers[1].GroupMasks?[0]?.Coverage(7, 3) == 128,
                "Undo or reopening lost the group raster mask.");

            // Choose the group's mask from the UI command path, then prove
            // paint, undo and reopen.
            ChooseGroupMask();
            Check(session.GroupMaskIndex == 0 && tool == "Brush",
                "Group mask edit was not activated.");
            var oldBrush = brushSize.Value;
            // A 1-pixel brush is used so that the stroke reaches only the intended mask sample.
            brushSize.Value = 1;
            // The checkpoint before the stroke is what lets the later Restore undo exactly this
            // paint.
            session.Checkpoint();
            // The point (6.5, 3.5) is the center of pixel (6,3). The stroke must raise that sample
            // from 0 to 255 and leave its neighbor at 128.
            session.Surface.PaintStroke(new PointF(6.5f, 3.5f), new PointF(6.5f, 3.5f));
            Check(session.Doc.Active?.GroupMasks?[0]?.Coverage(6, 3) == 255
                && session.Doc.Active?.GroupMasks?[0]?.Coverage(7, 3) == 128,
                "Painting did not modify the intended group mask sample.");
            using (var paintedStream = new MemoryStream(session.Doc.Pack(true)))
            using (var painted = Picture.Unpack(paintedStream))
                Check(painted.Active?.GroupMasks?[0]?.Coverage(6, 3) == 255,
                    "A painted group mask was lost on reopen.");
            Restore();
            // The brush size is restored after the undo so that later user-facing state is
            // unchanged.
            brushSize.Value = oldBrush;
            Check(session.Doc.Active?.GroupMasks?[0]?.Coverage(6, 3) == 0,
                "Group mask painting did not undo.");

            // Cropping goes through the same command as the UI.
            Crop(new Rectangle(5, 2, 5, 5));
            Check(session.Doc.Active?.GroupMasks?[0]?.Coverage(2, 1) == 128,
                "Cropping did not move the group mask with the page.");
            using (var shifted = session.Doc.Flatten())
                Check(shifted.GetPixel(1, 1).G == 64
                    && shifted.GetPixel(2, 1).G is >= 55 and <= 57,
                    "Cropping lost group mask coverage.");
        }
        if (groupBlend)
        {
            // Zero isolated group opacity is its coverage: every direct child
            // must disappear even though neither child layer metadata changes.
            SetGroupOpacity(1, 0);
            using (var hidden = session.Doc.Flatten())
                Check(hidden.GetPixel(6, 3).ToArgb()
                    == Color.FromArgb(32, 64, 192).ToArgb(),
                    "Zero group opacity did not remove the group from the composite.");
            Restore();
            // The imported opacity of 128/255 is about 50.2%, which GroupPercent must report as 50
            // after undo.
            Check(GroupPercent(session.Doc.Active, 0) == 50,
                "Undo lost the original group opacity.");

            // Pass Through has its own nested metadata. Editing it must retain
            // the parent's imported 50% isolated opacity.
            SetGroupOpacity(2, 25);
            Check(session.Doc.Active?.PassThroughGroupOpacity is { Length: 2 }
                && session.Doc.Active.PassThroughGroupOpacity[0] is null
                && session.Doc.Active.PassThroughGroupOpacity[1] == 0.25f
                && GroupPercent(session.Doc.Active, 0) == 50,
                "Editing the nested Pass Through opacity changed its parent.");
            using (var stream = new MemoryStream(session.Doc.Pack(true)))
            using (var reopened = Picture.Unpack(stream))
                Check(reopened.Active?.PassThroughGroupOpacity is { Length: 2 }
                    && reopened.Active.PassThroughGroupOpacity[0] is null
                    && reopened.Active.PassThroughGroupOpacity[1] == 0.25f,
                    "Reopen lost the edited group opacity.");

            // Full Pass Through opacity leaves no metadata behind.
            SetGroupOpacity(2, 100);
            Check(session.Doc.Active?.PassThroughGroupOpacity is null,
                "Restoring full Pass Through left extra opacity metadata.");
        }
        Console.WriteLine(mask8
            ? "PASS: native PSD raster masks, rendering, undo and round trip."
            : "PASS: native layered PSD.");
    }
}
