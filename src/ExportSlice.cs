using System.Drawing;
using System.Linq;

namespace DirtyRaster;

/// <summary>
/// The sub-rectangle of the canvas that’s exported. A slice is valid only
/// when its name is well formed and its geometry lies fully inside the
/// canvas.
/// </summary>
internal sealed record ExportSlice(string Name, int X, int Y, int Width, int Height)
{
    internal Rectangle Bounds => new(X, Y, Width, Height);

    /// <summary>
    /// Names are 1 to 64 ASCII letters, digits, spaces, hyphens or underscores, starting with a
    /// letter or digit.
    /// </summary>
    internal static bool ValidName(string name)
        => name is { Length: > 0 and <= 64 }
            && name.All(c => char.IsAsciiLetterOrDigit(c)
                || c is ' ' or '-' or '_')
            && char.IsAsciiLetterOrDigit(name[0]);

    /// <summary>
    /// The long casts stop X + Width from overflowing int and wrapping negative past the canvas
    /// check.
    /// </summary>
    internal static bool Valid(ExportSlice? slice, Size canvas)
        => slice is not null && ValidName(slice.Name)
            && slice.X >= 0 && slice.Y >= 0
            && slice.Width > 0 && slice.Height > 0
            && (long)slice.X + slice.Width <= canvas.Width
            && (long)slice.Y + slice.Height <= canvas.Height;
}
