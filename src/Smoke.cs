/*
 * Runs an end-to-end self-check of the editor and stops at the first failure, because Require
 * throws InvalidOperationException with the failing message. Run checks header artwork loading,
 * builds a 64x48 page with a masked bitmap and an editable ellipse and a 19x11 page with text,
 * rounded-rectangle, polygon and line layers, then round-trips them through the slice ZIP,
 * PackPages/UnpackPages and Pack/Unpack before flattening and exporting. VerifyWebProject reopens
 * a three-page project whose first two pages are expected to match what Run packs, then checks and
 * redraws its edited layers.
 */
using System.Drawing.Imaging;
namespace DirtyRaster;
internal static class Smoke
{
    /// <summary>
    /// When fixture is non-null, the packed two-page project is also written to that path.
    /// </summary>
    public static void Run(string? fixture)
    {
        string brandFile=Path.GetTempFileName();
        try{
            // A blank 12x8 PNG written to a temporary file serves as the custom header image.
            using(var png=new Bitmap(12,8))png.Save(brandFile,ImageFormat.Png);
            using Bitmap? ribbonBrand=Brand.ReadArtwork(brandFile,false),drawBrand=Brand.ReadArtwork(brandFile,true),decodedBrand=Brand.ReadArtwork(brandFile,false);
            Require(ribbonBrand?.Size==new Size(12,8)&&drawBrand?.Size==new Size(1536,1024)&&decodedBrand?.Size==new Size(12,8),"Switching header artwork did not preserve the saved custom image.");
            // A file that is no image falls back to the bundled artwork.
            File.WriteAllBytes(brandFile,[1,2,3]);
            using(Bitmap? corruptBrand=Brand.ReadArtwork(brandFile,false))Require(corruptBrand?.Size==new Size(1536,1024),"A corrupt header image did not fall back to the bundled artwork.");
        }finally{File.Delete(brandFile);}
        using var editor=new Editor(null);
        // CreateControl forces the editor's handle to exist before the command checks run.
        editor.CreateControl();
        editor.VerifyCommands();
        using var page=new Picture{Width=64,Height=48};
        var red=new Bitmap(16,12);
        var mask=new Bitmap(16,12);
        using (var g=Graphics.FromImage(red))g.Clear(Color.Red);
        // The mask is black in columns 0-7 and white in columns 8-15, so only the right half of
        // the red layer shows.
        using (var g=Graphics.FromImage(mask)){g.Clear(Color.White);g.FillRectangle(Brushes.Black,0,0,8,12);}
        // Placed at (11,9), the layer covers page columns 11-26. Page pixel (12,11) maps to mask
        // column 1 and stays hidden, while (22,11) maps to column 11 and shows at half opacity.
        page.Layers.Add(new Layer("Masked layer",red,new Rectangle(11,9,16,12)){Mask=mask,Opacity=.5f});
        var ellipse=new Layer("Editable ellipse",new Bitmap(1,1),new Rectangle(40,20,16,16)){Kind="Ellipse",Ink=Color.Blue.ToArgb(),Monochrome=true,Brightness=24};
        // Vector layers start with a 1x1 bitmap, and Redraw fills Pixels from the shape
        // properties.
        ellipse.Redraw();page.Layers.Add(ellipse);
        // The slice covers exactly the masked layer's rectangle.
        page.Slices.Add(new ExportSlice("Masked detail",11,9,16,12));
        using(var zip=new MemoryStream()){
            Editor.WriteSlices(page,zip);zip.Position=0;
            using var archive=new System.IO.Compression.ZipArchive(zip);
            // Entries are named with a three-digit sequence number, then the slice name.
            using var stream=archive.GetEntry("001-Masked detail.png")!.Open();
            using var crop=new Bitmap(stream);
            // Crop pixel (0,0) lies under the black mask and must be transparent, while (12,3)
            // lies under the white mask and must be red.
            Require(crop.Size==new Size(16,12)&&crop.GetPixel(0,0).A==0&&crop.GetPixel(12,3).R>=250,"Slice PNG did not preserve crop or transparency.");
        }
        using var textPage=new Picture{Title="Native notes",Width=19,Height=11};
        var notes=new Layer("Notes",new Bitmap(1,1),new Rectangle(0,0,19,11))
        {Kind="Text",Caption="Hi",FontSize=8,Bold=true,Italic=true,Underline=true,TextAlignment=2};
        notes.Redraw();
        // Raster.Read returns four bytes per pixel with alpha at every fourth index. The row-5
        // left edge must be empty while some pixel carries ink, which is how right alignment
        // shows.
        Require(notes.Pixels.GetPixel(0,5).A==0&&Raster.Read(notes.Pixels).Where((_,i)=>i%4==3).Any(alpha=>alpha>0),"Right-aligned text did not render.");
        textPage.Layers.Add(notes);
        var frame=new Layer("Rounded frame",new Bitmap(1,1),new Rectangle(0,0,19,11))
        {Kind="Rectangle",FillEnabled=false,CornerRadius=4,StrokeWidth=2,StrokeInk=Color.Red.ToArgb()};
        frame.Redraw();
        // A radius-4 corner leaves (0,0) nearly clear, a disabled fill leaves the centre (9,5)
        // empty, and (9,1) falls inside the 2-pixel top stroke.
        Require(frame.Pixels.GetPixel(0,0).A<32&&frame.Pixels.GetPixel(9,5).A==0&&frame.Pixels.GetPixel(9,1).R>240&&frame.Pixels.GetPixel(9,1).A>240,
            $"Rounded shape pixels: {frame.Pixels.GetPixel(0,0)}, {frame.Pixels.GetPixel(9,5)}, {frame.Pixels.GetPixel(9,1)}.");
        textPage.Layers.Add(frame);
        // Vertex coordinates run 0-10000 across the layer, so this triangle covers the upper-left
        // half. Pixel (4,3) gives 4/19+3/11≈0.48<1 and is inside, while (17,9) gives ≈1.71 and is
        // outside.
        Layer polygon=new("Editable polygon",new Bitmap(1,1),new Rectangle(0,0,19,11)){Kind="Polygon",Vertices=[new(0,0),new(10000,0),new(0,10000)],Ink=Color.Magenta.ToArgb()};
        polygon.Redraw();
        Require(polygon.Pixels.GetPixel(4,3).A==255&&polygon.Pixels.GetPixel(17,9).A==0,"Native polygon did not render.");
        // A handle at (5000,6000) on the first edge bends the top edge downward, so (9,1) must no
        // longer be covered.
        polygon.CurveHandles=[new Point(5000,6000),null,null];polygon.Redraw();
        Require(polygon.Pixels.GetPixel(9,1).A==0&&polygon.Pixels.GetPixel(4,5).A==255,"Native curve did not change the polygon outline.");
        // Adding a second handle on the same edge must change the outline again, leaving (9,4)
        // mostly clear.
        polygon.SecondCurveHandles=[new Point(7000,6000),null,null];polygon.Redraw();
        Require(polygon.Pixels.GetPixel(9,4).A<64,"Cubic controls did not change the native outline.");
        textPage.Layers.Add(polygon);
        // This open path is a horizontal line at half height; with no fill and no closing edge,
        // only the stroke row is inked.
        Layer line=new("Editable line",new Bitmap(1,1),new Rectangle(0,0,19,11)){Kind="Polygon",OpenPath=true,FillEnabled=false,StrokeWidth=2,StrokeInk=Color.Red.ToArgb(),Vertices=[new(0,5000),new(10000,5000)]};
        line.Redraw();
        Require(line.Pixels.GetPixel(9,5).R==255&&line.Pixels.GetPixel(9,0).A==0,"Native open line did not render.");
        textPage.Layers.Add(line);
        page.Title="Primary artwork";
        // The second argument is the active page index, which UnpackPages must return.
        var project=Editor.PackPages([page,textPage],0);
        using(var source=new MemoryStream(project)){
            var (decodedPages,decodedIndex)=Editor.UnpackPages(source,"Smoke");
            try{
                Require(decodedPages.Count==2&&decodedIndex==0&&decodedPages[1].Title=="Native notes"&&decodedPages[1].Width==19,"Page index round trip failed.");
            }finally{foreach(var decoded in decodedPages)decoded.Dispose();}
        }
        if(fixture!=null)File.WriteAllBytes(fixture,project);
        // The single-page Pack/Unpack path is tested separately from the multi-page container.
        using var packed=new MemoryStream(page.Pack(true));
        using var restored=Picture.Unpack(packed);
        Require(restored.Width==64&&restored.Height==48&&restored.Layers.Count==2,"Manifest round trip failed.");
        Require(restored.Layers[0].Bounds==page.Layers[0].Bounds&&restored.Layers[1].Kind=="Ellipse","Object metadata round trip failed.");
        Require(restored.Slices.SequenceEqual(page.Slices),"Slice manifest did not round trip.");
        using var flat=restored.Flatten();
        Require(flat.GetPixel(12,11).A==0,"Black mask should hide the image.");
        var revealed=flat.GetPixel(22,11);
        // At 50% opacity, 255 becomes 127.5, so the range 126-129 allows for rounding; red stays
        // at full strength.
        Require(revealed.A is>=126 and<=129&&revealed.R>=250,"White mask should reveal the image at layer opacity.");
        var adjusted=flat.GetPixel(48,28);
        // Pixel (48,28) is the centre of the ellipse at (40,20,16,16). Monochrome makes red equal
        // blue, and brightness 24 must land the grey at 40-45.
        Require(restored.Layers[1].Monochrome&&restored.Layers[1].Brightness==24&&adjusted.R==adjusted.B&&adjusted.B is>=40 and<=45,"Live adjustments did not persist and render on the editable ellipse.");
        using(var scaled=new MemoryStream()){
            // The 50 halves each side, turning 64x48 into 32x24.
            Editor.EncodeOutput(restored,scaled,"PNG",90,50);scaled.Position=0;
            using var result=new Bitmap(scaled);
            Require(result.Size==new Size(32,24)&&result.GetPixel(0,0).A==0,"Scaled PNG did not preserve dimensions or transparency.");
            // Scaling is applied to the output only, so the document keeps its size.
            Require(restored.Width==64&&restored.Height==48,"Export changed document dimensions.");
        }
        foreach(var format in new[]{"PNG","JPEG","GIF","BMP","TIFF"})
        {
            using var stream=new MemoryStream();
            // Every format must keep the flattened size. PNG must keep the transparent masked
            // pixel, and JPEG, which has no alpha, must turn the transparent corner (1,1) white.
            Editor.Encode(flat,stream,format,87);stream.Position=0;
            using var result=Image.FromStream(stream);
            Require(result.Size==flat.Size,format+" export dimensions changed.");
            if(format=="PNG")Require(((Bitmap)result).GetPixel(12,11).A==0,"PNG export lost transparency.");
            if(format=="JPEG")Require(((Bitmap)result).GetPixel(1,1).R>240,"JPEG matte should be white.");
        }
        Console.WriteLine($"PASS: editor commands, selection, undo/redo, crop, preview, project round trip, masks, opacity, five image exports, scaled output, slice ZIP and project pages.");
    }
    /// <summary>
    /// The file is expected to hold three pages with the third one active. The first two pages
    /// carry Run's layers after edits made in a browser.
    /// </summary>
    public static void VerifyWebProject(string path)
    {
        using var stream=File.OpenRead(path);
        var (pages,index)=Editor.UnpackPages(stream,"Smoke");
        try{
            Require(pages.Count==3&&index==2&&pages[1].Title=="Native notes"&&pages[2].Title=="Browser proof","Web project lost pages or active page.");
            Require(pages[2].Width==31&&pages[2].Height==17&&pages[2].Layers.Count==3,"Browser page size or layers changed.");
            var pathLayer=pages[2].Layers[2];
            Require(pathLayer.OpenPath&&pathLayer.Vertices is{Length:3}&&pathLayer.CurveHandles?[0]==new Point(2500,1000)&&pathLayer.SecondCurveHandles?[0]==new Point(7500,1000)&&pathLayer.StrokeWidth==2,"Browser open path did not round trip.");
            pathLayer.Redraw();
            // The stroke must pass (1,1) and (10,2), while (7,10) stays empty, proving no closing
            // edge joins the last vertex back to the first.
            Require(pathLayer.Pixels.GetPixel(1,1).A>0&&pathLayer.Pixels.GetPixel(10,2).A>0&&pathLayer.Pixels.GetPixel(7,10).A==0,"Open path drew a closing edge or lost its stroke.");
            Require(pages[1].Layers[3].OpenPath&&pages[1].Layers[3].StrokeWidth==3,"Browser edit to Windows stroke did not round trip.");
            var polygon=pages[1].Layers[2];
            Require(polygon.Kind=="Polygon"&&polygon.Vertices is{Length:3}&&polygon.Vertices[1]==new Point(9000,1000)&&polygon.CurveHandles?[0]==new Point(5000,4000)&&polygon.SecondCurveHandles?[0]==new Point(6500,4000)&&polygon.Pixels.GetPixel(4,5).A==255,"Browser vertex edit did not round trip.");
            var drawn=pages[2].Layers[1];
            // The stored handle (4761,6153) must survive decoding, and the redraw must show the
            // curve by clearing (10,1).
            Require(drawn.Kind=="Polygon"&&drawn.Vertices is{Length:3}&&drawn.Bounds.Size==new Size(21,13)&&drawn.CurveHandles?[0]==new Point(4761,6153),"Browser-drawn path lost its curve.");
            drawn.Redraw();
            Require(drawn.Pixels.GetPixel(10,1).A==0&&drawn.Pixels.GetPixel(4,5).A==255,"Browser-drawn path did not redraw as a curve in Windows.");
            var text=pages[1].Layers[0];
            // Text formatting checks cover alignment, spacing, a 50% width, bottom alignment, an
            // 80-pixel height, strikethrough, ink alpha 128, 0.75 layer opacity, right-to-left and
            // disabled antialiasing.
            Require(text.Kind=="Text"&&text.Caption.ReplaceLineEndings("\n")=="Hi\nHi"&&!text.Bold&&text.Italic&&text.Underline&&text.TextAlignment==1&&text.ParagraphSpacing==12&&text.TextWidthPercent==50&&text.VerticalTextAlignment==2&&text.Bounds.Height==80&&text.Strikethrough&&Color.FromArgb(text.Ink).A==128&&text.Opacity==.75f&&text.RightToLeftText&&text.DisableTextAntialiasing,
                "Browser text formatting did not round trip.");
            var gradient=text.Gradient;
            Require(gradient!=null&&!gradient.Radial&&gradient.StartY==.3f&&gradient.EndY==.1f&&gradient.Stops is[var first,var second]&&first.Ink==Color.Blue.ToArgb()&&second.Ink==Color.FromArgb(128,255,0,0).ToArgb(),
                "The flipped editable text gradient did not persist.");
            text.Redraw();
            byte[] normal=Raster.Read(text.Pixels);
            text.Gradient=text.Gradient.Flip(false);
            text.Redraw();
            byte[] gradientPixels=Raster.Read(text.Pixels);
            // Reads bytes as blue at n and red at n+2, and reports whether any inked pixel leans
            // by more than 30 toward the requested colour.
            bool Colored(bool blue)=>Enumerable.Range(0,gradientPixels.Length/4).Any(i=>{int n=i*4;if(gradientPixels[n+3]==0)return false;return blue?gradientPixels[n]>gradientPixels[n+2]+30:gradientPixels[n+2]>gradientPixels[n]+30;});
            // After the flip both gradient colours must appear, the first pixel must stay clear,
            // and no alpha may exceed 128, the ink's saved alpha.
            Require(!gradientPixels.SequenceEqual(normal)&&Colored(false)&&Colored(true)&&gradientPixels[3]==0&&gradientPixels.Where((_,index)=>index%4==3).Max()<=128,
                "Windows did not redraw the gradient within the text coverage and fill opacity.");
            var radial=text.Gradient with{Radial=true,StartX=.5f,StartY=.75f,EndX=.875f,EndY=.625f,SideX=.25f,SideY=.875f};
            // Flipping both ways mirrors every handle as v→1−v: StartY .75→.25, EndX .875→.125,
            // SideX .25→.75, and so on, with the stops unchanged.
            text.Gradient=radial.Flip(true).Flip(false);
            Require(text.Gradient is{StartX:.5f,StartY:.25f,EndX:.125f,EndY:.375f,SideX:.75f,SideY:.125f}&&text.Gradient.Stops.SequenceEqual(radial.Stops),
                "Flipping did not preserve all radial handles and stops.");
            text.Redraw();
            Require(!gradientPixels.SequenceEqual(Raster.Read(text.Pixels))&&text.Pixels.GetPixel(0,0).A==0,
                "Windows did not redraw the radial text gradient.");
            text.Gradient=null;text.Redraw();
            var antialiased=Raster.Read(text.Pixels);
            // Without a gradient and with antialiasing disabled, every alpha must be either 0 or
            // exactly the ink's 128.
            Require(antialiased.Where((_,i)=>i%4==3).ToHashSet().SetEquals([0,128]),"Windows did not redraw hard text edges at the saved fill opacity.");
            int FirstInkedRow()=>Enumerable.Range(0,text.Pixels.Height).First(y=>Enumerable.Range(0,text.Pixels.Width).Any(x=>text.Pixels.GetPixel(x,y).A>0));
            long AlphaMass()=>Raster.Read(text.Pixels).Where((_,i)=>i%4==3).Sum(alpha=>(long)alpha);
            bool RowHasInk(int y)=>Enumerable.Range(0,text.Pixels.Width).Any(x=>text.Pixels.GetPixel(x,y).A>0);
            bool RowIsEmpty(int y)=>Enumerable.Range(0,text.Pixels.Width).All(x=>text.Pixels.GetPixel(x,y).A==0);
            // Only rows 0-10 are scanned, so this counts the width of the first line alone.
            int InkedColumns()=>Enumerable.Range(0,text.Pixels.Width).Count(x=>Enumerable.Range(0,11).Any(y=>text.Pixels.GetPixel(x,y).A>0));
            text.DisableTextAntialiasing=false;
            text.RightToLeftText=false;text.Redraw();
            int previousFirst=FirstInkedRow();long previousMass=AlphaMass();
            // Setting the ink alpha byte to 255 should roughly double the total alpha, so the
            // earlier 128-alpha mass must fall between 45% and 55% of the opaque mass.
            text.Ink|=unchecked((int)0xff000000);text.Redraw();
            long opaqueMass=AlphaMass();
            Require(previousMass>opaqueMass*.45&&previousMass<opaqueMass*.55,"Windows did not redraw the saved text fill opacity.");
            text.Strikethrough=false;text.Redraw();
            Require(AlphaMass()<opaqueMass,"Windows did not redraw the saved strikethrough.");
            text.VerticalTextAlignment=1;text.Redraw();int middleFirst=FirstInkedRow();
            // In the 80-pixel-tall box, bottom alignment starts ink at row 45 or lower, and middle
            // alignment starts it between rows 20 and 32.
            Require(previousFirst>=45&&middleFirst>=20&&middleFirst<=32,"Windows did not redraw vertical alignment.");
            text.VerticalTextAlignment=0;text.Redraw();
            // With top alignment and spacing 12, rows 11-18 must be empty while rows 21-33 hold
            // the second line.
            Require(Enumerable.Range(21,13).Any(RowHasInk)&&Enumerable.Range(11,8).All(RowIsEmpty),"Windows did not redraw the saved paragraph spacing.");
            int normalWidth=InkedColumns();
            text.TextWidthPercent=100;text.Redraw();
            // The saved 50% width must draw fewer inked columns than 100%.
            Require(normalWidth>0&&normalWidth<InkedColumns(),"Windows did not redraw the saved condensed text.");
            text.ParagraphSpacing=0;text.VerticalTextAlignment=2;text.Redraw();
            // Removing the paragraph spacing shortens the block, so bottom-aligned ink must start
            // below row 50.
            Require(FirstInkedRow()>50,"Windows did not bottom-align text with default paragraph spacing.");
            using(var mixed=new Layer("Mixed text",new Bitmap(1,1),new Rectangle(0,0,180,30))
            {Kind="Text",FontSize=18,Caption="ABC - שלום"})
            {
                bool HasInk(int start,int width)=>Enumerable.Range(start,width).Any(x=>Enumerable.Range(0,mixed.Pixels.Height).Any(y=>mixed.Pixels.GetPixel(x,y).A>0));
                mixed.Redraw();
                byte[] leftReference=Raster.Read(mixed.Pixels);
                mixed.RightToLeftText=true;mixed.Redraw();
                // Right-to-left with the default alignment must still anchor ink at columns 0-11
                // and leave 140-179 empty.
                Require(!leftReference.SequenceEqual(Raster.Read(mixed.Pixels))&&HasInk(0,12)&&!HasInk(140,40),
                    "Windows did not preserve left alignment when reshaping mixed-direction text.");
                mixed.TextAlignment=2;mixed.Redraw();
                // Alignment 2 must move ink to columns 168-179 and clear 0-39.
                Require(HasInk(168,12)&&!HasInk(0,40),"Windows did not preserve physical right alignment.");
                byte[] rightReference=Raster.Read(mixed.Pixels);
                mixed.Strikethrough=true;mixed.Redraw();
                Require(!rightReference.SequenceEqual(Raster.Read(mixed.Pixels)),"Windows lost strikethrough on right-to-left text.");
            }
            var decodedShape=pages[1].Layers[1];
            Require(decodedShape.Kind=="Rectangle"&&!decodedShape.FillEnabled&&decodedShape.CornerRadius==3&&decodedShape.StrokeWidth==3&&decodedShape.StrokeInk==Color.Blue.ToArgb()&&decodedShape.Pixels.GetPixel(9,5).A==0&&decodedShape.Pixels.GetPixel(9,1).B>240,
                "Browser shape style and rendering did not round trip.");
            Require(pages[0].Width==64&&pages[0].Height==48&&pages[0].Layers.Count==2,"Web project metadata mismatch.");
            Require(pages[0].Layers[0].Mask!=null&&pages[0].Layers[1].Kind=="Ellipse","Web project lost mask or editable geometry.");
            // Both slices must be present, in this order.
            Require(pages[0].Slices.SequenceEqual([new ExportSlice("Masked detail",11,9,16,12),new ExportSlice("Browser detail",25,13,10,8)]),"Web project lost slice metadata.");
            using var flat=pages[0].Flatten();
            var hidden=flat.GetPixel(12,11);var shown=flat.GetPixel(22,11);
            // The revealed pixel must have green and blue above 250 rather than the pure red Run
            // painted, while the masked pixel stays clear.
            Require(hidden.A==0&&shown.A is >=126 and <=129&&shown.G>250&&shown.B>250,"Web project lost filtered pixels or mask.");
        }finally{foreach(var page in pages)page.Dispose();}
        Console.WriteLine("PASS: native reopened browser project with edited pixels, mask, opacity, editable geometry, slices, text formatting and editable shape styles.");
    }
    /// <summary>
    /// Throws with the given reason when a check is false; every check in both methods goes through
    /// this.
    /// </summary>
    static void Require(bool result,string reason){if(!result)throw new InvalidOperationException(reason);}
}
