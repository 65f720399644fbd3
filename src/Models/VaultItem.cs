using System.Text.Json.Serialization;
using TSentinelVault.Services;

namespace TSentinelVault.Models;

/// <summary>
/// One encrypted file of the vault; its blob is {Id}.tsvlt inside the vault's .tsvault folder.
/// </summary>
public sealed class VaultItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    /// <summary>With the leading dot, as Path.GetExtension gives it.</summary>
    public string Extension { get; set; } = string.Empty;
    public VaultFileKind Kind { get; set; }
    public long Size { get; set; }
    public DateTime ImportedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public Guid? FolderId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string CustomIcon { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public int? ConfirmEveryDays { get; set; }
    public DateTime? KeepAliveUntilUtc { get; set; }
    public ThumbnailPreference ThumbnailPreference { get; set; }
    public string? AutoThumbnailBase64 { get; set; }
    public string? CoverImageBase64 { get; set; }
    public VaultEncryptionScope EncryptionScope { get; set; }

    [JsonIgnore]
    public string KindDisplay => Kind switch
    {
        VaultFileKind.Image => "รูปภาพ",
        VaultFileKind.Video => "วิดีโอ",
        VaultFileKind.Audio => "เพลงและเสียง",
        VaultFileKind.Document => "เอกสาร",
        VaultFileKind.Archive => "ไฟล์บีบอัด",
        _ => "ไฟล์อื่นๆ"
    };

    [JsonIgnore]
    public string SizeDisplay => FileSizeFormatter.Format(Size);

    /// <summary>The user's own symbol, else the symbol of the kind's navigation entry.</summary>
    [JsonIgnore]
    public string Icon => !string.IsNullOrWhiteSpace(CustomIcon) ? CustomIcon : Kind switch
    {
        VaultFileKind.Image => "▧",
        VaultFileKind.Video => "▶",
        VaultFileKind.Audio => "♫",
        VaultFileKind.Document => "▤",
        VaultFileKind.Archive => "▣",
        _ => "◇"
    };

    /// <summary>Automatic falls back to the cover when no thumbnail was made; Icon shows none.</summary>
    [JsonIgnore]
    public string? CardImageBase64 => ThumbnailPreference switch
    {
        ThumbnailPreference.Automatic => AutoThumbnailBase64 ?? CoverImageBase64,
        ThumbnailPreference.Cover => CoverImageBase64,
        _ => null
    };

    [JsonIgnore]
    public string ProtectionDisplay => EncryptionScope == VaultEncryptionScope.ThisWindowsAccount
        ? "AES-256-GCM • ผูกกับ Profile ID"
        : "AES-256-GCM";

    [JsonIgnore]
    public string RetentionDisplay =>
        ExpiresAtUtc is { } expires ? $"ลบอัตโนมัติ {expires.ToLocalTime():d MMM yyyy HH:mm}"
        : ConfirmEveryDays is { } days ? $"ยืนยันทุก {days:N0} วัน"
        : "เก็บถาวร";

    /// <summary>Folder path shown by the item picker, rewritten on each refresh.</summary>
    [JsonIgnore]
    public string FolderDisplay { get; set; } = string.Empty;
}

public enum VaultFileKind { Image, Video, Audio, Document, Archive, Other }

/// <summary>The order of the item editor's combo box: automatic, cover, icon.</summary>
public enum ThumbnailPreference { Automatic, Cover, Icon }

public enum VaultEncryptionScope { ThisMachine, ThisWindowsAccount }
