/*
 * Describes a page's size, layers, text, outlines and optional per-frame animation settings.
 */
using System.Drawing;
using System.Text.Json;

namespace DirtyRaster;

internal sealed record FireworksPage(
  string Name, int Width, int Height, string[] Layers, FireworksText[] Text, FireworksOutline[] Outlines,
  int Frames = 1, Point Origin = default, FireworksFrameSettings[]? FrameSettings = null, int? ExportPlays = null);

/// <summary>
/// Holds one frame's delay, visibility and optional name.
/// </summary>
internal readonly record struct FireworksFrameSettings(int Delay, bool Visible, string? Name = null);
