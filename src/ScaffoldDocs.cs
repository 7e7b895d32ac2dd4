// TEMPORARY SCAFFOLD: signatures only, to be replaced by real members and deleted.
namespace DirtyRaster;
internal sealed partial class Editor : Form
{
    private Session? Current => throw new NotImplementedException();
    private Picture? Doc => Current?.Doc;
    private Layer? Active => Current?.Doc.Active;
    private bool updating;
    private const int MaxPages = 32;
    private void Restore(bool redo = false) => throw new NotImplementedException();
    private void ChangeLayer(Action<Layer> change, bool layout = true) => throw new NotImplementedException();
    private void Create(int width, int height) => throw new NotImplementedException();
    private Session AddSession(Picture doc, PageGroup? project = null) => throw new NotImplementedException();
    private void NewPicture() => throw new NotImplementedException();
    private void Open(bool insert = false) => throw new NotImplementedException();
    private void OpenPath(string path, bool insert = false) => throw new NotImplementedException();
    private bool Save(bool saveAs = false) => throw new NotImplementedException();
    private void CloseTab() => throw new NotImplementedException();
    private bool ConfirmClose() => throw new NotImplementedException();
    private void Insert(Session session, params Layer[] layers) => throw new NotImplementedException();
    private void Export() => throw new NotImplementedException();
    internal static void Encode(Image image, Stream output, string format, decimal quality) => throw new NotImplementedException();
    internal static void EncodeOutput(Picture doc, Stream output, string format, decimal quality, int scalePercent) => throw new NotImplementedException();
    internal static Size OutputSize(int width, int height, int percent) => throw new NotImplementedException();
    internal int ExportScalePercent => throw new NotImplementedException();
    internal string DescribeExport(Picture doc, long? bytes = null) => throw new NotImplementedException();
}
internal static class Program { [STAThread] static int Main(string[] args) => throw new NotImplementedException(); }
