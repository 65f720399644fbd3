/*
 * Resets the password of the profile passed to the constructor, using a recovery key and a new
 * password typed twice. The click handler first checks that the two passwords match. It then
 * passes the key and password to ProfileService.RecoverPasswordAsync and closes with a true dialog
 * result on success. If the call throws, the exception message is shown and the key box is
 * selected for another try. SetBusy locks the inputs while the call runs.
 */
using System.Windows;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class RecoverProfileWindow
{
    private readonly ProfileDescriptor _profile;
    private readonly ProfileService _profiles = new();

    public RecoverProfileWindow(ProfileDescriptor profile)
    {
        InitializeComponent();
        _profile = profile;
        ProfileNameText.Text = "โปรไฟล์: " + profile.DisplayName;
        // Focus is deferred to Loaded so the key box receives it once the window is shown.
        Loaded += (_, _) => RecoveryKeyInput.Focus();
    }

    private async void Recover_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // The mismatch check runs before any service call, so no recovery attempt is made while
        // the two boxes differ.
        if (NewPasswordInput.Password != ConfirmPasswordInput.Password)
        {
            ErrorText.Text = "รหัสผ่านใหม่ทั้งสองช่องไม่ตรงกัน";
            return;
        }

        SetBusy(true);
        try
        {
            await _profiles.RecoverPasswordAsync(_profile, RecoveryKeyInput.Text, NewPasswordInput.Password);
            // Fields are cleared only after success; on failure they keep their contents so the
            // user can correct the key.
            RecoveryKeyInput.Clear();
            NewPasswordInput.Clear();
            ConfirmPasswordInput.Clear();
            MessageBox.Show(this, "ตั้งรหัสผ่านใหม่สำเร็จแล้ว คุณสามารถใช้รหัสผ่านใหม่ปลดล็อกคลังได้ทันที", "กู้คืนโปรไฟล์สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            RecoveryKeyInput.SelectAll();
            RecoveryKeyInput.Focus();
        }
        finally
        {
            // Runs on both outcomes, so the inputs and button never stay disabled after a failed
            // attempt.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        RecoveryKeyInput.IsEnabled = !busy;
        NewPasswordInput.IsEnabled = !busy;
        ConfirmPasswordInput.IsEnabled = !busy;
        RecoverButton.IsEnabled = !busy;
        RecoverButton.Content = busy ? "กำลังตรวจสอบ Recovery Key..." : "ตั้งรหัสผ่านใหม่";
    }
}
