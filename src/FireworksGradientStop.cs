/*
 * Pairs a fractional gradient position with an integer ink for one stop.
 */
using System.Text.Json;

namespace DirtyRaster;

internal readonly record struct FireworksGradientStop(float Position, int Ink);
