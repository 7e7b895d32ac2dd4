/*
 * Handles the editor's file work: new pictures, opening and saving projects, PNG-sequence ZIPs,
 * PSDs and images, and closing or reordering pages. It also covers settings and header artwork,
 * drop shadows and export slices. OpenPath sorts input by its leading bytes into a list of Picture
 * pages. Those pages become either layers of the current page through Insert, or tabs of a new
 * PageGroup through AddSession. The sessions list and tabs.TabPages are kept at matching indices,
 * and the methods that reorder or remove pages update both together. Each file written here goes
 * first to a randomly named .tmp file that is moved over the target only after the write succeeds.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using WinForms = System.Windows.Forms;
using FontStyle = System.Drawing.FontStyle;

namespace DirtyRaster;

sealed partial class Editor : WinForms.Form
{
    /// <summary>
    /// Zero is stored as null, meaning no delay. Only a real change records an undo step: asking
    /// for 0 when FrameDelayMs is already null returns before Checkpoint.
    /// </summary>
    static void SetPageFrameDelay(Session page, int milliseconds)
    {
        int? next = milliseconds != 0 ? milliseconds : null;
        if (page.Doc.FrameDelayMs == next) return;
        page.Checkpoint();
        page.Doc.FrameDelayMs = next;
    }
    /// <summary>
    /// Swaps the current page with its neighbour in the project, in Members, in sessions and in the
    /// tabs. The uint cast rejects both j = -1 and j = Count in one compare.
    /// </summary>
    void MoveProjectPage(int direction)
    {
        if (Current is not {} page) return;
        var members = page.Project.Members;
        int i = members.IndexOf(page), j = i + direction;
        if ((uint)j >= (uint)members.Count) return;
        var other = members[j];
        (members[i], members[j]) = (other, page);
        // The order change is flagged on the project, since no single page's content changed.
        page.Project.OrderDirty = true;
        // The tab pages are swapped by removing the higher index first, so the lower index is
        // still valid. The pages are then reinserted crosswise. With tabs at 2 and 3: remove 3,
        // remove 2, insert the old 3 at 2, insert the old 2 at 3.
        int tabIndex = tabs.TabPages.IndexOf(page.Page), otherTab = tabs.TabPages.IndexOf(other.Page);
        int lo=Math.Min(tabIndex,otherTab), hi=Math.Max(tabIndex,otherTab);
        var low=tabs.TabPages[lo]; var high=tabs.TabPages[hi];
        (sessions[tabIndex],sessions[otherTab])=(other,page);
        tabs.TabPages.RemoveAt(hi); tabs.TabPages.RemoveAt(lo);
        tabs.TabPages.Insert(lo,high); tabs.TabPages.Insert(hi,low);
        tabs.SelectedTab=page.Page;RefreshUI();
    }
    /// <summary>
    /// The last remaining page of a project can't be deleted. Closing the project is the way to
    /// remove it.
    /// </summary>
    void DeletePage()
    {
        if (Current is not {} page || page.Project.Members.Count < 2) return;
        if (WinForms.MessageBox.Show(this,$"Delete page {page.Doc.Title}?","Dirty Raster",WinForms.MessageBoxButtons.YesNo,WinForms.MessageBoxIcon.Question) != WinForms.DialogResult.Yes) return;
        var project = page.Project; int index = project.Members.IndexOf(page);
        RemoveSession(page);
        // The page that took over the deleted index is selected, or the new last page if the
        // deleted one was last. It is marked dirty so the project counts as changed after the
        // deletion.
        var next = project.Members[Math.Min(index, project.Members.Count - 1)];
        next.Doc.Dirty = true; tabs.SelectedTab = next.Page; RefreshUI();
    }
    void NewPicture()
    {
        // A null result from Dimensions means the dialog was cancelled.
        if (Dimensions("New picture", 1200, 800) is { } size) Create(size.Width, size.Height);
    }
    void Create(int width, int height)
    {
        // A new picture is one transparent bitmap layer over the whole canvas, and it starts clean.
        var doc = new Picture { Width = width, Height = height };
        doc.Layers.Add(new Layer("Layer 1", new Bitmap(width, height), new Rectangle(0, 0, width, height)));
        AddSession(doc);
    }
    Session AddSession(Picture doc, PageGroup? project = null)
    {
        // A document added without a project gets a one-page PageGroup named after its title.
        var session = new Session(doc) { Project = project ?? new PageGroup { Title = doc.Title } };
        // A project's tabs stay together in Members order, so a new page goes right after the
        // project's last tab. sessions and tabs get the same index.
        var members = session.Project.Members; int index = members.Count > 0 ? sessions.IndexOf(members[^1]) + 1 : sessions.Count;
        // The insert index is computed before the add, so members[^1] is still the project's
        // previous last page. For a project on tabs 1 and 2 of four, the new page goes in at 3.
        members.Add(session);
        session.Surface = new Canvas(this, session) { Dock = WinForms.DockStyle.Fill }; session.Page.Controls.Add(session.Surface);
        sessions.Insert(index, session); tabs.TabPages.Insert(index, session.Page);
        // The tab event may not fire without a window handle, so the UI is refreshed here too.
        tabs.SelectedTab = session.Page; RefreshUI(); Fit();
        return session;
    }
    bool ConfirmClose()
    {
        // Only the current tab's project is checked. Projects with no unsaved changes close
        // without a prompt.
        if (Current is not { Project: { Dirty: true } project }) return true;
        var answer = WinForms.MessageBox.Show(this, $"Save changes to {project.Title}?", "Dirty Raster", WinForms.MessageBoxButtons.YesNoCancel, WinForms.MessageBoxIcon.Question);
        // Yes closes only when the save went through. Cancel keeps the project open.
        return answer == WinForms.DialogResult.Yes ? Save() : answer == WinForms.DialogResult.No;
    }
    void CloseTab()
    {
        if (Current is not { } session || !ConfirmClose()) return;
        // Every page of the project closes. The tab that follows it, or else the last one, is
        // selected.
        int index = tabs.TabPages.IndexOf(session.Project.Members[0].Page);
        // Members is copied first because RemoveSession removes from it while the loop runs.
        foreach (var member in session.Project.Members.ToArray()) RemoveSession(member);
        if (sessions.Count > 0) tabs.SelectedTab = sessions[Math.Min(index, sessions.Count - 1)].Page;
        RefreshUI();
    }
    void RemoveSession(Session session)
    {
        session.Project.Members.Remove(session); sessions.Remove(session);
        // The tab page is removed from the control before it is disposed. Mono leaves the page
        // that then holds the selected index hidden, so the selected page is shown again.
        tabs.TabPages.Remove(session.Page); tabs.SelectedTab?.Show(); session.Page.Dispose(); session.Dispose();
    }
    /// <summary>
    /// Returns false when there is no page or the file dialog is cancelled. A failed write throws
    /// before the project's path, title or dirty flags change.
    /// </summary>
    bool Save(bool saveAs = false)
    {
        if (Current is not { } session) return false;
        var project = session.Project; string? path = project.Path;
        // Projects opened from images, PSDs or PNG sequences have no path yet, so they ask for one.
        if (path is null || saveAs)
        {
            using var dialog = new WinForms.SaveFileDialog { Filter = "Dirty Raster project|*.draster", FileName = project.Title, DefaultExt = "draster" };
            if (dialog.ShowDialog(this) != WinForms.DialogResult.OK) return false;
            path = dialog.FileName;
        }
        // The temporary name sits next to the target, so the move replaces the old file in one
        // step. The finally block removes the leftover .tmp whenever the write or the move fails.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The current page's position is stored as the active page, so reopening the project shows
        // it again.
        try { File.WriteAllBytes(temporary, PackPages(project.Members.Select(member => member.Doc).ToArray(), project.Members.IndexOf(session))); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        project.Path = path; project.Title = Path.GetFileNameWithoutExtension(path); project.OrderDirty = false;
        // Tab captions are reset to the titles, clearing any marker shown for unsaved pages.
        foreach (var member in project.Members) { member.Doc.Dirty = false; member.Page.Text = member.Doc.Title; }
        UpdateCaption();
        return true;
    }
    /// <summary>
    /// The first page's packed bytes form the outer archive itself, so page 0 has no entry of its
    /// own. Position is reset so ZipArchive in Update mode reads that existing archive from the
    /// start. pages.json then adds version 1, the active index and every title. Pages 1 and up are
    /// nested whole as pages/{i}.draster, stored without further compression. leaveOpen keeps the
    /// MemoryStream usable. The inner block ends before ToArray, so the archive has finished
    /// writing by then.
    /// </summary>
    internal static byte[] PackPages(IReadOnlyList<Picture> pages, int active)
    {
        using var output = new MemoryStream(); var first = pages[0].Pack(true); output.Write(first); output.Position = 0;
        using (var archive = new ZipArchive(output, ZipArchiveMode.Update, true))
        {
            using (var stream = archive.CreateEntry("pages.json").Open()) JsonSerializer.Serialize(stream, new PageIndex(1, active, pages.Select(p => p.Title).ToArray()));
            for (int i = 1; i < pages.Count; i++) using (var stream = archive.CreateEntry($"pages/{i}.draster", CompressionLevel.NoCompression).Open()) stream.Write(pages[i].Pack(true));
        }
        return output.ToArray();
    }
    internal static (List<Picture> Pages, int Active) UnpackPages(Stream input, string fallback)
    {
        // The archive is opened with leaveOpen, because the same stream is read again below as the
        // first page.
        using var archive = new ZipArchive(input, ZipArchiveMode.Read, true);
        var indexEntry = archive.GetEntry("pages.json"); PageIndex? index = null;
        // The index is size-checked from its declared length before it is parsed.
        if (indexEntry is { Length: > 64000 }) throw new InvalidDataException("Page index exceeds the project limit.");
        // A valid index has version 1, between one and MaxPages titles, and an active index inside
        // the title list. Files without pages.json are read as a single page titled with fallback.
        if (indexEntry is not null) { using var stream = indexEntry.Open(); index = JsonSerializer.Deserialize<PageIndex>(stream); if (index is not {Version:1} || index.Titles is not ([var _,..] titles and [.. {Length:<=MaxPages}]) || index.Active < 0 || index.Active >= index.Titles.Length) throw new InvalidDataException("Invalid page index."); }
        var pages = new List<Picture>();
        try
        {
            // The container stream itself is unpacked as page 0, matching how PackPages builds it.
            var root = Picture.Unpack(input); pages.Add(root); root.Title = index is null ? fallback : PageName(index.Titles[0]);
            if (index is not null) for (int i = 1; i < index.Titles.Length; i++)
            {
                var entry = archive.GetEntry($"pages/{i}.draster") ?? throw new InvalidDataException("Missing project page.");
                // Each nested page is copied into its own MemoryStream, so Picture.Unpack gets a
                // seekable stream of its own. A declared size over 400,000,000 bytes is refused
                // before copying.
                if (entry.Length > 400_000_000) throw new InvalidDataException("Project page exceeds the size limit.");
                using var stream = entry.Open(); using var memory = new MemoryStream(); stream.CopyTo(memory); memory.Position = 0;
                var page = Picture.Unpack(memory); pages.Add(page); page.Title = PageName(index.Titles[i]);
            }
            // Without an index there is only page 0, so the active page is 0.
            return (pages, index?.Active ?? 0);
        }
        catch { foreach (var page in pages) page.Dispose(); throw; }
    }
    void OpenPngSequence(string path)
    {
        using var stream = File.OpenRead(path);
        // The frames share one new PageGroup with no Path, so the first save asks where to write
        // the project.
        var frames = ReadPngSequence(stream); var project = new PageGroup { Title = Path.GetFileNameWithoutExtension(path) };
        foreach (var frame in frames) AddSession(frame, project);
        tabs.SelectedTab = project.Members[0].Page; status.Text = $"Opened {frames.Count} PNG frames as editable raster pages.";
    }
    void Open(bool insert = false)
    {
        using var dialog = new WinForms.OpenFileDialog { Filter = "Projects, PSDs and images|*.draster;*.zip;*.psd;*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|All files|*.*" };
        // The insert flag passes through, so the same dialog serves both opening and importing
        // into the current page.
        if (dialog.ShowDialog(this) == WinForms.DialogResult.OK) OpenPath(dialog.FileName, insert);
    }
    /// <summary>
    /// Opens a project (a ZIP with document.json), a PNG-sequence ZIP, a PSD, a PNG with
    /// Fireworks source chunks or any other image, told apart by content. With insert, the opened
    /// layers go into the current page as one undo step instead of a new project.
    /// </summary>
    void OpenPath(string path, bool insert = false)
    {
        string title = Path.GetFileNameWithoutExtension(path), note = ""; bool project = false;
        List<Picture> pages; int active = 0;
        using (var stream = File.OpenRead(path))
        {
            // Only the first four bytes decide the format. The stream is rewound so each reader
            // starts at byte 0.
            var head = new byte[4]; int read = stream.Read(head, 0, 4); stream.Position = 0;
            if (read == 4 && head.AsSpan().SequenceEqual("PK\u0003\u0004"u8))
            {
                // A ZIP counts as a project only when it holds document.json. Any other ZIP is
                // read as a PNG sequence.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true)) project = archive.GetEntry("document.json") is not null;
                stream.Position = 0;
                // A plain open of a sequence is handed to OpenPngSequence, which makes its own
                // tabs and reports the frame count. Only an insert reads the frames here, to turn
                // them into layers.
                if (!project && !insert) { OpenPngSequence(path); return; }
                (pages, active) = project ? UnpackPages(stream, title) : (ReadPngSequence(stream), 0);
            }
            else if (read == 4 && head.AsSpan().SequenceEqual("8BPS"u8))
            {
                // The PSD reader opens the file by path. approximate is true when it had to leave
                // features out.
                var (picture, approximate) = Psd.Open(path); pages = [picture];
                if (approximate) note = "Some Photoshop features were omitted.";
            }
            else
            {
                // A Fireworks PNG keeps its file bytes and shows the flat image as its preview layer.
                var source = FireworksPng.Read(path);
                // The image must stay tied to the open stream while it is in use, so the layer
                // gets a separate bitmap from Raster.Scale at the image's own size. The loaded
                // image is then disposed along with the stream.
                using var image = Image.FromStream(stream);
                if (!Raster.ValidSize(image.Width, image.Height)) throw new InvalidDataException("The image exceeds the editor's size limit.");
                var bounds = new Rectangle(Point.Empty, image.Size);
                var page = new Picture { Width = image.Width, Height = image.Height, Title = title, FireworksSource = source };
                page.Layers.Add(new Layer(source is null ? title : "Fireworks preview", Raster.Scale(image, image.Size), bounds)); pages = [page];
            }
        }
        if (insert && Current is { } session)
        {
            // All layers of all opened pages go in as one list. The pages are emptied before
            // disposal, since their layers now belong to the insert.
            var layers = pages.SelectMany(page => page.Layers).ToArray();
            foreach (var page in pages) { page.Layers.Clear(); page.Dispose(); }
            // Imported groups get new identities, so a second import of the same file never joins
            // the groups of the first.
            var ids = new Dictionary<string, string>();
            // Each old group id maps to one new id, so layers that shared a group still share one.
            // With ids a, a, b, the layers get x, x, y for two fresh values x and y.
            foreach (var layer in layers) if (layer.GroupIds is { } groupIds) layer.GroupIds = groupIds.Select(id => ids.TryGetValue(id, out var next) ? next : ids[id] = Guid.NewGuid().ToString("N")).ToArray();
            Insert(session, layers);
        }
        else
        {
            // Only a real project keeps its path. A PSD, an image or a sequence opened this way
            // has to be saved under a new project name.
            var group = new PageGroup { Title = title, Path = project ? path : null };
            foreach (var page in pages) AddSession(page, group);
            tabs.SelectedTab = group.Members[active].Page; RefreshUI();
        }
        if (note.Length > 0) status.Text = note;
    }
    /// <summary>
    /// Adds the layers above the active one in a single undo step and makes the top one active.
    /// Past 1,024 layers nothing changes and the layers are disposed.
    /// </summary>
    void Insert(Session session, params Layer[] layers)
    {
        var doc = session.Doc;
        // The limit is checked before Checkpoint, so a refused insert leaves no undo step. The
        // layers passed in are disposed there, because the caller has already given them up.
        if (doc.Layers.Count + layers.Length > 1024) { foreach (var layer in layers) layer.Dispose(); throw new InvalidOperationException("A page can contain up to 1,024 layers."); }
        session.Checkpoint();
        // The layers go directly above the selected one, with Clamp keeping the index inside the
        // list. With three layers, Selected = 1 and two new layers, they land at 2 and 3, and 3
        // becomes selected.
        int at = Math.Clamp(doc.Selected + 1, 0, doc.Layers.Count);
        // Mask editing is switched off because the newly selected layer is one of the inserted
        // ones.
        doc.Layers.InsertRange(at, layers); doc.Selected = at + layers.Length - 1; session.EditMask = false;
        RefreshUI();
    }
    internal static List<Picture> ReadPngSequence(Stream stream)
    {
        // The stream size, the entry count (frames plus frames.json), the declared entry sizes and
        // unique names are all checked before any entry is read.
        if (stream.Length > 400_000_000) throw new InvalidDataException("The PNG sequence ZIP exceeds 400 MB.");
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
        if (archive.Entries.Count > MaxPages + 1 || archive.Entries.Sum(entry => entry.Length) > 400_000_000 || archive.Entries.Select(entry => entry.FullName).Distinct(StringComparer.Ordinal).Count() != archive.Entries.Count) throw new InvalidDataException("The PNG sequence archive exceeds the project limits or contains duplicate entries.");
        var manifest = JsonSerializer.Deserialize<SequenceManifest>(ReadSequenceEntry(archive.GetEntry("frames.json") ?? throw new InvalidDataException("Missing PNG sequence frames.json."), 1_000_000),new JsonSerializerOptions{PropertyNameCaseInsensitive=true});
        // The manifest needs version 1 and between one and MaxPages frames. Property names match
        // without regard to case.
        if (manifest is not {Version:1,Frames:[var _,..] frames and [.. { Length: <= MaxPages }]}) throw new InvalidDataException("Unsupported PNG sequence or too many frames.");
        var names = new HashSet<string>(StringComparer.Ordinal); var frameNumbers = new HashSet<int>(); var pages = new List<Picture>(); long totalPixels = 0;
        try
        {
            foreach (var frame in frames)
            {
                // Each frame needs a positive number, a delay from 1 to 655,350 ms and a non-empty
                // .png file name with no path separators. Frame numbers and file names must not
                // repeat.
                if (frame is not {Frame:>0,DelayMs:>=1 and <=655_350,File.Length:>0} || !frame.File.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || frame.File.Contains('/') || frame.File.Contains('\\') || !frameNumbers.Add(frame.Frame) || !names.Add(frame.File)) throw new InvalidDataException("Invalid PNG sequence frame.");
                var bytes = ReadSequenceEntry(archive.GetEntry(frame.File) ?? throw new InvalidDataException("Missing PNG sequence frame."), 200_000_000);
                // The PNG signature and the IHDR chunk tag are checked at their fixed offsets
                // before decoding.
                if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8)) throw new InvalidDataException("A sequence frame is not a PNG.");
                // Width and height are read big-endian from the IHDR header, so size limits and
                // the 80-megapixel total across all frames are enforced before any pixels are
                // decoded.
                int width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
                if (!Raster.ValidSize(width, height) || (totalPixels += (long)width * height) > 80_000_000) throw new InvalidDataException("PNG sequence dimensions exceed the image limits.");
                // A frame name is added as "Frame N - name", trimmed so the whole label stays
                // within 255 characters, with 3 of them for " - ". For "Frame 12" (8 characters),
                // at most 244 name characters fit. If the cut would split a surrogate pair, the
                // high surrogate is dropped as well.
                string label = $"Frame {frame.Frame}"; if (!string.IsNullOrWhiteSpace(frame.Name)) { string trimmed=frame.Name.Trim(); int allowed=Math.Min(trimmed.Length,255-label.Length-3); if (char.IsHighSurrogate(trimmed[allowed-1])) allowed--; if(allowed>0) label=PageName($"{label} - {trimmed[..allowed]}"); }
                // The third argument asks GDI+ to validate the image data while loading.
                using var source = new MemoryStream(bytes, false); using var image = (Bitmap)Bitmap.FromStream(source, false, true);
                // The decoded size must equal the size read from the header, so the pixel budget
                // checked above really covers this bitmap.
                if (image.Width != width || image.Height != height) throw new InvalidDataException("PNG sequence dimensions disagree.");
                var bounds = new Rectangle(0, 0, width, height);
                // Frames start dirty, since they only exist in the sequence and not yet in a
                // project.
                var page = new Picture { Width = width, Height = height, Title = label, FrameDelayMs = frame.DelayMs, Dirty = true }; pages.Add(page);
                // The clone copies the frame into 32-bit ARGB, so the layer no longer depends on
                // the stream and image disposed at the end of the loop.
                page.Layers.Add(new Layer(label, image.Clone(bounds, PixelFormat.Format32bppArgb), bounds));
            }
            return pages;
        }
        catch { foreach (var page in pages) page.Dispose(); throw; }
    }
    /// <summary>
    /// The buffer is sized from the entry's declared length. ReadExactly throws if the data is
    /// shorter, and the ReadByte check refuses data that is longer, so the declared and actual
    /// sizes must agree.
    /// </summary>
    static byte[] ReadSequenceEntry(ZipArchiveEntry entry, int limit)
    {
        if (entry.Length > limit) throw new InvalidDataException("PNG sequence entry exceeds its size limit.");
        var bytes = new byte[(int)entry.Length]; using var stream = entry.Open(); stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1) throw new InvalidDataException("PNG sequence entry length does not match its metadata.");
        return bytes;
    }
    static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");
    internal static string HeaderPath => Path.Combine(SettingsDirectory, "header.jpg");
    static string BundledHeaderPreference => Path.Combine(SettingsDirectory, "use-bundled-header");
    /// <summary>
    /// Only the marker file's presence counts. Its content is ignored and is written empty.
    /// </summary>
    internal static bool UseBundledHeader => File.Exists(BundledHeaderPreference);
    void LoadSettings()
    {
        // A missing, unreadable or malformed settings file leaves the current values as they are.
        if (!File.Exists(SettingsPath)) return;
        Settings? settings;
        try { settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)); }
        catch (IOException) { return; }
        catch (JsonException) { return; }
        if (settings is null) return;
        // Stored values are clamped to the control ranges. An export format that isn't in the list
        // is ignored.
        brushSize.Value = Math.Clamp(settings.BrushSize, 1, 512);
        quality.Value = Math.Clamp(settings.Quality, 1, 100);
        if (format.Items.Contains(settings.Format)) format.SelectedItem = settings.Format;
        ink = Color.FromArgb(settings.Ink); wheelZoom = settings.WheelZoom;
    }
    void Preferences()
    {
        using var dialog = new Options(this, "Preferences");
        var size = dialog.Number("Brush size (px)", brushSize.Value, 1, 512);
        var zoom = new WinForms.CheckBox { Checked = wheelZoom, AutoSize = true, Text = "Zoom with mouse wheel" };
        dialog.Field("", zoom);
        var defaultFormat = new WinForms.ComboBox { DropDownStyle = WinForms.ComboBoxStyle.DropDownList }; defaultFormat.Items.AddRange(format.Items.Cast<object>().ToArray()); defaultFormat.SelectedItem = format.SelectedItem;
        dialog.Field("Export format", defaultFormat);
        var defaultQuality = dialog.Number("JPEG quality", quality.Value, 1, 100);
        if (!dialog.Apply(this)) return;
        // The ink colour is not part of the dialog. Its current value is saved alongside the
        // chosen settings.
        var settings = new Settings((int)size.Value, (string)defaultFormat.SelectedItem!, (int)defaultQuality.Value, ink.ToArgb(), zoom.Checked);
        Directory.CreateDirectory(SettingsDirectory); var temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The settings are written through a temporary file, so a failed write keeps the previous
        // settings.json.
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(settings)); File.Move(temporary, SettingsPath, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Reading the file back applies the same clamping as at startup.
        LoadSettings();RefreshInspector();
    }
    void HeaderArtwork()
    {
        using var dialog = new WinForms.OpenFileDialog { Filter = "Header images|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff" };
        if (dialog.ShowDialog(this) != WinForms.DialogResult.OK) return;
        using var source = Image.FromFile(dialog.FileName);
        if (!Raster.ValidSize(source.Width, source.Height)) throw new InvalidDataException("Header image is too large.");
        Directory.CreateDirectory(SettingsDirectory); string temporary = HeaderPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Images wider than 2048 px are scaled down with their aspect ratio kept, and narrower
        // ones keep their size. 4096×1000 becomes 2048×500. The output is closed before the move
        // so the file can be renamed. Deleting the marker switches the header to the custom image.
        try { float scale = Math.Min(1, 2048f / source.Width); using var resized = Raster.Scale(source, new Size(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)))); using var output = File.Create(temporary); Encode(resized, output, "JPEG", 94); output.Dispose(); File.Move(temporary, HeaderPath, true); File.Delete(BundledHeaderPreference); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        brand.LoadArtwork(); brand.Invalidate();
    }
    void ShowBundledHeader()
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(BundledHeaderPreference, "");
        brand.LoadArtwork(); brand.Invalidate();
    }
    void ShowSavedHeader()
    {
        // Without a saved custom image, the bundled header stays in use.
        if (!File.Exists(HeaderPath)) { status.Text = "Choose a custom header image first."; return; }
        File.Delete(BundledHeaderPreference);
        brand.LoadArtwork(); brand.Invalidate();
    }
    void DropShadow()
    {
        // The shadow is built from the active layer's content as drawn by its own Draw call.
        // Hidden layers are skipped.
        if (Current is not {} session || Active is not {Visible:true} active) return;
        using var dialog = new Options(this, "Drop shadow");
        var x = dialog.Number("X offset (px)", 8, -300, 300); var y = dialog.Number("Y offset (px)", 8, -300, 300); var opacity = dialog.Number("Opacity (%)", 45, 0, 100);
        if (!dialog.Apply(this)) return;
        var bounds = active.Bounds; bounds.Offset((int)x.Value, (int)y.Value);
        using var source = new Bitmap(active.Pixels.Width, active.Pixels.Height);
        using (var graphics = Graphics.FromImage(source)) active.Draw(graphics, new Rectangle(Point.Empty, source.Size));
        int alpha = (int)opacity.Value;
        // Every pixel becomes black, keeping its alpha scaled by the opacity. An alpha of 200 at
        // 45% gives 90.
        var shadow = new Layer(active.Name + " shadow", Raster.Map(source, (_, _, _, a, _) => (0, 0, 0, a * alpha / 100)), bounds);
        // If Checkpoint fails, the shadow layer is disposed before rethrowing.
        try { session.Checkpoint(); } catch { shadow.Dispose(); throw; }
        // Inserting at the selected index puts the shadow directly beneath the active layer.
        session.Doc.Layers.Insert(session.Doc.Selected, shadow); session.EditMask = false; RefreshUI();
    }
    int ChooseSlice(Picture doc, string title)
    {
        // Returns -1 when there are no slices or the dialog is cancelled. Otherwise it returns the
        // chosen slice's index.
        if (doc.Slices.Count == 0) return -1;
        using var dialog = new Options(this, title);
        var choice = new WinForms.ComboBox { DropDownStyle = WinForms.ComboBoxStyle.DropDownList };
        choice.Items.AddRange(doc.Slices.Select(slice => slice.Name).Cast<object>().ToArray()); choice.SelectedIndex = 0;
        dialog.Field("Slice", choice);
        return dialog.Apply(this) ? choice.SelectedIndex : -1;
    }
    void EditSlice(bool edit)
    {
        if (Current is not {} session) return;
        var doc = session.Doc;
        // Adding uses index -1, so the name check below excludes no existing slice.
        int index = edit ? ChooseSlice(doc, "Choose a slice to edit") : -1;
        if (edit && index < 0) return;
        if (!edit && doc.Slices.Count >= 128) throw new InvalidOperationException("This canvas already has 128 slices.");
        var rect = new Rectangle(0, 0, doc.Width, doc.Height);
        string name;
        if (edit) { rect = doc.Slices[index].Bounds; name = doc.Slices[index].Name; }
        else
        {
            // A new slice defaults to the whole canvas, or to the selection's bounds clipped to
            // the canvas when they overlap it.
            if (session.Selection is {} selected) using (var graphics = session.Surface.CreateGraphics()) { var bounds = Rectangle.Intersect(rect, Rectangle.Ceiling(selected.GetBounds(graphics))); if (!bounds.IsEmpty) rect = bounds; }
            int next = 1;
            while (doc.Slices.Any(existing => string.Equals(existing.Name, $"Slice {next}", StringComparison.OrdinalIgnoreCase))) next++;
            name = $"Slice {next}";
        }
        using var dialog = new Options(this, edit ? "Edit export slice" : "Add export slice");
        var nameBox = new WinForms.TextBox { Text = name, MaxLength = 64 };
        dialog.Field("PNG name", nameBox);
        var xValue = dialog.Number("X (px)", rect.X, 0, doc.Width - 1);
        var yValue = dialog.Number("Y (px)", rect.Y, 0, doc.Height - 1);
        var widthValue = dialog.Number("Width (px)", rect.Width, 1, doc.Width);
        var heightValue = dialog.Number("Height (px)", rect.Height, 1, doc.Height);
        if (!dialog.Apply(this)) return;
        var slice = new ExportSlice(nameBox.Text.Trim(), (int)xValue.Value, (int)yValue.Value, (int)widthValue.Value, (int)heightValue.Value);
        // The name, the fit and uniqueness are all checked before Checkpoint, so a refused slice
        // leaves no undo step. When editing, the slice's own old name doesn't count as a clash.
        if (!ExportSlice.ValidName(slice.Name)) throw new InvalidOperationException("Start the name with a letter or number. Use letters, numbers, spaces, hyphens or underscores.");
        if (!ExportSlice.Valid(slice, new Size(doc.Width, doc.Height))) throw new InvalidOperationException("The slice must fit inside the canvas.");
        if (doc.Slices.Where((_, i) => i != index).Any(existing => string.Equals(existing.Name, slice.Name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("A slice with that name already exists.");
        session.Checkpoint();
        if (edit) doc.Slices[index] = slice; else doc.Slices.Add(slice);
        RefreshUI();
    }
    void DeleteSlice()
    {
        if (Current is not {} session) return; int index = ChooseSlice(session.Doc, "Delete export slice"); if (index < 0) return;
        session.Checkpoint(); session.Doc.Slices.RemoveAt(index); RefreshUI();
    }
    /// <summary>
    /// Applies a resize and offset to every slice. Each edge is scaled and rounded away from zero,
    /// then shifted by dx or dy. Each slice is kept at least 1 px wide and high, then clipped to
    /// the new canvas. Slices left empty are removed.
    /// </summary>
    internal static void TransformSlices(Picture doc, Size size, int dx, int dy, double sx = 1, double sy = 1)
    {
        var canvas = new Rectangle(Point.Empty, size);
        // The loop runs backwards so RemoveAt doesn't skip the next slice.
        for (int i = doc.Slices.Count - 1; i >= 0; i--)
        {
            var slice = doc.Slices[i]; int left = (int)Math.Round(slice.X * sx, MidpointRounding.AwayFromZero) + dx, top = (int)Math.Round(slice.Y * sy, MidpointRounding.AwayFromZero) + dy;
            // With X = 3, Width = 4 and sx = 0.5, the left edge rounds 1.5 to 2 and the right edge
            // rounds 3.5 to 4, giving width 2.
            int right = (int)Math.Round((slice.X + slice.Width) * sx, MidpointRounding.AwayFromZero) + dx, bottom = (int)Math.Round((slice.Y + slice.Height) * sy, MidpointRounding.AwayFromZero) + dy;
            var rect = Rectangle.Intersect(canvas, Rectangle.FromLTRB(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom)));
            if (rect.Width <= 0 || rect.Height <= 0) doc.Slices.RemoveAt(i); else doc.Slices[i] = new ExportSlice(slice.Name, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
    internal static void WriteSlices(Picture doc, Stream destination)
    {
        // The combined slice area is checked before the document is flattened.
        if (doc.Slices.Sum(slice => (long)slice.Width * slice.Height) > 80_000_000) throw new InvalidOperationException("The combined export exceeds 80 megapixels.");
        using var flattened = doc.Flatten();
        using var zip = new ZipArchive(destination, ZipArchiveMode.Create, true);
        for (int i = 0; i < doc.Slices.Count; i++)
        {
            var slice = doc.Slices[i];
            using var cut = flattened.Clone(slice.Bounds, PixelFormat.Format32bppArgb);
            using var png = new MemoryStream(); Encode(cut, png, "PNG", 100);
            // Entries are numbered 001, 002 and so on in slice order. The PNG data is stored
            // without further compression.
            using var entry = zip.CreateEntry($"{i + 1:D3}-{slice.Name}.png", CompressionLevel.NoCompression).Open(); png.WriteTo(entry);
        }
    }
    void ExportSlices()
    {
        // Exporting needs at least one slice.
        if (Doc is not {Slices:[var _,..]} doc) throw new InvalidOperationException("Add at least one slice before exporting.");
        using var dialog = new WinForms.SaveFileDialog { Filter = "ZIP archive|*.zip", FileName = doc.Title + "-slices", DefaultExt = "zip" };
        if (dialog.ShowDialog(this) != WinForms.DialogResult.OK) return;
        string temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The writer is closed before the move, and the finally block removes the temporary file
        // if writing or moving fails.
        try {using(var writer=File.Create(temporary)) WriteSlices(doc, writer); File.Move(temporary, dialog.FileName, true);}
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
