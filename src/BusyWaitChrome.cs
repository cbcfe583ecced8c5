namespace TorroRel;

/// <summary>
/// Busy-wait overlay policy — no progress bar, no wait cursor.
/// Gold stroke arc on a black veil; clears before every connect/dialog.
/// </summary>
internal static class BusyWaitChrome
{
    /// <summary>
    /// Out of 255, so the veil is about 45% opaque black.
    /// </summary>
    public const int VeilAlpha = 115;
    // #F5C20F gold.
    public const int GoldR = 245;
    public const int GoldG = 194;
    public const int GoldB = 15;
    public const int SpinnerLogicalPx = 40;
    public const int RevolutionMs = 1000;
    /// <summary>
    /// 16ms ticks give 62.5 ticks per 1000ms revolution, about 5.8° of turn per tick.
    /// </summary>
    public const int TickMs = 16;
    /// <summary>Arc covers 270° of 360°.</summary>
    public const float ArcSweep = 270f;
    public static bool UsesProgressBar => false;
    public static bool UsesWaitCursor => false;
    /// <summary>
    /// Both clear flags hide the overlay before a connect or a dialog appears.
    /// </summary>
    public static bool ClearsBeforeConnect => true;
    public static bool ClearsBeforeDialog => true;
    /// <summary>Keep veil/spinner drawing until the next surface has painted.</summary>
    public static bool HoldsOverlayUntilNextPainted => true;
    /// <summary>Black panel cover stays until the next surface commits.</summary>
    public static bool HoldsCoverOnSurfaceSwap => true;
    public static bool DrawsGoldArc => true;
    public static bool FullWindowVeil => true;
}
