namespace TorroRel;

/// <summary>
/// Welcome tour art in order (why → vpn → devices).
/// </summary>
internal static class WelcomeArt
{
    public const string WhyFile = "01-why-mivizo-shield.png";
    public const string VpnFile = "02-what-vpn-does-tunnel.png";
    public const string DevicesFile = "03-one-plan-5-devices.png";

    /// <summary>
    /// Any index other than 0 or 1, including negatives, falls back to the devices image.
    /// </summary>
    public static string FileName(int index) => index switch
    {
        0 => WhyFile,
        1 => VpnFile,
        _ => DevicesFile,
    };
}
