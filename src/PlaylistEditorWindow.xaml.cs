/*
 * Edits a playlist's name, description, icon and files on a working list and writes nothing back
 * to Playlist until Save. The constructor turns the stored ids into the session's items. Add
 * appends the picker's choice and Remove drops the selected rows. Save trims the text fields and
 * replaces ItemIds with the ids of the working list, in its order.
 */
using System.Collections.ObjectModel;
using System.Windows;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class PlaylistEditorWindow : Window
{
    private readonly VaultSession _session;
    /// <summary>
    /// An ObservableCollection, so the list control follows each Add and Remove without being
    /// rebound.
    /// </summary>
    private readonly ObservableCollection<VaultItem> _items;

    /// <summary>
    /// The edited playlist, or a new one that the caller adds to the state; changed only on save.
    /// </summary>
    public VaultPlaylist Playlist { get; }

    public PlaylistEditorWindow(VaultSession session, VaultPlaylist? playlist)
    {
        InitializeComponent();
        _session = session;
        Playlist = playlist ?? new VaultPlaylist();
        if (playlist is not null) Title = DesktopLanguage.T("แก้ไขเพลย์ลิสต์", "Edit playlist");
        NameInput.Text = Playlist.Name;
        DescriptionInput.Text = Playlist.Description;
        IconInput.Text = Playlist.Icon;
        // Ids whose item was deleted are skipped here, so saving also drops them from the playlist.
        var byId = session.State.Items.ToDictionary(item => item.Id);
        // The stored order is kept, and an id listed twice shows up twice.
        _items = new(Playlist.ItemIds.Where(byId.ContainsKey).Select(id => byId[id]));
        ItemsList.ItemsSource = _items;
        UpdateCount();
        Loaded += (_, _) => NameInput.Focus();
    }

    private void AddItems_Click(object sender, RoutedEventArgs e)
    {
        // The ids already in the list go to the picker, and whatever it returns is appended at the
        // end in the order the picker gives.
        var picker = new VaultItemPickerWindow(_session, DesktopLanguage.T("เพิ่มไฟล์ในเพลย์ลิสต์", "Add files to the playlist"), true, false, _items.Select(item => item.Id)) { Owner = this };
        if (picker.ShowDialog() != true) return;
        foreach (var item in picker.SelectedVaultItems) _items.Add(item);
        UpdateCount();
    }

    private void RemoveItems_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing rows from _items changes SelectedItems
        // while it is being enumerated.
        foreach (var item in ItemsList.SelectedItems.Cast<VaultItem>().ToList()) _items.Remove(item);
        UpdateCount();
    }

    private void UpdateCount() => CountText.Text = DesktopLanguage.T($"{_items.Count:N0} ไฟล์", $"{_items.Count:N0} files");

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A blank name returns before any field is assigned, so the playlist stays as it was.
        if (string.IsNullOrWhiteSpace(NameInput.Text)) { ErrorText.Text = DesktopLanguage.T("กรุณาตั้งชื่อเพลย์ลิสต์", "Please name the playlist"); return; }
        Playlist.Name = NameInput.Text.Trim();
        Playlist.Description = DescriptionInput.Text.Trim();
        Playlist.Icon = IconInput.Text.Trim();
        // The same list object is cleared and refilled rather than replaced, so any holder of
        // Playlist.ItemIds sees the new contents.
        Playlist.ItemIds.Clear();
        Playlist.ItemIds.AddRange(_items.Select(item => item.Id));
        DialogResult = true;
    }
}
