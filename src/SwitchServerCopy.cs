namespace TorroRel;

/// <summary>
/// The prompt shown when another server is picked while the tunnel is up or coming up.
/// </summary>
internal static class SwitchServerCopy
{
    /// <summary>
    /// Asks only when a tunnel is live or connecting and the pick is a different server.
    /// </summary>
    public static bool ShouldPrompt(bool live, bool busy, bool sameServer) => (live || busy) && !sameServer;

    /// <summary>Names both servers. Example: "Disconnect from Sydney and connect to Tokyo?…"</summary>
    public static string Body(string from, string to) =>
        $"Disconnect from {from} and connect to {to}? The VPN is off for a moment while it switches.";
}
