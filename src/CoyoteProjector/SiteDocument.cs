/*
 * Holds a site plan image with a fixed binary header, and reads and writes both as one file.
 * Initialize fills the header defaults for a new image. Open parses the header, copies the image
 * bytes into a side file and expands them through Compress into a bitmap. Save rebuilds the
 * reference points from the aspect ratios, compresses a BMP copy of the image, and writes the
 * header, the compressed image, filler bytes and a trailer. AspectRatioX and AspectRatioY link
 * these steps: CalculateAspectRatio sets them, Save stores them in the reference points, and Open
 * reads them back. Save needs UnitsChar and SiteImage, which only Initialize or Open assign.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace CoyoteProjector
{
	public class SiteDocument
	{
		public struct POINT
		{
			public double X;
			public double Y;
		}

		/// <summary>
		/// Pairs a coordinate in world units with the matching image-local coordinate; Save and
		/// Open store three of these.
		/// </summary>
		public struct RPOINT
		{
			public int Index;
			public POINT World;
			public POINT Local;
		}

		public struct DATAHEADER
		{
			public long X;
			public long Y;
			public string Name;
			public ushort RecordCount;	//number of DATARECORDS following
			public short [] ChannelNoise;//wideband channel noise
			public byte RecordType;	//0 = nodata, 1 = normal, 4 = ex- wb mics
		}

		public struct DATARECORD
		{
			public byte Channel;
			public short RSSI;//in dbm
			public byte [] MAC;
			public string SSID;
			//dBm= -(256-RSSI)
		}

		public struct SURVEYHEADER
		{
			public uint HeaderLength;
			public uint RecordLength;
		}

		public struct SITEHEADER
		{
			public uint Size;
			public uint Type;
			public ushort MajorVersion;
			public ushort MinorVersion;
			public byte DataType;
			public byte CoordinateSystem;
			public double DefaultPlotRange;
			public RPOINT [] RPoint;
			public string Units;
			public DateTime Time;
			public uint BitmapOffset;
			public uint SignatureOffset;
			public uint DataOffset;
			public byte NoiseValid;	//0/1
		}
		/// <summary>
		/// Mirrors the on-disk header; the constructor allocates its RPoint array with three
		/// entries, and Open and Save index entries 0 to 2.
		/// </summary>
		SITEHEADER SiteHeader;

		public Image SiteImage;
		/// <summary>
		/// Local units per world unit along each axis; Save writes them as the local coordinates of
		/// world points (1,0) and (0,1).
		/// </summary>
		public double AspectRatioX = 10;
		public double AspectRatioY = 10;

		/// <summary>
		/// Units text as characters; Save writes these and pads with zero bytes up to 16, the count
		/// Open reads back.
		/// </summary>
		char [] UnitsChar;

		public SiteDocument()
		{
			SiteHeader.RPoint = new RPOINT [3];
		}

		public void Initialize(Image image)
		{
			SiteImage = image;

			// 151 equals the bytes Save writes before the image, if each units character takes one
			// byte: 118 for the fixed fields and reference points, 16 for units, then four uints
			// and a byte.
			SiteHeader.Size = 151;
			SiteHeader.Type = 1111839520;
			SiteHeader.MajorVersion = 4;
			SiteHeader.MinorVersion = 0;
			SiteHeader.DataType = 0;	//no data yet
			SiteHeader.CoordinateSystem = 1;
			SiteHeader.DefaultPlotRange = 10;
			for (short i = 0; i < 3; i++)
			{
				SiteHeader.RPoint[i].Local.X = 0;
				SiteHeader.RPoint[i].Local.Y = 0;
				SiteHeader.RPoint[i].World.X = 0;
				SiteHeader.RPoint[i].World.Y = 0;
			}
			SiteHeader.Units = "feet";
			UnitsChar = SiteHeader.Units.ToCharArray(0, SiteHeader.Units.Length);
			SiteHeader.Time = DateTime.Now;
			SiteHeader.BitmapOffset = 151;
			SiteHeader.SignatureOffset = 0;
			SiteHeader.DataOffset = 0;
			SiteHeader.NoiseValid = 0;
		}
		public short Open(string filename)
		{
			FileStream fstream = new FileStream(filename, FileMode.Open);
			BinaryReader reader = new BinaryReader(fstream);

			// Fields are read in the same order and widths as Save writes them, so a change to
			// either method must be matched in the other.
			SiteHeader.Size = reader.ReadUInt32();
			SiteHeader.Type = reader.ReadUInt32();
			SiteHeader.MajorVersion = reader.ReadUInt16();
			SiteHeader.MinorVersion = reader.ReadUInt16();
			SiteHeader.DataType = reader.ReadByte();
			SiteHeader.CoordinateSystem = reader.ReadByte();
			SiteHeader.DefaultPlotRange = reader.ReadDouble();
			for (short i = 0; i <= 2; i++)
			{
				SiteHeader.RPoint[i].World.X = reader.ReadDouble();
				SiteHeader.RPoint[i].World.Y = reader.ReadDouble();
				SiteHeader.RPoint[i].Local.X = reader.ReadDouble();
				SiteHeader.RPoint[i].Local.Y = reader.ReadDouble();
			}

			// Save stores world (1,0) at local (AspectRatioX,0) and world (0,1) at local
			// (0,AspectRatioY), so these two values restore the ratios.
			AspectRatioX = SiteHeader.RPoint[1].Local.X;
			AspectRatioY = SiteHeader.RPoint[2].Local.Y;

			UnitsChar = reader.ReadChars(16);
			SiteHeader.Units = new string(UnitsChar);
			// Save writes a timestamp here; it is skipped, and SiteHeader.Time keeps its previous
			// value.
			reader.ReadUInt32();
			SiteHeader.BitmapOffset = reader.ReadUInt32();
			SiteHeader.SignatureOffset = reader.ReadUInt32();
			SiteHeader.DataOffset = reader.ReadUInt32();
			SiteHeader.NoiseValid = reader.ReadByte();

			//image in between 151 and signature offset
			string compfile = filename + 'c';
			// No seek is made, so the compressed image is taken to start at the current position,
			// which is 151 bytes in when the header has Save's layout.
			if (File.Exists(compfile))
			{
				File.Delete(compfile);
			}
			FileStream fstreamC = new FileStream(compfile, FileMode.Create);
			BinaryWriter writerC = new BinaryWriter(fstreamC);
			// Copies exactly the compressed image length that Save recorded as SignatureOffset
			// minus BitmapOffset.
			for (uint i = 0; i < (SiteHeader.SignatureOffset - SiteHeader.BitmapOffset); i++)
			{
				writerC.Write(reader.ReadByte());
			}

			//create the bitmap, read from file
			writerC.Close();
			fstreamC.Close();

			string bitfile = filename + 'b';
			if (File.Exists(bitfile))
			{
				File.Delete(bitfile);
			}
			// Compress gets the compressed side file and the bitmap path; Open uses DoExplode
			// here, and Save uses DoCompress with the two paths swapped.
			Compress c = new Compress(compfile, bitfile);
			c.DoExplode();

			// The bitmap file is read fully into memory before decoding, so the image does not
			// hold the side file open.
			SiteImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(bitfile)));

			reader.Close();
			fstream.Close();
			return 0;
		}
    
		public short Save(string filename)
		{
			if (File.Exists(filename))
			{
				File.Delete(filename);
			}
			FileStream fstream = new FileStream(filename, FileMode.CreateNew);
			BinaryWriter writer = new BinaryWriter(fstream);

			writer.Write(SiteHeader.Size);
			writer.Write(SiteHeader.Type);
			writer.Write(SiteHeader.MajorVersion);
			writer.Write(SiteHeader.MinorVersion);
			writer.Write(SiteHeader.DataType);		//no data yet
			writer.Write(SiteHeader.CoordinateSystem);
			writer.Write(SiteHeader.DefaultPlotRange);

			// The reference points are rebuilt from the aspect ratios on every save, so values
			// read by Open are replaced and only the ratios persist.
			SiteHeader.RPoint[0].World.X = 0;
			SiteHeader.RPoint[0].World.Y = 0;
			SiteHeader.RPoint[0].Local.X = 0;
			SiteHeader.RPoint[0].Local.Y = 0;
			SiteHeader.RPoint[1].World.X = 1;
			SiteHeader.RPoint[1].World.Y = 0;
			SiteHeader.RPoint[1].Local.X = AspectRatioX;
			SiteHeader.RPoint[1].Local.Y = 0;
			SiteHeader.RPoint[2].World.X = 0;
			SiteHeader.RPoint[2].World.Y = 1;
			SiteHeader.RPoint[2].Local.X = 0;
			SiteHeader.RPoint[2].Local.Y = AspectRatioY;
			for (short i = 0; i <= 2; i++)
			{
				writer.Write(SiteHeader.RPoint[i].World.X);
				writer.Write(SiteHeader.RPoint[i].World.Y);
				writer.Write(SiteHeader.RPoint[i].Local.X);
				writer.Write(SiteHeader.RPoint[i].Local.Y);
			}
			// Pads the units to 16 entries; with "feet" from Initialize, 4 characters and 12 zero
			// bytes are written.
			writer.Write(UnitsChar);
			for (int i = UnitsChar.Length; i < 16; i++)
			{
				writer.Write((byte)0);
			}

			// Seconds since the Unix epoch from the local clock, truncated to uint;
			// SiteHeader.Time is not what gets written.
			TimeSpan ts = DateTime.Now - new System.DateTime(1970, 1, 1);
			writer.Write((uint)ts.TotalSeconds);
			writer.Write(SiteHeader.BitmapOffset);

			string bitfile = filename + 'b';
			string compfile = filename + 'c';

			//note has to be bmp in between
			SiteImage.Save(bitfile, System.Drawing.Imaging.ImageFormat.Bmp);

			// The image is first saved as BMP to the 'b' side file and then compressed into the
			// 'c' side file, whose length fixes where the signature block starts.
			Compress c = new Compress(bitfile, compfile);
			c.DoCompress();
			FileInfo f = new FileInfo(compfile);
			SiteHeader.SignatureOffset = SiteHeader.BitmapOffset + (uint)f.Length;

			writer.Write(SiteHeader.SignatureOffset);
			// 600 + 2000 = 2600, the count of 0xff bytes written after the image, so DataOffset
			// points at the two closing uints.
			SiteHeader.DataOffset = SiteHeader.SignatureOffset + 600 + 2000;
			writer.Write(SiteHeader.DataOffset);
			writer.Write(SiteHeader.NoiseValid);

			//write the contents of the file specified in compfile
			FileStream fstreamC = new FileStream(compfile, FileMode.Open);
			BinaryReader readerC = new BinaryReader(fstreamC);
			try
			{
				// Copies the compressed file byte by byte until ReadByte throws at end of stream;
				// the empty catch ends the loop.
				while (true)
				{
					writer.Write(readerC.ReadByte());
				}
			}
			catch (Exception)
			{
			}
			readerC.Close();
			fstreamC.Close();

			for (short i = 0; i < 2600; i++)
			{
				writer.Write((byte)0xff);
			}


			writer.Write((uint)71);
			writer.Write((uint)41);
			writer.Close();
			fstream.Close();

			return 0;
		}
    
		/// <summary>
		/// Finds local units per world unit on each axis from two segments, p0-p1 of world length
		/// d1 and p2-p3 of world length d2, then scales them by zoomx and zoomy. With the squared
		/// axis scales u and v as unknowns, d1² = u·sx² + v·sy² and d2² = u·tx² + v·ty². Each l/m
		/// below is Cramer's rule for u or v, and the ratio is 1/√(l/m). Example: p0-p1 =
		/// (0,0)-(10,0) with d1 = 5 and p2-p3 = (0,0)-(0,20) with d2 = 4 give l/m = 0.25, so ratio
		/// X is 2; they give 0.04, so ratio Y is 5.
		/// </summary>
		public int CalculateAspectRatio(double p0X, double p0Y, double p1X, double p1Y, double d1, double p2X, double p2Y, double p3X, double p3Y, double d2, double zoomx, double zoomy)
		{
			//between p0 and p1 and p2 and p3.
			double deltax;
			double deltay;
			double tangle;
			double sangle;

			deltax = p0X - p1X;
			deltay = p0Y - p1Y;

			sangle = System.Math.Atan2(deltay, deltax);
			deltax = p2X - p3X;
			deltay = p2Y - p3Y;

			tangle = System.Math.Atan2(deltay, deltax);

			// IEEERemainder folds the angle difference into [-π/2, π/2]. Under 0.5 radian the
			// segments are near parallel or opposite, so -1 is returned and both ratios stay
			// unchanged.
			if (System.Math.Abs(System.Math.IEEERemainder(sangle - tangle, System.Math.PI)) < 0.5) return -1;

			double l;
			double m;

			double sx = p0X - p1X;
			double sy = p0Y - p1Y;
			double tx = p2X - p3X;
			double ty = p2Y - p3Y;
			l = (d1 * d1) * (ty * ty) - (d2 * d2) * (sy * sy);
			m = (sx * sx) * (ty * ty) - (tx * tx) * (sy * sy);
			// A negative l/m, or 0/0, gives NaN from Sqrt, and the ratio falls back to 1. The
			// later check catches NaN from the zoom product, such as an infinite ratio times a
			// zero zoom.
			if (Double.IsNaN(System.Math.Sqrt(l / m))) { AspectRatioX = 1; }
			else
			{
				AspectRatioX = 1 / System.Math.Sqrt(l / m);
				AspectRatioX *= zoomx;
				if (Double.IsNaN(AspectRatioX)) { AspectRatioX = 1; }
			}

			l = (d1 * d1) * (tx * tx) - (d2 * d2) * (sx * sx);
			m = (sy * sy) * (tx * tx) - (ty * ty) * (sx * sx);
			if (Double.IsNaN(System.Math.Sqrt(l / m))) { AspectRatioY = 1; }
			else
			{
				AspectRatioY = 1 / System.Math.Sqrt(l / m);
				AspectRatioY *= zoomy;
				if (Double.IsNaN(AspectRatioY)) { AspectRatioY = 1; }
			}

			return 0;
		}
    
		public int Undo()
		{
			return 0;
		}
    
	}
}
