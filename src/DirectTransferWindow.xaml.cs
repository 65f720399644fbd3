using System.IO;
using System.Windows;
using System.Windows.Threading;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

/// <summary>
/// Transfer by code: the receiving device creates a code for its contact card and waits; the
/// sending device enters the code, encrypts .tshare packages for that card and uploads them.
/// </summary>
public partial class DirectTransferWindow : Window
{
    private readonly VaultSession _session;
    private readonly RecipientShareService _sharing = new();
    private readonly DirectTransferClient _transfer = new();
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private IReadOnlyList<VaultItem> _items;
    private BillingOptions? _options;
    private string? _receiveCode;
    private bool _checking;

    public DirectTransferWindow(VaultSession session, IReadOnlyList<VaultItem> items)
    {
        InitializeComponent();
        _session = session;
        _items = items;
        ItemsList.ItemsSource = _items;
        // Opened without a file, the window is most likely on the receiving device.
        Tabs.SelectedIndex = _items.Count == 0 ? 1 : 0;
        _pollTimer.Tick += async (_, _) => await CheckAsync();
        Closed += (_, _) => _pollTimer.Stop();
    }

    public DirectTransferWindow(VaultSession session, VaultItem? item) : this(session, item is null ? Array.Empty<VaultItem>() : new[] { item }) { }

    private async Task<BillingOptions> OptionsAsync() => _options ??= await new BillingClient().LoadOptionsAsync();

    private void ChooseItems_Click(object sender, RoutedEventArgs e)
    {
        var picker = new VaultItemPickerWindow(_session, DesktopLanguage.T("เลือกไฟล์ที่จะส่ง", "Choose files to send"), multiple: true) { Owner = this };
        if (picker.ShowDialog() != true) return;
        ItemsList.ItemsSource = _items = picker.SelectedVaultItems;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) { ShowStatus(DesktopLanguage.T("เลือกไฟล์ในคลังก่อนส่ง", "Choose a vault file first"), true); return; }
        // Refused before anything is decrypted; the client checks the finished packages again.
        if (_items.Sum(item => item.Size) > DirectTransferClient.MaxPackageBytes)
        {
            ShowStatus(DesktopLanguage.T("แพ็กเกจเข้ารหัสต้องมีขนาดไม่เกิน 20 MB", "The encrypted package must not exceed 20 MB"), true);
            return;
        }
        SetBusy(true);
        var packages = new List<string>();
        try
        {
            var options = await OptionsAsync();
            var contact = await _transfer.GetContactAsync(options, CodeInput.Text);
            foreach (var item in _items)
            {
                var done = packages.Count;
                packages.Add(TempFileService.CreatePath(Path.GetFileNameWithoutExtension(item.Name) + ".tshare"));
                await _sharing.CreatePackageAsync(_session, item, contact, packages[^1], new Progress<double>(p => SendProgress.Value = (done + p) / _items.Count * 100));
            }
            await _transfer.UploadAsync(options, CodeInput.Text, packages);
            _session.State.AddAudit("ส่งไฟล์ด้วยรหัส", string.Join(", ", _items.Select(item => item.Name)) + " → " + contact.DisplayName);
            await _session.Storage.SaveStateAsync(_session.State);
            // The fingerprint lets the user compare it with the one the receiving device shows.
            ShowStatus(DesktopLanguage.T($"ส่ง {_items.Count:N0} ไฟล์ถึง {contact.DisplayName} แล้ว • fingerprint {contact.Fingerprint}",
                $"Sent {_items.Count:N0} file(s) to {contact.DisplayName} • fingerprint {contact.Fingerprint}"), false);
        }
        catch (Exception ex)
        {
            SendProgress.Value = 0;
            ShowStatus(ex.Message, true);
        }
        finally
        {
            foreach (var package in packages) TempFileService.TryDelete(package);
            SetBusy(false);
        }
    }

    private async void CreateCode_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            var card = _sharing.OwnCard(_session);
            // A key pair made just now is saved before its public half leaves the machine, so
            // whatever is sent to it can still be opened after a restart.
            await _session.Storage.SaveStateAsync(_session.State);
            _receiveCode = await _transfer.RegisterAsync(await OptionsAsync(), card);
            ReceiveCodeText.Text = _receiveCode;
            CopyButton.IsEnabled = CheckButton.IsEnabled = true;
            ShowStatus(DesktopLanguage.T("กำลังรอไฟล์ • fingerprint ของเครื่องนี้ ", "Waiting for files • this device's fingerprint ") + card.Fingerprint, false);
            _pollTimer.Start();
        }
        catch (Exception ex) { ShowStatus(ex.Message, true); }
        finally { SetBusy(false); }
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(ReceiveCodeText.Text);

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        // Also resumes polling that an error stopped.
        _pollTimer.Start();
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        // A tick that comes while a check or import is still running is skipped.
        if (_receiveCode is null || _checking) return;
        _checking = true;
        IReadOnlyList<string>? packages = null;
        try
        {
            packages = await _transfer.ReceiveAsync(await OptionsAsync(), _receiveCode);
            if (packages is null) return;
            // The relay hands the packages out once, so the code is finished either way.
            _pollTimer.Stop();
            _receiveCode = null;
            CheckButton.IsEnabled = false;
            foreach (var package in packages)
            {
                var item = await _sharing.ImportPackageAsync(_session, package, null);
                _session.State.Items.Add(item);
                _session.State.AddAudit("รับไฟล์ด้วยรหัส", item.Name);
                await _session.Storage.SaveStateAsync(_session.State);
            }
            ShowStatus(DesktopLanguage.T($"รับ {packages.Count:N0} ไฟล์เข้าคลังเรียบร้อย", $"Received {packages.Count:N0} file(s) into the vault"), false);
        }
        catch (Exception ex)
        {
            // An expired code or a failing network would fail the same way every four seconds.
            _pollTimer.Stop();
            ShowStatus(ex.Message, true);
        }
        finally
        {
            if (packages is not null) foreach (var package in packages) TempFileService.TryDelete(package);
            _checking = false;
        }
    }

    private void SetBusy(bool busy) => ChooseButton.IsEnabled = SendButton.IsEnabled = CreateCodeButton.IsEnabled = !busy;

    private void ShowStatus(string text, bool error)
    {
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "DangerBrush" : "SuccessBrush");
        StatusText.Text = text;
    }
}
