/*
 * Takes an image and comma-separated keys from the command line and turns them into two
 * calibration files. Every key goes into a Projection with the image, which prints each key, its
 * validity and aspect ratios, saves a key file and reopens it to show what was read back. A
 * SiteDocument then gets its aspect ratios from the first two keys only, saves a site file and
 * reopens it the same way. Exits with 1 on too few arguments and 0 otherwise.
 */
using System;
using System.Drawing;
using System.Globalization;
using CoyoteProjector;

namespace Calibrate
{
	/// <summary>
	/// Calibrates an image from keys, writes a key file and a site file, and opens both again.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			// Five arguments are the image, the site file, the key file and two keys; the site
			// step reads keys[0] and keys[1], so it needs at least two.
			if (args.Length < 5)
			{
				Console.WriteLine("Usage: Calibrate IMAGE SITEFILE KEYFILE x1,y1,x2,y2,distance x1,y1,x2,y2,distance [...]");
				return 1;
			}
			Image image = Image.FromFile(args[0]);
			// Every argument after the third is a key, so six arguments give three keys.
			double[][] keys = new double[args.Length - 3][];
			// Invariant culture makes "12.5" parse the same under any locale; a key with fewer
			// than five fields throws later, when key[4] is read.
			for (int i = 0; i < keys.Length; i++)
				keys[i] = Array.ConvertAll(args[i + 3].Split(','), s => double.Parse(s, CultureInfo.InvariantCulture));

			// Key file
			Projection projection = new Projection();
			projection.SetImage(image);
			// The cast truncates pixel coordinates, so 12.9 becomes 12, while the distance keeps
			// its fraction.
			foreach (double[] key in keys)
				projection.Add((int)key[0], (int)key[1], (int)key[2], (int)key[3], key[4]);
			for (int i = 0; i < projection.GetCount(); i++)
				Console.WriteLine("Key " + (i + 1) + ": " + projection.GetItemString(i).Trim());
			Console.WriteLine("Projection valid: " + projection.Valid() + ", aspect ratios " + projection.GetAspectRatioX() + " x " + projection.GetAspectRatioY());
			projection.Save(args[2]);
			// Reopening from the saved path shows whether the aspect ratios and image survived the
			// save.
			Projection keyFile = new Projection(args[2]);
			Console.WriteLine("Key file " + args[2] + ": aspect ratios " + keyFile.GetAspectRatioX() + " x " + keyFile.GetAspectRatioY() + ", image " + keyFile.GetImage().Size);

			// Site file, from the first two keys
			SiteDocument site = new SiteDocument();
			site.Initialize(image);
			// The tests expect -1 when the two lines are nearly parallel and 0 when the ratios
			// were solved.
			int result = site.CalculateAspectRatio(keys[0][0], keys[0][1], keys[0][2], keys[0][3], keys[0][4], keys[1][0], keys[1][1], keys[1][2], keys[1][3], keys[1][4], 1, 1);
			Console.WriteLine("CalculateAspectRatio: " + result + ", aspect ratios " + site.AspectRatioX + " x " + site.AspectRatioY);
			site.Save(args[1]);
			SiteDocument opened = new SiteDocument();
			opened.Open(args[1]);
			Console.WriteLine("Site file " + args[1] + ": aspect ratios " + opened.AspectRatioX + " x " + opened.AspectRatioY + ", image " + opened.SiteImage.Size);
			return 0;
		}
	}
}
