/// <summary>
/// One coded Deflate symbol: Length holds the code's bit count (0 means unused) and Code the
/// code bits themselves.
/// </summary>
internal struct HuffmanEntry
{
    internal int Length;
    internal int Code;
}
