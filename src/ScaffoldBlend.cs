// TEMPORARY SCAFFOLD: signatures only, to be replaced by real members and deleted.
using System.Drawing.Drawing2D;
namespace DirtyRaster;
internal static class BlendModes
{
  public static string Normalize(string? mode) => throw new NotImplementedException();
  public static string? FromPsd(string key) => throw new NotImplementedException();
  public static void Draw(Bitmap target, Layer layer, Rectangle destination) => throw new NotImplementedException();
}
static partial class Psd { private static Bitmap BitmapFromPlanes(byte[][] planes, Size size, bool gray) => throw new NotImplementedException(); }
