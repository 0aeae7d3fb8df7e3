using System;
namespace Evdevo.BrisaRa
{
	/// <summary>
	/// Mutable holder for a locked pixel region; Scan0 points at the first row and each row is
	/// Stride bytes apart.
	/// </summary>
	public class BitmapDataImpl : IBitmapData
	{
		public PixelModel PixelModel { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public int Stride { get; set; }

		public IntPtr Scan0 { get; set; }
	}
}
