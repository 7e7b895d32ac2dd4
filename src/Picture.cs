/*
 * Holds a layered raster document: canvas size, layers, the selected index, export slices,
 * optional retained Fireworks source bytes and a frame delay. Draw and Flatten composite the
 * visible layers, taking a direct per-layer path when no blend modes or group composites are in
 * play and building a premultiplied bitmap otherwise. Pack writes a zip with document.json
 * metadata plus one PNG per layer and mask, named by layer index. Unpack reverses this, validating
 * the metadata and cross-array lengths before building layers, and disposes a partly built picture
 * if anything throws.
 */
namespace DirtyRaster;

using System.IO.Compression;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Owns its layers' bitmaps; Dispose releases every layer in Layers.
/// </summary>
sealed class Picture:IDisposable
{
public int Width,Height;
public string Title="Untitled",Path;
public List<Layer>Layers=[];
/// <summary>
/// Index into Layers; Active returns null when it is -1 or otherwise out of range, and Unpack
/// clamps it into -1..Count-1.
/// </summary>
public int Selected;
public List <ExportSlice>Slices{get;}=[];
public bool Dirty;
/// <summary>
/// Raw retained bytes, written to the zip unchanged only when Pack is called with includeSource.
/// </summary>
public byte[]FireworksSource;
/// <summary>
/// Unpack keeps it only within 1..655350 and sets it to null otherwise; JSON omits it when null.
/// </summary>
public int? FrameDelayMs;
public Layer Active
{get{return Selected<0||Selected>=Layers.Count?null:Layers[Selected];}}
/// <summary>
/// A visible layer with any group opacity or group mask sends flattening through GroupComposite.
/// </summary>
bool HasGroupComposites
{get{return Layers.Any(layer=>layer.Visible&&(layer.IsolatedGroupOpacity!=null||layer.PassThroughGroupOpacity!=null||layer.GroupMasks!=null));}}
/// <summary>
/// Hidden or fully transparent layers are ignored, so a non-default mode on them does not force the
/// composite path.
/// </summary>
bool HasBlends
{get{return Layers.Any(layer=>layer.Visible&&layer.Opacity>0&&layer.BlendMode!="source-over");}}
void DrawNormal(Graphics g)
{foreach(Layer layer in Layers)layer.Draw(g,layer.Bounds);}
/// <summary>
/// When compositing is needed, the flattened bitmap is drawn 1:1 at the origin over the full canvas
/// and disposed right after.
/// </summary>
public void Draw(Graphics g)
{if(!HasBlends&&!HasGroupComposites){DrawNormal(g);return;}
using var composite=Flatten();
g.DrawImage(composite,new Rectangle(0,0,Width,Height),0,0,Width,Height,GraphicsUnit.Pixel);
}
/// <summary>
/// The caller owns the returned bitmap. Group composites take precedence over per-layer blends, and
/// the bitmap is disposed before rethrowing on any failure.
/// </summary>
public Bitmap Flatten()
{var flat=new Bitmap(Width,Height,PixelFormat.Format32bppPArgb);
try
{
//Compositing never changes stored layer pixels; each object remains editable after reopening.
if(HasGroupComposites){GroupComposite.Draw(flat,Layers);return flat;}
if(!HasBlends)
{using var g=Graphics.FromImage(flat);
g.InterpolationMode=InterpolationMode.NearestNeighbor;
DrawNormal(g);return flat;}
// Layers go in list order, bottom first. Each source-over layer gets its own Graphics, disposed
// before the next BlendModes.Draw works on the same bitmap.
foreach(Layer layer in Layers)
if(layer.Visible&&layer.Opacity!=0)
if(layer.BlendMode=="source-over")
{using var g=Graphics.FromImage(flat);
g.InterpolationMode=InterpolationMode.NearestNeighbor;
layer.Draw(g,layer.Bounds);
}
else BlendModes.Draw(flat,layer,layer.Bounds);
return flat;
}
catch{flat.Dispose();throw;}
}
public byte[]Pack(bool includeSource=true)
{using var memory=new MemoryStream();
// leaveOpen keeps memory usable after the archive is disposed, and the archive must be disposed
// first so its directory is written before ToArray.
using(var zip=new ZipArchive(memory,ZipArchiveMode.Create,true))
{var groupMasks=new Dictionary<string,GroupRasterMask>();
foreach(Layer layer in Layers)
if(layer.GroupMasks is{}masks)for(int i=0;i<masks.Length;i++)if(masks[i]is{}mask)groupMasks.TryAdd(layer.GroupIds[i],mask);
Info info=new(1,Width,Height,Selected,
Layers.Select(l=>new LayerInfo(l.Name,l.Bounds,l.Visible,l.Locked,l.Opacity,l.Kind,l.Caption,l.Family,l.FontSize,l.Ink,l.Mask!=null,l.Brightness,l.Contrast,l.Monochrome,l.Bold,l.Italic,l.Underline,l.TextAlignment,l.FillEnabled,l.StrokeWidth,l.StrokeInk,l.CornerRadius,l.Vertices,l.CurveHandles,l.OpenPath,l.SecondCurveHandles,l.BlendMode,l.GroupPath,l.GroupIds,l.IsolatedGroupOpacity,l.GroupBlendModes,l.PassThroughGroupOpacity,l.MaskDisabled,l.MaskDensity,l.FeatherRadius,l.CenteredStroke,l.ExtraContours,l.Gradient,l.ParagraphSpacing,l.TextWidthPercent is 100 ? null:l.TextWidthPercent,l.VerticalTextAlignment,l.Strikethrough,l.RightToLeftText,l.DisableTextAntialiasing)).ToArray(),
Slices.ToArray(),groupMasks.Count==0?null:groupMasks,FrameDelayMs);
using(var stream=zip.CreateEntry("document.json").Open())JsonSerializer.Serialize(stream,info);
if(includeSource&&FireworksSource is{}source)
using(var stream=zip.CreateEntry(FireworksPng.Entry,CompressionLevel.NoCompression).Open())
stream.Write(source);
// Entry names carry the layer index that Unpack reads back. A mask entry exists exactly when Mask
// is non-null, matching the HasMask flag.
for(int i=0;i<Layers.Count;i++)
{SavePng(zip,$"layers/{i}.png",Layers[i].Pixels);
if(Layers[i].Mask is{}mask)SavePng(zip,$"masks/{i}.png",mask);}}
return memory.ToArray();}
/// <summary>
/// Encodes to memory first, then copies into an entry stored without zip compression.
/// </summary>
static void SavePng(ZipArchive zip,string entry,Bitmap bitmap)
{using var stream=zip.CreateEntry(entry,CompressionLevel.NoCompression).Open();
using var png=new MemoryStream();bitmap.Save(png,ImageFormat.Png);png.WriteTo(stream);}
public static Picture Unpack(Stream stream)
{using var zip=new ZipArchive(stream,ZipArchiveMode.Read,true);
using var document=zip.GetEntry("document.json").Open();
Info data=JsonSerializer.Deserialize<Info>(document)??throw new InvalidDataException("Missing document.");
// Only version 1 is accepted, with canvas size checked by Raster.ValidSize and at most 1024
// layers.
if(data.Version!=1||!Raster.ValidSize(data.Width,data.Height)||data.Layers.Length>1024)throw new InvalidDataException("Unsupported document version, dimensions or layer count.");
Picture picture=new(){Width=data.Width,Height=data.Height,Selected=data.Selected,FrameDelayMs=data.FrameDelayMs is >=1 and <=655350?data.FrameDelayMs:null};
if(zip.GetEntry(FireworksPng.Entry)is{}retainedSource)
{if(retainedSource.Length>FireworksPng.Limit)throw new InvalidDataException("Retained Fireworks source exceeds 64 MiB.");
byte[]source=new byte[retainedSource.Length];using var sourceStream=retainedSource.Open();sourceStream.ReadExactly(source);
if(!FireworksPng.IsEditable(source))throw new InvalidDataException("Invalid retained Fireworks source.");
picture.FireworksSource=source;}
if(data.Slices is{}slices)
{if(slices.Length>128||slices.Any(slice=>!ExportSlice.Valid(slice,new Size(data.Width,data.Height)))||slices.Select(slice=>slice.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=slices.Length)throw new InvalidDataException("Invalid export slices.");
picture.Slices.AddRange(slices);}
if(data.GroupMasks is{}groupMasks)
{if(groupMasks.Count>1024||groupMasks.Any(pair=>!Guid.TryParseExact(pair.Key,"N",out _)||pair.Value is null||!pair.Value.Valid())||groupMasks.Values.Sum(mask=>(long)mask.Samples.Length)>4000*15000L)throw new InvalidDataException("Invalid group raster masks.");}
try
{for(int i=0;i<data.Layers.Length;i++)
{var saved=data.Layers[i];
// All property checks for a layer run before its PNG is decoded.
if(!(Raster.ValidSize(saved.Bounds.Width,saved.Bounds.Height)&&
float.IsFinite(saved.Opacity)&&saved.Opacity>=0&&saved.Opacity<=1))
throw new InvalidDataException("Invalid layer properties.");
if(saved.Kind=="Polygon"&&!Layer.ValidVertices(saved.Vertices,saved.OpenPath))
throw new InvalidDataException("Invalid polygon vertices.");
if(!Layer.ValidCurveHandles(saved.Vertices,saved.CurveHandles))
throw new InvalidDataException("Invalid curve control points.");
// A second handle at an index is only allowed where the first handle at that index is present,
// making that edge cubic.
if(!Layer.ValidCurveHandles(saved.Vertices,saved.SecondCurveHandles)||saved.SecondCurveHandles is not null&&saved.SecondCurveHandles.Where((p,index)=>p is not null&&saved.CurveHandles?[index] is null).Any())
throw new InvalidDataException("A cubic edge needs two valid curve control points.");
if(saved.GroupPath is{}group&&(group.Length>64||group.Any(string.IsNullOrWhiteSpace)||group.Any(name=>name.Length>255)))
throw new InvalidDataException("Invalid layer group path.");
// GroupIds must parallel GroupPath, IsolatedGroupOpacity must parallel GroupIds, and
// GroupBlendModes must parallel IsolatedGroupOpacity.
if(saved.GroupIds is{}groupIds&&(groupIds.Length!=saved.GroupPath?.Length||groupIds.Any(id=>id is null||!Guid.TryParseExact(id,"N",out _))))
throw new InvalidDataException("Invalid layer group identity.");
if(saved.IsolatedGroupOpacity is{}opacities&&(opacities.Length!=saved.GroupIds?.Length||opacities.Any(value=>value.HasValue&&(!float.IsFinite(value.Value)||value.Value<0||value.Value>1))))
throw new InvalidDataException("Invalid isolated group opacity.");
// A group blend mode must already be in normalized form and may appear only where that group has
// an isolated opacity.
if(saved.GroupBlendModes is{}modes&&(modes.Length!=saved.IsolatedGroupOpacity?.Length||modes.Where((mode,index)=>mode is not null&&(BlendModes.Normalize(mode)!=mode||saved.IsolatedGroupOpacity[index]is null)).Any()))
throw new InvalidDataException("Invalid group blend mode.");
if(saved.PassThroughGroupOpacity is{}passThroughOpacities&&(passThroughOpacities.Length!=saved.GroupIds?.Length||passThroughOpacities.Where((value,index)=>value is not null&&(saved.GroupIds[index]is null||!float.IsFinite(value.Value)||value.Value<0||value.Value>1)).Any()))
throw new InvalidDataException("Invalid Pass Through group opacity.");
// Extra contours are only allowed on closed polygons, with 1 to 127 of them.
if(saved.ExtraContours is{}contours&&(saved.Kind!="Polygon"||saved.OpenPath||contours.Length is<1 or>127||contours.Any(contour=>contour is null||!contour.Valid())))
throw new InvalidDataException("Invalid compound contours.");
if(saved.Gradient is{}gradient&&(saved.Kind is not ("Rectangle"or"Ellipse"or"Polygon"or"Text")||saved.OpenPath||!gradient.Valid()))
throw new InvalidDataException("Invalid shape gradient.");
// Numeric properties are clamped rather than rejected; for example a StrokeWidth of 5000 becomes
// 4096. MaskDisabled survives only when a mask was saved.
Layer layer=new(saved.Name,ReadPng(zip,$"layers/{i}.png"),saved.Bounds)
{Kind=saved.Kind,Family=saved.Family,FontSize=saved.FontSize,
Caption=saved.Caption,Bold=saved.Bold,Italic=saved.Italic,Underline=saved.Underline,Strikethrough=saved.Strikethrough,TextAlignment=Math.Clamp(saved.TextAlignment,0,2),ParagraphSpacing=Math.Clamp(saved.ParagraphSpacing,0,4096),TextWidthPercent=Math.Clamp(saved.TextWidthPercent??100,25,400),VerticalTextAlignment=Math.Clamp(saved.VerticalTextAlignment,0,2),RightToLeftText=saved.RightToLeftText,DisableTextAntialiasing=saved.DisableTextAntialiasing,
FillEnabled=saved.FillEnabled,
StrokeWidth=Math.Clamp(saved.StrokeWidth,0,4096),StrokeInk=saved.StrokeInk,CornerRadius=Math.Clamp(saved.CornerRadius,0,8192),
Vertices=saved.Vertices,ExtraContours=saved.ExtraContours,Gradient=saved.Gradient,CurveHandles=saved.CurveHandles,OpenPath=saved.OpenPath,CenteredStroke=saved.CenteredStroke,SecondCurveHandles=saved.SecondCurveHandles,
Visible=saved.Visible,Locked=saved.Locked,Opacity=saved.Opacity,BlendMode=BlendModes.Normalize(saved.BlendMode),
GroupPath=saved.GroupPath,GroupIds=saved.GroupIds,IsolatedGroupOpacity=saved.IsolatedGroupOpacity,GroupBlendModes=saved.GroupBlendModes,PassThroughGroupOpacity=saved.PassThroughGroupOpacity,MaskDisabled=saved.HasMask&&saved.MaskDisabled,MaskDensity=saved.MaskDensity,FeatherRadius=Math.Clamp(saved.FeatherRadius,0,MaskFeather.Maximum),
Ink=saved.Ink,Brightness=Math.Clamp(saved.Brightness,-255,255),Contrast=Math.Clamp(saved.Contrast,-100,100),Monochrome=saved.Monochrome};
// Added before its mask is read, so a later failure still disposes this layer through
// picture.Dispose.
picture.Layers.Add(layer);
// restored is parallel to ids, null where an id has no mask, and is attached only if at least one
// mask was found.
if(saved.GroupIds is{}ids&&data.GroupMasks is{}masks)
if(ids.Select(id=>masks.GetValueOrDefault(id)).ToArray()is{}restored&&restored.Any(mask=>mask is not null))
layer.GroupMasks=restored;
if(saved.HasMask)layer.Mask=ReadPng(zip,$"masks/{i}.png");}
// With 3 layers, a saved Selected of 7 becomes 2; with no layers it becomes -1.
picture.Selected=Math.Clamp(picture.Selected,-1,picture.Layers.Count-1);
return picture;}
catch{picture.Dispose();throw;}}
static Bitmap ReadPng(ZipArchive zip,string entry)
{using var stream=zip.GetEntry(entry).Open();using var image=Image.FromStream(stream);
if(!Raster.ValidSize(image.Width,image.Height))throw new InvalidDataException("Image dimensions exceed the editor limit.");
// A bitmap from Image.FromStream needs its stream for its whole life, and this stream is disposed
// on return. The copy removes that tie and holds 32-bit pixels whatever the PNG's format.
return image is Bitmap bitmap?Raster.FromBytes(bitmap.Size,Raster.Read(bitmap)):new(image);}
public void Dispose(){foreach(Layer layer in Layers)layer.Dispose();}

/// <summary>
/// Deserialized JSON lacking a property takes the parameter default, and the flagged text
/// properties are omitted from output when at their default.
/// </summary>
sealed record LayerInfo(
string Name,Rectangle Bounds,bool Visible,bool Locked,float Opacity,
string Kind,string Caption,string Family,float FontSize,int Ink,bool HasMask,
int Brightness=0,int Contrast=0,bool Monochrome=false,
bool Bold=false,bool Italic=false,bool Underline=false,int TextAlignment=0,
bool FillEnabled=true,int StrokeWidth=0,int StrokeInk=unchecked((int)0xff000000),
int CornerRadius=0,Point[]Vertices=null,Point?[]CurveHandles=null,
bool OpenPath=false,Point?[]SecondCurveHandles=null,string BlendMode=null,
string[]GroupPath=null,string[]GroupIds=null,float?[]IsolatedGroupOpacity=null,string[]GroupBlendModes=null,float?[]PassThroughGroupOpacity=null,bool MaskDisabled=false,byte MaskDensity=255,int FeatherRadius=0,
bool CenteredStroke=false,PathContour[]ExtraContours=null,ShapeGradient Gradient=null,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]int ParagraphSpacing=0,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]int? TextWidthPercent=null,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]int VerticalTextAlignment=0,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]bool Strikethrough=false,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]bool RightToLeftText=false,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]bool DisableTextAntialiasing=false);

/// <summary>
/// Version is written as 1, the only value Unpack accepts; GroupMasks is null when no layer has a
/// group mask.
/// </summary>
sealed record Info(int Version,int Width,int Height,int Selected,LayerInfo[]Layers,ExportSlice[]Slices=null,
Dictionary<string,GroupRasterMask>GroupMasks=null,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]int? FrameDelayMs=null);
}
