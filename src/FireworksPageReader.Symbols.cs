/*
 * Reads symbols as pages. ReadSymbols requires an MKBv root and collects each MSTv record inside
 * MSLv lists, up to 1024. ReadSymbol gathers one symbol's name, frame count and the given frame's
 * layer content. It then crops the canvas to the union of all item bounds and moves each item so
 * the canvas starts at 0,0. The canvas's original location goes into the page.
 */
using System.Drawing;
using System.IO.Compression;
using System.Linq;

namespace DirtyRaster;

internal ref partial struct FireworksPageReader
{

    private FireworksPage[] ReadSymbols(int frame)
    {
        if (!At("MKBv{"u8))
            return [];
        position += 5;
        var result = new List<FireworksPage>();
        while (!End)
            if (!At("MSLv{"u8))
                Skip();
            else
            {
                position += 5;
                while (!End)
                    if (!At("MSTv{"u8))
                        Skip();
                    else
                    {
                        if (result.Count == 1024)
                            throw new InvalidDataException();
                        result.Add(ReadSymbol(frame));
                    }
                position++;
            }
        return [.. result];
    }

    private FireworksPage ReadSymbol(int frame)
    {
        position += 5;
        groupIndex = 0;
        var name = "Unnamed symbol";
        var frames = 0;
        List<string> layers = [];
        List<FireworksText> text = [];
        List<FireworksOutline> outlines = [];
        while (!End)
            if (At("UNMs{"u8))
                name = ReadName() ?? name;
            else if (At("FRCi{"u8))
                frames = ReadFrameCount();
            else if (frame >= 0 && At("LYLv{"u8))
                ReadLayers(layers, text, outlines, frame);
            else
                Skip();
        position++;
        // A frame at or past the count, including any frame when FRCi is missing or invalid,
        // yields an empty page that still reports the count.
        if (frame >= frames)
            return new FireworksPage(name, 0, 0, [], [], [], frames);
        var bounds = text.Select(item => item.Bounds)
            .Concat(outlines.Select(item => item.Bounds))
            .ToArray();
        if (bounds.Length == 0)
            return new FireworksPage(name, 0, 0, [], [], [], frames);
        // Bounds (10,20,5,5) and (30,5,10,10) give a canvas of (10,5,30,20), and the first item
        // moves to (0,15).
        var canvas = bounds.Aggregate(Rectangle.Union);
        return new FireworksPage(
            name, canvas.Width, canvas.Height,
            [.. layers], text.Select(item => item with
            {
                Bounds = new Rectangle(
                    item.Bounds.X - canvas.X,
                    item.Bounds.Y - canvas.Y,
                    item.Bounds.Width,
                    item.Bounds.Height)
            }).ToArray(),
            outlines.Select(item => item with
            {
                Bounds = new Rectangle(
                    item.Bounds.X - canvas.X,
                    item.Bounds.Y - canvas.Y,
                    item.Bounds.Width,
                    item.Bounds.Height)
            }).ToArray(),
            frames, canvas.Location);
    }
}
