// TEMPORARY SCAFFOLD: signatures only, to be replaced by real members and deleted.
namespace DirtyRaster;
internal sealed partial class Editor : Form
{
    private sealed partial class ExportDialog
    {
        internal Form window = null!; internal PictureBox view = null!; internal Button play = null!; internal NumericUpDown position = null!;
        internal Label stateName = null!; internal NumericUpDown speed = null!, hold = null!; internal int[] scales = null!; internal ComboBox exportScale = null!;
        internal NumericUpDown plays = null!, from = null!, through = null!; internal CheckBox trim = null!; internal NumericUpDown padding = null!;
        internal CheckBox previewRange = null!, limitPreview = null!, skipHidden = null!; internal Button recover = null!; internal int[] supported = null!;
        internal Button export = null!, exportGif = null!, exportApng = null!; internal ComboBox compression = null!; internal Button recoverRange = null!, recoverAll = null!;
        internal System.Windows.Forms.Timer timer = null!; internal int[] holds = null!; internal int completedPlays; internal bool startAtFirst = true;
        internal CheckBox pageTitles = null!, nameFiles = null!; internal List<Bitmap> frames = null!; internal FireworksFrameSettings[]? settings; internal bool[] recoverable = null!;
        internal Action<Form, int[], int, int[], FireworksExportFormat, FireworksExportOptions> exportFrames = null!;
        internal int CurrentFrame() => throw new NotImplementedException();
        internal int[] PreviewFrames() => throw new NotImplementedException();
        internal int FirstPlayable(int[] frames) => throw new NotImplementedException();
        internal void ShowFrame() => throw new NotImplementedException();
        internal void Pause() => throw new NotImplementedException();
        internal void UpdateTiming() => throw new NotImplementedException();
        internal void UpdatePreview() => throw new NotImplementedException();
        internal int[] ExportIndices() => throw new NotImplementedException();
        internal int[] RecoverRangeIndices() => throw new NotImplementedException();
    }
    internal static Size ScaledAnimationSize(int width, int height, int percent) => throw new NotImplementedException();
    internal static Size PaddedFireworksSize(Rectangle bounds, int padding) => throw new NotImplementedException();
    private static Rectangle? AnimationTrim(Size size, int[] indices, Func<int, Bitmap> render, int padding) => throw new NotImplementedException();
    private static Bitmap CropAnimationFrame(Bitmap frame, Rectangle? crop, int padding) => throw new NotImplementedException();
    private static void WritePngSequence(Stream output, int[] indices, int fps, int[] holds, Func<int, Bitmap> render, Func<int, string?> name, bool nameFiles, Rectangle? crop, int padding) => throw new NotImplementedException();
    internal static void WriteFireworksFrames(IReadOnlyList<FireworksPage> pages, int[] indices, int fps, int[] holds, Stream output, int percent = 50, bool trim = false, int padding = 0, bool nameFiles = false) => throw new NotImplementedException();
    internal static void WriteFireworksAnimation(IReadOnlyList<FireworksPage> pages, int[] indices, int fps, int[] holds, Stream output, bool apng, int plays, int percent = 100, bool trim = false, int padding = 0, bool optimize = true) => throw new NotImplementedException();
    private static class AnimatedGif { public static void Write(Stream output, int width, int height, int count, Func<int, (Bitmap Image, int DelayMs)> frame, int plays) => throw new NotImplementedException(); }
    private static class AnimatedPng { public static void Write(Stream output, int width, int height, int count, Func<int, (Bitmap Image, int DelayMs)> frame, int plays, bool optimize) => throw new NotImplementedException(); }
    private void SaveAnimationExport(Form owner, string title, FireworksExportFormat format, Action<Stream> write) => throw new NotImplementedException();
    internal static string? FireworksFrameName(FireworksFrameSettings[]? settings, int index) => throw new NotImplementedException();
    internal static string FireworksFrameLabel(FireworksFrameSettings[]? settings, int index) => throw new NotImplementedException();
    internal static string FireworksFrameFile(int index, string? name) => throw new NotImplementedException();
}
