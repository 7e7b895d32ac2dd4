/*
 * Defines data records for text and outline objects that implement IFireworksObject, each carrying
 * bounds, ink numbers, shared group objects, and source order, visibility and lock flags that
 * default to 0, visible and unlocked.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Windows.Forms;

namespace DirtyRaster;

internal sealed record FireworksText(
    string Name,
    string Caption,
    string Font,
    float Size,
    Rectangle Bounds,
    int Ink,
    bool Bold,
    bool Italic,
    bool Underline,
    int Alignment,
    FireworksTextGroup[] Groups,
    int SourceOrder = 0,
    bool SourceVisible = true,
    bool SourceLocked = false)
    : IFireworksObject;

internal sealed class FireworksTextGroup
{
    public FireworksTextGroup(int index)
    {
        Index = index;
        // The default name comes from the index, so index 3 gives "Group 3"; Index stays fixed
        // while Name can be reassigned.
        Name = $"Group {index}";
    }

    public int Index { get; }
    public string Name { get; set; }
}

/// <summary>
/// ExtraContours, LinearFill and Gradient default to null.
/// </summary>
internal sealed record FireworksOutline(
    string Name,
    Rectangle Bounds,
    Point[] Vertices,
    FireworksTextGroup[] Groups,
    Point?[] Controls,
    Point?[] SecondControls,
    bool Open,
    int? FillInk,
    int StrokeInk,
    int StrokeWidth,
    bool CenteredStroke,
    PathContour[]? ExtraContours = null,
    FireworksLinearFill? LinearFill = null,
    ShapeGradient? Gradient = null,
    int SourceOrder = 0,
    bool SourceVisible = true,
    bool SourceLocked = false)
    : IFireworksObject;
