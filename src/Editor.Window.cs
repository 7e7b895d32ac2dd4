/*
 * Builds the main editor window as a three-column, five-row grid holding the menu, a brand strip,
 * the tool column, the document tabs, a side panel for layers and export, an inspector row and a
 * status footer. Tab i and sessions[i] go together, and the handlers act through Current, Doc and
 * Active, so they work on whichever tab is selected. Button clicks and the startup open go through
 * Run, which turns any exception into an error dialog. Closing asks once per project, and disposal
 * releases the sessions, the tooltips and the tool bitmaps.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Text.Json;

namespace DirtyRaster;

sealed partial class Editor : Form
{
    private readonly MenuStrip menu = new();
    private readonly TabControl tabs = new();
    private readonly ListView layers = new();
    private readonly FlowLayoutPanel inspector = new(), tools = new();
    private readonly Label status = new(), toolStatus = new();
    private readonly CheckBox preview = new() { Text = "Export preview", AutoSize = true };
    private readonly ComboBox format = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 85 };
    private readonly ComboBox exportScale = new() { Width = 72, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Export scale" };
    private readonly Label exportDetails = new() { AutoSize = true, ForeColor = Paper, Margin = new(3, 5, 0, 0) };
    private readonly NumericUpDown quality = new() { Minimum = 1, Maximum = 100, Value = 90, Width = 64 };
    private readonly NumericUpDown zoomField = new() { Minimum = 5, Maximum = 1600, Value = 100, Width = 67 };
    private readonly NumericUpDown brushSize = new() { Minimum = 1, Maximum = 512, Value = 18, Width = 65 };
    private readonly List<Session> sessions = [];
    // Tab i shows sessions[i], so the current session is read from the tab control itself and
    // is right even before SelectedIndexChanged fires.
    private Session? Current => tabs.SelectedIndex >= 0 && tabs.SelectedIndex < sessions.Count ? sessions[tabs.SelectedIndex] : null;
    private Picture? Doc => Current?.Doc;
    private Layer? Active => Current?.Doc.Active;
    /// <summary>
    /// Checked by the layer list and zoom field handlers, which do nothing while it is set, so
    /// changes made by code are not handled as user edits.
    /// </summary>
    private bool updating;
    // Whether the last key that reached the form's KeyDown asked to suppress its key press.
    private bool keyPressSuppressed;
    private const int MaxPages = 32;
    private readonly Dictionary<string, Button> toolButtons = new();
    /// <summary>
    /// Two renderings of each tool's icon, one drawn in Paper and one in WorkInk; the form owns
    /// these bitmaps and frees them in Dispose.
    /// </summary>
    private readonly Dictionary<string, (Bitmap Image, Bitmap Dim)> toolImages = new();
    private string tool = "Move";
    private Color ink { get; set; } = Color.FromArgb(0, 112, 103);
    private readonly ToolTip toolTips = new();
    private readonly Brand brand = new();
    private bool wheelZoom = true, showSlices = true;

    public Editor(string? open)
    {
        Text = "Dirty Raster";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new(880, 560);
        Size = new(1280, 840);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f);
        BackColor = WorkInk;
        ForeColor = Paper;
        KeyPreview = true;
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5 };
        // Columns are a fixed 103-pixel tool strip, a middle area that takes all spare width, and
        // a fixed 270-pixel side panel.
        layout.ColumnStyles.Add(new(SizeType.Absolute, 103)); layout.ColumnStyles.Add(new(SizeType.Percent, 100)); layout.ColumnStyles.Add(new(SizeType.Absolute, 270));
        // Rows are the menu at its natural height, the 62-pixel brand strip, the main area that
        // stretches, the 53-pixel inspector and the 29-pixel footer.
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Absolute, 62)); layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.Absolute, 53)); layout.RowStyles.Add(new(SizeType.Absolute, 29));
        Controls.Add(layout);

        layout.Controls.Add(menu, 0, 0); layout.SetColumnSpan(menu, 3); MainMenuStrip = menu; BuildMenus();
        layout.Controls.Add(brand, 0, 1); layout.SetColumnSpan(brand, 3);
        tools.Dock = DockStyle.Fill; tools.FlowDirection = FlowDirection.TopDown; tools.WrapContents = false; tools.AutoScroll = true; tools.BackColor = PanelInk; tools.Padding = new(4, 6, 4, 4);
        layout.Controls.Add(tools, 0, 2);
        // Each pair is a tool name and its shortcut letter; here the letter is only shown in the
        // tooltip.
        foreach (var entry in new[] { ("Move", "V"), ("Marquee", "M"), ("Lasso", "L"), ("Wand", "W"), ("Crop", "C"), ("Brush", "B"), ("Eraser", "E"), ("Rectangle", "R"), ("Ellipse", "O"), ("Polygon", "P"), ("Text", "T"), ("Sample", "I"), ("Hand", "H"), ("Zoom", "Z") })
        {
            // The foreach variable is fresh on each pass, so each button's lambda calls UseTool
            // with its own tool name.
            Button button = Button(entry.Item1, () => UseTool(entry.Item1), 88);
            button.TextImageRelation = TextImageRelation.ImageBeforeText; button.TextAlign = ContentAlignment.MiddleLeft; button.ImageAlign = ContentAlignment.MiddleLeft; button.Padding = new(1, 0, 0, 0);
            toolImages[entry.Item1] = (ToolIcons.Draw(entry.Item1, Paper), ToolIcons.Draw(entry.Item1, WorkInk));
            button.Font = new Font("Segoe UI", 8.5f);
            button.AccessibleName = entry.Item1;
            toolTips.SetToolTip(button, entry.Item1 + " (" + entry.Item2 + ")");
            toolButtons.Add(entry.Item1, button);
            tools.Controls.Add(button);
        }
        tabs.Dock = DockStyle.Fill;
        // Switching tabs refreshes the whole UI, because Current now points at a different
        // session.
        tabs.SelectedIndexChanged += (_, _) => RefreshUI();
        layout.Controls.Add(tabs, 1, 2);

        TableLayoutPanel side = new() { Dock = DockStyle.Fill, BackColor = PanelInk, Padding = new(8), RowCount = 5 };
        side.RowStyles.Add(new(SizeType.Absolute, 31)); side.RowStyles.Add(new(SizeType.Percent, 100)); side.RowStyles.Add(new(SizeType.Absolute, 42)); side.RowStyles.Add(new(SizeType.Absolute, 32)); side.RowStyles.Add(new(SizeType.Absolute, 108));
        side.Controls.Add(LabelFor("Layers", true), 0, 0);
        layers.Dock = DockStyle.Fill; layers.BackColor = WorkInk; layers.ForeColor = Paper;
        layers.View = View.Details; layers.FullRowSelect = true; layers.MultiSelect = false; layers.CheckBoxes = true; layers.HideSelection = false;
        layers.Columns.Add("Layer", 165); layers.Columns.Add("Type", 72);
        // An item's Tag holds the layer's index in Doc.Layers, not its row in the list. Picking a
        // layer also turns off mask editing before the inspector and canvas are redrawn.
        layers.SelectedIndexChanged += (_, _) => { if (!updating && Doc != null && layers.SelectedItems.Count != 0) { Doc.Selected = (int)layers.SelectedItems[0].Tag; Current.EditMask = false; RefreshInspector(); Current.Surface.Invalidate(); } };
        // ItemCheck fires before the box changes, so the new visibility is read from e.NewValue.
        // Current.Checkpoint(null) is called before the layer is changed.
        layers.ItemCheck += (_, e) => { if (!updating && Doc != null) { Current.Checkpoint(null); Doc.Layers[(int)layers.Items[e.Index].Tag].Visible = e.NewValue == CheckState.Checked; Current.Surface.Invalidate(); UpdateCaption(); } };
        layers.DoubleClick += (_, _) => EditLayer();
        side.Controls.Add(layers, 0, 1);
        FlowLayoutPanel layerButtons = new() { Dock = DockStyle.Fill, WrapContents = false };
        // Reorder gets +1 for the up arrow and -1 for the down arrow.
        layerButtons.Controls.AddRange([Button("+", AddBlank, 36), Button("↑", () => Reorder(1), 36), Button("↓", () => Reorder(-1), 36), Button("Mask", ToggleMask, 64), Button("×", RemoveLayer, 36)]);
        side.Controls.Add(layerButtons, 0, 2);

        side.Controls.Add(LabelFor("Output", true), 0, 3);
        FlowLayoutPanel output = new() { Dock = DockStyle.Fill };
        format.Items.AddRange(["PNG", "JPEG", "GIF", "BMP", "TIFF"]); format.SelectedIndex = 0;
        exportScale.Items.AddRange(["25%", "50%", "75%", "100%", "150%", "200%"]);
        exportScale.SelectedItem = "100%";
        output.Controls.AddRange([format, quality, exportScale, Button("Export…", Export, 80), preview, exportDetails]);
        output.SetFlowBreak(exportDetails, true);
        // These handlers are attached after the initial format and scale are chosen, so setting
        // those defaults does not call RefreshOutput during construction.
        exportScale.SelectedIndexChanged += (_, _) => RefreshOutput();
        preview.CheckedChanged += (_, _) => RefreshOutput();
        format.SelectedIndexChanged += (_, _) => RefreshOutput();
        quality.ValueChanged += (_, _) => RefreshOutput();
        side.Controls.Add(output, 0, 4);
        layout.Controls.Add(side, 2, 2);

        inspector.Dock = DockStyle.Fill; inspector.Padding = new(9, 7, 4, 0); inspector.WrapContents = false; inspector.AutoScroll = true; inspector.BackColor = PanelInk;
        layout.Controls.Add(inspector, 0, 3); layout.SetColumnSpan(inspector, 3);
        FlowLayoutPanel footer = new() { Dock = DockStyle.Fill, WrapContents = false, Padding = new(8, 1, 0, 0) };
        status.AutoSize = toolStatus.AutoSize = true;
        toolStatus.Margin = status.Margin = new(3, 3, 18, 0);
        footer.Controls.AddRange([status, toolStatus]);
        layout.Controls.Add(footer, 0, 4); layout.SetColumnSpan(footer, 3);
        // The field holds a percentage, so 100 becomes a zoom of 1.0, and the 5 to 1600 range
        // gives zooms from 0.05 to 16.
        zoomField.ValueChanged += (_, _) => { if (!updating) SetZoom((float)zoomField.Value / 100f); };
        KeyDown += HandleKeys;
        // Each session's project is asked about only once. With three tabs where tabs 0 and 2
        // share a project, only tabs 0 and 1 get a prompt. A tab is selected before ConfirmClose
        // so that it sees that session as Current. If the user refuses, the earlier tab is
        // selected again and closing is cancelled.
        FormClosing += (_, e) =>
        {
            int old = tabs.SelectedIndex;
            HashSet<PageGroup> asked = [];
            for (int i = 0; i < sessions.Count; i++)
                if (asked.Add(sessions[i].Project)) { tabs.SelectedIndex = i; if (!ConfirmClose()) { tabs.SelectedIndex = old; e.Cancel = true; return; } }
        };
        // Settings are loaded before the Move tool is selected, so the tool starts with the saved
        // settings in place.
        LoadSettings(); UseTool("Move");
        // If opening the file throws, Run shows the error and construction goes on, so the blank
        // 1200 by 800 document below still ensures at least one tab.
        if (open != null && File.Exists(open)) Run(() => OpenPath(open, false));
        if (sessions.Count == 0) Create(1200, 800);
        // Fitting waits until the form is shown, when the canvas has its real size.
        Shown += (_, _) => Fit();
    }

    /// <summary>
    /// Sessions and icon bitmaps are freed only on an explicit dispose, not when called from the
    /// finalizer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var session in sessions) session.Dispose();
            toolTips.Dispose();
            foreach (var images in toolImages.Values) { images.Image.Dispose(); images.Dim.Dispose(); }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Bold labels act as section headings in the Accent colour, and plain labels use Paper.
    /// </summary>
    private Label LabelFor(string text, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = bold ? Accent : Paper,
        Font = bold ? new Font(Font, FontStyle.Bold) : Font,
        Margin = new Padding(4, 6, 4, 0)
    };

    /// <summary>
    /// Creates a flat button in the window's colours. Its click runs the action through Run, so an
    /// exception in any button action shows an error dialog instead of escaping.
    /// </summary>
    private Button Button(string text, Action action, int width)
    {
        Button button = new()
        {
            Text = text,
            ForeColor = Paper,
            BackColor = WorkInk,
            Width = width,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(2),
            FlatAppearance = { BorderColor = Color.FromArgb(75, 96, 102) }
        };
        button.Click += (_, _) => Run(action);
        return button;
    }

    /// <summary>
    /// The exception is caught and not rethrown. After the dialog is closed, control returns to the
    /// caller as if the action had finished.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Dirty Raster", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
