/*
 * Builds the editor window's menus, tool switching, inspector panel, layer list, status text,
 * keyboard handling and image export. RefreshUI rebuilds the layer list and then calls
 * RefreshInspector, RefreshOutput and UpdateCaption, so one call brings every panel in line with
 * the current session. Export picks a file, then EncodeOutput sizes the output with OutputSize,
 * flattens and scales the document, and hands the result to Encode. For keys, HandleKeys marks
 * tool letters as suppressed, OnKeyDown records that, and ProcessDialogChar drops the character so
 * it does not reach the menu mnemonics. The last helpers decide whether a Fireworks preview can be
 * replaced or a Fireworks page loaded into the current document.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace DirtyRaster;

sealed partial class Editor : Form
{
    /// <summary>
    /// Each Entry call ties a caption to an action and, where one is given, a shortcut. Related
    /// commands share one method and differ only by the argument they pass.
    /// </summary>
    void BuildMenus()
    {
        var file = Menu("&File"); Entry(file, "&New…", NewPicture, Keys.Control | Keys.N); Entry(file, "&Open…", () => Open(), Keys.Control | Keys.O); Entry(file, "&Import as layer…", () => Open(true), Keys.Control | Keys.I); Entry(file, "&Save", () => Save(), Keys.Control | Keys.S); Entry(file, "Save &as…", () => Save(true), Keys.Control | Keys.Shift | Keys.S); Entry(file, "&Export…", Export, Keys.Control | Keys.Shift | Keys.E); Entry(file, "&Close project", CloseTab, Keys.Control | Keys.W); Entry(file, "Replace Fireworks preview with PSD…", ChooseFireworksPsd); Entry(file, "Load PSD into blank Fireworks page…", () => ChooseFireworksPsd(true)); Entry(file, "Load PSDs into blank Fireworks pages…", ChooseFireworksPsdBatch); Entry(file, "Recover Fireworks text…", ChooseFireworksText); Entry(file, "Recover Fireworks objects…", ChooseFireworksObjects); Entry(file, "Recover Fireworks page frame.", ChooseFireworksPageFrame); Entry(file, "Preview Fireworks page frames.", PreviewFireworksPageFrames); Entry(file, "Preview Fireworks symbol frames.", PreviewFireworksSymbolFrames); Entry(file, "Recover Fireworks symbol frame.", ChooseFireworksSymbolFrame); Entry(file, "Recover Fireworks outlines…", ChooseFireworksOutlines); Entry(file, "Inspect Fireworks source…", InspectFireworksSource); Entry(file, "Save original Fireworks PNG…", SaveFireworksSource);
        // Undo and redo both go through Restore (false undoes, true redoes), and cut and copy both
        // go through Copy, which is told whether to remove the pixels.
        var edit = Menu("&Edit"); Entry(edit, "&Undo", () => Restore(false), Keys.Control | Keys.Z); Entry(edit, "&Redo", () => Restore(true), Keys.Control | Keys.Y); Entry(edit, "Cu&t pixels", () => Copy(true), Keys.Control | Keys.X); Entry(edit, "&Copy pixels", () => Copy(false), Keys.Control | Keys.C); Entry(edit, "&Paste as layer", Paste, Keys.Control | Keys.V); Entry(edit, "Clear selected pixels", ClearPixels, Keys.Delete); Entry(edit, "Preferences…", Preferences); Entry(edit, "Header artwork…", HeaderArtwork); Entry(edit, "Use bundled header artwork", ShowBundledHeader); Entry(edit, "Use saved custom header", ShowSavedHeader);
        // Select All builds a region over the whole canvas and does nothing when no document is
        // open.
        var select = Menu("&Select"); Entry(select, "All", () => { if (Current is { } c) SetSelection(new Region(new Rectangle(0, 0, c.Doc.Width, c.Doc.Height))); }, Keys.Control | Keys.A); Entry(select, "Deselect", Deselect, Keys.Control | Keys.D); Entry(select, "Reselect", Reselect, Keys.Control | Keys.Shift | Keys.D); Entry(select, "Move selection outline…", ChooseMoveSelection); Entry(select, "Flip selection outline horizontally", () => FlipSelection(true)); Entry(select, "Flip selection outline vertically", () => FlipSelection(false)); Entry(select, "Rotate selection outline right", () => RotateSelection(true)); Entry(select, "Rotate selection outline left", () => RotateSelection(false)); Entry(select, "Scale selection outline…", ChooseScaleSelection); Entry(select, "Align selection outline to canvas…", () => ChooseAlignSelection(false)); Entry(select, "Align selection outline to layer…", () => ChooseAlignSelection(true)); Entry(select, "Invert", InvertSelection, Keys.Control | Keys.Shift | Keys.I); Entry(select, "Layer bounds", SelectLayerBounds); Entry(select, "Layer pixels", SelectLayerPixels); Entry(select, "Layer mask pixels", SelectLayerMaskPixels); Entry(select, "Layer mask coverage range…", () => ChooseOpacityRange(true, true)); Entry(select, "Group mask pixels", () => ChooseGroupMask(GroupMaskAction.SelectPixels)); Entry(select, "Group mask coverage range…", () => ChooseGroupMask(GroupMaskAction.SelectRange)); Entry(select, "Group bounds", () => ChooseSelectGroup(false, false)); Entry(select, "Group pixels", () => ChooseSelectGroup(true, false)); Entry(select, "Group opacity range…", () => ChooseSelectGroup(true, true)); Entry(select, "Canvas pixels", SelectCanvasPixels); Entry(select, "Canvas opacity range…", () => ChooseOpacityRange(false, false)); Entry(select, "Layer opacity range…", () => ChooseOpacityRange(true, false));
        // Image size and canvas size share ResizeImage, which is told which of the two to change.
        var image = Menu("&Image"); Entry(image, "Image size…", () => ResizeImage(true)); Entry(image, "Canvas size…", () => ResizeImage(false)); Entry(image, "Crop to selection", CropSelection);
        // The outline toggle flips one editor-wide flag and repaints only the current surface.
        var slices = Menu("&Slices"); Entry(slices, "Add slice…", () => EditSlice(false)); Entry(slices, "Edit slice…", () => EditSlice(true)); Entry(slices, "Delete slice…", DeleteSlice); Entry(slices, "Show or hide outlines", () => { showSlices = !showSlices; Current?.Surface.Invalidate(); }); Entry(slices, "Export PNG slices as ZIP…", ExportSlices);
        // Group moves pass +1 or -1. Remove mask disposes the mask bitmap before dropping it,
        // clears MaskDisabled so a later mask starts enabled, and leaves mask-painting mode.
        var layer = Menu("&Layer"); Entry(layer, "New bitmap layer", AddBlank, Keys.Control | Keys.Shift | Keys.N); Entry(layer, "Duplicate layer", DuplicateLayer); Entry(layer, "Group with layer below", () => GroupWithLayerBelow()); Entry(layer, "Rename group", ChooseRenameGroup); Entry(layer, "Duplicate group", ChooseDuplicateGroup); Entry(layer, "Move group up", () => ChooseMoveGroup(1)); Entry(layer, "Move group down", () => ChooseMoveGroup(-1)); Entry(layer, "Move group on canvas", ChooseMoveGroupOnCanvas); Entry(layer, "Align group to canvas", () => ChooseAlignGroup(false)); Entry(layer, "Align group to selection", () => ChooseAlignGroup(true)); Entry(layer, "Align group to layer", ChooseAlignGroupToLayer); Entry(layer, "Align group to group", ChooseAlignGroupToGroup); Entry(layer, "Align layer to canvas", () => ChooseAlignLayer(false)); Entry(layer, "Align layer to selection", () => ChooseAlignLayer(true)); Entry(layer, "Align layer to layer", ChooseAlignLayerToLayer); Entry(layer, "Ungroup", ChooseUngroup); Entry(layer, "Rasterize layer", RasterizeLayer); Entry(layer, "Layer properties…", EditLayer); Entry(layer, "Linear gradient…", () => EditGradient(false)); Entry(layer, "Radial gradient…", () => EditGradient(true)); Entry(layer, "Reverse gradient colors", ReverseGradientColors); Entry(layer, "Flip gradient horizontally", () => FlipGradient(true)); Entry(layer, "Flip gradient vertically", () => FlipGradient(false)); Entry(layer, "Clear gradient", ClearGradient); Entry(layer, "Show group layers…", () => ChooseGroupVisibility(true)); Entry(layer, "Hide group layers…", () => ChooseGroupVisibility(false)); Entry(layer, "Group opacity…", ChooseGroupOpacity); Entry(layer, "Edit group mask…", ChooseGroupMask); Entry(layer, "Toggle group mask…", () => ChooseGroupMask(GroupMaskAction.Toggle)); Entry(layer, "Invert group mask.", () => ChooseGroupMask(GroupMaskAction.Invert)); Entry(layer, "Group mask from selection", ChooseGroupMaskFromSelection); Entry(layer, "Remove group mask", () => ChooseGroupMask(GroupMaskAction.Remove)); Entry(layer, "Toggle lock", () => ChangeLayer(l => l.Locked = !l.Locked, true)); Entry(layer, "Add or edit mask", ToggleMask); Entry(layer, "Layer mask density…", () => ChooseMaskDensity()); Entry(layer, "Group mask density…", () => ChooseMaskDensity(true)); Entry(layer, "Layer mask feather…", () => ChooseMaskDensity(feather: true)); Entry(layer, "Group mask feather…", () => ChooseMaskDensity(true, true)); Entry(layer, "Toggle layer mask", ToggleLayerMaskEnabled); Entry(layer, "Invert layer mask", InvertLayerMask); Entry(layer, "Apply layer mask", ApplyLayerMask); Entry(layer, "Mask from selection", SelectionMask); Entry(layer, "Remove mask", () => ChangeLayer(l => { l.Mask?.Dispose(); l.Mask = null; l.MaskDisabled = false; Current.EditMask = false; }, false)); Entry(layer, "Flip horizontal", () => Flip(RotateFlipType.RotateNoneFlipX)); Entry(layer, "Flip vertical", () => Flip(RotateFlipType.RotateNoneFlipY)); Entry(layer, "Rotate right", RotateLayer); Entry(layer, "Delete layer", RemoveLayer);
        // The grayscale weights 54 + 183 + 19 add up to 256, so the shift by 8 keeps the range.
        // White (255, 255, 255) gives 255 × 256 >> 8 = 255, and alpha passes through unchanged.
        var filters = Menu("Fil&ters"); Entry(filters, "Live layer adjustments…", LiveAdjustments); Entry(filters, "Brightness / contrast…", Brightness); Entry(filters, "Hue / saturation…", HueSaturation); Entry(filters, "Grayscale", () => Filter((r, g, b, a, i) => { int v = (r * 54 + g * 183 + b * 19) >> 8; return (v, v, v, a); })); Entry(filters, "Invert colors", () => Filter(AdjustInvertPixel)); Entry(filters, "Soften (3 × 3)", () => Convolve(false)); Entry(filters, "Sharpen (3 × 3)", () => Convolve(true)); Entry(filters, "Drop shadow layer…", DropShadow);
        // Moving a page passes -1 to move it earlier and +1 to move it later.
        var pages = Menu("&Pages"); Entry(pages, "Create blank Fireworks pages…", ChooseFireworksPages); Entry(pages, "Add page…", () => AddProjectPage(false)); Entry(pages, "Duplicate page…", () => AddProjectPage(true)); Entry(pages, "Rename page…", RenamePage); Entry(pages, "Move page earlier", () => MoveProjectPage(-1)); Entry(pages, "Move page later", () => MoveProjectPage(1)); Entry(pages, "Frame delay", EditPageFrameDelay); Entry(pages, "Preview animation.", PreviewProjectAnimation); Entry(pages, "Delete page…", DeletePage);
        // Zooming multiplies or divides by 1.25. With no document the base is 1, so Zoom in asks
        // for 1.25.
        var view = Menu("&View"); Entry(view, "Fit canvas", Fit); Entry(view, "Actual pixels", () => SetZoom(1), Keys.Control | Keys.D0); Entry(view, "Zoom in", () => SetZoom((Current?.Zoom ?? 1) * 1.25f)); Entry(view, "Zoom out", () => SetZoom((Current?.Zoom ?? 1) / 1.25f)); Entry(view, "Export preview", () => { preview.Checked = !preview.Checked; });
    }
    void UseTool(string name)
    {
        // An unfinished polygon is cancelled in every open session unless the polygon tool is
        // chosen again.
        if (name != "Polygon") foreach (var session in sessions) session.Surface.CancelPolygon();
        // The chosen button swaps its background and text colours and shows its dimmed icon. The
        // inspector is then rebuilt for the new tool.
        tool = name; foreach (var (key, button) in toolButtons) { bool selected = key == name; button.BackColor = selected ? Accent : WorkInk; button.ForeColor = selected ? WorkInk : Paper; button.Image = selected ? toolImages[key].Dim : toolImages[key].Image; } RefreshInspector();
    }
    void RefreshInspector()
    {
        // brushSize and zoomField are kept and added back on every rebuild, so their values
        // survive. Every other child is disposed.
        Control[] shared = [brushSize, zoomField];
        // ToArray takes a copy so children can be removed while the loop runs.
        foreach (var child in inspector.Controls.Cast<Control>().ToArray()) { inspector.Controls.Remove(child); if (!shared.Contains(child)) child.Dispose(); }
        inspector.Controls.Add(LabelFor(tool, true));
        // After the user picks a colour, the inspector is rebuilt so this button shows the new
        // ink.
        inspector.Controls.Add(Button("Color", () => { using var dialog = new ColorDialog { Color = ink, FullOpen = true }; if (dialog.ShowDialog(this) == DialogResult.OK) { ink = dialog.Color; RefreshInspector(); } }, 72));
        // [^1] is the Color button just added. Its text is white on dark ink (brightness below
        // 0.52) and black otherwise.
        inspector.Controls[^1].BackColor = ink; inspector.Controls[^1].ForeColor = ink.GetBrightness() < .52f ? Color.White : Color.Black;
        switch (tool)
        {
            // One brushSize control serves all three tools. For the Wand it is labelled Tolerance.
            case "Brush" or "Eraser" or "Wand":
                inspector.Controls.Add(LabelFor(tool == "Wand" ? "Tolerance" : "Size", false));
                inspector.Controls.Add(brushSize);
                break;
        }
        inspector.Controls.Add(LabelFor("Zoom %", false));
        inspector.Controls.Add(zoomField);
        inspector.Controls.Add(Button("Fit", Fit, 47));
        // The properties button and size label appear only when a layer is active. A locked 40 ×
        // 20 layer reads "Locked · 40 × 20".
        if (Active is { } layer) { inspector.Controls.Add(Button("Properties…", EditLayer, 108)); inspector.Controls.Add(LabelFor($"{(layer.Locked ? "Locked · " : "")}{layer.Bounds.Width} × {layer.Bounds.Height}", false)); }
        // The hints are checked in order: group mask painting, then layer mask painting, then the
        // polygon and crop tools. With no session both mask tests are false, because the null
        // comparisons fail.
        toolStatus.Text = Current?.GroupMaskIndex >= 0 ? "Painting group mask · Brush reveals · Eraser hides" : Current?.EditMask == true ? "Painting mask · Brush reveals · Eraser hides" : tool == "Polygon" ? "Click vertices or drag to curve · Enter closes · Shift+Enter leaves open · Esc cancels" : tool == "Crop" ? "Drag a crop rectangle" : "";
    }
    void RefreshUI()
    {
        // The flag stays raised for the whole rebuild, including the inspector, output and caption
        // refresh, and finally lowers it even if a step throws.
        updating = true;
        try
        {
            layers.Items.Clear();
            // Rows are added from the top layer down, so the list shows the topmost layer first.
            // With three layers the rows are tagged 2, 1, 0, and each Tag is the index into
            // document.Layers, not the row position.
            if (Doc is { } document) for (int i = document.Layers.Count - 1; i >= 0; i--)
            {
                var layer = document.Layers[i];
                var item = new ListViewItem(LayerRow(layer)) { Tag = i, Checked = layer.Visible };
                // The row is selected after it is added, matching document.Selected.
                layers.Items.Add(item); item.Selected = i == document.Selected;
            }
            // A zoom of 1.25 shows as 125 in the field.
            if (Current is { } s) zoomField.Value = (int)Math.Round(s.Zoom * 100);
            RefreshInspector(); RefreshOutput(); UpdateCaption();
        }
        finally { updating = false; }
    }
    /// <summary>
    /// The layer list's two columns: the name with its lock mark, and the kind with its mask state.
    /// </summary>
    static string[] LayerRow(Layer layer) => [layer.DisplayName + (layer.Locked ? "  [locked]" : ""), layer.Kind + (layer.Mask is null ? "" : layer.MaskDisabled ? " + mask off" : " + mask")];
    void RefreshOutput()
    {
        // Quality applies only to JPEG. The details text is emptied when no document is open. The
        // surface is repainted after any output setting changes.
        quality.Enabled = (string)format.SelectedItem == "JPEG"; exportDetails.Text = Doc is { } document ? DescribeExport(document) : ""; Current?.Surface.Invalidate();
    }
    /// <summary>
    /// Strips trailing percent signs from the selected scale, so "50%" gives 50.
    /// </summary>
    internal int ExportScalePercent => int.Parse(((string)exportScale.SelectedItem!).TrimEnd('%'));
    /// <summary>
    /// Rounds half away from zero and keeps at least 1 px, so 50% of 75 × 45 gives 38 × 23.
    /// </summary>
    internal static Size OutputSize(int width, int height, int percent) => new(Math.Max(1, (int)Math.Round(width * (long)percent / 100.0, MidpointRounding.AwayFromZero)), Math.Max(1, (int)Math.Round(height * (long)percent / 100.0, MidpointRounding.AwayFromZero)));
    internal string DescribeExport(Picture doc, long? bytes = null)
    {
        var size = OutputSize(doc.Width, doc.Height, ExportScalePercent);
        // When a byte count is passed, it is appended with the current culture's digit grouping.
        return $"{format.SelectedItem} · {size.Width} × {size.Height} px" + (bytes is { } length ? $" · {length:N0} bytes" : "");
    }
    /// <summary>
    /// JPEG has no alpha, so it is drawn on white first and written at the given quality. The
    /// other formats save the image as it is.
    /// </summary>
    internal static void Encode(Image image, Stream output, string format, decimal quality)
    {
        if (format != "JPEG")
        {
            // Mono saves premultiplied pixels (such as a flattened page) without dividing by alpha.
            using var straight = image is Bitmap { PixelFormat: PixelFormat.Format32bppPArgb } premultiplied ? Raster.FromBytes(premultiplied.Size, Raster.Read(premultiplied)) : null;
            (straight ?? image).Save(output, format switch { "PNG" => ImageFormat.Png, "GIF" => ImageFormat.Gif, "BMP" => ImageFormat.Bmp, "TIFF" => ImageFormat.Tiff, _ => throw new ArgumentException("Unknown export format " + format + ".") }); return;
        }
        // The matte has no alpha channel, so transparent areas come out as the white it is cleared
        // to.
        using var matte = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
        // Both rectangles are given in pixels, so the image is copied 1:1 whatever resolution it
        // carries.
        using (var g = Graphics.FromImage(matte)) { g.Clear(Color.White); g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel); }
        // The decimal quality is turned into the long value that the quality parameter expects.
        using var parameters = new EncoderParameters(1); parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
        // First throws if the system lists no JPEG encoder.
        matte.Save(output, ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid), parameters);
    }
    /// <summary>
    /// Encodes the flattened document at the export scale. The document itself is not changed.
    /// </summary>
    internal static void EncodeOutput(Picture doc, Stream output, string format, decimal quality, int scalePercent)
    {
        // The size is checked before flattening, so an oversized scale fails before any flattened
        // copy is made.
        var size = OutputSize(doc.Width, doc.Height, scalePercent);
        if (!Raster.ValidSize(size.Width, size.Height)) throw new InvalidOperationException("The scaled export exceeds the editor's size limit.");
        using var flat = doc.Flatten();
        // At 100% no scaled copy is made and the flattened image is encoded directly. Both images
        // are disposed when the method returns.
        using var scaled = scalePercent == 100 ? null : Raster.Scale(flat, size);
        Encode(scaled ?? flat, output, format, quality);
    }
    void Export()
    {
        if (Doc is not { } doc) return;
        // JPEG is saved with the "jpg" extension. Other formats use their lowercased name, such as
        // "png".
        string chosen = (string)format.SelectedItem!, extension = chosen == "JPEG" ? "jpg" : chosen.ToLowerInvariant();
        using var dialog = new SaveFileDialog { Filter = $"{chosen} image|*.{extension}", FileName = doc.Title, DefaultExt = extension };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The image is written to a temporary file and moved over the target once it is complete.
        string temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temporary name adds 32 hex digits to the chosen path. If encoding or the move
        // throws, finally deletes the partial file and the target is left as it was.
        try { using (var output = File.Create(temporary)) EncodeOutput(doc, output, chosen, quality.Value, ExportScalePercent); File.Move(temporary, dialog.FileName, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // The size is read from the finished file, so the status reports the bytes actually
        // written.
        status.Text = "Exported " + DescribeExport(doc, new FileInfo(dialog.FileName).Length) + ".";
    }
    void UpdateCaption()
    {
        if (Current is not { } session) { status.Text = "No document"; Text = "Dirty Raster"; return; }
        // The tab title marks the page's own changes, while the window title marks changes
        // anywhere in the project.
        session.Page.Text = session.Doc.Title + (session.Doc.Dirty ? " *" : ""); Text = session.Doc.Title + (session.Project.Dirty ? " *" : "") + "  ·  Dirty Raster";
        status.Text = $"{session.Doc.Width} × {session.Doc.Height} px · {session.Zoom:P0} · {session.Doc.Layers.Count} layer(s)";
        // The frame hold is shown only when the page has a delay set.
        if (session.Doc.FrameDelayMs is { } delay) status.Text += $" | Frame hold {delay} ms";
    }
    void HandleKeys(object sender, KeyEventArgs e)
    {
        // With the polygon tool active, Enter and Escape end or cancel the shape, unless a text
        // box has focus. These keys then skip every other key rule.
        if (tool == "Polygon" && e.KeyCode is Keys.Enter or Keys.Escape && !ContainsTextFocus(this))
        {
            // Shift+Enter passes true to FinishPolygon, which the status hint describes as leaving
            // the shape open.
            if (e.KeyCode == Keys.Enter) Run(() => Current?.Surface.FinishPolygon(e.Shift)); else Current?.Surface.CancelPolygon();
            e.Handled = e.SuppressKeyPress = true; return;
        }
        // This Escape rule has no modifier or text-focus check, so it also runs while typing. It
        // deselects and turns off the export preview.
        if (e.KeyCode == Keys.Escape) { Deselect(); if (preview.Checked) preview.Checked = false; e.Handled = true; }
        // Tool letters work only with no modifiers and outside text boxes, so typed text and Ctrl
        // shortcuts are not taken as tool changes.
        if (e.Modifiers != Keys.None || ContainsTextFocus(this)) return;
        // Any key not listed gives null and leaves the tool unchanged.
        string? chosen = e.KeyCode switch { Keys.V => "Move", Keys.M => "Marquee", Keys.L => "Lasso", Keys.W => "Wand", Keys.C => "Crop", Keys.B => "Brush", Keys.E => "Eraser", Keys.R => "Rectangle", Keys.O => "Ellipse", Keys.P => "Polygon", Keys.T => "Text", Keys.I => "Sample", Keys.H => "Hand", Keys.Z => "Zoom", _ => null };
        // SuppressKeyPress keeps the letter from also reaching the menu bar's mnemonics.
        if (chosen != null) { UseTool(chosen); e.Handled = e.SuppressKeyPress = true; }
    }
    /// <summary>
    /// Mono still hands the character of a suppressed key press to the mnemonics, where a tool
    /// key would open a menu as well, so the form drops that character here.
    /// </summary>
    protected override bool ProcessDialogChar(char charCode) => keyPressSuppressed || base.ProcessDialogChar(charCode);
    /// <summary>
    /// Records whether the handlers suppressed this key press, for ProcessDialogChar to check when
    /// the character arrives.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); keyPressSuppressed = e.SuppressKeyPress; }
    /// <summary>
    /// Searches the whole control tree for any focused text box.
    /// </summary>
    static bool ContainsTextFocus(Control control) => control.Focused && control is TextBoxBase || control.Controls.Cast<Control>().Any(ContainsTextFocus);
    /// <summary>
    /// Matches only a document that has a Fireworks source and exactly one layer, and that layer
    /// must be named "Fireworks preview".
    /// </summary>
    bool CanReplaceFireworksPreview => Doc is { FireworksSource: not null, Layers: [{ Name: "Fireworks preview" }] };

    /// <summary>
    /// The menu entry replaces the preview, so the blank-page mode is off.
    /// </summary>
    void ChooseFireworksPsd() => ChooseFireworksPsd(false);
    static bool CanLoadFireworksPage(Session session)
    {
        // A page that already has its own Fireworks source cannot take another.
        if (session.Doc.FireworksSource is not null) return false;
        // The layer count check is needed because All is true for an empty list. Every layer must
        // be a plain, unlocked, unmasked, ungrouped bitmap with no visible pixel, and another page
        // in the project must have a Fireworks source.
        return session.Project.Members.Any(member => member.Doc.FireworksSource is not null) && session.Doc.Layers.Count > 0 &&
            session.Doc.Layers.All(layer => layer.Kind == "Bitmap" && !layer.Locked && layer.Mask is null && layer.GroupPath is null && IsTransparent(layer.Pixels));
    }
    static bool IsTransparent(Bitmap image)
    {
        // Reads the image's raw bytes four per pixel and treats the fourth byte of each as alpha.
        var pixels = Raster.Read(image);
        // Stops at the first non-zero alpha. An image with no pixels counts as transparent.
        for (int i = 3; i < pixels.Length; i += 4) if (pixels[i] != 0) return false;
        return true;
    }
}
