/*
 * Edits one VaultItem's folder, description, icon, cover image, thumbnail preference and retention
 * rule in a dialog. The constructor copies the item's current values into the inputs and chooses
 * one of three retention modes based on which fields are set. RetentionMode_Changed shows the
 * panel for the chosen mode. Cover changes stay in _coverBase64 until saving. Save_Click checks
 * the active mode's inputs, writes every field back to the same item object and sets DialogResult.
 * When a check fails, it shows ErrorText and returns with the item unchanged.
 */
using TSentinelVault.Models;
using TSentinelVault.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace TSentinelVault;

public partial class ItemEditorWindow : Window
{
    private readonly VaultItem _item;
    /// <summary>
    /// Null means no cover. Only Save_Click copies this to the item, so closing without saving
    /// drops cover changes.
    /// </summary>
    private string? _coverBase64;

    public ItemEditorWindow(VaultItem item, IEnumerable<VaultFolder> folders, bool allowAutomaticThumbnails = false)
    {
        InitializeComponent();
        _item = item;
        FileNameText.Text = item.Name;
        DescriptionInput.Text = item.Description;
        IconInput.Text = item.CustomIcon;
        _coverBase64 = item.CoverImageBase64;
        UpdateCover();
        // The enum value is used as a list index, so the combo box items must follow
        // ThumbnailPreference's numeric order. Save_Click casts back the same way.
        ThumbnailPreferenceInput.SelectedIndex = (int)item.ThumbnailPreference;
        ThumbnailPreferenceInput.IsEnabled = allowAutomaticThumbnails || item.AutoThumbnailBase64 is not null;
        ThumbnailProText.Visibility = allowAutomaticThumbnails ? Visibility.Collapsed : Visibility.Visible;
        var folderList = folders.ToArray();
        var folderChoices = new List<FolderChoice> { new(null, DesktopLanguage.T("ไม่จัดหมวดหมู่", "Uncategorized")) };
        // Folders are sorted by full path so that children follow their parent. Entry zero has a
        // null Id and stands for uncategorized.
        folderChoices.AddRange(folderList.OrderBy(f => VaultFolderService.GetPath(f, folderList)).Select(f => new FolderChoice(f.Id, f.Icon + "  " + VaultFolderService.GetPath(f, folderList))));
        FolderInput.ItemsSource = folderChoices;
        // If FolderId matches no listed folder, the selection falls back to the uncategorized
        // entry.
        FolderInput.SelectedItem = folderChoices.FirstOrDefault(c => c.Id == item.FolderId) ?? folderChoices[0];

        // Indexes 1 and 2 must be the items tagged Date and Confirm. An expiry wins over a confirm
        // interval when both are set.
        if (item.ExpiresAtUtc is { } expire)
        {
            RetentionModeInput.SelectedIndex = 1;
            var local = expire.ToLocalTime();
            ExpireDateInput.SelectedDate = local.Date;
            // Written as HH:mm with the invariant colon to match the format Save_Click parses; a
            // bare ":" in a format string is the locale's time separator.
            ExpireTimeInput.Text = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        else if (item.ConfirmEveryDays is { } confirmDays)
        {
            RetentionModeInput.SelectedIndex = 2;
            ConfirmDaysInput.Text = confirmDays.ToString();
        }
        else RetentionModeInput.SelectedIndex = 0;
    }

    private void RetentionMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the window, before
        // the panels exist, so that call is ignored.
        if (DatePanel is null || ConfirmPanel is null) return;
        var mode = (RetentionModeInput.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        DatePanel.Visibility = mode == "Date" ? Visibility.Visible : Visibility.Collapsed;
        ConfirmPanel.Visibility = mode == "Confirm" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChooseCover_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "เลือกภาพปก",
            Filter = "ไฟล์ภาพ|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|ทุกไฟล์|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // On failure the message is shown and the previous cover stays.
            _coverBase64 = ImageAssetService.CreateThumbnailBase64(dialog.FileName, 720);
            UpdateCover();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void RemoveCover_Click(object sender, RoutedEventArgs e)
    {
        _coverBase64 = null;
        UpdateCover();
    }

    private void UpdateCover()
    {
        CoverPreview.Source = ImageAssetService.FromBase64(_coverBase64);
        CoverBox.Visibility = _coverBase64 is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // A missing tag counts as Permanent, which leaves all three retention values null.
        var mode = (RetentionModeInput.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Permanent";
        DateTime? expiresAtUtc = null;
        int? confirmEveryDays = null;
        DateTime? keepAliveUntilUtc = null;
        if (mode == "Date")
        {
            // This matches the invariant HH:mm text the constructor writes. For example, "23:05"
            // parses to 23 hours 5 minutes, while "24:00" fails because hours run from 0 to 23.
            if (ExpireDateInput.SelectedDate is not { } selectedDate || !TimeSpan.TryParseExact(ExpireTimeInput.Text.Trim(), "hh\\:mm", CultureInfo.InvariantCulture, out var selectedTime))
            {
                ErrorText.Text = "กรุณาระบุวันที่และเวลาในรูปแบบ HH:mm";
                return;
            }
            // The date's midnight plus 14:30 gives 14:30 local time on that day, which is
            // converted to UTC for storage.
            var value = DateTime.SpecifyKind(selectedDate.Date + selectedTime, DateTimeKind.Local);
            // A time equal to now is also rejected, so the deletion time must lie strictly in the
            // future.
            if (value <= DateTime.Now)
            {
                ErrorText.Text = "กำหนดเวลาลบต้องอยู่ในอนาคต";
                return;
            }
            expiresAtUtc = value.ToUniversalTime();
        }
        else if (mode == "Confirm")
        {
            if (!int.TryParse(ConfirmDaysInput.Text, out var days) || days is < 1 or > 3650)
            {
                ErrorText.Text = "จำนวนวันต้องอยู่ระหว่าง 1–3650";
                return;
            }
            confirmEveryDays = days;
            // The first deadline starts from the save moment, so entering 30 sets it to 30 days
            // after UtcNow.
            keepAliveUntilUtc = DateTime.UtcNow.AddDays(days);
        }

        // Every field is overwritten. The retention values for modes that were not chosen become
        // null, so switching to Permanent clears an existing expiry or interval.
        _item.FolderId = (FolderInput.SelectedItem as FolderChoice)?.Id;
        _item.Description = DescriptionInput.Text.Trim();
        _item.CustomIcon = IconInput.Text.Trim();
        _item.CoverImageBase64 = _coverBase64;
        _item.ThumbnailPreference = (ThumbnailPreference)ThumbnailPreferenceInput.SelectedIndex;
        _item.ExpiresAtUtc = expiresAtUtc;
        _item.ConfirmEveryDays = confirmEveryDays;
        _item.KeepAliveUntilUtc = keepAliveUntilUtc;
        // Setting DialogResult closes the dialog, and ShowDialog returns true.
        DialogResult = true;
    }

    private sealed record FolderChoice(Guid? Id, string Name);
}
