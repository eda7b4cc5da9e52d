namespace WelteNia;

/// <summary>
/// The mod's semantic version.
/// </summary>
internal static class ModVersion
{
    /// <summary>
    /// Semantic version: major, minor and patch.
    /// </summary>
    internal const string Current = "1.0.4";
}
