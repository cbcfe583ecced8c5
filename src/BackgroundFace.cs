namespace TorroRel;

/// <summary>Which background picture a surface paints: the sign-in circuit or the home globe.</summary>
internal enum BackgroundFace
{
    Shared,
    Connect,
}
