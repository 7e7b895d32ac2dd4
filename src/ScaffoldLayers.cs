// TEMPORARY SCAFFOLD: signatures only, to be replaced by real members and deleted.
namespace DirtyRaster;
internal sealed partial class Editor : Form
{
    private bool LayerDialog(Layer layer, bool isNew = false) => throw new NotImplementedException();
}
