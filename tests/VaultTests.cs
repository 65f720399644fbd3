/*
 * Tests vault storage on an unlocked profile: byte-identical round trips, tamper detection,
 * deletion, expiry purging, keep-alive confirmation, audit-log trimming and moving a vault folder.
 * ImportAsync wraps Storage.ImportFileAsync and also adds the item to session state, so later
 * state operations see it. Tests that reopen a profile save state first.
 */
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault.Tests;

public class VaultTests
{
    private static async Task<VaultItem> ImportAsync(VaultSession session, string path, Guid? folderId = null)
    {
        var item = await session.Storage.ImportFileAsync(path, folderId, VaultEncryptionScope.ThisMachine);
        session.State.Items.Add(item);
        return item;
    }

    [Fact]
    public async Task ImportedFilesExportByteIdenticalAfterReopening()
    {
        var (profiles, created, session) = await TestData.CreateUnlockedAsync();
        // Two full default chunks plus 10 bytes, paired with an empty file, so both a multi-chunk
        // and a zero-length import are checked.
        var photo = TestData.WriteFile("photo.jpg", 2 * CryptoService.DefaultChunkSize + 10);
        var note = TestData.WriteFile("note.txt", 0);
        await ImportAsync(session, photo);
        await ImportAsync(session, note);
        // Saved so that the second unlock below reads these two items back.
        await session.Storage.SaveStateAsync(session.State);

        using var reopened = await profiles.UnlockAsync(created.Profile, TestData.Password);
        // Kinds follow the extensions: the .jpg file is an image and the .txt file is a document.
        Assert.Equal([VaultFileKind.Image, VaultFileKind.Document], reopened.State.Items.Select(i => i.Kind));
        // Zip pairs items with sources by position, so this relies on the items keeping import
        // order.
        foreach (var (item, source) in reopened.State.Items.Zip([photo, note]))
        {
            var exported = Path.Combine(TestData.NewFolder(), item.Name);
            await reopened.Storage.ExportFileAsync(item, exported);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(exported));
        }
        // The temporary copy keeps the item's file name, and TryDelete removes it.
        var temporary = await reopened.Storage.DecryptToTemporaryFileAsync(reopened.State.Items[1]);
        Assert.Equal("note.txt", Path.GetFileName(temporary));
        TempFileService.TryDelete(temporary);
        Assert.False(File.Exists(temporary));
    }

    [Fact]
    public async Task TamperedBlobIsRefused()
    {
        var (_, created, session) = await TestData.CreateUnlockedAsync();
        var item = await ImportAsync(session, TestData.WriteFile("a.pdf", 5000));
        var blob = Directory.GetFiles(Path.Combine(created.Profile.VaultPath, ".tsvault"), "*.tsvlt").Single();
        var bytes = File.ReadAllBytes(blob);
        // Flips one bit 20 bytes from the end of the encrypted file.
        bytes[^20] ^= 1;
        File.WriteAllBytes(blob, bytes);
        var destination = Path.Combine(TestData.NewFolder(), "a.pdf");
        await Assert.ThrowsAsync<InvalidDataException>(() => session.Storage.ExportFileAsync(item, destination));
        // The failed export leaves no partial file at the destination.
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public async Task DeleteRemovesBlobPlaylistEntryAndRecordsIt()
    {
        var (_, created, session) = await TestData.CreateUnlockedAsync();
        var item = await ImportAsync(session, TestData.WriteFile("song.mp3", 100));
        var kept = await ImportAsync(session, TestData.WriteFile("other.mp3", 100));
        session.State.Playlists.Add(new VaultPlaylist { Name = "เพลง", ItemIds = [item.Id, kept.Id] });
        // Deleting removes the item from state and from the playlist, deletes its blob, and logs
        // an audit entry whose detail names the file.
        await session.Storage.DeleteItemAsync(session.State, item, "ผู้ใช้ลบ");

        Assert.Equal([kept], session.State.Items);
        Assert.Equal([kept.Id], session.State.Playlists[0].ItemIds);
        // Only the blob of the kept item remains.
        Assert.Single(Directory.GetFiles(Path.Combine(created.Profile.VaultPath, ".tsvault"), "*.tsvlt"));
        Assert.Contains("song.mp3", session.State.AuditLog[0].Detail);
    }

    [Fact]
    public async Task PurgeDeletesItemsPastExpiryOrKeepAliveOnly()
    {
        var (_, _, session) = await TestData.CreateUnlockedAsync();
        var now = DateTime.UtcNow;
        var expired = await ImportAsync(session, TestData.WriteFile("old.txt", 10));
        expired.ExpiresAtUtc = now.AddMinutes(-1);
        var unconfirmed = await ImportAsync(session, TestData.WriteFile("late.txt", 10));
        (unconfirmed.ConfirmEveryDays, unconfirmed.KeepAliveUntilUtc) = (30, now.AddHours(-1));
        var future = await ImportAsync(session, TestData.WriteFile("future.txt", 10));
        future.ExpiresAtUtc = now.AddDays(1);
        var confirmed = await ImportAsync(session, TestData.WriteFile("kept.txt", 10));
        (confirmed.ConfirmEveryDays, confirmed.KeepAliveUntilUtc) = (30, now.AddDays(2));
        var permanent = await ImportAsync(session, TestData.WriteFile("forever.txt", 10));

        // old.txt is past its expiry and late.txt's keep-alive has run out, so both are deleted.
        // future.txt, kept.txt and forever.txt, which has neither date, stay, and none count as
        // overdue.
        var result = await session.Storage.PurgeExpiredAsync(session.State, now);
        Assert.Equal((2, 0), (result.Deleted, result.Overdue));
        // The survivors keep their original order.
        Assert.Equal([future, confirmed, permanent], session.State.Items);
    }

    [Fact]
    public void ConfirmKeepsTheRemainingDaysAndListsNearestFirst()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var early = new VaultItem { ConfirmEveryDays = 30, KeepAliveUntilUtc = now.AddDays(5) };
        var overdue = new VaultItem { ConfirmEveryDays = 10, KeepAliveUntilUtc = now.AddDays(-1) };
        var later = new VaultItem { ConfirmEveryDays = 10, KeepAliveUntilUtc = now.AddDays(20) };
        var permanent = new VaultItem { KeepAliveUntilUtc = now };

        // With a 7-day window, overdue (one day past) and early (5 days ahead) are listed, nearest
        // first. later (20 days ahead) falls outside the window, and permanent, with no
        // ConfirmEveryDays, is not listed.
        Assert.Equal([overdue, early], RetentionReminderService.GetUpcoming([early, later, overdue, permanent], now, 7));
        // Only the two items with a confirmation period are confirmed.
        Assert.Equal(2, RetentionReminderService.Confirm([early, overdue, permanent], now));
        // Worked example: early had 5 days left, so confirming gives now + 5 + 30 = now + 35 days;
        // overdue had none left, so it gets now + 10.
        Assert.Equal(now.AddDays(35), early.KeepAliveUntilUtc);
        Assert.Equal(now.AddDays(10), overdue.KeepAliveUntilUtc);
    }

    [Fact]
    public void AuditLogKeepsTheNewest250First()
    {
        var state = new VaultState();
        // Entries 0 to 259 are added, newest inserted first, with a cap of 250: index 0 holds 259,
        // the last holds 10, and 0 to 9 are dropped.
        for (var i = 0; i < 260; i++) state.AddAudit("a", i.ToString());
        Assert.Equal(250, state.AuditLog.Count);
        Assert.Equal("259", state.AuditLog[0].Detail);
        Assert.Equal("10", state.AuditLog[^1].Detail);
    }

    [Fact]
    public async Task MovedVaultUnlocksFromItsNewFolder()
    {
        var (profiles, created, session) = await TestData.CreateUnlockedAsync();
        var source = TestData.WriteFile("clip.mp4", 3000);
        var item = await ImportAsync(session, source);
        var oldPath = created.Profile.VaultPath;
        // A destination inside the current vault folder is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new VaultRelocationService().RelocateAsync(session, Path.Combine(oldPath, "inner")));

        var result = await new VaultRelocationService().RelocateAsync(session, TestData.NewFolder());
        session.Dispose();
        var listed = Assert.Single(await profiles.LoadProfilesAsync());
        // The registry entry now points at the destination.
        Assert.Equal(result.DestinationPath, listed.VaultPath);
        using var reopened = await profiles.UnlockAsync(listed, TestData.Password);
        var exported = Path.Combine(TestData.NewFolder(), "clip.mp4");
        // The file content survives the move byte for byte.
        await reopened.Storage.ExportFileAsync(Assert.Single(reopened.State.Items), exported);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(exported));
    }
}
