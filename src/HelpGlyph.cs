namespace TorroRel;

/// <summary>
/// Circle-question help glyph (Segoe MDL2 E897).
/// </summary>
internal static class HelpGlyph
{
    /// <summary>
    /// This is a private-use code point, so it renders only in a font that defines it.
    /// </summary>
    public const string Mdl2Help = "\uE897";
    public const string Mdl2Family = "Segoe MDL2 Assets";
    public const string FluentFamily = "Segoe Fluent Icons";
    public static bool PaintsHomemadeCircle => true;
}
