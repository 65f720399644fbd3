using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>
/// Checks the update feed named in update.json beside the program, downloads the installer and
/// checks its size and SHA-256 against the feed before it may start.
/// </summary>
public sealed class ApplicationUpdateService : IDisposable
{
    private readonly HttpClient _http = new();

    private static Version CurrentVersion => typeof(ApplicationUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    public static string CurrentVersionText => CurrentVersion.ToString(3);

    /// <summary>The release when it is newer than this program, otherwise null.</summary>
    public async Task<ApplicationUpdateInfo?> CheckAsync()
    {
        UpdateSettings settings;
        await using (var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "update.json")))
            settings = await BillingClient.ReadJsonAsync<UpdateSettings>(file, CancellationToken.None);
        if (string.IsNullOrWhiteSpace(settings.FeedUrl))
            throw new InvalidOperationException("ยังไม่ได้กำหนดที่อยู่สำหรับตรวจอัปเดตใน update.json");
        using var response = await _http.GetAsync(settings.FeedUrl);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        var release = await BillingClient.ReadJsonAsync<ApplicationRelease>(stream, CancellationToken.None);
        // The feed writes three parts ("1.2.0") and the assembly four; missing parts count as 0,
        // so "1.0.0" equals 1.0.0.0 rather than sorting below it.
        var released = new Version(release.Version.Major, release.Version.Minor, Math.Max(release.Version.Build, 0), Math.Max(release.Version.Revision, 0));
        return released > CurrentVersion ? new ApplicationUpdateInfo(CurrentVersion, release) : null;
    }

    /// <summary>
    /// Downloads the installer under ProductRoot rather than the session's temp folder, which is
    /// cleaned when the program exits to let the installer run.
    /// </summary>
    public async Task<string> DownloadAsync(ApplicationUpdateInfo update, IProgress<UpdateDownloadProgress> progress, CancellationToken cancellationToken)
    {
        var release = update.Release;
        var folder = Path.Combine(AppPaths.ProductRoot, "Updates");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(release.DownloadUrl.LocalPath));
        using var response = await _http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            progress.Report(new UpdateDownloadProgress(received, release.SizeBytes));
        }
        return path;
    }

    public async Task<bool> VerifyFileAsync(string path, ApplicationRelease release, CancellationToken cancellationToken)
    {
        if (new FileInfo(path).Length != release.SizeBytes) return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return string.Equals(Convert.ToHexString(hash), release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static void LaunchInstaller(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    public void Dispose() => _http.Dispose();

    private sealed record UpdateSettings(string FeedUrl);
}
