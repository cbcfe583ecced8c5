namespace TorroRel;

/// <summary>
/// The tunnel as VPNServiceBridge last left it: Connecting while a start is under way, Connected
/// after a successful start, Disconnected after a stop or a failed start.
/// </summary>
internal enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
}
