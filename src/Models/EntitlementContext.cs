namespace TSentinelVault.Models;

/// <summary>
/// The plan in force for a session. It only gates new Pro work: opening and exporting existing
/// files never asks it, so those keep working after a licence expires.
/// </summary>
public sealed class EntitlementContext
{
    public PlanTier Plan { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public string StatusText { get; init; } = string.Empty;

    // The expiry is read on every call, so a session left open past it loses Pro even when the
    // licence server cannot be reached to say so.
    public bool IsPro => Plan != PlanTier.Free && !(ExpiresUtc <= DateTime.UtcNow);
    public bool IsTrial => IsPro && Plan == PlanTier.Trial;

    /// <summary>Every Pro feature comes with both a trial and a paid plan.</summary>
    public bool Has(ProFeature feature) => IsPro;

    public static EntitlementContext Free(string status) => new() { Plan = PlanTier.Free, StatusText = status };
}
