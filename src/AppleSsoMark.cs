namespace TorroRel;

/// <summary>
/// Official Apple glyph, 21×26 box; not stretched to the button height.
/// </summary>
internal static class AppleSsoMark
{
    public const int Width = 21;
    public const int Height = 26;
    public static bool UsesOfficialPath => true;
    /// <summary>
    /// Inside a 44px SSO button, the 26px-tall mark keeps its own box.
    /// </summary>
    public static bool StretchesToButtonHeight => false;
}
