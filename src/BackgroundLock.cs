namespace TorroRel;

/// <summary>
/// Login/connect background images and their expected MD5 checksums.
/// </summary>
internal static class BackgroundLock
{
    public const string SharedFile = "Background-shared.jpg";
    public const string ConnectFile = "Background-connect.jpg";
    /// <summary>
    /// Lowercase hex digests. Replacing either image means updating its checksum here to match.
    /// </summary>
    public const string SharedMd5 = "1b10eec3b794e26de30d82b1dc014510";
    public const string ConnectMd5 = "91910c8e2b91e0a4912f95f5a702fd65";
    public static bool SharedIsMacCircuit => true;
    public static bool ConnectIsGlobe => true;
}
