using System;

namespace TorroRel;

/// <summary>
/// Reads the VPN service's status answer for the power button: a running tunnel is
/// disconnected, a stopped one connected, and an unreachable service reported.
/// </summary>
internal static class ConnectClickPolicy
{
    /// <summary>
    /// ok is false when the status request itself failed. Example: (true, "running") gives
    /// Disconnect, (true, "terminated") gives Connect, (false, "") gives ServiceUnavailable.
    /// </summary>
    public static ConnectClickAction FromStatus(bool ok, string? status)
    {
        if (!ok || LooksLikeUnavailableState(status))
            return ConnectClickAction.ServiceUnavailable;
        return string.Equals((status ?? "").Trim(), "running", StringComparison.OrdinalIgnoreCase)
            ? ConnectClickAction.Disconnect
            : ConnectClickAction.Connect;
    }

    /// <summary>
    /// True for text saying the service itself is missing or unreachable: VPNServiceBridge's
    /// "Service unavailable: ..." output, ErrorCopy.ServiceUnavailableMessage, or a refused
    /// connection. Tunnel states such as "running" and "terminated" and null read as false.
    /// </summary>
    public static bool LooksLikeUnavailableState(string? raw)
    {
        var s = raw ?? "";
        return s.IndexOf("service unavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("ServiceUnavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("not running", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("not installed", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("refused", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
