/*
 * Checks Compress.DoExplode against streams produced elsewhere and checks that DoCompress followed
 * by DoExplode returns the input byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CoyoteProjector;
using Xunit;

namespace CoyoteProjector.Tests
{
	public class CompressTests
	{
		const string Fox = "The quick brown fox jumps over the lazy dog.";

		/// <summary>
		/// The hex streams lack the 4-byte length header that Compress expects, so the test adds it
		/// before exploding.
		/// </summary>
		[Theory]
		[InlineData("00048224258f807f", "AIAIAIAIAIAIA")]
		[InlineData("0006a8a02903224e9d3463d6801023e7cd1d3720ccbcc103424d9d3670e6807863a78c1c1074dfc3268c9e3c20c8bc39e3c2656f1ef247849f30fe85f07f10ef3f109fff007cff0fa8d6ff10e11f5ab4eccd43fe88f013c6bf10fe0fe2fd07e2f31f80efff01fcfa1fc0cf1f02a0e84788004ef0e4ed05fc03", null)]
		public void ExplodesStreamsOfAnotherImplementation(string hex, string text)
		{
			// A null text means the expected output is this long string built from repeats.
			text = text ?? Fox + new string('.', 1500) + Fox + new string('-', 2400) + Fox + "xyxy";
			byte[] stream = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
			string compressed = Path.GetTempFileName();
			// The header counts itself, so it holds the stream length plus 4, written by
			// BitConverter in the machine's byte order.
			File.WriteAllBytes(compressed, BitConverter.GetBytes((uint)(stream.Length + 4)).Concat(stream).ToArray());
			string exploded = Path.GetTempFileName();
			new Compress(compressed, exploded).DoExplode();
			Assert.Equal(text, File.ReadAllText(exploded));
		}

		[Fact]
		public void CompressThenExplodeGivesBackTheInput()
		{
			// A repeat of length 2 (xy), a long run, bytes that never repeat, and a repeat from far back
			byte[] unique = Enumerable.Range(0, 256).Select(i => (byte)(i * 97)).ToArray();
			// The input is 44 + 5 + 3000 + 256 + 44 = 3349 bytes.
			byte[] input = Encoding.ASCII.GetBytes(Fox + "xy-xy").Concat(Enumerable.Repeat((byte)'a', 3000))
				.Concat(unique).Concat(Encoding.ASCII.GetBytes(Fox)).ToArray();
			string original = Path.GetTempFileName();
			File.WriteAllBytes(original, input);
			string compressed = Path.GetTempFileName();
			new Compress(original, compressed).DoCompress();
			string exploded = Path.GetTempFileName();
			new Compress(compressed, exploded).DoExplode();

			Assert.Equal(input, File.ReadAllBytes(exploded));
			byte[] output = File.ReadAllBytes(compressed);
			// The header must equal the length of the whole compressed file.
			Assert.Equal((uint)output.Length, BitConverter.ToUInt32(output, 0));
			// The 3000-byte run of 'a' must shrink well enough that the output stays under 3349 /
			// 5 = 669 bytes.
			Assert.True(output.Length < input.Length / 5);
		}
	}
}
