/*
 * Shows a checkout page inside an embedded WebView2 browser. The constructor accepts only an HTTPS
 * URI on one fixed host and leaves browser setup to the Loaded event. The Loaded handler creates a
 * WebView2 profile under the product folder, turns off dev tools, menus, autofill and accelerator
 * keys, wires the navigation, popup and crash handlers, then navigates to the stored URI. Those
 * handlers report status in HostText, cancel non-HTTPS navigations and load HTTPS popups in the
 * same view. The buttons reload the page, clear cookies and restart checkout, or pass the URI to
 * the system shell.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TSentinelVault.Services;
using System.IO;
using System.Diagnostics;
using System.Windows;

namespace TSentinelVault;

public partial class InAppCheckoutWindow : Window
{
    private readonly Uri _checkoutUri;

    public InAppCheckoutWindow(Uri checkoutUri)
    {
        // Scheme and host are compared case-insensitively, and any other scheme or host throws
        // before InitializeComponent runs.
        if (!string.Equals(checkoutUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(checkoutUri.Host, "store.example", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Checkout URL ต้องเป็น HTTPS ของ store.example", nameof(checkoutUri));

        InitializeComponent();
        _checkoutUri = checkoutUri;
        Loaded += CheckoutWindow_Loaded;
        // CoreWebView2 is null until the Loaded handler finishes EnsureCoreWebView2Async, which is
        // why the button handlers test it before use.
        Closed += (_, _) => CheckoutBrowser.Dispose();
    }

    private async void CheckoutWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var userDataFolder = Path.Combine(AppPaths.ProductRoot, "WebView2");
            Directory.CreateDirectory(userDataFolder);
            // The profile's cookies and cache are stored in this folder, and that is the cookie
            // store SwitchAccount_Click clears.
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
            // Any failure from here on goes to the catch block, which keeps the loading panel
            // visible and shows the error message with the external-browser fallback.
            await CheckoutBrowser.EnsureCoreWebView2Async(environment);

            var settings = CheckoutBrowser.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;

            CheckoutBrowser.CoreWebView2.NavigationStarting += Browser_NavigationStarting;
            CheckoutBrowser.CoreWebView2.NavigationCompleted += Browser_NavigationCompleted;
            CheckoutBrowser.CoreWebView2.NewWindowRequested += Browser_NewWindowRequested;
            CheckoutBrowser.CoreWebView2.ProcessFailed += Browser_ProcessFailed;

            CheckoutBrowser.Visibility = Visibility.Visible;
            LoadingPanel.Visibility = Visibility.Collapsed;
            CheckoutBrowser.CoreWebView2.Navigate(_checkoutUri.AbsoluteUri);
        }
        catch (Exception ex)
        {
            LoadingText.Text = "เปิดหน้าชำระเงินในโปรแกรมไม่ได้: " + ex.Message;
            HostText.Text = "สามารถใช้ปุ่ม “เปิดในเบราว์เซอร์” เป็นช่องทางสำรองได้";
        }
    }

    private void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Relative or unparsable URIs and every non-HTTPS scheme are cancelled. Unlike the
        // constructor, this check allows any HTTPS host.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) ||
            !string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            HostText.Text = "บล็อกการนำทางที่ไม่ใช่ HTTPS";
            return;
        }
        HostText.Text = "เชื่อมต่อแบบ HTTPS · " + target.Host;
    }

    private void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
            HostText.Text = $"โหลดหน้าไม่สำเร็จ ({e.WebErrorStatus}) — กดโหลดใหม่หรือลองเปิดในเบราว์เซอร์";
    }

    private void Browser_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Setting Handled suppresses the separate popup window, so an HTTPS target opens in this
        // view and any other target is dropped.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var popupUri) &&
            string.Equals(popupUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            CheckoutBrowser.CoreWebView2.Navigate(popupUri.AbsoluteUri);
        }
    }

    private void Browser_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        HostText.Text = "ส่วนแสดงผลการชำระเงินหยุดทำงาน — กดโหลดใหม่หรือลองเปิดในเบราว์เซอร์";
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens while initialization is pending or after it failed.
        if (CheckoutBrowser.CoreWebView2 is not null) CheckoutBrowser.Reload();
    }

    private void SwitchAccount_Click(object sender, RoutedEventArgs e)
    {
        if (CheckoutBrowser.CoreWebView2 is null) return;
        // Clearing every cookie in this profile ends existing site logins before checkout restarts
        // at the original URI.
        CheckoutBrowser.CoreWebView2.CookieManager.DeleteAllCookies();
        HostText.Text = "ล้างการเข้าสู่ระบบเดิมแล้ว — กรุณาเข้าสู่ระบบด้วยบัญชีที่ต้องการผูก License";
        CheckoutBrowser.CoreWebView2.Navigate(_checkoutUri.AbsoluteUri);
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        // With UseShellExecute the OS opens the URL in the default browser, so this works even if
        // WebView2 never initialized.
        Process.Start(new ProcessStartInfo(_checkoutUri.AbsoluteUri) { UseShellExecute = true });
    }
}
