namespace TorroRel;

/// <summary>
/// What the power button does, decided by ConnectClickPolicy from the service's status answer.
/// ServiceUnavailable makes ConnectionForm show ErrorCopy.ServiceUnavailable instead of acting.
/// </summary>
internal enum ConnectClickAction
{
    Connect,
    Disconnect,
    ServiceUnavailable,
}
