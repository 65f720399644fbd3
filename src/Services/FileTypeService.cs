using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>The kind of a file from its extension, with the extensions VaultSearchService's aliases name.</summary>
public static class FileTypeService
{
    /// <summary>
    /// Keys include the dot and ignore case, so ".JPG" matches. An extension without the dot, or an
    /// empty one, gives Other.
    /// </summary>
    private static readonly Dictionary<string, VaultFileKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = VaultFileKind.Image, [".jpeg"] = VaultFileKind.Image, [".png"] = VaultFileKind.Image,
        [".gif"] = VaultFileKind.Image, [".webp"] = VaultFileKind.Image, [".heic"] = VaultFileKind.Image,
        [".bmp"] = VaultFileKind.Image, [".tif"] = VaultFileKind.Image, [".tiff"] = VaultFileKind.Image,
        [".mp4"] = VaultFileKind.Video, [".mov"] = VaultFileKind.Video, [".mkv"] = VaultFileKind.Video,
        [".avi"] = VaultFileKind.Video, [".webm"] = VaultFileKind.Video, [".wmv"] = VaultFileKind.Video,
        [".mp3"] = VaultFileKind.Audio, [".wav"] = VaultFileKind.Audio, [".flac"] = VaultFileKind.Audio,
        [".m4a"] = VaultFileKind.Audio, [".aac"] = VaultFileKind.Audio, [".ogg"] = VaultFileKind.Audio,
        [".pdf"] = VaultFileKind.Document, [".doc"] = VaultFileKind.Document, [".docx"] = VaultFileKind.Document,
        [".xls"] = VaultFileKind.Document, [".xlsx"] = VaultFileKind.Document, [".ppt"] = VaultFileKind.Document,
        [".pptx"] = VaultFileKind.Document, [".txt"] = VaultFileKind.Document, [".md"] = VaultFileKind.Document,
        [".csv"] = VaultFileKind.Document, [".rtf"] = VaultFileKind.Document,
        [".zip"] = VaultFileKind.Archive, [".rar"] = VaultFileKind.Archive, [".7z"] = VaultFileKind.Archive,
        [".tar"] = VaultFileKind.Archive, [".gz"] = VaultFileKind.Archive
    };

    // Plain text the preview window can show as it is.
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".csv", ".log", ".json", ".xml", ".ini"
    };

    public static VaultFileKind GetKind(string extension) =>
        Kinds.TryGetValue(extension, out var kind) ? kind : VaultFileKind.Other;

    /// <summary>
    /// Same dot-included, case-insensitive matching as GetKind.
    /// </summary>
    public static bool IsTextPreviewSupported(string extension) => TextExtensions.Contains(extension);
}
