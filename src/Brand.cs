/*
 * Draws a fixed-height header strip: a teal italic wordmark, an underline curve, seeded speckles
 * and a warm bottom rule on paper-coloured ground, plus a cropped artwork image on the right when
 * the control is wide enough. LoadArtwork picks a file path and ReadArtwork decodes it or falls
 * back to the embedded resource. The control owns the resulting bitmap until it is replaced or
 * disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DirtyRaster;

/// <summary>Custom lockup panel with a packaged artwork fallback.</summary>
sealed class Brand : Control
{
    static readonly Color Paper = Color.FromArgb(223,204,173);
    static readonly Color Teal = Color.FromArgb(0,102,97);
    private Bitmap artwork;
    internal const string ArtworkResourceName = "DirtyRaster.Header.png";
    public Brand()
    {
        Dock=DockStyle.Fill; Margin=Padding.Empty; Height=62; DoubleBuffered=true;
        AccessibleName="Dirty Raster"; LoadArtwork();
    }
    public void LoadArtwork()
    {
        string path=Editor.HeaderPath;
        // If the configured header file is missing, brand/header.jpg beside the executable is
        // tried instead.
        if(!File.Exists(path)) path=Path.Combine(AppContext.BaseDirectory,"brand","header.jpg");
        Bitmap loaded=ReadArtwork(path,Editor.UseBundledHeader);
        // The new bitmap is decoded before the old one is disposed, so a failed read never leaves
        // a disposed image assigned.
        artwork?.Dispose(); artwork=loaded;
    }
    internal static Bitmap? ReadArtwork(string path,bool preferBundled)
    {
        // A decode or read error on the file falls through to the embedded resource; null comes
        // back only when that resource is absent too.
        if(!preferBundled&&File.Exists(path))
            try{ using Image img=Image.FromFile(path); return new Bitmap(img); }
            catch(ArgumentException){ } catch(IOException){ } catch(OutOfMemoryException){ }
        using Stream?stream=typeof(Brand).Assembly.GetManifestResourceStream(ArtworkResourceName);
        if(stream is null) return null; using Image packaged=Image.FromStream(stream); return new Bitmap(packaged);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(Paper);
        using SolidBrush ink=new(Teal), warm=new(Color.FromArgb(169,101,38));
        using Font f=new("Segoe UI",26f,FontStyle.Bold|FontStyle.Italic,GraphicsUnit.Pixel);
        using Pen dimension=new(Teal,3f){StartCap=LineCap.Round,EndCap=LineCap.Round};
        g.DrawString("Dirty Raster",f,ink,17f,8f);
        g.DrawBezier(dimension,29f,47f,76f,38f,131f,51f,176f,42f);
        // The fixed seed makes the speckles identical on every repaint.
        Random detail=new(142);
        using SolidBrush mark=new(Color.FromArgb(79,Teal));
        for(int i=0;i<100;i++)
        {
            float x=16+detail.Next(165),y=38+detail.Next(16),s=.4f+detail.NextSingle()*1.8f;
            g.FillEllipse(mark,x,y,s,s);
        }
        // Below 401 pixels of width, only the wordmark is drawn.
        if(artwork!=null&&Width>400)
        {
            var destination=new Rectangle(221,0,Width-221,Height);
            float sourceAspect=(float)destination.Width/destination.Height;
            // The source is cropped to the destination's aspect ratio: a 399x62 area (aspect about
            // 6.44) over a 1200x800 image gives 186 rows by 1196 columns.
            int sourceHeight=Math.Clamp((int)(artwork.Width/sourceAspect),1,artwork.Height);
            int sourceWidth=Math.Clamp((int)(sourceHeight*sourceAspect),1,artwork.Width);
            // The crop is centred horizontally and sits a third of the way down: (1200-1196)/2=2,
            // (800-186)/3=204.
            var source=new Rectangle((artwork.Width-sourceWidth)/2,(artwork.Height-sourceHeight)/3,sourceWidth,sourceHeight);
            g.InterpolationMode=InterpolationMode.HighQualityBicubic;
            g.DrawImage(artwork,destination,source,GraphicsUnit.Pixel);
            // Opaque paper fading to transparent over 120 pixels blends the artwork's left edge
            // into the wordmark area.
            using var fade=new LinearGradientBrush(new Rectangle(220,0,120,Height),Paper,Color.FromArgb(0,Paper),0f);
            g.FillRectangle(fade,220,0,120,Height);
        }
        g.FillRectangle(warm,0,Height-3,Width,3);
    }
    protected override void Dispose(bool disposing)
    {
        if(disposing) artwork?.Dispose();
        base.Dispose(disposing);
    }
}
