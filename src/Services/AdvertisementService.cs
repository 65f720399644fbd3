using System.Net.Http;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>
/// Loads the Free plan's ads from the feed the product configuration names. Requests carry no
/// profile, file or search data.
/// </summary>
public sealed class AdvertisementService : IDisposable
{
    private readonly HttpClient _http = new();

    /// <summary>The ads whose time window holds nowUtc, in feed order.</summary>
    public async Task<IReadOnlyList<AdvertisementDisplay>> LoadAsync(BillingOptions options, ProductConfiguration? product, DateTime nowUtc)
    {
        if (!options.Advertising.Enabled || product?.AdvertisementFeedUrl is not { } feed) return [];
        using var response = await _http.GetAsync(feed);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        var ads = await BillingClient.ReadJsonAsync<List<AdvertisementDisplay>>(stream, CancellationToken.None);
        return ads.Where(ad => !(ad.StartsUtc > nowUtc) && !(ad.EndsUtc <= nowUtc)).ToList();
    }

    /// <summary>The image bytes, or null when the server has no image to give.</summary>
    public async Task<byte[]?> LoadImageAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(uri, cancellationToken);
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(cancellationToken) : null;
    }

    /// <summary>Impression and click counts are best effort: a lost count never reaches the user.</summary>
    public async Task TrackAsync(Uri? uri)
    {
        if (uri == null) return;
        try
        {
            using var _ = await _http.GetAsync(uri);
        }
        catch
        {
        }
    }

    public void Dispose() => _http.Dispose();
}
