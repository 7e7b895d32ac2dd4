/*
 * Runs the editor's selection, filter, crop, layer, group, mask, export-preview and tab commands
 * in one long sequence against the current canvas, and hands Check a condition and a message after
 * each step. Later steps rely on state left by earlier ones: the red fill, the crop to 75 by 45,
 * and the layer stack built by the polygon, duplicate and grouping commands. Counted
 * Restore(false) and Restore(true) calls walk the undo history back to known points. Temporary
 * layers are swapped into Doc.Layers inside try/finally blocks so the background layer returns
 * even if a step throws. Many checks compare Region or mask references to confirm that a refused
 * or unmatched command leaves the previous object in place.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DirtyRaster;

partial class Editor
{
    /// <summary>
    /// The fixed coordinates assume the current canvas is at least 95 by 75 pixels, holds one layer
    /// and is the only open document. A smaller canvas would clip the crop rectangle (20,30,75,45)
    /// and break the 75 by 45 size check, and the layer and session counts are checked against one.
    /// </summary>
    internal void VerifyCommands()
    {
        // Current is the active session; without one nothing below can run, so it stops at once
        // with InvalidOperationException.
        var session=Current??throw new InvalidOperationException("Editor did not open a canvas.");
        // Filling the active layer with opaque red gives the filter and crop steps a known colour:
        // inverting red (255,0,0) yields cyan (0,255,255).
        using(var graphics=Graphics.FromImage(session.Doc.Active.Pixels))graphics.Clear(Color.Red);
        // The region is the outer rectangle minus an 8 by 8 hole at (20,30), so each transform
        // below can be checked on its bounds and on whether the hole moved with it.
        using(var selection=new Region(new Rectangle(15,25,40,30)))
        {
            selection.Exclude(new Rectangle(20,30,8,8));
            // A clone is passed because the using block disposes this local region when it ends.
            SetSelection(selection.Clone());
            // Selection commands are expected to leave Doc.Dirty alone; this snapshot is compared
            // after several of them.
            var dirty=session.Doc.Dirty;
            // Calling Deselect a second time, with no selection left, must do nothing harmful.
            Deselect();Deselect();
            Check(session.Selection==null&&session.Doc.Dirty==dirty,"Deselect left an active selection or changed the document.");
            // Reselect brings back the last cleared selection; (16,26) lies in the frame and
            // (22,32) in the hole.
            Reselect();
            Check(CanvasSelectionBounds(session)==new Rectangle(15,25,40,30)&&session.Selection.IsVisible(16,26)&&!session.Selection.IsVisible(22,32),
                "Reselect did not restore a selection with a hole.");
            // Moving by (-17,7) takes the outer box to (-2,32,40,30); clipping at x=0 leaves
            // (0,32,38,30), and the hole moves to x 3..10, y 37..44, so (5,39) must be empty and
            // (-1,33) is off-canvas.
            MoveSelection(-17,7);
            Check(CanvasSelectionBounds(session)==new Rectangle(0,32,38,30)&&session.Selection.IsVisible(0,33)
                &&!session.Selection.IsVisible(5,39)&&!session.Selection.IsVisible(-1,33)&&session.Doc.Dirty==dirty,
                "Moving the selection lost the hole, clipped incorrectly, or changed the document.");
            var unmoved=session.Selection;
            // A move by the full canvas width puts every pixel off-canvas; the reference
            // comparison expects the existing Region object to stay rather than be replaced by an
            // empty one.
            MoveSelection(session.Doc.Width,0);
            Check(session.Selection==unmoved,"An off-canvas move replaced the selection.");
            // A horizontal flip mirrors inside x 0..37: the hole at x 3..10 lands on 27..34, so
            // (5,39) becomes selected and (30,39) falls in the hole.
            FlipSelection(true);
            Check(CanvasSelectionBounds(session)==new Rectangle(0,32,38,30)&&session.Selection.IsVisible(5,39)&&!session.Selection.IsVisible(30,39),
                "A horizontal flip did not mirror the selection hole within its bounds.");
            // Flipping vertically within y 32..61 moves the hole from y 37..44 to 49..56, so
            // (30,39) is selected again and (30,52) is empty.
            FlipSelection(false);
            Check(CanvasSelectionBounds(session)==new Rectangle(0,32,38,30)&&session.Selection.IsVisible(30,39)
                &&!session.Selection.IsVisible(30,52)&&session.Doc.Dirty==dirty,
                "A vertical flip changed selection bounds, lost the hole, or dirtied the page.");
            // Rotation keeps the centre (19,47) of the 38 by 30 box and swaps the extents, so the
            // 30 by 38 result starts at (4,28).
            RotateSelection(true);
            Check(CanvasSelectionBounds(session)==new Rectangle(4,28,30,38)&&session.Selection.IsVisible(8,58)&&!session.Selection.IsVisible(12,58),
                "Rotating the selection right did not swap extents or rotate the hole.");
            // Rotating left reverses the right turn, so bounds and hole must match the state after
            // the vertical flip.
            RotateSelection(false);
            Check(CanvasSelectionBounds(session)==new Rectangle(0,32,38,30)&&!session.Selection.IsVisible(30,52)
                &&session.Doc.Dirty==dirty,
                "Rotating the selection back did not restore its bounds and hole.");
            // An 8 by 2 box in the corner rotates about (4,1) into a 2 by 8 box at (3,-3);
            // clipping the part above y=0 leaves (3,0,2,5).
            SetSelection(new(new Rectangle(0,0,8,2)));
            RotateSelection(true);
            Check(CanvasSelectionBounds(session)==new Rectangle(3,0,2,5),
                "Rotating a selection at the canvas edge did not clip it.");
            // A second holed region stays alive for the rest of the block because it is cloned
            // into the selection more than once.
            using var transformed=new Region(new Rectangle(10,10,24,12));
            transformed.Exclude(new Rectangle(14,12,4,4));
            SetSelection(transformed.Clone());
            // Scaling works about the centre (22,16): width 24 at 50% gives 12 and height 12 at
            // 200% gives 24, so the box is (16,4,12,24). The hole's offset (4,2) and size scale
            // the same way to x 18..19, y 8..15, which holds (19,9) but not (17,9).
            ScaleSelection(50,200);
            Check(CanvasSelectionBounds(session)==new Rectangle(16,4,12,24)&&session.Selection.IsVisible(17,9)
                &&!session.Selection.IsVisible(19,9)&&session.Doc.Dirty==dirty,
                "Scaling the selection did not preserve its center and hole or changed the document.");
            SetSelection(new(new Rectangle(0,0,8,2)));
            // Doubling the corner box about (4,1) gives (-4,-1,16,4), which clipping cuts to
            // (0,0,12,3).
            ScaleSelection(200,200);
            Check(CanvasSelectionBounds(session)==new Rectangle(0,0,12,3),
                "Scaling at the canvas edge did not clip the selection.");
            SetSelection(transformed.Clone());
            // rightX is where a 24-wide box touches the right canvas edge, and surface is the
            // whole canvas used as the alignment target.
            var rightX=session.Doc.Width-24;
            var surface=new Rectangle(0,0,session.Doc.Width,session.Doc.Height);
            // The last two arguments choose horizontal and vertical placement; the checks expect 0
            // to keep that axis, 1 the start edge, 2 the centre and 3 the far edge. Right
            // alignment keeps y=10 and the hole at x offset 4..7.
            AlignSelectionToBounds(surface,3,0);
            Check(CanvasSelectionBounds(session)==new Rectangle(rightX,10,24,12)&&session.Selection.IsVisible(rightX+2,13)
                &&!session.Selection.IsVisible(rightX+5,13),
                "Right alignment did not preserve the other axis and the selection hole.");
            // Centring uses integer halves of the free space, (Width-24)/2 and (Height-12)/2, and
            // must not change the outline size.
            AlignSelectionToBounds(surface,2,2);
            Check(CanvasSelectionBounds(session)==new Rectangle((session.Doc.Width-24)/2,(session.Doc.Height-12)/2,24,12)
                &&session.Doc.Dirty==dirty,
                "Centering changed the outline size or dirtied the page.");
            // Aligning inside (7,9,42,21) to the left and bottom gives x=7 and y=9+21-12=18; the
            // hole then sits at x 11..14, y 20..23, covering (12,21).
            AlignSelectionToBounds(new(7,9,42,21),1,3);
            Check(CanvasSelectionBounds(session)==new Rectangle(7,18,24,12)&&!session.Selection.IsVisible(12,21),
                "Alignment to a layer did not use its offset bounds.");
            var onCanvas=session.Selection;
            // A left-aligned target near int.MaxValue puts the whole selection off-canvas, so the
            // current Region must remain the same object.
            AlignSelectionToBounds(new Rectangle(int.MaxValue-50,9,42,21),1,3);
            Check(session.Selection==onCanvas,"An entirely off-canvas alignment replaced the current selection.");
            Deselect();
        }
        // The filter is limited to the selection: (30,40) lies inside (20,30,75,45) and (10,10)
        // lies outside it.
        SetSelection(new(new Rectangle(20,30,75,45)));
        // The lambda inverts the three colour channels and keeps alpha, so red becomes cyan inside
        // the selection.
        Filter((r,gr,b,a,_)=>(255-r,255-gr,255-b,a));
        {
            var selected=session.Doc.Active.Pixels.GetPixel(30,40).ToArgb();
            var outside=session.Doc.Active.Pixels.GetPixel(10,10).ToArgb();
            Check(selected==Color.Cyan.ToArgb(),"Selected pixels did not change.");
            Check(outside==Color.Red.ToArgb(),"Filter changed unselected pixels.");
            // Restore(false) steps back through the undo history and Restore(true) steps forward;
            // the checks around each call expect one command to be reversed or reapplied.
            Restore(false);
            var original=session.Doc.Active.Pixels.GetPixel(30,40).ToArgb();
            Check(original==Color.Red.ToArgb(),"Undo did not restore the layer.");
            Restore(true);
            var repeated=session.Doc.Active.Pixels.GetPixel(30,40).ToArgb();
            Check(repeated==Color.Cyan.ToArgb(),"Redo did not restore the filter.");
        }
        SetSelection(new(new Rectangle(20,30,75,45)));
        // SelectionMask is expected to hide everything outside the selection, so in the flattened
        // image (10,10) is fully transparent while (30,40) stays opaque.
        SelectionMask();
        using(var masked=session.Doc.Flatten()){Check(masked.GetPixel(10,10).A==0,"Selection mask did not hide unselected pixels.");
            Check(masked.GetPixel(30,40).A==255,"Selection mask hid selected pixels.");}
        // Cropping to (20,30,75,45) shrinks the document to 75 by 45 and shifts layers by
        // (-20,-30), so old pixel (30,40) becomes (10,10) and must still be cyan. Reselect
        // afterwards must give nothing, since the remembered selection used pre-crop coordinates.
        CropSelection();
        Reselect();
        Check(session.Selection==null,"Reselect restored stale coordinates after crop.");
        Check(session.Doc.Width==75&&session.Doc.Height==45,"Crop did not update dimensions.");
        Check(session.Doc.Active.Bounds.Location==new Point(-20,-30),"Crop did not update origin.");
        using(var cropped=session.Doc.Flatten())Check(cropped.GetPixel(10,10).ToArgb()==Color.Cyan.ToArgb(),
            "Crop moved the selected pixels.");
        // After the crop the active layer starts at (-20,-30) and reaches past the canvas, so the
        // selection must be clipped to (0,0,75,45).
        SelectLayerBounds();
        Check(CanvasSelectionBounds(session)==new Rectangle(0,0,75,45),"Layer bounds selection was not clipped to the canvas.");
        // Kept so the finally block can put the background layer back after the temporary layer
        // replaces it.
        var backgroundLayer=session.Doc.Active;
        try
        {
            // A 4 by 1 bitmap drawn into an 8 by 2 rectangle at (-1,3): each source pixel covers 2
            // by 2 canvas pixels, landing on x -1..0, 1..2, 3..4 and 5..6. Pixel 0 is opaque, 1
            // transparent, 2 half alpha and 3 opaque but masked black. The layer is locked, yet
            // the selection commands below are still expected to read it.
            using var layer=new Layer("Selection test",new(4,1),new(-1,3,8,2));
            layer.Pixels.SetPixel(0,0,Color.Red);layer.Pixels.SetPixel(2,0,Color.FromArgb(128,Color.Red));
            layer.Pixels.SetPixel(3,0,Color.Red);
            layer.Mask=new(4,1);using(var mask=Graphics.FromImage(layer.Mask))mask.Clear(Color.White);
            layer.Mask.SetPixel(3,0,Color.Black);layer.Locked=true;
            session.Doc.Layers[session.Doc.Selected]=layer;
            // With default arguments any non-zero alpha counts: pixel 0 clipped to x=0, the gap at
            // x 1..2, pixel 2 at 3..4, and pixel 3 removed by the mask, giving (0,3,5,2).
            SelectLayerPixels();
            Check(CanvasSelectionBounds(session)==new Rectangle(0,3,5,2)&&session.Selection.IsVisible(0,3)
                &&!session.Selection.IsVisible(2,3)&&session.Selection.IsVisible(4,4)&&!session.Selection.IsVisible(5,4),
                "Layer pixel selection did not respect clipping, scaled alpha, holes, or the enabled mask.");
            // The inclusive range 128..128, with false meaning artwork alpha rather than mask,
            // keeps only the half-alpha pixel at x 3..4.
            SelectLayerPixels(128,128,false);
            Check(CanvasSelectionBounds(session)==new Rectangle(3,3,2,2),
                "The layer opacity range did not select exact alpha.");
            // Zero alpha picks the transparent pixel at x 1..2 and the masked one at 5..6, giving
            // (1,3,6,2); x=7 is excluded because the layer ends there.
            SelectLayerPixels(0,0,false);
            Check(CanvasSelectionBounds(session)==new Rectangle(1,3,6,2)&&session.Selection.IsVisible(2,3)
                &&session.Selection.IsVisible(6,4)&&!session.Selection.IsVisible(4,3)&&!session.Selection.IsVisible(7,3),
                "Zero alpha did not select masked pixels and gaps within the layer bounds.");
            var unmatchedPixels=session.Selection;
            // No pixel has alpha 64, so the selection object must stay as it was.
            SelectLayerPixels(64,64,false);
            Check(session.Selection==unmatchedPixels,"An unmatched layer opacity range replaced the selection.");
            // Disabling the mask lets pixel 3 count again, extending the bounds through x=6.
            layer.MaskDisabled=true;
            SelectLayerPixels();
            Check(CanvasSelectionBounds(session)==new Rectangle(0,3,7,2),"A disabled mask restricted pixel selection.");
            // With the artwork cleared nothing matches, and the previous selection must survive.
            using(var graphics=Graphics.FromImage(layer.Pixels))graphics.Clear(Color.Transparent);
            var unchangedPixels=session.Selection;
            SelectLayerPixels();
            Check(session.Selection==unchangedPixels,"An empty pixel footprint replaced the selection.");
            // Mask selection reads only the mask: white covers x 0..4 even where the artwork is
            // empty, and the disabled flag must neither block it nor be reset.
            SelectLayerMaskPixels();
            Check(CanvasSelectionBounds(session)==new Rectangle(0,3,5,2)&&session.Selection.IsVisible(2,3)
                &&!session.Selection.IsVisible(5,3)&&layer.MaskDisabled,
                "Mask selection used the layer artwork or skipped a disabled mask.");
            // At density 128 the black mask pixel no longer counts as empty, so the whole layer
            // rectangle is selected.
            layer.MaskDensity=128;SelectLayerMaskPixels();
            Check(CanvasSelectionBounds(session)==new Rectangle(0,3,7,2)&&session.Selection.IsVisible(5,3),
                "Mask selection did not include the reduced density.");
            // With true the range applies to mask coverage; the check expects the black pixel at
            // density 128 to read exactly 127 and the white pixels not to, leaving x 5..6.
            SelectLayerPixels(127,127,true);
            Check(CanvasSelectionBounds(session)==new Rectangle(5,3,2,2),
                "The layer mask range did not select exact coverage at reduced density.");
            var unmatchedMask=session.Selection;
            // Coverage 0 no longer occurs at reduced density, so nothing matches and the selection
            // stays.
            SelectLayerPixels(0,0,true);
            Check(session.Selection==unmatchedMask,"An unmatched layer mask range replaced the selection.");
            // At full density an all-black mask has no coverage anywhere, which must leave the
            // selection untouched.
            layer.MaskDensity=255;
            using(var graphics=Graphics.FromImage(layer.Mask))graphics.Clear(Color.Black);
            var emptyMask=session.Selection;
            SelectLayerMaskPixels();
            Check(session.Selection==emptyMask,"An empty layer mask replaced the selection.");
        }
        finally{session.Doc.Layers[session.Doc.Selected]=backgroundLayer;}
        // Two layers form one group: First spans x 5..7 with opaque pixels at 5 and 6 and a
        // transparent one at 7, Second is a single half-alpha pixel at x=10, and x 8..9 is a gap
        // between them.
        using(var first=new Layer("First",new(3,1),new(5,6,3,1)))
        using(var second=new Layer("Second",new(1,1),new(10,6,1,1)))
        {
            first.Pixels.SetPixel(0,0,Color.Red);first.Pixels.SetPixel(1,0,Color.Red);
            second.Pixels.SetPixel(0,0,Color.FromArgb(128,Color.Red));
            // Both members receive the same group path, id and mask instance.
            first.GroupPath=second.GroupPath=["Selection test"];
            first.GroupIds=second.GroupIds=["1"+new string('1',31)];
            // The shared mask covers canvas x 5..6 on row 6 with samples 255 then 0, so x=6 is a
            // hole; the checks treat coverage outside its rectangle as 255, the Outside value.
            var shared=new GroupRasterMask(5,6,2,1,2,1,255,[255,0]);
            first.GroupMasks=second.GroupMasks=[shared];
            // The background at index 0 is swapped out and Second appended; the nested finally
            // blocks remove and restore them in reverse order.
            session.Doc.Layers[0]=first;session.Doc.Layers.Add(second);
            try
            {
                // Bounds (5,6,6,1) span x 5..10: x=5 and x=10 are selected, x=6 is cut by the
                // group mask and x=8 lies in the gap.
                SelectGroup(0,true,1,255);
                Check(CanvasSelectionBounds(session)==new Rectangle(5,6,6,1)
                    &&session.Selection.IsVisible(5,6)&&!session.Selection.IsVisible(6,6)
                    &&!session.Selection.IsVisible(8,6)&&session.Selection.IsVisible(10,6),
                    "Group pixel selection failed to combine members, preserve gaps, or apply the group mask.");
                // Only Second's pixel composites to exactly 128.
                SelectGroup(0,true,128,128);
                Check(CanvasSelectionBounds(session)==new Rectangle(10,6,1,1),
                    "Group opacity range did not select exact composite alpha.");
                // Zero alpha inside the group bounds gives x=6 (masked), x=7 (transparent) and x
                // 8..9 (gap), so (6,6,4,1); row 5 lies outside the group.
                SelectGroup(0,true,0,0);
                Check(CanvasSelectionBounds(session)==new Rectangle(6,6,4,1)
                    &&!session.Selection.IsVisible(5,6)&&session.Selection.IsVisible(6,6)&&session.Selection.IsVisible(9,6)
                    &&!session.Selection.IsVisible(10,6)&&!session.Selection.IsVisible(6,5),
                    "Zero group alpha did not respect the mask or the group bounds.");
                var unmatchedGroup=session.Selection;
                SelectGroup(0,true,64,64);
                Check(session.Selection==unmatchedGroup,"An unmatched group opacity range replaced the selection.");
                // The with-expression makes a copy with Disabled set, leaving shared unchanged for
                // reuse below.
                var disabledMask=shared with{Disabled=true};
                first.GroupMasks=second.GroupMasks=[disabledMask];
                // Mask selection covers the whole canvas because Outside is 255, except the stored
                // hole at (6,6), even though the mask is disabled.
                SelectGroupMaskPixels(0,1,255);
                Check(CanvasSelectionBounds(session)==new Rectangle(0,0,session.Doc.Width,session.Doc.Height)
                    &&session.Selection.IsVisible(1,1)&&!session.Selection.IsVisible(6,6)&&disabledMask.Disabled,
                    "Group mask selection did not honor outside coverage and the disabled mask's stored hole.");
                // With Outside 0 and a feather radius of 1, coverage from x=5 must spread one
                // pixel to x=4 but not to x=3.
                first.GroupMasks=second.GroupMasks=[disabledMask with{Outside=0,FeatherRadius=1}];
                SelectGroupMaskPixels(0,1,255);
                Check(session.Selection.IsVisible(4,6)&&!session.Selection.IsVisible(3,6),
                    "Group mask selection did not include feathered coverage.");
                // All-zero samples with Outside 0 give no coverage, so the current selection must
                // stay.
                first.GroupMasks=second.GroupMasks=[disabledMask with{Outside=0,Samples=new byte[2]}];
                var unchangedMaskSelection=session.Selection;
                SelectGroupMaskPixels(0,1,255);
                Check(session.Selection==unchangedMaskSelection,"An empty group mask replaced the current selection.");
                // Density 128 lifts the hole at (6,6) above zero coverage.
                first.GroupMasks=second.GroupMasks=[disabledMask with{Density=128}];
                SelectGroupMaskPixels(0,1,255);
                Check(session.Selection.IsVisible(6,6),"Reduced group mask density did not restore coverage.");
                // At this density the check expects the hole to read 127 while outside coverage
                // stays 255, so only (6,6) matches.
                SelectGroupMaskPixels(0,127,127);
                Check(CanvasSelectionBounds(session)==new Rectangle(6,6,1,1),
                    "The group mask range did not distinguish outside coverage from the stored hole.");
                var unchangedGroupMask=session.Selection;
                SelectGroupMaskPixels(0,0,0);
                Check(session.Selection==unchangedGroupMask,"An unmatched group mask range replaced the selection.");
                // Restores the enabled mask, then hides Second so only First's pixel at x=5
                // remains in the group.
                first.GroupMasks=second.GroupMasks=[shared];
                second.Visible=false;
                SelectGroup(0,true,1,255);
                Check(CanvasSelectionBounds(session)==new Rectangle(5,6,1,1),
                    "A hidden group member contributed to the selection.");
                // A half-alpha pixel at (2,4) outside the group gives the canvas-wide commands
                // content beyond it.
                using var outsider=new Layer("Outside group",new(1,1),new(2,4,1,1));
                outsider.Pixels.SetPixel(0,0,Color.FromArgb(128,Color.Blue));
                session.Doc.Layers.Add(outsider);
                try
                {
                    // Composite alpha selects (2,4) and (5,6); x=6 is masked and the hidden Second
                    // at x=10 is ignored, so the bounds are (2,4,4,3).
                    SelectCanvasPixels();
                    Check(CanvasSelectionBounds(session)==new Rectangle(2,4,4,3)&&session.Selection.IsVisible(2,4)
                        &&session.Selection.IsVisible(5,6)&&!session.Selection.IsVisible(6,6)
                        &&!session.Selection.IsVisible(10,6)&&!session.Selection.IsVisible(3,5),
                        "Canvas pixel selection ignored the composite alpha.");
                    SelectCanvasPixels(128,128);
                    Check(CanvasSelectionBounds(session)==new Rectangle(2,4,1,1),
                        "The inclusive opacity range did not isolate the partially transparent pixel.");
                    // Zero alpha selects transparent canvas pixels, including the masked (6,6),
                    // but neither coloured pixel.
                    SelectCanvasPixels(0,0);
                    Check(session.Selection.IsVisible(6,6)&&!session.Selection.IsVisible(5,6)&&!session.Selection.IsVisible(2,4),
                        "The zero-opacity range did not isolate transparent pixels.");
                    var unmatchedCanvas=session.Selection;
                    SelectCanvasPixels(64,64);
                    Check(unmatchedCanvas==session.Selection,
                        "An unmatched opacity range replaced the selection.");
                    // Hiding the last visible layers makes the composite fully transparent, so the
                    // default range matches nothing.
                    outsider.Visible=false;first.Visible=false;var hidden=session.Selection;SelectCanvasPixels();
                    Check(session.Selection==hidden,"A transparent canvas replaced the selection.");
                }
                finally{session.Doc.Layers.RemoveAt(2);}
            }
            finally{session.Doc.Layers.RemoveAt(1);session.Doc.Layers[0]=backgroundLayer;}
        }
        // Preview is on with JPEG at 50%: 75 by 45 halves to 37.5 by 22.5, and the check expects
        // "38 × 23 px" plus a byte count at the end of the details text.
        SetSelection(null);preview.Checked=true;format.SelectedItem="JPEG";exportScale.SelectedItem="50%";
        using(var previewSurface=new Bitmap(session.Surface.Width,session.Surface.Height))
        {
            // The surface is drawn into an offscreen bitmap before exportDetails is read.
            session.Surface.DrawToBitmap(previewSurface,session.Surface.ClientRectangle);
            Check(exportDetails.Text.Contains("38 × 23 px")&&exportDetails.Text.EndsWith(" bytes"),
                "Encoded preview dimensions or size missing: "+exportDetails.Text);
        }
        // Adding a layer, moving it down to index 0 with Reorder(-1) and removing it again returns
        // to a single layer.
        preview.Checked=false;AddBlank();Check(session.Doc.Layers.Count==2,"Add layer failed.");Reorder(-1);
        Check(session.Doc.Selected==0,"Layer reorder failed.");RemoveLayer();Check(session.Doc.Layers.Count==1,"Remove layer failed.");
        // Three placed vertices and FinishPolygon(false) must create an editable Polygon layer,
        // which stays the active layer for most later steps.
        session.Surface.PlacePolygonVertex(new Point(5,5));session.Surface.PlacePolygonVertex(new Point(30,5));session.Surface.PlacePolygonVertex(new Point(5,25));
        session.Surface.FinishPolygon(false);
        Check(session.Doc.Active?.Kind=="Polygon"&&session.Doc.Active.Vertices?.Length==3,"Polygon command did not add an editable layer.");
        // The middle stop at .23 with green is off-centre: reversing only the inks turns red,
        // green, blue into blue, green, red, so this stop must stay identical, whereas mirrored
        // positions would have moved it to .77.
        var startingGradient=new ShapeGradient(.5f,.5f,1,.5f,
        [
            new(0,Color.Red.ToArgb()),
            new(.23f,Color.Green.ToArgb()),
            new(1,Color.Blue.ToArgb())
        ],true);
        session.Doc.Active.Gradient=startingGradient;session.Doc.Active.Redraw();ReverseGradientColors();
        var reversedGradient=session.Doc.Active.Gradient;
        // Radial, StartX and EndX must be unchanged; only the stop inks swap ends.
        Check(reversedGradient is{Radial:true,StartX:.5f,EndX:1} reversed
            &&reversed.Stops is{Length:3} stops
            &&stops[0].Ink==Color.Blue.ToArgb()&&stops[1]==startingGradient.Stops[1]
            &&stops[2].Ink==Color.Red.ToArgb(),
            "Reversing gradient colors changed the gradient geometry or stop positions.");
        // Undo must bring back the original stop list.
        Restore(false);
        Check(session.Doc.Active?.Gradient?.Stops.SequenceEqual(startingGradient.Stops)==true,
            "Undo lost the original gradient.");
        // The polygon gets a layer mask with one white pixel, a one-level group with a fresh id
        // and mask, and a lock, so the duplicate can be checked on each kind of data.
        var primary=session.Doc.Active;
        primary.Mask=new Bitmap(primary.Pixels.Width,primary.Pixels.Height);
        primary.Mask.SetPixel(0,0,Color.White);
        primary.GroupPath=["Artwork"];
        primary.GroupIds=[Guid.NewGuid().ToString("N")];
        primary.GroupMasks=[new(0,0,1,1,1,1,255,[200],false)];primary.Locked=true;
        // The duplicate lands above the source at index 2, stays locked, and must own separate
        // vertices, stop array, pixels and mask while sharing the same group mask instance.
        DuplicateLayer();
        var copy=session.Doc.Active;
        Check(session.Doc.Layers.Count==3&&session.Doc.Selected==2&&copy.Name==primary.Name+" copy"&&copy.Locked
            &&copy.Bounds==primary.Bounds&&copy.Vertices!.SequenceEqual(primary.Vertices!)
            &&copy.Vertices!=primary.Vertices&&copy.Gradient!.Stops!=primary.Gradient!.Stops
            &&ReferenceEquals(copy.GroupMasks![0],primary.GroupMasks[0])&&copy.Pixels!=primary.Pixels
            &&copy.Mask!=null&&copy.Mask!=primary.Mask,
            "The duplicate did not keep editable geometry, separate pixel data, and the shared group mask.");
        // Blackening the copy's mask pixel shows the two masks are separate bitmaps.
        copy.Mask!.SetPixel(0,0,Color.Black);
        Check(primary.Mask!.GetPixel(0,0).ToArgb()==Color.White.ToArgb(),
            "Changing the copy altered the source mask.");
        // Undo removes the copy; redo must return it with the black pixel still set and its group
        // mask still shared with the source.
        Restore(false);
        Check(session.Doc.Layers.Count==2&&session.Doc.Selected==1,"Undo did not remove the duplicate.");
        Restore(true);
        Check(session.Doc.Layers.Count==3&&session.Doc.Active.Mask!.GetPixel(0,0).ToArgb()==Color.Black.ToArgb()
            &&session.Doc.Layers[1].Mask!.GetPixel(0,0).ToArgb()==Color.White.ToArgb()
            &&ReferenceEquals(session.Doc.Active.GroupMasks![0],session.Doc.Layers[1].GroupMasks![0]),
            "Redo did not restore the duplicate and its group membership.");
        // The composite before grouping is compared after grouping, renaming and reopening; the
        // using keeps it until the method ends.
        using var groupedPixels=session.Doc.Flatten();
        var groupId=session.Doc.Active.GroupIds![0];
        var groupMask=session.Doc.Active.GroupMasks![0];
        // Grouping the active layer with the one below appends a nested level: both get path
        // [Artwork, Nested pair] and ids [groupId, parentId], the existing mask stays at index 0
        // and the new level starts without a mask.
        GroupWithLayerBelow("Nested pair");
        var parentId=session.Doc.Active.GroupIds![1];
        Check(session.Doc.Selected==2&&session.Doc.Active.GroupPath is {Length:2} path&&path[0]=="Artwork"
            &&path[1]=="Nested pair"&&session.Doc.Layers[1].GroupIds!.SequenceEqual([groupId,parentId])
            &&ReferenceEquals(session.Doc.Active.GroupMasks![0],groupMask)&&session.Doc.Active.GroupMasks[1]==null,
            "Grouping adjacent layers changed the parent mask, layer order, or active layer.");
        // Raster.Read of both images must give equal sequences, so grouping alone changes no
        // pixel.
        using(var regrouped=session.Doc.Flatten())Check(Raster.Read(groupedPixels).SequenceEqual(Raster.Read(regrouped)),
            "Grouping changed the composite.");
        // Pack(true) serialises the document and Picture.Unpack reads it back from the stream,
        // showing the nested group and its parent mask survive a save.
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        {
            Check(reopened.Active.GroupIds!.SequenceEqual([groupId,parentId])
                &&reopened.Layers[1].GroupIds!.SequenceEqual([groupId,parentId])
                &&reopened.Active.GroupMasks?[0]!=null,"The adjacent group or its parent mask did not persist.");
        }
        // Renaming changes only the outer path name; ids and the shared mask must stay, so group
        // identity does not follow the name.
        RenameGroup(1,"Renamed artwork");
        Check(session.Doc.Active.GroupPath is {Length:2} renamed&&renamed[0]=="Renamed artwork"
            &&renamed[1]=="Nested pair"
            &&session.Doc.Layers[1].GroupPath is {Length:2} layerPath
            &&layerPath.SequenceEqual(["Renamed artwork","Nested pair"])
            &&session.Doc.Active.GroupIds!.SequenceEqual([groupId,parentId])
            &&ReferenceEquals(session.Doc.Active.GroupMasks![0],groupMask),
            "Renaming the parent changed group identity or the shared mask.");
        // Reopening must keep the renamed path and the same composite pixels.
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        using(var composite=reopened.Flatten())
        Check(reopened.Active.GroupPath is {Length:2} persisted
            &&persisted[0]=="Renamed artwork"&&persisted[1]=="Nested pair"
            &&Raster.Read(composite).SequenceEqual(Raster.Read(groupedPixels)),
            "The renamed group did not reopen intact.");
        // Undo and redo must swap between the old and new names.
        Restore(false);
        Check(session.Doc.Active.GroupPath![0]=="Artwork","Undo did not restore the group name.");
        Restore(true);
        Check(session.Doc.Active.GroupPath![0]=="Renamed artwork","Redo did not restore the new group name.");
        // The nested level gets its own mask before duplication so the copy's nested mask can be
        // compared with it.
        var movedMask=new GroupRasterMask(1,1,1,1,1,1,0,[255]);
        SetGroupMask(session,session.Doc.Active,1,movedMask);
        // Duplicating the nested group adds two layers above. The copies get a new nested id and
        // path name, keep the outer id, share the outer mask with the originals, and share between
        // themselves a nested mask whose sample array is separate from movedMask.
        DuplicateGroup(1);
        var duplicateTop=session.Doc.Active;
        var duplicateBottom=session.Doc.Layers[3];
        var duplicateMask=duplicateTop.GroupMasks![1];
        var duplicateParent=duplicateTop.GroupIds![1];
        Check(session.Doc.Layers.Count==5&&session.Doc.Selected==4
            &&duplicateTop.GroupPath is {Length:2} dup
            &&dup.SequenceEqual(["Renamed artwork","Nested pair copy"])
            &&duplicateTop.GroupIds[0]==groupId&&duplicateParent!=parentId&&duplicateTop.Name==session.Doc.Layers[2].Name
            &&duplicateBottom.Name==session.Doc.Layers[1].Name&&ReferenceEquals(duplicateTop.GroupMasks[0],session.Doc.Layers[2].GroupMasks![0])
            &&ReferenceEquals(duplicateMask,duplicateBottom.GroupMasks![1])
            &&duplicateMask!.Samples!=movedMask.Samples,
            "Duplicating the group lost layer order, shared masks, or independent copied identities.");
        // Writing 64 into the copy's samples must leave the source at 255.
        duplicateMask.Samples![0]=64;
        Check(movedMask.Samples![0]==255,"Editing the copied group mask changed the source.");
        Restore(false);
        Check(session.Doc.Layers.Count==3,"Undo did not remove the copied group.");
        Restore(true);
        // After undo, redo and reopening, the copy keeps 64 and the original 255, and the two
        // copied layers still share one mask object.
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.GroupIds![1]==duplicateParent
            &&reopened.Active.GroupMasks![1]!.Samples![0]==64
            &&reopened.Layers[2].GroupMasks![1]!.Samples![0]==255
            &&ReferenceEquals(reopened.Active.GroupMasks![1],reopened.Layers[3].GroupMasks![1]),
            "The copied group or its independent shared mask did not reopen.");
        // Moving the copied group down by one must jump over both layers of the sibling group,
        // giving ids [copy, copy, original, original] from index 1 and an active index of 2.
        MoveGroup(1,-1);
        Check(session.Doc.Selected==2&&session.Doc.Active.GroupIds![1]==duplicateParent
            &&session.Doc.Layers.Skip(1).Select(layer=>layer.GroupIds![1]).SequenceEqual(
                [duplicateParent,duplicateParent,parentId,parentId]),
            "Moving a group down did not cross the entire sibling group in order.");
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Selected==2&&reopened.Active.GroupMasks![1]!.Samples![0]==64
            &&ReferenceEquals(reopened.Active.GroupMasks![1],reopened.Layers[1].GroupMasks![1]),
            "Reopening lost the moved group, selection, or shared mask.");
        Restore(false);
        Check(session.Doc.Selected==4,"Undo did not restore group order.");
        Restore(true);
        Check(session.Doc.Selected==2,"Redo did not restore the moved group.");
        // Moving it up returns the copy above its sibling with the active layer back at 4.
        MoveGroup(1,1);
        Check(session.Doc.Selected==4&&session.Doc.Active.GroupIds![1]==duplicateParent,"Moving a group up did not cross its sibling.");
        // Selecting the group's bounds is compared with GroupExtents of the two copies, clipped to
        // the canvas.
        SelectGroup(1,false,1,255);
        var duplicateMembers=session.Doc.Layers.Skip(3).ToArray();
        var (left,top,right,bottom)=GroupExtents(duplicateMembers);
        Check(CanvasSelectionBounds(session)==Rectangle.FromLTRB((int)Math.Max(0,left),(int)Math.Max(0,top),
            (int)Math.Min(session.Doc.Width,right),(int)Math.Min(session.Doc.Height,bottom)),
            "Group bounds selection did not include the full nested group.");
        SetSelection(null);
        // Bounds of all layers are recorded; the expected result offsets only the copied group's
        // two entries.
        var membersBeforeMove=session.Doc.Layers.Select(layer=>layer.Bounds).ToArray();
        var maskBeforeMove=session.Doc.Active.GroupMasks![1]!;
        var otherMaskBeforeMove=session.Doc.Active.GroupMasks![0]!;
        // Both copies are still locked from the duplication, so this move must change no bounds.
        MoveGroupOnCanvas(1,7,-3);
        Check(session.Doc.Layers.Select(layer=>layer.Bounds).SequenceEqual(membersBeforeMove),
            "Moving a locked group changed its bounds.");
        // Once unlocked, the move by (7,-3) must shift both copies and their shared nested mask
        // while the outer mask object and the original group's nested mask X stay put.
        session.Doc.Active.Locked=false;session.Doc.Layers[3].Locked=false;
        MoveGroupOnCanvas(1,7,-3);
        var movedGroupMask=session.Doc.Active.GroupMasks![1]!;
        // Rectangle is a struct, so ToArray copies the values and Offset on an array element
        // changes that copy in place without touching membersBeforeMove.
        var expectedMembers=membersBeforeMove.ToArray();expectedMembers[3].Offset(7,-3);expectedMembers[4].Offset(7,-3);
        Check(session.Doc.Layers.Select(layer=>layer.Bounds).SequenceEqual(expectedMembers)
            &&session.Doc.Selected==4&&movedGroupMask.X==maskBeforeMove.X+7&&movedGroupMask.Y==maskBeforeMove.Y-3
            &&ReferenceEquals(movedGroupMask,session.Doc.Layers[3].GroupMasks![1])
            &&ReferenceEquals(otherMaskBeforeMove,session.Doc.Active.GroupMasks![0])
            &&session.Doc.Layers[2].GroupMasks![1]!.X==maskBeforeMove.X,
            "Moving the group on canvas changed layer order, other masks, or the shared mask offset.");
        // The new bounds and mask offset must persist, with the mask still shared after reopening.
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.Bounds==expectedMembers[4]&&reopened.Active.GroupMasks![1] is {} reopenedMask
            &&reopenedMask.X==movedGroupMask.X&&reopenedMask.Y==movedGroupMask.Y
            &&ReferenceEquals(reopenedMask,reopened.Layers[3].GroupMasks![1]),
            "The group canvas offset did not persist.");
        // Undo must return the active copy and the nested mask's X to their values before the
        // move.
        Restore(false);
        Check(session.Doc.Active.Bounds==membersBeforeMove[4]&&session.Doc.Active.GroupMasks![1]!.X==maskBeforeMove.X,
            "Undo did not restore the group canvas position.");
        Restore(true);
        Check(session.Doc.Active.Bounds==expectedMembers[4],"Redo did not restore the group canvas offset.");
        // Member references are taken before the call and read again after it, so the check
        // expects these same layer objects to be moved.
        var alignmentMembers=session.Doc.Layers.Skip(3).ToArray();
        var expectedBounds=alignmentMembers.Select(member=>member.Bounds).ToArray();
        var alignedMask=session.Doc.Active.GroupMasks![1]!;
        // xDelta brings the rightmost edge to the canvas width and yDelta centres the group's
        // height, rounding down. For a group spanning y 10..20 on the 45-pixel canvas,
        // floor((45-10)/2) is 17, so yDelta is 7.
        var xDelta=session.Doc.Width-expectedBounds.Max(bounds=>bounds.Right);
        var minimumY=expectedBounds.Min(bounds=>bounds.Top);
        var maximumY=expectedBounds.Max(bounds=>bounds.Bottom);
        var yDelta=(int)Math.Floor((session.Doc.Height-(maximumY-minimumY))/2.0)-minimumY;
        // Aligning right and centred to the canvas must move both copies and the shared nested
        // mask by the same deltas and leave layer 2 of the other group where it was.
        AlignGroup(1,3,2,false);
        var alignedMaskAfter=session.Doc.Active.GroupMasks![1]!;
        Check(alignmentMembers.Max(member=>member.Bounds.Right)==session.Doc.Width
            &&alignmentMembers.Min(member=>member.Bounds.Top)==minimumY+yDelta
            &&session.Doc.Layers[2].Bounds==membersBeforeMove[2]
            &&alignedMaskAfter.X==alignedMask.X+xDelta&&alignedMaskAfter.Y==alignedMask.Y+yDelta
            &&ReferenceEquals(alignedMaskAfter,alignmentMembers[0].GroupMasks![1]),
            "Group alignment changed the sibling or failed to align both layers and the shared mask.");
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.Bounds.Right==session.Doc.Width&&reopened.Active.GroupMasks![1]!.Y==alignedMaskAfter.Y,
            "Group alignment did not persist.");
        Restore(false);
        Check(session.Doc.Active.Bounds==expectedMembers[4],"Undo did not restore the position before alignment.");
        Restore(true);
        Check(session.Doc.Active.Bounds.Right==session.Doc.Width,"Redo did not restore group alignment.");
        var groupLeft=session.Doc.Layers.Skip(3).Min(member=>member.Bounds.Left);
        var groupY=session.Doc.Active.Bounds.Y;
        // Left alignment to the selection (7,9,41,15) with vertical 0 must set the group's left
        // edge to 7, keep y and the selection, and shift the mask by 7 minus the old left edge.
        SetSelection(new(new Rectangle(7,9,41,15)));
        AlignGroup(1,1,0,true);
        Check(session.Doc.Layers.Skip(3).Min(member=>member.Bounds.Left)==7&&session.Doc.Active.Bounds.Y==groupY
            &&session.Selection!=null&&session.Doc.Active.GroupMasks![1]!.X==alignedMaskAfter.X+7-groupLeft,
            "Alignment to selection did not preserve vertical position, the selection, or mask registration.");
        // Undo returns to the canvas alignment and redo to the selection alignment.
        Restore(false);
        Check(session.Doc.Active.Bounds.Right==session.Doc.Width,"Undo did not restore canvas alignment.");
        Restore(true);
        Check(session.Doc.Layers.Skip(3).Min(member=>member.Bounds.Left)==7,"Redo did not restore selection alignment.");
        // Layer alignment moves only the active layer, so its sibling keeps its bounds and both
        // its layer mask and group mask stay the same objects.
        var activeBeforeAlignment=session.Doc.Active.Bounds;
        var otherBeforeAlignment=session.Doc.Layers[3].Bounds;
        var maskBeforeLayerAlignment=session.Doc.Active.Mask;
        var groupMaskBeforeLayerAlignment=session.Doc.Active.GroupMasks![1]!;
        AlignLayer(3,3,false);
        var alignedActive=session.Doc.Active.Bounds;
        Check(alignedActive.Right==session.Doc.Width&&alignedActive.Bottom==session.Doc.Height
            &&session.Doc.Layers[3].Bounds==otherBeforeAlignment&&ReferenceEquals(session.Doc.Active.Mask,maskBeforeLayerAlignment)
            &&ReferenceEquals(session.Doc.Active.GroupMasks![1],groupMaskBeforeLayerAlignment),
            "Aligning a layer moved its sibling or changed the masks.");
        // Centred vertically inside the 16-pixel selection starting at y=4 with a floored half: a
        // 5-pixel-high layer would get top 4+5=9.
        SetSelection(new(new Rectangle(3,4,20,16)));AlignLayer(1,2,true);
        var selectionAligned=session.Doc.Active.Bounds;
        Check(selectionAligned.Left==3&&selectionAligned.Top==4+(int)Math.Floor((16-selectionAligned.Height)/2.0)
            &&session.Selection!=null&&session.Doc.Layers[3].Bounds==otherBeforeAlignment,
            "Layer alignment did not use the selected rectangle.");
        // Saving keeps the aligned bounds, the layer mask and the nested group mask's X from
        // before the layer alignment.
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.Bounds==selectionAligned&&reopened.Active.Mask!=null
            &&reopened.Active.GroupMasks![1]!.X==groupMaskBeforeLayerAlignment.X,
            "Layer alignment or its masks did not persist.");
        Restore(false);Check(session.Doc.Active.Bounds==alignedActive,"Undo did not restore the canvas-aligned layer.");
        Restore(true);Check(session.Doc.Active.Bounds==selectionAligned,"Redo did not restore the selection-aligned layer.");
        // The sibling copy becomes a locked reference; the lock must not stop it from serving as a
        // reference, and it must not move.
        var reference=session.Doc.Layers[3];
        var referenceExtent=reference.Bounds;
        var groupMaskBeforeReference=session.Doc.Active.GroupMasks![1];
        reference.Locked=true;
        // Horizontal 3 matches right edges and vertical 0 keeps y from the previous step.
        AlignLayerToLayer(reference,3,0);
        var referenceAligned=session.Doc.Active.Bounds;
        Check(referenceAligned.Right==referenceExtent.Right&&referenceAligned.Y==selectionAligned.Y
            &&reference.Bounds==referenceExtent&&reference.Locked
            &&ReferenceEquals(session.Doc.Active.GroupMasks![1],groupMaskBeforeReference),
            "Layer reference alignment changed the reference or a group mask.");
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.Bounds==referenceAligned&&reopened.Layers[3].Bounds==referenceExtent
            &&reopened.Layers[3].Locked,"Layer reference alignment did not persist.");
        Restore(false);Check(session.Doc.Active.Bounds==selectionAligned,"Undo did not restore the position before layer reference alignment.");
        Restore(true);Check(session.Doc.Active.Bounds==referenceAligned,"Redo did not restore alignment to the reference layer.");
        // The sibling is unlocked again, and index 1, a layer of the other group, becomes the
        // locked reference for group alignment.
        session.Doc.Layers[3].Locked=false;
        var groupReference=session.Doc.Layers[1];
        groupReference.Locked=true;
        var groupReferenceBounds=groupReference.Bounds;
        var beforeGroupAlignment=session.Doc.Layers.Skip(3).Select(layer=>layer.Bounds).ToArray();
        var maskBeforeGroupAlignment=session.Doc.Active.GroupMasks![1];
        var parentMaskBeforeGroupAlignment=session.Doc.Active.GroupMasks![0];
        // This reference belongs to the group being moved, so the call must be refused and every
        // copy keep its bounds.
        AlignGroupToLayer(1,session.Doc.Layers[3],1,2);
        Check(session.Doc.Layers.Skip(3).Select(layer=>layer.Bounds).SequenceEqual(beforeGroupAlignment),
            "Align group to layer accepted a member of the moving group as a reference.");
        // Distance from the group's lowest edge to the reference's bottom; if it were 0 the next
        // check could not tell whether anything moved.
        var groupReferenceDy=groupReferenceBounds.Bottom-beforeGroupAlignment.Max(bounds=>bounds.Bottom);
        Check(groupReferenceDy!=0,"The group reference alignment fixture must require a move.");
        // Bottom alignment to the reference moves each copy and the nested mask by that distance,
        // leaving x, the reference, its lock and the active index unchanged.
        AlignGroupToLayer(1,groupReference,0,3);
        var groupReferenceMembers=session.Doc.Layers.Skip(3).Select(layer=>layer.Bounds).ToArray();
        var alignedMaskToGroupReference=session.Doc.Active.GroupMasks![1]!;
        Check(groupReferenceMembers.SequenceEqual(
                beforeGroupAlignment.Select(bounds=>OffsetLayerBounds(bounds,0,groupReferenceDy)))
            &&groupReference.Bounds==groupReferenceBounds&&groupReference.Locked&&session.Doc.Selected==4
            &&alignedMaskToGroupReference.Y==maskBeforeGroupAlignment.Y+groupReferenceDy
            &&ReferenceEquals(alignedMaskToGroupReference,session.Doc.Layers[3].GroupMasks![1])
            &&ReferenceEquals(parentMaskBeforeGroupAlignment,session.Doc.Active.GroupMasks![0]),
            "Group reference alignment changed the reference, selection, or mask registration.");
        // The aligned group and the untouched reference must reopen, with the nested mask still
        // shared.
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.Bounds==groupReferenceMembers[1]
            &&reopened.Layers[1].Bounds==groupReferenceBounds
            &&ReferenceEquals(reopened.Active.GroupMasks![1],reopened.Layers[3].GroupMasks![1]),
            "Group reference alignment did not persist.");
        Restore(false);Check(session.Doc.Active.Bounds==beforeGroupAlignment[1],
            "Undo did not restore the group before reference alignment.");
        Restore(true);Check(session.Doc.Active.Bounds==groupReferenceMembers[1],
            "Redo did not restore group reference alignment.");
        // The original group's second layer is moved 13 left and 3 up of the first, so the
        // reference group's extent is wider than either layer alone.
        var pair=session.Doc.Layers.Skip(1).Take(2).ToArray();
        var siblingBounds=pair[1].Bounds;
        pair[1].Bounds=OffsetLayerBounds(pair[0].Bounds,-13,-3);
        var beforeOverlap=pair.Select(member=>member.Bounds).ToArray();
        var beforeOverlapActive=session.Doc.Active.Bounds;
        // The shared outer group contains the moving group and must be excluded, leaving only the
        // sibling nested group at depth 2 with its first layer at index 1.
        var references=GroupAlignmentReferences(session,session.Doc.Layers.Skip(3).ToArray());
        Check(references!=null&&references.Length==1&&ReferenceEquals(references[0].Layer,pair[0])
            &&references[0].Index==1&&references[0].Depth==2,
            "Group reference choices included an overlapping group or omitted the sibling.");
        // Depth 1 names the outer group that contains the moving group, so nothing may move; depth
        // 2 aligns the left edge with the leftmost edge of both reference layers.
        AlignGroupToGroup(1,pair[0],1,1,0);
        Check(session.Doc.Active.Bounds==beforeOverlapActive,"Group alignment accepted an overlapping parent group.");
        AlignGroupToGroup(1,pair[0],2,1,0);
        Check(session.Doc.Layers.Skip(3).Min(member=>member.Bounds.Left)==beforeOverlap.Min(bounds=>bounds.Left)
            &&session.Doc.Active.Bounds.Y==beforeOverlapActive.Y
            &&pair.Select(member=>member.Bounds).SequenceEqual(beforeOverlap),
            "Alignment did not use all members of the reference group or moved the reference.");
        Restore(false);Check(session.Doc.Active.Bounds==beforeOverlapActive,"Undo lost the original group position.");
        Restore(true);Check(session.Doc.Layers.Skip(3).Min(member=>member.Bounds.Left)==beforeOverlap.Min(bounds=>bounds.Left),
            "Redo lost alignment to the reference group.");
        // After undoing the group-to-group alignment, the directly assigned sibling bounds are put
        // back by hand. The next four undos are expected to pass the four alignments that
        // succeeded since activeBeforeAlignment was taken, so refused calls must add no step.
        Restore(false);session.Doc.Layers[2].Bounds=siblingBounds;
        Restore(false);Restore(false);Restore(false);Restore(false);
        Check(session.Doc.Active.Bounds==activeBeforeAlignment,"Undo did not restore the original layer position.");
        // Six more undos are expected to return to before the nested group was duplicated, leaving
        // three layers.
        Restore(false);Restore(false);Restore(false);Restore(false);Restore(false);Restore(false);
        // Duplicating the outer group copies its whole subtree: the copy gets new outer and nested
        // ids and its own outer mask instead of sharing the original's.
        DuplicateGroup(0);
        Check(session.Doc.Active is {GroupPath:["Renamed artwork copy","Nested pair"],
            GroupIds:[var topId,var copiedParentId]}&&topId!=groupId&&copiedParentId!=parentId
            &&session.Doc.Layers[3].GroupIds!.SequenceEqual([topId,copiedParentId])
            &&!ReferenceEquals(session.Doc.Active.GroupMasks![0],session.Doc.Layers[2].GroupMasks![0]),
            "Duplicating a parent did not copy its subtree identities and own mask.");
        // Undoes that duplication; the nested mask captured here is the one set from movedMask.
        Restore(false);var movedChildMask=session.Doc.Active.GroupMasks![1]!;
         var layersBeforeUngroup=session.Doc.Layers.ToArray();
        // GroupMaskIndex points at the nested level, so removing the outer level must shift it to
        // 0.
        session.GroupMaskIndex=1;
        // Ungrouping the outer level drops the first path, id and mask entry from both layers
        // while layer order and the active index stay.
        Ungroup(0);
        Check(session.Doc.Layers.SequenceEqual(layersBeforeUngroup)&&session.Doc.Selected==2
            &&session.Doc.Active.GroupPath is {Length:1} childPath&&childPath[0]=="Nested pair"
            &&session.Doc.Active.GroupIds is {Length:1} childIds&&childIds[0]==parentId
            &&session.GroupMaskIndex==0&&ReferenceEquals(session.Doc.Active.GroupMasks?[0],movedChildMask)
            &&ReferenceEquals(session.Doc.Layers[1].GroupMasks?[0],movedChildMask),
            "Ungrouping changed layer order or lost the nested group mask.");
        // The remaining mask is the one with Outside 0, still shared by both layers after
        // reopening.
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.GroupIds is {Length:1} reopenedIds&&reopenedIds[0]==parentId
            &&reopened.Active.GroupMasks is {Length:1} removedMask&&removedMask[0]?.Outside==0
            &&ReferenceEquals(reopened.Active.GroupMasks[0],reopened.Layers[1].GroupMasks?[0]),
            "The ungrouped project did not retain the shared child mask.");
        // Undo brings back both levels and redo ungroups again. Four undos then go back past the
        // grouping, and redo must recreate the nested group with the same parentId rather than a
        // new one.
        Restore(false);
        Check(session.Doc.Active.GroupIds!.SequenceEqual([groupId,parentId])
            &&session.Doc.Active.GroupMasks is {Length:2},"Undo did not restore the parent group or mask.");
        Restore(true);Check(session.Doc.Active.GroupIds is {Length:1},"Redo did not ungroup the parent.");
        Restore(false);Restore(false);Restore(false);Restore(false);
        Check(session.Doc.Active.GroupIds is {Length:1},"Undo did not remove the new group.");
        Restore(true);var recreatedParentId=session.Doc.Active.GroupIds is {Length:2} restored?restored[1]:null;
        Check(recreatedParentId==parentId,"Redo did not recreate the same group.");
        // This undo leaves the single Artwork group whose mask has Outside 255 and sample 200.
        Restore(false);
        var originalGroupMask=session.Doc.Active.GroupMasks![0]!;
        // The copy carries a disabled flag, half density and feather 1 to show that inversion
        // keeps these settings.
        var edited=originalGroupMask with{Disabled=true,Density=128,FeatherRadius=1};
        SetGroupMask(session,session.Doc.Active,0,edited);
        // Inversion flips coverage: Outside 255 becomes 0 and sample 200 becomes 255-200=55, while
        // edited keeps 200, so the inverted mask must use a new sample array.
        InvertGroupMask(0);
        var inverted=session.Doc.Active.GroupMasks![0]!;
        Check(inverted is{Outside:0,Disabled:true,Density:128,FeatherRadius:1}
            &&inverted.Samples is[55]&&edited.Samples![0]==200
            &&ReferenceEquals(inverted,session.Doc.Layers[1].GroupMasks![0]),
            "Inverting the group mask did not preserve its settings or update both members.");
        // Undo restores the original mask; the following redo, save and reopen must keep the
        // inverted mask shared by both members.
        Restore(false);
        Check(session.Doc.Active.GroupMasks![0] is {Outside:255,Samples:[200]},
            "Undo did not restore the group mask.");
        Restore(true);
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.GroupMasks![0] is {Outside:0,Disabled:true,Density:128,FeatherRadius:1,
            Samples:[55]} persisted&&ReferenceEquals(persisted,reopened.Layers[1].GroupMasks![0]),
            "The inverted group mask did not reopen as a shared mask.");
        Restore(false);Restore(false);
        var allMask=session.Doc.Active.GroupMasks![0];
        // A nested Details level with a new id and an empty mask slot is assigned directly to both
        // group members.
        var bothSiblingsId=Guid.NewGuid().ToString("N");
        foreach(var sibling in session.Doc.Layers.Skip(1))
        {
            sibling.GroupPath=["Artwork","Details"];
            sibling.GroupIds=[sibling.GroupIds![0],bothSiblingsId];
            sibling.GroupMasks=[allMask,null];
        }
        // An L-shaped region: a 6 by 2 bar at (7,11) over a 2 by 4 bar at (7,13). Its bounding box
        // is (7,11,6,6); (7,15) lies in the lower bar and (12,15) in the empty corner.
        var maskRegion=new Region(new Rectangle(7,11,6,2));
        maskRegion.Union(new Rectangle(7,13,2,4));SetSelection(maskRegion);
        // The selection becomes the nested level's mask, with zero coverage outside its box and
        // full density, shared by both members.
        GroupMaskFromSelection(1);
        Check(session.Doc.Active.GroupMasks![1] is {X:7,Y:11,Width:6,Height:6,Outside:0,Density:255} created
            &&created.Coverage(7,15)==255&&created.Coverage(12,15)==0
            &&ReferenceEquals(allMask,session.Doc.Active.GroupMasks![0])
            &&ReferenceEquals(created,session.Doc.Layers[1].GroupMasks![1]),
            "The selected region did not become a shared nested mask.");
        Restore(false);
        Check(session.Doc.Active.GroupMasks?[1]==null,"Undo left the new group mask attached.");
        Restore(true);
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        {
            var persisted=reopened.Active.GroupMasks![1]!;
            Check(ReferenceEquals(persisted,reopened.Layers[1].GroupMasks![1])
                &&persisted.Coverage(7,15)==255&&persisted.Coverage(12,15)==0,
                "The selection-based group mask did not reopen with its shared coverage.");
        }
        // With the nested mask chosen for editing, removing it must set GroupMaskIndex to -1 and
        // clear the slot on both members without touching the outer mask or the ids.
        session.GroupMaskIndex=1;
        var removalAllMask=session.Doc.Active.GroupMasks![0];
        var unchangedGroupIds=session.Doc.Active.GroupIds!.ToArray();
        RemoveGroupMask(1);
        Check(session.GroupMaskIndex==-1&&session.Doc.Active.GroupMasks?[1]==null&&session.Doc.Layers[1].GroupMasks?[1]==null
            &&ReferenceEquals(session.Doc.Active.GroupMasks?[0],removalAllMask)
            &&session.Doc.Active.GroupIds!.SequenceEqual(unchangedGroupIds),
            "Removing the nested mask altered its parent, group identity, or mask editing state.");
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active.GroupMasks?[1]==null
            &&ReferenceEquals(reopened.Active.GroupMasks?[0],reopened.Layers[1].GroupMasks?[0]),
            "The removed group mask returned after reopening or the parent mask stopped being shared.");
        // Undo and redo must toggle the removed mask back and forth.
        Restore(false);Check(session.Doc.Active.GroupMasks?[1]?.Coverage(7,15)==255,"Undo did not restore the removed group mask.");
        Restore(true);Check(session.Doc.Active.GroupMasks?[1]==null,"Redo did not remove the group mask.");
        Restore(false);Restore(false);
        // The polygon is still locked from before its duplication, so rasterizing must leave its
        // kind alone.
        RasterizeLayer();Check(session.Doc.Active.Kind=="Polygon","Rasterize changed a locked layer.");
        var rasterized=session.Doc.Active;
        rasterized.Locked=false;
        // Pixel and mask bitmaps are captured to confirm that rasterizing keeps the same objects.
        var originalPixels=rasterized.Pixels;
        var originalMask=rasterized.Mask;
        using(var beforeRasterize=session.Doc.Flatten())
        {
            // Rasterizing turns the layer into a Bitmap and drops gradient and vertices while
            // pixels, mask and the shared group mask stay.
            RasterizeLayer();
            var layer=session.Doc.Active;
            Check(layer is{Kind:"Bitmap",Gradient:null,Vertices:null}&&ReferenceEquals(layer.Pixels,originalPixels)
                &&ReferenceEquals(layer.Mask,originalMask)&&ReferenceEquals(layer.GroupMasks![0],session.Doc.Layers[1].GroupMasks![0]),
                "Rasterize discarded the rendered pixels, editable mask, or group membership.");
            using var saved=new MemoryStream(session.Doc.Pack(true));
            using var reopened=Picture.Unpack(saved);
            using var afterRasterize=reopened.Flatten();
            // The composite after saving and reopening must match the one taken before
            // rasterizing.
            Check(reopened.Active?.Kind=="Bitmap"&&Raster.Read(afterRasterize).SequenceEqual(
                Raster.Read(beforeRasterize)),
                "Reopening a rasterized layer changed its composited appearance.");
            // Undo must bring back the Polygon kind with its gradient; redo rasterizes again.
            Restore(false);
            Check(session.Doc.Active is{Kind:"Polygon",Gradient:not null},"Undo lost editable geometry.");
            Restore(true);Check(session.Doc.Active?.Kind=="Bitmap","Redo did not restore the rasterized layer.");
        }
        // Undoes the rasterization; maskEdit is the polygon layer object present after that undo.
        Restore(false);
        var maskEdit=session.Doc.Active;
        // The mask gets a black left half and a white right half, then a half-transparent mid-grey
        // sample at (1,0) so inversion of partial coverage can be checked.
        using(var graphics=Graphics.FromImage(maskEdit.Mask!))
        {
            graphics.Clear(Color.White);
            graphics.FillRectangle(Brushes.Black,0,0,maskEdit.Mask.Width/2,maskEdit.Mask.Height);
        }
        maskEdit.Mask.SetPixel(1,0,Color.FromArgb(128,128,128,128));
        // Density, feather, opacity, brightness and the disabled flag are set so the checks can
        // see inversion and baking carry them over.
        maskEdit.MaskDensity=128;maskEdit.FeatherRadius=2;
        maskEdit.Opacity=.75f;maskEdit.Brightness=12;
        maskEdit.MaskDisabled=true;
        // Inversion swaps black and white; the check expects the partial sample at (1,0) to become
        // opaque grey 191 and the layer to stay a polygon with its settings.
        InvertLayerMask();
        Check(maskEdit is{Mask:not null,MaskDisabled:true,MaskDensity:128,FeatherRadius:2,Kind:"Polygon"}
            &&maskEdit.Mask.GetPixel(0,0).ToArgb()==Color.White.ToArgb()
            &&maskEdit.Mask.GetPixel(1,0).ToArgb()==Color.FromArgb(191,191,191).ToArgb()
            &&maskEdit.Mask.GetPixel(maskEdit.Mask.Width-1,0).ToArgb()==Color.Black.ToArgb(),
            "Inverting the layer mask lost sample coverage or mask settings.");
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        Check(reopened.Active is{MaskDisabled:true,Mask:not null}persisted
            &&persisted.Mask.GetPixel(1,0).ToArgb()==Color.FromArgb(191,191,191).ToArgb(),
            "The inverted mask did not persist.");
        // Undo must restore alpha 128 at (1,0) and redo must bring the inverted blue channel of
        // 191 back.
        Restore(false);
        Check(session.Doc.Active.Mask!.GetPixel(1,0).A==128,"Undo did not restore partial mask coverage.");
        Restore(true);
        Check(session.Doc.Active.Mask!.GetPixel(1,0).B==191,"Redo did not restore the inverted mask.");
        Restore(false);
        // The active layer is read again after undo before baking.
        maskEdit=session.Doc.Active;
        // Applying a disabled mask must leave the mask and the polygon kind in place.
        ApplyLayerMask();
        Check(maskEdit.Mask!=null&&maskEdit.Kind=="Polygon","Applying a disabled mask changed the layer.");
        maskEdit.MaskDisabled=false;
        // PixelsWithLayerMask gives the expected baked pixels, and the composite taken before
        // baking must equal the ones after baking and after reopening.
        using var expectedMaskedPixels=maskEdit.PixelsWithLayerMask();
        using var beforeMaskBake=session.Doc.Flatten();
        // Baking turns the layer into a Bitmap without a mask, keeping opacity .75 and brightness
        // 12 as live settings and the shared group mask.
        ApplyLayerMask();
        var baked=session.Doc.Active;
        Check(baked is{Kind:"Bitmap",Mask:null,Opacity:.75f,Brightness:12}
            &&ReferenceEquals(baked.GroupMasks![0],session.Doc.Layers[1].GroupMasks![0])
            &&Raster.Read(baked.Pixels).SequenceEqual(Raster.Read(expectedMaskedPixels)),
            "Applying the layer mask lost masked pixels, live effects, or group membership.");
        using(var afterBake=session.Doc.Flatten())
            Check(Raster.Read(afterBake).SequenceEqual(Raster.Read(beforeMaskBake)),
                "Applying the layer mask changed appearance before saving.");
        using(var saved=new MemoryStream(session.Doc.Pack(true)))
        using(var reopened=Picture.Unpack(saved))
        using(var reopenedComposite=reopened.Flatten())
        Check(reopened.Active is{Kind:"Bitmap",Mask:null}
            &&Raster.Read(reopenedComposite).SequenceEqual(Raster.Read(beforeMaskBake)),
            "The applied mask changed appearance after reopening.");
        // Undo brings back the polygon with its feathered mask, and redo bakes again.
        Restore(false);
        Check(session.Doc.Active is{Kind:"Polygon",Mask:not null,MaskDensity:128,FeatherRadius:2},
            "Undo lost the feathered layer mask.");
        Restore(true);
        Check(session.Doc.Active is{Kind:"Bitmap",Mask:null},"Redo did not bake the mask again.");
        // Three undos are expected to remove the polygon, leaving only the background layer.
        Restore(false);Restore(false);Restore(false);
        Check(session.Doc.Layers.Count==1,"Undo did not remove the polygon.");
        // Creating a 64 by 48 document opens a second session without resizing the first; closing
        // that tab must make the original session current again.
        Create(64,48);Check(sessions.Count==2&&Current?.Doc.Width==64,"Document tabs did not isolate canvases.");
        CloseTab();Check(sessions.Count==1&&Current==session,"Close tab did not activate the remaining document.");
    }
}
