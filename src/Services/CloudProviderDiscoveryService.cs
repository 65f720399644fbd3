using System.IO;
using System.Text.Json;

namespace TSentinelVault.Services;

public sealed record CloudLocation(string RootPath);

/// <summary>
/// Finds the sync folders of OneDrive, Dropbox and Google Drive for desktop that exist for this
/// user. The vault syncs through the providers' own desktop clients, so only a folder on disk is
/// of use.
/// </summary>
public static class CloudProviderDiscoveryService
{
    public static IReadOnlyList<CloudLocation> Discover(string? currentVaultPath)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The OneDrive client publishes its personal and work folders in these variables.
        var candidates = new List<string?>
        {
            Environment.GetEnvironmentVariable("OneDrive"),
            Environment.GetEnvironmentVariable("OneDriveConsumer"),
            Environment.GetEnvironmentVariable("OneDriveCommercial")
        };
        // Default folders sit in the home folder; work accounts add the organisation, as in
        // "OneDrive - Contoso" or "Dropbox (Contoso)". Google Drive's mirror mode uses "My Drive".
        if (Directory.Exists(home))
            candidates.AddRange(Directory.EnumerateDirectories(home).Where(path => Path.GetFileName(path) is var name
                && (name is "OneDrive" or "Dropbox" or "Google Drive" or "My Drive" || name.StartsWith("OneDrive - ") || name.StartsWith("Dropbox ("))));
        // Dropbox records a moved folder only in its info.json.
        foreach (var folder in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
            candidates.AddRange(ReadDropboxPaths(Path.Combine(Environment.GetFolderPath(folder), "Dropbox", "info.json")));
        // Google Drive's default streaming mode shows up as a drive labelled "Google Drive".
        candidates.AddRange(DriveInfo.GetDrives().Where(IsGoogleDrive).Select(drive => Path.Combine(drive.RootDirectory.FullName, "My Drive")));

        var vault = string.IsNullOrWhiteSpace(currentVaultPath) ? null : Path.GetFullPath(currentVaultPath);
        return candidates.Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            .Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path!)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            // The folder holding the current vault comes first, so the window opens with it selected.
            .OrderByDescending(path => vault is not null && vault.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .Select(path => new CloudLocation(path))
            .ToList();
    }

    // A drive that refuses to give its label (no access, ejected meanwhile) is simply not offered.
    private static bool IsGoogleDrive(DriveInfo drive)
    {
        try { return drive.IsReady && drive.VolumeLabel == "Google Drive"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static IEnumerable<string?> ReadDropboxPaths(string infoPath)
    {
        if (!File.Exists(infoPath)) return [];
        // The file looks like {"personal": {"path": ...}, "business": {"path": ...}}. A damaged
        // file from the other program only means no Dropbox folder is offered.
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(infoPath));
            return document.RootElement.EnumerateObject()
                .Select(account => account.Value.ValueKind == JsonValueKind.Object && account.Value.TryGetProperty("path", out var path) ? path.GetString() : null)
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException) { return []; }
    }
}
