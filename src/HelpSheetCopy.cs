namespace TorroRel;

/// <summary>
/// Help sheet — modal card over the host window (not a second OS window).
/// </summary>
internal static class HelpSheetCopy
{
    public const string Title = "Help";
    public const string Support = "Support";

    public const string SupportUrl = "https://mivizo.example/support";
    public const int CardRadiusLogical = 18;
    public static bool IsModalSheet => true;
    public static bool IsFullScreen => false;
    public static bool IsSecondOsWindow => false;
    public static bool IsHostOverlay => true;
    /// <summary>The host's help button is hidden while the sheet is shown.</summary>
    public static bool HidesHostHelpWhileOpen => true;
    public static bool ShowsReplay => false;
    public static bool CloseIsPaintedIcon => true;
    public static bool BackdropDismisses => true;
    /// <summary>
    /// The 18px logical radius is scaled for the device DPI, and deviceDpi defaults to 96.
    /// </summary>
    public static int CardRadius(int deviceDpi = 96)
        => UiDpi.Scale(CardRadiusLogical, deviceDpi);

    /// <summary>
    /// Labels only, with no link attached to either row here.
    /// </summary>
    public static readonly string[] Rows =
    {
        "Privacy Policy",
        "Terms of Use",
    };
}
