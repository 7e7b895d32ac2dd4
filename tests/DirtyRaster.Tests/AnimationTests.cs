using System.Buffers.Binary;
using System.Drawing.Imaging;

namespace DirtyRaster.Tests;

public class AnimationTests
{
    static Bitmap Solid(int width, int height, Color color)
    {
        var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
        return bitmap;
    }

    [Fact]
    public void AnimatedGifKeepsFramesDelaysLoopAndTransparency()
    {
        using var output = new MemoryStream();
        AnimatedGif.Write(output, 6, 4, 2, index =>
        {
            var frame = Solid(6, 4, index == 0 ? Color.Red : Color.Transparent);
            if (index == 1) frame.SetPixel(5, 3, Color.Blue);
            return (frame, index == 0 ? 215 : 137);
        }, 3);
        var bytes = output.ToArray();
        int loop = bytes.AsSpan().IndexOf("NETSCAPE2.0"u8);
        Assert.Equal(2, BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(loop + 13)));
        output.Position = 0;
        using var gif = Image.FromStream(output);
        Assert.Equal(2, gif.GetFrameCount(FrameDimension.Time));
        Assert.Equal(new[] { 22, 14 }, Enumerable.Range(0, 2).Select(frame =>
        {
            gif.SelectActiveFrame(FrameDimension.Time, frame);
            return BitConverter.ToInt32(gif.GetPropertyItem(0x5100)!.Value!, 0);
        }));
        using var second = new Bitmap(gif);
        Assert.Equal(0, second.GetPixel(0, 0).A);
        Assert.Equal(Color.Blue.ToArgb(), second.GetPixel(5, 3).ToArgb());
    }

    [Fact]
    public void ApngProbe()
    {
        foreach (var optimize in new[] { true, false })
        {
            using var output = new MemoryStream();
            AnimatedPng.Write(output, 8, 4, 2, index =>
            {
                var frame = new Bitmap(8, 4);
                for (var y = 0; y < 4; y++)
                    for (var x = 0; x < 8; x++)
                        frame.SetPixel(x, y, index == 0 && x > 0 ? Color.Red : x % 2 == 0 ? Color.Black : Color.FromArgb(40, 200, 90, 10));
                return (frame, 70);
            }, 0, optimize);
            File.WriteAllBytes($"/tmp/animscratch/{optimize}.png", output.ToArray());
            output.Position = 0;
            using var image = new Bitmap(output);
            Assert.Equal(new Size(8, 4), image.Size);
            Assert.Equal(Color.Red.ToArgb(), image.GetPixel(3, 2).ToArgb());
        }
    }
}
