/*
 * Lets the signed-in user choose another visible profile as a decoy target and set or remove a
 * duress password for it through ProfileService. When the window loads, the target list is filled
 * with every profile except the session's own and hidden ones, and saving is blocked if none are
 * left. Save checks that a target is selected and that the two duress fields match before calling
 * ConfigureDuressAsync. Disable needs only the current password. SetBusy recomputes button states
 * from the selection and the session's HasDuressProfile flag.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class DuressSetupWindow : Window
{
    private readonly VaultSession _session;
    private readonly ProfileService _profiles = new();

    public DuressSetupWindow(VaultSession session)
    {
        InitializeComponent();
        _session = session;
        // Profiles are fetched after the window appears, so the list fills asynchronously and any
        // load error is shown in StatusText.
        Loaded += async (_, _) => await LoadProfilesAsync();
        DisableButton.IsEnabled = session.Profile.HasDuressProfile;
    }

    private async Task LoadProfilesAsync()
    {
        try
        {
            // The filter drops the session's own profile and any hidden profile, so a profile
            // already hidden as a decoy is never offered again.
            var targets = (await _profiles.LoadProfilesAsync(true))
                .Where(p => p.Id != _session.Profile.Id && !p.IsHidden)
                .ToList();
            TargetProfileInput.ItemsSource = targets;
            TargetProfileInput.SelectedItem = targets.FirstOrDefault();
            if (targets.Count == 0)
            {
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                StatusText.Text = "ต้องสร้างโปรไฟล์สำรองอีก 1 โปรไฟล์ก่อน แล้วจึงกลับมาตั้งค่าโหมดลวง";
                // SetBusy also keeps Save disabled while nothing is selected, which is the case
                // when the list is empty.
                SaveButton.IsEnabled = false;
            }
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The danger colour is set first so validation messages and caught exceptions both show in
        // it; only the success paths switch to SuccessBrush.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        if (TargetProfileInput.SelectedItem is not ProfileDescriptor target)
        {
            StatusText.Text = "กรุณาเลือกโปรไฟล์สำรอง";
            return;
        }
        if (DuressPasswordInput.Password != ConfirmPasswordInput.Password)
        {
            StatusText.Text = "รหัสลวงทั้งสองช่องไม่ตรงกัน";
            return;
        }
        SetBusy(true);
        try
        {
            await _profiles.ConfigureDuressAsync(_session, target.Id, CurrentPasswordInput.Password, TargetPasswordInput.Password, DuressPasswordInput.Password);
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            StatusText.Text = "ตั้งค่าโปรไฟล์ลวงแล้ว โปรไฟล์สำรองจะถูกซ่อนจากรายการและเปิดด้วยรหัสลวง";
            // SetBusy(false) in the finally block recomputes this from
            // _session.Profile.HasDuressProfile, so the button's final state follows that flag.
            DisableButton.IsEnabled = true;
            CurrentPasswordInput.Clear();
            TargetPasswordInput.Clear();
            DuressPasswordInput.Clear();
            ConfirmPasswordInput.Clear();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private async void Disable_Click(object sender, RoutedEventArgs e)
    {
        // An empty current password stops here, before the busy state or any service call.
        if (string.IsNullOrEmpty(CurrentPasswordInput.Password)) { StatusText.Text = "กรุณาใส่รหัสผ่านจริงของโปรไฟล์ปัจจุบัน"; return; }
        SetBusy(true);
        try
        {
            await _profiles.DisableDuressAsync(_session, CurrentPasswordInput.Password);
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            StatusText.Text = "ยกเลิกโหมดโปรไฟล์ลวงแล้ว";
            DisableButton.IsEnabled = false;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        // Save is enabled only when the window is idle and a ProfileDescriptor is selected.
        SaveButton.IsEnabled = !busy && TargetProfileInput.SelectedItem is ProfileDescriptor;
        DisableButton.IsEnabled = !busy && _session.Profile.HasDuressProfile;
        TargetProfileInput.IsEnabled = !busy;
    }
}
