/// <summary>
/// Decoding-tree node: Left follows a 0 bit and Right a 1 bit, and leaves hold Symbol.
/// </summary>
internal sealed class TreeNode
{
    internal bool IsLeaf;
    internal ushort Symbol;
    internal TreeNode? Left;
    internal TreeNode? Right;
}
