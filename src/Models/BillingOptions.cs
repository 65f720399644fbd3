namespace TSentinelVault.Models;

/// <summary>
/// The settings of billing.json beside the program. The shipped file leaves the address, price
/// code and key empty, so the program runs on the Free plan until the seller fills them in.
/// </summary>
public sealed class BillingOptions
{
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string PriceCode { get; init; } = string.Empty;
    public string YearlyPriceDisplay { get; init; } = string.Empty;
    /// <summary>Base64 SubjectPublicKeyInfo of the ECDSA P-256 key that signs licences.</summary>
    public string LicensePublicKey { get; init; } = string.Empty;
    public AdvertisingOptions Advertising { get; init; } = new();

    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiBaseUrl) && !string.IsNullOrWhiteSpace(PriceCode);
}

public sealed class AdvertisingOptions
{
    public bool Enabled { get; init; }
    public int RotationSeconds { get; init; } = 30;
}
