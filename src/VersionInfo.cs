namespace TorroRel;

/// <summary>The published version file that Login's update check reads.</summary>
internal sealed class VersionInfo
{
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
}
