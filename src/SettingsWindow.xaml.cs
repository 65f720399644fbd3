/*
 * Shows and edits a vault session's settings. The constructor copies preferences, the vault path,
 * plan status, version, recovery-key status and the audit log into the controls. Save checks two
 * numeric inputs, writes preferences back into session state, adds an audit entry, saves the
 * state, reapplies the language to every open window and then closes with a true result. The other
 * handlers pass password changes and recovery-key rotation to ProfileService, open child dialogs
 * and check for updates. Three features are gated by entitlement checks that may first show the
 * purchase window. The update service belongs to this window and is disposed when it closes.
 */
using System.Windows;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class SettingsWindow
{
    /// <summary>
    /// Shared with every child dialog, so changes they make to State, Profile or Entitlement are
    /// visible here after they close.
    /// </summary>
    private readonly VaultSession _session;
    private readonly ProfileService _profiles = new();
    /// <summary>
    /// Also passed to UpdateWindow. That dialog is modal and closes first, so disposing the service
    /// on Closed comes after its last use.
    /// </summary>
    private readonly ApplicationUpdateService _updates = new();

    public SettingsWindow(VaultSession session)
    {
        InitializeComponent();
        _session = session;
        AutoLockInput.Text = session.State.Preferences.AutoLockMinutes.ToString();
        RetentionReminderDaysInput.Text = session.State.Preferences.RetentionReminderDays.ToString();
        ConfirmExportInput.IsChecked = session.State.Preferences.ConfirmBeforeExport;
        // "en" in any letter case selects index 1, and any other code, including null, selects 0.
        // Save reads the item's Tag rather than this index, so item order and tags must agree.
        LanguageInput.SelectedIndex = string.Equals(session.State.Preferences.LanguageCode, "en", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        VaultPathText.Text = session.Profile.VaultPath;
        PlanStatusText.Text = session.Entitlement.StatusText;
        CurrentVersionText.Text = $"{DesktopLanguage.T("เวอร์ชัน", "Version")} {ApplicationUpdateService.CurrentVersionText}";
        // Runs after InitializeComponent because it needs the controls and the brush resources.
        UpdateRecoveryStatus();
        // Timestamps are converted from UTC to local time and formatted as day, short month, year
        // and 24-hour time. ToList takes a snapshot, so the audit entry that Save adds never
        // appears in this list.
        AuditList.ItemsSource = session.State.AuditLog.Select(a =>
            new AuditRow(a.TimestampUtc.ToLocalTime().ToString("d MMM yyyy HH:mm"), a.Action, a.Detail)).ToList();
        Closed += (_, _) => _updates.Dispose();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The range is 0 to 1440 inclusive, one day in minutes. Empty or non-numeric text fails
        // TryParse. For example, "90" passes, while "-5" and "1500" show the warning.
        if (!int.TryParse(AutoLockInput.Text, out var minutes) || minutes is < 0 or > 1440)
        {
            MessageBox.Show(this, "เวลาล็อกอัตโนมัติต้องอยู่ระหว่าง 0–1440 นาที", "ค่าการตั้งค่าไม่ถูกต้อง", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The range is 1 to 90 inclusive, so unlike auto-lock, zero is rejected.
        if (!int.TryParse(RetentionReminderDaysInput.Text, out var reminderDays) || reminderDays is < 1 or > 90)
        {
            MessageBox.Show(this, "ระยะเวลาแจ้งเตือนต้องอยู่ระหว่าง 1–90 วัน", "ค่าการตั้งค่าไม่ถูกต้อง", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // State changes only after both checks pass. If the save below fails, these values, the
        // language and the audit entry stay changed in memory while the dialog stays open.
        _session.State.Preferences.AutoLockMinutes = minutes;
        _session.State.Preferences.RetentionReminderDays = reminderDays;
        _session.State.Preferences.ConfirmBeforeExport = ConfirmExportInput.IsChecked == true;
        // A missing selection, a missing Tag or any tag other than "en" falls back to "th".
        var tag = (LanguageInput.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
        var language = tag == "en" ? "en" : "th";
        _session.State.Preferences.LanguageCode = language;
        // The current language is set before saving, but open windows are redrawn through Apply
        // only after the save succeeds.
        DesktopLanguage.Set(language);
        _session.State.AddAudit("เปลี่ยนการตั้งค่า", $"ล็อกอัตโนมัติ {minutes} นาที, แจ้งยืนยันล่วงหน้า {reminderDays} วัน");
        try
        {
            await _session.Storage.SaveStateAsync(_session.State);
            // Includes this window, so its own labels switch language before it closes.
            foreach (System.Windows.Window window in System.Windows.Application.Current.Windows)
                DesktopLanguage.Apply(window);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "บันทึกไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // The danger brush is set first and changed to the success brush only after the change
        // completes, so any mismatch or error message appears in the danger colour.
        PasswordStatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        if (NewPasswordInput.Password != ConfirmPasswordInput.Password)
        {
            PasswordStatusText.Text = "รหัสผ่านใหม่ทั้งสองช่องไม่ตรงกัน";
            return;
        }

        // Stays disabled while the key is derived, which blocks a second click during the await.
        // The finally block re-enables it on both success and failure.
        ChangePasswordButton.IsEnabled = false;
        PasswordStatusText.Text = "กำลังสร้างกุญแจจากรหัสผ่านใหม่...";
        try
        {
            await _profiles.ChangePasswordAsync(_session, CurrentPasswordInput.Password, NewPasswordInput.Password);
            // The password boxes are cleared only on success, so the user can correct them after
            // an error.
            CurrentPasswordInput.Clear();
            NewPasswordInput.Clear();
            ConfirmPasswordInput.Clear();
            PasswordStatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            PasswordStatusText.Text = "เปลี่ยนรหัสผ่านเรียบร้อยแล้ว";
        }
        catch (Exception exception)
        {
            PasswordStatusText.Text = exception.Message;
        }
        finally
        {
            ChangePasswordButton.IsEnabled = true;
        }
    }

    private void MoveVault_Click(object sender, RoutedEventArgs e)
    {
        var window = new MoveVaultWindow(_session) { Owner = this };
        // A cancelled dialog or a null Result leaves the displayed path and tooltip unchanged.
        if (window.ShowDialog() != true || window.Result is null)
            return;
        VaultPathText.Text = window.Result.DestinationPath;
        VaultPathText.ToolTip = window.Result.DestinationPath;
    }

    private async void RecoveryKey_Click(object sender, RoutedEventArgs e)
    {
        // The prompt depends on whether the profile already has a recovery key, so that rotating
        // an existing key gets its own warning.
        var confirm = MessageBox.Show(
            this,
            _session.Profile.HasRecoveryKey
                ? "Recovery Key เดิมจะใช้ไม่ได้ทันทีหลังสร้างชุดใหม่ ดำเนินการต่อหรือไม่?"
                : "ระบบจะสร้าง Recovery Key สำหรับใช้ตั้งรหัสผ่านใหม่หากคุณลืมรหัสผ่าน ดำเนินการต่อหรือไม่?",
            "สร้าง Recovery Key",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;

        RecoveryKeyButton.IsEnabled = false;
        try
        {
            // The new key is returned only here. The status line is refreshed from the profile
            // before the key is shown in its own modal window.
            var key = await _profiles.RotateRecoveryKeyAsync(_session);
            UpdateRecoveryStatus();
            var window = new RecoveryKeyWindow(_session.Profile.DisplayName, key) { Owner = this };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "สร้าง Recovery Key ไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            RecoveryKeyButton.IsEnabled = true;
        }
    }

    private void UpdateRecoveryStatus()
    {
        // The text and brush both follow HasRecoveryKey: success brush when a key exists, danger
        // brush otherwise.
        RecoveryStatusText.Text = _session.Profile.HasRecoveryKey
            ? "เปิดใช้งานแล้ว — คุณสามารถตั้งรหัสผ่านใหม่จากหน้าล็อกอินด้วย Recovery Key"
            : "ยังไม่ได้เปิดใช้งาน — โปรไฟล์รุ่นเดิมควรสร้าง Recovery Key ก่อนเกิดเหตุฉุกเฉิน";
        RecoveryStatusText.Foreground = (System.Windows.Media.Brush)FindResource(
            _session.Profile.HasRecoveryKey ? "SuccessBrush" : "DangerBrush");
    }

    private void ManagePlan_Click(object sender, RoutedEventArgs e)
    {
        var window = new PurchaseWindow(_session) { Owner = this };
        window.ShowDialog();
        // Reread whatever the purchase dialog returned, since a purchase may have changed the
        // entitlement.
        PlanStatusText.Text = _session.Entitlement.StatusText;
    }

    private void ManageContacts_Click(object sender, RoutedEventArgs e)
    {
        // If the feature is missing, the purchase window opens, and the entitlement is checked
        // again only after it closes. The handler continues only if the feature is now present.
        // The cloud and duress handlers follow the same steps.
        if (!_session.Entitlement.Has(ProFeature.RecipientOnlySharing))
        {
            var upgrade = new PurchaseWindow(_session) { Owner = this };
            upgrade.ShowDialog();
            if (!_session.Entitlement.Has(ProFeature.RecipientOnlySharing))
                return;
        }

        var window = new ShareContactsWindow(_session, false) { Owner = this };
        window.ShowDialog();
    }

    private void ManageCloud_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.Entitlement.Has(ProFeature.NativeCloudConnectors))
        {
            var upgrade = new PurchaseWindow(_session) { Owner = this };
            upgrade.ShowDialog();
            if (!_session.Entitlement.Has(ProFeature.NativeCloudConnectors))
                return;
        }

        // Unlike the other dialogs, this one gets only the vault path, not the session.
        var window = new CloudProvidersWindow(_session.Profile.VaultPath) { Owner = this };
        window.ShowDialog();
    }

    private void ManageDuress_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.Entitlement.Has(ProFeature.DuressProfile))
        {
            var upgrade = new PurchaseWindow(_session) { Owner = this };
            upgrade.ShowDialog();
            if (!_session.Entitlement.Has(ProFeature.DuressProfile))
                return;
        }

        var window = new DuressSetupWindow(_session) { Owner = this };
        window.ShowDialog();
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = DesktopLanguage.T("กำลังตรวจสอบเวอร์ชันล่าสุด…", "Checking the latest version…");
        try
        {
            var update = await _updates.CheckAsync();
            // A null result means no newer version was found. The return still runs the finally
            // block, so the button is re-enabled.
            if (update is null)
            {
                UpdateStatusText.Text = DesktopLanguage.T("คุณใช้เวอร์ชันล่าสุดแล้ว", "You are using the latest version.");
                MessageBox.Show(this, UpdateStatusText.Text, DesktopLanguage.T("ไม่พบอัปเดต", "No update available"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UpdateStatusText.Text = DesktopLanguage.T($"พบเวอร์ชัน {update.Release.Version}", $"Version {update.Release.Version} is available");
            // Passes the found update and this window's update service, so the download uses the
            // same service instance.
            var window = new UpdateWindow(update, _updates) { Owner = this };
            window.ShowDialog();
        }
        catch (Exception exception)
        {
            // The failure is shown twice, once in the status line and once in a warning box.
            UpdateStatusText.Text = exception.Message;
            MessageBox.Show(this, exception.Message, DesktopLanguage.T("ตรวจอัปเดตไม่สำเร็จ", "Update check failed"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// One display row for the audit list. LocalTime is already formatted text, not a date value.
    /// </summary>
    private sealed record AuditRow(string LocalTime, string Action, string Detail);
}
