/// <summary>
/// Holds a symbol's code bits and bit count; length 0 means unused.
/// </summary>
internal struct HuffmanCode
{
	internal int Code;

	internal int Length;
}
