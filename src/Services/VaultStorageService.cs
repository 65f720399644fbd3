using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>
/// The encrypted files of one vault: {VaultPath}/.tsvault/index.tsidx holds the state, and each item
/// is one {Id}.tsvlt blob beside it. Every path comes from the profile's VaultPath, so a vault that
/// was moved or imported from another folder opens where it now is.
/// </summary>
public sealed class VaultStorageService
{
    public const string DataFolderName = ".tsvault";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly ProfileDescriptor _profile;
    private readonly byte[] _masterKey;
    // The main window starts saves without awaiting them, so saves must not overlap on the index.
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public VaultStorageService(ProfileDescriptor profile, byte[] masterKey)
    {
        _profile = profile;
        _masterKey = masterKey;
    }

    private string DataDirectory => Path.Combine(_profile.VaultPath, DataFolderName);
    private string IndexPath => Path.Combine(DataDirectory, "index.tsidx");
    private string BlobPath(VaultItem item) => Path.Combine(DataDirectory, $"{item.Id:N}.tsvlt");

    public Task InitializeAsync(VaultState state)
    {
        Directory.CreateDirectory(DataDirectory);
        return SaveStateAsync(state);
    }

    public async Task<VaultState> LoadStateAsync()
    {
        var encrypted = await File.ReadAllBytesAsync(IndexPath);
        var json = CryptoService.DecryptIndex(encrypted, _masterKey, _profile.Id);
        try
        {
            return JsonSerializer.Deserialize<VaultState>(json, JsonOptions) ?? throw new InvalidDataException("ดัชนีคลังว่างเปล่า");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public async Task SaveStateAsync(VaultState state)
    {
        await _saveLock.WaitAsync();
        byte[]? json = null;
        // Written to a unique temp file and moved over the index, so a crash leaves the old or the
        // new index whole, never a partial one.
        var tempPath = $"{IndexPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            json = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
            var encrypted = CryptoService.EncryptIndex(json, _masterKey, _profile.Id);
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(encrypted);
                await stream.FlushAsync();
            }
            File.Move(tempPath, IndexPath, overwrite: true);
        }
        finally
        {
            if (json is not null) CryptographicOperations.ZeroMemory(json);
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            _saveLock.Release();
        }
    }

    /// <summary>Encrypts the file into the vault and returns its new item; the caller adds it to the state.</summary>
    public async Task<VaultItem> ImportFileAsync(string path, Guid? folderId, VaultEncryptionScope scope, IProgress<double>? progress = null)
    {
        var info = new FileInfo(path);
        var now = DateTime.UtcNow;
        var item = new VaultItem
        {
            Name = info.Name,
            Extension = info.Extension,
            Kind = FileTypeService.GetKind(info.Extension),
            Size = info.Length,
            ImportedUtc = now,
            ModifiedUtc = now,
            FolderId = folderId,
            EncryptionScope = scope
        };
        Directory.CreateDirectory(DataDirectory);
        try
        {
            await CryptoService.EncryptFileAsync(path, BlobPath(item), _masterKey, item.Id, progress);
        }
        catch
        {
            // A half-written blob belongs to no item, so it is removed.
            try { File.Delete(BlobPath(item)); } catch { }
            throw;
        }
        return item;
    }

    public Task ExportFileAsync(VaultItem item, string destinationPath, IProgress<double>? progress = null) =>
        CryptoService.DecryptFileAsync(BlobPath(item), destinationPath, _masterKey, item.Id, progress);

    public async Task<string> DecryptToTemporaryFileAsync(VaultItem item)
    {
        var path = TempFileService.CreatePath(item.Name);
        try
        {
            await ExportFileAsync(item, path);
            return path;
        }
        catch
        {
            TempFileService.TryDelete(path);
            throw;
        }
    }

    /// <summary>Removes the blob, the item and its playlist entries, records why and saves.</summary>
    public async Task DeleteItemAsync(VaultState state, VaultItem item, string reason)
    {
        RemoveItem(state, item);
        state.AddAudit("ลบไฟล์", $"{item.Name} ({reason})");
        await SaveStateAsync(state);
    }

    /// <summary>
    /// Deletes every item past its expiry date, or past its keep-alive date when it needs
    /// confirmation. An item whose blob cannot be deleted now stays listed and counts as overdue.
    /// </summary>
    public async Task<VaultPurgeResult> PurgeExpiredAsync(VaultState state, DateTime nowUtc)
    {
        var due = state.Items.Where(item => item.ExpiresAtUtc <= nowUtc || (item.ConfirmEveryDays is not null && item.KeepAliveUntilUtc <= nowUtc)).ToList();
        var deleted = 0;
        foreach (var item in due)
        {
            try
            {
                RemoveItem(state, item);
                state.AddAudit("ลบตามนโยบายการเก็บรักษา", item.Name);
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        if (deleted > 0) await SaveStateAsync(state);
        return new VaultPurgeResult(deleted, due.Count - deleted);
    }

    /// <summary>The blob goes first, so a blob that cannot be deleted keeps its item listed.</summary>
    private void RemoveItem(VaultState state, VaultItem item)
    {
        var blob = BlobPath(item);
        if (File.Exists(blob)) File.Delete(blob);
        state.Items.Remove(item);
        foreach (var playlist in state.Playlists) playlist.ItemIds.RemoveAll(id => id == item.Id);
    }
}

public sealed record VaultPurgeResult(int Deleted, int Overdue);
