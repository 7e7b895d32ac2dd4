using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DirtyRaster;

/// <summary>
/// One contour of a path with its vertices and optional curve handles.
/// </summary>
/// <param name="Vertices">The contour's vertices.</param>
/// <param name="CurveHandles">The first curve handle of each vertex, if any.</param>
/// <param name="SecondCurveHandles">The second curve handle of each vertex, if any.</param>
internal sealed record PathContour(Point[] Vertices, Point?[] CurveHandles, Point?[] SecondCurveHandles)
{
	/// <summary>Determines whether the vertices and handles are valid and every second handle has a first handle.</summary>
	public bool Valid()
	{
		// Both handle arrays are checked against the same vertices, so their indices line up with
		// the vertex indices.
		if (!Layer.ValidVertices(Vertices, false) || !Layer.ValidCurveHandles(Vertices, CurveHandles) || !Layer.ValidCurveHandles(Vertices, SecondCurveHandles))
		{
			return false;
		}
		// A second handle is valid only where a first handle exists at the same index. If
		// CurveHandles is null, any second handle fails.
		return SecondCurveHandles == null || !SecondCurveHandles.Where((point, index) => point.HasValue && CurveHandles?[index] is null).Any();
	}
}
