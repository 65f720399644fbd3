/*
 * Moves an encrypted vault folder to a new parent directory by copying it, checking the copy, and
 * switching over, instead of renaming the original in place. RelocateAsync first saves the
 * session's state and profile, then records a snapshot of the source tree. It copies every file
 * into a hidden temporary folder beside the destination while hashing the source bytes, then
 * re-hashes each copy and compares. It re-scans the source and loads the copy with the session's
 * master key before renaming the temporary folder to its final name and pointing the profile at
 * it. The session's IsRelocating flag blocks overlapping moves of the same session, and the
 * finally block removes any temporary folder that is left behind.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

public sealed class VaultRelocationService
{
    private const int BufferSize = 1024 * 1024;
    /// <summary>
    /// Persists a changed profile; callers can supply their own, otherwise a new ProfileService is
    /// used for each call.
    /// </summary>
    private readonly Func<ProfileDescriptor, Task> _updateProfile;

    public VaultRelocationService(Func<ProfileDescriptor, Task>? updateProfile = null)
    {
        _updateProfile = updateProfile ?? (profile => new ProfileService().UpdateProfileAsync(profile));
    }

    public async Task<VaultRelocationResult> RelocateAsync(
        VaultSession session,
        string destinationRoot,
        IProgress<VaultRelocationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (session.IsRelocating)
        {
            throw new InvalidOperationException("กำลังย้ายคลังนี้อยู่");
        }

        if (string.IsNullOrWhiteSpace(destinationRoot))
        {
            throw new ArgumentException("กรุณาเลือกตำแหน่งปลายทาง");
        }

        // Both paths are made absolute with trailing separators trimmed, so the equality and
        // containment checks below compare like with like.
        var sourcePath = NormalizeDirectory(session.Profile.VaultPath);
        destinationRoot = NormalizeDirectory(destinationRoot);
        if (!Directory.Exists(sourcePath))
        {
            throw new DirectoryNotFoundException("ไม่พบตำแหน่งคลังปัจจุบัน");
        }

        // The vault keeps its folder name under the new root, e.g. a source of D:\Data\MyVault
        // with root E:\Backup gives E:\Backup\MyVault.
        var vaultFolderName = Path.GetFileName(sourcePath);
        var destinationPath = NormalizeDirectory(Path.Combine(destinationRoot, vaultFolderName));
        if (string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("ตำแหน่งปลายทางเป็นตำแหน่งเดียวกับคลังปัจจุบัน");
        }

        // A destination inside the source would be enumerated and copied into itself, so it is
        // refused before anything is written.
        if (IsSameOrChildPath(destinationPath, sourcePath))
        {
            throw new InvalidOperationException("ไม่สามารถย้ายคลังเข้าไปภายในโฟลเดอร์ของคลังเดิมได้");
        }

        if (Directory.Exists(destinationPath) || File.Exists(destinationPath))
        {
            throw new IOException($"มีโฟลเดอร์ชื่อ {vaultFolderName} ที่ปลายทางแล้ว กรุณาเลือกตำแหน่งอื่นหรือเปลี่ยนชื่อโฟลเดอร์เดิม");
        }

        Directory.CreateDirectory(destinationRoot);
        // The temporary folder sits in destinationRoot, so the final Directory.Move is a rename
        // within one parent. The ".moving-" marker and a 32-hex-digit GUID keep the name unique
        // and let the cleanup recognise it.
        var temporaryPath = NormalizeDirectory(Path.Combine(destinationRoot,
            $".{vaultFolderName}.moving-{Guid.NewGuid():N}"));
        // Set before the try so that the finally always clears it, whether the move succeeds or
        // throws.
        session.IsRelocating = true;
        try
        {
            progress?.Report(new VaultRelocationProgress("กำลังบันทึกสถานะล่าสุด", 0, 0, 0, 0, 0));
            // State and profile are written first so the snapshot and copy include the latest
            // on-disk data.
            await session.Storage.SaveStateAsync(session.State);
            await _updateProfile(session.Profile);

            var snapshot = BuildSnapshot(sourcePath);
            Directory.CreateDirectory(temporaryPath);
            var expectedHashes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            var copiedBytes = 0L;
            var completedFiles = 0;
            // A parent's relative path is always shorter than any of its children's, so ordering
            // by length creates parents before children.
            foreach (var directory in snapshot.Directories.OrderBy(entry => entry.RelativePath.Length))
            {
                cancellationToken.ThrowIfCancellationRequested();
                Directory.CreateDirectory(ResolveChildPath(temporaryPath, directory.RelativePath));
            }

            foreach (var file in snapshot.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destinationFile = ResolveChildPath(temporaryPath, file.RelativePath);
                var parent = Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // The hash is taken over the bytes read from the source during the copy, so the
                // later re-hash of the copy detects anything that changed on the way to disk.
                expectedHashes[file.RelativePath] = await CopyAndHashAsync(
                    file.SourcePath,
                    destinationFile,
                    bytes =>
                    {
                        copiedBytes += bytes;
                        // completedFiles still counts only the files finished before this one, so
                        // mid-file reports never over-count.
                        progress?.Report(CreateProgress("กำลังคัดลอก", completedFiles, snapshot.Files.Count,
                            copiedBytes, snapshot.TotalBytes, 0));
                    },
                    cancellationToken);
                // Preserves the source timestamp on the copy; directory timestamps are restored
                // later, because creating files inside a directory changes its own time.
                File.SetLastWriteTimeUtc(destinationFile, file.LastWriteUtc);
                completedFiles++;
                progress?.Report(CreateProgress("กำลังคัดลอก", completedFiles, snapshot.Files.Count,
                    copiedBytes, snapshot.TotalBytes, 0));
            }

            var verifiedBytes = 0L;
            completedFiles = 0;
            foreach (var file in snapshot.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var copiedHash = await HashFileAsync(
                    ResolveChildPath(temporaryPath, file.RelativePath),
                    bytes =>
                    {
                        verifiedBytes += bytes;
                        // copiedBytes is complete by now, so percentages in this phase run from
                        // about half upward as verifiedBytes grows.
                        progress?.Report(CreateProgress("กำลังตรวจสอบความถูกต้อง", completedFiles,
                            snapshot.Files.Count, copiedBytes, snapshot.TotalBytes, verifiedBytes));
                    },
                    cancellationToken);
                try
                {
                    if (!CryptographicOperations.FixedTimeEquals(expectedHashes[file.RelativePath], copiedHash))
                    {
                        throw new InvalidDataException($"ไฟล์ที่คัดลอกไม่ตรงกับต้นฉบับ: {file.RelativePath}");
                    }
                }
                finally
                {
                    // Both digests are wiped whether they match or not; each expected hash is read
                    // only once, so clearing it here loses nothing.
                    CryptographicOperations.ZeroMemory(copiedHash);
                    CryptographicOperations.ZeroMemory(expectedHashes[file.RelativePath]);
                }
                completedFiles++;
            }

            // Re-scans the source to catch files added, removed, resized or rewritten while the
            // copy ran.
            EnsureSourceUnchanged(snapshot);

            var temporaryStorage = new VaultStorageService(
                new ProfileDescriptor
                {
                    Id = session.Profile.Id,
                    DisplayName = session.Profile.DisplayName,
                    VaultPath = temporaryPath
                },
                session.MasterKey);
            // Opening the copied vault with the session's master key makes a copy that cannot be
            // loaded throw here, before the switch.
            await temporaryStorage.LoadStateAsync();

            // Attributes are applied only after copying, hashing and the trial load, so attributes
            // such as ReadOnly are not in place while those steps run.
            foreach (var file in snapshot.Files)
            {
                File.SetAttributes(ResolveChildPath(temporaryPath, file.RelativePath), file.Attributes);
            }

            // Deepest directories first, so each parent is stamped after all its children are
            // finished.
            foreach (var directory in snapshot.Directories.OrderByDescending(entry => entry.RelativePath.Length))
            {
                var path = ResolveChildPath(temporaryPath, directory.RelativePath);
                Directory.SetLastWriteTimeUtc(path, directory.LastWriteUtc);
                File.SetAttributes(path, directory.Attributes);
            }

            progress?.Report(new VaultRelocationProgress("กำลังสลับไปยังตำแหน่งใหม่",
                snapshot.Files.Count, snapshot.Files.Count, snapshot.TotalBytes,
                snapshot.TotalBytes, 99));
            // Up to this point the source is untouched and a failure leaves only the temporary
            // folder, which the finally removes.
            Directory.Move(temporaryPath, destinationPath);

            session.Profile.VaultPath = destinationPath;
            // If the new path cannot be saved, the in-memory path and folder are rolled back.
            // Errors during rollback are swallowed so that the original exception is the one
            // rethrown.
            try
            {
                await _updateProfile(session.Profile);
            }
            catch
            {
                session.Profile.VaultPath = sourcePath;
                try
                {
                    // The copy goes back under its temporary name, so the cleanup below removes
                    // it and a retry finds the destination free.
                    Directory.Move(destinationPath, temporaryPath);
                    await _updateProfile(session.Profile);
                }
                catch
                {
                }

                throw;
            }

            session.State.AddAudit("ย้ายตำแหน่งคลัง", $"เปลี่ยนตำแหน่งคลังจาก {sourcePath} เป็น {destinationPath}");
            // The move has already succeeded, so a failure to save the audit entry does not undo
            // or fail it.
            try
            {
                await session.Storage.SaveStateAsync(session.State);
            }
            catch
            {
            }

            progress?.Report(new VaultRelocationProgress(
                "ย้ายคลังสำเร็จ",
                snapshot.Files.Count,
                snapshot.Files.Count,
                snapshot.TotalBytes,
                snapshot.TotalBytes,
                100));
            return new VaultRelocationResult(sourcePath, destinationPath, snapshot.Files.Count, snapshot.TotalBytes);
        }
        finally
        {
            session.IsRelocating = false;
            // After a successful move the temporary path no longer exists, so this only deletes
            // something when an earlier step failed.
            TryDeleteTemporaryDirectory(temporaryPath, destinationRoot);
        }
    }

    /// <summary>
    /// Walks the vault tree depth-first with an explicit stack and records each directory and file
    /// with its size, UTC write time and attributes. Any reparse point throws rather than being
    /// followed or copied as a link.
    /// </summary>
    private static VaultSnapshot BuildSnapshot(string sourcePath)
    {
        if ((File.GetAttributes(sourcePath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("ไม่รองรับการย้ายคลังที่โฟลเดอร์หลักเป็น junction หรือ symbolic link");
        }

        // Both marker files must be present, which rejects folders that do not have the vault
        // layout.
        if (!File.Exists(Path.Combine(sourcePath, "vault.profile.json"))
            || !File.Exists(Path.Combine(sourcePath, ".tsvault", "index.tsidx")))
        {
            throw new InvalidDataException("โครงสร้างคลังไม่ครบ ไม่พบข้อมูลโปรไฟล์หรือดัชนีเข้ารหัส");
        }

        var directories = new List<VaultDirectoryEntry>();
        var files = new List<VaultFileEntry>();
        var pending = new Stack<string>();
        pending.Push(sourcePath);
        var totalBytes = 0L;

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var childDirectory in Directory.EnumerateDirectories(current))
            {
                var info = new DirectoryInfo(childDirectory);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException($"ไม่รองรับ junction หรือ symbolic link ภายในคลัง: {info.Name}");
                }

                var relativePath = ValidateRelativePath(Path.GetRelativePath(sourcePath, childDirectory));
                directories.Add(new VaultDirectoryEntry(relativePath, info.LastWriteTimeUtc, info.Attributes));
                pending.Push(childDirectory);
            }

            foreach (var childFile in Directory.EnumerateFiles(current))
            {
                var info = new FileInfo(childFile);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException($"ไม่รองรับ symbolic link ภายในคลัง: {info.Name}");
                }

                var relativePath = ValidateRelativePath(Path.GetRelativePath(sourcePath, childFile));
                files.Add(new VaultFileEntry(childFile, relativePath, info.Length, info.LastWriteTimeUtc, info.Attributes));
                // checked makes a total above long.MaxValue throw OverflowException instead of
                // wrapping.
                totalBytes = checked(totalBytes + info.Length);
            }
        }

        // Sorting makes two scans of the same tree list files in the same order, which
        // EnsureSourceUnchanged relies on when it compares index by index.
        files.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.RelativePath, right.RelativePath));
        return new VaultSnapshot(sourcePath, directories, files, totalBytes);
    }

    /// <summary>
    /// Compares only file count, total size, and each file's path, length and write time; file
    /// contents are not read again, and directories are not compared. Any difference throws
    /// IOException.
    /// </summary>
    private static void EnsureSourceUnchanged(VaultSnapshot snapshot)
    {
        var current = BuildSnapshot(snapshot.SourcePath);
        if (current.Files.Count != snapshot.Files.Count || current.TotalBytes != snapshot.TotalBytes)
        {
            throw new IOException("มีโปรแกรมอื่นแก้ไขคลังระหว่างการย้าย กรุณาปิดการใช้งานคลังจากเครื่องอื่นแล้วลองใหม่");
        }

        for (var index = 0; index < snapshot.Files.Count; index++)
        {
            var expected = snapshot.Files[index];
            var actual = current.Files[index];
            if (!string.Equals(expected.RelativePath, actual.RelativePath, StringComparison.OrdinalIgnoreCase)
                || expected.Length != actual.Length
                || expected.LastWriteUtc != actual.LastWriteUtc)
            {
                throw new IOException("มีโปรแกรมอื่นแก้ไขคลังระหว่างการย้าย กรุณาปิดการใช้งานคลังจากเครื่องอื่นแล้วลองใหม่");
            }
        }
    }

    /// <summary>
    /// Streams the source into a new file in 1 MiB chunks, feeding the same chunk to SHA-256 and
    /// then to the output. CreateNew makes it throw if the destination file already exists, and
    /// WriteThrough asks the OS to write through its cache. The buffer is zeroed even on failure.
    /// </summary>
    private static async Task<byte[]> CopyAndHashAsync(
        string sourcePath,
        string destinationPath,
        Action<int> reportBytes,
        CancellationToken cancellationToken)
    {
        await using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        try
        {
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
                // A read of zero bytes marks end of file; an empty source produces an empty copy
                // and the SHA-256 of no data.
                if (read == 0)
                {
                    break;
                }

                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                reportBytes(read);
            }

            await output.FlushAsync(cancellationToken);
            return hash.GetHashAndReset();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Same read loop as the copy without the writer, so a copy's digest can be compared with the
    /// one taken during copying.
    /// </summary>
    private static async Task<byte[]> HashFileAsync(
        string path,
        Action<int> reportBytes,
        CancellationToken cancellationToken)
    {
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        try
        {
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
                if (read == 0)
                {
                    break;
                }

                hash.AppendData(buffer, 0, read);
                reportBytes(read);
            }

            return hash.GetHashAndReset();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    private static VaultRelocationProgress CreateProgress(
        string stage,
        int completedFiles,
        int totalFiles,
        long copiedBytes,
        long totalBytes,
        long verifiedBytes)
    {
        // Copying and verifying each pass over every byte once, so the total work is twice the
        // byte count. Example: 500 bytes total, 500 copied and 250 verified gives 750 / 1000 =
        // 75%. With zero bytes the divisor is 1, so the percentage is 0 instead of dividing by
        // zero.
        var totalWork = totalBytes <= 0 ? 1d : totalBytes * 2d;
        // Capped at 98 so that 99 is reached only at the switch and 100 only on success.
        var percent = Math.Clamp(((copiedBytes + verifiedBytes) / totalWork) * 100d, 0, 98);
        return new VaultRelocationProgress(stage, completedFiles, totalFiles, copiedBytes, totalBytes, percent);
    }

    /// <summary>
    /// Validation alone does not catch inner "..", e.g. a\..\..\x passes ValidateRelativePath.
    /// Resolving it with GetFullPath lands outside root, so the containment check throws.
    /// </summary>
    private static string ResolveChildPath(string root, string relativePath)
    {
        relativePath = ValidateRelativePath(relativePath);
        var combined = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!IsSameOrChildPath(combined, root))
        {
            throw new InvalidDataException("พบเส้นทางที่ออกนอกโฟลเดอร์คลัง");
        }

        return combined;
    }

    /// <summary>
    /// Rejects blank, rooted, and leading ".." paths. Callers expect paths that came from
    /// Path.GetRelativePath under the vault root.
    /// </summary>
    private static string ValidateRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)
            || Path.IsPathRooted(relativePath)
            || relativePath.Equals("..", StringComparison.Ordinal)
            || relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("พบเส้นทางภายในคลังที่ไม่ถูกต้อง");
        }

        return relativePath;
    }

    /// <summary>
    /// e.g. C:\Vault\ and C:\Vault both become C:\Vault.
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>
    /// Appending the separator stops a sibling such as C:\Vault2 from counting as inside C:\Vault;
    /// comparison ignores case.
    /// </summary>
    private static bool IsSameOrChildPath(string path, string root)
    {
        var fullPath = NormalizeDirectory(path);
        var fullRoot = NormalizeDirectory(root);
        return string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase)
               || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes only a folder that exists, lies under destinationRoot, and carries the ".moving-"
    /// marker. Any error is swallowed so the cleanup in RelocateAsync's finally cannot replace that
    /// method's result or exception.
    /// </summary>
    private static void TryDeleteTemporaryDirectory(string temporaryPath, string destinationRoot)
    {
        try
        {
            if (!Directory.Exists(temporaryPath)
                || !IsSameOrChildPath(temporaryPath, destinationRoot)
                || !Path.GetFileName(temporaryPath).Contains(".moving-", StringComparison.Ordinal))
            {
                return;
            }

            // ReadOnly and Hidden are cleared on the folder and everything in it so that the
            // recursive delete is not blocked by attributes copied from the source.
            File.SetAttributes(temporaryPath, FileAttributes.Directory);
            foreach (var item in Directory.EnumerateFileSystemEntries(temporaryPath, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(item, File.GetAttributes(item) & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden);
            }

            Directory.Delete(temporaryPath, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// One scan of the source: the copy plan, and, when built again, the baseline for detecting
    /// changes.
    /// </summary>
    private sealed record VaultSnapshot(
        string SourcePath,
        List<VaultDirectoryEntry> Directories,
        List<VaultFileEntry> Files,
        long TotalBytes);

    private sealed record VaultDirectoryEntry(
        string RelativePath,
        DateTime LastWriteUtc,
        FileAttributes Attributes);

    private sealed record VaultFileEntry(
        string SourcePath,
        string RelativePath,
        long Length,
        DateTime LastWriteUtc,
        FileAttributes Attributes);
}
