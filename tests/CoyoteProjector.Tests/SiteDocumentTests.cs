/*
 * Checks that a site file saved and reopened keeps its bitmap and aspect ratios, and that
 * CalculateAspectRatio solves two measured lines but refuses nearly parallel ones.
 */
using System.Drawing;
using System.IO;
using CoyoteProjector;
using Xunit;

namespace CoyoteProjector.Tests
{
	public class SiteDocumentTests
	{
		[Fact]
		public void SavedSiteFileOpensWithItsBitmapAndAspectRatios()
		{
			Bitmap bitmap = TestImages.Make();
			SiteDocument document = new SiteDocument();
			document.Initialize(bitmap);
			document.AspectRatioX = 2.5;
			document.AspectRatioY = 4;
			string file = Path.GetTempFileName();
			document.Save(file);

			SiteDocument opened = new SiteDocument();
			opened.Open(file);
			TestImages.AssertSame(bitmap, opened.SiteImage);
			Assert.Equal(2.5, opened.AspectRatioX);
			Assert.Equal(4, opened.AspectRatioY);
		}

		[Fact]
		public void CalculateAspectRatioSolvesTwoLinesAndRefusesNearlyParallelOnes()
		{
			SiteDocument document = new SiteDocument();
			// Lines of slope 1 and 0.95 are nearly parallel; the second call swaps the second
			// line's ends.
			Assert.Equal(-1, document.CalculateAspectRatio(0, 0, 100, 100, 50, 0, 10, 100, 105, 50, 1, 1));
			Assert.Equal(-1, document.CalculateAspectRatio(0, 0, 100, 100, 50, 100, 105, 0, 10, 50, 1, 1));

			// Half a unit a pixel across and a quarter down: 2 and 4 pixels a unit
			Assert.Equal(0, document.CalculateAspectRatio(0, 0, 30, 40, System.Math.Sqrt(325), 0, 0, 40, -20, System.Math.Sqrt(425), 1, 1));
			Assert.Equal(2, document.AspectRatioX, 9);
			Assert.Equal(4, document.AspectRatioY, 9);

			// The second line along an axis
			Assert.Equal(0, document.CalculateAspectRatio(0, 0, 30, 40, System.Math.Sqrt(325), 0, 0, 40, 0, 20, 1, 1));
			Assert.Equal(2, document.AspectRatioX, 9);
			Assert.Equal(4, document.AspectRatioY, 9);
		}
	}
}
