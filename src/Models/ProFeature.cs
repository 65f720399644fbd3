namespace TSentinelVault.Models;

/// <summary>
/// The features the Free plan locks.
/// </summary>
public enum ProFeature
{
    MultipleProfiles,
    ProfileBoundEncryption,
    VisualThumbnails,
    RecipientOnlySharing,
    MobileTransfer,
    NativeCloudConnectors,
    DuressProfile
}
