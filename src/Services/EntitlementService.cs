using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>
/// Decides a profile's plan from its signed licence, cached under ProductRoot one file a
/// profile. A licence counts only when its signature checks against the key in billing.json, it
/// names this profile and it has not expired; anything else leaves the Free plan.
/// </summary>
public sealed class EntitlementService
{
    private const string FreeStatus = "แพ็กเกจ Free";

    /// <summary>The cached licence of the profile, checked again on every load; no network.</summary>
    public async Task<EntitlementContext> LoadAsync(Guid profileId)
    {
        var path = CachePath(profileId);
        if (!File.Exists(path)) return EntitlementContext.Free(FreeStatus);
        try
        {
            await using var stream = File.OpenRead(path);
            var license = await BillingClient.ReadJsonAsync<SignedLicense>(stream, CancellationToken.None);
            return await ValidateAsync(license, profileId);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException)
        {
            // A cached licence that no longer passes (edited, expired, key changed) falls back to
            // Free without blocking the unlock.
            return EntitlementContext.Free(FreeStatus + " — " + ex.Message);
        }
    }

    /// <summary>
    /// Checks a licence from the API and caches it. A rejected licence throws and is not stored,
    /// so the earlier cached one, if any, stays in force.
    /// </summary>
    public async Task<EntitlementContext> StoreAndValidateAsync(SignedLicense license, Guid profileId, CancellationToken cancellationToken = default)
    {
        var entitlement = await ValidateAsync(license, profileId);
        var path = CachePath(profileId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(license, BillingClient.JsonOptions), cancellationToken);
        return entitlement;
    }

    public void DeleteCached(Guid profileId)
    {
        var path = CachePath(profileId);
        if (File.Exists(path)) File.Delete(path);
    }

    private static async Task<EntitlementContext> ValidateAsync(SignedLicense license, Guid profileId)
    {
        var key = (await new BillingClient().LoadOptionsAsync()).LicensePublicKey;
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidDataException("ยังไม่ได้กำหนดกุญแจตรวจลายเซ็น License ใน billing.json");
        byte[] payloadBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(license.Payload);
            using var verifier = ECDsa.Create();
            verifier.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (!verifier.VerifyData(payloadBytes, Convert.FromBase64String(license.Signature), HashAlgorithmName.SHA256))
                throw new InvalidDataException("ลายเซ็นของ License ไม่ถูกต้อง");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new InvalidDataException("ลายเซ็นของ License ไม่ถูกต้อง", ex);
        }
        var payload = await BillingClient.ReadJsonAsync<LicensePayload>(new MemoryStream(payloadBytes), CancellationToken.None);
        if (payload.ProfileId != profileId) throw new InvalidOperationException("License นี้เป็นของโปรไฟล์อื่น");
        // Expiry is a reason to keep polling, not a broken licence: after a renewal is paid, the
        // API starts returning the new licence.
        if (payload.ExpiresUtc <= DateTime.UtcNow) throw new InvalidOperationException("License หมดอายุแล้ว กรุณาต่ออายุ Pro");
        return new EntitlementContext
        {
            Plan = payload.Plan,
            ExpiresUtc = payload.ExpiresUtc,
            StatusText = payload.Plan switch { PlanTier.Pro => "T-Sentinel Pro", PlanTier.Trial => "ทดลองใช้ Pro", _ => FreeStatus }
        };
    }

    private static string CachePath(Guid profileId) => Path.Combine(AppPaths.ProductRoot, "licenses", $"{profileId:N}.json");

    private sealed record LicensePayload(Guid ProfileId, PlanTier Plan, DateTime ExpiresUtc);
}
