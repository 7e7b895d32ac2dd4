/*
 * Self-checks for the editor's Fireworks PNG migration, each driving the live form through the
 * same calls a user would trigger: opening files, adding recovered pages, replacing a preview or
 * page with a PSD, undo and redo, then reopening a project file saved by the browser. Each step is
 * followed by a Check that pairs a condition with a message naming what broke, and a PASS line is
 * written to the console once the method's checks are done. All methods share the form's Current,
 * Doc, tabs and open project, so each step acts on whatever page the previous step selected. The
 * expected counts, names, sizes and pixel coordinates are tied to the fixture files passed in.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DirtyRaster;

sealed partial class Editor:Form{
  /// <summary>
  /// Checks that the original PNG bytes stay in FireworksSource through preview replacement, undo
  /// and redo, and after reopening the migrated project. Restore(false) needs the replacement
  /// before it to have something to undo, and Restore(true) needs that undo to have something to
  /// redo.
  /// </summary>
  internal void VerifyFireworksMigration(string png,string psd,string project){
    var source=File.ReadAllBytes(png);OpenPath(png);
    // SequenceEqual compares byte content, so the check holds even if the stored array is a
    // different instance from the one read here.
    Check(CanReplaceFireworksPreview&&Doc.FireworksSource!.SequenceEqual(source),"Native Fireworks source was not retained.");
    ReplaceFireworksPreview(psd,false);Check(Doc.Layers.Count==2&&Doc.FireworksSource!.SequenceEqual(source),"PSD did not replace the Fireworks preview.");
    Restore(false);Check(CanReplaceFireworksPreview&&Doc.FireworksSource!.SequenceEqual(source),"Undo lost the preview or original source.");
    Restore(true);Check(Doc.Layers.Count==2,"Redo did not restore the PSD layers.");
    OpenPath(project);Check(Doc.Layers.Count==2&&Doc.FireworksSource!.SequenceEqual(source),"Reopening a browser project changed the original bytes or lost editable PSD layers.");
    Console.WriteLine("PASS: Fireworks source retention, native migration, undo/redo and browser migration archive.");
  }
  internal void VerifyFireworksScaffold(string path,string browserProject){
    OpenPath(path);
    // initial is captured before AddFireworksPages changes Current to a new page, so later checks
    // can still reach the preview page through it.
    var initial=Current;var originalSource=initial.Doc.FireworksSource!;
    // Only the third element of the returned triple, the recovered page descriptions, is used.
    var (_,_,pages)=FireworksPng.ReadNames(originalSource);
    AddFireworksPages(pages,false);
    Check(initial.Project.Members.Count==8&&Current?.Doc.Title==pages[0].Name,"Fireworks page creation did not select the first recovered page.");
    // On byte arrays == is reference equality, so this asserts that the preview page still holds
    // the very same source array, not just equal bytes.
    Check(initial.Doc.FireworksSource==originalSource&&initial.Doc.Layers[0].Name=="Fireworks preview","Fireworks page creation changed the preview page.");
    // The preview tab is reselected before the second add, and with true the new page must get
    // blank layers named after pages[1].Layers.
    tabs.SelectedTab=initial.Page;AddFireworksPages([pages[1]],true);var named=Current.Doc;
    // Each named layer must cover the full canvas and be transparent at (0,0), meaning it was
    // created empty rather than filled from the preview.
    Check(named.Layers.Select(layer=>layer.Name).SequenceEqual(pages[1].Layers)&&
      named.Layers.All(layer=>layer.Pixels.Size==new Size(named.Width,named.Height)&&layer.Pixels.GetPixel(0,0).A==0),"Native named layers were not editable blank layers.");
    using(var stream=File.OpenRead(browserProject)){
      // The finally below disposes every unpacked picture even when a Check fails partway.
      var (documents,active)=UnpackPages(stream,"Migration");
      try{
        // The ?.SequenceEqual(...)==true form turns a missing source into a failed check instead
        // of a null dereference.
        Check(documents.Count==9&&active==8&&documents[0].FireworksSource?.SequenceEqual(originalSource)==true,"Browser migration page layout did not preserve its source.");
        Check(documents[8].Title==named.Title&&documents[8].Layers.Select(layer=>layer.Name).SequenceEqual(pages[1].Layers)&&
          documents[8].Layers.All(layer=>layer.Pixels.Size==new Size(named.Width,named.Height)&&layer.Pixels.GetPixel(0,0).A==0),"Browser named layers were lost on reopen.");
        // Index 0 is the preview in both lists, so pages[i] maps to member and document i+1; for
        // example, pages[0] is compared with Members[1] and documents[1].
        for(var i=0;i<pages.Length;i++){
          var page=pages[i];var expected=initial.Project.Members[i+1].Doc;var actual=documents[i+1];
          // The same conditions are applied to the natively created page and its browser-saved
          // counterpart.
          foreach(var picture in(Picture[])[expected,actual])
            Check(picture.Title==page.Name&&picture.Width==page.Width&&picture.Height==page.Height&&picture.Layers.Count==1&&picture.Layers[0].Pixels.GetPixel(0,0).A==0,
              "Generated page dimensions or blank layer changed.");}}
      finally{foreach(var picture in documents)picture.Dispose();}
    Console.WriteLine("PASS: native Fireworks page creation and browser layout project reopen.");}
  }
  /// <summary>
  /// Checks that a scaffolded page accepts a PSD only once: it is eligible before the replacement
  /// and no longer eligible after it.
  /// </summary>
  internal void VerifyFireworksPagePsd(string layout,string psd,string browserProject){
    OpenPath(layout);var initial=Current;var originalSource=initial.Project.Members[0].Doc.FireworksSource!;
    // The names are copied into an array now, because the layer list is replaced by the PSD load
    // and undo must bring these exact names back.
    var oldLayerNames=initial.Doc.Layers.Select(layer=>layer.Name).ToArray();
    Check(CanLoadFireworksPage(initial),"Reopened scaffold was not eligible for PSD migration.");
    ReplaceFireworksPreview(psd,true);
    string[] newLayerNames=["Base","Accent"];
    Check(initial.Doc.Layers.Select(layer=>layer.Name).SequenceEqual(newLayerNames)&&!CanLoadFireworksPage(initial),"Native PSD page replacement did not load editable layers.");
    Restore(false);Check(initial.Doc.Layers.Select(layer=>layer.Name).SequenceEqual(oldLayerNames),"Undo did not restore named layers.");
    Restore(true);Check(initial.Doc.Layers.Select(layer=>layer.Name).SequenceEqual(newLayerNames),"Redo did not restore PSD layers.");
    using(var stream=File.OpenRead(browserProject)){
      var (documents,active)=UnpackPages(stream,"Migration");
      try{
        // Layer 1 being non-transparent at (1,1) shows that raster pixels survived, not just layer
        // names.
        Check(documents.Count==initial.Project.Members.Count&&active==8&&documents[0].FireworksSource?.SequenceEqual(originalSource)==true&&
          documents[8].Layers.Select(layer=>layer.Name).SequenceEqual(newLayerNames)&&documents[8].Layers[1].Pixels.GetPixel(1,1).A>0,
          "Browser migration lost the selected page, raster layers or retained Fireworks PNG.");}
      finally{foreach(var picture in documents)picture.Dispose();}
      Console.WriteLine("PASS: native PSD page replacement, undo/redo and browser project reopen.");}
  }
  /// <summary>
  /// Checks batch PSD loading: the size preflight, rejection of a whole batch when any file or
  /// mapping is bad, explicit file-to-page mapping, and per-page undo.
  /// </summary>
  internal void VerifyFireworksBatch(string layout,string firstPsd,string secondPsd,string wrongPsd,string browserProject){
    OpenPath(layout);var project=Current.Project;
    var pageB=project.Members.Single(page=>page.Doc.Title=="b");var pageC=project.Members.Single(page=>page.Doc.Title=="c");
    var expectedSize=Psd.ReadCanvasSize(firstPsd);
    // SameSizePages narrows the eligible pages to those whose canvas matches the PSD; pages b and
    // c must be offered, at least one page excluded, and none for the wrong PSD.
    var compatible=SameSizePages(project.Members.Where(CanLoadFireworksPage),expectedSize);
    Check(expectedSize==new Size(820,924)&&compatible.Contains(pageB)&&compatible.Contains(pageC)&&compatible.Length<project.Members.Count&&
      SameSizePages(project.Members.Where(CanLoadFireworksPage),Psd.ReadCanvasSize(wrongPsd)).Length==0,
      "The mapping picker offered pages with incompatible dimensions.");
    bool failed=false;
    // The exception filter counts only the canvas-size InvalidDataException; any other exception
    // propagates out of the check.
    try{LoadFireworksPsdBatch(project,[firstPsd,wrongPsd]);}catch(InvalidDataException ex) when(ex.Message.Contains("canvas size")){failed=true;}
    // An empty undo stack on page b shows the valid first PSD was not applied before the bad
    // second one was rejected.
    Check(failed&&CanLoadFireworksPage(pageB)&&CanLoadFireworksPage(pageC)&&pageB.Undo.Count==0,
      "A bad PSD partially changed the batch.");
    failed=false;
    // Both files are mapped to page b, which must be rejected without changing either page.
    try{LoadFireworksPsdBatch(project,[firstPsd,secondPsd],[pageB,pageB]);}catch(InvalidDataException){failed=true;}
    Check(failed&&CanLoadFireworksPage(pageB)&&CanLoadFireworksPage(pageC),"Duplicate manual assignments partly changed the batch.");
    // The second PSD goes to b and the first to c; Current must end on b, the first target.
    LoadFireworksPsdBatch(project,[secondPsd,firstPsd],[pageB,pageC]);
    Check(ReferenceEquals(Current,pageB)&&pageB.Doc.Layers.Count==2&&pageC.Doc.Layers.Count==2,"PSD files did not load into their matching pages.");
    // Undo acts only on the current page b, so c keeping its two layers shows each page has its
    // own history.
    Restore(false);Check(CanLoadFireworksPage(pageB)&&pageC.Doc.Layers.Count==2,"Batch page undo was not independent.");
    // project still refers to the earlier project, so its source bytes can be compared with the
    // reopened one.
    OpenPath(browserProject);var reopened=Current.Project;
    Check(reopened.Members.Single(page=>page.Doc.Title=="b").Doc.Layers.Count==2&&reopened.Members.Single(page=>page.Doc.Title=="c").Doc.Layers.Count==2&&
      reopened.Members[0].Doc.FireworksSource!.SequenceEqual(project.Members[0].Doc.FireworksSource!),"Browser batch project lost layers or the original source.");
    Console.WriteLine("PASS: Fireworks batch preflight, page undo and Edge project reopen.");
  }
  /// <summary>
  /// Checks that page "a" recovers nine text layers with caption, font and bounds, leaving the
  /// preview page unchanged.
  /// </summary>
  internal void VerifyFireworksText(string png,string browserProject){
    OpenPath(png);var original=Current;var source=original.Doc.FireworksSource!;
    var (_,_,pages)=FireworksPng.ReadNames(source);
    AddFireworksTextPage(pages.Single(page=>page.Name=="a"));
    var doc=Current.Doc;var first=doc.Layers.Single(layer=>layer.Name=="bar-text");
    Check(doc.Width==820&&doc.Height==924&&doc.Layers.Count==9&&first.Kind=="Text"&&first.Caption=="Header or Footer"&&first.Family=="Arial"&&
      first.FontSize==12f&&first.Bounds==new Rectangle(108,208,97,16),"Native recovery lost text content or basic layout.");
    // Two members means only the text page was added beside the preview.
    Check(original.Project.Members.Count==2&&original.Doc.FireworksSource==source&&original.Doc.Layers[0].Name=="Fireworks preview","Recovering text altered the retained preview.");
    OpenPath(browserProject);
    var reopened=Current.Doc;
    // The browser project holds a caption edited after recovery, so matching it shows saved edits
    // are read back rather than recovered again.
    Check(reopened.Layers.Count==9&&reopened.Layers.All(layer=>layer.Kind=="Text")&&reopened.Layers.Single(layer=>layer.Name=="bar-text").Caption=="Edited after recovery"&&
      Current.Project.Members[0].Doc.FireworksSource!.SequenceEqual(source),"Browser text edits or original Fireworks source did not survive native reopen.");
    Console.WriteLine("PASS: direct recovery of nine editable Fireworks text blocks and browser project reopen.");
  }
  /// <summary>
  /// Checks nested group paths on recovered text, group visibility with undo, compound and cubic
  /// outlines, and the mixed text-and-outline order, both natively and after reopening
  /// browser-saved edits.
  /// </summary>
  internal void VerifyFireworksGroupedText(string png,string browserProject){
    OpenPath(png);var original=Current;var source=original.Doc.FireworksSource!;
    var (_,_,pages)=FireworksPng.ReadNames(source);
    AddFireworksTextPage(pages.Single(page=>page.Name=="Inner"));
    var doc=Current.Doc;var bounds=new Rectangle(794,475,51,16);
    // Single throws unless exactly one layer has this caption and bounds.
    var nested=doc.Layers.Single(layer=>layer.Caption=="DETAILS"&&layer.Bounds==bounds);
    Check(doc.Width==1040&&doc.Height==1196&&nested.Kind=="Text"&&nested.GroupPath?.Length==2&&nested.GroupIds?.Length==2,
      "Native import did not preserve the nested text group path.");
    // The same argument 1 goes to GroupMembers and SetGroupVisibility, so the captured members are
    // exactly the layers the hide should affect.
    doc.Selected=doc.Layers.IndexOf(nested);var members=GroupMembers(Current,nested,1);
    SetGroupVisibility(1,false);
    // Requiring some other layer to stay visible catches a hide that spread beyond the group.
    Check(members.All(layer=>!layer.Visible)&&doc.Layers.Except(members).Any(layer=>layer.Visible),"Hiding the recovered group affected the wrong layers.");
    Restore(false);Check(Current.Doc.Active?.Visible??false,"Undo did not restore the recovered group's visibility.");
    tabs.SelectedTab=original.Page;AddFireworksOutlinePage(pages.Single(page=>page.Name=="Inner"));
    var compoundBounds=new Rectangle(770,292,220,39);
    // A compound shape recovers as one filled layer with one extra contour rather than as separate
    // layers.
    var compound=Current.Doc.Layers.Single(layer=>layer.Bounds==compoundBounds&&layer.ExtraContours!=null);
    Check(compound.FillEnabled&&compound.ExtraContours?.Length==1,"The filled source contours did not recover as one layer.");
    var outlineBounds=new Rectangle(770,469,99,28);
    var outline=Current.Doc.Layers.Single(layer=>layer.Bounds==outlineBounds);
    Check(outline.Kind=="Polygon"&&outline.GroupIds?.Length==2&&outline.Vertices?.Length==4&&
      outline.Vertices[1]==new Point(10000,0),"Native outline recovery lost nested membership or vertices.");
    tabs.SelectedTab=original.Page;AddFireworksOutlinePage(pages.Single(page=>page.Name=="Index"));
    var curveBounds=new Rectangle(692,617,35,17);
    var curve=Current.Doc.Layers.Single(layer=>layer.Bounds==curveBounds&&layer.CurveHandles!=null);
    Check(curve.CurveHandles?[0]==new Point(286,6471)&&
      curve.SecondCurveHandles?[0]==new Point(1192,1782),
      "Native import lost the outgoing or incoming Fireworks cubic control.");
    OpenPath(browserProject);
    var reopened=Current.Project.Members.Single(session=>session.Doc.Title=="Inner - objects").Doc;
    var sourcePage=pages.Single(item=>item.Name=="Inner");
    // Expected order: text and outlines merged, sorted by SourceOrder, reduced to kind and bounds;
    // the reopened layers must match it element for element.
    var sourceObjects=sourcePage.Text.Cast<IFireworksObject>().Concat(sourcePage.Outlines).OrderBy(item=>item.SourceOrder)
      .Select(item=>(item is FireworksText?"Text":"Polygon",item.Bounds));
    Check(reopened.Layers.Select(layer=>(layer.Kind,layer.Bounds)).SequenceEqual(sourceObjects),"Mixed recovery lost the source object sequence.");
    // At least one first-level group id must hold both a text and a polygon layer.
    Check(reopened.Layers.Where(layer=>layer.GroupIds?.Length>0).GroupBy(layer=>layer.GroupIds![0])
      .Any(group=>group.Any(layer=>layer.Kind=="Text")&&group.Any(layer=>layer.Kind=="Polygon")),"Text and outlines did not share recovered group identity.");
    var reopenedCompound=Current.Project.Members.Where(session=>session.Doc.Title=="Inner - outlines")
      .SelectMany(session=>session.Doc.Layers).Single(layer=>layer.Bounds==compoundBounds&&layer.ExtraContours!=null);
    // Pixel (110,19) transparent shows the hole contour was applied in the saved raster.
    Check(reopenedCompound.ExtraContours?[0].Vertices[0]==new Point(2500,2500)&&reopenedCompound.Pixels.GetPixel(110,19).A==0,
      "The browser's compound hole did not survive reopening.");
    // Redraw rebuilds the pixels natively, so the following check compares native rendering with
    // the browser's: the hole stays clear and (10,10) stays filled.
    reopenedCompound.Redraw();
    Check(reopenedCompound.Pixels.GetPixel(110,19).A==0&&reopenedCompound.Pixels.GetPixel(10,10).A>0,"Native compound redraw did not preserve the fill and transparent hole.");
    // The browser edit changed the first handle from (286,6471) to (1000,6471) while the incoming
    // handle stays (1192,1782).
    Check(Current.Project.Members.Any(session=>session.Doc.Layers.Any(layer=>layer.Bounds==curveBounds&&
      layer.CurveHandles?[0]==new Point(1000,6471)&&layer.SecondCurveHandles?[0]==new Point(1192,1782))),
      "The edited cubic control did not survive native reopen.");
    Check(Current.Project.Members.Any(session=>session.Doc.Layers.Any(layer=>layer.Bounds==outlineBounds&&layer.GroupIds?.Length==2&&
      layer.Vertices?.Length==4&&layer.Vertices[1]==new Point(9000,1000))),"The browser's edited nested outline did not survive native reopen.");
    // nested.GroupPath comes from the earlier native import, so the reopened edit must keep the
    // same group path.
    Check(Current.Doc.Layers.Any(layer=>layer.Kind=="Text"&&layer.Caption=="Updated"&&layer.Bounds==bounds&&layer.GroupIds?.Length==2&&
        layer.GroupPath.SequenceEqual(nested.GroupPath!))&&
      Current.Project.Members[0].Doc.FireworksSource!.SequenceEqual(source),
      "Browser grouped text edit or original PNG did not survive native reopen.");
    // The native mixed page must yield the same kind-and-bounds sequence built above from the
    // source objects.
    tabs.SelectedTab=original.Page;AddFireworksObjectPage(sourcePage);
    Check(Current.Doc.Layers.Select(layer=>(layer.Kind,layer.Bounds))
      .SequenceEqual(sourceObjects),"Native mixed recovery did not keep the original position and object sequence.");
  }
}
