/*
 * Holds what is saved for one profile: its vault location and three wrapped copies of the master
 * key, each with its own nonce and tag, for the password, the Recovery Key and the duress
 * password. The JsonIgnore members are worked out from the stored fields and are not written back.
 * ProfileRegistry carries the list of descriptors. ProfileCreationResult pairs a new descriptor
 * with its recovery code, which CreateProfileWindow shows once and then drops, keeping only the
 * descriptor.
 */
using System.Text.Json.Serialization;

namespace TSentinelVault.Models;

/// <summary>
/// What the registry and vault.profile.json hold for one profile: where its vault is and the
/// wrapped copies of its master key. Keys and codes themselves are never stored.
/// </summary>
public sealed class ProfileDescriptor
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string VaultPath { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public int KdfIterations { get; set; }
    public string PasswordVerifier { get; set; } = string.Empty;
    public string WrappedMasterKey { get; set; } = string.Empty;
    public string WrapNonce { get; set; } = string.Empty;
    public string WrapTag { get; set; } = string.Empty;
    public string RecoveryWrappedMasterKey { get; set; } = string.Empty;
    public string RecoveryWrapNonce { get; set; } = string.Empty;
    public string RecoveryWrapTag { get; set; } = string.Empty;
    public Guid? DuressTargetProfileId { get; set; }
    public string DuressSalt { get; set; } = string.Empty;
    public int DuressKdfIterations { get; set; }
    public string DuressPasswordVerifier { get; set; } = string.Empty;
    public string DuressWrappedMasterKey { get; set; } = string.Empty;
    public string DuressWrapNonce { get; set; } = string.Empty;
    public string DuressWrapTag { get; set; } = string.Empty;
    public DateTime LastOpenedUtc { get; set; }
    public bool IsHidden { get; set; }

    /// <summary>
    /// A partial set counts as no Recovery Key: the wrapped key, nonce and tag must all be
    /// non-empty.
    /// </summary>
    [JsonIgnore]
    public bool HasRecoveryKey =>
        !string.IsNullOrEmpty(RecoveryWrappedMasterKey) && !string.IsNullOrEmpty(RecoveryWrapNonce) && !string.IsNullOrEmpty(RecoveryWrapTag);

    /// <summary>
    /// Requires a target profile id plus a non-empty salt, verifier and wrapped key; the duress
    /// nonce and tag are not part of this test.
    /// </summary>
    [JsonIgnore]
    public bool HasDuressProfile =>
        DuressTargetProfileId is not null && !string.IsNullOrEmpty(DuressSalt) && !string.IsNullOrEmpty(DuressPasswordVerifier) && !string.IsNullOrEmpty(DuressWrappedMasterKey);

    /// <summary>The avatar letter shown for the profile.</summary>
    [JsonIgnore]
    public string Initial => string.IsNullOrWhiteSpace(DisplayName) ? "?" : DisplayName.Trim()[..1].ToUpperInvariant();
}

/// <summary>
/// Constructed without data, a registry starts with an empty list rather than null.
/// </summary>
public sealed class ProfileRegistry
{
    public List<ProfileDescriptor> Profiles { get; set; } = [];
}

/// <summary>
/// The recovery code exists only in this result object, not in the descriptor.
/// </summary>
public sealed record ProfileCreationResult(ProfileDescriptor Profile, string RecoveryCode);
