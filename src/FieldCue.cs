namespace TorroRel;

/// <summary>
/// Floating-label visibility on login email/password fields: the cue shows while the field is empty.
/// </summary>
internal static class FieldCue
{
    /// <summary>Cue font size, 11pt.</summary>
    public const float FontPoints = 11f;

    /// <summary>
    /// Null or empty text shows the cue, but whitespace-only text hides it.
    /// </summary>
    public static bool Visible(string text) => string.IsNullOrEmpty(text);
}
