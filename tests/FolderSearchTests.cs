/*
 * Tests folder-tree helpers and item search against a three-level folder chain kept in static
 * fields. The tree tests check path text, descendants and cycle detection, also on a loop of
 * parents; the search test runs Filter with these folders and one playlist.
 */
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault.Tests;

public class FolderSearchTests
{
    private static readonly VaultFolder Pictures = new() { Name = "ภาพ" };
    private static readonly VaultFolder Wedding = new() { Name = "งานแต่ง", ParentId = Pictures.Id };
    private static readonly VaultFolder Morning = new() { Name = "พิธีเช้า", ParentId = Wedding.Id };
    private static readonly VaultFolder[] Folders = [Pictures, Wedding, Morning];

    [Fact]
    public void PathDescendantsAndCyclesFollowTheParents()
    {
        Assert.Equal("ภาพ › งานแต่ง › พิธีเช้า", VaultFolderService.GetPath(Morning, Folders));
        Assert.True(VaultFolderService.GetDescendantIds(Wedding.Id, Folders).SetEquals([Wedding.Id, Morning.Id]));
        // True for (Pictures, Morning) because Morning already descends from Pictures; false with
        // the ids swapped.
        Assert.True(VaultFolderService.WouldCreateCycle(Pictures.Id, Morning.Id, Folders));
        Assert.False(VaultFolderService.WouldCreateCycle(Morning.Id, Pictures.Id, Folders));
    }

    [Fact]
    public void ParentLoopDoesNotHang()
    {
        var a = new VaultFolder { Name = "a" };
        var b = new VaultFolder { Name = "b", ParentId = a.Id };
        // Now a and b are each other's parent, so both calls must end, each folder is counted
        // once, and the path stops before repeating.
        a.ParentId = b.Id;
        Assert.Equal(2, VaultFolderService.GetDescendantIds(a.Id, [a, b]).Count);
        Assert.Equal("a › b", VaultFolderService.GetPath(b, [a, b]));
    }

    [Fact]
    public void SearchMatchesThaiWithoutToneMarksKindsFoldersAndPlaylists()
    {
        var contract = new VaultItem { Name = "สัญญาเช่าบ้าน.pdf", Extension = ".pdf", Kind = VaultFileKind.Document };
        var photo = new VaultItem { Name = "IMG_0001.jpg", Extension = ".jpg", Kind = VaultFileKind.Image, FolderId = Morning.Id };
        var song = new VaultItem { Name = "track01.mp3", Extension = ".mp3", Kind = VaultFileKind.Audio };
        var playlist = new VaultPlaylist { Name = "เพลงขับรถ", ItemIds = [song.Id] };
        VaultItem[] items = [contract, photo, song];

        string[] Find(string query) => VaultSearchService.Filter(items, query, Folders, [playlist]).Select(i => i.Name).ToArray();
        // The query lacks the tone marks the name has, yet it still matches.
        Assert.Equal([contract.Name], Find("เชาบาน"));
        // The photo is the only image and the only item in a folder, so these two queries reach it
        // through its kind and its folder path.
        Assert.Equal([photo.Name], Find("รูปภาพ"));
        Assert.Equal([photo.Name], Find("พิธีเช้า"));
        Assert.Equal([song.Name], Find("ขับรถ"));
        // A query of only spaces keeps every item.
        Assert.Equal(3, Find("  ").Length);
    }
}
