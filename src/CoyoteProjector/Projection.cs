using System;
using System.Drawing;
using System.Collections;
using System.IO;
using System.Drawing.Imaging;

namespace CoyoteProjector
{
	/// <summary>
	/// Projection.
	/// </summary>
	#region Projection
	public class Projection
	{
		#region Constructor

		/// <summary>
		/// Constructor for Projection
		/// </summary>
		/// <param name="filename">The key full file name</param>
		public Projection(string filename)
		{
			Header = new HEADER();
			FileName = filename;
			// Open runs immediately, so file errors are thrown out of the constructor.
			Open();
		}
		
		/// <summary>
		/// Constructor for Projection
		/// </summary>
		public Projection()
		{
			Header = new HEADER();
			FileName = "";
		}
		#endregion

		#region public

		/// <summary>
		/// Get and set functions
		/// </summary>
		public void SetImage(Image image)
		{
			ProjectionImage = image;
		}
		public Image GetImage()
		{
			return ProjectionImage;
		}
		public string GetFileName()
		{
			return FileName;
		}
		public void SetFileName(string filename)
		{
			FileName = filename;
		}

		/// <summary>
		/// Opens a key file
		/// </summary>
		/// <returns>0 for success</returns>
		public short Open()
		{
			FileStream FileIn = new FileStream(FileName, FileMode.Open);
			BinaryReader BinIn = new BinaryReader(FileIn);
			// The field order must match Save exactly. The fixed fields take 146 bytes, with the
			// matrix stored as 16 doubles in row-major order.
			Header.Size = BinIn.ReadUInt32();
			Header.Type = BinIn.ReadUInt32();
			Header.MajorVersion = BinIn.ReadUInt16();
			Header.MinorVersion = BinIn.ReadUInt16();
			Header.DataType = BinIn.ReadByte();
			Header.Units = BinIn.ReadByte();
			for (short i=0;i<4;i++)
				for (short j=0;j<4;j++)
					Header.TransformMatrix[i,j] = BinIn.ReadDouble();

			// Get the Image AspectRatios from the matrix
			D11 = Header.TransformMatrix[0,0];
			D22 = Header.TransformMatrix[1,1];
			CalculateAspectRatios();

			Header.BitmapOffset = BinIn.ReadUInt32();

			// Read the bitmap
			// First uncompress it
			string infile  = FileName + 'c';
			if (File.Exists(infile))
				File.Delete(infile);
			FileStream fileOut = new FileStream(infile, FileMode.Create);
			BinaryWriter binOut = new BinaryWriter(fileOut);
			// Save writes no count field. With BitmapOffset at 146, these four bytes are the start
			// of the appended compressed data, and the seek below rereads them.
			uint numToWrite = BinIn.ReadUInt32();
			// Everything from BitmapOffset is copied to the temporary file FileName+'c', which is
			// then exploded into FileName+'b'.
			FileIn.Position = Header.BitmapOffset;
			for (uint b=0;b<numToWrite;b++)
			{
				binOut.Write(BinIn.ReadByte());
			}
			binOut.Close();
			fileOut.Close();

			// Now fix it up

			string outfile  = FileName + 'b';
			if (File.Exists(outfile))
				File.Delete(outfile);
			Compress cmp = new Compress(infile, outfile);
			cmp.DoExplode();
			// Reading the bytes into memory means the image does not hold the 'b' file open.
			ProjectionImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(outfile)));
			BinIn.Close();
			FileIn.Close();
			return 0;
		}

		/// <summary>
		/// Writes out to a key file
		/// </summary>
		/// <param name="filename">The file name of the key</param>
		/// <returns>0 for success</returns>
		public short Save(string filename)
		{
			SetFileName(filename);
			return Save();
		}

		/// <summary>
		/// Writes out to a key file overwriting last stored filename
		/// </summary>
		/// <returns>0 for success</returns>
		public short Save()
		{
			if (File.Exists(FileName))
				File.Delete(FileName);

			// CreateNew throws if the file exists, which is why it is deleted first.
			FileStream FileOut = new FileStream(FileName, FileMode.CreateNew);
			BinaryWriter BinOut = new BinaryWriter(FileOut);
			BinOut.Write(Header.Size);
			BinOut.Write(Header.Type);
			BinOut.Write(Header.MajorVersion);
			BinOut.Write(Header.MinorVersion);
			BinOut.Write(Header.DataType);
			BinOut.Write(Header.Units);
			for (short i=0;i<4;i++)
				for (short j=0;j<4;j++)
					BinOut.Write(Header.TransformMatrix[i,j]);
			BinOut.Write(Header.BitmapOffset);

			// Write the bitmap
			// First compress the bitmap
			string infile  = FileName + 'b';
			string outfile = FileName + 'c';
			ProjectionImage.Save(infile, ImageFormat.Bmp);
			Compress cmp = new Compress(infile, outfile);
			cmp.DoCompress();

			// Now directly append the compressed bitmap to the end of the file
			FileStream fileIn = new FileStream(outfile, FileMode.Open);
			BinaryReader binIn = new BinaryReader(fileIn);
			try
			{
				while (true)
				{
					BinOut.Write(binIn.ReadByte());
				}
			}
			catch{}
			binIn.Close();
			fileIn.Close();
			BinOut.Close();
			FileOut.Close();
			return 0;
		}

		/// <summary>
		/// Deletes all keys placed and resets for new keys
		/// </summary>
		public void Clear()
		{
			// Clear the arrays
			DeltaList.Clear();
			Validate();
		}

		/// <summary>
		/// Deletes the last key placed
		/// </summary>
		public void DeleteLast()
		{
			// Clear the last entry in the array
			if (DeltaList.Count > 0)
				DeltaList.RemoveAt(DeltaList.Count-1);
			Validate();
		}
		
		/// <summary>
		/// Adds a new key in image coordinates
		/// </summary>
		/// <param name="x1">The Image pixels x component of pair #1</param>
		/// <param name="y1">The Image pixels y component of pair #1</param>
		/// <param name="x2">The Image pixels x component of pair #2</param>
		/// <param name="y2">The Image pixels y component of pair #2</param>
		/// <param name="distance">The distance measured between the pairs</param>
		public void Add(int x1, int y1, int x2, int y2, double distance)
		{
			// Add a new calibration test
			DeltaObj item = new DeltaObj(x1,y1,x2,y2,distance);
			DeltaList.Add(item);
			Validate();
		}
		
		/// <summary>
		/// Validates the current solution
		/// </summary>
		private void Validate()
		{
			// Two unknowns need at least two keys. With fewer keys, or a failed fit, the previous
			// aspect ratios are kept.
			if (DeltaList.Count >= 2)
			{
				if (CalculateMatrix() == 0)
				{
					// Good Calculation
					ProjectionValid = VerifySolution();
					if (ProjectionValid)
						CalculateAspectRatios();
				}
				else
					ProjectionValid = false;
			}
			else
				ProjectionValid = false;
		}
		
		/// <summary>
		/// Calculates the aspect ratios from the matrix factors
		/// </summary>
		private void CalculateAspectRatios()
		{
			// A zero diagonal entry, such as a matrix read from a file that was never solved,
			// gives infinite ratios.
			AspectRatioX = 1/D11;
			AspectRatioY = 1/D22;
		}

		/// <summary>
		/// function returns the number of keys
		/// </summary>
		/// <returns>The number of active keys</returns>
		public int GetCount()
		{
			return DeltaList.Count;
		}

		/// <summary>
		/// Function to return the display string for the keys
		/// </summary>
		/// <param name="index">The key number</param>
		/// <returns>The display string for the key specified by the index</returns>
		public string GetItemString(int index)
		{
			// The index must be below GetCount, or ArrayList throws.
			DeltaObj item = (DeltaObj) DeltaList[index];
			return ("       " + item.DeltaX.ToString("N0") + "              " + item.DeltaY.ToString("N0") + "                " + item.dist.ToString("N2"));
		}

		/// <summary>
		/// Function to adjust the distances for easy projection sets
		/// </summary>
		/// <param name="adjustment">The distance measured between the keys</param>
		public void AdjustMeasures(double adjustment)
		{
			AspectRatioX *= adjustment;
			AspectRatioY *= adjustment;
			for (short i=0;i<DeltaList.Count;i++)
			{
				DeltaObj item = (DeltaObj)DeltaList[i];
				item.dist *= adjustment;
				// DeltaObj is a struct, so item is a copy and must be stored back for the change
				// to stick.
				DeltaList[i] = item;
			}
		}
		
		/// <summary>
		/// Calculates the Zoom matrix
		/// </summary>
		/// <returns>0 for success and -1 for failed solution</returns>
		public int CalculateMatrix()
		{
			double d;
			double xd2 = 0;
			double yd2 = 0;
			double xd2yd2 = 0;
			double xd4 = 0;
			double yd4 = 0;
			
			// Now Calculate Zoom
			foreach (DeltaObj item in DeltaList)
			{
				d = item.dist * item.dist;
				xd2  += item.DeltaXSquared * d;
				yd2  += item.DeltaYSquared * d;
				// The cast is needed because the product of two squared int deltas can exceed the
				// int range.
				xd2yd2 += (double)item.DeltaXSquared * item.DeltaYSquared;
				xd4 += (double)item.DeltaXSquared * item.DeltaXSquared;
				yd4  += (double)item.DeltaYSquared * item.DeltaYSquared;
			}
			// Least-squares fit of dist² = A·dx² + B·dy² over all keys, solved by Cramer's rule.
			// For example, keys (dx 10, dy 0, dist 5) and (dx 0, dy 20, dist 10) give xd2 2500,
			// yd2 40000, xd2yd2 0, xd4 10000 and yd4 160000, so AA2 = BB2 = 0.25 and D11 = D22 =
			// 0.5.
			double AA2 = ((xd2*yd4) - (yd2*xd2yd2))/((xd4*yd4)-(xd2yd2*xd2yd2));
			double BB2 = ((yd2*xd4) - (xd2*xd2yd2))/((xd4*yd4)-(xd2yd2*xd2yd2));
			// Non-positive or NaN results are rejected so that Sqrt below stays real.
			if ((AA2 <= 0) || (BB2 <= 0) || Double.IsNaN(AA2) || Double.IsNaN(BB2))
				return -1;
			// The AAs & BBs are point/degree resolution factors
			D11 = Math.Sqrt(AA2);
			D22 = Math.Sqrt(BB2);
			Header.TransformMatrix[0,0] = D11;
			Header.TransformMatrix[1,1] = D22;
			// Unused axes are set to identity.
			Header.TransformMatrix[2,2] = 1;
			Header.TransformMatrix[3,3] = 1;

			return 0;
		}

		/// <summary>
		/// Checks the solution
		/// </summary>
		/// <returns>Whether the solution is valid or not</returns>
		private bool VerifySolution()
		{
			SolutionLight = false;
			foreach (DeltaObj item in DeltaList)
			{
				double dist = (Math.Sqrt((D11*D11*item.DeltaXSquared) + (D22*D22*item.DeltaYSquared)));
				// Test result against known distance
				if (!WithinTolerance(dist, item.dist))
					return false;
			}
			SolutionLight = true;
			return true;
		}

		/// <summary>
		/// Test within tolerance
		/// </summary>
		/// <param name="real">The real value</param>
		/// <param name="calc">The calculated value</param>
		/// <returns>True if within tolerance and vice versa</returns>
		private bool WithinTolerance(double real, double calc)
		{
			double difference = Math.Abs(calc - real);
			if (difference > 0.5)
				return false;
			return true;
		}

		/// <summary>
		/// Function to return the Aspect ratios
		/// </summary>
		/// <returns>Aspect Ratios specified into the get functions</returns>
		public double GetAspectRatioX()
		{
			return AspectRatioX;
		}
		public double GetAspectRatioY()
		{
			return AspectRatioY;
		}

		/// <summary>
		/// Function to return the state of the image solution
		/// </summary>
		/// <returns>True if the solution is valid and vice versa</returns>
		public bool Valid()
		{
			return ProjectionValid;
		}
		#endregion		

		#region HEADER
		private class HEADER
		{
			public uint Size;
			public uint Type;
			// Format number - 541478978
			public ushort MajorVersion;
			public ushort MinorVersion;
			// 1 - float; 2 - int
			public byte DataType;
			// 0 - pixels; 1 - inches; 2 - mm
			public byte Units;
			public double[,] TransformMatrix;
			public uint BitmapOffset;
			public HEADER()
			{
				TransformMatrix = new double[4,4];
				Size = 145; // Does not include Type or Size Fields
				Type = 541478978;
				MajorVersion = 1; 
				MinorVersion = 0;
				DataType = 1; // Float
				Units= 0;     // Pixels - don't use inches or mm...
				for (short i=0;i<4;i++)
					for (short j=0;j<4;j++)
						TransformMatrix[i,j] = 0;
				// This equals the byte length of the fields written before the bitmap.
				BitmapOffset = 146;
			}
		}
		#endregion HEADER

		#region member variables
		// Local structures
		private struct DeltaObj
		{
			public int[] PointsX;
			public int[] PointsY;
			public double dist;
			public int DeltaX;
			public int DeltaXSquared;
			public int DeltaY;
			public int DeltaYSquared;
			public DeltaObj(int x1, int y1, int x2, int y2, double distance)
			{
				PointsX = new int[3];
				PointsY = new int[3];
				PointsX[1] = x1;
				PointsX[2] = x2;
				PointsY[1] = y1;
				PointsY[2] = y2;
				dist = distance;
				// Absolute deltas make the order of the two points irrelevant.
				DeltaX = Math.Abs(PointsX[2] - PointsX[1]);
				DeltaY = Math.Abs(PointsY[2] - PointsY[1]);
				DeltaXSquared = DeltaX * DeltaX;
				DeltaYSquared = DeltaY * DeltaY;
			}
		}

		// Local vars
		private double D11;
		private double D22;

		private ArrayList DeltaList = new ArrayList();
		private bool SolutionLight;
		
		private string FileName = "";
		
		/// <summary>
		/// These values are used until a solution verifies or a file is opened.
		/// </summary>
		private double AspectRatioX = 10;
		private double AspectRatioY = 10;

		private Image ProjectionImage;
		
		private bool ProjectionValid;
		
		// Header structure
		private HEADER Header;
		#endregion member variables
	}
	#endregion Projection
}
