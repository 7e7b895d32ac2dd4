/*
 * Composites an ordered layer list into a bitmap, honouring nested groups described on each layer
 * by group ids, opacities, blend modes and masks indexed by nesting depth. Draw splits the output
 * into 512-pixel tiles, renders each through DrawRange and copies it into place. DrawRange treats
 * every run of adjacent layers sharing a group id at the current depth as one group and recurses
 * one level deeper. The children are either drawn straight onto the tile and blended back with
 * Attenuate, or rendered into a separate bitmap that is composited as a single layer. HasPixels
 * lets both paths skip groups with nothing visible in the tile.
 */
namespace DirtyRaster;

static class GroupComposite
{
    public static void Draw(Bitmap target, List<Layer> layers, Point origin = default)
    {
        // origin is added to each tile rectangle so layers, whose bounds are in canvas
        // coordinates, land correctly within the tile.
        for (int y = 0; y < target.Height; y += 512) for (int x = 0; x < target.Width; x += 512)
        {
            var tile = new Rectangle(origin.X + x, origin.Y + y,
                Math.Min(512, target.Width - x), Math.Min(512, target.Height - y));
            // Only possible on the first tile when the target is at most 512 by 512; the target
            // itself then serves as the tile and is drawn into directly, without the copy below.
            if (tile.Size == target.Size) { DrawRange(target, tile, layers, 0, layers.Count, 0); return; }
            using var clip = new Bitmap(tile.Width, tile.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            DrawRange(clip, tile, layers, 0, layers.Count, 0);
            // SourceCopy writes the tile exactly as rendered instead of blending it over what the
            // target held before. The clip keeps Mono's SourceCopy from clearing the other tiles.
            using var g = Graphics.FromImage(target); g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.SetClip(new Rectangle(x, y, tile.Width, tile.Height));
            g.DrawImageUnscaled(clip, x, y);
        }
    }

    /// <summary>
    /// Null means the layer is not inside a group at this depth, including when its id array is
    /// shorter than the depth.
    /// </summary>
    static string? GroupAt(Layer layer, int depth) =>
        layer.GroupIds is { } ids && depth < ids.Length ? ids[depth] : null;

    static void DrawRange(Bitmap target, Rectangle tile, List<Layer> layers, int start, int end, int depth)
    {
        for (int i = start; i < end;)
        {
            var layer = layers[i];
            var group = GroupAt(layer, depth);
            if (group is null)
            {
                if (layer.Visible && layer.Opacity > 0 && layer.Bounds.IntersectsWith(tile))
                {
                    // Shifts layer bounds from canvas into tile coordinates.
                    var destination = layer.Bounds; destination.Offset(-tile.X, -tile.Y);
                    if (layer.BlendMode == "source-over")
                    {
                        using var graphics = Graphics.FromImage(target);
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        layer.Draw(graphics, destination);
                    }
                    else BlendModes.Draw(target, layer, destination);
                }
                i++; continue;
            }

            int j = i + 1;
            while (j < end && GroupAt(layers[j], depth) == group) j++;
            // Group settings are read only from the first layer of the run.
            var isolatedOpacity = layer.IsolatedGroupOpacity?[depth];
            var passThroughOpacity = layer.PassThroughGroupOpacity?[depth];
            var masks = layer.GroupMasks;
            // A pass-through opacity, or a mask with no isolated opacity, makes the children draw
            // straight onto the target; a mask alone uses full opacity.
            if (passThroughOpacity is { } passThrough || (isolatedOpacity is null && masks?[depth] is not null))
            {
                float groupOpacity = passThroughOpacity ?? 1f;
                if (groupOpacity > 0 && HasPixels(layers, tile, i, j))
                {
                    // The snapshot lets Attenuate mix the pre-group pixels back in according to
                    // opacity and mask coverage.
                    var before = Raster.Read(target);
                    DrawRange(target, tile, layers, i, j, depth + 1);
                    Attenuate(target, before, groupOpacity, tile, masks?[depth]);
                }
            }
            else if (isolatedOpacity is null)
                DrawRange(target, tile, layers, i, j, depth + 1);
            else if (isolatedOpacity is { } opacity && opacity > 0 && HasPixels(layers, tile, i, j))
            {
                // Isolated groups render into a transparent tile-sized bitmap, which is then
                // composited once with the group's opacity and blend mode, defaulting to
                // source-over.
                var rect = new Rectangle(Point.Empty, tile.Size);
                using var isolated = new Layer("", new Bitmap(tile.Width, tile.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb),
                    rect) { Opacity = opacity, BlendMode = layer.GroupBlendModes?[depth] ?? "source-over" };
                DrawRange(isolated.Pixels, tile, layers, i, j, depth + 1);
                if (masks?[depth] is { } mask)
                {
                    var bytes = Raster.Read(isolated.Pixels);
                    // Scales each alpha byte by mask coverage with rounding, leaving colour bytes
                    // as they are; alpha 200 at coverage 128 gives (25600 + 127) / 255 = 100.
                    for (int iy = 0; iy < tile.Height; iy++) for (int ix = 0; ix < tile.Width; ix++)
                        bytes[(iy * tile.Width + ix) * 4 + 3] = (byte)((bytes[(iy * tile.Width + ix) * 4 + 3] *
                            mask.Coverage(tile.X + ix, tile.Y + iy) + 127) / 255);
                    isolated.Pixels.Dispose(); isolated.Pixels = Raster.FromBytes(tile.Size, bytes);
                }
                if (isolated.BlendMode == "source-over")
                {
                    using var graphics = Graphics.FromImage(target);
                    isolated.Draw(graphics, rect);
                }
                else BlendModes.Draw(target, isolated, rect);
            }
            i = j;
        }
    }

    /// <summary>
    /// Mixes the before and after rasters per pixel, weighted by progress = opacity × coverage /
    /// 255, and averages colour by alpha. For a colour byte of 200 before and 0 after, both fully
    /// opaque, at progress 0.25: baseAlpha 191.25 and groupAlpha 63.75 sum to 255, and the byte
    /// becomes 200 × 191.25 / 255 = 150.
    /// </summary>
    static void Attenuate(Bitmap target, byte[] before, float opacity, Rectangle tile, GroupRasterMask? mask)
    {
        var after = Raster.Read(target);
        for (int i = 0; i < after.Length; i += 4)
        {
            // Maps the byte index to canvas coordinates through the tile origin; this relies on
            // the target having the tile's width, as Draw provides.
            int pixel = i / 4;
            double progress = mask is null ? opacity : opacity * mask.Coverage(
                tile.X + pixel % tile.Width, tile.Y + pixel / tile.Width) / 255d;
            double baseAlpha = before[i + 3] * (1 - progress);
            double groupAlpha = after[i + 3] * progress;
            double alpha = baseAlpha + groupAlpha;
            // When both alphas are zero, the colour bytes keep their after values.
            if (alpha > 0) for (int channel = 0; channel < 3; channel++)
                after[i + channel] = (byte)Math.Round((before[i + channel] * baseAlpha +
                    after[i + channel] * groupAlpha) / alpha);
            after[i + 3] = (byte)Math.Round(alpha);
        }
        using var result = Raster.FromBytes(target.Size, after);
        using var graphics = Graphics.FromImage(target);
        // SourceCopy makes the mixed pixels replace the target instead of being blended over it a
        // second time.
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.DrawImageUnscaled(result, Point.Empty);
    }

    /// <summary>
    /// Uses the same visibility test DrawRange applies to single layers, so a group is skipped when
    /// none of its layers would draw in this tile.
    /// </summary>
    static bool HasPixels(List<Layer> layers, Rectangle tile, int start, int end)
    {
        for (int i = start; i < end; i++)
            if (layers[i].Visible && layers[i].Opacity > 0 && layers[i].Bounds.IntersectsWith(tile)) return true;
        return false;
    }
}
