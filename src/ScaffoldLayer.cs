// TEMPORARY SCAFFOLD: signatures only, to be replaced by real members and deleted.
using System.Drawing.Drawing2D;
namespace DirtyRaster;
internal sealed class Layer : IDisposable
{
  public Layer(string name, Bitmap pixels, Rectangle bounds){Name=name;Pixels=pixels;Bounds=bounds;}
  public Rectangle Bounds;
  public string Name {get;set;}            public Bitmap Pixels {get;set;}
  public Bitmap? Mask {get;set;}           public bool Visible {get;set;} = true;
  public bool Locked {get;set;}            public float Opacity {get;set;} = 1f;
  public string Kind {get;set;} = "Bitmap"; public string Caption {get;set;} = "";
  public string Family {get;set;}="Segoe UI";          public float FontSize {get;set;}=24;
  public int Ink {get;set;} = unchecked((int)0xFF000000);
  public int Brightness{get;set;} public int Contrast {get;set;}          public bool Monochrome {get;set;}
  public bool Bold{get;set;} public bool Italic{get;set;} public bool Underline{get;set;} public bool Strikethrough {get;set;}
  public int TextAlignment{get;set;} public int VerticalTextAlignment{get;set;} public int ParagraphSpacing {get;set;}
  public int TextWidthPercent {get;set;} = 100;
  public bool RightToLeftText{get;set;} public bool DisableTextAntialiasing {get;set;}
  public bool FillEnabled {get;set;} = true;
  public int StrokeWidth {get;set;}        public int StrokeInk {get;set;} = unchecked((int)0xFF000000);
  public int CornerRadius {get;set;}
  public Point[]? Vertices {get;set;}      public Point?[]? CurveHandles{get;set;} public Point?[]? SecondCurveHandles {get;set;}
  public bool OpenPath{get;set;} public bool CenteredStroke {get;set;}
  public PathContour[]? ExtraContours {get;set;}      public ShapeGradient? Gradient {get;set;}
  public string BlendMode {get;set;} = "source-over";
  public string[]? GroupPath{get;set;} public string[]? GroupIds {get;set;}
  public float?[]? IsolatedGroupOpacity{get;set;} public float?[]? PassThroughGroupOpacity {get;set;}
  public string?[]? GroupBlendModes {get;set;}        public GroupRasterMask?[]? GroupMasks {get;set;}
  public bool MaskDisabled {get;set;}      public byte MaskDensity {get;set;} = 255;
  public int FeatherRadius {get;set;}
  public int FillInk => Ink;               public bool IsShape => false;    public string DisplayName => Name;
  public void Redraw() => throw new NotImplementedException();
  public void Draw(Graphics g, Rectangle destination) => throw new NotImplementedException();
  public Bitmap? PixelsWithLayerMask() => throw new NotImplementedException();
  public Layer Duplicate(string name) => throw new NotImplementedException();
  public void Dispose() {}
  public static bool ValidVertices(Point[]? vertices, bool open) => throw new NotImplementedException();
  public static bool ValidCurveHandles(Point[]? vertices, Point?[]? handles) => throw new NotImplementedException();
  public static void AddPathEdge(GraphicsPath path, PointF from, PointF to, PointF? first, PointF? second) => throw new NotImplementedException();
}
