/*
 * Reads one TXTv record into a FireworksText. Bounds, point size, font, name, style flags and
 * justification come from the record's own atoms, and text comes from TRNs runs inside TFSv lists,
 * joined in order. Missing fields fall back to the defaults below. The record is dropped when the
 * text is blank or has control characters, or when the size or bounds fall outside the checked
 * ranges.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Text;

namespace DirtyRaster;

internal ref partial struct FireworksPageReader
{
    private FireworksText? ReadText(List<FireworksTextGroup> groups)
    {
        position += 5;
        float left = float.NaN, top = float.NaN, right = float.NaN, bottom = float.NaN;
        float size = 16;
        string font = "Segoe UI",
            name = "Recovered text";
        var bold = false;
        var italic = false;
        var underline = false;
        bool locked = false;
        var alignment = 0;
        var color = Color.Black.ToArgb();
        var content = new StringBuilder();
        while (!End)
            if (At("LFTf{"u8))
                left = Number();
            else if (At("TOPf{"u8))
                top = Number();
            else if (At("RITf{"u8))
                right = Number();
            else if (At("BOTf{"u8))
                bottom = Number();
            else if (At("PTSf{"u8))
                size = Number();
            else if (At("FONs{"u8))
                font = ReadName() ?? font;
            else if (At("OBNs{"u8))
                name = ReadName() ?? name;
            else if (At("LCKb{"u8))
                locked = Number() == 1;
            else if (At("BOLb{"u8))
                bold = Number() == 1;
            else if (At("ITLb{"u8))
                italic = Number() == 1;
            else if (At("UNDb{"u8))
                underline = Number() == 1;
            else if (At("JSTi{"u8))
            {
                var justification = Number();
                // Values 1 and 2 are kept; anything else, including NaN, gives 0.
                alignment = justification == 1 ? 1 : justification == 2 ? 2 : 0;
            }
            else if (At("TFSv{"u8))
            {
                position += 5;
                // Colors are read from any TFSv list entered while no text has been appended yet.
                bool first = content.Length == 0;
                while (!End)
                    if (At("TRNs{"u8))
                    {
                        position += 5;
                        var text = TakeString();
                        // A run over 16384 bytes, or one that would push the text past 8192
                        // characters, is dropped whole.
                        if (text.Length <= 16384 && content.Length + text.Length / 2 <= 8192)
                            content.Append(Utf16.GetString(text));
                    }
                    else if (first && At("FCLi{"u8))
                    {
                        position += 5;
                        if (uint.TryParse(
                            TakeAtom(),
                            System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var rgba))
                            color = (int)rgba;
                    }
                    else
                        Skip();
                position++;
            }
            else
                Skip();
        position++;
        // Trailing NUL characters are removed, and CRLF and lone CR become LF, so only tab and LF
        // survive the control character check.
        var value = content.ToString().TrimEnd('\0').Replace("\r\n", "\n").Replace('\r', '\n');
        if (string.IsNullOrWhiteSpace(value) ||
            value.Any(c => char.IsControl(c) && c != '\t' && c != '\n') ||
            !float.IsFinite(size) || size is < 1 or > 512 ||
            !float.IsFinite(left) || !float.IsFinite(top) ||
            !float.IsFinite(right) || !float.IsFinite(bottom) ||
            Math.Abs(left) > 262144 || Math.Abs(top) > 262144 ||
            right <= left || bottom <= top ||
            right - left > 16383 || bottom - top > 16383)
            return null;
        // Edges are floored or ceiled to whole pixels: left 10.5 and right 20.2 give x 10 and
        // width 11.
        int x = (int)Math.Floor(left),
            y = (int)Math.Floor(top),
            width = (int)Math.Ceiling(right) - x,
            height = (int)Math.Ceiling(bottom) - y;
        return new(
            name,
            value,
            font,
            size,
            new Rectangle(x, y, width, height),
            color,
            bold,
            italic,
            underline,
            alignment,
            groups.ToArray(),
            SourceLocked: locked);
    }
}
