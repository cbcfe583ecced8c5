using System;

namespace TorroRel;

/// <summary>
/// Bounded early reconnect after an unexpected post-connect disconnect:
/// three attempts with a growing half-second delay.
/// </summary>
internal static class ReconnectPolicy
{
    /// <summary>Early reconnect attempts before returning to manual controls.</summary>
    public const int MaxAttempts = 3;

    /// <summary>Delay before reconnect attempt <paramref name="zeroBasedAttempt"/> (0, 1, 2).</summary>
    public static TimeSpan DelayBeforeAttempt(int zeroBasedAttempt)
    {
        // Attempts outside 0 to 2 are clamped. 0 gives 500 ms, 1 gives 1000 ms, 2 gives 1500 ms;
        // -1 gives 500 ms and 7 gives 1500 ms.
        var clamped = Math.Clamp(zeroBasedAttempt, 0, MaxAttempts - 1);
        return TimeSpan.FromMilliseconds(500 * (clamped + 1));
    }

    /// <summary>
    /// True when a zero exit should trigger auto-reconnect instead of ordinary
    /// user-stopped settle behavior.
    /// </summary>
    public static bool ShouldRetryUnexpectedDrop(
        bool confirmedConnectedAfterHandshake,
        bool handshakeInProgress,
        bool userStoppedVpn,
        bool reconnectAlreadyRunning)
    {
        // All four conditions must hold. A drop during the handshake, after a user stop, or while
        // a reconnect is already running never retries.
        return confirmedConnectedAfterHandshake
            && !handshakeInProgress
            && !userStoppedVpn
            && !reconnectAlreadyRunning;
    }

    /// <summary>
    /// Changing VPN location stops the tunnel when it is connected or its
    /// handshake is still in progress.
    /// </summary>
    public static bool ShouldStopVpnWhenChangingServer(bool confirmedConnected, bool handshakeInProgress) =>
        confirmedConnected || handshakeInProgress;
}
