/// <summary>
/// Decoding tree node: a leaf holds Symbol; otherwise Zero and One follow bits.
/// </summary>
internal sealed class HuffmanNode
{
	internal bool IsLeaf;

	internal ushort Symbol;

	internal HuffmanNode Zero;

	internal HuffmanNode One;
}
