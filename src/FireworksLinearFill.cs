/*
 * Stores a named path's gradient fill and formats it as a one-line, culture-invariant summary.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DirtyRaster;

internal sealed record FireworksLinearFill(string PathName, FireworksGradientStop[] Stops, PointF? Start, PointF? End, bool Radial = false)
{
  /// <summary>
  /// Positions print as percentages (0.5 becomes 50%) and inks as eight-digit uppercase hex;
  /// handles appear only when both Start and End are set.
  /// </summary>
  public string Describe() => $"  {PathName}{(Radial ? " (radial)" : "")} | {string.Join(", ", Stops.Select(stop => FormattableString.Invariant($"{stop.Position * 100:0.##}% #{stop.Ink:X8}")))}{(Start is { } source && End is { } sourceEnd ? FormattableString.Invariant($" | source handles ({source.X:0.##}, {source.Y:0.##}) to ({sourceEnd.X:0.##}, {sourceEnd.Y:0.##})") : "")}";
}
