/*
 * Converts byte counters into bit rates and formats them for the speed readout, using "0 Bytes"
 * for idle, and supplies the connect button's captions by state.
 */
namespace TorroRel;

internal static class SpeedMeter
{
    public const string Idle = "0 Bytes";

    public static string FormatMbps(double bitsPerSecond)
    {
        if (double.IsNaN(bitsPerSecond) || double.IsInfinity(bitsPerSecond) || bitsPerSecond <= 0)
        {
            return Idle;
        }

        // Divides by 1,000,000 and shows two decimals in the current culture: 2,500,000 gives
        // "2.50 Mbps".
        return (bitsPerSecond / 1_000_000).ToString("0.00") + " Mbps";
    }

    /// <summary>Rates under 8 kbit/s show as idle.</summary>
    public static string Display(double bitsPerSecond)
    {
        // 8000 bits per second shows as "0.01 Mbps"; anything lower, NaN or infinite shows as
        // idle.
        if (double.IsNaN(bitsPerSecond) || double.IsInfinity(bitsPerSecond) || bitsPerSecond < 8000)
        {
            return Idle;
        }

        return FormatMbps(bitsPerSecond);
    }

    public static double BytesDeltaToBitsPerSecond(long deltaBytes, double elapsedSeconds)
    {
        // A non-positive delta yields 0; 125,000 bytes over 0.5 s gives 2,000,000.
        if (elapsedSeconds <= 0 || deltaBytes <= 0)
        {
            return 0;
        }

        return deltaBytes * 8.0 / elapsedSeconds;
    }
}

internal static class ConnectCaption
{
    /// <summary>
    /// Any face other than Connected reads CONNECT with an empty hint.
    /// </summary>
    public static string Primary(ConnectFace face) =>
        face == ConnectFace.Connected ? "CONNECTED" : "CONNECT";

    public static string Hint(ConnectFace face) =>
        face == ConnectFace.Connected ? "CLICK TO DISCONNECT" : "";
}
