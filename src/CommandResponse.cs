namespace TorroRel;

/// <summary>
/// How a request to the VPN service ended. Success and Failed mean the service answered (its
/// answer's ok flag); ServiceUnavailable means it could not be reached (refused or timed out);
/// ServiceStartFailed means it took the request but gave no readable answer.
/// </summary>
internal enum CommandResponse
{
    Success,
    Failed,
    ServiceUnavailable,
    ServiceStartFailed,
}
