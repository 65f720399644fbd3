namespace TSentinelVault.Models;

/// <summary>
/// One banner of the Free plan's ad feed. StartsUtc and EndsUtc bound the time it may be shown.
/// </summary>
public sealed class AdvertisementDisplay
{
    public required string Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string ButtonText { get; init; } = string.Empty;
    public string Sponsor { get; init; } = string.Empty;
    public string Disclosure { get; init; } = string.Empty;
    public Uri? ImageUri { get; init; }
    public Uri? ClickUri { get; init; }
    public Uri? ImpressionUri { get; init; }
    public Uri? ClickTrackingUri { get; init; }
    public DateTime? StartsUtc { get; init; }
    public DateTime? EndsUtc { get; init; }
}
