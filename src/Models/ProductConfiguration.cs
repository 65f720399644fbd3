namespace TSentinelVault.Models;

/// <summary>
/// What the licensing API says about the product: its price and where its Free-plan ads come from.
/// </summary>
public sealed record ProductConfiguration(string? AnnualPriceDisplay, Uri? AdvertisementFeedUrl);
