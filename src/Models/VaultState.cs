namespace TSentinelVault.Models;

/// <summary>Everything the encrypted index holds.</summary>
public sealed class VaultState
{
    /// <summary>"up to 250 entries", as the settings window tells the user.</summary>
    private const int MaxAuditEntries = 250;

    public List<VaultItem> Items { get; set; } = [];
    public List<VaultFolder> Folders { get; set; } = [];
    public List<VaultPlaylist> Playlists { get; set; } = [];
    public List<VaultAuditEntry> AuditLog { get; set; } = [];
    public VaultPreferences Preferences { get; set; } = new();
    public List<ShareContact> ShareContacts { get; set; } = [];
    public SharingIdentity? SharingIdentity { get; set; }

    /// <summary>The newest entry goes first; the oldest beyond the cap are dropped.</summary>
    public void AddAudit(string action, string detail)
    {
        AuditLog.Insert(0, new VaultAuditEntry { TimestampUtc = DateTime.UtcNow, Action = action, Detail = detail });
        if (AuditLog.Count > MaxAuditEntries) AuditLog.RemoveRange(MaxAuditEntries, AuditLog.Count - MaxAuditEntries);
    }
}

public sealed class VaultAuditEntry
{
    public DateTime TimestampUtc { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}

public sealed class VaultPreferences
{
    public int AutoLockMinutes { get; set; } = 10;
    public int RetentionReminderDays { get; set; } = 7;
    public bool ConfirmBeforeExport { get; set; } = true;
    public string LanguageCode { get; set; } = "th";
    public VaultViewMode ViewMode { get; set; } = VaultViewMode.Cards;
    public bool IsSidebarCompact { get; set; }
    public bool IsDetailsPanelVisible { get; set; } = true;
}

public enum VaultViewMode { Cards, Details }

public sealed class VaultFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string AccentHex { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public string? CoverImageBase64 { get; set; }

    /// <summary>Indented name with item count, written by the main window's navigation.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string NavigationDisplay { get; set; } = string.Empty;
}

public sealed class VaultPlaylist
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public List<Guid> ItemIds { get; set; } = [];
}

/// <summary>A recipient's public card, as read from a .tscontact file.</summary>
public class ShareContact
{
    public Guid ProfileId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
}

/// <summary>This profile's own sharing key pair; it lives only inside the encrypted index.</summary>
public sealed class SharingIdentity : ShareContact
{
    public string PrivateKey { get; set; } = string.Empty;
}
