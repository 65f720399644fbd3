using System.IO;
using System.Windows;
using Microsoft.Win32;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class CreateProfileWindow : Window
{
    private readonly ProfileService _profiles = new();

    /// <summary>
    /// Set only after the profile is created and its Recovery Key was shown; null otherwise.
    /// </summary>
    public ProfileDescriptor? CreatedProfile { get; private set; }

    public CreateProfileWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => NameInput.Focus();
    }

    private void ChooseStorage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = DesktopLanguage.T("เลือกตำแหน่งจัดเก็บคลัง", "Choose the vault storage location"), Multiselect = false };
        if (dialog.ShowDialog(this) == true) StorageInput.Text = dialog.FolderName;
    }

    private void VaultPath_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Fires during InitializeComponent before the label exists. The service appends part of
        // the new profile id to the folder name, which is not known yet, so the suffix is elided.
        if (VaultPathText is null) return;
        VaultPathText.Text = string.IsNullOrWhiteSpace(StorageInput.Text)
            ? "—"
            : Path.Combine(StorageInput.Text, $"T-Sentinel {NameInput.Text.Trim()}-…");
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        if (PasswordInput.Password != ConfirmPasswordInput.Password)
        {
            ErrorText.Text = DesktopLanguage.T("รหัสผ่านทั้งสองช่องไม่ตรงกัน", "The two passwords do not match");
            return;
        }

        IsEnabled = false;
        try
        {
            var result = await _profiles.CreateProfileAsync(NameInput.Text, PasswordInput.Password, StorageInput.Text);
            PasswordInput.Clear();
            ConfirmPasswordInput.Clear();
            // The code exists only here and in that window; RecoveryKeyWindow cannot be closed
            // until the user confirms it was stored.
            new RecoveryKeyWindow(result.Profile.DisplayName, result.RecoveryCode) { Owner = this }.ShowDialog();
            CreatedProfile = result.Profile;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
