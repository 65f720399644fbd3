/*
 * Lists the cloud storage locations found for the current vault path, or shows an empty panel when
 * there are none. It opens the selected location's root folder through the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class CloudProvidersWindow : Window
{
    public CloudProvidersWindow(string? currentVaultPath)
    {
        InitializeComponent();
        var locations = CloudProviderDiscoveryService.Discover(currentVaultPath);
        LocationsList.ItemsSource = locations;
        EmptyPanel.Visibility = locations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LocationsList.Visibility = locations.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Selecting the first entry raises SelectionChanged, which enables OpenButton.
        LocationsList.SelectedIndex = locations.Count > 0 ? 0 : -1;
    }

    private void LocationsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => OpenButton.IsEnabled = LocationsList.SelectedItem is CloudLocation;

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (LocationsList.SelectedItem is not CloudLocation location) return;
        // With UseShellExecute, the OS opens the folder path with its default handler. A start
        // failure is reported in a message box instead of being thrown.
        try { Process.Start(new ProcessStartInfo(location.RootPath) { UseShellExecute = true }); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "เปิดตำแหน่งไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
