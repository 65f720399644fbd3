using System.Diagnostics;
using System.IO;

namespace TSentinelVault.Services;

/// <summary>
/// Decrypted copies for previews and external programs. Each run of the program writes under a
/// folder named after its process id, so a later run can tell which folders were left behind.
/// </summary>
public static class TempFileService
{
    private static string Root => Path.Combine(Path.GetTempPath(), "T-Sentinel Vault");
    private static string SessionDirectory => Path.Combine(Root, Environment.ProcessId.ToString());

    /// <summary>
    /// Each file gets its own folder so the original name, and with it the extension an external
    /// program looks at, can be kept without clashing.
    /// </summary>
    public static string CreatePath(string fileName)
    {
        var directory = Path.Combine(SessionDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, Path.GetFileName(fileName));
    }

    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
            var directory = Path.GetDirectoryName(path);
            if (directory is not null && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
        catch
        {
            // A file still open in another program is removed with the session folder on exit or
            // at the next start.
        }
    }

    /// <summary>Removes the folders of earlier runs whose process is no longer running.</summary>
    public static void CleanupStaleDirectories()
    {
        if (!Directory.Exists(Root)) return;
        foreach (var directory in Directory.EnumerateDirectories(Root))
        {
            if (int.TryParse(Path.GetFileName(directory), out var processId) && IsRunning(processId)) continue;
            TryDeleteDirectory(directory);
        }
    }

    public static void CleanupCurrentSession() => TryDeleteDirectory(SessionDirectory);

    private static bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        // A process this user cannot open (access denied) is not one of this user's runs.
        catch (Exception ex) when (ex is ArgumentException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static void TryDeleteDirectory(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); } catch { }
    }
}
