namespace TorroRel;

/// <summary>The face the home power button shows: idle, a connect under way, or connected.</summary>
internal enum ConnectFace
{
    Idle,
    Connecting,
    Connected,
}
