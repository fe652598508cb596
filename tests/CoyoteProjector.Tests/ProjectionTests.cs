/*
 * Builds Projections from keys and checks their validity, aspect ratios, key listing, removal,
 * scaling and key-file round trip.
 */
using System;
using System.Drawing;
using System.IO;
using CoyoteProjector;
using Xunit;

namespace CoyoteProjector.Tests
{
	public class ProjectionTests
	{
		/// <summary>
		/// Two keys that agree: 10 pixels a unit across and 5 down
		/// </summary>
		static Projection MakeValid()
		{
			// A 100-pixel span across measuring 10 gives 10 pixels a unit; a 50-pixel span down
			// measuring 10 gives 5.
			Projection projection = new Projection();
			projection.Add(0, 0, 100, 0, 10);
			projection.Add(0, 0, 0, 50, 10);
			return projection;
		}

		static string[] Fields(Projection projection, int index)
		{
			// A null separator array splits on whitespace, and empty entries from padding are
			// dropped.
			return projection.GetItemString(index).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		}

		[Fact]
		public void KeysAreSolvedCheckedAndTakenOff()
		{
			Projection projection = MakeValid();
			Assert.True(projection.Valid());
			Assert.Equal(10, projection.GetAspectRatioX(), 9);
			Assert.Equal(5, projection.GetAspectRatioY(), 9);
			// The fields are compared with current-culture N0 and N2 strings, so the check holds
			// under any locale.
			Assert.Equal(new[] { 100.ToString("N0"), 0.ToString("N0"), 10.0.ToString("N2") }, Fields(projection, 0));

			// Measuring the same 100-pixel span as 20 contradicts the first key's 10, so validity
			// is lost until DeleteLast removes it.
			projection.Add(0, 0, 100, 0, 20);
			Assert.False(projection.Valid());
			projection.DeleteLast();
			Assert.Equal(2, projection.GetCount());
			Assert.True(projection.Valid());

			projection.Clear();
			Assert.Equal(0, projection.GetCount());
			Assert.False(projection.Valid());

			// Two keys in one direction leave the other axis unsolved
			projection.Add(0, 0, 100, 0, 10);
			// Both spans run across, so nothing fixes the pixels a unit down.
			projection.Add(0, 0, 50, 0, 5);
			Assert.False(projection.Valid());
		}

		[Fact]
		public void AdjustMeasuresScalesAspectRatiosAndDistances()
		{
			Projection projection = MakeValid();
			// A factor of 2 turns 10 and 5 into 20 and 10 and doubles the second key's distance
			// from 10 to 20.
			projection.AdjustMeasures(2);
			Assert.Equal(20, projection.GetAspectRatioX(), 9);
			Assert.Equal(10, projection.GetAspectRatioY(), 9);
			Assert.Equal(20.0.ToString("N2"), Fields(projection, 1)[2]);
		}

		[Fact]
		public void SavedKeyFileOpensWithItsBitmapAndAspectRatios()
		{
			// The bitmap and the ratios both have to come back from the saved file.
			Bitmap bitmap = TestImages.Make();
			Projection projection = MakeValid();
			projection.SetImage(bitmap);
			string file = Path.GetTempFileName();
			projection.Save(file);

			Projection opened = new Projection(file);
			TestImages.AssertSame(bitmap, opened.GetImage());
			Assert.Equal(10, opened.GetAspectRatioX(), 9);
			Assert.Equal(5, opened.GetAspectRatioY(), 9);
		}
	}
}
