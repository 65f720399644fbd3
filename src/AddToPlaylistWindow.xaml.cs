/*
 * Lets the user pick one playlist from a list sorted by name, and returns it through
 * SelectedPlaylist once the dialog result is true.
 */
using System.Linq;
using System.Windows;
using TSentinelVault.Models;

namespace TSentinelVault;

public partial class AddToPlaylistWindow : Window
{
    public VaultPlaylist? SelectedPlaylist => PlaylistList.SelectedItem as VaultPlaylist;

    public AddToPlaylistWindow(IEnumerable<VaultPlaylist> playlists)
    {
        InitializeComponent();
        PlaylistList.ItemsSource = playlists.OrderBy(playlist => playlist.Name).ToList();
        PlaylistList.SelectedIndex = 0;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, the dialog shows a notice and returns without setting DialogResult,
        // so it stays open.
        if (SelectedPlaylist is null) { MessageBox.Show(this, "กรุณาเลือกเพลย์ลิสต์", "ยังไม่ได้เลือก", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        DialogResult = true;
    }
}
