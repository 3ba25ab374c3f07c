/*
 * Builds the Deflate (RFC 1951) Huffman tables in the static constructor: the fixed literal/length
 * and distance codes, the length and distance base and extra-bit tables, and the fixed decoding
 * trees. Throughout, a HuffmanEntry keeps a code's bit count in Length and the code bits
 * themselves in Code. CodeBuilder's package-merge turns frequencies into code lengths.
 * AssignCodes turns those lengths into canonical codes, and BuildTree turns the coded entries into
 * a bitwise tree. RunLengthEncode compresses a code-length list into the code-length alphabet, and
 * GetRepeatExtraBits gives the extra-bit widths of its repeat symbols.
 */
using System;

internal sealed class Deflate
{
    /// <summary>
    /// Indexed by literal/length symbol 0..287 and filled in the static constructor with the RFC
    /// 1951 fixed codes.
    /// </summary>
    internal static HuffmanEntry[] FixedLiteralTable;
    internal static HuffmanEntry[] FixedDistanceTable;
    internal static HuffmanTrees FixedTrees;
    /// <summary>
    /// The order in which the code-length code lengths are stored in a dynamic block header.
    /// </summary>
    internal static readonly int[] CodeLengthOrder;
    /// <summary>
    /// Shortest match length for each length symbol 257..285, indexed by symbol minus 257. The
    /// ascending order lets GetLengthSymbol binary-search it.
    /// </summary>
    internal static readonly int[] LengthBase;
    internal static readonly int[] LengthExtraBits;
    internal static readonly int[] DistanceBase;
    internal static readonly int[] DistanceExtraBits;

    static Deflate()
    {
        FixedLiteralTable = new HuffmanEntry[288];
        FixedDistanceTable = new HuffmanEntry[32];

        CodeLengthOrder = [16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15];

        LengthBase =
        [
            3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
            35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258
        ];

        // Indices 0..7 (symbols 257..264) and index 28 (symbol 285) keep 0 extra bits. From index
        // 8 the count rises by one every four indices, so index 8 gets 1 and index 27 gets 5.
        LengthExtraBits = new int[29];
        var lengthExtra = 0;
        for (var index = 8; index < 28; index++)
        {
            if (index % 4 == 0)
            {
                lengthExtra++;
            }

            LengthExtraBits[index] = lengthExtra;
        }

        DistanceBase =
        [
            1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
            257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577
        ];

        // Indices 0..3 keep 0 extra bits. From index 4 the count rises every two indices, so
        // indices 4 and 5 get 1 and indices 28 and 29 get 13.
        DistanceExtraBits = new int[30];
        var distanceExtra = 0;
        for (var index = 4; index < 30; index++)
        {
            if (index % 2 == 0)
            {
                distanceExtra++;
            }

            DistanceExtraBits[index] = distanceExtra;
        }

        // Code stores the code value and Length its bit count: symbol 0 gets the 8-bit code 48,
        // and symbol 144 gets the 9-bit code 400.
        for (var index = 0; index <= 143; index++)
        {
            FixedLiteralTable[index].Code = 48 + index;
            FixedLiteralTable[index].Length = 8;
        }

        for (var index = 144; index <= 255; index++)
        {
            FixedLiteralTable[index].Code = 400 + index - 144;
            FixedLiteralTable[index].Length = 9;
        }

        for (var index = 256; index <= 279; index++)
        {
            FixedLiteralTable[index].Code = index - 256;
            FixedLiteralTable[index].Length = 7;
        }

        for (var index = 280; index <= 287; index++)
        {
            FixedLiteralTable[index].Code = 192 + index - 280;
            FixedLiteralTable[index].Length = 8;
        }

        // All 32 distance symbols use 5-bit codes equal to their index.
        for (var index = 0; index <= 31; index++)
        {
            FixedDistanceTable[index].Code = index;
            FixedDistanceTable[index].Length = 5;
        }

        // This must run after both fixed tables are filled, since BuildTree reads their codes and
        // bit counts.
        FixedTrees = BuildFixedTrees(FixedLiteralTable, FixedDistanceTable);
    }

    /// <summary>
    /// The loop runs over left's length, so right must be at least as long.
    /// </summary>
    internal static int DotProduct(int[] left, int[] right)
    {
        var sum = 0;
        for (var index = 0; index < left.Length; index++)
        {
            sum += left[index] * right[index];
        }

        return sum;
    }

    /// <summary>
    /// Counts only the Huffman-code bits under the fixed tables, multiplying each count by that
    /// symbol's bit count; extra bits for lengths and distances are not included. Arrays longer
    /// than 288 and 32 entries would index past the tables.
    /// </summary>
    internal static int FixedCost(int[] literalCounts, int[] distanceCounts)
    {
        var cost = 0;
        for (var index = 0; index < literalCounts.Length; index++)
        {
            cost += literalCounts[index] * FixedLiteralTable[index].Length;
        }

        for (var index = 0; index < distanceCounts.Length; index++)
        {
            cost += distanceCounts[index] * FixedDistanceTable[index].Length;
        }

        return cost;
    }

    /// <summary>
    /// Copies each code length into Length, then assigns canonical codes into Code.
    /// </summary>
    internal static HuffmanEntry[] CreateEntries(int[] codeLengths)
    {
        var entries = new HuffmanEntry[codeLengths.Length];
        for (var index = 0; index < codeLengths.Length; index++)
        {
            entries[index].Length = codeLengths[index];
        }

        AssignCodes(entries);
        return entries;
    }

    /// <summary>
    /// Assigns canonical codes in place. Codes of one length are consecutive in symbol order, and
    /// shorter codes sort numerically before longer ones. Reading entries[0] first means the array
    /// must not be empty.
    /// </summary>
    internal static void AssignCodes(HuffmanEntry[] entries)
    {
        var maxLength = entries[0].Length;
        for (var index = 1; index < entries.Length; index++)
        {
            if (maxLength < entries[index].Length)
            {
                maxLength = entries[index].Length;
            }
        }

        var lengthCounts = new int[maxLength + 1];
        for (var index = 0; index < entries.Length; index++)
        {
            lengthCounts[entries[index].Length]++;
        }

        var nextCodes = new int[maxLength + 1];
        var code = 0;
        // Symbols with length 0 get no code, so their count must not push the starting codes up.
        lengthCounts[0] = 0;
        // Each length's starting code is the previous start plus the previous length's count,
        // shifted left. With lengths {2,1,3,3}, counts [0,1,1,2] give starts 0, 2 and 6. Symbol 1
        // gets 0, symbol 0 gets 10, and symbols 2 and 3 get 110 and 111.
        for (var bits = 1; bits <= maxLength; bits++)
        {
            code = (code + lengthCounts[bits - 1]) << 1;
            nextCodes[bits] = code;
        }

        for (var index = 0; index < entries.Length; index++)
        {
            var length = entries[index].Length;
            if (length != 0)
            {
                entries[index].Code = nextCodes[length];
                nextCodes[length]++;
            }
        }
    }

    internal static HuffmanTrees BuildFixedTrees(HuffmanEntry[] literalEntries, HuffmanEntry[] distanceEntries)
    {
        return new HuffmanTrees
        {
            LiteralTree = BuildTree(literalEntries),
            DistanceTree = BuildTree(distanceEntries)
        };
    }

    /// <summary>
    /// Collects only symbols with a nonzero bit count, storing each one's index in the ushort
    /// Symbol field. It then builds from the root with an empty prefix.
    /// </summary>
    internal static TreeNode BuildTree(HuffmanEntry[] entries)
    {
        var symbols = new SymbolEntry[entries.Length];
        var count = 0;
        for (var index = 0; index < entries.Length; index++)
        {
            if (entries[index].Length > 0)
            {
                symbols[count++] = new SymbolEntry { Entry = entries[index], Symbol = (ushort)index };
            }
        }

        return BuildNode(symbols, count, 0, 0);
    }

    /// <summary>
    /// A symbol whose bit count equals depth and whose code equals the prefix read so far makes
    /// this node a leaf. The other symbols split on their next code bit, 0 to Left and 1 to Right,
    /// and each side recurses with the prefix extended by that bit. A side with no symbols stays
    /// null.
    /// </summary>
    private static TreeNode BuildNode(SymbolEntry[] symbols, int count, int prefix, int depth)
    {
        var zeroBranch = new SymbolEntry[count];
        var oneBranch = new SymbolEntry[count];
        var node = new TreeNode();
        var oneCount = 0;
        var zeroCount = 0;

        for (var index = 0; index < count; index++)
        {
            var symbol = symbols[index];
            if (symbol.Entry.Length == depth && symbol.Entry.Code == prefix)
            {
                node.IsLeaf = true;
                node.Symbol = symbol.Symbol;
                continue;
            }

            // The shift brings bit number depth, counted from the code's most significant bit,
            // down to bit 0. For the 3-bit code 110 at depth 1, the shift is 1 and the tested bit
            // is 1.
            if (((symbol.Entry.Code >> (symbol.Entry.Length - depth - 1)) & 1) != 0)
            {
                oneBranch[oneCount++] = symbol;
            }
            else
            {
                zeroBranch[zeroCount++] = symbol;
            }
        }

        // Once a leaf is found its other symbols are not expanded; with a prefix-free code none
        // remain.
        if (!node.IsLeaf)
        {
            if (zeroCount > 0)
            {
                node.Left = BuildNode(zeroBranch, zeroCount, prefix << 1, depth + 1);
            }

            if (oneCount > 0)
            {
                node.Right = BuildNode(oneBranch, oneCount, (prefix << 1) | 1, depth + 1);
            }
        }

        return node;
    }

    /// <summary>
    /// Valid only for symbols 257..285; other values index outside the tables.
    /// </summary>
    internal static void GetLengthCode(int symbol, out int baseLength, out int extraBits)
    {
        baseLength = LengthBase[symbol - 257];
        extraBits = LengthExtraBits[symbol - 257];
    }

    /// <summary>
    /// Finds the largest base not above length. An exact match returns its index; otherwise ~index
    /// is the first larger base, and one less is the wanted entry. Length 20 falls between 19
    /// (index 12) and 23, giving symbol 269 and extra value 1 in 2 bits. Lengths must lie in
    /// 3..258.
    /// </summary>
    internal static void GetLengthSymbol(int length, out int symbol, out int extraValue, out int extraBits)
    {
        var index = Array.BinarySearch(LengthBase, length);
        if (index < 0)
        {
            index = ~index - 1;
        }

        symbol = index + 257;
        extraValue = length - LengthBase[index];
        extraBits = LengthExtraBits[index];
    }

    /// <summary>
    /// The same lookup over DistanceBase, where the index is itself the distance symbol. Distance
    /// 100 lies between 97 (index 13) and 129, giving symbol 13 and extra value 3 in 5 bits.
    /// Distances must lie in 1..32768.
    /// </summary>
    internal static void GetDistanceSymbol(int distance, out int symbol, out int extraValue, out int extraBits)
    {
        var index = Array.BinarySearch(DistanceBase, distance);
        if (index < 0)
        {
            index = ~index - 1;
        }

        symbol = index;
        extraValue = distance - DistanceBase[index];
        extraBits = DistanceExtraBits[index];
    }

    /// <summary>
    /// maxBits caps the longest code; GetDefaultCodeLengths passes 15, the Deflate limit for
    /// literal and distance codes.
    /// </summary>
    internal static int[] GetCodeLengths(int[] frequencies, int maxBits) => CodeBuilder.BuildLengths(frequencies, maxBits);

    internal static int[] GetDefaultCodeLengths(int[] frequencies) => CodeBuilder.BuildLengths(frequencies, 15);

    /// <summary>
    /// Gives the extra-bit widths of repeat symbols 16, 17 and 18; any other symbol is a plain
    /// length with no extra bits.
    /// </summary>
    internal static int GetRepeatExtraBits(int symbol)
    {
        switch (symbol)
        {
            case 16:
                return 2;
            case 17:
                return 3;
            case 18:
                return 7;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Encodes lengths[offset..offset+count) as a flat list. Each 16, 17 or 18 is followed by its
    /// extra value, and every other entry is a single length, so readers need GetRepeatExtraBits to
    /// tell which entries carry a value.
    /// </summary>
    internal static int[] RunLengthEncode(int[] lengths, int offset, int count)
    {
        var output = new IntList();
        var position = 0;

        while (position < count)
        {
            if (lengths[offset + position] == 0)
            {
                // Zero runs stop at 138, the most symbol 18 can express (11 plus a 7-bit value of
                // 127).
                var run = 0;
                do
                {
                    run++;
                }
                while (position + run < count && run < 138 && lengths[offset + position + run] == 0);

                // One or two zeros are written as literals, 3..10 use symbol 17 and 11..138 use
                // symbol 18, so twelve zeros become 18, 1.
                if (run < 3)
                {
                    if (run >= 1)
                    {
                        output.Add(0);
                    }

                    if (run >= 2)
                    {
                        output.Add(0);
                    }
                }
                else if (run < 11)
                {
                    output.Add(17);
                    output.Add(run - 3);
                }
                else
                {
                    output.Add(18);
                    output.Add(run - 11);
                }

                position += run;
            }
            else
            {
                // A nonzero length is always written once. Up to six following copies may then
                // become symbol 16, which covers 3..6 repeats.
                var value = lengths[offset + position++];
                output.Add(value);

                var repeat = 0;
                while (position + repeat < count && repeat < 6 && lengths[offset + position + repeat] == value)
                {
                    repeat++;
                }

                // Fewer than three copies are left unconsumed and written on later passes. So
                // [8,8,8] stays as it is, while [5,5,5,5,5] becomes 5, 16, 1.
                if (repeat >= 3)
                {
                    output.Add(16);
                    output.Add(repeat - 3);
                    position += repeat;
                }
            }
        }

        return output.ToArray();
    }

    private sealed class CodeBuilder
    {
        /// <summary>
        /// Sorts frequencies ascending while carrying the original indices, drops the
        /// zero-frequency prefix, and computes lengths only for used symbols. Unused symbols get 0,
        /// and a single used symbol gets length 1 so it still has a code.
        /// </summary>
        internal static int[] BuildLengths(int[] frequencies, int maxBits)
        {
            var order = new int[frequencies.Length];
            var sorted = new int[frequencies.Length];
            for (var index = 0; index < order.Length; index++)
            {
                order[index] = index;
            }

            Array.Copy(frequencies, sorted, frequencies.Length);
            Array.Sort(sorted, order);

            var start = 0;
            while (start < sorted.Length && sorted[start] == 0)
            {
                start++;
            }

            var used = new int[sorted.Length - start];
            Array.Copy(sorted, start, used, 0, used.Length);

            int[] usedLengths;
            if (used.Length == 0)
            {
                usedLengths = new int[0];
            }
            else if (used.Length == 1)
            {
                usedLengths = new[] { 1 };
            }
            else
            {
                usedLengths = PackageMerge(used, maxBits);
            }

            var result = new int[frequencies.Length];
            for (var index = 0; index < usedLengths.Length; index++)
            {
                // order[index + start] is the original symbol of the index-th used weight, so each
                // length lands back on its symbol.
                result[order[index + start]] = usedLengths[index];
            }

            return result;
        }

        /// <summary>
        /// Weights must be ascending. Level 0 holds the weights, and each higher level merges them
        /// with pairwise sums (packages) of the level below, dropping an odd last item. The
        /// backward pass takes 2*(n-1) items at the top and walks down, adding one to a symbol's
        /// length for each level where it is taken. With only maxBits levels, no length exceeds
        /// maxBits.
        /// </summary>
        private static int[] PackageMerge(int[] weights, int maxBits)
        {
            var symbolCount = weights.Length;
            var levels = new int[maxBits][];
            levels[0] = weights;

            var packages = new int[weights.Length / 2];
            for (var index = 0; index < packages.Length; index++)
            {
                packages[index] = weights[index * 2] + weights[index * 2 + 1];
            }

            for (var level = 1; level < maxBits; level++)
            {
                var merged = Merge(packages, weights);
                levels[level] = merged;
                packages = new int[merged.Length / 2];
                for (var index = 0; index < packages.Length; index++)
                {
                    packages[index] = merged[index * 2] + merged[index * 2 + 1];
                }
            }

            var lengths = new int[symbolCount];
            var active = symbolCount - 1;
            for (var level = maxBits - 1; level >= 0; level--)
            {
                var items = levels[level];
                var packageCount = 0;
                var symbol = 0;
                // An item equal to the next unclaimed weight counts for that symbol; any other
                // item is a package, and twice the package count is taken one level down. With
                // weights [1,2,3] and maxBits 2, level 1 is [1,2,3,3]: three symbols and one
                // package are taken, then level 0 takes [1,2], giving lengths [2,2,1].
                for (var index = 0; index < active * 2; index++)
                {
                    if (symbol < weights.Length && weights[symbol] == items[index])
                    {
                        lengths[symbol]++;
                        symbol++;
                    }
                    else
                    {
                        packageCount++;
                    }
                }

                active = packageCount;
            }

            return lengths;
        }

        /// <summary>
        /// Merges two ascending arrays; on a tie the element from second is taken first.
        /// </summary>
        private static int[] Merge(int[] first, int[] second)
        {
            var merged = new int[first.Length + second.Length];
            var firstIndex = 0;
            var secondIndex = 0;
            var mergedIndex = 0;

            while (firstIndex < first.Length && secondIndex < second.Length)
            {
                if (first[firstIndex] < second[secondIndex])
                {
                    merged[mergedIndex++] = first[firstIndex++];
                }
                else
                {
                    merged[mergedIndex++] = second[secondIndex++];
                }
            }

            while (firstIndex < first.Length)
            {
                merged[mergedIndex++] = first[firstIndex++];
            }

            while (secondIndex < second.Length)
            {
                merged[mergedIndex++] = second[secondIndex++];
            }

            return merged;
        }
    }

    /// <summary>
    /// Pairs a coded entry with the symbol index it decodes to.
    /// </summary>
    private struct SymbolEntry
    {
        internal HuffmanEntry Entry;
        internal ushort Symbol;
    }
}
