/*
 * Lets the user pick a stored vault profile, unlock it with a password and hand the resulting
 * session back through a true DialogResult. Profiles come from ProfileService when the window
 * loads and are reloaded after creating, importing or recovering a profile, each time reselecting
 * the affected profile by id. _knownProfiles keeps the last loaded list so CanAddProfileAsync can
 * check each profile's entitlement for permission to add another. The login and recovery buttons
 * follow the list selection, and SetBusy locks input while an unlock runs.
 */
using System.Windows;
using System.Windows.Controls;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class LoginWindow : Window
{
    private readonly ProfileService _profiles = new();
    /// <summary>
    /// Starts empty, so until the first load completes CanAddProfileAsync treats the user as having
    /// no profiles and allows adding one.
    /// </summary>
    private IReadOnlyList<ProfileDescriptor> _knownProfiles = Array.Empty<ProfileDescriptor>();

    /// <summary>
    /// Assigned only when UnlockAsync returns, so a window closed without a successful unlock
    /// leaves it null.
    /// </summary>
    public VaultSession? Session { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        // Reflect the saved UI language.
        LanguageInput.SelectedIndex = DesktopLanguage.IsThai ? 0 : 1;
        // Profiles are loaded on Loaded rather than in the constructor, because the constructor
        // cannot await the load.
        Loaded += async (_, _) => await ReloadProfilesAsync();
    }

    private void LanguageInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events raised before the window is initialized, so no language choice is persisted
        // during startup.
        if (!IsInitialized) return;
        // Any tag other than "en", including a missing tag or no selection, falls back to "th".
        var code = (LanguageInput.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "en" ? "en" : "th";
        DesktopLanguage.Set(code, persist: true);
        DesktopLanguage.Apply(this);
    }

    private async Task ReloadProfilesAsync(Guid? selectId = null)
    {
        try
        {
            var profiles = await _profiles.LoadProfilesAsync();
            _knownProfiles = profiles;
            ProfilesList.ItemsSource = profiles;
            EmptyState.Visibility = profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ProfilesList.Visibility = profiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Prefers the profile whose id matches selectId and otherwise takes the first one;
            // with an empty list the selection becomes null, which disables both buttons.
            ProfilesList.SelectedItem = profiles.FirstOrDefault(p => selectId.HasValue && p.Id == selectId.Value) ?? profiles.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // A failed load keeps the previous list and only shows the message.
            LoginError.Text = ex.Message;
        }
    }

    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LoginButton.IsEnabled = ProfilesList.SelectedItem is ProfileDescriptor;
        RecoveryButton.IsEnabled = ProfilesList.SelectedItem is ProfileDescriptor;
        // Resets the colour because a successful recovery switches LoginError to the success
        // brush.
        LoginError.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        LoginError.Text = string.Empty;
        PasswordInput.Clear();
        PasswordInput.Focus();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await LoginAsync();

    private async void RecoveryButton_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ProfileDescriptor profile)
        {
            return;
        }
        if (!profile.HasRecoveryKey)
        {
            MessageBox.Show(
                this,
                "โปรไฟล์นี้สร้างด้วย T-Sentinel รุ่นก่อนระบบ Recovery Key จึงยังไม่สามารถตั้งรหัสผ่านใหม่ได้ หากจำรหัสผ่านเดิมได้ ให้เข้าสู่ระบบแล้วสร้าง Recovery Key ในการตั้งค่า",
                "ยังไม่มี Recovery Key",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dialog = new RecoverProfileWindow(profile) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // The message is set after the reload because a selection change during the reload
            // clears LoginError.
            await ReloadProfilesAsync(profile.Id);
            LoginError.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            LoginError.Text = "ตั้งรหัสผ่านใหม่แล้ว กรุณากรอกรหัสผ่านใหม่เพื่อปลดล็อก";
            PasswordInput.Focus();
        }
    }

    private async void PasswordInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) await LoginAsync();
    }

    private async Task LoginAsync()
    {
        if (ProfilesList.SelectedItem is not ProfileDescriptor profile)
        {
            return;
        }
        if (string.IsNullOrEmpty(PasswordInput.Password))
        {
            LoginError.Text = "กรุณากรอกรหัสผ่าน";
            return;
        }

        SetBusy(true, "กำลังตรวจสอบและถอดกุญแจ...");
        try
        {
            Session = await _profiles.UnlockAsync(profile, PasswordInput.Password);
            // The profile remembers the UI language that was used last.
            if (!string.Equals(Session.State.Preferences.LanguageCode, DesktopLanguage.Code, StringComparison.OrdinalIgnoreCase))
            {
                Session.State.Preferences.LanguageCode = DesktopLanguage.Code;
                await Session.Storage.SaveStateAsync(Session.State);
            }
            PasswordInput.Clear();
            // Setting DialogResult closes this modal window and makes ShowDialog return true to
            // the caller, which can then read Session.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            LoginError.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            LoginError.Text = ex.Message;
            // Selecting the whole password lets the next keystrokes replace it.
            PasswordInput.SelectAll();
            PasswordInput.Focus();
        }
        finally
        {
            // Runs on success and on failure, so the controls and the button caption are always
            // restored after an attempt.
            SetBusy(false, "ปลดล็อกคลัง");
        }
    }

    private async void CreateProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!await CanAddProfileAsync())
        {
            return;
        }

        var dialog = new CreateProfileWindow { Owner = this };
        if (dialog.ShowDialog() == true && dialog.CreatedProfile is not null)
        {
            await ReloadProfilesAsync(dialog.CreatedProfile.Id);
        }
    }

    private async void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!await CanAddProfileAsync())
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "เลือกโฟลเดอร์คลัง T-Sentinel Vault",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var imported = await _profiles.ImportProfileAsync(dialog.FolderName);
            await ReloadProfilesAsync(imported.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "นำเข้าคลังไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UserGuide_Click(object sender, RoutedEventArgs e)
        => new UserGuideWindow { Owner = this }.ShowDialog();

    private async Task<bool> CanAddProfileAsync()
    {
        // The first profile can always be added; the Free limit applies only once a profile
        // exists.
        if (_knownProfiles.Count == 0)
        {
            return true;
        }

        var entitlements = new EntitlementService();
        // Entitlements are loaded one at a time and the loop stops at the first profile that
        // grants MultipleProfiles. For example, with two profiles where only the second has Pro,
        // two loads happen and adding is allowed.
        foreach (var existing in _knownProfiles)
        {
            var entitlement = await entitlements.LoadAsync(existing.Id);
            if (entitlement.Has(ProFeature.MultipleProfiles))
            {
                return true;
            }
        }

        MessageBox.Show(
            this,
            "แพ็กเกจ Free ใช้งานได้ 1 โปรไฟล์ คุณสามารถทดลอง Pro ฟรี 7 วันหรือซื้อ Pro จากโปรไฟล์ปัจจุบันเพื่อสร้างโปรไฟล์เพิ่มเติม",
            "แพ็กเกจ Free รองรับ 1 โปรไฟล์",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    private void SetBusy(bool busy, string buttonText)
    {
        ProfilesList.IsEnabled = !busy;
        PasswordInput.IsEnabled = !busy;
        // Re-enabling also requires a selected profile, so finishing a busy phase cannot enable
        // the buttons while nothing is selected.
        LoginButton.IsEnabled = !busy && ProfilesList.SelectedItem is ProfileDescriptor;
        RecoveryButton.IsEnabled = !busy && ProfilesList.SelectedItem is ProfileDescriptor;
        LoginButton.Content = buttonText;
    }
}
