/*
 * Keeps editor preferences in an init-only record and inverts pixel colours for image adjustments.
 */
namespace DirtyRaster;

internal sealed partial class Editor : Form
{
	private sealed partial record Settings
	{
		private string format = Format;
		private int quality = Quality;
		private int ink = Ink;
		private bool wheelZoom = WheelZoom;

		public string Format
		{
			get => format;
			init => format = value;
		}

		public int Quality
		{
			get => quality;
			init => quality = value;
		}

		public int Ink
		{
			get => ink;
			init => ink = value;
		}

		public bool WheelZoom
		{
			get => wheelZoom;
			init => wheelZoom = value;
		}

		/// <summary>
		/// Values come out in this fixed order, so positional deconstruction must list variables
		/// the same way.
		/// </summary>
		public void Deconstruct(out int BrushSize, out string Format, out int Quality, out int Ink, out bool WheelZoom)
		{
			BrushSize = this.BrushSize;
			Format = this.Format;
			Quality = this.Quality;
			Ink = this.Ink;
			WheelZoom = this.WheelZoom;
		}
	}

	internal static (int R, int G, int B, int A) AdjustInvertPixel(int r, int g, int b, int a, int unused)
	{
		// Each colour channel is mirrored, so red 200 becomes 55; alpha passes through unchanged
		// and the fifth argument is not read.
		return (255 - r, 255 - g, 255 - b, a);
	}
}
