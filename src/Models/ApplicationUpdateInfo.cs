namespace TSentinelVault.Models;

/// <summary>
/// A release newer than the running program, offered by the update feed.
/// </summary>
public sealed record ApplicationUpdateInfo(Version CurrentVersion, ApplicationRelease Release);

/// <summary>
/// The update feed's release metadata; SizeBytes and Sha256 (hex) are checked before the installer
/// starts.
/// </summary>
public sealed record ApplicationRelease
{
    public required Version Version { get; init; }
    public string ReleaseNotes { get; init; } = string.Empty;
    public required long SizeBytes { get; init; }
    public required string Sha256 { get; init; }
    public DateTime PublishedUtc { get; init; }
    public bool Required { get; init; }
    public required Uri DownloadUrl { get; init; }
}

public sealed record UpdateDownloadProgress(long ReceivedBytes, long TotalBytes)
{
    public double Percentage => TotalBytes > 0 ? Math.Min(100, ReceivedBytes * 100d / TotalBytes) : 0;
}
