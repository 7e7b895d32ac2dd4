/*
 * Implements group commands for the active layer. Groups are not separate objects: each layer
 * carries parallel per-level arrays (GroupPath names, GroupIds, GroupMasks, opacities, blend
 * modes), and entry k describes the layer's enclosing group at 0-based level k, counted from the
 * outside in. The Choose methods build an Options dialog, usually a combo box of path prefixes,
 * and pass the picked level to an action method. Action methods gather the affected layers through
 * GroupMembers, take session.Checkpoint before changing anything and end with RefreshUI. Alignment
 * methods turn bounds into an offset and hand it to MoveGroupOnCanvas. Recoverable problems go to
 * status.Text, and exceeded limits throw InvalidOperationException.
 */
using System.Text.Json;
using SD = System.Drawing;

namespace DirtyRaster;

internal sealed partial class Editor : Form
{
    /// <summary>
    /// Index is the 0-based level and only the sign of step matters. The method removes the member
    /// block and reinserts it past the adjacent sibling, which is one layer or a whole sibling
    /// subtree. Example with layers [A,B,C,D]: moving B,C up gives insert 3 and neighbor D, removal
    /// leaves [A,D], and insertion at 1+1 gives [A,D,B,C].
    /// </summary>
    private void MoveGroup(int index, int step)
    {
        if (Current is not { } session || Active is not { } layer ||
            layer.GroupPath is not { } path || (uint)index >= (uint)path.Length) return;
        List<Layer> layers = session.Doc.Layers;
        Layer[] members = GroupMembers(session, layer, index + 1);
        // The positions of the first and last returned members must enclose exactly members.Length
        // slots, otherwise other layers sit inside the block.
        int first = layers.IndexOf(members[0]), last = layers.IndexOf(members[^1]);
        if (last - first + 1 != members.Length)
        {
            status.Text = "Move requires the group layers to be adjacent.";
            return;
        }
        // This is the slot just beyond the block in the direction of the move.
        int insert = step > 0 ? last + 1 : first - 1;
        // For a nested group the slot must still belong to the parent group (GroupMembers at depth
        // index), so a move never leaves the parent.
        if (insert < 0 || insert >= layers.Count ||
            (index > 0 && !GroupMembers(session, layer, index).Contains(layers[insert])))
        {
            status.Text = "The group is already at the edge of its parent.";
            return;
        }
        Layer neighbor = layers[insert];
        // If the neighbor has a group at this same level, its whole group moves past as a unit. An
        // ungrouped or shallower neighbor counts as a single layer.
        Layer[] neighborSiblings = neighbor.GroupPath is { Length: > 0 } paths && paths.Length > index
            ? GroupMembers(session, neighbor, index + 1)
            : [neighbor];
        int neighborFirst = layers.IndexOf(neighborSiblings[0]);
        int neighborLast = layers.IndexOf(neighborSiblings[^1]);
        // The neighbor block must be contiguous and must start (step up) or end (step down) at the
        // insert slot.
        if (neighborLast - neighborFirst + 1 != neighborSiblings.Length ||
            (step > 0 ? neighborFirst != insert : neighborLast != insert))
        {
            status.Text = "Move requires the neighboring group layers to be adjacent.";
            return;
        }
        session.Checkpoint();
        layers.RemoveRange(first, members.Length);
        // Stepping up moves above the next whole subtree. Stepping down lands
        // immediately below the subtree now occupying the original layer's slot.
        layers.InsertRange(step > 0 ? first + neighborSiblings.Length : neighborFirst, members);
        // Indices shifted, so the selection is pointed back at the active layer.
        session.Doc.Selected = layers.IndexOf(layer);
        RefreshUI();
    }
    private void ChooseMoveGroup(int step)
    {
        // A negative index from ChooseGroupLevel means no group or a cancelled dialog, and then
        // nothing moves.
        if (ChooseGroupLevel(step > 0 ? "Move group up" : "Move group down") is var index and >= 0) MoveGroup(index, step);
    }
    private void ChooseDuplicateGroup()
    {
        if (ChooseGroupLevel("Duplicate group") is var index and >= 0) DuplicateGroup(index);
    }
    /// <summary>
    /// Returns the 0-based level index, or -1 when there is no group or the dialog is cancelled.
    /// As in ChooseUngroup, the dialog appears only when there is more than one level.
    /// </summary>
    private int ChooseGroupLevel(string title)
    {
        string[]? path = Active?.GroupPath;
        if (path is not { Length: > 0 }) { status.Text = "Select a layer inside a group first."; return -1; }
        if (path.Length == 1) return 0;
        using var o = new Options(this, title);
        using var group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Item i is the path prefix ending at level i, so SelectedIndex equals the 0-based level.
        for (int i = 1; i <= path.Length; i++) group.Items.Add(string.Join(" / ", path.Take(i)));
        // The innermost level is preselected.
        group.SelectedIndex = path.Length - 1;
        o.Field("Group", group);
        return o.Apply(this) ? group.SelectedIndex : -1;
    }
    /// <summary>
    /// Puts the active layer and the layer below it into a new innermost group. Both must already
    /// share the same parent group, or both be ungrouped. The new level has no mask, opacity or
    /// blend mode of its own, so the composite does not change.
    /// </summary>
    private void GroupWithLayerBelow(string? name = null)
    {
        if (Current is not { } session || Active is not { } layer || session.Doc.Selected < 1) { status.Text = "Select a layer above another layer first."; return; }
        // The name is checked before any change, so an invalid name throws with nothing recorded.
        name = GroupName(name ?? "Group");
        var below = session.Doc.Layers[session.Doc.Selected - 1];
        EnsureGroupIds(session, layer);
        EnsureGroupIds(session, below);
        // Ids are compared, not names, so two distinct groups that share a name do not count as
        // one parent. Two ungrouped layers compare as equal empty sequences.
        if (!(layer.GroupIds ?? []).SequenceEqual(below.GroupIds ?? []))
        {
            status.Text = "Group only layers that share the same parent group.";
            return;
        }
        // With at most 63 levels before the new one, a layer ends with at most 64. The check runs
        // before Checkpoint.
        if (layer.GroupPath?.Length >= 64) throw new InvalidOperationException("Groups can be nested up to 64 levels.");
        session.Checkpoint();
        // Both layers get the same new id, and that shared id is what makes them one group.
        string id = Guid.NewGuid().ToString("N");
        foreach (var member in new[] { below, layer })
        {
            // New arrays, one level longer, so arrays shared with other layers stay untouched.
            // Per-level values that exist gain an empty entry to keep their lengths equal.
            member.GroupPath = [.. member.GroupPath ?? [], name];
            member.GroupIds = [.. member.GroupIds ?? [], id];
            if (member.GroupMasks is { } masks) member.GroupMasks = [.. masks, null];
            if (member.IsolatedGroupOpacity is { } isolated) member.IsolatedGroupOpacity = [.. isolated, null];
            if (member.PassThroughGroupOpacity is { } passThrough) member.PassThroughGroupOpacity = [.. passThrough, null];
            if (member.GroupBlendModes is { } modes) member.GroupBlendModes = [.. modes, null];
        }
        RefreshUI();
    }
    /// <summary>
    /// Group names are trimmed and must keep 1 to 255 characters, as a saved project requires.
    /// </summary>
    private static string GroupName(string name)
    {
        string result = name.Trim();
        // Example: "  Sky  " becomes "Sky". A name of only spaces trims to length 0 and throws.
        // Length counts UTF-16 code units.
        if (result.Length is < 1 or > 255) throw new InvalidOperationException("Enter a group name of 1–255 characters.");
        return result;
    }
    private void ChooseRenameGroup()
    {
        string[]? path = Active?.GroupPath;
        if (path is not { Length: > 0 }) { status.Text = "Select a layer inside a group first."; return; }
        using var o = new Options(this, "Rename group");
        using var group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        for (int i = 1; i <= path.Length; i++) group.Items.Add(string.Join(" / ", path.Take(i)));
        group.SelectedIndex = path.Length - 1;
        // With a single level the combo box stays hidden, but its preselected index still picks
        // that level.
        if (path.Length > 1) o.Field("Group", group);
        // MaxLength matches the 255-character limit that GroupName enforces.
        using var name = new TextBox { Text = path[^1], MaxLength = 255 };
        // Picking another level loads that level's current name into the text box.
        group.SelectedIndexChanged += (_, _) => name.Text = path[group.SelectedIndex];
        o.Field("Name", name);
        // The combo box lists levels from the outside in, so the 1-based depth is the index + 1.
        if (o.Apply(this)) RenameGroup(group.SelectedIndex + 1, name.Text);
    }
    /// <summary>
    /// Depth is 1-based. Only the names change; group ids and masks stay, so the group keeps its
    /// identity.
    /// </summary>
    private void RenameGroup(int depth, string name)
    {
        if (Current is not { } session || Active is not { } layer ||
            layer.GroupPath is not { } path || depth < 1 || depth > path.Length) return;
        // Validation throws before Checkpoint, so a bad name leaves no undo entry.
        name = GroupName(name);
        var members = GroupMembers(session, layer, depth);
        session.Checkpoint();
        foreach (var member in members)
        {
            // A copy is edited because writing into the existing array would also rename the group
            // in any layer that shares that array.
            var renamed = member.GroupPath!.ToArray();
            renamed[depth - 1] = name;
            member.GroupPath = renamed;
        }
        RefreshUI();
    }
    private void ChooseMoveGroupOnCanvas()
    {
        string[]? path = Active?.GroupPath;
        if (path is not { Length: > 0 }) { status.Text = "Select a layer inside a group first."; return; }
        using var o = new Options(this, "Move group on canvas");
        using var group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        for (int i = 1; i <= path.Length; i++) group.Items.Add(string.Join(" / ", path.Take(i)));
        group.SelectedIndex = path.Length - 1;
        if (path.Length > 1) o.Field("Group", group);
        // Offsets are limited to ±262144 pixels. OffsetLayerBounds still throws if the result
        // overflows int bounds.
        var x = o.Number("Horizontal offset (px)", 0, -262144, 262144);
        var y = o.Number("Vertical offset (px)", 0, -262144, 262144);
        // The 0-based level is passed on, and the values are truncated to whole pixels.
        if (o.Apply(this)) MoveGroupOnCanvas(group.SelectedIndex, (int)x.Value, (int)y.Value);
    }
    private void ChooseAlignGroup(bool toSelection) => ChooseAlignment(
        toSelection ? AlignmentTarget.Selection : AlignmentTarget.Canvas, group: true);
    private void ChooseAlignLayer(bool toSelection) => ChooseAlignment(
        toSelection ? AlignmentTarget.Selection : AlignmentTarget.Canvas, group: false);
    private void ChooseAlignLayerToLayer() => ChooseAlignment(AlignmentTarget.Layer, group: false);
    private void ChooseAlignGroupToLayer() => ChooseAlignment(AlignmentTarget.Layer, group: true);
    private void ChooseAlignGroupToGroup() => ChooseAlignment(AlignmentTarget.Group, group: true);
    private void ChooseAlignment(AlignmentTarget target, bool group)
    {
        if (Current is not { } session) return;
        bool toSelection = target == AlignmentTarget.Selection;
        if (toSelection && session.Selection is null) { status.Text = "Make a selection on the canvas first."; return; }
        string[] path = Active?.GroupPath ?? [];
        if (group && path.Length == 0) { status.Text = "Select a layer inside a group first."; return; }
        // Active?.Locked != false is true both for a locked layer and when no layer is active.
        if (!group && Active?.Locked != false) { status.Text = "Select an unlocked layer."; return; }
        string kind = group ? "group" : "layer";
        // The title comes from the enum name, for example "Align group to canvas".
        using var o = new Options(this, "Align " + kind + " to " + target.ToString().ToLowerInvariant());
        using var groupChoice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        using var reference = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        using var horizontal = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        using var vertical = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        (Layer Layer, int Depth)[] targets = [];
        if (group)
        {
            for (int i = 1; i <= path.Length; i++) groupChoice.Items.Add(string.Join(" / ", path.Take(i)));
            groupChoice.SelectedIndex = path.Length - 1;
            if (path.Length > 1) o.Field("Group", groupChoice);
        }
        bool toGroup = target == AlignmentTarget.Group;
        string missingTargets = toGroup
            ? "Choose a reference group that shares no layers with the moving group."
            : group ? "Choose a layer outside the group as an alignment reference."
            : "Add another layer to use as an alignment reference.";
        if (target is AlignmentTarget.Layer or AlignmentTarget.Group)
        {
            // The excluded layers depend on the chosen group level, so the reference list is
            // rebuilt whenever that level changes. Entry i of targets always matches item i of the
            // reference combo box.
            void RefreshTargets()
            {
                Layer[] excluded = group ? GroupMembers(session, Active!, groupChoice.SelectedIndex + 1) : [Active!];
                reference.Items.Clear();
                if (toGroup)
                {
                    var refs = GroupAlignmentReferences(session, excluded);
                    targets = [.. refs.Select(item => (item.Layer, item.Depth))];
                    foreach (var item in refs)
                        reference.Items.Add(string.Join(" / ", item.Layer.GroupPath!.Take(item.Depth)) +
                            " (layer " + (item.Index + 1) + ", " + item.Layer.Name + ")");
                }
                else
                {
                    // Plain layer references use depth 0, a value the layer-alignment paths never
                    // read.
                    targets = [.. session.Doc.Layers.Where(item => !excluded.Contains(item)).Select(item => (item, 0))];
                    foreach (var item in targets)
                        reference.Items.Add((session.Doc.Layers.IndexOf(item.Layer) + 1) + ": " + item.Layer.Name);
                }
                reference.SelectedIndex = targets.Length > 0 ? 0 : -1;
            }
            RefreshTargets();
            // With no reference available the dialog is never shown.
            if (targets.Length == 0) { status.Text = missingTargets; return; }
            // The handler is attached after the first fill, so the first fill is not repeated.
            groupChoice.SelectedIndexChanged += (_, _) => RefreshTargets();
            o.Field(toGroup ? "Reference group" : "Reference layer", reference);
        }
        AddAlignmentFields(o, horizontal, vertical);
        if (!o.Apply(this)) return;
        if (target is AlignmentTarget.Layer or AlignmentTarget.Group)
        {
            // The check runs again because a changed group level can leave the reference list
            // empty.
            if (reference.SelectedIndex < 0) { status.Text = missingTargets; return; }
            var selected = targets[reference.SelectedIndex];
            if (toGroup) AlignGroupToGroup(groupChoice.SelectedIndex, selected.Layer, selected.Depth,
                horizontal.SelectedIndex, vertical.SelectedIndex);
            else if (group) AlignGroupToLayer(groupChoice.SelectedIndex, selected.Layer,
                horizontal.SelectedIndex, vertical.SelectedIndex);
            else AlignLayerToLayer(selected.Layer, horizontal.SelectedIndex, vertical.SelectedIndex);
        }
        else if (group) AlignGroup(groupChoice.SelectedIndex, horizontal.SelectedIndex, vertical.SelectedIndex,
            toSelection);
        else AlignLayer(horizontal.SelectedIndex, vertical.SelectedIndex, toSelection);
    }
    /// <summary>
    /// Lists each group usable as an alignment reference once, as its first layer in document
    /// order, that layer's index and the group's 1-based depth.
    /// </summary>
    private static (Layer Layer, int Index, int Depth)[] GroupAlignmentReferences(
        Session session, Layer[] excluded)
    {
        // Ids are the key when present. Otherwise the JSON array of names is used, which keeps
        // ["a/b"] and ["a","b"] apart where a "/" join would not.
        static string Key(Layer layer, int depth) => layer.GroupIds is { } ids
            ? string.Join("/", ids.Take(depth))
            : JsonSerializer.Serialize(layer.GroupPath!.Take(depth));
        var seen = new HashSet<string>();
        // Every group prefix of an excluded layer is marked as seen. This drops the moving group
        // itself, its ancestors and any group that holds an excluded layer. Example: excluding a
        // layer in G/H hides G and G/H but still lists G/K.
        foreach (var item in excluded)
            for (int depth = 1; depth <= item.GroupPath!.Length; depth++) seen.Add(Key(item, depth));
        var references = new List<(Layer Layer, int Index, int Depth)>();
        for (int index = 0; index < session.Doc.Layers.Count; index++)
        {
            var layer = session.Doc.Layers[index];
            for (int depth = 1; depth <= (layer.GroupPath?.Length ?? 0); depth++)
            {
                // HashSet.Add returns false for a key already present, so every later layer of an
                // already-listed group is skipped.
                if (!seen.Add(Key(layer, depth))) continue;
                references.Add((layer, index, depth));
            }
        }
        return [.. references];
    }
    private static void AddAlignmentFields(Options options, ComboBox horizontal, ComboBox vertical)
    {
        horizontal.Items.AddRange(["Keep position", "Left", "Center", "Right"]);
        vertical.Items.AddRange(["Keep position", "Top", "Middle", "Bottom"]);
        // Index 0 keeps the position and indexes 1 to 3 match the cases of AlignmentOffset.
        // Center/Middle is the default.
        horizontal.SelectedIndex = vertical.SelectedIndex = 2;
        options.Field("Horizontal", horizontal);
        options.Field("Vertical", vertical);
    }
    /// <summary>
    /// Start and end are the moving object's span, and edge and extent are the target's origin and
    /// size. Example for center: span 10..30 and target 0 with extent 100 give 0 + floor(80/2) - 10
    /// = 30, which moves the span to 40..60. Floor rounds an odd negative difference down, so -5
    /// gives -3.
    /// </summary>
    private static long AlignmentOffset(long start, long end, long edge, long extent, int alignment) => alignment switch
    {
        1 => edge - start,
        2 => edge + (long)Math.Floor((extent - (end - start)) / 2d) - start,
        3 => edge + extent - end,
        _ => 0,
    };
    private void AlignLayer(int horizontal, int vertical, bool toSelection)
    {
        if (Current is not { } session || Active is not { Locked: false } layer) return;
        SD.Rectangle target = toSelection
            ? CanvasSelectionBounds(session)
            : new SD.Rectangle(0, 0, session.Doc.Width, session.Doc.Height);
        // An empty target, such as an empty selection bounds, stops the command before any change.
        if (target.IsEmpty) { status.Text = "Make a selection on the canvas first."; return; }
        AlignLayerToBounds(layer, target, horizontal, vertical);
    }
    private void AlignLayerToLayer(Layer target, int horizontal, int vertical)
    {
        if (Current is not { } session || Active is not { } layer) return;
        // The checks run again after the dialog: the target must still be in the document, must be
        // a different layer and the layer must be unlocked.
        if (layer.Locked || ReferenceEquals(layer, target) || !session.Doc.Layers.Contains(target)) return;
        AlignLayerToBounds(layer, target.Bounds, horizontal, vertical);
    }
    private void AlignLayerToBounds(Layer layer, SD.Rectangle target, int horizontal, int vertical)
    {
        SD.Rectangle bounds = layer.Bounds;
        // Right and bottom edges are computed in long so that X + Width cannot overflow int.
        long dx = AlignmentOffset(bounds.X, bounds.X + (long)bounds.Width, target.X, target.Width, horizontal);
        long dy = AlignmentOffset(bounds.Y, bounds.Y + (long)bounds.Height, target.Y, target.Height, vertical);
        // A zero offset returns early and does not call ChangeLayer.
        if (dx == 0 && dy == 0) return;
        // Throws OverflowException when the moved rectangle no longer fits int coordinates.
        var aligned = OffsetLayerBounds(bounds, dx, dy);
        ChangeLayer(item => item.Bounds = aligned, false);
    }
    private void AlignGroup(int index, int horizontal, int vertical, bool toSelection = false)
    {
        if (Current is not { } session || Active is not { } layer ||
            layer.GroupPath is not { } path || (uint)index >= (uint)path.Length) return;
        Layer[] members = GroupMembers(session, layer, index + 1);
        SD.Rectangle target = toSelection
            ? CanvasSelectionBounds(session)
            : new SD.Rectangle(0, 0, session.Doc.Width, session.Doc.Height);
        if (target.IsEmpty) { status.Text = "Make a selection on the canvas first."; return; }
        AlignGroupToBounds(index, members, target, horizontal, vertical);
    }
    private void AlignGroupToLayer(int index, Layer target, int horizontal, int vertical)
    {
        if (Current is not { } session || Active is not { } layer ||
            layer.GroupPath is not { } path) return;
        // The reference layer must still be in the document after the dialog.
        if ((uint)index >= (uint)path.Length || !session.Doc.Layers.Contains(target)) return;
        Layer[] members = GroupMembers(session, layer, index + 1);
        // A reference layer inside the moving group is refused without a message.
        if (members.Contains(target)) return;
        AlignGroupToBounds(index, members, target.Bounds, horizontal, vertical);
    }
    /// <summary>
    /// Index is the 0-based level of the moving group and depth the 1-based depth of the reference
    /// group. A reference group that shares a layer with the moving one is refused without a
    /// checkpoint.
    /// </summary>
    private void AlignGroupToGroup(int index, Layer reference, int depth, int horizontal, int vertical)
    {
        if (Current is not { } session || Active is not { } layer ||
            layer.GroupPath is not { } path || (uint)index >= (uint)path.Length || !session.Doc.Layers.Contains(reference)) return;
        Layer[] members = GroupMembers(session, layer, index + 1);
        Layer[] references = GroupMembers(session, reference, depth);
        // Any overlap is refused, and so is an empty reference set, which GroupExtents could not
        // measure.
        if (references.Length == 0 || references.Any(members.Contains))
        {
            status.Text = "Choose a reference group that shares no layers with the moving group.";
            return;
        }
        AlignGroupToExtents(index, members, GroupExtents(references), horizontal, vertical);
    }
    /// <summary>
    /// Gives the union box of the members as left/top minimum and right/bottom maximum, in long.
    /// Min and Max throw on an empty array.
    /// </summary>
    private static (long Left, long Top, long Right, long Bottom) GroupExtents(Layer[] members) => (
        members.Min(layer => layer.Bounds.X), members.Min(layer => layer.Bounds.Y),
        members.Max(layer => (long)layer.Bounds.X + layer.Bounds.Width),
        members.Max(layer => (long)layer.Bounds.Y + layer.Bounds.Height));
    private void AlignGroupToBounds(int index, Layer[] members, SD.Rectangle target, int horizontal, int vertical)
    {
        AlignGroupToExtents(index, members,
            (target.X, target.Y, (long)target.X + target.Width, (long)target.Y + target.Height), horizontal, vertical);
    }
    private void AlignGroupToExtents(int index, Layer[] members, (long X, long Y, long Right, long Bottom) target,
        int horizontal, int vertical)
    {
        var (left, top, right, bottom) = GroupExtents(members);
        // The target width is derived as Right minus X, matching the tuple that AlignGroupToBounds
        // builds.
        long dx = AlignmentOffset(left, right, target.X, target.Right - target.X, horizontal);
        long dy = AlignmentOffset(top, bottom, target.Y, target.Bottom - target.Y, vertical);
        MoveGroupOnCanvas(index, dx, dy);
    }
    /// <summary>
    /// Returns the rectangle moved by dx, dy with its size kept. The checked casts and additions
    /// throw OverflowException if the new position or the right or bottom edge falls outside int.
    /// </summary>
    private static SD.Rectangle OffsetLayerBounds(SD.Rectangle bounds, long dx, long dy)
    {
        int x = checked((int)(bounds.X + dx));
        int y = checked((int)(bounds.Y + dy));
        // The sums are discarded and serve only to check that the edges still fit int.
        _ = checked(x + bounds.Width);
        _ = checked(y + bounds.Height);
        return new(x, y, bounds.Width, bounds.Height);
    }
    private void MoveGroupOnCanvas(int index, long dx, long dy)
    {
        // A zero offset, a missing session or layer, or a level outside the path ends the call
        // with no checkpoint.
        if (dx == 0 && dy == 0 || Current is not { } session || Active is not { } layer ||
            layer.GroupPath is not { } path || (uint)index >= (uint)path.Length) return;
        Layer[] members = GroupMembers(session, layer, index + 1);
        // One locked member blocks the whole move.
        if (members.Any(member => member.Locked)) { status.Text = "Unlock all layers in the group before moving it."; return; }
        var movedMasks = new Dictionary<string, GroupRasterMask>();
        // A single GroupMaskOffset instance supplies Offset for every member, so its movedMasks
        // dictionary is shared across all members. ToArray computes every result before
        // Checkpoint, so an exception here escapes before any checkpoint or layer change.
        var targets = members.Select(new GroupMaskOffset { index = index, movedMasks = movedMasks, dx = dx, dy = dy }.Offset).ToArray();
        session.Checkpoint();
        // Each member gets its new bounds and the mask array returned for it.
        foreach (var (member, bounds, masks) in targets)
        {
            member.Bounds = bounds;
            member.GroupMasks = masks;
        }
        RefreshUI();
    }
    private void DuplicateGroup(int index)
    {
        if (Current is not { } session || Active is not { } layer ||
            layer.GroupPath is not { } path || (uint)index >= (uint)path.Length) return;
        var layers = session.Doc.Layers;
        var members = GroupMembers(session, layer, index + 1);
        // Check before cloning image-bearing layers or creating an undo
        // snapshot.
        if (layers.Count + members.Length > 1024)
            throw new InvalidOperationException("A page can contain up to 1,024 layers.");
        // The current mask count and the masks of the members to be copied must together stay
        // within 1,024.
        if (CountGroupMasks(layers, 0) + CountGroupMasks(members, index) > 1024)
            throw new InvalidOperationException("A page can contain up to 1,024 group masks.");
        // The copy goes directly above the last member.
        int insert = layers.IndexOf(members[^1]) + 1;
        // The name is cut to 250 code units, and a trailing high surrogate is dropped so no
        // surrogate pair is split. Adding " copy" then keeps at most 255 characters: a
        // 255-character name becomes 250 + 5.
        string copyName = path[index][..Math.Min(path[index].Length, 250)];
        if (copyName.Length > 0 && char.IsHighSurrogate(copyName[^1]))
            copyName = copyName[..^1];
        copyName = copyName.TrimEnd() + " copy";
        var copiedMembers = new List<Layer>(members.Length);
        var copiedMasks = new Dictionary<string, GroupRasterMask>();
        try
        {
            foreach (var item in members)
            {
                var copy = item.Duplicate(item.Name);
                copiedMembers.Add(copy);
                var masks = copy.GroupMasks;
                if (masks is not null)
                {
                    // Only levels at and inside the copied group get new masks. Outer levels stay
                    // as they are, because the copy stays in those parent groups.
                    for (int k = index; k < masks.Length; k++)
                    {
                        if (masks[k] is not { } mask) continue;
                        var ids = item.GroupIds!;
                        // Masks are cloned once per group id, so copies in the same inner group
                        // share one clone, and its Samples array is separate from the source.
                        if (!copiedMasks.TryGetValue(ids[k], out var copiedMask))
                        {
                            copiedMasks[ids[k]] = copiedMask = mask with { Samples = mask.Samples.ToArray() };
                        }
                        masks[k] = copiedMask;
                    }
                }
            }
            // Checkpoint runs inside the try, so a failure there also disposes the copies before
            // the exception is rethrown.
            session.Checkpoint();
        }
        catch
        {
            foreach (var copy in copiedMembers) copy.Dispose();
            throw;
        }

        // A copied group is independent: give its internal group depths new
        // runtime identities.
        EnsureGroupIds(session, layer);
        // Maps each old id to one new id, so all copies of one inner group stay together and
        // remain apart from the source group.
        var copiedIds = new Dictionary<string, string>();
        for (int i = 0; i < members.Length; i++)
        {
            var original = members[i].GroupIds!;
            var copy = copiedMembers[i];
            copy.GroupPath![index] = copyName;
            // The range creates a new array, so the source layer's ids are not overwritten.
            copy.GroupIds = original[..original.Length];
            // Levels below index keep their original ids, so the copy stays inside the same parent
            // groups.
            for (int k = index; k < original.Length; k++)
            {
                if (!copiedIds.TryGetValue(original[k], out var id))
                    copiedIds[original[k]] = id = Guid.NewGuid().ToString("N");
                copy.GroupIds[k] = id;
            }
        }
        layers.InsertRange(insert, copiedMembers);
        // The copy of the active layer is selected: the insert slot plus the active layer's
        // position among the members.
        session.Doc.Selected = insert + Array.IndexOf(members, layer);
        session.EditMask = false;
        RefreshUI();
    }
    private void ChooseUngroup()
    {
        string[]? path = Active?.GroupPath;
        if (path is not { Length: > 0 }) { status.Text = "Select a layer inside a group first."; return; }
        // The innermost level is the default, and the dialog is skipped when only one level
        // exists.
        int index = path.Length - 1;
        if (path.Length > 1)
        {
            using var o = new Options(this, "Ungroup");
            using var group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            for (int i = 1; i <= path.Length; i++) group.Items.Add(string.Join(" / ", path.Take(i)));
            group.SelectedIndex = index;
            o.Field("Group", group);
            if (!o.Apply(this)) return;
            index = group.SelectedIndex;
        }
        Ungroup(index);
    }
    // Remove one group level. Deeper group levels and their mask slots move up
    // by one.
    private void Ungroup(int index)
    {
        if (Current is not { } session || Active is not { } item ||
            item.GroupPath is not { } path || (uint)index >= (uint)path.Length) return;
        var members = GroupMembers(session, item, index + 1);
        session.Checkpoint();
        EnsureGroupIds(session, item);
        var removal = new GroupDepthRemoval { index = index };
        foreach (var layer in members)
        {
            layer.GroupPath = removal.Remove(layer.GroupPath);
            layer.GroupIds = removal.Remove(layer.GroupIds);
            layer.IsolatedGroupOpacity = removal.Remove(layer.IsolatedGroupOpacity);
            layer.PassThroughGroupOpacity = removal.Remove(layer.PassThroughGroupOpacity);
            layer.GroupBlendModes = removal.Remove(layer.GroupBlendModes);
            layer.GroupMasks = removal.Remove(layer.GroupMasks);
        }
        // GroupMaskIndex is a 0-based level. Editing stops if that level is removed, and deeper
        // levels move up by one. Example: editing level 2 while removing level 0 gives 1.
        if (session.GroupMaskIndex == index)
            session.GroupMaskIndex = -1;
        else if (session.GroupMaskIndex > index)
            session.GroupMaskIndex--;
        RefreshUI();
    }
    private void ChooseGroupVisibility(bool visible)
    {
        string[]? path = Active?.GroupPath;
        if (path is not { Length: > 0 }) { status.Text = "Select a layer inside a group first."; return; }
        // Depth is 1-based here, unlike the 0-based index in ChooseUngroup.
        int depth = path.Length;
        if (depth > 1)
        {
            using var o = new Options(this, visible ? "Show group layers" : "Hide group layers");
            using var group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            for (int i = 1; i <= depth; i++) group.Items.Add(string.Join(" / ", path.Take(i)));
            group.SelectedIndex = depth - 1;
            o.Field("Group", group);
            if (!o.Apply(this)) return;
            depth = group.SelectedIndex + 1;
        }
        SetGroupVisibility(depth, visible);
    }
    private void ChooseGroupMask() => ChooseGroupMask(GroupMaskAction.Edit);
    private void ChooseGroupMask(GroupMaskAction action)
    {
        if (Current is not { } session) return;
        // Running Edit while a group mask is being edited ends that editing, so the command acts
        // as a toggle.
        if (action == GroupMaskAction.Edit && session.GroupMaskIndex >= 0)
        {
            session.GroupMaskIndex = -1;
            RefreshUI();
            return;
        }
        if (Active?.GroupPath is not { } path || Active.GroupMasks is not { } masks)
        {
            status.Text = "Select a layer inside a group with a raster mask.";
            return;
        }
        // Collects the levels that carry a mask. Edit also requires non-zero size and samples,
        // while the other actions accept any mask present.
        int[] paintable = Enumerable.Range(0, masks.Length).Where(index =>
            masks[index] is { } mask && (action != GroupMaskAction.Edit ||
                (mask.Width > 0 && mask.Height > 0 && mask.Samples.Length > 0)))
            .ToArray();
        if (paintable.Length == 0) { status.Text = "This group has no paintable raster mask."; return; }
        // The innermost qualifying level is the default.
        int index = paintable[^1];
        // SelectRange always needs the dialog for its range fields, even with a single level.
        if (paintable.Length > 1 || action == GroupMaskAction.SelectRange)
        {
            using var o = new Options(this, action switch
            {
                GroupMaskAction.Toggle => "Toggle group mask",
                GroupMaskAction.Invert => "Invert group mask",
                GroupMaskAction.Remove => "Remove group mask",
                GroupMaskAction.SelectPixels => "Select group mask pixels",
                GroupMaskAction.SelectRange => "Group mask coverage range",
                _ => "Edit group mask",
            });
            using var group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Each entry is the path up to level depth, so combo index i maps back to
            // paintable[i].
            foreach (int depth in paintable) group.Items.Add(string.Join(" / ", path.Take(depth + 1)));
            group.SelectedIndex = paintable.Length - 1;
            if (paintable.Length > 1) o.Field("Group", group);
            var (minimum, maximum) = action == GroupMaskAction.SelectRange
                ? OpacityRangeFields(o, true)
                : default;
            if (!o.Apply(this)) return;
            if (action == GroupMaskAction.SelectRange)
            {
                var (low, high) = ReadOpacityRange(minimum, maximum);
                SelectGroupMaskPixels(paintable[group.SelectedIndex], low, high);
                return;
            }
            index = paintable[group.SelectedIndex];
        }
        if (action == GroupMaskAction.Toggle) { ToggleGroupMask(index); return; }
        if (action == GroupMaskAction.Invert) { InvertGroupMask(index); return; }
        if (action == GroupMaskAction.Remove) { RemoveGroupMask(index); return; }
        if (action == GroupMaskAction.SelectPixels) { SelectGroupMaskPixels(index); return; }
        // Layer-mask editing is turned off so that brush strokes go to the chosen group mask.
        session.EditMask = false;
        session.GroupMaskIndex = index;
        UseTool("Brush");
        RefreshUI();
    }
    private void SelectGroupMaskPixels(int index, int minimum = 1, int maximum = 255)
    {
        if (Current is not { } session || Active?.GroupMasks is not { } masks ||
            (uint)index >= (uint)masks.Length || masks[index] is not { } mask) return;
        var area = new SD.Rectangle(0, 0, session.Doc.Width, session.Doc.Height);
        // With maximum 255 and minimum at most 255 minus Density, the whole canvas is selected
        // without testing pixels. Example: Density 200 and the default minimum 1 give 1 <= 55, so
        // the whole canvas is taken.
        if (minimum <= 255 - mask.Density && maximum == 255)
        {
            SetSelection(new SD.Region(area));
            return;
        }
        // The copy clears Disabled so coverage is read even from a mask that is toggled off. The
        // stored mask is unchanged.
        var visible = mask with { Disabled = false };
        // Both ends of the range are inclusive.
        SelectMatchingPixels(area, (x, y) => visible.Coverage(x, y) is var coverage && coverage >= minimum && coverage <= maximum,
            "No group mask pixels match the selected coverage.");
    }
}
