namespace TorroRel;

/// <summary>Scales sizes authored at 96 DPI to a device DPI.</summary>
internal static class UiDpi
{
    /// <summary>
    /// Rounds to the nearest pixel, e.g. 18 at 144 DPI gives 27. A DPI of zero or less counts as
    /// 96.
    /// </summary>
    public static int Scale(int logical, int deviceDpi = 96)
    {
        var dpi = deviceDpi > 0 ? deviceDpi : 96;
        return (int)Math.Round(logical * dpi / 96.0, MidpointRounding.AwayFromZero);
    }
}
