namespace TSentinelVault.Models;

/// <summary>
/// A licence as the API returns it and as it is cached: Base64 JSON payload (profile id, plan,
/// expiry) and the Base64 ECDSA P-256/SHA-256 signature over the payload bytes.
/// </summary>
public sealed record SignedLicense(string Payload, string Signature);
