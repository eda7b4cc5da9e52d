using System;

namespace WelteNia.Localization;

/// <summary>
/// The mod's texts in the current language. N marks a text for translation and leaves it as it
/// is, so it can run in static initialisers; T translates at the moment it is called, so what is
/// shown follows the language. No language table ships yet: the source text is the text.
/// </summary>
internal static class L10n
{
    /// <summary>Marks a text for translation and returns it unchanged.</summary>
    internal static string N(string text) => text;

    /// <summary>
    /// The text in the current language, formatted with the args ({0}-style) when there are any.
    /// Never throws: a text without args is not formatted, and a format that fails gives the
    /// unformatted text.
    /// </summary>
    internal static string T(string text, params object[] args)
    {
        if (string.IsNullOrEmpty(text) || args == null || args.Length == 0) return text;
        try { return string.Format(text, args); }
        catch (FormatException) { return text; }
    }
}
