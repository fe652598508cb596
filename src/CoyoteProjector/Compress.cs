using System.Collections.Generic;
using System.IO;

namespace CoyoteProjector
{
	/// <summary>
	/// Compresses (implodes) and explodes files in PKWARE's Data Compression Library format.
	/// A compressed file starts with its total length, these 4 bytes included, as a uint.
	/// </summary>
	public class Compress
	{
		/// <summary>
		/// Constructor for Compress
		/// </summary>
		/// <param name="infile">The full file name to read</param>
		/// <param name="outfile">The full file name to write</param>
		public Compress(string infile, string outfile)
		{
			InFile = infile;
			OutFile = outfile;
		}

		/// <summary>
		/// Compresses the input file into the output file
		/// </summary>
		public void DoCompress()
		{
			Data = File.ReadAllBytes(InFile);
			Output = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(Output);
			// This placeholder is overwritten once the whole output, and so its length, is known.
			writer.Write((uint)0);	// total length, written last
			writer.Write((byte)0);	// binary literals
			writer.Write((byte)DictionaryBits);

			int[] head = new int[HashSize];
			// Indexed by the two bytes as one number, so all 65536 values have a slot.
			int[] pairs = new int[65536];
			// prev links each position to the previous one with the same hash, which makes a chain
			// to walk back through the window.
			int[] prev = new int[Data.Length];
			for (int i = 0; i < HashSize; i++)
				head[i] = -1;
			for (int i = 0; i < pairs.Length; i++)
				pairs[i] = -1;

			int pos = 0;
			while (pos < Data.Length)
			{
				// Look for the longest repeat of three bytes or more in the window
				int bestLength = 2;
				int bestDistance = 0;
				// Hash reads three bytes, so the last two positions never have a chain.
				int candidate = pos + 2 < Data.Length ? head[Hash(pos)] : -1;
				// The window is 1 << 12 = 4096 bytes: 64 distance codes times 64 low bits.
				for (int tries = 0; candidate >= 0 && pos - candidate <= WindowSize && tries < MaxChain; tries++)
				{
					int length = 0;
					// The candidate may run into the bytes being matched. Explode copies one byte
					// at a time, so such overlapping repeats decode.
					while (length < MaxLength && pos + length < Data.Length && Data[candidate + length] == Data[pos + length])
						length++;
					if (length > bestLength)
					{
						bestLength = length;
						bestDistance = pos - candidate;
						// No longer length can be coded, so the search stops here.
						if (length == MaxLength)
							break;
					}
					candidate = prev[candidate];
				}
				if (bestDistance == 0 && pos + 1 < Data.Length)
				{
					// A repeat of two bytes must lie within 256 bytes
					candidate = pairs[Pair(pos)];
					if (candidate >= 0 && pos - candidate <= 256)
						bestDistance = pos - candidate;
				}

				if (bestDistance == 0)
				{
					WriteBits(0, 1);
					WriteBits(Data[pos], 8);
					bestLength = 1;
				}
				else
					WriteMatch(bestLength, bestDistance);

				// Every byte passed over enters the chains, not only the first of a match, so
				// later repeats can start inside this one.
				for (int end = pos + bestLength; pos < end; pos++)
				{
					if (pos + 2 < Data.Length)
					{
						int hash = Hash(pos);
						prev[pos] = head[hash];
						head[hash] = pos;
					}
					if (pos + 1 < Data.Length)
						pairs[Pair(pos)] = pos;
				}
			}
			// The end marker is a length of 519 with no distance.
			WriteMatch(EndLength, 0);
			// The last partial byte is padded with zero bits.
			if (BitCount > 0)
				Output.WriteByte((byte)BitBuffer);

			// Output.Length now includes the 4 length bytes themselves.
			Output.Position = 0;
			writer.Write((uint)Output.Length);
			File.WriteAllBytes(OutFile, Output.ToArray());
		}

		/// <summary>
		/// Explodes the compressed input file into the output file
		/// </summary>
		public void DoExplode()
		{
			Data = File.ReadAllBytes(InFile);
			// Skip the total length and the literal mode: literals are binary
			Position = 5;
			int dictionaryBits = Data[Position++];
			List<byte> output = new List<byte>();
			while (true)
			{
				if (ReadBits(1) == 0)
				{
					output.Add((byte)ReadBits(8));
					continue;
				}
				int symbol = ReadCode(LengthCodes, LengthBits);
				int length = LengthBase[symbol] + ReadBits(LengthExtra[symbol]);
				if (length == EndLength)
					break;
				// A length of 2 always keeps 2 low bits, which limits its distance to 256.
				int low = length == 2 ? 2 : dictionaryBits;
				int distance = (ReadCode(DistanceCodes, DistanceBits) << low) + ReadBits(low) + 1;
				// Copying one byte at a time lets a repeat overlap its own output. A distance of 1
				// repeats the last byte.
				for (int i = 0; i < length; i++)
					output.Add(output[output.Count - distance]);
			}
			File.WriteAllBytes(OutFile, output.ToArray());
		}

		/// <summary>
		/// Writes a match, or the end of the stream, with its length and distance codes
		/// </summary>
		/// <param name="length">The number of bytes repeated</param>
		/// <param name="distance">How far back the repeat starts</param>
		private void WriteMatch(int length, int distance)
		{
			WriteBits(1, 1);
			int symbol = 0;
			// Symbol 0 is length 3 and symbol 1 is length 2, so the base alone does not order the
			// symbols. Length 20 is symbol 10: base 16 with 3 extra bits holding 4.
			while (length < LengthBase[symbol] || length - LengthBase[symbol] >= 1 << LengthExtra[symbol])
				symbol++;
			WriteCode(LengthCodes, LengthBits, symbol);
			WriteBits(length - LengthBase[symbol], LengthExtra[symbol]);
			if (length == EndLength)
				return;
			int low = length == 2 ? 2 : DictionaryBits;
			// Distance 100 with 6 low bits gives code 99 >> 6 = 1 and low bits 99 & 63 = 35.
			WriteCode(DistanceCodes, DistanceBits, (distance - 1) >> low);
			WriteBits(distance - 1, low);
		}

		/// <summary>
		/// Writes bits, least significant first
		/// </summary>
		private void WriteBits(int value, int count)
		{
			// The mask lets callers pass values wider than count bits, such as distance - 1 or an
			// inverted code.
			BitBuffer |= (value & ((1 << count) - 1)) << BitCount;
			BitCount += count;
			while (BitCount >= 8)
			{
				Output.WriteByte((byte)BitBuffer);
				BitBuffer >>= 8;
				BitCount -= 8;
			}
		}

		/// <summary>
		/// Reads bits, least significant first
		/// </summary>
		private int ReadBits(int count)
		{
			while (BitCount < count)
			{
				BitBuffer |= Data[Position++] << BitCount;
				BitCount += 8;
			}
			int value = BitBuffer & ((1 << count) - 1);
			BitBuffer >>= count;
			BitCount -= count;
			return value;
		}

		/// <summary>
		/// Writes a symbol's code: its bits inverted, most significant first
		/// </summary>
		private void WriteCode(int[] codes, int[] bits, int symbol)
		{
			for (int i = bits[symbol] - 1; i >= 0; i--)
				WriteBits(~codes[symbol] >> i, 1);
		}

		/// <summary>
		/// Reads a code one inverted bit at a time until it is a symbol's
		/// </summary>
		/// <returns>The symbol</returns>
		private int ReadCode(int[] codes, int[] bits)
		{
			int code = 0;
			for (int length = 1; ; length++)
			{
				// Canonical codes are prefix-free, so the first code matching in both length and
				// value is the symbol.
				code = (code << 1) | (ReadBits(1) ^ 1);
				for (int symbol = 0; symbol < codes.Length; symbol++)
					if (bits[symbol] == length && codes[symbol] == code)
						return symbol;
			}
		}

		/// <summary>
		/// Makes the code lengths of a table given as pairs of symbol count and code length
		/// </summary>
		private static int[] MakeBits(params int[] countLengthPairs)
		{
			List<int> bits = new List<int>();
			for (int p = 0; p < countLengthPairs.Length; p += 2)
				for (int n = 0; n < countLengthPairs[p]; n++)
					bits.Add(countLengthPairs[p + 1]);
			return bits.ToArray();
		}

		/// <summary>
		/// Makes the canonical codes for code lengths that never decrease from symbol to symbol
		/// </summary>
		private static int[] MakeCodes(int[] bits)
		{
			int[] codes = new int[bits.Length];
			for (int symbol = 1; symbol < bits.Length; symbol++)
				codes[symbol] = (codes[symbol - 1] + 1) << (bits[symbol] - bits[symbol - 1]);
			return codes;
		}

		/// <summary>
		/// Hashes the three bytes at a position
		/// </summary>
		private int Hash(int pos)
		{
			// The mask keeps the hash inside head only because HashSize is a power of two.
			return ((Data[pos] << 7) ^ (Data[pos + 1] << 4) ^ Data[pos + 2]) & (HashSize - 1);
		}

		/// <summary>
		/// The two bytes at a position as one number
		/// </summary>
		private int Pair(int pos)
		{
			return (Data[pos] << 8) | Data[pos + 1];
		}

		#region member variables
		private const int DictionaryBits = 6;
		private const int WindowSize = 1 << (DictionaryBits + 6);
		private const int MaxLength = 518;
		/// <summary>
		/// Symbol 15 covers 264 to 264 + 255 = 519. The top value marks the end, so real repeats
		/// stop at 518.
		/// </summary>
		private const int EndLength = 519;
		private const int HashSize = 1 << 15;
		private const int MaxChain = 64;

		private static readonly int[] LengthBase = { 3, 2, 4, 5, 6, 7, 8, 9, 10, 12, 16, 24, 40, 72, 136, 264 };
		private static readonly int[] LengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 };
		private static readonly int[] LengthBits = MakeBits(1, 2, 3, 3, 3, 4, 4, 5, 3, 6, 2, 7);
		private static readonly int[] LengthCodes = MakeCodes(LengthBits);
		private static readonly int[] DistanceBits = MakeBits(1, 2, 2, 4, 4, 5, 15, 6, 26, 7, 16, 8);
		private static readonly int[] DistanceCodes = MakeCodes(DistanceBits);

		private string InFile;
		private string OutFile;
		private byte[] Data;
		private int Position;
		private MemoryStream Output;
		private int BitBuffer;
		private int BitCount;
		#endregion member variables
	}
}
