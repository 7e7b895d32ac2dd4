/*
 * Builds a modal dialog that previews a list of Fireworks frame bitmaps and returns the recovery
 * choice, the page-title option and the per-frame holds to the caller. It also holds static
 * helpers for visible frame order, play counting, frame timing, labels and PNG file names, and
 * commands that read the retained Fireworks PNG bytes of the open document. ShowFireworksPreview
 * creates every control, hands them all to one ExportDialog object that keeps the shared state,
 * and then wires that object's handlers. The symbol, page, inspect and save commands each start by
 * requiring retained source bytes and write to the status bar when these are missing or yield
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DirtyRaster;

internal sealed partial class Editor : Form {
	/// <summary>
	/// The button that closes the window decides the first result: Retry gives the range recovery
	/// indices, OK gives the shown frame when it is recoverable, Yes gives every supported index,
	/// and anything else, including Escape through Close, gives an empty array. frames and
	/// recoverable each need at least one entry, because the window size and the recover button
	/// read index 0. With projectPreview, settings must be non-null and match frames in length. The
	/// window is at least 640 wide, with 72 or 138 extra pixels of height for the 70 or 136 pixel
	/// control strip.
	/// </summary>
	private (int[], bool, int[]) ShowFireworksPreview(string title, List<Bitmap> frames, int rate, FireworksFrameSettings[]? settings, int? sourcePlays, bool[] recoverable, Action<Form, int[], int, int[], FireworksExportFormat, FireworksExportOptions> exportFrames, bool projectPreview = false) {
		using Form window = new() {
			Text = title, StartPosition = FormStartPosition.CenterParent,
			ClientSize = new(Math.Max(640, frames[0].Width), frames[0].Height + (projectPreview ? 72 : 138)),
			MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
		};
		using PictureBox view = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
		using FlowLayoutPanel controls = new() { Dock = DockStyle.Bottom, Height = projectPreview ? 70 : 136, AutoScroll = true };
		using Button play = new() { Text = "Play" };
		using NumericUpDown position = new() { Minimum = 1, Maximum = frames.Count, Value = 1, Width = 64, AccessibleName = "Frame" };
		using Label stateName = new() { Width = 134, Height = 24, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
		using NumericUpDown speed = new() { Minimum = 1, Maximum = 24, Value = rate, Width = 54, AccessibleName = "Frames per second" };
		using NumericUpDown hold = new() { Minimum = 0, Maximum = 655350, Width = 68, AccessibleName = "Frame hold in milliseconds (0 uses FPS)" };
		// The export scale percentages offered, in list order, so the combo box index and this
		// array line up.
		int[] scales = [25, 50, 75, 100, 150, 200];
		using ComboBox exportScale = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 66, AccessibleName = "Export scale" };
		exportScale.Items.AddRange([.. scales.Select(percent => $"{percent}%")]);
		// Starts at 100%, index 3, so export is full size unless changed.
		exportScale.SelectedIndex = Array.IndexOf(scales, 100);
		using NumericUpDown plays = new() { Minimum = 0, Maximum = 65536, Width = 68, AccessibleName = "Export plays (0 loops forever)" };
		using NumericUpDown from = new() { Minimum = 1, Maximum = frames.Count, Value = 1, Width = 54, AccessibleName = projectPreview ? "First preview page" : "First export frame" };
		using NumericUpDown through = new() { Minimum = 1, Maximum = frames.Count, Value = frames.Count, Width = 54, AccessibleName = projectPreview ? "Last preview page" : "Last export frame" };
		using CheckBox trim = new() { Text = "Trim transparent margins", AutoSize = true };
		using NumericUpDown padding = new() { Minimum = 0, Maximum = 256, Width = 55, Enabled = false, AccessibleName = "Trim padding in pixels" };
		// Trim padding only means something when trimming, so its box follows the check box.
		trim.CheckedChanged += (_, _) => padding.Enabled = trim.Checked;
		using CheckBox previewRange = new() { Text = "Preview export range", AutoSize = true, Checked = projectPreview };
		using CheckBox limitPreview = new() { Text = "Use export play count in preview", AutoSize = true, Checked = projectPreview };
		using Button useSource = new() { Text = "Use source loop count", AutoSize = true };
		using CheckBox skipHidden = new() { Text = "Skip hidden source states", AutoSize = true };
		using Button useDelays = new() { Text = projectPreview ? "Use saved delays" : "Use source delays", AutoSize = true };
		using Button recover = new() { Text = "Recover this frame", AutoSize = true, DialogResult = DialogResult.OK, Enabled = recoverable[0] };
		// Zero-based indices of every recoverable frame, e.g. [true, false, true] gives [0, 2];
		// the Yes result returns this array as it is.
		int[] supported = [.. Enumerable.Range(0, recoverable.Length).Where(i => recoverable[i])];
		using Button export = new() { Text = "Export PNG sequence", AutoSize = true };
		using Button exportGif = new() { Text = "Export animated GIF", AutoSize = true };
		using Button exportApng = new() { Text = "Export animated PNG", AutoSize = true };
		using ComboBox compression = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 112, AccessibleName = "APNG compression" };
		compression.Items.AddRange(["Smallest file", "Faster export"]);
		compression.SelectedIndex = 0;
		using Button recoverRange = new() { AutoSize = true, DialogResult = DialogResult.Retry, Visible = false };
		using Button recoverAll = new() { Text = $"Recover all supported frames ({supported.Length})", AutoSize = true, DialogResult = DialogResult.Yes };
		using Button close = new() { Text = "Close", DialogResult = DialogResult.Cancel };
		using System.Windows.Forms.Timer timer = new();
		// A project preview starts from the saved delays, while a source preview starts with all
		// zeros, which FireworksFrameInterval turns into FPS timing.
		int[] holds = projectPreview ? settings!.Select(frame => frame.Delay).ToArray() : new int[frames.Count];
		// The frame label shows the 1-based range, matching the position box limits.
		controls.Controls.AddRange([play, new Label { Text = $"Frame (1–{frames.Count})", AutoSize = true }, position]);
		// The state name label is only added when at least one frame has a name to show.
		if (settings?.Any(frame => frame.Name != null) is true) controls.Controls.Add(stateName);
		controls.Controls.AddRange([new Label { Text = "FPS", AutoSize = true }, speed, new Label { Text = "Hold (ms, 0 uses FPS)", AutoSize = true }, hold]);
		if (settings?.Any(frame => frame.Delay > 0) is true) controls.Controls.Add(useDelays);
		if (settings?.Any(frame => !frame.Visible) is true) controls.Controls.Add(skipHidden);
		using CheckBox pageTitles = new() { Text = "Include state names in page titles", AutoSize = true };
		using CheckBox nameFiles = new() { Text = projectPreview ? "Include page titles in PNG filenames" : "Include state names in PNG filenames", AutoSize = true };
		// One object holds every control and array the handlers share; holds is the same array the
		// lambdas below and the return value use, so edits through either are seen by both.
		ExportDialog dialog = new() {
			window = window, view = view, play = play, position = position, stateName = stateName, speed = speed, hold = hold, scales = scales,
			exportScale = exportScale, plays = plays, from = from, through = through, trim = trim, padding = padding, previewRange = previewRange,
			limitPreview = limitPreview, skipHidden = skipHidden, recover = recover, supported = supported, export = export, exportGif = exportGif,
			exportApng = exportApng, compression = compression, recoverRange = recoverRange, recoverAll = recoverAll, timer = timer, holds = holds,
			nameFiles = nameFiles, frames = frames, settings = settings, recoverable = recoverable, exportFrames = exportFrames,
		};
		// A project preview shows page range, play and export settings but no recovery buttons; a
		// source preview adds recovery and the export-range options.
		if (projectPreview) {
			controls.Controls.AddRange([new Label { Text = "Preview pages", AutoSize = true }, from, new Label { Text = "through", AutoSize = true }, through,
				new Label { Text = "Plays (0 = forever)", AutoSize = true }, plays, new Label { Text = "Export scale", AutoSize = true }, exportScale, trim,
				new Label { Text = "Padding (px)", AutoSize = true }, padding, new Label { Text = "APNG compression", AutoSize = true }, compression, nameFiles,
				export, exportGif, exportApng, close]);
			// Here plays sets the animation's play count rather than only the export's.
			plays.AccessibleName = "Animation plays (0 loops forever)";
		} else {
			// Page titles can only take state names when at least one frame has a non-blank name.
			if (settings?.Any(frame => !string.IsNullOrWhiteSpace(frame.Name)) is true) controls.Controls.Add(pageTitles);
			controls.Controls.Add(recover);
			// Recover all is only offered when it would do more than the single-frame button.
			if (supported.Length > 1) controls.Controls.Add(recoverAll);
			// The range recovery button is added hidden, and its text starts empty.
			controls.Controls.Add(recoverRange);
			controls.Controls.AddRange([new Label { Text = "Export frames", AutoSize = true }, from, new Label { Text = "through", AutoSize = true }, through, previewRange,
				new Label { Text = "Export scale", AutoSize = true }, exportScale, new Label { Text = "Export plays (0 = forever)", AutoSize = true }, plays, limitPreview]);
			// A source play count enables a preset button; the count is capped at the plays
			// maximum of 65536.
			if (sourcePlays is int source) {
				useSource.Click += new PlayCountPreset { count = Math.Min(source, (int)plays.Maximum), dialog = dialog }.OnClick;
				// Handlers run in the order added, so the preset is applied first and then the
				// preview limit is switched on.
				useSource.Click += (_, _) => limitPreview.Checked = true;
				controls.Controls.Add(useSource);
			}
			// A project preview always offers named files, but a source preview offers them only
			// when some frame has a name.
			if (settings?.Any(frame => frame.Name != null) is true) controls.Controls.Add(nameFiles);
			controls.Controls.AddRange([trim, new Label { Text = "Padding (px)", AutoSize = true }, padding, new Label { Text = "APNG compression", AutoSize = true }, compression, export, exportGif, exportApng, close]);
		}
		window.Controls.Add(view);
		window.Controls.Add(controls);
		// Escape triggers Close, whose Cancel result gives no recovery indices.
		window.CancelButton = close;
		// Replaces every hold with the source delay; this button is only added when settings exist
		// and some delay is positive. Play counting restarts because the timing changed.
		useDelays.Click += (_, _) => {
			for (int index = 0; index < holds.Length; index += 1) holds[index] = settings![index].Delay;
			hold.Value = holds[dialog.CurrentFrame()];
			dialog.completedPlays = 0;
		};
		// Zero plays means loop forever, which cannot limit the preview, so the option is cleared;
		// the play count restarts either way.
		plays.ValueChanged += (_, _) => {
			if (plays.Value == 0) limitPreview.Checked = false;
			dialog.completedPlays = 0;
		};
		position.ValueChanged += (_, _) => dialog.ShowFrame();
		timer.Tick += dialog.OnTick;
		play.Click += dialog.OnPlayClick;
		limitPreview.CheckedChanged += dialog.OnPreviewOptionChanged;
		previewRange.CheckedChanged += dialog.OnPreviewOptionChanged;
		from.ValueChanged += dialog.OnFromChanged;
		through.ValueChanged += dialog.OnThroughChanged;
		skipHidden.CheckedChanged += dialog.OnExportRangeChanged;
		speed.ValueChanged += dialog.OnSpeedChanged;
		hold.ValueChanged += dialog.OnHoldChanged;
		export.Click += dialog.OnExportClick;
		exportGif.Click += dialog.OnExportGifClick;
		exportApng.Click += dialog.OnExportApngClick;
		// Shows the first frame and syncs the playback and export buttons before the window opens.
		dialog.ShowFrame();
		dialog.RefreshPlayback();
		dialog.UpdateExportButtons();
		DialogResult result = window.ShowDialog(this);
		// The timer must stop before its owner is disposed on return, and the picture box drops
		// the caller's bitmap before it is disposed.
		timer.Stop();
		view.Image = null;
		// The holds are copied, so later changes to the dialog's array cannot reach the caller.
		return (result switch {
			DialogResult.Retry => dialog.RecoverRangeIndices(),
			DialogResult.OK => recoverable[dialog.CurrentFrame()] ? [dialog.CurrentFrame()] : [],
			DialogResult.Yes => supported,
			_ => []
		}, pageTitles.Checked, [.. holds]);
	}

	/// <summary>
	/// Same range and visibility rules as FireworksExportIndices, keeping only recoverable frames.
	/// </summary>
	internal static int[] FireworksRangeRecoveryIndices(int first, int last, FireworksFrameSettings[]? settings, IReadOnlyList<bool> recoverable) =>
		FireworksExportIndices(first, last, settings).Where(index => recoverable[index]).ToArray();

	/// <summary>
	/// first and last are 1-based and inclusive, and the result is 0-based: first 2 and last 4 give
	/// 1, 2, 3, minus any hidden frames. last equal to first minus one gives an empty array, and a
	/// smaller last makes Enumerable.Range throw.
	/// </summary>
	internal static int[] FireworksExportIndices(int first, int last, FireworksFrameSettings[]? settings) =>
		Enumerable.Range(first - 1, last - first + 1).Where(index => settings == null || settings[index].Visible).ToArray();

	/// <summary>
	/// first and last are 0-based and inclusive, with last defaulting to the final frame. The
	/// search wraps inside the range and checks current itself last, so a single visible frame
	/// returns itself. For count 5, first 1, last 3, current 3: total 3, start 2, and the first
	/// candidate is 1 + (3 % 3) = 1.
	/// </summary>
	internal static int NextFireworksFrame(int current, int count, FireworksFrameSettings[]? settings, int first = 0, int? last = null) {
		int end = last ?? count - 1, total = end - first + 1;
		// A current outside the range acts like the range's last slot, so the search begins at
		// first.
		int start = current >= first && current <= end ? current - first : total - 1;
		for (int offset = 1; offset <= total; offset += 1) {
			int index = first + (start + offset) % total;
			if (settings == null || settings[index].Visible) return index;
		}
		// Every frame in the range is hidden.
		return -1;
	}

	/// <summary>
	/// A step that does not move forward counts as one finished play, and playback ends once the
	/// count reaches the limit. With limit 2, the first wrap gives 1 and false, and the second
	/// gives 2 and true. A limit of zero or less never ends.
	/// </summary>
	internal static bool FireworksPlaybackFinished(int current, int next, int limit, ref int completedPlays) {
		if (limit <= 0 || next > current) return false;
		return ++completedPlays >= limit;
	}

	/// <summary>
	/// A positive hold wins; otherwise 1000 / fps is rounded away from zero, so 24 fps gives 41.67,
	/// which becomes 42 ms, and 1 fps gives 1000 ms.
	/// </summary>
	internal static int FireworksFrameInterval(int fps, int hold) =>
		hold <= 0 ? (int)Math.Round(1000d / fps, MidpointRounding.AwayFromZero) : hold;

	/// <summary>The trimmed state name of a frame, or null when it has none.</summary>
	internal static string? FireworksFrameName(FireworksFrameSettings[]? settings, int index) =>
		settings != null && index >= 0 && index < settings.Length && !string.IsNullOrWhiteSpace(settings[index].Name) ? settings[index].Name!.Trim() : null;

	/// <summary>For example "Frame 3 - Tab 2", or "Frame 1" for a frame without a state name.</summary>
	internal static string FireworksFrameLabel(FireworksFrameSettings[]? settings, int index) =>
		FireworksFrameName(settings, index) is string name ? $"Frame {index + 1} - {name}" : $"Frame {index + 1}";

	/// <summary>
	/// "frame-003.png", or "frame-003-Tab 2.png" with a name. Path separators, reserved and control
	/// characters become underscores, and outer dots and spaces go. The name is cut to 80
	/// characters without splitting a surrogate pair.
	/// </summary>
	internal static string FireworksFrameFile(int index, string? name) {
		// A null name becomes empty; replacement comes before trimming, so a name of only dots and
		// spaces ends up empty.
		string suffix = new string([.. (name ?? "").Select(c => char.IsControl(c) || "/\\:*?\"<>|".Contains(c) ? '_' : c)]).Trim(' ', '.');
		// If the 80th character starts a surrogate pair the cut is made at 79. Trimming again
		// removes dots or spaces the cut may expose.
		if (suffix.Length > 80) suffix = suffix[..(char.IsHighSurrogate(suffix[79]) ? 79 : 80)].TrimEnd(' ', '.');
		// D3 pads to at least three digits, so index 0 gives frame-001 and index 999 gives
		// frame-1000.
		return suffix.Length == 0 ? $"frame-{index + 1:D3}.png" : $"frame-{index + 1:D3}-{suffix}.png";
	}

	/// <summary>
	/// Lets the user pick one embedded symbol and one of its frames, and then rebuilds that frame
	/// as a new page.
	/// </summary>
	private void ChooseFireworksSymbolFrame() {
		if (Doc?.FireworksSource is not byte[] source) { status.Text = "Open the retained Fireworks PNG page first."; return; }
		// The entries read with frame argument -1 are listed here, and only those with at least
		// one frame are offered.
		FireworksPage[] pages = FireworksPng.ReadNames(source, -1).Pages;
		(FireworksPage page, int index)[] choices = pages.Select((page, index) => (page, index)).Where(entry => entry.page.Frames > 0).ToArray();
		if (choices.Length == 0) { status.Text = "No supported embedded Fireworks symbols were found."; return; }
		using Options options = new(this, "Recover Fireworks symbol frame");
		using ComboBox symbol = new() { DropDownStyle = ComboBoxStyle.DropDownList };
		using NumericUpDown frame = new() { Minimum = 1 };
		foreach ((FireworksPage page, int _) in choices) symbol.Items.Add($"{page.Name} ({page.Frames} frames)");
		// Hooked before the first selection, so the frame maximum is already set for the first
		// symbol.
		symbol.SelectedIndexChanged += (_, _) => frame.Maximum = choices[symbol.SelectedIndex].page.Frames;
		symbol.SelectedIndex = 0;
		options.Field("Embedded symbol", symbol);
		options.Field("Frame", frame);
		NumericUpDown delay = options.Number("Frame delay (ms, 0 leaves unset)", 0, 0, 655350);
		// Apply returning false means the user cancelled, and nothing is read or added.
		if (!options.Apply(this)) return;
		// The 1-based frame box value becomes a 0-based index, and a delay of zero reaches the
		// recovery as unset.
		RecoverFireworksSymbolFrame(source, choices[symbol.SelectedIndex].index, (int)frame.Value - 1, (int)delay.Value);
	}

	private void RecoverFireworksSymbolFrame(byte[] source, int symbolIndex, int frameIndex, int delay) {
		// Reads the source again for the chosen frame; ElementAtOrDefault gives null when the
		// symbol position is out of range.
		FireworksPage? recovered = FireworksPng.ReadNames(source, frameIndex).Pages.ElementAtOrDefault(symbolIndex);
		if (recovered == null || recovered.Text.Length + recovered.Outlines.Length == 0) { status.Text = "No supported objects were found in this symbol frame."; return; }
		// Text objects come before outlines in the new page's object list.
		AddFireworksRecoveryPage(recovered, [.. recovered.Text.Cast<IFireworksObject>(), .. recovered.Outlines], $" - frame {frameIndex + 1}", delay > 0 ? delay : null);
	}

	private void AddFireworksObjectPage(FireworksPage recovered) =>
		AddFireworksRecoveryPage(recovered, [.. recovered.Text.Cast<IFireworksObject>(), .. recovered.Outlines], " - objects");

	/// <summary>
	/// Each symbol frame has its own canvas at its own origin. This puts every frame on the union of
	/// those canvases and moves its objects by the frame's offset inside it, so the states line up.
	/// Empty frames take the union's size; when every frame is empty the list is returned as it is.
	/// </summary>
	internal static List<FireworksPage> AlignFireworksSymbolFrames(IReadOnlyList<FireworksPage> frames) {
		// Only frames with a positive size join the union; empty frames still move by their own
		// origin.
		Rectangle[] areas = frames.Where(frame => frame.Width > 0 && frame.Height > 0).Select(frame => new Rectangle(frame.Origin, new Size(frame.Width, frame.Height))).ToArray();
		if (areas.Length == 0) return [.. frames];
		// For A at (10,10) sized 100x50 and B at (0,20) sized 50x50, the union is (0,10) sized
		// 110x60, so A's objects move by (10,0) and B's move by (0,10).
		Rectangle union = areas.Aggregate(Rectangle.Union);
		return [.. frames.Select(frame => {
			Point offset = new(frame.Origin.X - union.X, frame.Origin.Y - union.Y);
			Rectangle Move(Rectangle bounds) => bounds with { X = bounds.X + offset.X, Y = bounds.Y + offset.Y };
			return frame with {
				Width = union.Width, Height = union.Height, Origin = union.Location,
				Text = [.. frame.Text.Select(item => item with { Bounds = Move(item.Bounds) })],
				Outlines = [.. frame.Outlines.Select(item => item with { Bounds = Move(item.Bounds) })]
			};
		})];
	}

	/// <summary>
	/// Lists every page checked by default and creates blank pages for the ones still checked; if
	/// none are checked, AddFireworksPages adds nothing.
	/// </summary>
	private void ChooseFireworksPages() {
		if (Doc?.FireworksSource is not byte[] source) { status.Text = "Open the retained Fireworks PNG page first."; return; }
		FireworksPage[] pages = FireworksPng.ReadNames(source).Pages;
		if (pages.Length == 0) { status.Text = "No Fireworks pages were found."; return; }
		using Options options = new(this, "Create blank Fireworks pages");
		using CheckedListBox list = new() { CheckOnClick = true, Height = 160 };
		foreach (FireworksPage page in pages) list.Items.Add($"{page.Name} ({page.Width} x {page.Height} px)", true);
		using CheckBox named = new() { Text = "One blank layer per Fireworks layer name", AutoSize = true };
		options.Field("Pages", list);
		options.Field("", named);
		if (!options.Apply(this)) return;
		AddFireworksPages([.. list.CheckedIndices.Cast<int>().Select(index => pages[index])], named.Checked);
	}

	/// <summary>
	/// Appends one blank page per source page to the current project and selects the first. Each
	/// page has one transparent full-size layer, or one per source layer name, so a PSD can be
	/// loaded into it. Sizes and the page limit are checked before anything is added.
	/// </summary>
	private void AddFireworksPages(IReadOnlyList<FireworksPage> pages, bool namedLayers) {
		// Does nothing without a current project or with no pages.
		if (Current?.Project is not { } project || pages.Count == 0) return;
		// Both checks run before the first page is added, so a failure leaves the project
		// unchanged.
		if (project.Members.Count + pages.Count > MaxPages) throw new InvalidOperationException("A project supports up to 32 pages.");
		if (pages.Any(page => !Raster.ValidSize(page.Width, page.Height) || namedLayers && page.Layers.Length > 1024))
			throw new InvalidDataException("A Fireworks page size or layer count exceeds the page limits.");
		Session? first = null;
		foreach (FireworksPage source in pages) {
			Picture page = new() { Width = source.Width, Height = source.Height, Title = PageName(source.Name), Dirty = true };
			// Falls back to one layer named "Layer 1" when named layers are off or the page lists
			// none.
			foreach (string name in namedLayers && source.Layers.Length > 0 ? source.Layers : ["Layer 1"])
				page.Layers.Add(new(name, new Bitmap(source.Width, source.Height), new Rectangle(0, 0, source.Width, source.Height)));
			// Selects the last layer added.
			page.Selected = page.Layers.Count - 1;
			AddSession(page, project);
			// Keeps the member added for the first source page so that tab can be selected.
			first ??= project.Members[^1];
		}
		// first is set because pages held at least one entry.
		tabs.SelectedTab = first!.Page;
		status.Text = $"Created {pages.Count} blank Fireworks page(s). Load a PSD into each to migrate it.";
	}

	/// <summary>
	/// Shows a read-only report of the retained source: names, pages, frames, gradients and symbols.
	/// </summary>
	private void InspectFireworksSource() {
		// The report lists source size, group and layer names, then each page with its frames and
		// gradients, then the symbols.
		if (Doc?.FireworksSource is not byte[] source) { status.Text = "Open the retained Fireworks PNG page first."; return; }
		(string[] groups, string[] layers, FireworksPage[] pages) = FireworksPng.ReadNames(source);
		List<string> lines = [$"Original PNG: {source.Length:N0} bytes", $"Groups: {string.Join(", ", groups)}", $"Layers: {string.Join(", ", layers)}"];
		foreach (FireworksPage page in pages) {
			lines.Add($"Page {page.Name}: {page.Width} x {page.Height} px, {page.Frames} frame(s), {page.Text.Length} text blocks, {page.Outlines.Length} outlines"
				+ (page.ExportPlays is int plays ? $", plays {(plays == 0 ? "forever" : plays)}" : ""));
			if (page.FrameSettings is { } settings)
				lines.AddRange(settings.Select((frame, index) => $"  {FireworksFrameLabel(settings, index)}: {frame.Delay} ms{(frame.Visible ? "" : ", hidden")}"));
			// Only outlines with a linear fill add a line, each from its fill's own description.
			lines.AddRange(page.Outlines.Where(outline => outline.LinearFill != null).Select(outline => outline.LinearFill!.Describe()));
		}
		// The symbol lines come from the same read with frame argument -1 that the symbol recovery
		// dialog lists.
		lines.AddRange(FireworksPng.ReadNames(source, -1).Pages.Select(symbol => $"Symbol {symbol.Name}: {symbol.Frames} frame(s)"));
		using Form window = new() { Text = "Fireworks source", StartPosition = FormStartPosition.CenterParent, ClientSize = new(640, 420), MinimizeBox = false, ShowInTaskbar = false };
		using TextBox report = new() { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Lines = [.. lines] };
		window.Controls.Add(report);
		window.ShowDialog(this);
	}

	private void SaveFireworksSource() {
		// Uses the open document's retained bytes, or else those of the first project member that
		// has any.
		byte[]? source = Doc?.FireworksSource ?? Current?.Project?.Members.Select(member => member.Doc.FireworksSource).FirstOrDefault(bytes => bytes != null);
		if (source == null) { status.Text = "Open a project with a retained Fireworks PNG first."; return; }
		using SaveFileDialog dialog = new() { Filter = "PNG image|*.png", FileName = Current!.Project?.Title ?? "fireworks", DefaultExt = "png" };
		if (dialog.ShowDialog(this) == DialogResult.OK) SaveFireworksSource(source, dialog.FileName);
	}

	/// <summary>
	/// Writes the retained bytes unchanged through a temporary file, so the target only ever holds
	/// a complete copy.
	/// </summary>
	private void SaveFireworksSource(byte[] source, string path) {
		// The temporary name sits beside the target with a random suffix, so two saves never share
		// a file.
		string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		// Move replaces an existing target. After a failed write or move the finally block deletes
		// the temporary file, and the exception still reaches the caller.
		try { File.WriteAllBytes(temporary, source); File.Move(temporary, path, true); }
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
		// Only reached when both the write and the move succeeded.
		status.Text = "Original Fireworks PNG saved unchanged.";
	}
}
