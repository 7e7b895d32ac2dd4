// TEMPORARY SCAFFOLD: signatures only, to be replaced by real members and deleted.
namespace DirtyRaster;
internal sealed partial class Editor : Form
{
    private void SetSelection(Region? region) => throw new NotImplementedException();
    private void Deselect() => throw new NotImplementedException();
    private void Reselect() => throw new NotImplementedException();
    private void MoveSelection(int dx, int dy) => throw new NotImplementedException();
    private void FlipSelection(bool horizontal) => throw new NotImplementedException();
    private void RotateSelection(bool clockwise) => throw new NotImplementedException();
    private void ScaleSelection(int percentX, int percentY) => throw new NotImplementedException();
    private void AlignSelectionToBounds(Rectangle target, int horizontal, int vertical) => throw new NotImplementedException();
    private void SelectLayerBounds() => throw new NotImplementedException();
    private void SelectCanvasBounds((long X, long Y, long Right, long Bottom) bounds) => throw new NotImplementedException();
    private void SelectionMask() => throw new NotImplementedException();
    private void ChooseMoveSelection() => throw new NotImplementedException();
    private void ChooseScaleSelection() => throw new NotImplementedException();
    private bool LayerDialog(Layer layer, bool isNew = false) => throw new NotImplementedException();
    private void AddBlank() => throw new NotImplementedException();
    private void Reorder(int step) => throw new NotImplementedException();
    private void RemoveLayer() => throw new NotImplementedException();
    private void DuplicateLayer() => throw new NotImplementedException();
    private void ToggleMask() => throw new NotImplementedException();
    private void RasterizeLayer() => throw new NotImplementedException();
    private void ApplyLayerMask() => throw new NotImplementedException();
    private void InvertLayerMask() => throw new NotImplementedException();
    private static void SetLayerMaskDensity(Layer layer, byte amount) => throw new NotImplementedException();
    private static void SetLayerMaskFeatherRadius(Layer layer, int radius) => throw new NotImplementedException();
    private int RasterMaskDensity() => throw new NotImplementedException();
    private int RasterMaskFeatherRadius() => throw new NotImplementedException();
    private void GroupWithLayerBelow(string? name = null) => throw new NotImplementedException();
    private void RenameGroup(int depth, string name) => throw new NotImplementedException();
    private void ChooseRenameGroup() => throw new NotImplementedException();
    private void ChooseDuplicateGroup() => throw new NotImplementedException();
    private void SetGroupOpacity(int depth, int percent) => throw new NotImplementedException();
    private void AlignGroupToGroup(int index, Layer reference, int depth, int horizontal, int vertical) => throw new NotImplementedException();
    private static Layer[] GroupMembers(Session session, Layer selected) => throw new NotImplementedException();
    private void Filter(Func<int, int, int, int, int, (int, int, int, int)> pixel) => throw new NotImplementedException();
    private void Brightness() => throw new NotImplementedException();
    private void HueSaturation() => throw new NotImplementedException();
    private void LiveAdjustments() => throw new NotImplementedException();
    private void Convolve(bool sharpen) => throw new NotImplementedException();
    private void ChooseMoveGroup(int step) => throw new NotImplementedException();
    private void ChooseAlignSelection(bool toLayer) => throw new NotImplementedException();
}
