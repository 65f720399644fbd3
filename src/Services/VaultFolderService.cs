using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>Folder tree rules; every walk tracks what it has seen, so damaged parent links cannot loop.</summary>
public static class VaultFolderService
{
    /// <summary>The folder itself and every folder below it.</summary>
    public static HashSet<Guid> GetDescendantIds(Guid folderId, IEnumerable<VaultFolder> folders)
    {
        var list = folders.ToList();
        var result = new HashSet<Guid> { folderId };
        var pending = new Queue<Guid>([folderId]);
        while (pending.Count > 0)
        {
            var parent = pending.Dequeue();
            foreach (var child in list.Where(folder => folder.ParentId == parent))
                if (result.Add(child.Id)) pending.Enqueue(child.Id);
        }
        return result;
    }

    /// <summary>Names from the top folder down, for example "ภาพ › งานแต่ง › พิธีเช้า".</summary>
    public static string GetPath(VaultFolder folder, IEnumerable<VaultFolder> folders)
    {
        var byId = folders.GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        var names = new List<string> { folder.Name };
        var seen = new HashSet<Guid> { folder.Id };
        var parentId = folder.ParentId;
        while (parentId is { } id && seen.Add(id) && byId.TryGetValue(id, out var parent))
        {
            names.Insert(0, parent.Name);
            parentId = parent.ParentId;
        }
        return string.Join(" › ", names);
    }

    /// <summary>A folder cannot be placed under itself or under one of its own subfolders.</summary>
    public static bool WouldCreateCycle(Guid folderId, Guid? parentId, IEnumerable<VaultFolder> folders) =>
        parentId is { } id && GetDescendantIds(folderId, folders).Contains(id);
}
