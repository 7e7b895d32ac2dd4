/*
 * Read-only contract for an object's order, visibility, lock flag, bounds and text groups.
 */
namespace DirtyRaster;

internal interface IFireworksObject
{
    int SourceOrder { get; }
    bool SourceVisible { get; }
    bool SourceLocked { get; }
    Rectangle Bounds { get; }
    FireworksTextGroup[] Groups { get; }
}
