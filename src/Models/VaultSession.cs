using System.Security.Cryptography;
using TSentinelVault.Services;

namespace TSentinelVault.Models;

/// <summary>
/// An unlocked vault. It owns the master key, which is wiped when the session is disposed.
/// </summary>
public sealed class VaultSession : IDisposable
{
    public required ProfileDescriptor Profile { get; init; }
    /// <summary>The profile whose plan applies; under a decoy password it is the real profile.</summary>
    public Guid LicensingProfileId { get; init; }
    public required byte[] MasterKey { get; init; }
    public required VaultStorageService Storage { get; init; }
    public required VaultState State { get; init; }
    public EntitlementContext Entitlement { get; set; } = EntitlementContext.Free(string.Empty);
    public bool IsRelocating { get; set; }

    public void Dispose() => CryptographicOperations.ZeroMemory(MasterKey);
}
