/*
 * Turns one path record from the tagged byte stream into zero or more FireworksOutline shapes.
 * ReadOutlines walks the record and hands paint to ReadPathPaint, which uses ReadPaintInk and
 * ReadGradientColors with ReadGradientRamp. It hands each contour to ReadOutlinePoints, which
 * yields PathKnot anchors with incoming and outgoing handles. BuildOutline turns knots into a
 * pixel rectangle plus node and control points scaled to 0–10000 inside it. Each reader shares the
 * struct's position cursor: it steps over its record's five-byte tag and finishes past the closing
 * brace, so calls must follow stream order. Input that fails a check gives null or an empty array
 * instead of partial shapes.
 */
using System.Drawing;
using System.Text;

namespace DirtyRaster;

internal ref partial struct FireworksPageReader
{
    /// <summary>
    /// One path point: an anchor plus the incoming and outgoing curve handles; a handle equal to
    /// its anchor means that side of the point is straight. Equality compares all three points with
    /// the default PointF comparer.
    /// </summary>
    private readonly struct PathKnot(
        PointF Anchor,
        PointF Incoming,
        PointF Outgoing) : IEquatable<PathKnot>
    {
        public PointF Anchor { get; init; } = Anchor;

        public PointF Incoming { get; init; } = Incoming;

        public PointF Outgoing { get; init; } = Outgoing;

        /// <summary>
        /// Produces text of the form "PathKnot { Anchor = ..., Incoming = ..., Outgoing = ... }".
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.Append("PathKnot");
            builder.Append(" { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');

            return builder.ToString();
        }

        /// <summary>
        /// Always returns true, so ToString always inserts a space before the closing brace.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Anchor = ");
            builder.Append(Anchor.ToString());
            builder.Append(", Incoming = ");
            builder.Append(Incoming.ToString());
            builder.Append(", Outgoing = ");
            builder.Append(Outgoing.ToString());
            return true;
        }

        public static bool operator !=(PathKnot left, PathKnot right)
        {
            return !(left == right);
        }

        public static bool operator ==(PathKnot left, PathKnot right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Folds the three point hashes together by multiply-and-add with a fixed odd constant;
        /// integer overflow wraps in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            return
                ((EqualityComparer<PointF>.Default.GetHashCode(Anchor) * -1521134295)
                 + EqualityComparer<PointF>.Default.GetHashCode(Incoming))
                * -1521134295
                + EqualityComparer<PointF>.Default.GetHashCode(Outgoing);
        }

        public override bool Equals(object? obj)
        {
            return obj is PathKnot other && Equals(other);
        }

        public bool Equals(PathKnot other)
        {
            return EqualityComparer<PointF>.Default.Equals(Anchor, other.Anchor)
                   && EqualityComparer<PointF>.Default.Equals(Incoming, other.Incoming)
                   && EqualityComparer<PointF>.Default.Equals(Outgoing, other.Outgoing);
        }

        public void Deconstruct(out PointF Anchor, out PointF Incoming, out PointF Outgoing)
        {
            Anchor = this.Anchor;
            Incoming = this.Incoming;
            Outgoing = this.Outgoing;
        }
    }

    /// <summary>
    /// Reads a paint container and reports which inks are usable. Fill ink is returned only for an
    /// fc_Solid fill behavior, stroke ink only when a nonzero stroke width came out of the brush
    /// sublist, and the gradient only for fc_Linear or fc_Circular, with radial set for
    /// fc_Circular.
    /// </summary>
    private (int? fillInk, int? strokeInk, bool brush, int sourceWidth, FireworksGradientStop[]? ramp, bool radial) ReadPathPaint()
    {
        // Steps over the five-byte tag of the container so the loop starts at its first child.
        position += 5;
        int? fillInk = null, strokeInk = null;
        string? fillBehavior = null;
        FireworksGradientStop[]? gradient = null;
        bool brush = false;
        var strokeWidth = 0;
        while (!End)
            if (At("FCLi{"u8))
                fillInk = ReadPaintInk();
            else if (At("BCLi{"u8))
                strokeInk = ReadPaintInk();
            else if (At("FPLv{"u8))
            {
                position += 5;
                while (!End)
                    if (At("CATs{"u8))
                        fillBehavior = ReadName();
                    else if ((fillBehavior == "fc_Linear" || fillBehavior == "fc_Circular")
                              && At("FGLv{"u8))
                        gradient = ReadGradientColors();
                    else
                        Skip();
                // Consumes the closing brace of the fill sublist.
                position++;
            }
            else if (At("BPLv{"u8))
            {
                position += 5;
                // Any brush sublist sets brush, even when the width it yields is zero.
                brush = true;
                string? behavior = null;
                var width = 0;
                var straightLine = false;
                var ignorePointerEvent = false;
                while (!End)
                    if (At("INMs{"u8))
                        behavior = ReadName();
                    else if (At("BDIi{"u8))
                    {
                        position += 5;
                        // The width is hexadecimal, so "A" gives 10; a failed parse leaves width
                        // at 0.
                        int.TryParse(
                            TakeAtom(),
                            System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out width);
                    }
                    else if (At("BSEi{"u8))
                        straightLine = Number() == 0;
                    else if (At("NDIi{"u8))
                        ignorePointerEvent = Number() == 0;
                    else
                        Skip();
                position++;
                // Two cases keep the width: width 1 with bn_Hard Line or bn_1-Pixel, or width
                // 2–4096 with bn_Hard Line and both flags set. Any other case gives 0, so width 3
                // with bn_1-Pixel drops the stroke ink.
                strokeWidth
                    = width == 1
                      && (behavior == "bn_Hard Line" || behavior == "bn_1-Pixel")
                      || width > 1 && width <= 4096 && behavior == "bn_Hard Line"
                      && straightLine
                      && ignorePointerEvent
                          ? width
                          : 0;
            }
            else
                Skip();
        position++;
        return (
            fillBehavior == "fc_Solid" ? fillInk : null,
            strokeWidth > 0 ? strokeInk : null,
            brush,
            strokeWidth,
            fillBehavior is "fc_Linear" or "fc_Circular" ? gradient : null,
            fillBehavior == "fc_Circular");
    }

    /// <summary>
    /// Reads the color ramp (FGVv) and the opacity ramp (FG1v inside FGYv) and merges them into one
    /// ramp whose alpha is the product of both.
    /// </summary>
    private FireworksGradientStop[]? ReadGradientColors()
    {
        position += 5;
        FireworksGradientStop[]? colors = null, opacity = null;
        while (!End)
            if (At("FGVv{"u8))
                colors = ReadGradientRamp(false);
            else if (At("FGYv{"u8))
            {
                position += 5;
                while (!End)
                    if (At("FG1v{"u8))
                        opacity = ReadGradientRamp(true);
                    else
                        Skip();
                position++;
            }
            else
                Skip();
        position++;
        // The color ramp is returned unchanged, possibly null, when either ramp is missing, when
        // every opacity stop is fully opaque, or when two color stops share a position. In that
        // last case Ramp would divide by zero between those stops.
        if (colors is null || opacity is null
                           || opacity.All(stop => stop.Ink >>> 24 == 255)
                           || colors.Where((stop, index) => index > 0 && colors[index - 1].Position == stop.Position).Any())
            return colors;
        // Merged stops sit on the sorted, de-duplicated union of both ramps' positions; color
        // stops at 0 and 1 with opacity stops at 0, 0.5 and 1 give 0, 0.5, 1.
        var positions = colors.Concat(opacity)
            .Select(stop => stop.Position)
            .Distinct()
            .Order()
            .ToArray();
        // More than 128 distinct positions yields no gradient at all.
        return positions.Length > 128
            ? null
            : positions.Select(position =>
            {
                // Alpha is the rounded product of both ramps' alpha bytes over 255: 255 and 128
                // give (32640 + 127) / 255 = 128. Red, green and blue come only from the color
                // ramp.
                var color = Color.FromArgb(
                    (Ramp(colors, position, 24) * Ramp(opacity, position, 24) + 127) / 255,
                    Ramp(colors, position, 16),
                    Ramp(colors, position, 8),
                    Ramp(colors, position, 0));
                return new FireworksGradientStop(position, color.ToArgb());
            }).ToArray();
    }

    /// <summary>
    /// Interpolates one byte channel (shift 24, 16, 8 or 0) of a ramp at a position. The ramp must
    /// be non-empty, and adjacent stops must not share a position. Positions before the first stop
    /// or after the last take that end stop's channel.
    /// </summary>
    internal static int Ramp(FireworksGradientStop[] ramp, float position, int shift)
    {
        // Finds the first stop at or past the position; stops at 0 and 1 with channel values 0 and
        // 255 give 127.5 at position 0.5, rounded away from zero to 128.
        var index = Array.FindIndex(ramp, stop => stop.Position >= position);
        if (index < 0)
            return ramp[^1].Ink >> shift & 255;
        if (index == 0)
            return ramp[0].Ink >> shift & 255;
        var fraction = (position - ramp[index - 1].Position)
                       / (ramp[index].Position - ramp[index - 1].Position);
        var before = ramp[index - 1].Ink >> shift & 255;
        var after = ramp[index].Ink >> shift & 255;
        return (int)Math.Round(
            before + (after - before) * fraction,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Reads a list of FGIv stops, each with an FGPf offset and an FGCi ink. Any rejected stop
    /// marks the whole ramp invalid, and the result is null unless it is valid and has at least two
    /// stops.
    /// </summary>
    private FireworksGradientStop[]? ReadGradientRamp(bool opacity)
    {
        position += 5;
        var stops = new List<FireworksGradientStop>();
        var valid = true;
        while (!End)
            if (!At("FGIv{"u8))
                Skip();
            else
            {
                position += 5;
                // NaN fails the 0–1 range check below, so a stop without an offset invalidates the
                // ramp.
                float offset = float.NaN;
                int? ink = null;
                while (!End)
                    if (At("FGPf{"u8))
                        offset = Number();
                    else if (At("FGCi{"u8))
                    {
                        if (!opacity)
                            ink = ReadPaintInk();
                        else
                        {
                            position += 5;
                            var atom = TakeAtom();
                            // Opacity inks take one to eight hex digits, and their low 24 bits
                            // must be zero. "80000000" is accepted with alpha 128, while "FF" is
                            // rejected.
                            if (atom.Length is >= 1 and <= 8
                                && uint.TryParse(
                                    atom,
                                    System.Globalization.NumberStyles.AllowHexSpecifier,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var alpha) && (alpha & 0xFFFFFF) == 0)
                                ink = (int)alpha;
                        }
                    }
                    else
                        Skip();
                position++;
                // Color stops may repeat the previous position; opacity stops must strictly
                // increase. A 129th stop also invalidates the ramp.
                if (offset is >= 0f and <= 1f && ink is not null && stops.Count < 128
                    && (stops.Count == 0 || stops[^1].Position < offset
                        || !opacity && stops[^1].Position == offset))
                    stops.Add(new FireworksGradientStop(offset, ink.Value));
                else
                    valid = false;
            }
        position++;
        return valid && stops.Count >= 2 ? [.. stops] : null;
    }

    /// <summary>
    /// Accepts exactly eight hex digits as a packed ARGB value; the cast to int turns alpha bytes
    /// of 0x80 and above into negative numbers.
    /// </summary>
    private int? ReadPaintInk()
    {
        position += 5;
        var atom = TakeAtom();
        return atom.Length is not 8 || !uint.TryParse(
            atom,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out var argb)
            ? null
            : (int)argb;
    }

    /// <summary>
    /// Reads a path element, taking its name, lock flag, paint and gradient handle coordinates, and
    /// the contours from the first PBLv list. Several closed, filled contours become one outline
    /// with extra contours; other multi-contour paths become separate outlines under a new group.
    /// </summary>
    private FireworksOutline[] ReadOutlines(List<FireworksTextGroup> groups)
    {
        position += 5;
        var name = "Recovered outline";
        var paths = new List<(PathKnot[] Knots, bool Open)>();
        bool pathListRead = false, simple = true, locked = false;
        int? fillInk = null, strokeInk = null;
        var brush = false;
        var sourcedWidth = 0;
        FireworksGradientStop[]? gradient = null;
        float gradientStartX = float.NaN, gradientStartY = float.NaN;
        float gradientEndX = float.NaN, gradientEndY = float.NaN;
        float gradientFocusX = float.NaN, gradientFocusY = float.NaN;
        var radial = false;
        while (!End)
            if (At("OBNs{"u8))
                name = ReadName() ?? name;
            else if (At("LCKb{"u8))
                locked = Number() == 1;
            else if (At("PATv{"u8))
            {
                (fillInk, strokeInk, brush, sourcedWidth, gradient, radial) = ReadPathPaint();
            }
            else if (At("PSXf{"u8))
                gradientStartX = Number();
            else if (At("PSYf{"u8))
                gradientStartY = Number();
            else if (At("PEXf{"u8))
                gradientEndX = Number();
            else if (At("PEYf{"u8))
                gradientEndY = Number();
            else if (At("PFXf{"u8))
                gradientFocusX = Number();
            else if (At("PFYf{"u8))
                gradientFocusY = Number();
            else if (At("PBLv{"u8))
            {
                // Only the first PBLv list contributes contours. A later list, a non-PBPv child,
                // or a contour past 128 clears simple, and then the whole path is dropped.
                var firstPathData = !pathListRead;
                pathListRead = true;
                position += 5;
                while (!End)
                    if (!firstPathData || !At("PBPv{"u8) || paths.Count >= 128)
                    {
                        simple = false;
                        Skip();
                    }
                    else
                    {
                        var knots = ReadOutlinePoints(out bool open);
                        // An open contour needs at least two knots and a closed one at least
                        // three; a shorter contour or a null result also clears simple.
                        if (knots is null || knots.Length < (open ? 2 : 3))
                            simple = false;
                        else
                            paths.Add((knots, open));
                    }
                position++;
            }
            else
                Skip();
        position++;
        if (!simple || paths.Count == 0)
            return [];
        // Compound case: every contour is closed and the path has a fill.
        if (paths.Count > 1 && fillInk is not null && paths.All(path => !path.Open))
        {
            // All anchors and handles of every contour are passed as a shared extent, so each
            // contour gets the same rectangle and its scaled coordinates line up with the others.
            var allPoints = paths.SelectMany(path => path.Knots.SelectMany(knot =>
                new[] { knot.Anchor, knot.Incoming, knot.Outgoing })).ToArray();
            var joined = paths.Select(path => BuildOutline(
                name, path.Knots, path.Open, fillInk, strokeInk, brush, sourcedWidth,
                groups.ToArray(), allPoints)).ToArray();
            // If any contour fails BuildOutline, the code falls through and tries the contours as
            // separate outlines.
            if (joined.All(shape => shape is not null))
                return [joined[0]! with
                {
                    SourceLocked = locked,
                    ExtraContours = joined.Skip(1).Select(shape => new PathContour(
                        shape!.Vertices, shape.Controls, shape.SecondControls)).ToArray()
                }];
        }
        // A handle coordinate that never appeared is still NaN and gives a null handle.
        PointF? Handle(float x, float y) => float.IsFinite(x) && float.IsFinite(y)
            ? new PointF(x, y)
            : null;
        // Separate contours need one more group, and 64 groups is the nesting limit that
        // ReadElements also keeps.
        if (paths.Count > 1 && groups.Count >= 64)
            return [];
        var outlineGroups = groups.ToArray();
        // The new group takes the next groupIndex value; it is named "Compound path N" when the
        // path had no readable name, and otherwise the name is cut to 255 characters.
        if (paths.Count > 1)
            outlineGroups = [.. outlineGroups,
                new FireworksTextGroup(++groupIndex)
                {
                    Name = name == "Recovered outline"
                        ? $"Compound path {groupIndex}"
                        : name[..Math.Min(255, name.Length)]
                }
            ];
        var results = new FireworksOutline[paths.Count];
        for (int index = 0; index < paths.Count; ++index)
        {
            // With several contours, each is named "Contour n" counting from 1 and gets no fill
            // ink, so only strokes remain.
            var outlineName = paths.Count == 1 ? name : $"Contour {index + 1}";
            var (knots, open) = paths[index];
            var shape = BuildOutline(
                outlineName, knots, open, paths.Count == 1 ? fillInk : null, strokeInk, brush,
                sourcedWidth, outlineGroups);
            // One contour that fails BuildOutline drops the whole path.
            if (shape is null)
                return [];
            results[index] = shape with { SourceLocked = locked };
        }
        // The gradient record goes only on the first outline. The handle points are also turned
        // into fractions of that outline's bounds; with X 10 and width 100, a start X of 60 gives
        // 0.5.
        if (gradient is not null)
        {
            var fill = new FireworksLinearFill(
                name, gradient, Handle(gradientStartX, gradientStartY),
                Handle(gradientEndX, gradientEndY), radial);
            var bounds = results[0].Bounds;
            // A focus is passed only for radial gradients whose focus point differs from the end
            // point.
            var radialFocus = radial && (gradientFocusX != gradientEndX
                || gradientFocusY != gradientEndY);
            var fallback = new ShapeGradient(
                (gradientStartX - bounds.X) / bounds.Width,
                (gradientStartY - bounds.Y) / bounds.Height,
                (gradientEndX - bounds.X) / bounds.Width,
                (gradientEndY - bounds.Y) / bounds.Height,
                gradient, radial,
                radialFocus ? (gradientFocusX - bounds.X) / bounds.Width : null,
                radialFocus ? (gradientFocusY - bounds.Y) / bounds.Height : null);
            // The fraction form is used only for a single closed contour that Valid accepts; then
            // the stroke width becomes 0 unless the path had a brush.
            bool render = paths.Count == 1 && !results[0].Open && fallback.Valid();
            results[0] = results[0] with
            {
                LinearFill = fill,
                Gradient = render ? fallback : null,
                StrokeWidth = render && !brush ? 0 : results[0].StrokeWidth
            };
        }
        return results;
    }

    /// <summary>
    /// Builds one outline from knots. The pixel rectangle covers the knot points, or the shared
    /// extent when given, widened by half the stroke width for open or centered strokes. Anchors
    /// and curve handles are mapped to 0–10000 inside it, and null comes back when Raster.ValidSize
    /// or Layer.ValidVertices rejects the result.
    /// </summary>
    private static FireworksOutline? BuildOutline(
        string name,
        PathKnot[] vertices,
        bool open,
        int? fillInk,
        int? strokeInk,
        bool brush,
        int sourceWidth,
        FireworksTextGroup[] groups,
        PointF[]? sharedExtent = null)
    {
        // A closed path has one edge per knot, the last wrapping back to the first; an open path
        // has one fewer.
        var edgeCount = vertices.Length - (open ? 1 : 0);
        // On an open path the first knot's incoming handle and the last knot's outgoing handle
        // belong to no edge, so the anchor takes their place in the extent. For closed paths i
        // never equals edgeCount.
        var points = sharedExtent ?? vertices.SelectMany((knot, i) => new[]
        {
            knot.Anchor, open && i == 0 ? knot.Anchor : knot.Incoming,
            i == edgeCount ? knot.Anchor : knot.Outgoing
        }).ToArray();
        if (open)
            fillInk = null;
        var hasStroke = strokeInk is not null;
        var centeredStroke = !open && hasStroke && sourceWidth > 1;
        // With a stroke the source width is used, and with a stroke ink present ReadPathPaint
        // makes that width positive. Without a stroke, a filled non-brush path gets 0 and any
        // other path gets 1.
        var strokeWidth = hasStroke
            ? sourceWidth
            : fillInk is not null && !brush ? 0 : 1;
        // Width 4 gives an inset of 2, so the rectangle grows by two pixels on every side.
        var inset = open || centeredStroke ? strokeWidth / 2.0 : 0;
        int x = (int)Math.Floor(points.Min(p => p.X) - inset);
        int y = (int)Math.Floor(points.Min(p => p.Y) - inset);
        int width = (int)Math.Ceiling(points.Max(p => p.X) + inset) - x;
        int height = (int)Math.Ceiling(points.Max(p => p.Y) + inset) - y;
        if (!Raster.ValidSize(width, height))
            return null;
        // Maps a coordinate into the inner box left after removing the inset on both sides. With
        // start 8, size 104 and inset 2, a point at 60 gives (60 - 8 - 2) * 10000 / 100 = 5000. A
        // box with no inner extent maps everything to 0.
        int Coordinate(double coordinate, int start, int size)
            => size == 2 * inset
                ? 0
                : (int)Math.Round((coordinate - start - inset) * 10000 /
                    (size - 2 * inset), MidpointRounding.AwayFromZero);
        Point ToSource(PointF p) => new(Coordinate(p.X, x, width), Coordinate(p.Y, y, height));
        var nodes = vertices.Select(knot => ToSource(knot.Anchor)).ToArray();
        if (!Layer.ValidVertices(nodes, open))
            return null;
        Point?[] controls = new Point?[nodes.Length];
        Point?[] secondControls = new Point?[nodes.Length];
        // Each edge's handles are stored at the index of its starting knot, and only when that
        // edge is curved on either end.
        for (int i = 0; i < edgeCount; ++i)
        {
            var from = vertices[i];
            // The modulo sends the last edge of a closed path back to knot 0.
            var to = vertices[(i + 1) % vertices.Length];
            if (from.Outgoing != from.Anchor || to.Incoming != to.Anchor)
            {
                controls[i] = ToSource(from.Outgoing);
                secondControls[i] = ToSource(to.Incoming);
            }
        }
        // Control arrays are left null when every edge is straight, and the stroke color becomes
        // black when there is no stroke ink.
        return new FireworksOutline(
            name, new Rectangle(x, y, width, height), nodes, groups,
            controls.Any(point => point is not null) ? controls : null,
            secondControls.Any(point => point is not null) ? secondControls : null,
            open, fillInk, hasStroke ? strokeInk!.Value : Color.Black.ToArgb(),
            strokeWidth, centeredStroke);
    }

    /// <summary>
    /// Reads one PBPv contour: an ISCb closed flag and up to 128 PBTv knots. The result is null
    /// when any knot is invalid or when the flag is missing or not 0 or 1; open reports a flag of
    /// 0.
    /// </summary>
    private PathKnot[]? ReadOutlinePoints(out bool open)
    {
        position += 5;
        float closed = float.NaN;
        var valid = true;
        var knots = new List<PathKnot>();
        while (!End)
            if (At("ISCb{"u8))
                closed = Number();
            else if (knots.Count < 128 && At("PBTv{"u8))
            {
                position += 5;
                float x = float.NaN, y = float.NaN;
                float? outgoingX = null, outgoingY = null, incomingX = null, incomingY = null;
                bool smooth = false;
                while (!End)
                    if (At("XLCf{"u8))
                        x = Number();
                    else if (At("YLCf{"u8))
                        y = Number();
                    else if (At("XPCf{"u8))
                        incomingX = Number();
                    else if (At("YPCf{"u8))
                        incomingY = Number();
                    else if (At("XSCf{"u8))
                        outgoingX = Number();
                    else if (At("YSCf{"u8))
                        outgoingY = Number();
                    else if (At("BZLv{"u8))
                    {
                        position += 5;
                        while (!End)
                            if (At("BZCi{"u8))
                                smooth = Number() == 1;
                            else
                                Skip();
                        position++;
                    }
                    else
                        Skip();
                position++;
                // Each missing handle coordinate falls back, axis by axis, to the anchor
                // coordinate.
                var outgoing = new PointF(
                    outgoingX ?? x, outgoingY ?? y);
                var incoming = new PointF(
                    incomingX ?? x, incomingY ?? y);
                // Each knot must carry a BZCi value of 1, and every coordinate must be finite and
                // within ±262144, or the contour is rejected.
                valid &= smooth && (new[] { x, y, outgoing.X, outgoing.Y,
                    incoming.X, incoming.Y })
                    .All(v => float.IsFinite(v) && Math.Abs(v) <= 262144);
                knots.Add(new PathKnot(new PointF(x, y), incoming, outgoing));
            }
            else
            {
                // A knot past the 128th is skipped, and it invalidates the contour.
                if (At("PBTv{"u8))
                    valid = false;
                Skip();
            }
        position++;
        open = closed == 0;
        return !valid || (closed != 0 && closed != 1) ? null : [.. knots];
    }
}
