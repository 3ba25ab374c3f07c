/// <summary>
/// Holds the literal/length and distance decoding trees that BuildTree produces.
/// </summary>
internal sealed class HuffmanTrees
{
    internal TreeNode? LiteralTree;
    internal TreeNode? DistanceTree;
}
