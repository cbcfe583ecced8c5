/*
 * Turns raw backend or connect error text into fixed messages the user can read. The text is
 * classed by case-insensitive substring tests. HumanizeConnect applies those tests in a fixed
 * order and falls back to a generic message, so raw error text is never shown.
 */
using System;

namespace TorroRel;

/// <summary>
/// User-safe copy for known backend errors.
/// </summary>
internal static class ErrorCopy
{
    public const string ServiceUnavailableMessage =
        "TorroRel Service is not running or not installed. " +
        "Connect needs TorroRelInteractiveService. Reinstall TorroRel, or start the service from Windows Services.";
    public const string TapMissingMessage =
        "Windows still needs the Mivizo TAP adapter. " +
        "Reinstall TorroRel as administrator so Windows can add the adapter, then connect again.";
    public const string TimeoutMessage =
        "The connection timed out. Try another location if the network blocks VPNs.";

    /// <summary>
    /// The raw argument is ignored, so every call returns the same constant.
    /// </summary>
    public static string ServiceUnavailable(string? raw = null) => ServiceUnavailableMessage;

    public static bool LooksLikeServiceUnavailable(string? raw) =>
        ConnectClickPolicy.LooksLikeUnavailableState(raw);

    public static bool LooksLikeMissingTap(string? raw)
    {
        var s = raw ?? "";
        // The last clause matches "TAP" and "adapter" anywhere in the text, in either order. For
        // example, "adapter TAP not found" counts as a missing TAP adapter.
        return s.IndexOf("TAP adapter missing", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("TAP-Windows", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("Mivizo TAP", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("tap0901", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("TAP-Win32", StringComparison.OrdinalIgnoreCase) >= 0 ||
               (s.IndexOf("TAP", StringComparison.OrdinalIgnoreCase) >= 0 &&
                s.IndexOf("adapter", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static bool LooksLikeTimeout(string? raw)
    {
        var s = raw ?? "";
        // "Timeout" is matched case-insensitively, so it also catches "timeout" and
        // "TimeoutException".
        return s.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
               s.IndexOf("Timeout", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The first match wins, in this order: service unavailable, AUTH_FAILED, missing TAP, timeout,
    /// then the generic message. For example, "TAP adapter timed out" gets the TAP message, not the
    /// timeout message. The tapAdapterMissing flag only forces the TAP message when the service and
    /// auth checks did not match first.
    /// </summary>
    public static string HumanizeConnect(string? raw, bool tapAdapterMissing = false)
    {
        var s = raw ?? "";
        if (LooksLikeServiceUnavailable(s))
            return ServiceUnavailableMessage;
        if (s.Contains("AUTH_FAILED", StringComparison.OrdinalIgnoreCase))
            return "This server rejected the sign-in. Check that your Mivizo subscription is active, then try again.";
        if (LooksLikeMissingTap(s) || tapAdapterMissing)
            return TapMissingMessage;
        if (LooksLikeTimeout(s))
            return TimeoutMessage;
        return "Couldn't connect to this server. Try another location, or open Help from the menu.";
    }
}
