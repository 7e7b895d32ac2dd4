// TEMPORARY SCAFFOLD: signatures only, to be replaced by real members and deleted.
namespace DirtyRaster;
internal sealed partial class Editor : Form
{
    internal static Bitmap RenderFireworksPreview(FireworksPage page, int? percent = null) => throw new NotImplementedException();
    internal static List<FireworksPage> AlignFireworksSymbolFrames(IReadOnlyList<FireworksPage> frames) => throw new NotImplementedException();
    internal static string FireworksRecoverySuffix(FireworksPage recovered, int frameIndex, bool useStateNames) => throw new NotImplementedException();
    private void AddFireworksRecoveryPage(FireworksPage recovered, IEnumerable<IFireworksObject> objects, string suffix, int? delay = null) => throw new NotImplementedException();
    private void AddFireworksRecoveryFrames(IReadOnlyList<FireworksPage> frames, int[] targets, bool useStateNames = false, int[]? holds = null) => throw new NotImplementedException();
    private void AddFireworksPages(IReadOnlyList<FireworksPage> pages, bool namedLayers) => throw new NotImplementedException();
    private void PreviewFireworksFrames(bool symbols) => throw new NotImplementedException();
    private void ChooseFireworksPages() => throw new NotImplementedException();
    private void InspectFireworksSource() => throw new NotImplementedException();
    private void SaveFireworksSource() => throw new NotImplementedException();
}
internal static class DirtyFireworksCodec { internal static FireworksPage ReadPageFrame(string path, int frameIndex) => throw new NotImplementedException(); }
