/*
 * Lets the user start a purchase and pick up the resulting license. Buy_Click gets a checkout
 * address from the billing client, shows it in an owned checkout window and starts a background
 * poll, while Refresh_Click checks once on demand. Both paths refresh the license and pass it to
 * the entitlement service for validation. Refresh_Click always writes the result to the shared
 * session, while the poll writes it only for a Pro plan. Billing data loads once the window is
 * shown, and closing the window cancels any running poll.
 */
using System;
using System.Net.Http;
using System.Windows;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class PurchaseWindow : Window
{
    private readonly VaultSession _session;
    private readonly BillingClient _billing = new();
    private readonly EntitlementService _entitlements = new();

    /// <summary>
    /// Defaults keep UpdatePrice and Buy usable before LoadAsync replaces them with the loaded
    /// options.
    /// </summary>
    private BillingOptions _options = new();
    private ProductConfiguration? _product;
    /// <summary>
    /// Cancels the running poll; it is replaced on each Buy click and cancelled on close.
    /// </summary>
    private CancellationTokenSource? _pollCancellation;
    /// <summary>
    /// At most one checkout window at a time; it is cleared on close so the next Buy creates a new
    /// one.
    /// </summary>
    private InAppCheckoutWindow? _checkoutWindow;

    public PurchaseWindow(VaultSession session)
    {
        InitializeComponent();
        _session = session;
        BillingPeriodInput.SelectedIndex = 0;
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => _pollCancellation?.Cancel();
        // Shows the session's current plan before any network call.
        UpdateCurrentPlan();
    }

    private async Task LoadAsync()
    {
        try
        {
            _options = await _billing.LoadOptionsAsync();
            // Product data takes priority for the price; without it, UpdatePrice falls back to the
            // options' yearly price.
            _product = await _billing.GetProductAsync(_options);
            UpdatePrice();

            if (!_options.IsConfigured)
            {
                StatusText.Text = "โหมดเตรียมระบบ: ต้องกำหนด Licensing API และ Price Code ก่อนรับเงินจริง";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            // Uses the selected period's Tag, or "yearly" when nothing is selected or the Tag is
            // missing.
            var billingPeriod = (BillingPeriodInput.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "yearly";
            var checkoutUri = await _billing.CreateCheckoutSessionAsync(
                _options,
                _session.LicensingProfileId,
                billingPeriod);

            // An open checkout window is brought forward instead of opening a second one, and it
            // keeps the address it was first given.
            if (_checkoutWindow is not null && _checkoutWindow.IsLoaded)
            {
                _checkoutWindow.Activate();
            }
            else
            {
                _checkoutWindow = new InAppCheckoutWindow(checkoutUri)
                {
                    Owner = this
                };
                _checkoutWindow.Closed += (_, _) => _checkoutWindow = null;
                _checkoutWindow.Show();
            }

            StatusText.Text = "หน้าชำระเงินเปิดอยู่ใน T-Sentinel — เข้าสู่ระบบ QuadaTro แล้วเลือกเครดิต, QR PromptPay หรือบัตรได้ทันที";
            _pollCancellation?.Cancel();
            // The earlier poll is cancelled, and the new one also ends on its own after five
            // minutes.
            _pollCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // Not awaited, so SetBusy(false) runs at once while polling goes on.
            _ = PollForLicenseAsync(_pollCancellation.Token);
        }
        catch (Exception ex)
        {
            ShowBillingError(ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            var license = await _billing.RefreshLicenseAsync(_options, _session.LicensingProfileId);
            var entitlement = await _entitlements.StoreAndValidateAsync(license, _session.LicensingProfileId);
            // The session is updated even when the plan is not Pro, so the shown plan matches the
            // latest validation.
            _session.Entitlement = entitlement;
            UpdateCurrentPlan();

            if (entitlement.Plan != PlanTier.Pro)
            {
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
                StatusText.Text = "ขณะนี้เป็นช่วงทดลอง Pro — ยังไม่พบรายการซื้อ Pro ที่ยืนยันแล้ว";
                return;
            }

            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            StatusText.Text = "เปิดใช้ Pro สำเร็จแล้ว";
            // Setting DialogResult closes the window and reports success to a ShowDialog caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowBillingError(ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void BillingPeriod_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The constructor sets SelectedIndex before the window loads; this check skips that early
        // change.
        if (IsLoaded)
        {
            UpdatePrice();
        }
    }

    private void UpdatePrice()
    {
        ProPriceText.Text = _product?.AnnualPriceDisplay ?? _options.YearlyPriceDisplay;
    }

    private void UpdateCurrentPlan()
    {
        CurrentPlanText.Text = "แพ็กเกจปัจจุบัน: " + _session.Entitlement.StatusText;
    }

    private void SetBusy(bool busy)
    {
        BuyButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        BillingPeriodInput.IsEnabled = !busy;
    }

    private void ShowBillingError(Exception ex)
    {
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        // Network failures get a fixed message; other errors show their own message.
        StatusText.Text = ex is HttpRequestException
            ? "ติดต่อระบบชำระเงินไม่ได้ กรุณาตรวจสอบอินเทอร์เน็ตหรือ Licensing API"
            : ex.Message;
    }

    private async Task PollForLicenseAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // With a four-second wait before each check, at most 75 checks fit in the
                // five-minute limit; a cancel during the wait ends the loop through
                // OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(4), cancellationToken);
                var license = await _billing.RefreshLicenseAsync(_options, _session.LicensingProfileId, cancellationToken);
                var entitlement = await _entitlements.StoreAndValidateAsync(license, _session.LicensingProfileId, cancellationToken);
                // A non-Pro result leaves the session untouched and polling goes on.
                if (entitlement.Plan != PlanTier.Pro)
                {
                    continue;
                }

                _session.Entitlement = entitlement;
                // Dispatcher.Invoke runs the UI updates on the window's thread.
                Dispatcher.Invoke(() =>
                {
                    UpdateCurrentPlan();
                    StatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                    StatusText.Text = "ระบบยืนยันการซื้อแล้ว — เปิดใช้ Pro สำเร็จ";
                });
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (InvalidOperationException)
            {
                // Expected: payment has not been confirmed yet.
            }
            catch (HttpRequestException)
            {
                // Transient network issue; keep polling quietly.
            }
        }
    }
}
