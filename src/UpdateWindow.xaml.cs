/*
 * Shows an available release and downloads, verifies and launches its installer, then shuts the
 * application down. Install_Click and the Closing handler coordinate through _busy, _launching and
 * _downloadCancellation. While a download runs, closing the window is held back and can instead
 * cancel the token, which ends the download with OperationCanceledException.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class UpdateWindow
{
    private readonly ApplicationUpdateInfo _update;
    private readonly ApplicationUpdateService _updates;
    private CancellationTokenSource? _downloadCancellation;
    private bool _busy;
    private bool _launching;

    public UpdateWindow(ApplicationUpdateInfo update, ApplicationUpdateService updates)
    {
        InitializeComponent();
        _update = update;
        _updates = updates;
        VersionText.Text = $"{FormatVersion(update.CurrentVersion)}  →  {update.Release.Version}";
        ReleaseNotesText.Text = string.IsNullOrWhiteSpace(update.Release.ReleaseNotes)
            ? "ปรับปรุงความปลอดภัย ความเสถียร และประสบการณ์ใช้งาน"
            : update.Release.ReleaseNotes.Trim();
        SizeText.Text = FileSizeFormatter.Format(update.Release.SizeBytes);
        PublishedText.Text = update.Release.PublishedUtc.ToLocalTime().ToString("d MMM yyyy HH:mm");
        RequiredBanner.Visibility = update.Release.Required ? Visibility.Visible : Visibility.Collapsed;
        FooterStatusText.Text = "ไฟล์คลังและการตั้งค่าจะคงอยู่หลังอัปเดต";
        Closing += UpdateWindow_Closing;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // _busy blocks a second click from starting another download while one is running.
        if (_busy) return;
        _busy = true;
        InstallButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        FooterStatusText.Text = string.Empty;
        // Each attempt gets a fresh token source, which the finally block disposes and clears.
        _downloadCancellation = new CancellationTokenSource();
        try
        {
            // Progress created on the UI thread posts its callbacks back to that thread, so the
            // handler can update controls directly.
            var progress = new Progress<UpdateDownloadProgress>(value =>
            {
                DownloadProgress.Value = value.Percentage;
                ProgressPercentText.Text = $"{value.Percentage:0}%";
                ProgressStatusText.Text = $"กำลังดาวน์โหลด {FileSizeFormatter.Format(value.ReceivedBytes)} จาก {FileSizeFormatter.Format(value.TotalBytes)}";
            });
            var installer = await _updates.DownloadAsync(_update, progress, _downloadCancellation.Token);
            ProgressStatusText.Text = "ตรวจสอบไฟล์สำเร็จ กำลังเปิดตัวติดตั้ง…";
            ProgressPercentText.Text = "100%";
            DownloadProgress.Value = 100;
            // Verification failure throws, which the general catch below reports.
            var verified = await _updates.VerifyFileAsync(installer, _update.Release, _downloadCancellation.Token);
            if (!verified)
                throw new InvalidDataException("ตรวจสอบตัวติดตั้งก่อนเปิดไม่สำเร็จ");
            // Set before launching so the finally block keeps the buttons disabled and the Closing
            // handler lets shutdown proceed; the catch clears it if the launch throws.
            _launching = true;
            ApplicationUpdateService.LaunchInstaller(installer);
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            FooterStatusText.Text = "ยกเลิกการดาวน์โหลดแล้ว";
        }
        catch (Exception ex)
        {
            // A launch that failed leaves the program running, so the buttons come back for a retry.
            _launching = false;
            FooterStatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "อัปเดตไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            _downloadCancellation?.Dispose();
            // Clearing the field stops the Closing handler from cancelling a disposed source.
            _downloadCancellation = null;
            if (!_launching)
            {
                InstallButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
            }
        }
    }

    private void UpdateWindow_Closing(object? sender, CancelEventArgs e)
    {
        // An idle window closes freely, and a launch in progress is not blocked. During a
        // download, the close is cancelled and the user is asked whether to stop it; the window
        // stays open until the cancellation finishes.
        if (!_busy || _launching) return;
        e.Cancel = true;
        if (MessageBox.Show(this, "ต้องการยกเลิกการดาวน์โหลดอัปเดตหรือไม่?", "กำลังดาวน์โหลด",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            _downloadCancellation?.Cancel();
    }

    private static string FormatVersion(Version version) => $"{version.Major}.{version.Minor}.{version.Build}";
}
