/// <summary>
/// One coded Deflate symbol: Symbol holds the code's bit count (0 means unused) and Length the
/// code bits themselves.
/// </summary>
internal struct HuffmanEntry
{
    internal int Symbol;
    internal int Length;
}
