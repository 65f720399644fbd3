/*
 * Shows one vault item at a time from a list. Each item is decrypted to a temporary file, and a
 * viewer is picked by kind. Images and small text files are read into memory and their file is
 * deleted at once, while audio, video and other kinds keep the file until the item changes or the
 * window closes. MoveAsync steps through the list with wrap-around, and the slide timer, the
 * Next/Previous buttons and the media end event all go through it. _loading stops loads from
 * overlapping, and _temporaryPath is the one record of a decrypted file still on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class PreviewWindow : Window
{
    private readonly VaultSession _session;
    private readonly IReadOnlyList<VaultItem> _items;
    /// <summary>
    /// Drives the image slideshow; ConfigureSlideTimer stops it whenever the current item is not an
    /// image or auto-advance is off.
    /// </summary>
    private readonly DispatcherTimer _slideTimer = new();
    private int _index;
    /// <summary>
    /// Path of the current item's decrypted copy on disk, or null when none remains; code that
    /// clears it deletes the file first.
    /// </summary>
    private string? _temporaryPath;
    /// <summary>
    /// True while LoadPreviewAsync runs; a second load or a move in that time is dropped, not
    /// queued.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Stays valid because the constructor clamps _index and MoveAsync steps it modulo the count.
    /// </summary>
    private VaultItem Current => _items[_index];

    public PreviewWindow(VaultSession session, VaultItem item)
        : this(session, new[] { item }, 0)
    {
    }

    public PreviewWindow(VaultSession session, IReadOnlyList<VaultItem> items, int startIndex = 0)
    {
        // An empty list is rejected because Current would have nothing to index.
        if (items.Count == 0)
        {
            throw new ArgumentException("ต้องมีไฟล์อย่างน้อยหนึ่งรายการ", nameof(items));
        }

        InitializeComponent();
        _session = session;
        _items = items;
        // Out-of-range starts are clamped: startIndex 7 with 3 items opens index 2, and -1 opens
        // index 0.
        _index = Math.Clamp(startIndex, 0, items.Count - 1);

        _slideTimer.Tick += async (_, _) =>
        {
            await MoveAsync(1);
        };
        ImageDurationInput.SelectionChanged += (_, _) => ConfigureSlideTimer();
        AutoAdvanceInput.Checked += (_, _) => ConfigureSlideTimer();
        AutoAdvanceInput.Unchecked += (_, _) => _slideTimer.Stop();
        // The first load waits for Loaded so the named viewer controls are ready.
        Loaded += async (_, _) => await LoadPreviewAsync();
        Closed += (_, _) => Cleanup();
    }

    private async Task LoadPreviewAsync()
    {
        if (_loading)
        {
            return;
        }

        _loading = true;
        // Clears the previous viewer and deletes any leftover temporary file before a new one is
        // created.
        ResetViewer();

        var item = Current;
        TitleText.Text = item.Name;
        // The position is shown 1-based, so index 0 of 12 items reads 1/12.
        MetaText.Text = $"{item.KindDisplay}  •  {item.SizeDisplay}  •  {_index + 1:N0}/{_items.Count:N0}";
        LoadingText.Text = DesktopLanguage.T("กำลังตรวจสอบและถอดรหัส...", "Verifying and decrypting...");
        LoadingProgress.Visibility = Visibility.Visible;
        LoadingProgress.Value = 0;
        LoadingPanel.Visibility = Visibility.Visible;

        // Export progress is a 0..1 fraction scaled to the bar's 0..100 range; Progress<T> reports
        // it on the thread that created it, here the UI thread.
        var progress = new Progress<double>(value => LoadingProgress.Value = value * 100);

        try
        {
            // The path is recorded before the export starts, so a close during the await can null
            // it and signal that the file is no longer wanted.
            var path = _temporaryPath = TempFileService.CreatePath(item.Name);
            await _session.Storage.ExportFileAsync(item, path, progress);
            // Closing the window during the export clears the path; the decrypted file is then
            // nobody's, so it is removed here instead of being shown.
            if (_temporaryPath != path)
            {
                TempFileService.TryDelete(path);
                return;
            }
            LoadingPanel.Visibility = Visibility.Collapsed;

            switch (item.Kind)
            {
                case VaultFileKind.Image:
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, which is what lets the temporary
                    // file be deleted right after.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(_temporaryPath);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    ImageViewer.Source = bitmap;
                    ImageViewer.Visibility = Visibility.Visible;
                    TempFileService.TryDelete(_temporaryPath);
                    _temporaryPath = null;
                    SecurityText.Text = DesktopLanguage.T("ภาพถูกถอดรหัสเข้าเฉพาะหน่วยความจำ", "The image was decrypted into memory only");
                    MediaControls.Visibility = Visibility.Visible;
                    ConfigureSlideTimer();
                    break;

                // Matches any kind other than Image (already taken above) whose extension supports
                // text preview and whose size is at most 8 × 1024 × 1024 = 8,388,608 bytes. It is
                // tried before the audio and video cases; larger files fall through to them.
                case var _ when FileTypeService.IsTextPreviewSupported(item.Extension) && item.Size <= 8L * 1024 * 1024:
                    TextViewer.Text = await File.ReadAllTextAsync(_temporaryPath);
                    TextViewer.Visibility = Visibility.Visible;
                    TempFileService.TryDelete(_temporaryPath);
                    _temporaryPath = null;
                    SecurityText.Text = DesktopLanguage.T("ข้อความถูกถอดรหัสเข้าเฉพาะหน่วยความจำ", "Text was decrypted into memory only");
                    break;

                case VaultFileKind.Audio:
                case VaultFileKind.Video:
                    // Media plays from the file, so the temporary path stays set until
                    // CleanupCurrent or ResetViewer deletes it.
                    MediaViewer.Source = new Uri(_temporaryPath);
                    MediaPanel.Visibility = Visibility.Visible;
                    MediaControls.Visibility = Visibility.Visible;
                    MediaViewer.Play();
                    break;

                default:
                    // The decrypted file stays on disk, so OpenExternal_Click can open it without
                    // decrypting again.
                    GenericIcon.Text = item.Icon;
                    GenericPanel.Visibility = Visibility.Visible;
                    break;
            }
        }
        catch (Exception ex)
        {
            // On failure the loading panel is reused as a message area with the progress bar
            // hidden.
            LoadingPanel.Visibility = Visibility.Visible;
            LoadingText.Text = DesktopLanguage.T("เปิดไฟล์ไม่สำเร็จ\n", "Could not open file\n") + ex.Message;
            LoadingProgress.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // Reset in finally so a failed load still allows navigation.
            _loading = false;
        }
    }

    private async Task MoveAsync(int direction)
    {
        // Does nothing while a load runs or when there is only one item.
        if (_loading || _items.Count < 2)
        {
            return;
        }

        _slideTimer.Stop();
        CleanupCurrent();
        // Adding Count before the modulo keeps the index non-negative: with 5 items, -1 from index
        // 0 gives (0 - 1 + 5) % 5 = 4, and +1 from 4 gives 0.
        _index = (_index + direction + _items.Count) % _items.Count;
        await LoadPreviewAsync();
    }


    private void ConfigureSlideTimer()
    {
        _slideTimer.Stop();
        // Only a multi-item list showing an image with auto-advance checked gets a running timer.
        if (Current.Kind != VaultFileKind.Image || AutoAdvanceInput.IsChecked != true || _items.Count < 2)
        {
            return;
        }

        // Falls back to 5 seconds when nothing is selected or the Tag is not an integer; a Tag of
        // "10" gives 10 seconds.
        var seconds = 5;
        if (ImageDurationInput.SelectedItem is System.Windows.Controls.ComboBoxItem selected
            && int.TryParse(selected.Tag?.ToString(), out var parsed))
        {
            seconds = parsed;
        }

        _slideTimer.Interval = TimeSpan.FromSeconds(seconds);
        _slideTimer.Start();
    }

    private void ResetViewer()
    {
        _slideTimer.Stop();
        try
        {
            MediaViewer.Stop();
            MediaViewer.Source = null;
        }
        catch
        {
            // Ignore media runtime shutdown errors.
        }

        ImageViewer.Source = null;
        TextViewer.Clear();
        ImageViewer.Visibility = Visibility.Collapsed;
        TextViewer.Visibility = Visibility.Collapsed;
        MediaPanel.Visibility = Visibility.Collapsed;
        GenericPanel.Visibility = Visibility.Collapsed;
        MediaControls.Visibility = Visibility.Collapsed;

        if (_temporaryPath is not null)
        {
            TempFileService.TryDelete(_temporaryPath);
        }

        _temporaryPath = null;
    }

    /// <summary>
    /// Writes a new decrypted copy to a path the user picks, apart from any temporary file the
    /// viewer holds.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var item = Current;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = DesktopLanguage.T("ส่งออกไฟล์ต้นฉบับ", "Export original file"),
            FileName = item.Name,
            Filter = string.IsNullOrWhiteSpace(item.Extension)
                ? "ทุกไฟล์|*.*"
                : $"ไฟล์ {item.Extension}|*{item.Extension}|ทุกไฟล์|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            await _session.Storage.ExportFileAsync(item, dialog.FileName);
            MessageBox.Show(this, DesktopLanguage.T("ส่งออกไฟล์เรียบร้อยแล้ว", "File exported successfully."), DesktopLanguage.T("เสร็จสิ้น", "Complete"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, DesktopLanguage.T("ส่งออกไม่สำเร็จ", "Export failed"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Reuses a temporary file that still exists (media and other kinds). Images and text
            // already deleted theirs, so they are decrypted again here and the path is tracked so
            // navigation or closing removes it.
            if (_temporaryPath is null || !File.Exists(_temporaryPath))
            {
                _temporaryPath = await _session.Storage.DecryptToTemporaryFileAsync(Current);
                SecurityText.Text = DesktopLanguage.T("ไฟล์ชั่วคราวจะถูกลบเมื่อปิดโปรแกรม (โปรแกรมภายนอกอาจยังเปิดไฟล์อยู่)", "The temporary file is deleted when this window closes (an external app may still have it open)");
            }

            // UseShellExecute lets the operating system open the file with the program associated
            // with its type.
            Process.Start(new ProcessStartInfo(_temporaryPath)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, DesktopLanguage.T("เปิดไฟล์ไม่สำเร็จ", "Could not open file"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // For images, Play restarts the slideshow, which still needs auto-advance to be checked.
        if (Current.Kind == VaultFileKind.Image)
        {
            ConfigureSlideTimer();
        }
        else
        {
            MediaViewer.Play();
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        _slideTimer.Stop();
        MediaViewer.Pause();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        _slideTimer.Stop();
        MediaViewer.Stop();
    }

    private async void Previous_Click(object sender, RoutedEventArgs e)
    {
        await MoveAsync(-1);
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        await MoveAsync(1);
    }

    private void MediaViewer_MediaOpened(object sender, RoutedEventArgs e)
    {
    }

    private async void MediaViewer_MediaEnded(object sender, RoutedEventArgs e)
    {
        // At the end of playback, auto-advance moves to the next item; otherwise the media loops
        // from the start.
        if (AutoAdvanceInput.IsChecked == true && _items.Count > 1)
        {
            await MoveAsync(1);
        }
        else
        {
            MediaViewer.Position = TimeSpan.Zero;
            MediaViewer.Play();
        }
    }


    /// <summary>
    /// Unlike ResetViewer, this leaves the panels as they are and only releases the media source
    /// and the temporary file.
    /// </summary>
    private void CleanupCurrent()
    {
        try
        {
            MediaViewer.Stop();
            MediaViewer.Source = null;
        }
        catch
        {
            // Ignore media runtime shutdown errors.
        }

        if (_temporaryPath is not null)
        {
            TempFileService.TryDelete(_temporaryPath);
        }

        _temporaryPath = null;
    }

    /// <summary>
    /// Runs on Closed; stopping the timer keeps further ticks from starting a load in a closed
    /// window.
    /// </summary>
    private void Cleanup()
    {
        _slideTimer.Stop();
        CleanupCurrent();
    }
}
