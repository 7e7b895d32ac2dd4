/*
 * Walks page records down to their text and path elements. ReadPages reads each root record with
 * ReadPage, which collects name, size, frame count, playback settings and layers. ReadLayers,
 * ReadCells, ReadElements and ReadLayerSet then descend through layers, frame cells, elements,
 * groups and layer sets. The frame index picks which cell and which visibility flag of each layer
 * is used. groupIndex is a counter shared across the page that numbers each group. When a layer or
 * element is hidden, MarkHidden flags every item added since that level began.
 */
namespace DirtyRaster;

internal ref partial struct FireworksPageReader
{
    /// <summary>
    /// The count is hexadecimal, so "10" means 16; values outside 1–1024 give 0.
    /// </summary>
    private int ReadFrameCount()
    {
        position += 5;
        return int.TryParse(
            TakeAtom(),
            System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            && value is >= 1 and <= 1024
            ? value
            : 0;
    }

    /// <summary>
    /// Every root record must be MKBv or PDCv. Named PDCv pages are collected up to 1024, and the
    /// last MKBv page is returned only when there is no PDCv page.
    /// </summary>
    private FireworksPage[] ReadPages(int frame)
    {
        var result = new List<FireworksPage>();
        FireworksPage? structuredPage = null;
        // The root has no closing brace, so this loop runs to the end of the buffer instead of
        // testing End.
        while (position < bytes.Length)
        {
            bool structured = At("MKBv{"u8);
            bool tagged = At("PDCv{"u8);
            if (!structured && !tagged)
                throw new InvalidDataException();
            var page = ReadPage(frame);
            if (tagged && page is not null)
            {
                if (result.Count == 1024)
                    throw new InvalidDataException();
                result.Add(page);
            }
            else if (structured)
                structuredPage = page;
        }
        if (result.Count == 0)
            return structuredPage is not null ? [structuredPage] : [];
        return [.. result];
    }

    private FireworksPage? ReadPage(int frame)
    {
        position += 5;
        string? name = null;
        var width = 0;
        var height = 0;
        var defaultFrames = 1;
        FireworksFrameSettings[]? frameSettings = null;
        int? autoplayInterval = null;
        var layers = new List<string>();
        var text = new List<FireworksText>();
        var outlines = new List<FireworksOutline>();
        // Group numbers restart at 0 for each page.
        groupIndex = 0;
        while (!End)
            if (At("PGNs{"u8))
                name = ReadName();
            else if (At("WIDf{"u8))
                width = ReadDimension();
            else if (At("HITf{"u8))
                height = ReadDimension();
            else if (At("FRCi{"u8))
                defaultFrames = Math.Max(1, ReadFrameCount());
            else if (At("LYLv{"u8))
                ReadLayers(layers, text, outlines, frame);
            else if (frameSettings is null && At("EXPv{"u8))
                (frameSettings, autoplayInterval) = ReadPlaybackSettings();
            else
                Skip();
        position++;
        // A page without a readable name is dropped. Text and outlines are kept only when the
        // requested frame is below the frame count, and frame settings only when their number
        // matches that count.
        return name is null
            ? null
            : new FireworksPage(
                name, width, height, [.. layers],
                frame < defaultFrames ? text.ToArray() : [],
                frame < defaultFrames ? outlines.ToArray() : [],
                defaultFrames, default,
                frameSettings?.Length == defaultFrames ? frameSettings : null,
                autoplayInterval);
    }

    /// <summary>
    /// Reads playback data: an optional FLPi autoplay value and one settings entry per FNMv record,
    /// with a limit of 1024.
    /// </summary>
    private (FireworksFrameSettings[] Frames, int? AutoplayInterval)
        ReadPlaybackSettings()
    {
        position += 5;
        var frames = new List<FireworksFrameSettings>();
        int? interval = null;
        while (!End)
            if (At("FLPi{"u8))
            {
                position += 5;
                if (uint.TryParse(
                    TakeAtom(),
                    System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out uint autoplay))
                    interval = autoplay switch
                    {
                        0 => 0,
                        <= 65535 => (int)autoplay + 1,
                        uint.MaxValue => 1,
                        _ => null
                    };
            }
            else if (!At("FNLv{"u8))
                Skip();
            else
            {
                position += 5;
                while (!End)
                    if (!At("FNMv{"u8))
                        Skip();
                    else
                    {
                        if (frames.Count == 1024)
                            throw new InvalidDataException();
                        position += 5;
                        int delay = 0;
                        bool display = true;
                        string? note = null;
                        while (!End)
                            if (At("FNDi{"u8))
                            {
                                position += 5;
                                // The delay is hexadecimal and multiplied by ten, so "32" (50)
                                // gives 500; an unparsable delay stays 0.
                                if (ushort.TryParse(
                                    TakeAtom(),
                                    System.Globalization.NumberStyles.AllowHexSpecifier,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out ushort hundredths))
                                    delay = hundredths * 10;
                            }
                            else if (At("VISb{"u8))
                                display = Number() != 0;
                            else if (At("OBNs{"u8))
                                note = ReadName();
                            else
                                Skip();
                        position++;
                        frames.Add(new FireworksFrameSettings(delay, display, note));
                    }
                position++;
            }
        position++;
        return ([.. frames], interval);
    }

    /// <summary>
    /// Reads each LAYv layer's name, its cell for the given frame, and its visibility flag. Content
    /// from an unnamed layer is still kept; layer names stop at 4096.
    /// </summary>
    private void ReadLayers(
        List<string> layers,
        List<FireworksText> text,
        List<FireworksOutline> outlines,
        int cell = 0)
    {
        position += 5;
        while (!End)
            if (!At("LAYv{"u8))
                Skip();
            else
            {
                position += 5;
                string? layer = null;
                var firstText = text.Count;
                var firstOutline = outlines.Count;
                bool displayed = true;
                while (!End)
                    if (At("LNMs{"u8))
                        layer = ReadName();
                    else if (At("CLLv{"u8))
                        ReadCells(text, outlines, [], cell);
                    else if (At("VIFv{"u8))
                        displayed &= ReadVisibility(cell);
                    else
                        Skip();
                position++;
                if (!displayed)
                    MarkHidden(text, outlines, firstText, firstOutline);
                if (layer is not null && layers.Count < 4096)
                    layers.Add(layer);
            }
        position++;
    }

    /// <summary>
    /// Returns the cell-th VISb flag of the list: with cell 2 the third one counts, because cell
    /// drops only on VISb records. With no such flag the result is true.
    /// </summary>
    private bool ReadVisibility(int cell = 0)
    {
        position += 5;
        bool? displayed = null;
        while (!End)
            if (At("VISb{"u8) && cell-- == 0)
                displayed = Number() != 0;
            else
                Skip();
        position++;
        return displayed ?? true;
    }

    /// <summary>
    /// Records are immutable, so each entry from the start index onward is replaced by a copy
    /// marked not visible.
    /// </summary>
    private static void MarkHidden(
        List<FireworksText> text,
        List<FireworksOutline> outlines,
        int firstText,
        int firstOutline)
    {
        for (int i = firstText; i < text.Count; ++i)
            if (text[i].SourceVisible)
                text[i] = text[i] with { SourceVisible = false };
        for (int i = firstOutline; i < outlines.Count; ++i)
            if (outlines[i].SourceVisible)
                outlines[i] = outlines[i] with { SourceVisible = false };
    }

    /// <summary>
    /// Reads only the cell-th CELv child, counted the same way as in ReadVisibility, and skips the
    /// others.
    /// </summary>
    private void ReadCells(
        List<FireworksText> text,
        List<FireworksOutline> outlines,
        List<FireworksTextGroup> groups,
        int cell = 0)
    {
        position += 5;
        while (!End)
            if (At("CELv{"u8) && cell-- == 0)
            {
                position += 5;
                ReadElements(text, groups, outlines);
                position++;
            }
            else
                Skip();
        position++;
    }

    /// <summary>
    /// Recursive element walk. VISb flags hide everything added at this level, OBNs names the
    /// innermost open group, and ELMv lists hold text, groups, layer sets and paths. Each kind is
    /// capped at 1024 text items, 1024 outlines and 64 nested groups.
    /// </summary>
    private void ReadElements(
        List<FireworksText> text,
        List<FireworksTextGroup> groups,
        List<FireworksOutline> outlines)
    {
        var firstText = text.Count;
        var firstOutline = outlines.Count;
        var visible = true;
        while (!End)
            if (At("VISb{"u8))
                visible &= Number() != 0;
            else if (groups.Count > 0 && At("OBNs{"u8))
            {
                var name = ReadName();
                if (name is not null)
                    groups[^1].Name = name[..Math.Min(255, name.Length)];
            }
            else if (!At("ELMv{"u8))
                Skip();
            else
            {
                position += 5;
                while (!End)
                    if (text.Count < 1024 && At("TXTv{"u8))
                    {
                        // The record's byte offset becomes SourceOrder, which orders text and
                        // outlines by their place in the stream.
                        var sourceOrder = position;
                        var item = ReadText(groups);
                        if (item is not null)
                            text.Add(item with { SourceOrder = sourceOrder });
                    }
                    else if (groups.Count < 64
                             && (text.Count < 1024 || outlines.Count < 1024)
                             && At("GRPv{"u8))
                    {
                        position += 5;
                        // The group stays on the list only while its children are read, so items
                        // record the groups they sit inside.
                        groups.Add(new(++groupIndex));
                        ReadElements(text, groups, outlines);
                        groups.RemoveAt(groups.Count - 1);
                        position++;
                    }
                    else if (groups.Count < 64
                             && (text.Count < 1024 || outlines.Count < 1024)
                             && At("LSLv{"u8))
                        ReadLayerSet(text, outlines, groups);
                    else if (outlines.Count < 1024 && At("PTHv{"u8))
                    {
                        var sourceOrder = position;
                        var items = ReadOutlines(groups);
                        // A path whose outlines would pass the 1024 limit is dropped whole.
                        if (items.Length <= 1024 - outlines.Count)
                            outlines.AddRange(items.Select(item =>
                                item with { SourceOrder = sourceOrder }));
                    }
                    else
                        Skip();
                position++;
            }
        if (!visible)
            MarkHidden(text, outlines, firstText, firstOutline);
    }

    /// <summary>
    /// Treats a layer set as a group named by its LNMs record. Its cells are always read at cell 0,
    /// and its first visibility flag is used whatever the frame.
    /// </summary>
    private void ReadLayerSet(
        List<FireworksText> text,
        List<FireworksOutline> outlines,
        List<FireworksTextGroup> groups)
    {
        position += 5;
        var group = new FireworksTextGroup(++groupIndex);
        var firstText = text.Count;
        var firstOutline = outlines.Count;
        var visible = true;
        groups.Add(group);
        while (!End)
            if (At("LNMs{"u8))
            {
                var groupName = ReadName();
                if (groupName is not null)
                    group.Name = groupName[..Math.Min(groupName.Length, 255)];
            }
            else if (At("CLLv{"u8))
                ReadCells(text, outlines, groups);
            else if (At("VIFv{"u8))
                visible &= ReadVisibility();
            else
                Skip();
        if (!visible)
            MarkHidden(text, outlines, firstText, firstOutline);
        groups.RemoveAt(groups.Count - 1);
        position++;
    }
}
