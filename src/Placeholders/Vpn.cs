namespace TorroRel;

// placeholder: issue 6
internal sealed class VPNServiceBridge
{
    public bool UseStealth { get; set; }
    public ConnectionState connectionState { get; set; }
    public Task<(CommandResponse, string)> StartVPN(string config, string username, string password) => Unavailable();
    public Task<(CommandResponse, string)> StopVPN() => Unavailable();
    public Task<(CommandResponse, string)> Status() => Unavailable();
    public Task<(CommandResponse, string)> Statistics() => Unavailable();
    public Task<(CommandResponse, string)> ResetProfile() => Unavailable();
    private static Task<(CommandResponse, string)> Unavailable() => Task.FromResult((CommandResponse.ServiceUnavailable, ""));
}

// placeholder: issue 6
internal enum CommandResponse { Success, Failed, ServiceUnavailable, ServiceStartFailed }

// placeholder: issue 6
internal enum ConnectionState { Disconnected, Connecting, Connected }

// placeholder: issue 6
internal enum ConnectClickAction { Connect, Disconnect, ServiceUnavailable }

// placeholder: issue 6
internal static class ConnectClickPolicy
{
    public static ConnectClickAction FromStatus(bool ok, string? status) => ConnectClickAction.ServiceUnavailable;
    public static bool LooksLikeUnavailableState(string? raw) => false;
}

// placeholder: issue 6
internal static class ConnectBusyPolicy
{
    public static bool ShouldOfferSubscribe(bool drawerOpen, bool dialogInFlight, bool deleteInFlight, bool epochCurrent) => false;
}

// placeholder: issue 6
internal static class SwitchServerCopy
{
    public static bool ShouldPrompt(bool live, bool busy, bool sameServer) => false;
    public static string Body(string from, string to) => from + " → " + to;
}

// placeholder: issue 6
internal static class TapAdapter { public static bool IsPresent() => false; public static bool TryEnsure() => false; }

// placeholder: issue 6
internal static class LocalVpnProfile { public static void RemoveLeftoverOutboundBlock() { } public static void ClearCachedFiles() { } }
