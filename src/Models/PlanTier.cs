namespace TSentinelVault.Models;

/// <summary>
/// The plan a licence grants. A trial is kept apart from Pro, because PurchaseWindow keeps waiting
/// for a confirmed purchase while the licence is only a trial.
/// </summary>
public enum PlanTier
{
    Free,
    Trial,
    Pro
}
