/// <summary>
/// 资源键
/// </summary>
internal static class ResourceKeys
{
    /// <summary>
    /// Lookup key for the language resource; renaming the string changes which entry matches.
    /// </summary>
    public const string LanguageKey = "Language";
}
