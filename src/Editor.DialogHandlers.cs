using System.Collections;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DirtyRaster;

/// <summary>
/// The raster editor window.
/// </summary>
internal sealed partial class Editor : Form
{
	/// <summary>Drives the animation export dialog: preview playback, export range and output.</summary>
	private sealed partial class ExportDialog
	{
		public Form window;
		public PictureBox view;
		public Button play;
		/// <summary>The shown frame, 1-based.</summary>
		public NumericUpDown position;
		public Label stateName;
		public NumericUpDown speed;
		public NumericUpDown hold;
		public int[] scales;
		public ComboBox exportScale;
		public NumericUpDown plays;
		/// <summary>The export range, 1-based and inclusive.</summary>
		public NumericUpDown from;
		public NumericUpDown through;
		public CheckBox trim;
		public NumericUpDown padding;
		public CheckBox previewRange;
		public CheckBox limitPreview;
		public CheckBox skipHidden;
		public Button recover;
		/// <summary>Indices of recoverable frames, used by Recover all and its count.</summary>
		public int[] supported;
		public Button export;
		public Button exportGif;
		public Button exportApng;
		public ComboBox compression;
		public Button recoverRange;
		public Button recoverAll;
		public System.Windows.Forms.Timer timer;
		/// <summary>Milliseconds per frame index; 0 times the frame by FPS.</summary>
		public int[] holds;
		public int completedPlays;
		/// <summary>When set, the next limited or range preview starts at its first playable frame.</summary>
		public bool startAtFirst = true;
		public CheckBox nameFiles;
		public List<Bitmap> frames;
		public FireworksFrameSettings[]? settings;
		public bool[] recoverable;
		public Action<Form, int[], int, int[], FireworksExportFormat, FireworksExportOptions> exportFrames;

		/// <summary>Enables the export buttons and updates the range recovery button.</summary>
		internal void UpdateExportButtons()
		{
			export.Enabled = exportGif.Enabled = exportApng.Enabled = ExportIndices().Length != 0;
			int recoverable = RecoverRangeIndices().Length;
			recoverRange.Text = $"Recover export range ({recoverable})";
			// The button is shown only when some supported frames fall outside the recoverable
			// range.
			recoverRange.Visible = recoverable != supported.Length;
			// Recovery stays off during playback, matching what OnPlayClick disables.
			recoverRange.Enabled = recoverable > 0 && !timer.Enabled;
		}

		/// <summary>Refreshes the preview and whether playback is available.</summary>
		internal void RefreshPlayback()
		{
			UpdatePreview();
			play.Enabled = FirstPlayable(PreviewFrames()) >= 0;
		}

		internal void OnPreviewOptionChanged(object sender, EventArgs e)
		{
			RefreshPlayback();
		}

		internal void OnFromChanged(object sender, EventArgs e)
		{
			// The range must keep from <= through, so raising from drags through up with it.
			if (through.Value < from.Value)
			{
				through.Value = from.Value;
			}
			UpdateExportButtons();
			if (previewRange.Checked)
			{
				RefreshPlayback();
			}
		}

		internal void OnThroughChanged(object sender, EventArgs e)
		{
			if (from.Value > through.Value)
			{
				from.Value = through.Value;
			}
			UpdateExportButtons();
			if (previewRange.Checked)
			{
				RefreshPlayback();
			}
		}

		internal void OnExportRangeChanged(object sender, EventArgs e)
		{
			// This is computed before any preview refresh. When the range preview is on,
			// RefreshPlayback recomputes it.
			play.Enabled = FirstPlayable(PreviewFrames()) >= 0;
			UpdateExportButtons();
			if (previewRange.Checked)
			{
				RefreshPlayback();
				return;
			}
			// With nothing left to play, stop the timer instead of showing an unplayable frame.
			if (!play.Enabled)
			{
				Pause();
				return;
			}
			if (timer.Enabled)
			{
				ShowFrame();
			}
		}

		internal void OnSpeedChanged(object sender, EventArgs e)
		{
			UpdateTiming();
		}

		internal void OnHoldChanged(object sender, EventArgs e)
		{
			int frame = CurrentFrame();
			// Skip unchanged holds so the timing is not rebuilt for nothing.
			if (holds[frame] == (int)hold.Value)
			{
				return;
			}
			holds[frame] = (int)hold.Value;
			UpdateTiming();
		}

		internal void OnPlayClick(object sender, EventArgs e)
		{
			if (timer.Enabled)
			{
				Pause();
				return;
			}
			// The first play of a limited or range preview jumps to the first playable frame.
			// Position is 1-based, so frame 0 shows as 1.
			if (startAtFirst && (previewRange.Checked || limitPreview.Checked && plays.Value > 0))
			{
				int first = FirstPlayable(PreviewFrames());
				if (first < 0)
				{
					return;
				}
				position.Value = first + 1;
				startAtFirst = false;
			}
			ShowFrame();
			timer.Start();
			play.Text = "Pause";
			// During a range preview the position is driven by playback and cannot be edited.
			position.Enabled = !previewRange.Checked;
			recover.Enabled = false;
			recoverAll.Enabled = false;
			recoverRange.Enabled = false;
		}

		/// <summary>Exports the selected frames in the given format.</summary>
		internal void Export(FireworksExportFormat format)
		{
			// Playback is stopped first so the timer does not advance frames while the export
			// runs.
			Pause();
			int[] frames = ExportIndices();
			// Compression choice 0 maps to true and any other choice to false.
			FireworksExportOptions options = new((int)plays.Value, scales[exportScale.SelectedIndex], trim.Checked, (int)padding.Value, compression.SelectedIndex == 0, nameFiles.Checked);
			try
			{
				exportFrames(window, frames, (int)speed.Value, holds, format, options);
			}
			catch (Exception error)
			{
				// Export errors are reported to the user and not rethrown.
				MessageBox.Show(window, error.Message, "Dirty Raster", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		internal void OnExportClick(object sender, EventArgs e)
		{
			Export(FireworksExportFormat.PngSequence);
		}

		internal void OnExportGifClick(object sender, EventArgs e)
		{
			Export(FireworksExportFormat.Gif);
		}

		internal void OnExportApngClick(object sender, EventArgs e)
		{
			Export(FireworksExportFormat.Apng);
		}

		/// <summary>Gets the frame interval for a hold count at the current speed.</summary>
		internal int FrameInterval(int hold)
		{
			return FireworksFrameInterval((int)speed.Value, hold);
		}

		internal int CurrentFrame()
		{
			return (int)position.Value - 1;
		}

		/// <summary>
		/// The export range ignores recoverability. Hidden frames are dropped only when Skip hidden
		/// is checked.
		/// </summary>
		internal int[] ExportIndices()
		{
			return FireworksExportIndices((int)from.Value, (int)through.Value, skipHidden.Checked ? settings : null);
		}

		/// <summary>The recoverable frames of the export range. Hidden frames are always left out.</summary>
		internal int[] RecoverRangeIndices()
		{
			return FireworksRangeRecoveryIndices((int)from.Value, (int)through.Value, settings, recoverable);
		}

		/// <summary>The frames playback may show: the export range when it is previewed, else all.</summary>
		internal int[] PreviewFrames()
		{
			return previewRange.Checked ? ExportIndices() : FireworksExportIndices(1, frames.Count, skipHidden.Checked ? settings : null);
		}

		/// <summary>The first frame index of the list, or -1 when nothing is playable.</summary>
		internal int FirstPlayable(int[] frames)
		{
			return frames.Length == 0 ? -1 : frames[0];
		}

		internal void ShowFrame()
		{
			int frame = CurrentFrame();
			view.Image = frames[frame];
			stateName.Text = FireworksFrameName(settings, frame) ?? "";
			hold.Value = holds[frame];
			recover.Enabled = recoverable[frame] && !timer.Enabled;
			UpdateTiming();
		}

		/// <summary>Stops playback and gives back what OnPlayClick disabled.</summary>
		internal void Pause()
		{
			timer.Stop();
			play.Text = "Play";
			position.Enabled = true;
			recover.Enabled = recoverable[CurrentFrame()];
			recoverAll.Enabled = true;
			UpdateExportButtons();
		}

		/// <summary>Times the shown frame by its hold, or by FPS without one.</summary>
		internal void UpdateTiming()
		{
			timer.Interval = FrameInterval(holds[CurrentFrame()]);
		}

		/// <summary>A changed preview counts its plays afresh from its first frame.</summary>
		internal void UpdatePreview()
		{
			completedPlays = 0;
			startAtFirst = true;
			if (timer.Enabled && FirstPlayable(PreviewFrames()) < 0)
			{
				Pause();
			}
		}

		internal void OnTick(object sender, EventArgs e)
		{
			int current = CurrentFrame();
			int first = previewRange.Checked ? (int)from.Value - 1 : 0, last = previewRange.Checked ? (int)through.Value - 1 : frames.Count - 1;
			int next = NextFireworksFrame(current, frames.Count, skipHidden.Checked ? settings : null, first, last);
			// A result of -1 means no frame in the range is visible. A finished limited preview
			// starts again from its first frame on the next Play.
			if (next < 0 || limitPreview.Checked && FireworksPlaybackFinished(current, next, (int)plays.Value, ref completedPlays))
			{
				Pause();
				completedPlays = 0;
				startAtFirst = true;
				return;
			}
			position.Value = next + 1;
		}
	}

	/// <summary>Applies a preset play count to the export dialog.</summary>
	private sealed class PlayCountPreset
	{
		public int count;
		public ExportDialog dialog;

		internal void OnClick(object sender, EventArgs e)
		{
			dialog.plays.Value = count;
		}
	}

	/// <summary>Fills the alignment reference list with the layers or groups that can be aligned to.</summary>
	private sealed class AlignmentReferences
	{
		public ComboBox reference;
		public (Layer, int)[] targets;
		public bool group;
		public Session session;
		public Editor editor;
		public ComboBox groupChoice;
		public bool toGroup;

		internal void Refresh()
		{
			(Layer, int) previous = reference.SelectedIndex < 0 ? default : targets[reference.SelectedIndex];
			Layer[] excluded = group ? GroupMembers(session, editor.Active, groupChoice.SelectedIndex + 1) : new[] { editor.Active };
			(Layer Layer, int Index, int Depth)[] candidates = toGroup
				? GroupAlignmentReferences(session, excluded)
				: session.Doc.Layers.Select((layer, index) => (layer, index, 0)).Where(entry => !excluded.Contains(entry.Item1)).ToArray();
			targets = candidates.Select(entry => (entry.Layer, entry.Depth)).ToArray();
			reference.Items.Clear();
			// List numbers are 1-based layer positions. Group entries show the group path cut to
			// the entry's depth.
			object[] names = candidates.Select(entry => $"{entry.Index + 1}. " + (toGroup ? string.Join(" / ", entry.Layer.GroupPath.Take(entry.Depth)) : entry.Layer.DisplayName)).ToArray();
			reference.Items.AddRange(names);
			reference.Enabled = targets.Length != 0;
			if (targets.Length == 0)
			{
				return;
			}
			int kept = Array.IndexOf(targets, previous);
			// Keep the previous target when it is still listed. Otherwise pick the last candidate
			// above the selected layer index, or 0 when FindLastIndex returns -1.
			reference.SelectedIndex = kept >= 0 ? kept : Math.Max(0, Array.FindLastIndex(candidates, entry => entry.Index < session.Doc.Selected));
		}

		internal void OnChanged(object sender, EventArgs e)
		{
			Refresh();
		}
	}

	/// <summary>Moves layers together with the group masks above a group depth.</summary>
	private sealed class GroupMaskOffset
	{
		public int index;
		public Dictionary<string, GroupRasterMask> movedMasks;
		public long dx;
		public long dy;

		internal GroupRasterMask[] OffsetMasks(Layer layer)
		{
			GroupRasterMask[] masks = layer.GroupMasks;
			if (masks == null)
			{
				return null;
			}
			// Work on a copy so the layer's own mask array is left untouched until the caller
			// applies it.
			GroupRasterMask[] offset = masks.ToArray();
			// Only depths from index upward move, and the masks below that depth keep their
			// position.
			for (int depth = index; depth < masks.Length; depth++)
			{
				GroupRasterMask mask = masks[depth];
				if (mask is null)
				{
					continue;
				}
				string id = layer.GroupIds[depth];
				// The dictionary is shared across layers, so each group id is offset once and
				// later layers of the same group reuse that mask instead of shifting it again.
				if (!movedMasks.TryGetValue(id, out GroupRasterMask moved))
				{
					// The checked cast throws OverflowException when the shifted position leaves
					// the int range, and Valid() rejects positions past the mask limit.
					moved = mask with { X = checked((int)(mask.X + dx)), Y = checked((int)(mask.Y + dy)) };
					if (!moved.Valid())
					{
						throw new InvalidOperationException("The offset exceeds the group mask position limit.");
					}
					movedMasks.Add(id, moved);
				}
				offset[depth] = moved;
			}
			return offset;
		}

		internal (Layer, Rectangle, GroupRasterMask[]) Offset(Layer layer)
		{
			return (layer, OffsetLayerBounds(layer.Bounds, dx, dy), OffsetMasks(layer));
		}
	}

	/// <summary>Removes one group depth from per-depth layer values.</summary>
	private sealed class GroupDepthRemoval
	{
		public int index;

		internal T[] Remove<T>(T[] values)
		{
			// With zero or one depth, removing one leaves nothing, so null stands for "no
			// per-depth values".
			if (values == null || values.Length <= 1)
			{
				return null;
			}
			T[] remaining = values.Where((_, depth) => depth != index).ToArray();
			// A result holding only nulls is also collapsed to null.
			if (!remaining.Any(value => value is not null))
			{
				return null;
			}
			return remaining;
		}
	}

	/// <summary>Reads and applies the density of a layer or group mask.</summary>
	private sealed class MaskSettings
	{
		public bool group;
		public Layer selected;
		public int[] indices;
		public ComboBox choice;
		public NumericUpDown density;
		public byte amount;

		internal int DensityPercent()
		{
			// Density is stored as 0..255 and shown as a percentage, so 128 gives 50 and 255 gives
			// 100.
			return (int)Math.Round(100 * (group ? selected.GroupMasks[indices[choice.SelectedIndex]].Density : selected.MaskDensity) / 255d);
		}

		internal int Feather()
		{
			if (!group)
			{
				return selected.FeatherRadius;
			}
			return selected.GroupMasks[indices[choice.SelectedIndex]].FeatherRadius;
		}

		internal void OnChoiceChanged(object sender, EventArgs e)
		{
			density.Value = DensityPercent();
		}

		internal void ApplyDensity(Layer layer)
		{
			layer.MaskDensity = amount;
		}
	}

	/// <summary>Reads and applies the feather radius of a layer or group mask.</summary>
	private sealed class FeatherSettings
	{
		public NumericUpDown radius;
		public MaskSettings mask;

		internal void OnChoiceChanged(object sender, EventArgs e)
		{
			radius.Value = mask.Feather();
		}

		internal void ApplyFeather(Layer layer)
		{
			layer.FeatherRadius = (int)radius.Value;
		}
	}

	/// <summary>Renders the frames of an animation export.</summary>
	private sealed class AnimationFrames
	{
		public IReadOnlyList<Picture> pages;
		public Size canvas;
		public Size size;
		public Rectangle? crop;
		public int padding;
		public int[] indices;
		public int fps;
		public int[] holds;

		internal Bitmap Render(int index)
		{
			return RenderProjectFrame(pages[index], canvas, size);
		}

		internal Bitmap RenderCropped(int index)
		{
			return CropAnimationFrame(Render(index), crop, padding);
		}

		internal (Bitmap, int) Frame(int frame)
		{
			int index = indices[frame];
			// Holds are indexed by page index, not by position in the export list.
			return (RenderCropped(index), FireworksFrameInterval(fps, holds[index]));
		}

		internal string Title(int index)
		{
			return pages[index].Title;
		}
	}

	/// <summary>Shifts bounds vertically by a group reference offset.</summary>
	private sealed class GroupReferenceShift
	{
		public int groupReferenceDy;

		internal Rectangle Shift(Rectangle bounds)
		{
			return OffsetLayerBounds(bounds, 0, groupReferenceDy);
		}
	}

	/// <summary>Recognizes the guide lines and fill marker layers of a recovered document.</summary>
	private sealed class GuideLayerCheck
	{
		public bool wide;
		public Rectangle bounds;
		public int y;
		public int fillInk;
		public int sourceAlpha;
		public int savedAlpha;

		internal bool IsGuide(Layer layer, int x, int alpha)
		{
			// A guide is an unfilled open path with a fixed width, bounds and full opacity. Its
			// stroke alpha sits in the top byte above a fixed RGB.
			if (!layer.OpenPath || layer.FillEnabled || layer.StrokeWidth != (wide ? 10 : 1) || layer.Bounds != bounds || layer.Opacity != 1f || layer.StrokeInk != (alpha << 24 | 0x999999))
			{
				return false;
			}
			if (wide && layer.Pixels.GetPixel(6, 5).A != alpha)
			{
				return false;
			}
			Point[] vertices = layer.Vertices;
			// A guide has exactly two vertices on the same row y.
			return vertices != null && vertices.Length == 2 && vertices[0] == new Point(x, y) && vertices[1] == new Point(wide ? 0 : 1250, y);
		}

		internal bool IsFillMarker(Layer layer)
		{
			return layer.Bounds == new Rectangle(396, 731, 121, 120) && layer.FillEnabled && layer.StrokeWidth == 0 && layer.Ink == fillInk
				&& layer.Pixels.GetPixel(60, 60).A == Color.FromArgb(fillInk).A;
		}

		internal bool IsSourceGuide(Layer layer)
		{
			return IsGuide(layer, wide ? 7563 : 8813, sourceAlpha);
		}

		internal bool IsSavedGuide(Layer layer)
		{
			return IsGuide(layer, 8000, savedAlpha);
		}
	}

	/// <summary>Checks that recovering a frame range kept frames, delays, text and the source PNG.</summary>
	private sealed class RangeRecoveryCheck
	{
		public byte[] original;
		public Editor editor;

		internal FireworksPage ReadPage(int index)
		{
			// Single throws unless exactly one page is read for the index.
			return FireworksPng.ReadNames(original, null, index).Pages.Single();
		}

		internal void Verify()
		{
			PageGroup project = editor.Current.Project;
			// Member 0 holds the retained source, and the recovered frames follow it.
			IEnumerable<Session> frames = project.Members.Skip(1);
			Check(frames.Select(member => member.Doc.Title).SequenceEqual(new[] { "Page 1 - frame 3 - Tab 2", "Page 1 - frame 4 - Tab 3" })
				&& ReferenceEquals(editor.Current, project.Members[1])
				&& frames.All(member => member.Doc.Layers.Any(layer => layer.Kind == "Text"))
				&& frames.Select(member => member.Doc.FrameDelayMs).SequenceEqual(new int?[] { 70, 137 })
				&& project.Members[0].Doc.FireworksSource.AsSpan().SequenceEqual(original),
				"Range recovery lost frames, delays, editable text, or the retained source PNG.");
		}
	}

	/// <summary>Finds rows of an artwork that hold visible pixels.</summary>
	private sealed class ArtworkRows
	{
		public Bitmap artwork;

		internal bool HasInk(int y)
		{
			return Enumerable.Range(0, artwork.Width).Any(x => artwork.GetPixel(x, y).A != 0);
		}
	}

	/// <summary>Finds rows in which two previews differ.</summary>
	private sealed class PreviewDifference
	{
		public Bitmap firstPreview;
		public Bitmap thirdPreview;

		internal bool RowDiffers(int y)
		{
			return Enumerable.Range(0, firstPreview.Width).Any(x => firstPreview.GetPixel(x, y) != thirdPreview.GetPixel(x, y));
		}
	}

	/// <summary>Keeps the width and height of a resize proportional.</summary>
	private sealed class ResizeRatio
	{
		public NumericUpDown height;
		public NumericUpDown width;
		public int h;
		public int w;
		public bool change;
		public CheckBox ratio;

		internal void OnWidthChanged(object sender, EventArgs e)
		{
			if (change || !ratio.Checked)
			{
				return;
			}
			change = true;
			// The change flag stops the height handler from writing width back. For example, with
			// w=800 and h=600, a width of 400 gives a height of 300, clamped to 1..16384.
			height.Value = Math.Clamp(Math.Round(width.Value * h / w), 1m, 16384m);
			change = false;
		}

		internal void OnHeightChanged(object sender, EventArgs e)
		{
			if (change || !ratio.Checked)
			{
				return;
			}
			change = true;
			// Rounding goes the other way here. With the same 800x600 ratio, a height of 301 gives
			// a width of 401.
			width.Value = Math.Clamp(Math.Round(height.Value * w / h), 1m, 16384m);
			change = false;
		}
	}

	/// <summary>Reverses the colors of a gradient on a layer.</summary>
	private sealed class GradientReversal
	{
		public ShapeGradient gradient;

		internal void Apply(Layer layer)
		{
			FireworksGradientStop[] stops = gradient.Stops;
			// Only inks are reversed, read from the original stops array, and positions stay. Inks
			// A, B, C at 0, 0.5 and 1 become C, B, A at the same positions.
			layer.Gradient = gradient with { Stops = stops.Select((stop, index) => stop with { Ink = stops[stops.Length - (index + 1)].Ink }).ToArray() };
			layer.Redraw();
		}
	}

	/// <summary>Holds the state of the layer options dialog.</summary>
	private sealed class LayerOptions
	{
		public TextBox caption;
		public ComboBox direction;
		public Color color;
		public Options options;
		public Color strokeInk;
		public Layer layer;

		internal void UpdateDirection()
		{
			// Choice 1 means right-to-left, and any other choice is left-to-right.
			caption.RightToLeft = direction.SelectedIndex == 1 ? RightToLeft.Yes : RightToLeft.No;
		}

		internal void OnDirectionChanged(object sender, EventArgs e)
		{
			UpdateDirection();
		}

		internal bool MatchesBlendMode((string, string) option)
		{
			return option.Item1 == layer.BlendMode;
		}
	}

	/// <summary>Picks the fill color in the layer options dialog.</summary>
	private sealed class FillColorPicker
	{
		public Button pick;
		public LayerOptions owner;

		internal void OnClick(object sender, EventArgs e)
		{
			using ColorDialog dialog = new() { Color = owner.color, FullOpen = true };
			// The colour is stored only on OK, and cancelling keeps the previous one.
			if (dialog.ShowDialog(owner.options) == DialogResult.OK)
			{
				pick.BackColor = owner.color = dialog.Color;
			}
		}
	}

	/// <summary>Picks the stroke color in the layer options dialog.</summary>
	private sealed class StrokeColorPicker
	{
		public Button pick;
		public LayerOptions owner;

		internal void OnClick(object sender, EventArgs e)
		{
			using ColorDialog dialog = new() { Color = owner.strokeInk, FullOpen = true };
			if (dialog.ShowDialog(owner.options) == DialogResult.OK)
			{
				pick.BackColor = owner.strokeInk = dialog.Color;
			}
		}
	}

	/// <summary>Identifies what a layer is aligned to.</summary>
	private enum AlignmentTarget
	{
		Canvas,
		Selection,
		Layer,
		Group
	}

	/// <summary>Identifies the output format of an animation export.</summary>
	private enum FireworksExportFormat
	{
		PngSequence,
		Gif,
		Apng
	}

	/// <summary>Identifies an action on a group mask.</summary>
	private enum GroupMaskAction
	{
		Edit,
		Toggle,
		Invert,
		Remove,
		SelectPixels,
		SelectRange
	}
}
