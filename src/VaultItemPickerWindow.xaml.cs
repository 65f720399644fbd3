/*
 * Shows a filterable list of vault items so the user can pick one or several, then exposes the
 * picks through SelectedVaultItems. The constructor fills the folder and type choices, and
 * RefreshItems rebuilds the visible list from the session state whenever the search text, folder
 * or type filter changes. Selection changes update the select button and the count line.
 * Select_Click copies the selection and closes the dialog with a true result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;
public partial class VaultItemPickerWindow : System.Windows.Window
{
    /// <summary>
    /// Stays empty until Select_Click runs, so callers should read it only after the dialog returns
    /// true.
    /// </summary>
    public IReadOnlyList<VaultItem> SelectedVaultItems { get; private set; } = Array.Empty<VaultItem>();
    private readonly VaultSession _session;
    /// <summary>
    /// Item ids listed here are left out of every refresh, before any other filter runs.
    /// </summary>
    private readonly HashSet<Guid> _excluded;
    private readonly bool _visualOnly;
    private readonly bool _multiple;
    private readonly ObservableCollection<VaultItem> _visible = [];
    private readonly List<FolderChoice> _folders = [];
    /// <summary>
    /// Marker id for the folder choice whose filter keeps only items with a null FolderId.
    /// </summary>
    private static readonly Guid Uncategorized = new("eeeeeeee-eeee-eeee-eeee-eeeeeeeeeeee");

    public VaultItemPickerWindow(VaultSession session, string title, bool multiple, bool visualOnly = false, IEnumerable<Guid>? excluded = null)
    {
        InitializeComponent();
        _session = session;
        _multiple = multiple;
        _visualOnly = visualOnly;
        // A null exclusion list becomes an empty set, so nothing is excluded.
        _excluded = excluded?.ToHashSet() ?? [];
        Title = TitleText.Text = title;
        ItemsList.SelectionMode = multiple ? System.Windows.Controls.SelectionMode.Multiple : System.Windows.Controls.SelectionMode.Single;
        ItemsList.ItemsSource = _visible;
        // The null id on the first choice means that no folder filter is applied.
        _folders.Add(new FolderChoice(null, "ทุกหมวดหมู่ / อัลบั้ม"));
        _folders.Add(new FolderChoice(Uncategorized, "ยังไม่จัดหมวดหมู่"));
        _folders.AddRange(session.State.Folders.OrderBy(folder => VaultFolderService.GetPath(folder, session.State.Folders))
            .Select(folder => new FolderChoice(folder.Id, folder.Icon + " " + VaultFolderService.GetPath(folder, session.State.Folders))));
        FolderInput.ItemsSource = _folders; FolderInput.SelectedIndex = 0;
        TypeInput.ItemsSource = visualOnly ? new[] { "ภาพและวิดีโอ", "รูปภาพ", "วิดีโอ" } : new[] { "ทุกประเภท", "รูปภาพ", "วิดีโอ", "เพลงและเสียง", "เอกสาร", "ไฟล์บีบอัด", "อื่นๆ" };
        TypeInput.SelectedIndex = 0; RefreshItems();
    }
    /// <summary>
    /// Filter events raised while the constructor sets initial selections are ignored until the
    /// window has loaded; the constructor calls RefreshItems once itself.
    /// </summary>
    private void FilterChanged(object sender, EventArgs e) { if (IsLoaded) RefreshItems(); }
    private void RefreshItems()
    {
        var folders = _session.State.Folders.ToDictionary(folder => folder.Id);
        var items = VaultSearchService.Filter(_session.State.Items.Where(item => !_excluded.Contains(item.Id)),
            SearchInput.Text, _session.State.Folders, _session.State.Playlists);
        if (_visualOnly) items = items.Where(item => item.Kind is VaultFileKind.Image or VaultFileKind.Video)
            .Where(item => !string.IsNullOrWhiteSpace(item.CardImageBase64));
        var folder = (FolderInput.SelectedItem as FolderChoice)?.Id;
        if (folder == Uncategorized) items = items.Where(item => item.FolderId is null);
        else if (folder is { } id) { var ids = VaultFolderService.GetDescendantIds(id, _session.State.Folders); items = items.Where(item => item.FolderId is { } itemId && ids.Contains(itemId)); }
        // Matches the type labels index by index, with null at index 0 meaning any kind; for
        // example, visual-only index 2 selects Video.
        VaultFileKind?[] kinds = _visualOnly ? [null, VaultFileKind.Image, VaultFileKind.Video] : [null, VaultFileKind.Image, VaultFileKind.Video, VaultFileKind.Audio, VaultFileKind.Document, VaultFileKind.Archive, VaultFileKind.Other];
        // An index outside the array or a null entry leaves the kind unfiltered.
        if (TypeInput.SelectedIndex >= 0 && TypeInput.SelectedIndex < kinds.Length && kinds[TypeInput.SelectedIndex] is { } kind)
            items = items.Where(item => item.Kind == kind);
        // Writes FolderDisplay onto the session's item objects, with items whose folder is missing
        // shown as uncategorized.
        _visible.Clear(); foreach (var item in items.OrderBy(item => item.Name)) { item.FolderDisplay = item.FolderId is { } itemId && folders.TryGetValue(itemId, out var value) ? VaultFolderService.GetPath(value, _session.State.Folders) : "ยังไม่จัดหมวดหมู่"; _visible.Add(item); }
        CountText.Text = $"พบ {_visible.Count:N0} ไฟล์ • เลือก {ItemsList.SelectedItems.Count:N0}";
    }
    private void ItemsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The button stays disabled while nothing is selected.
        SelectButton.IsEnabled = ItemsList.SelectedItems.Count > 0;
        SelectButton.Content = _multiple ? $"ใช้ {ItemsList.SelectedItems.Count:N0} ไฟล์" : "ใช้ไฟล์นี้";
        CountText.Text = $"พบ {_visible.Count:N0} ไฟล์ • เลือก {ItemsList.SelectedItems.Count:N0}";
    }
    /// <summary>
    /// DialogResult is set only when at least one item is selected, so the window stays open
    /// otherwise.
    /// </summary>
    private void Select_Click(object sender, RoutedEventArgs e) { SelectedVaultItems = ItemsList.SelectedItems.Cast<VaultItem>().ToArray(); if (SelectedVaultItems.Count > 0) DialogResult = true; }
    private sealed record FolderChoice(Guid? Id, string Display);
}
