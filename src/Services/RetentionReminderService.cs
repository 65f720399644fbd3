using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>Files kept only while the user confirms them every so many days.</summary>
public static class RetentionReminderService
{
    /// <summary>Files that need confirmation and fall due within <paramref name="days"/>, nearest first.</summary>
    public static List<VaultItem> GetUpcoming(IEnumerable<VaultItem> items, DateTime nowUtc, int days) =>
        items.Where(item => GetDueUtc(item) is { } due && due <= nowUtc.AddDays(days))
            .OrderBy(item => GetDueUtc(item))
            .ToList();

    public static DateTime? GetDueUtc(VaultItem item) => item.ConfirmEveryDays is null ? null : item.KeepAliveUntilUtc;

    /// <summary>
    /// The next period starts from the current due date while it is still ahead, so confirming
    /// early does not cost the days that were left.
    /// </summary>
    public static int Confirm(IEnumerable<VaultItem> items, DateTime nowUtc)
    {
        var count = 0;
        foreach (var item in items)
        {
            if (item.ConfirmEveryDays is not { } days) continue;
            var start = item.KeepAliveUntilUtc is { } due && due > nowUtc ? due : nowUtc;
            item.KeepAliveUntilUtc = start.AddDays(days);
            item.ModifiedUtc = nowUtc;
            count++;
        }
        return count;
    }
}
