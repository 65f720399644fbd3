/*
 * Applies a folder move, a retention policy, or both to a fixed set of vault items in one pass.
 * The checkboxes enable only the inputs for the chosen changes. On save, each item is updated, one
 * audit entry is added and the whole vault state is saved once.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class BatchEditWindow : Window
{
    private readonly VaultSession _session;
    private readonly VaultItem[] _items;
    private readonly List<FolderChoice> _folders;

    public BatchEditWindow(VaultSession session, IReadOnlyCollection<VaultItem> items)
    {
        InitializeComponent();
        _session = session;
        _items = items.ToArray();
        CountText.Text = $"เลือก {_items.Length:N0} ไฟล์ • เปิดเฉพาะตัวเลือกที่ต้องการเปลี่ยน";
        // The list starts with a null-Id entry that clears the folder. Each existing folder
        // follows, sorted by its full path and prefixed with its icon.
        _folders = [new FolderChoice(null, "ยังไม่จัดหมวดหมู่"), .. session.State.Folders
            .OrderBy(folder => VaultFolderService.GetPath(folder, session.State.Folders))
            .Select(folder => new FolderChoice(folder.Id, folder.Icon + " " + VaultFolderService.GetPath(folder, session.State.Folders)))];
        FolderInput.ItemsSource = _folders;
        FolderInput.SelectedIndex = 0;
        PolicyInput.SelectedIndex = 0;
        DeleteDateInput.SelectedDate = DateTime.Today.AddYears(1);
    }

    private void OptionChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still running, before the named
        // controls are assigned. Those early calls are skipped.
        if (!IsInitialized) return;
        FolderInput.IsEnabled = ApplyMove.IsChecked == true;
        PolicyInput.IsEnabled = ApplyRetention.IsChecked == true;
        DeleteDateInput.IsEnabled = ApplyRetention.IsChecked == true && PolicyInput.SelectedIndex == 1;
    }

    private void PolicyChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null checks cover selection events raised before the other controls have been
        // created.
        if (DeleteDateInput is not null) DeleteDateInput.IsEnabled = ApplyRetention?.IsChecked == true && PolicyInput.SelectedIndex == 1;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (ApplyMove.IsChecked != true && ApplyRetention.IsChecked != true)
        {
            ErrorText.Text = "กรุณาเลือกอย่างน้อยหนึ่งรายการที่จะเปลี่ยน";
            return;
        }
        if (ApplyRetention.IsChecked == true && PolicyInput.SelectedIndex == 1 && MessageBox.Show(this, $"ไฟล์ {_items.Length:N0} รายการจะถูกลบหลัง {DeleteDateInput.SelectedDate:d MMM yyyy}\nยืนยันหรือไม่?", "ยืนยันวันลบ", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        var folder = (FolderInput.SelectedItem as FolderChoice)?.Id;
        // Index 1 means a fixed delete date. Indexes 2–6 map to confirmation periods in days, and
        // 0 clears all retention. For example, index 4 gives 90 days and no expiry.
        var days = PolicyInput.SelectedIndex switch { 2 => (int?)7, 3 => 30, 4 => 90, 5 => 180, 6 => 365, _ => null };
        foreach (var item in _items)
        {
            if (ApplyMove.IsChecked == true) item.FolderId = folder;
            if (ApplyRetention.IsChecked == true)
            {
                // Adding one day to the picked local date sets expiry at midnight starting the
                // next day, so the picked day D is kept in full. That time is stored as UTC.
                item.ExpiresAtUtc = PolicyInput.SelectedIndex == 1 ? (DeleteDateInput.SelectedDate ?? DateTime.Today).AddDays(1).ToUniversalTime() : null;
                item.ConfirmEveryDays = days;
                // The keep-alive deadline starts from now. With 90 days, it is the current time
                // plus 90 days, and with no period it is cleared.
                item.KeepAliveUntilUtc = days is { } value ? DateTime.UtcNow.AddDays(value) : (DateTime?)null;
            }
            item.ModifiedUtc = DateTime.UtcNow;
        }
        _session.State.AddAudit("จัดการหลายไฟล์", $"{_items.Length:N0} ไฟล์");
        // Changes are written in one save after the loop. The dialog only closes once that save
        // has finished; a failed save keeps it open with the error shown.
        try
        {
            await _session.Storage.SaveStateAsync(_session.State);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private sealed record FolderChoice(Guid? Id, string Display);
}
