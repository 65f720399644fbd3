/*
 * Copies the session's vault into a parent folder the user picks, through VaultRelocationService,
 * and shows its progress. ChooseDestination_Click fills the destination input and previews the
 * final path. Move_Click runs the relocation, reports each stage, file count and byte count, and
 * on success shows the new path, stores Result and closes with DialogResult true. SetBusy keeps
 * the _busy flag and the three buttons in step, and Window_Closing reads that flag to keep the
 * window open during a move.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class MoveVaultWindow : Window
{
    private readonly VaultSession _session;
    /// <summary>
    /// True from the start of a move until the service returns; Window_Closing cancels every close
    /// while it is set.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set only after a completed move; null when the window closes without one.
    /// </summary>
    public VaultRelocationResult? Result { get; private set; }

    public MoveVaultWindow(VaultSession session)
    {
        InitializeComponent();
        _session = session;
        CurrentPathText.Text = session.Profile.VaultPath;
    }

    private void ChooseDestination_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = DesktopLanguage.T("เลือกโฟลเดอร์หลักปลายทาง", "Choose the destination parent folder"), Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        // Only the parent folder goes to the service; the preview adds the vault's own folder
        // name. For a vault at D:\Vaults\Main\ and a chosen folder E:\Backup, it shows
        // E:\Backup\Main, because the trailing separator is trimmed first and so never gives an
        // empty name.
        DestinationInput.Text = dialog.FolderName;
        // The service keeps the vault's folder name and places it inside the chosen folder.
        DestinationPathText.Text = Path.Combine(dialog.FolderName, Path.GetFileName(Path.TrimEndingDirectorySeparator(_session.Profile.VaultPath)));
    }

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            // Progress is created on the UI thread, so its callback runs there and can set the
            // controls directly.
            var progress = new Progress<VaultRelocationProgress>(value =>
            {
                MoveProgress.Value = value.Percentage;
                // Before any file total is known (TotalFiles is 0), only the stage name is shown.
                StageText.Text = value.TotalFiles > 0
                    ? $"{value.Stage} • {value.CompletedFiles:N0}/{value.TotalFiles:N0} • {FileSizeFormatter.Format(value.ProcessedBytes)} / {FileSizeFormatter.Format(value.TotalBytes)}"
                    : value.Stage;
            });
            var result = await new VaultRelocationService().RelocateAsync(_session, DestinationInput.Text, progress);
            MessageBox.Show(this,
                DesktopLanguage.T("ย้ายคลังสำเร็จ ต้นฉบับยังอยู่ที่ตำแหน่งเดิม ควรทดลองเปิดคลังจากตำแหน่งใหม่ก่อนลบต้นฉบับด้วยตนเอง",
                    "The vault was moved. The original is still in its old location; reopen the vault from the new location before deleting the original yourself.")
                    + "\n\n" + result.DestinationPath,
                DesktopLanguage.T("ย้ายตำแหน่งคลัง", "Move vault"), MessageBoxButton.OK, MessageBoxImage.Information);
            Result = result;
            // Cleared before DialogResult is set, because setting it closes the window, and
            // Window_Closing would cancel that close while _busy is still true.
            _busy = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StageText.Text = string.Empty;
            MoveProgress.Value = 0;
            MessageBox.Show(this, ex.Message, DesktopLanguage.T("ย้ายคลังไม่สำเร็จ", "Vault move failed"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success too, when the window is already closing, and after failure, so
            // the user can choose again and retry.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        ChooseButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        MoveButton.IsEnabled = !busy;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // The move cannot be stopped halfway, and the result must reach the caller, so the window
        // stays open until the service returns.
        if (_busy) e.Cancel = true;
    }
}
