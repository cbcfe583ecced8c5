namespace TorroRel;

/// <summary>How the password eye shows its state.</summary>
internal static class PasswordReveal
{
    /// <summary>
    /// The eye is crossed out while the password is hidden and open once it is shown, so with the
    /// muted stroke of the hidden state the icon reads as the field's current state.
    /// </summary>
    public static bool UseSlash(bool revealed) => !revealed;
}
