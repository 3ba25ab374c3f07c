/*
 * Builds and holds the Deflate tables: the fixed literal/length and distance codes with their
 * decoding trees, base values and extra-bit counts for length symbols 257–285 and distance symbols
 * 0–29, and the order in which code-length codes are listed. Canonical codes are assigned from
 * per-symbol bit lengths, and BuildTree turns a code array into a binary tree that is walked one
 * bit at a time, top code bit first. LengthLimiter turns symbol frequencies into lengths under a
 * cap by package-merge. RunLengthEncode packs a length list with the repeat symbols 16, 17 and 18,
 * each followed by its extra value.
 */
using System;

internal sealed class DeflateTables
{
	/// <summary>
	/// Filled once by the static constructor with 288 entries, indexed by literal/length symbol.
	/// </summary>
	internal static HuffmanCode[] FixedLiteralCodes;

	/// <summary>
	/// Holds 32 entries, each 5 bits long, with the code equal to the symbol.
	/// </summary>
	internal static HuffmanCode[] FixedDistanceCodes;

	/// <summary>
	/// Decoding trees for the two fixed codes, built from the arrays above.
	/// </summary>
	internal static HuffmanTrees FixedTrees;

	/// <summary>
	/// Order in which the lengths for code-length symbols are listed, by code-length symbol.
	/// </summary>
	internal static readonly int[] CodeLengthOrder = new int[19]
	{
		16, 17, 18, 0, 8, 7, 9, 6, 10, 5,
		11, 4, 12, 3, 13, 2, 14, 1, 15
	};

	/// <summary>
	/// Shortest length for symbols 257–285, indexed by symbol minus 257; LengthExtraBits gives how
	/// many bits are added to it.
	/// </summary>
	internal static readonly int[] LengthBase = new int[29]
	{
		3, 4, 5, 6, 7, 8, 9, 10, 11, 13,
		15, 17, 19, 23, 27, 31, 35, 43, 51, 59,
		67, 83, 99, 115, 131, 163, 195, 227, 258
	};

	internal static readonly int[] LengthExtraBits = new int[29]
	{
		0, 0, 0, 0, 0, 0, 0, 0, 1, 1,
		1, 1, 2, 2, 2, 2, 3, 3, 3, 3,
		4, 4, 4, 4, 5, 5, 5, 5, 0
	};

	/// <summary>
	/// Shortest distance for symbols 0–29; with DistanceExtraBits, symbol 29 covers 24577 up to
	/// 32768.
	/// </summary>
	internal static readonly int[] DistanceBase = new int[30]
	{
		1, 2, 3, 4, 5, 7, 9, 13, 17, 25,
		33, 49, 65, 97, 129, 193, 257, 385, 513, 769,
		1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577
	};

	internal static readonly int[] DistanceExtraBits = new int[30]
	{
		0, 0, 0, 0, 1, 1, 2, 2, 3, 3,
		4, 4, 5, 5, 6, 6, 7, 7, 8, 8,
		9, 9, 10, 10, 11, 11, 12, 12, 13, 13
	};

	/// <summary>
	/// Fills the fixed code in four symbol ranges; for example, symbol 144 gets 400, which is
	/// 110010000 in 9 bits, and symbol 256 gets seven zero bits.
	/// </summary>
	static DeflateTables()
	{
		FixedLiteralCodes = new HuffmanCode[288];
		FixedDistanceCodes = new HuffmanCode[32];
		for (int i = 0; i <= 143; i++)
		{
			FixedLiteralCodes[i].Code = 48 + i;
			FixedLiteralCodes[i].Length = 8;
		}
		for (int i = 144; i <= 255; i++)
		{
			FixedLiteralCodes[i].Code = 400 + i - 144;
			FixedLiteralCodes[i].Length = 9;
		}
		for (int i = 256; i <= 279; i++)
		{
			FixedLiteralCodes[i].Code = i - 256;
			FixedLiteralCodes[i].Length = 7;
		}
		for (int i = 280; i <= 287; i++)
		{
			FixedLiteralCodes[i].Code = 192 + i - 280;
			FixedLiteralCodes[i].Length = 8;
		}
		for (int i = 0; i < 32; i++)
		{
			FixedDistanceCodes[i].Code = i;
			FixedDistanceCodes[i].Length = 5;
		}
		// The trees read the finished arrays, so they are built last.
		FixedTrees = BuildTrees(FixedLiteralCodes, FixedDistanceCodes);
	}

	/// <summary>
	/// Sums values[i] times weights[i]; weights must be at least as long as values.
	/// </summary>
	internal static int DotProduct(int[] values, int[] weights)
	{
		int sum = 0;
		for (int i = 0; i < values.Length; i++)
		{
			sum += values[i] * weights[i];
		}
		return sum;
	}

	/// <summary>
	/// Counts the bits that the given symbol counts need under the fixed code, without extra bits;
	/// the arrays may hold at most 288 and 32 entries.
	/// </summary>
	internal static int ComputeCost(int[] literalCounts, int[] distanceCounts)
	{
		int cost = 0;
		for (int i = 0; i < literalCounts.Length; i++)
		{
			cost += literalCounts[i] * FixedLiteralCodes[i].Length;
		}
		for (int i = 0; i < distanceCounts.Length; i++)
		{
			cost += distanceCounts[i] * FixedDistanceCodes[i].Length;
		}
		return cost;
	}

	/// <summary>
	/// Turns per-symbol bit lengths into canonical codes; length 0 marks an unused symbol, which
	/// keeps code 0.
	/// </summary>
	internal static HuffmanCode[] BuildCodes(int[] lengths)
	{
		HuffmanCode[] codes = new HuffmanCode[lengths.Length];
		for (int i = 0; i < lengths.Length; i++)
		{
			codes[i].Length = lengths[i];
		}
		AssignCanonicalCodes(codes);
		return codes;
	}

	/// <summary>
	/// Codes of one length are consecutive in symbol order, and each length starts just past the
	/// codes of the shorter lengths, doubled. Example: lengths {2,1,3,3} give counts [0,1,1,2],
	/// start codes 0, 2 and 6, and codes 10, 0, 110 and 111. The array must not be empty.
	/// </summary>
	internal static void AssignCanonicalCodes(HuffmanCode[] codes)
	{
		int maxLength = codes[0].Length;
		for (int i = 1; i < codes.Length; i++)
		{
			if (maxLength < codes[i].Length)
			{
				maxLength = codes[i].Length;
			}
		}
		int[] lengthCounts = new int[maxLength + 1];
		for (int i = 0; i < codes.Length; i++)
		{
			lengthCounts[codes[i].Length]++;
		}
		int[] nextCode = new int[maxLength + 1];
		int code = 0;
		// Unused symbols were counted at length 0; clearing that count keeps them from shifting
		// the first real code.
		lengthCounts[0] = 0;
		for (int bits = 1; bits <= maxLength; bits++)
		{
			code = (code + lengthCounts[bits - 1]) << 1;
			nextCode[bits] = code;
		}
		for (int i = 0; i < codes.Length; i++)
		{
			int length = codes[i].Length;
			if (length != 0)
			{
				codes[i].Code = nextCode[length];
				nextCode[length]++;
			}
		}
	}

	internal static HuffmanTrees BuildTrees(HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes)
	{
		return new HuffmanTrees
		{
			Literal = BuildTree(literalCodes),
			Distance = BuildTree(distanceCodes)
		};
	}

	/// <summary>
	/// Only symbols with a nonzero length enter the tree; if every length is 0, the root is an
	/// inner node with no children.
	/// </summary>
	internal static HuffmanNode BuildTree(HuffmanCode[] codes)
	{
		SymbolEntry[] entries = new SymbolEntry[codes.Length];
		int count = 0;
		for (int i = 0; i < codes.Length; i++)
		{
			if (codes[i].Length > 0)
			{
				entries[count++] = new SymbolEntry { Symbol = (ushort)i, Code = codes[i] };
			}
		}
		return BuildSubtree(entries, count, 0, 0);
	}

	/// <summary>
	/// An entry whose whole code equals the path taken becomes this node's symbol. The remaining
	/// entries are split by their next bit, counted from the top of the code, into the Zero and One
	/// subtrees.
	/// </summary>
	private static HuffmanNode BuildSubtree(SymbolEntry[] entries, int count, int prefix, int depth)
	{
		SymbolEntry[] zeros = new SymbolEntry[count];
		SymbolEntry[] ones = new SymbolEntry[count];
		HuffmanNode node = new HuffmanNode();
		int oneCount = 0;
		int zeroCount = 0;
		for (int i = 0; i < count; i++)
		{
			SymbolEntry entry = entries[i];
			if (entry.Code.Length == depth && entry.Code.Code == prefix)
			{
				node.IsLeaf = true;
				node.Symbol = entry.Symbol;
			}
			else if (((entry.Code.Code >> entry.Code.Length - depth - 1) & 1) != 0)
			{
				ones[oneCount++] = entry;
			}
			else
			{
				zeros[zeroCount++] = entry;
			}
		}
		if (!node.IsLeaf)
		{
			if (zeroCount > 0)
			{
				node.Zero = BuildSubtree(zeros, zeroCount, prefix << 1, depth + 1);
			}
			if (oneCount > 0)
			{
				node.One = BuildSubtree(ones, oneCount, (prefix << 1) | 1, depth + 1);
			}
		}
		return node;
	}

	/// <summary>
	/// The symbol must be in 257–285.
	/// </summary>
	internal static void GetLengthCode(int symbol, out int baseLength, out int extraBits)
	{
		baseLength = LengthBase[symbol - 257];
		extraBits = LengthExtraBits[symbol - 257];
	}

	/// <summary>
	/// Finds the length symbol whose range holds length, which must be 3–258. When length falls
	/// between two bases, the complement of the insertion point minus one picks the lower base.
	/// Example: 14 lies between 13 and 15, giving index 9, symbol 266, and extra value 1 in 1 bit.
	/// </summary>
	internal static void GetLengthSymbol(int length, out int symbol, out int extraValue, out int extraBits)
	{
		int index = Array.BinarySearch(LengthBase, length);
		if (index < 0)
		{
			index = ~index - 1;
		}
		symbol = index + 257;
		extraValue = length - LengthBase[index];
		extraBits = LengthExtraBits[index];
	}

	/// <summary>
	/// Does the same search over distances 1–32768: distance 6 falls between 5 and 7, giving symbol
	/// 4 and extra value 1 in 1 bit.
	/// </summary>
	internal static void GetDistanceSymbol(int distance, out int symbol, out int extraValue, out int extraBits)
	{
		int index = Array.BinarySearch(DistanceBase, distance);
		if (index < 0)
		{
			index = ~index - 1;
		}
		symbol = index;
		extraValue = distance - DistanceBase[index];
		extraBits = DistanceExtraBits[index];
	}

	internal static int[] LimitCodeLengths(int[] frequencies, int maxLength)
	{
		return LengthLimiter.LimitLengths(frequencies, maxLength);
	}

	internal static int[] LimitDeflateLengths(int[] frequencies)
	{
		return LengthLimiter.LimitLengths(frequencies, 15);
	}

	/// <summary>
	/// Symbol 16 repeats the previous length 3–6 times, 17 gives 3–10 zeros, and 18 gives 11–138
	/// zeros.
	/// </summary>
	internal static int GetRepeatExtraBits(int symbol)
	{
		return symbol switch
		{
			16 => 2, 
			17 => 3, 
			18 => 7, 
			_ => 0, 
		};
	}

	/// <summary>
	/// Symbols and extra values share one output: each 16, 17 or 18 is followed by its count minus
	/// its minimum, so a reader must take the next int as that extra value.
	/// </summary>
	internal static int[] RunLengthEncode(int[] lengths, int offset, int count)
	{
		IntBuffer buffer = new IntBuffer();
		int position = 0;
		while (position < count)
		{
			if (lengths[offset + position] == 0)
			{
				int runLength = 0;
				do
				{
					runLength++;
				}
				// Zero runs stop at 138, the most that symbol 18 can express.
				while (position + runLength < count && runLength < 138 && lengths[offset + position + runLength] == 0);
				// Runs of one or two zeros are written as plain zeros.
				if (runLength < 3)
				{
					if (runLength >= 1)
					{
						buffer.Add(0);
					}
					if (runLength >= 2)
					{
						buffer.Add(0);
					}
				}
				else if (runLength < 11)
				{
					buffer.Add(17);
					buffer.Add(runLength - 3);
				}
				else
				{
					buffer.Add(18);
					buffer.Add(runLength - 11);
				}
				position += runLength;
				continue;
			}
			// A nonzero length is always written once by itself; only the copies after it can be
			// folded into symbol 16, at most 6 per symbol.
			int value = lengths[offset + position++];
			buffer.Add(value);
			int repeat;
			for (repeat = 0; position + repeat < count && repeat < 6; repeat++)
			{
				if (lengths[offset + position + repeat] != value)
				{
					break;
				}
			}
			// Fewer than 3 copies are written one by one on the following loop turns.
			if (repeat < 3)
			{
				continue;
			}
			buffer.Add(16);
			buffer.Add(repeat - 3);
			position += repeat;
		}
		return buffer.ToArray();
	}

	private sealed class LengthLimiter
	{
		/// <summary>
		/// Lengths come back indexed like frequencies; zero-frequency symbols get 0, and a single
		/// used symbol gets 1.
		/// </summary>
		internal static int[] LimitLengths(int[] frequencies, int maxLength)
		{
			int[] order = new int[frequencies.Length];
			for (int i = 0; i < order.Length; i++)
			{
				order[i] = i;
			}
			int[] sorted = new int[frequencies.Length];
			Array.Copy(frequencies, sorted, frequencies.Length);
			// Sorts frequencies ascending and moves the symbol indices along with them, so order
			// maps each sorted position back to its symbol.
			Array.Sort(sorted, order);
			int zeroCount = 0;
			while (zeroCount < sorted.Length && sorted[zeroCount] == 0)
			{
				zeroCount++;
			}
			int[] nonZero = new int[sorted.Length - zeroCount];
			Array.Copy(sorted, zeroCount, nonZero, 0, nonZero.Length);
			int[] lengths = nonZero.Length == 0 ? new int[0] : nonZero.Length == 1 ? new int[] { 1 } : PackageMerge(nonZero, maxLength);
			int[] result = new int[frequencies.Length];
			for (int i = 0; i < lengths.Length; i++)
			{
				result[order[i + zeroCount]] = lengths[i];
			}
			return result;
		}

		/// <summary>
		/// Each level holds the sorted weights merged with pairs of items from the level below.
		/// Walking back from the top level counts how often each weight is picked, and that count
		/// becomes its length, at most maxLength. Example: weights {1,1,2,4} with cap 3 give
		/// lengths {3,3,2,1}.
		/// </summary>
		private static int[] PackageMerge(int[] weights, int maxLength)
		{
			int count = weights.Length;
			int[][] levels = new int[maxLength][];
			levels[0] = weights;
			int[] packages = new int[weights.Length / 2];
			for (int i = 0; i < packages.Length; i++)
			{
				packages[i] = weights[i * 2] + weights[i * 2 + 1];
			}
			for (int j = 1; j < maxLength; j++)
			{
				int[] merged = Merge(packages, weights);
				levels[j] = merged;
				packages = new int[merged.Length / 2];
				for (int k = 0; k < packages.Length; k++)
				{
					packages[k] = merged[k * 2] + merged[k * 2 + 1];
				}
			}
			int[] lengths = new int[count];
			// The top level contributes its first 2(n−1) items; each package picked there calls
			// for two items at the next level down.
			int active = count - 1;
			int level = maxLength - 1;
			while (level >= 0)
			{
				int[] items = levels[level];
				int packageCount = 0;
				int weightIndex = 0;
				for (int i = 0; i < active * 2; i++)
				{
					// Items are matched to weights by value; Merge puts a weight before an equal
					// package, so equal weights are used up before a package of that value is
					// reached.
					if (weightIndex < weights.Length && weights[weightIndex] == items[i])
					{
						lengths[weightIndex]++;
						weightIndex++;
					}
					else
					{
						packageCount++;
					}
				}
				active = packageCount;
				level--;
			}
			return lengths;
		}

		/// <summary>
		/// Merges two ascending arrays; on equal values, the item from second comes first.
		/// </summary>
		private static int[] Merge(int[] first, int[] second)
		{
			int[] result = new int[first.Length + second.Length];
			int firstIndex = 0;
			int secondIndex = 0;
			int resultIndex = 0;
			while (firstIndex < first.Length && secondIndex < second.Length)
			{
				if (first[firstIndex] < second[secondIndex])
				{
					result[resultIndex++] = first[firstIndex++];
				}
				else
				{
					result[resultIndex++] = second[secondIndex++];
				}
			}
			while (firstIndex < first.Length)
			{
				result[resultIndex++] = first[firstIndex++];
			}
			while (secondIndex < second.Length)
			{
				result[resultIndex++] = second[secondIndex++];
			}
			return result;
		}
	}

	private struct SymbolEntry
	{
		internal HuffmanCode Code;

		internal ushort Symbol;
	}
}
