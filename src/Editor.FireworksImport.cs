/*
 * Replaces a retained Fireworks page's layers with the layers of a same-size PSD, either one file
 * at a time or as a batch matched to blank pages. It also recovers text blocks, outlines and
 * frames from the page's retained PNG source as new editable pages. The Choose methods check
 * editor state, show a dialog and then call the loading or recovery methods. ApplyFireworksPsd is
 * the one place where PSD layers are swapped in after a checkpoint. FireworksPicture is the shared
 * mapping from recovered objects to layers, used by recovery, preview rendering and frame
 * playback. Batch loading reads and checks every PSD before it applies any of them.
 */
using Microsoft.Win32;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace DirtyRaster;

internal sealed partial class Editor: Form{
    private void ChooseFireworksPsd(bool blankPage){
        // In blank-page mode there must be a current page that passes CanLoadFireworksPage;
        // otherwise CanReplaceFireworksPreview must hold. On failure only the status text changes
        // and no dialog opens.
        if(blankPage ? Current is not {} page || !CanLoadFireworksPage(page) : !CanReplaceFireworksPreview){
            status.Text=blankPage ? "Select a blank page in a project with a retained Fireworks PNG."
                : "Open a Fireworks PNG with its single preview layer first."; return;}
        using var dialog=new OpenFileDialog{Filter="Photoshop document|*.psd"};
        if(dialog.ShowDialog(this)==DialogResult.OK) ReplaceFireworksPreview(dialog.FileName, blankPage);
    }
    /// <summary>
    /// This repeats the caller's guard but throws instead, so a direct caller with an unsuitable
    /// page gets an exception. A missing current page returns quietly.
    /// </summary>
    private void ReplaceFireworksPreview(string path, bool blankPage=false){
        if(Current is not {} page) return;
        if(blankPage ? !CanLoadFireworksPage(page) : !CanReplaceFireworksPreview)
            throw new InvalidOperationException("The selected page cannot accept this PSD replacement.");
        // Psd.Open gives the loaded picture plus a flag for omitted Photoshop features; the using
        // block disposes the picture once its layers have been handed over.
        var (replacement,lossy)=Psd.Open(path);
        using(replacement)
        {
            // The canvas size must match exactly, and the check runs before anything on the page
            // is changed.
            if(replacement.Width!=page.Doc.Width || replacement.Height!=page.Doc.Height)
                throw new InvalidDataException("The PSD and target page must have the same canvas size.");
            ApplyFireworksPsd(page, replacement);
        }
        RefreshUI();
        // When the lossy flag is set, its message wins over both the blank-page and the replace
        // wording.
        status.Text=lossy ? "PSD layers loaded. Some Photoshop features were omitted."
            : blankPage ? "PSD layers loaded into the blank page. Original Fireworks PNG retained."
            : "PSD layers replaced the preview. Original Fireworks PNG retained.";
    }
    /// <summary>
    /// The batch passes a Pack backup taken before any PSD was applied; the single-file path passes
    /// null to Checkpoint.
    /// </summary>
    private static void ApplyFireworksPsd(Session session, Picture replacement, byte[] snapshot=null){
        session.Checkpoint(snapshot);
        var document=session.Doc;
        // The page's old layers are disposed before the swap, because the page will no longer hold
        // them.
        foreach(var layer in document.Layers) layer.Dispose();
        (document.Layers,replacement.Layers)=(replacement.Layers,[]);
        // This selects the top (last) layer; a PSD with no layers leaves Selected at -1.
        document.Selected=document.Layers.Count-1;
        // Mask editing and any selection are cleared so that nothing from the old layer stack
        // carries over.
        session.EditMask=false;
        session.Selection?.Dispose();
        session.Selection=null;
        session.ForgetDeselectedSelection();
    }
    private void ChooseFireworksPsdBatch(){
        // Batch loading needs a project in which at least one member still has a retained
        // Fireworks source.
        if(Current is not {} current || current.Project is not {} project
           || !project.Members.Any(page=>page.Doc.FireworksSource!=null)) {
            status.Text="Open a project with a retained Fireworks PNG first."; return;}
        using var dialog=new OpenFileDialog{Title="Select PSDs to migrate", Filter="Photoshop document|*.psd",
            Multiselect=true};
        if(dialog.ShowDialog(this)!=DialogResult.OK) return;
        // A null result means the user cancelled the matching dialog.
        var selected=ChooseFireworksPsdTargets(project, dialog.FileNames);
        if(selected!=null) LoadFireworksPsdBatch(project, dialog.FileNames, selected);
    }
    private static Session[] SameSizePages(IEnumerable<Session> pages, Size size)
        => [.. pages.Where(page=>page.Doc.Width==size.Width && page.Doc.Height==size.Height)];
    /// <summary>
    /// Returns one target page per file, in file order, or null on cancel. It needs at least as
    /// many loadable pages as files, and every file must have at least one same-size candidate.
    /// Psd.ReadCanvasSize is used here, so the layers are not loaded yet.
    /// </summary>
    private Session[] ChooseFireworksPsdTargets(PageGroup project, string[] files){
        var pages=project.Members.Where(CanLoadFireworksPage).ToArray();
        if(files.Length>pages.Length)
            throw new InvalidDataException("The batch needs a different blank page for each PSD.");
        var sizes=files.Select(Psd.ReadCanvasSize).ToArray();
        var candidates=sizes.Select(size=>SameSizePages(pages,size)).ToArray();
        for(int i=0;i<candidates.Length;i++) if(candidates[i].Length==0)
            throw new InvalidDataException(
                $"No blank page matches '{Path.GetFileName(files[i])}' ({sizes[i].Width} x {sizes[i].Height} px).");
        // The height grows 33 px per file and is clamped between 155 and 450. For example, 1 file
        // gives 103, raised to 155; 3 files give 169; 12 files give 466, cut to 450.
        using var form=new Form{Text="Match PSDs to Fireworks pages", StartPosition=FormStartPosition.CenterParent,
            ClientSize=new(600,Math.Clamp(70+files.Length*33,155,450)), MinimizeBox=false, MaximizeBox=false,
            ShowInTaskbar=false, FormBorderStyle=FormBorderStyle.FixedDialog, Font=this.Font};
        var scroll=new Panel{AutoScroll=true, Dock=DockStyle.Fill};
        var table=new TableLayoutPanel{Dock=DockStyle.Top, AutoSize=true, ColumnCount=2, Padding=new(10)};
        table.ColumnStyles.Add(new(SizeType.Percent,44));
        table.ColumnStyles.Add(new(SizeType.Percent,56));
        scroll.Controls.Add(table);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom, Height=42, FlowDirection=FlowDirection.RightToLeft};
        var cancel=new Button{Text="Cancel", DialogResult=DialogResult.Cancel};
        var apply=new Button{Text="Load", DialogResult=DialogResult.OK};
        buttons.Controls.AddRange([cancel, apply]);
        form.Controls.Add(scroll);
        form.Controls.Add(buttons);
        form.AcceptButton=apply; form.CancelButton=cancel;
        var choices=new ComboBox[files.Length];
        for(int i=0;i<files.Length;i++) {
            string file=Path.GetFileName(files[i]);
            table.Controls.Add(new Label{Text=$"{file} ({sizes[i].Width} x {sizes[i].Height} px)",
                TextAlign=ContentAlignment.MiddleLeft, AutoEllipsis=true, Dock=DockStyle.Fill},0,i);
            var choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList, Dock=DockStyle.Fill,
                AccessibleName=file};
            // Item 0 is a placeholder, so candidate k sits at item k+1, and later code subtracts
            // one.
            choice.Items.Add("Select a blank page");
            // The number shown is the page's 1-based position in the whole project, not its
            // position among the candidates.
            foreach(var page in candidates[i]) choice.Items.Add($"{project.Members.IndexOf(page)+1}. {page.Doc.Title}");
            // A row is preselected only when exactly one candidate's title equals the file name
            // without extension, ignoring case. For example, Home.psd with candidates "home" and
            // "About" picks "home"; two titles "home" leave the placeholder.
            var exact=candidates[i].Select((page,index)=>(page,index))
                .Where(item=>item.page.Doc.Title.Equals(Path.GetFileNameWithoutExtension(file),
                    StringComparison.OrdinalIgnoreCase)).ToArray();
            choice.SelectedIndex=exact.Length==1 ? exact[0].index+1 : 0; choices[i]=choice;
            table.Controls.Add(choice,1,i);
        }
        // Load is enabled only when every row has a real page and no page is chosen twice.
        // HashSet.Add returns false on a repeat, and All stops at the first null or repeat.
        void selectionChanged(object _,EventArgs __){
            var unique=new HashSet<Session>();
            bool ready=choices.Select((choice,i)=>choice.SelectedIndex==0 ? null
                : candidates[i][choice.SelectedIndex-1]).All(page=>page!=null && unique.Add(page));
            apply.Enabled=ready;
        }
        foreach(var choice in choices) choice.SelectedIndexChanged+=selectionChanged;
        // Calling the handler once sets the button state before the form is shown.
        selectionChanged(null,EventArgs.Empty);
        // Load stays disabled until every row has a page, so an OK result means each SelectedIndex
        // is at least 1.
        return form.ShowDialog(this)==DialogResult.OK ? choices
            .Select((choice,i)=>candidates[i][choice.SelectedIndex-1]).ToArray() : null;
    }
    /// <summary>
    /// Without selected, each file is matched to the single project page whose title equals its
    /// name, ignoring case. With selected, selected[i] is used for files[i] and the count must
    /// agree.
    /// </summary>
    private void LoadFireworksPsdBatch(PageGroup project, IReadOnlyList<string> files,
                                       IReadOnlyList<Session> selected=null){
        var loads=new List<(Session page,string file)>();
        var targets=new HashSet<Session>();
        if(selected!=null && selected.Count!=files.Count)
            throw new InvalidDataException("Choose a blank page for each PSD.");
        for(int i=0;i<files.Count;i++){
            string file=files[i], name=Path.GetFileNameWithoutExtension(file);
            var matches=selected==null
              ? project.Members.Where(page=>page.Doc.Title.Equals(name,StringComparison.OrdinalIgnoreCase)).ToArray()
              : [selected[i]];
            if(matches.Length!=1)
                throw new InvalidDataException($"PSD '{name}' needs exactly one project page with the same name."); 
            var page=matches[0];
            // The targets set rejects a page reached by two files. Each page must also belong to
            // the project and pass CanLoadFireworksPage.
            if(!project.Members.Contains(page) || !targets.Add(page) || !CanLoadFireworksPage(page))
                throw new InvalidDataException($"Page '{name}' must be blank and have only one matching PSD."); 
            loads.Add((page,file));
        }
        // Read and snapshot complete batch first; no tab changes unless all PSDs fit.
        var plans=new List<(Session page,Picture replacement,byte[] backup)>();
        // Cost counts layer and mask pixels across all files. For example, two PSDs of three 2000
        // x 1500 layers total 18,000,000, within 60,000,000; one PSD of six 4000 x 3000 layers
        // totals 72,000,000 and fails.
        bool lossy=false; long cost=0;
        try{
            foreach(var load in loads){
                var page=load.page;
                // The snapshot is taken before this page changes and is later handed to
                // Checkpoint.
                var backup=page.Doc.Pack(false);
                var (replacement,fileLossy)=Psd.Open(load.file);
                // The plan is recorded before the size check so the finally block disposes this
                // picture if the check throws.
                plans.Add((page,replacement,backup));
                if(replacement.Width!=page.Doc.Width || replacement.Height!=page.Doc.Height)
                    throw new InvalidDataException($"PSD '{page.Doc.Title}' must match its page's canvas size.");
                cost+=replacement.Layers.Sum(layer=>(long)layer.Pixels.Width*layer.Pixels.Height
                    + (layer.Mask is {} mask ? (long)mask.Width*mask.Height : 0));
                if(cost>60_000_000) throw new InvalidDataException("The combined PSD layers exceed the batch pixel limit.");
                lossy|=fileLossy;
            }
            // Applying starts only after every file has been read and checked, so any throw above
            // leaves every page as it was.
            foreach(var plan in plans) ApplyFireworksPsd(plan.page, plan.replacement, plan.backup);
        }finally{foreach(var plan in plans) plan.replacement.Dispose();}
        // Loads are empty only when no files were given; then there is no tab to switch to.
        if(loads.Count==0) return;
        tabs.SelectedTab=loads[0].page.Page;
        RefreshUI();
        status.Text=$"Loaded {loads.Count} Fireworks page PSD(s)."+(lossy ? " Some Photoshop features were omitted." : "");
    }
    private void ChooseFireworksText(){
        byte[] source=Doc?.FireworksSource;
        if(source==null){status.Text="Open the retained Fireworks PNG page first."; return;}
        // Only pages with at least one recovered text block are offered, and the combo items
        // follow the array order, so the selected index maps straight back into pages.
        var pages=FireworksPng.ReadNames(source).Pages.Where(page=>page.Text.Length>0).ToArray();
        if(pages.Length==0){status.Text="No supported Fireworks text blocks were recovered."; return;}
        using var dialog=new Options(this,"Recover Fireworks text");
        using var choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        foreach(var page in pages) choice.Items.Add($"{page.Name} ({page.Text.Length} text blocks)");
        choice.SelectedIndex=0; dialog.Field("Source page",choice);
        if(dialog.Apply(this)) AddFireworksTextPage(pages[choice.SelectedIndex]);
    }
    private void AddFireworksTextPage(FireworksPage recovered)
        => AddFireworksRecoveryPage(recovered, recovered.Text, " - text");
    /// <summary>
    /// GroupPath takes the group names in array order, and GroupIds takes one id per group. The ids
    /// table is shared across a whole picture, so a group Index seen again reuses its id. A new
    /// Index gets a fresh 32-digit hex Guid, which is stored and returned by the assignment.
    /// </summary>
    private static void AssignFireworksGroups(Layer layer, FireworksTextGroup[] groups,
                                              Dictionary<int,string> ids){
        // With no groups the layer's GroupPath and GroupIds are left untouched.
        if(groups.Length==0) return;
        layer.GroupPath=[.. groups.Select(group=>group.Name)];
        layer.GroupIds=[.. groups.Select(group=>
            ids.TryGetValue(group.Index,out var id) ? id : ids[group.Index]=Guid.NewGuid().ToString("N"))];
    }
    private void ChooseFireworksOutlines(){
        byte[] source=Doc?.FireworksSource;
        if(source==null){status.Text="Open the retained Fireworks PNG page first."; return;}
        var pages=FireworksPng.ReadNames(source).Pages.Where(page=>page.Outlines.Length>0).ToArray();
        if(pages.Length==0){status.Text="No supported Fireworks outlines were recovered."; return;}
        using var dialog=new Options(this,"Recover Fireworks outlines");
        using var choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        foreach(var page in pages) choice.Items.Add($"{page.Name} ({page.Outlines.Length} outlines)");
        choice.SelectedIndex=0; dialog.Field("Source page",choice);
        if(dialog.Apply(this)) AddFireworksOutlinePage(pages[choice.SelectedIndex]);
    }
    private void AddFireworksOutlinePage(FireworksPage recovered)
        => AddFireworksRecoveryPage(recovered, recovered.Outlines, " - outlines");
    private void ChooseFireworksObjects(){
        byte[] source=Doc?.FireworksSource;
        if(source==null){status.Text="Open the retained Fireworks PNG page first."; return;}
        // Pages qualify if they have text, outlines or both; the recovered page mixes the two
        // kinds.
        var pages=FireworksPng.ReadNames(source).Pages
            .Where(page=>page.Text.Length+page.Outlines.Length>0).ToArray();
        if(pages.Length==0){status.Text="No supported Fireworks objects were recovered."; return;}
        using var dialog=new Options(this,"Recover Fireworks objects");
        using var choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        foreach(var page in pages) choice.Items.Add(
            $"{page.Name} ({page.Text.Length} text, {page.Outlines.Length} shapes)");
        choice.SelectedIndex=0; dialog.Field("Source page",choice);
        if(dialog.Apply(this)) AddFireworksObjectPage(pages[choice.SelectedIndex]);
    }
    private void ChooseFireworksPageFrame(){
        byte[] source=Doc?.FireworksSource;
        if(source==null){status.Text="Open the retained Fireworks PNG page first."; return;}
        // Only pages with more than one frame are listed; each keeps its index in the full page
        // list because the frame is read again by that index.
        var choices=FireworksPng.ReadNames(source).Pages.Select((page,index)=>(page,index)).Where(item=>item.page.Frames>1).ToArray();
        if(choices.Length==0){status.Text="No Fireworks pages with multiple frames were found."; return;}
        using var dialog=new Options(this,"Recover Fireworks page frame");
        using var pages=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        using var frame=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        using var useStateNames=new CheckBox{Text="Include state name in page title", AutoSize=true};
        foreach(var (page,_) in choices) pages.Items.Add($"{page.Name} ({page.Frames} frames)");
        // Choosing a page refills the frame list and selects frame 0, which in turn fires the
        // frame handler.
        pages.SelectedIndexChanged+=delegate{
            var page=choices[pages.SelectedIndex].page;
            frame.Items.Clear();
            for(int i=0;i<page.Frames;i++) frame.Items.Add(FireworksFrameLabel(page.FrameSettings,i));
            frame.SelectedIndex=0;
        };
        frame.SelectedIndexChanged+=delegate{
            // The state-name checkbox is enabled only when the chosen frame has a name to add.
            useStateNames.Enabled=FireworksFrameName(
                choices[pages.SelectedIndex].page.FrameSettings,frame.SelectedIndex) != null;
        };
        // Both handlers must be attached before this assignment, because it fills the frame list
        // and sets the checkbox state.
        pages.SelectedIndex=0;
        dialog.Field("Source page",pages); dialog.Field("Frame",frame);
        dialog.Field("",useStateNames);
        if(!dialog.Apply(this)) return;
        RecoverFireworksPageFrame(source,choices[pages.SelectedIndex].index,frame.SelectedIndex,
            useStateNames.Checked);
    }
    private void RecoverFireworksPageFrame(byte[] source,int pageIndex,int frameIndex,bool useStateNames=false){
        // The source is parsed again for the chosen frame; ElementAtOrDefault yields null when the
        // page index is out of range.
        var recovered=FireworksPng.ReadNames(source,null,frameIndex).Pages.ElementAtOrDefault(pageIndex);
        if(recovered==null || recovered.Text.Length+recovered.Outlines.Length==0){
            status.Text="No supported objects were found in this page frame."; return;}
        var settings=recovered.FrameSettings;
        // A delay is kept only when settings exist, the index is in range and the delay is
        // positive; otherwise the page gets null. The unsigned comparison also rejects a negative
        // index.
        int? delay=settings is {Length:>0} && (uint)frameIndex < (uint)settings.Length
            && settings[frameIndex].Delay>0 ? settings[frameIndex].Delay : null;
        AddFireworksRecoveryPage(recovered,
            recovered.Text.Cast<IFireworksObject>().Concat(recovered.Outlines),
            FireworksRecoverySuffix(recovered,frameIndex,useStateNames),delay);
    }
    private void PreviewFireworksPageFrames()=>PreviewFireworksFrames(false);
    private void PreviewFireworksSymbolFrames()=>PreviewFireworksFrames(true);
    /// <summary>
    /// Frame indices are shown 1-based. For example, index 2 with the name "Over" gives " - frame 3
    /// - Over", and without a name or with the option off gives " - frame 3".
    /// </summary>
    internal static string FireworksRecoverySuffix(FireworksPage recovered,int frameIndex,bool useStateNames)
        => $" - frame {frameIndex+1}"+(useStateNames && FireworksFrameName(recovered.FrameSettings,frameIndex) is {} name ? $" - {name}" : "");
    /// <summary>
    /// The one mapping from Fireworks objects to editable layers, shared by recovery and the frame
    /// previews. Layers follow SourceOrder; compound contours share an order, so the sort is stable.
    /// One id table is shared by all objects, so text and outlines in one group get the same ids.
    /// </summary>
    private static Picture FireworksPicture(FireworksPage recovered,IEnumerable<IFireworksObject> objects,string title){
        // A zero or negative source size is raised to 1 so the picture always has a canvas.
        var picture=new Picture{Width=Math.Max(1,recovered.Width), Height=Math.Max(1,recovered.Height), Title=title};
        var ids=new Dictionary<int,string>();
        try{
            // OrderBy is a stable sort, so objects with equal SourceOrder keep their input order,
            // text before outlines.
            foreach(var item in objects.OrderBy(item=>item.SourceOrder)){
                var layer=item switch{
                    FireworksText text=>new Layer(text.Name,new Bitmap(1,1),text.Bounds){Kind="Text", Caption=text.Caption, Family=text.Font,
                        FontSize=text.Size, Ink=text.Ink, Bold=text.Bold, Italic=text.Italic, Underline=text.Underline, TextAlignment=text.Alignment},
                    // A gradient fill has no FillInk; the layer ink then takes the first stop's colour at
                    // full alpha, because the ink alpha scales the gradient's opacity.
                    FireworksOutline shape=>new Layer(shape.Name,new Bitmap(1,1),shape.Bounds){Kind="Polygon", Vertices=shape.Vertices,
                        CurveHandles=shape.Controls, SecondCurveHandles=shape.SecondControls, OpenPath=shape.Open,
                        FillEnabled=shape.FillInk!=null || shape.Gradient!=null,
                        Ink=shape.FillInk ?? (shape.Gradient is {} fill ? fill.Stops[0].Ink|unchecked((int)0xFF000000) : Color.Black.ToArgb()),
                        StrokeInk=shape.StrokeInk, StrokeWidth=shape.StrokeWidth, CenteredStroke=shape.CenteredStroke,
                        ExtraContours=shape.ExtraContours, Gradient=shape.Gradient},
                    _=>throw new InvalidDataException("Unsupported Fireworks object.")};
                picture.Layers.Add(layer);
                // Visibility and lock come from the source object, and the group ids are assigned
                // before the layer is redrawn.
                layer.Visible=item.SourceVisible; layer.Locked=item.SourceLocked;
                AssignFireworksGroups(layer,item.Groups,ids);
                layer.Redraw();
            }
            // The top layer ends up selected, or -1 when there are no objects.
            picture.Selected=picture.Layers.Count-1;
            return picture;
        }catch{picture.Dispose(); throw;}
    }
    /// <summary>
    /// Renders a page's objects on a transparent canvas: at percent of its size, or fitted into
    /// 640 x 400 like the project preview. Export renders through here too, so both match.
    /// </summary>
    internal static Bitmap RenderFireworksPreview(FireworksPage page,int? percent=null){
        using var picture=FireworksPicture(page,page.Text.Cast<IFireworksObject>().Concat(page.Outlines),page.Name);
        var canvas=new Size(picture.Width,picture.Height);
        // With a percent the canvas is scaled by ScaledAnimationSize; without one,
        // RenderProjectAnimationFrame sizes the frame.
        return percent is int scale ? RenderProjectFrame(picture,canvas,ScaledAnimationSize(canvas.Width,canvas.Height,scale))
            : RenderProjectAnimationFrame(picture,canvas);
    }
    /// <summary>
    /// Adds the objects as a new page of the current project and selects it. The source page and
    /// its retained PNG stay as they are; the new page carries no source.
    /// </summary>
    private void AddFireworksRecoveryPage(FireworksPage recovered,IEnumerable<IFireworksObject> objects,string suffix,int? delay=null){
        if(Current?.Project is not {} project) return;
        // Recovery adds a page, so a project already at MaxPages is refused before any work.
        if(project.Members.Count>=MaxPages) throw new InvalidOperationException("A project supports up to 32 pages.");
        var items=objects.ToArray();
        // A saved page holds at most 1024 layers, and a page frame may carry 1024 text blocks plus
        // 1024 outlines.
        if(!Raster.ValidSize(recovered.Width,recovered.Height) || items.Length>1024)
            throw new InvalidDataException("The Fireworks page size or object count exceeds the page limits.");
        var page=FireworksPicture(recovered,items,PageName(recovered.Name+suffix));
        // The new page is marked dirty, and a null delay leaves it without a frame delay.
        page.FrameDelayMs=delay; page.Dirty=true;
        AddSession(page,project);
        status.Text=$"Recovered {items.Length} Fireworks objects as editable layers. Original Fireworks PNG retained.";
    }
    /// <summary>
    /// Adds one page per target frame, in order, and selects the first. A given hold wins; without
    /// holds the frame's source delay is used. The page limit is checked before anything is added.
    /// </summary>
    private void AddFireworksRecoveryFrames(IReadOnlyList<FireworksPage> frames,int[] targets,bool useStateNames=false,int[]? holds=null){
        // The page limit covers all targets at once. For example, 30 pages plus 3 targets is
        // refused before any page is added.
        if(Current?.Project is not {} project || targets.Length==0) return;
        if(project.Members.Count+targets.Length>MaxPages) throw new InvalidOperationException("A project supports up to 32 pages.");
        Session? first=null;
        foreach(int target in targets){
            var frame=frames[target];
            // Holds are indexed by frame number, not by position in targets. A hold or source
            // delay of 0 or less gives the page no delay.
            int delay=holds!=null ? holds[target] : frame.FrameSettings is {} settings && target<settings.Length ? settings[target].Delay : 0;
            AddFireworksRecoveryPage(frame,frame.Text.Cast<IFireworksObject>().Concat(frame.Outlines),
                FireworksRecoverySuffix(frame,target,useStateNames),delay>0 ? delay : null);
            // This takes the page that the first addition left last in the project; later
            // iterations keep it.
            first??=project.Members[^1];
        }
        // Targets is non-empty here, so first was set by the loop.
        tabs.SelectedTab=first!.Page;
        status.Text=$"Recovered {targets.Length} Fireworks frames as editable pages.";
    }
    /// <summary>
    /// Plays every frame of a multi-frame page (or embedded symbol, aligned to one canvas) from the
    /// retained source, exports them, and recovers the frames the preview returns.
    /// </summary>
    private void PreviewFireworksFrames(bool symbols){
        byte[] source=Doc?.FireworksSource;
        if(source==null){status.Text="Open the retained Fireworks PNG page first."; return;}
        // Symbols are read with the -1 argument, and pages with the default; both keep only
        // entries with more than one frame.
        var choices=(symbols ? FireworksPng.ReadNames(source,-1) : FireworksPng.ReadNames(source)).Pages
            .Select((page,index)=>(page,index)).Where(item=>item.page.Frames>1).ToArray();
        if(choices.Length==0){status.Text=symbols ? "No embedded Fireworks symbols with multiple frames were found."
            : "No Fireworks pages with multiple frames were found."; return;}
        // The choice dialog appears only when more than one page or symbol qualifies; otherwise
        // the first is used.
        int chosen=0;
        if(choices.Length>1){
            using var dialog=new Options(this,symbols ? "Preview Fireworks symbol frames" : "Preview Fireworks page frames");
            using var choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
            foreach(var (page,_) in choices) choice.Items.Add($"{page.Name} ({page.Frames} frames)");
            choice.SelectedIndex=0; dialog.Field(symbols ? "Embedded symbol" : "Source page",choice);
            if(!dialog.Apply(this)) return;
            chosen=choice.SelectedIndex;
        }
        var (first,index)=choices[chosen];
        // Each frame is read again from the source. A frame that cannot be read shows as empty.
        List<FireworksPage> frames=[.. Enumerable.Range(0,first.Frames).Select(frame=>(symbols ? FireworksPng.ReadNames(source,frame)
            : FireworksPng.ReadNames(source,null,frame)).Pages.ElementAtOrDefault(index) ?? first with {Text=[], Outlines=[]})];
        // Symbol frames go through AlignFireworksSymbolFrames before rendering so they share one
        // canvas.
        if(symbols) frames=AlignFireworksSymbolFrames(frames);
        var bitmaps=new List<Bitmap>();
        try{
            // Each frame is rendered at the fitted preview size, and every bitmap is disposed in
            // the finally block.
            foreach(var frame in frames) bitmaps.Add(RenderFireworksPreview(frame));
            // Export writes either a PNG sequence or an animation, with the APNG flag taken from
            // the format. The flags array tells the preview which frames have objects, and the
            // dialog returns the frames to recover along with the state-name option and holds.
            var (targets,useStateNames,holds)=ShowFireworksPreview($"{first.Name} - frames",bitmaps,4,symbols ? null : first.FrameSettings,
                first.ExportPlays,[.. frames.Select(frame=>frame.Text.Length+frame.Outlines.Length>0)],
                (owner,indices,fps,selectedHolds,format,options)=>SaveAnimationExport(owner,first.Name,format,file=>{
                    if(format==FireworksExportFormat.PngSequence) WriteFireworksFrames(frames,indices,fps,selectedHolds,file,
                        options.Percent,options.Trim,options.Padding,options.NameFiles);
                    else WriteFireworksAnimation(frames,indices,fps,selectedHolds,file,format==FireworksExportFormat.Apng,options.Plays,
                        options.Percent,options.Trim,options.Padding,options.OptimizePng);}));
            // Frames are added as pages only when the preview returned at least one target.
            if(targets.Length>0) AddFireworksRecoveryFrames(frames,targets,useStateNames,holds);
        }finally{foreach(var bitmap in bitmaps) bitmap.Dispose();}
    }
}
