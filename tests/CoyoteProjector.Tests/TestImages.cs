using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace CoyoteProjector.Tests
{
	/// <summary>
	/// A small bitmap with a few coloured pixels, and the check that another image holds the same
	/// </summary>
	static class TestImages
	{
		public static Bitmap Make()
		{
			// Coloured corners and an off-centre pixel make a flip, crop or shift show up as a
			// mismatch.
			Bitmap bitmap = new Bitmap(7, 5, PixelFormat.Format24bppRgb);
			bitmap.SetPixel(0, 0, Color.Red);
			bitmap.SetPixel(3, 2, Color.FromArgb(10, 200, 30));
			bitmap.SetPixel(6, 4, Color.Blue);
			return bitmap;
		}

		public static void AssertSame(Bitmap expected, Image actual)
		{
			// An opened image of a type other than Bitmap throws here.
			Bitmap bitmap = (Bitmap)actual;
			Assert.Equal(expected.Size, bitmap.Size);
			for (int x = 0; x < expected.Width; x++)
				for (int y = 0; y < expected.Height; y++)
					Assert.Equal(expected.GetPixel(x, y).ToArgb(), bitmap.GetPixel(x, y).ToArgb());
		}
	}
}
