/*
 * Holds fixed pixel sizes, font point sizes and feature flags for the connect home screen, and
 * derives vertical positions from the pane height. PowerTop centres the power control between a
 * floor below the wordmark and a ceiling above the footer stack. StatusTop, PillTop and CardsTop
 * place the other rows from that result or from the pane bottom, and Tone maps a status string to
 * a colour.
 */
using System;

namespace TorroRel;

internal static class ConnectHomeLayout
{
    public const int WordmarkTop = 30;

    public const int PowerWidth = 211;
    public const int PowerHeight = 228;
    public const int PowerLeftNudge = 0;
    public const int PowerUpNudge = 16;

    public const int StatusLineHeight = 26;
    public const int StatusStack = 56;
    public const int PillHeight = 56;
    public const int CardsHeight = 96;
    public const int FooterWidth = 368;
    public const int FooterGap = 12;
    public const int FooterBottom = 20;

    public static bool SharesHomeCentreAxis => true;

    public static bool PillNameCentered => true;

    public const int PowerDownBias = 16;

    /// <summary>
    /// Half the height gives fully rounded ends, with a floor of 1, so a height of 1 still gives
    /// radius 1.
    /// </summary>
    public static int CapsuleRadius(int height) => Math.Max(1, height / 2);

    public static bool UsesCapsuleEnds => true;

    public static bool PrefetchesFaces => true;

    public static bool PrefetchesSpeedCards => true;

    public static bool PrefetchesGoldBar => true;

    public static bool PrefetchesGlobe => true;

    public static bool PrefetchesMenuTiles => true;

    public const int SpeedValueLeft = 58;

    public const float CaptionPoints = 16f;
    public const float HintPoints = 10f;
    public const float StatusFontPoints = 14f;
    public const float PillNamePoints = 11f;

    public static int FooterStack => 184;

    public static int FlagSlot => 46;

    public static int PowerTop(int paneHeight)
    {
        int readingGapBias = PowerDownBias;
        // For an 800 pane this is (800-228)/2 + 16 - 16 = 286, and the clamp range is 116 to 380,
        // so 286 is kept.
        int sharedHomeTop = (Math.Max(PowerHeight, paneHeight) - PowerHeight) / 2
            + PowerDownBias - PowerUpNudge;
        int minimumTop = WordmarkTop + 86;
        int maximumTop = paneHeight - FooterStack - PowerHeight - 8;
        // For a 400 pane the ceiling is -20, so the result is max(102, 70) = 102.
        if (maximumTop < minimumTop)
            return Math.Max(minimumTop - 14, sharedHomeTop - readingGapBias);
        return Math.Clamp(sharedHomeTop, minimumTop, maximumTop);
    }

    public static int StatusTop(int wordmarkBottom, int powerTop)
    {
        int room = powerTop - wordmarkBottom;
        // Centres the 56-pixel status block in the gap, but keeps it at least 8 below the
        // wordmark.
        return wordmarkBottom + Math.Max(8, (room - StatusStack) / 2);
    }

    public static int PillTop(int paneHeight) =>
        paneHeight - FooterStack;

    public static int CardsTop(int paneHeight) =>
        PillTop(paneHeight) + PillHeight + 12;

    public static StatusValueTone Tone(string state)
    {
        string value = (state ?? "").Trim();
        if (value.StartsWith("Status:", StringComparison.OrdinalIgnoreCase))
            value = value[7..].Trim();
        // "Connected" is tested before "Connect" because it would also match that prefix;
        // "Disconnected" and empty input fall through to Red.
        if (value.StartsWith("Connected", StringComparison.OrdinalIgnoreCase))
            return StatusValueTone.Green;
        if (value.StartsWith("Connect", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("Reconnect", StringComparison.OrdinalIgnoreCase))
            return StatusValueTone.Yellow;
        return StatusValueTone.Red;
    }

    public const int SpeedChevrons = 3;
    public const int FlagSize = 26;
    public const int FlagPad = 12;

    public const int PillChromeInset = 0;
}
