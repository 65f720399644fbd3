/*
 * Shows the current session's vault items and runs every user action on them: importing,
 * exporting, deleting, thumbnails, folders, playlists, favorites, sharing and retention
 * confirmations. Most handlers that change data edit _session.State in memory, add an audit entry
 * and then call SaveAndRefreshAsync, which saves the state and rebuilds the navigation counts and
 * the visible list. Two lists, a card view and a details view, share one item collection and
 * mirror each other's selection. Dispatcher timers run the background work: a periodic purge and
 * entitlement recheck, an idle auto-lock and advertisement rotation for non-Pro plans. Locking
 * hides this window, asks for a new login and swaps in a fresh window bound to the new session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the items, folders, playlists and preferences in State and saves them through Storage.
    /// The Closed handler disposes it, so it must not be used after this window closes.
    /// </summary>
    private readonly VaultSession _session;
    /// <summary>
    /// The single source for both CardsList and DetailsList. RefreshView clears and refills it, so
    /// both views always show the same filtered, ordered items.
    /// </summary>
    private readonly ObservableCollection<VaultItem> _visibleItems = [];

    private readonly DispatcherTimer _maintenanceTimer;
    private readonly DispatcherTimer _autoLockTimer;
    private readonly DispatcherTimer _adRotationTimer;
    /// <summary>
    /// The navigation filters that RefreshView combines with AND, together with the search text.
    /// Each navigation handler clears the filters it does not set, so only one of kind/favorites,
    /// folder or playlist is active at a time.
    /// </summary>
    private VaultFileKind? _kindFilter;
    private Guid? _folderFilter;
    private Guid? _playlistFilter;
    private bool _favoritesOnly;
    /// <summary>
    /// Blocks re-entry into LockApplicationAsync while its login dialog is open. Both branches of
    /// that method close this window, so the flag is never cleared.
    /// </summary>
    private bool _locking;
    /// <summary>
    /// Set when the user closes the retention banner. It keeps the banner hidden until the
    /// retention reminder window returns true.
    /// </summary>
    private bool _reminderDismissed;
    private readonly RecipientShareService _sharing = new();
    private readonly BillingClient _billing = new();
    private readonly AdvertisementService _advertising = new();
    private readonly EntitlementService _entitlements = new();
    private readonly ApplicationUpdateService _updates = new();
    /// <summary>
    /// Updated on every preview mouse-down and key-down. CheckAutoLockAsync compares it with the
    /// auto-lock minutes, so mouse movement or wheel scrolling alone does not count as activity.
    /// </summary>
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    /// <summary>
    /// Starts at MinValue so a maintenance tick that comes before any refresh attempt always passes
    /// the 30-minute check.
    /// </summary>
    private DateTime _lastEntitlementRefreshAttemptUtc = DateTime.MinValue;
    private BillingOptions _billingOptions = new();
    private ProductConfiguration? _productConfiguration;
    private IReadOnlyList<AdvertisementDisplay> _advertisements = Array.Empty<AdvertisementDisplay>();
    private AdvertisementDisplay? _currentAdvertisement;
    /// <summary>
    /// Ids of advertisements dismissed during this window's lifetime, compared ignoring case.
    /// ShowNextAdvertisement skips them. A window created after a lock starts with an empty set.
    /// </summary>
    private readonly HashSet<string> _dismissedAdvertisements = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at -1 so the first ShowNextAdvertisement increments it to index 0.
    /// </summary>
    private int _advertisementIndex = -1;
    /// <summary>
    /// Cancels a pending advertisement image download when another ad is shown, when the ads reload
    /// or when the window closes.
    /// </summary>
    private CancellationTokenSource? _adImageCancellation;
    /// <summary>
    /// Set when the built-in upgrade banner, shown when no advertisements are loaded, is dismissed.
    /// It keeps that banner hidden for the rest of this window's life.
    /// </summary>
    private bool _fallbackAdvertisementDismissed;
    /// <summary>
    /// Limits the startup update dialog to one showing per window instance.
    /// </summary>
    private bool _updatePromptShown;
    /// <summary>
    /// True while code copies the selection between the two lists. ItemSelection_Changed then
    /// ignores the SelectionChanged events caused by its own writes instead of bouncing them back
    /// and forth.
    /// </summary>
    private bool _syncingSelection;
    /// <summary>
    /// Builds the window but starts no timers. Loaded starts the maintenance and auto-lock timers,
    /// and RefreshAdvertisementsAsync starts the ad timer only when there is more than one ad to
    /// rotate.
    /// </summary>
    public MainWindow(VaultSession session)
    {
        // The language is set before InitializeComponent, so the markup is built after it has been
        // applied.
        DesktopLanguage.Set(session.State.Preferences.LanguageCode, true);
        InitializeComponent();
        _session = session;
        // Both lists bind the same collection, so a single refill in RefreshView updates both
        // views.
        CardsList.ItemsSource = _visibleItems;
        DetailsList.ItemsSource = _visibleItems;
        ProfileInitialText.Text = session.Profile.Initial;
        VaultPathText.Text = session.Profile.VaultPath;
        VaultPathText.ToolTip = session.Profile.VaultPath;
        // The plan badge first reflects the entitlement the session already holds.
        // RefreshOnlineEntitlementAsync may change it after the window loads.
        UpdatePlanUi();

        // The attempt time is recorded before any network call, so a failed refresh also waits 30
        // minutes. For example, a refresh that fails at 10:00 is skipped on the ticks at 10:01 to
        // 10:29 and retried at the 10:30 tick.
        _maintenanceTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _maintenanceTimer.Tick += async (_, _) =>
        {
            if (!_session.IsRelocating) await PurgeExpiredAsync(false);
            if (DateTime.UtcNow - _lastEntitlementRefreshAttemptUtc >= TimeSpan.FromMinutes(30))
                await RefreshOnlineEntitlementAsync();
        };
        // Idle time is only checked every 15 seconds, so a lock can happen up to about 15 seconds
        // after the limit is reached.
        _autoLockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _autoLockTimer.Tick += async (_, _) => await CheckAutoLockAsync();
        // This interval is a placeholder value. RefreshAdvertisementsAsync replaces it with the
        // configured rotation time, clamped to the range 15–300 seconds.
        _adRotationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _adRotationTimer.Tick += (_, _) => ShowNextAdvertisement();
        PreviewMouseDown += (_, _) => _lastActivityUtc = DateTime.UtcNow;
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// The steps run in a set order. Preferences are applied first, because the view mode decides
    /// which list SelectedItems reads. The initial purge uses notify=true, so deletions are
    /// reported in a message box. The entitlement refresh runs before the timers start, so the
    /// first maintenance tick does not repeat it. The update check is started without being awaited
    /// and handles its own exceptions.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyPreferences();
        ReloadNavigation();
        RefreshView();
        await PurgeExpiredAsync(true);
        await RefreshOnlineEntitlementAsync();
        _maintenanceTimer.Start();
        _autoLockTimer.Start();
        _ = CheckForUpdateOnStartupAsync();
    }

    /// <summary>
    /// Also runs when a lock swaps windows. In that case it stops this window's timers and disposes
    /// the old session, while the new window keeps its own session.
    /// </summary>
    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _maintenanceTimer.Stop();
        _autoLockTimer.Stop();
        _adRotationTimer.Stop();
        _adImageCancellation?.Cancel();
        _adImageCancellation?.Dispose();
        _advertising.Dispose();
        _updates.Dispose();
        _session.Dispose();
    }

    /// <summary>
    /// The dialog appears only when an update is found, no prompt has been shown yet and the window
    /// is still visible. A window hidden by a lock therefore gets no prompt. Every exception is
    /// swallowed here.
    /// </summary>
    private async Task CheckForUpdateOnStartupAsync()
    {
        try
        {
            var update = await _updates.CheckAsync();
            if (update == null || _updatePromptShown || !IsVisible) return;
            _updatePromptShown = true;
            new UpdateWindow(update, _updates) { Owner = this }.ShowDialog();
        }
        catch
        {
            // Startup update checks must never block access to the user's encrypted vault.
        }
    }

    /// <summary>
    /// Rebuilds each folder's indented label and item count, rebinds the folder and playlist lists
    /// and recomputes the totals shown in the sidebar.
    /// </summary>
    private void ReloadNavigation()
    {
        foreach (var folder in _session.State.Folders)
        {
            var depth = 0;
            var parentId = folder.ParentId;
            // Depth is how many parent links lead up from the folder. The limit of 8 also ends the
            // walk if the parent links never reach null.
            while (parentId != null && depth < 8)
            {
                depth++;
                // If the parent id matches no folder, the lookup returns null and the walk stops
                // at the current depth.
                parentId = _session.State.Folders.FirstOrDefault(item => item.Id == parentId)?.ParentId;
            }
            var descendants = VaultFolderService.GetDescendantIds(folder.Id, _session.State.Folders);
            // Counts items whose FolderId is in the set that VaultFolderService.GetDescendantIds
            // returns for this folder. RefreshView uses the same set to filter a selected folder.
            var directAndChildCount = _session.State.Items.Count(item => item.FolderId != null && descendants.Contains(item.FolderId.Value));
            // Each depth level adds one ideographic space (U+3000) and any non-root folder gets an
            // arrow prefix. For example, a folder two levels down holding 1234 items becomes two
            // spaces, "↳ ", its name and "(1,234)".
            folder.NavigationDisplay = $"{new string('\u3000', depth)}{(depth > 0 ? "↳ " : string.Empty)}{folder.Name}  ({directAndChildCount:N0})";
        }
        // Sorting by full path puts a parent before its children, because the parent's path is a
        // prefix of theirs.
        FolderList.ItemsSource = _session.State.Folders.OrderBy(f => VaultFolderService.GetPath(f, _session.State.Folders)).ToList();
        PlaylistList.ItemsSource = _session.State.Playlists.OrderBy(p => p.Name).ToList();
        TotalCountText.Text = _session.State.Items.Count.ToString("N0");
        TotalSizeText.Text = FileSizeFormatter.Format(_session.State.Items.Sum(i => i.Size));
        // UpdateRetentionReminderUi, called at the end of this method, replaces this value with
        // the count of upcoming reminders.
        RetentionCountText.Text = _session.State.Items.Count(i => i.ConfirmEveryDays != null).ToString("N0");
        PlaylistCountText.Text = _session.State.Playlists.Count.ToString("N0");
        UpdateRetentionReminderUi();
    }

    /// <summary>
    /// Builds a lazy query from the active filters and the search text, then refills _visibleItems
    /// with the newest imports first. It keeps the selection by item id across the refill.
    /// </summary>
    private void RefreshView()
    {
        IEnumerable<VaultItem> items = _session.State.Items;
        if (_kindFilter != null) items = items.Where(i => i.Kind == _kindFilter);
        if (_favoritesOnly) items = items.Where(i => i.IsFavorite);
        if (_folderFilter != null)
        {
            var folderIds = VaultFolderService.GetDescendantIds(_folderFilter.Value, _session.State.Folders);
            items = items.Where(i => i.FolderId is { } id && folderIds.Contains(id));
        }
        if (_playlistFilter != null)
        {
            var playlist = _session.State.Playlists.FirstOrDefault(p => p.Id == _playlistFilter);
            // If the selected playlist no longer exists, the id set is empty and the view shows no
            // items.
            var ids = playlist?.ItemIds.ToHashSet() ?? [];
            items = items.Where(i => ids.Contains(i.Id));
        }
        var search = SearchInput.Text.Trim();
        if (!string.IsNullOrWhiteSpace(search))
        {
            items = VaultSearchService.Filter(items, search, _session.State.Folders, _session.State.Playlists);
        }

        // The ids are captured before Clear, because clearing the collection also removes the
        // items from both lists' selections.
        var selectedIds = SelectedItems.Select(item => item.Id).ToHashSet();
        _visibleItems.Clear();
        foreach (var item in items.OrderByDescending(i => i.ImportedUtc)) _visibleItems.Add(item);
        EmptyItemsPanel.Visibility = _visibleItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The selection is copied back only for items that are still visible, into both lists at
        // once, with the sync flag set so ItemSelection_Changed does not react.
        if (selectedIds.Count > 0)
        {
            _syncingSelection = true;
            CardsList.SelectedItems.Clear();
            DetailsList.SelectedItems.Clear();
            foreach (var item in _visibleItems.Where(item => selectedIds.Contains(item.Id)))
            {
                CardsList.SelectedItems.Add(item);
                DetailsList.SelectedItems.Add(item);
            }
            _syncingSelection = false;
        }
        UpdateSelectionUi();
        // Without a search, the status shows visible items against total items. With a search, it
        // shows the match count and the search term.
        StatusText.Text = string.IsNullOrWhiteSpace(search) ? $"แสดง {_visibleItems.Count:N0} จาก {_session.State.Items.Count:N0} ไฟล์" : $"พบ {_visibleItems.Count:N0} ไฟล์จากคำค้นหา “{search}”";
    }

    /// <summary>
    /// Reads whichever list is visible. The two lists are kept in step, but the hidden list's
    /// selection is not consulted.
    /// </summary>
    private VaultItem? SelectedItem => (CardsList.Visibility == Visibility.Visible ? CardsList.SelectedItem : DetailsList.SelectedItem) as VaultItem;

    /// <summary>
    /// Copied into an array, so callers that delete or change items work on a fixed snapshot and
    /// are not affected by later list changes.
    /// </summary>
    private IReadOnlyList<VaultItem> SelectedItems => (CardsList.Visibility == Visibility.Visible
        ? CardsList.SelectedItems
        : DetailsList.SelectedItems).Cast<VaultItem>().ToArray();

    /// <summary>
    /// Fills the details panel for a single item, or shows the no-selection panel when given null.
    /// </summary>
    private void UpdateDetails(VaultItem? item)
    {
        NoSelectionPanel.Visibility = item == null ? Visibility.Visible : Visibility.Collapsed;
        SelectedDetailsPanel.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
        if (item == null) return;
        SelectedNameText.Text = item.Name;
        SelectedMetaText.Text = $"{item.KindDisplay}  •  {item.SizeDisplay}\nนำเข้า {item.ImportedUtc.ToLocalTime():d MMM yyyy HH:mm}";
        SelectedProtectionText.Text = item.ProtectionDisplay;
        SelectedDescriptionText.Text = string.IsNullOrWhiteSpace(item.Description) ? "ยังไม่มีคำอธิบาย" : item.Description;
        // An empty description uses the muted brush, so the placeholder text looks different from
        // real content.
        SelectedDescriptionText.Foreground = string.IsNullOrWhiteSpace(item.Description) ? (Brush)FindResource("MutedBrush") : (Brush)FindResource("InkBrush");
        SelectedRetentionText.Text = item.RetentionDisplay;
        // The keep-alive button is shown only for items that have a confirmation interval.
        KeepAliveButton.Visibility = item.ConfirmEveryDays.HasValue ? Visibility.Visible : Visibility.Collapsed;
        // The remove-from-playlist button is shown only while a playlist filter is active, because
        // RemoveFromPlaylist_Click needs that filter.
        RemoveFromPlaylistButton.Visibility = _playlistFilter.HasValue ? Visibility.Visible : Visibility.Collapsed;
        // A null card image hides the cover and shows the fallback logo.
        var image = item.CardImageBase64;
        SelectedCoverImage.Source = ImageAssetService.FromBase64(image);
        SelectedCoverImage.Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
        SelectedFallbackLogo.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The button's Tag picks the filter. A tag that parses as a VaultFileKind sets the kind
    /// filter; any other tag clears it. "Favorite" turns on favorites-only, and no tag at all falls
    /// back to "All".
    /// </summary>
    private void NavFilter_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as Button)?.Tag?.ToString() ?? "All";
        _kindFilter = Enum.TryParse<VaultFileKind>(tag, out var kind) ? kind : null;
        _favoritesOnly = tag == "Favorite";
        _folderFilter = null;
        _playlistFilter = null;
        // Clearing these selections raises their SelectionChanged events, and those handlers
        // return early because SelectedItem is then null.
        FolderList.SelectedItem = null;
        PlaylistList.SelectedItem = null;
        PageTitleText.Text = tag switch
        {
            "Favorite" => "รายการโปรด",
            "Image" => "รูปภาพ",
            "Video" => "วิดีโอ",
            "Audio" => "เพลงและเสียง",
            "Document" => "เอกสาร",
            "Archive" => "ไฟล์บีบอัด",
            "Other" => "ไฟล์อื่นๆ",
            _ => "ไฟล์ทั้งหมด"
        };
        PageSubtitleText.Text = "กรองไฟล์ตามประเภทและค้นหาจากชื่อหรือคำอธิบาย";
        RefreshView();
    }

    /// <summary>
    /// Returns when the selection becomes null, for example when another handler clears it, so the
    /// filters it set are not reset by that clearing.
    /// </summary>
    private void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FolderList.SelectedItem is not VaultFolder folder) return;
        _folderFilter = folder.Id;
        _playlistFilter = null;
        _kindFilter = null;
        _favoritesOnly = false;
        PlaylistList.SelectedItem = null;
        // The page title is the folder icon followed by its full path, so nested folders show
        // where they sit.
        PageTitleText.Text = folder.Icon + "  " + VaultFolderService.GetPath(folder, _session.State.Folders);
        PageSubtitleText.Text = string.IsNullOrWhiteSpace(folder.Description) ? "ไฟล์ในหมวดหมู่นี้" : folder.Description;
        RefreshView();
    }

    private void PlaylistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mirrors the folder handler: a null selection is ignored, and choosing a playlist clears
        // the folder, kind and favorites filters.
        if (PlaylistList.SelectedItem is not VaultPlaylist playlist) return;
        _playlistFilter = playlist.Id;
        _folderFilter = null;
        _kindFilter = null;
        _favoritesOnly = false;
        FolderList.SelectedItem = null;
        PageTitleText.Text = "☷  " + playlist.Name;
        PageSubtitleText.Text = string.IsNullOrWhiteSpace(playlist.Description) ? "รายการไฟล์ที่บันทึกไว้" : playlist.Description;
        RefreshView();
    }

    /// <summary>
    /// The placeholder visibility is updated at once. The list refresh waits for IsLoaded, because
    /// TextChanged can fire while the markup loads, before the session is assigned; Loaded then
    /// refreshes the view itself.
    /// </summary>
    private void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchInput.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (IsLoaded) RefreshView();
    }

    /// <summary>
    /// Every key press counts as activity. Ctrl+F, with no other modifier, moves focus to the
    /// search box and selects its text.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        _lastActivityUtc = DateTime.UtcNow;
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchInput.Focus();
            SearchInput.SelectAll();
            e.Handled = true;
        }
    }

    private async void ImportFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "เลือกไฟล์ที่จะเก็บในคลัง", Filter = "ทุกไฟล์|*.*", Multiselect = true };
        if (dialog.ShowDialog(this) == true) await ImportFilesAsync(dialog.FileNames);
    }

    /// <summary>
    /// Removes paths that are missing or not files and removes case-insensitive duplicates, then
    /// encrypts the files one by one into the current folder filter. State is saved once at the
    /// end.
    /// </summary>
    private async Task ImportFilesAsync(IEnumerable<string> paths)
    {
        var files = paths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count == 0) return;
        SetBusy(true, "กำลังเข้ารหัสและนำเข้า", string.Empty);
        var imported = 0;
        try
        {
            for (var index = 0; index < files.Count; index++)
            {
                var path = files[index];
                BusyDetailText.Text = $"{index + 1}/{files.Count}  {Path.GetFileName(path)}";
                // Maps one file's progress onto overall progress. For example, with 4 files, the
                // third file (index 2) at half done gives (2 + 0.5) / 4 × 100 = 62.5%.
                var progress = new Progress<double>(p => BusyProgress.Value = (index + p) / files.Count * 100);
                // The encryption scope depends on the plan: profile-bound encryption ties the file
                // to this Windows account, otherwise it is tied to this machine.
                var scope = _session.Entitlement.Has(ProFeature.ProfileBoundEncryption)
                    ? VaultEncryptionScope.ThisWindowsAccount
                    : VaultEncryptionScope.ThisMachine;
                var item = await _session.Storage.ImportFileAsync(path, _folderFilter, scope, progress);
                if (_session.Entitlement.Has(ProFeature.VisualThumbnails) && item.Kind is VaultFileKind.Image or VaultFileKind.Video)
                {
                    // The thumbnail is made from the original source path, not from a decrypted
                    // copy.
                    item.AutoThumbnailBase64 = ShellThumbnailService.TryCreateThumbnailBase64(path, 360);
                }
                _session.State.Items.Add(item);
                _session.State.AddAudit("นำเข้าไฟล์", item.Name + " (" + item.SizeDisplay + ")");
                imported++;
            }
            // Items are added to State one at a time, so if a later file fails, the earlier ones
            // are still in memory for the save in the catch block.
            await _session.Storage.SaveStateAsync(_session.State);
            StatusText.Text = $"นำเข้า {imported:N0} ไฟล์เรียบร้อย";
        }
        catch (Exception ex)
        {
            if (imported > 0)
            {
                // An error from this save is swallowed, so the message box reports the import
                // error rather than the save error.
                try { await _session.Storage.SaveStateAsync(_session.State); } catch { /* preserve the original failure */ }
            }
            MessageBox.Show(this, $"นำเข้าแล้ว {imported} ไฟล์ ก่อนพบข้อผิดพลาด\n\n{ex.Message}", "นำเข้าไม่สมบูรณ์", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success and failure alike, so the busy overlay always goes away and the
            // sidebar and list show whatever was imported.
            SetBusy(false, string.Empty, string.Empty);
            ReloadNavigation();
            RefreshView();
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they are shown as a copy operation.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // Directories in the drop are filtered out by the File.Exists check in ImportFilesAsync.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await ImportFilesAsync(paths);
    }

    private async void CreateFolder_Click(object sender, RoutedEventArgs e)
    {
        // The current folder filter is passed to the editor. The new folder is added to State only
        // when the dialog returns true.
        var editor = new FolderEditorWindow(_session, _session.State.Folders, null, _folderFilter) { Owner = this };
        if (editor.ShowDialog() != true) return;
        _session.State.Folders.Add(editor.Folder);
        _session.State.AddAudit("สร้างหมวดหมู่", editor.Folder.Name);
        await SaveAndRefreshAsync();
    }

    private async void EditFolder_Click(object sender, RoutedEventArgs e)
    {
        if (FolderList.SelectedItem is not VaultFolder folder)
        {
            MessageBox.Show(this, "กรุณาเลือกหมวดหมู่ที่ต้องการแก้ไข", "ยังไม่ได้เลือก", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The selected folder object itself is passed to the editor. This handler only audits and
        // saves it afterwards.
        var editor = new FolderEditorWindow(_session, _session.State.Folders, folder) { Owner = this };
        if (editor.ShowDialog() != true) return;
        _session.State.AddAudit("แก้ไขหมวดหมู่", folder.Name);
        await SaveAndRefreshAsync();
    }

    /// <summary>
    /// Deleting a folder keeps its contents: items stored directly in it and its direct subfolders
    /// move up to its parent, or become uncategorized when it is a root folder.
    /// </summary>
    private async void DeleteFolder_Click(object sender, RoutedEventArgs e)
    {
        if (FolderList.SelectedItem is not VaultFolder folder) return;
        var itemsInFolder = _session.State.Items.Count(i => i.FolderId == folder.Id);
        // The count in the message covers only items stored directly in the folder, not those
        // inside its subfolders.
        var confirm = MessageBox.Show(this, $"ลบหมวดหมู่ “{folder.Name}” หรือไม่?\nไฟล์ {itemsInFolder:N0} รายการและอัลบั้มย่อยจะย้ายขึ้นไปที่ {(folder.ParentId is { } parentId ? VaultFolderService.GetPath(_session.State.Folders.First(parent => parent.Id == parentId), _session.State.Folders) : "ไม่จัดหมวดหมู่")}", "ยืนยันการลบหมวดหมู่", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        // Reparenting happens before removal, so no item or subfolder is left pointing at the
        // removed folder's id.
        foreach (var item in _session.State.Items.Where(i => i.FolderId == folder.Id)) item.FolderId = folder.ParentId;
        foreach (var child in _session.State.Folders.Where(child => child.ParentId == folder.Id)) child.ParentId = folder.ParentId;
        _session.State.Folders.Remove(folder);
        // Only the folder filter is cleared; the kind, favorites and playlist filters were already
        // cleared when this folder was selected.
        _folderFilter = null;
        _session.State.AddAudit("ลบหมวดหมู่", folder.Name);
        PageTitleText.Text = "ไฟล์ทั้งหมด";
        await SaveAndRefreshAsync();
    }

    private async void CreatePlaylist_Click(object sender, RoutedEventArgs e)
    {
        var editor = new PlaylistEditorWindow(_session, null) { Owner = this };
        if (editor.ShowDialog() != true) return;
        _session.State.Playlists.Add(editor.Playlist);
        _session.State.AddAudit("สร้างเพลย์ลิสต์", editor.Playlist.Name);
        await SaveAndRefreshAsync();
    }

    private async void EditPlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistList.SelectedItem is not VaultPlaylist playlist)
        {
            MessageBox.Show(this, "กรุณาเลือกเพลย์ลิสต์ที่ต้องการแก้ไข", "ยังไม่ได้เลือก", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var editor = new PlaylistEditorWindow(_session, playlist) { Owner = this };
        if (editor.ShowDialog() != true) return;
        _session.State.AddAudit("แก้ไขเพลย์ลิสต์", playlist.Name);
        await SaveAndRefreshAsync();
    }

    private async void DeletePlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistList.SelectedItem is not VaultPlaylist playlist) return;
        var confirm = MessageBox.Show(this, "ลบเพลย์ลิสต์ “" + playlist.Name + "” หรือไม่?\nไฟล์ในคลังจะไม่ถูกลบ", "ยืนยันการลบเพลย์ลิสต์", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        // Only the playlist and its id list are removed; no vault items are deleted.
        _session.State.Playlists.Remove(playlist);
        _playlistFilter = null;
        _session.State.AddAudit("ลบเพลย์ลิสต์", playlist.Name);
        PageTitleText.Text = "ไฟล์ทั้งหมด";
        await SaveAndRefreshAsync();
    }

    /// <summary>
    /// Copies the selection of the list that raised the event onto the other list, then updates the
    /// batch count and the details panel.
    /// </summary>
    private void ItemSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection) return;
        if (sender is not ListBox source) return;
        var target = ReferenceEquals(sender, CardsList) ? DetailsList : CardsList;
        _syncingSelection = true;
        target.SelectedItems.Clear();
        foreach (VaultItem item in source.SelectedItems) target.SelectedItems.Add(item);
        _syncingSelection = false;
        UpdateSelectionUi();
    }

    /// <summary>
    /// The details panel shows an item only when exactly one item is selected; zero or several show
    /// the no-selection panel.
    /// </summary>
    private void UpdateSelectionUi()
    {
        var selection = SelectedItems;
        BatchCountText.Text = selection.Count == 0
            ? DesktopLanguage.T("เลือกได้หลายไฟล์ด้วย Ctrl/Shift", "Select multiple files with Ctrl/Shift")
            : DesktopLanguage.T($"เลือก {selection.Count:N0} ไฟล์", $"{selection.Count:N0} files selected");
        UpdateDetails(selection.Count == 1 ? selection[0] : null);
    }

    private void SelectVisible_Click(object sender, RoutedEventArgs e)
    {
        // Selects every visible item in the list currently shown, and that list's change handler
        // mirrors it to the other list.
        var list = CardsList.Visibility == Visibility.Visible ? CardsList : DetailsList;
        list.SelectAll();
    }

    private async void BatchEdit_Click(object sender, RoutedEventArgs e)
    {
        var selection = SelectedItems;
        if (!RequireBatchSelection(selection)) return;
        var editor = new BatchEditWindow(_session, selection) { Owner = this };
        if (editor.ShowDialog() == true) await SaveAndRefreshAsync();
    }

    /// <summary>
    /// If any selected item is not a favorite, all become favorites; only when every one is already
    /// a favorite are they all unmarked. For example, 2 favorites and 1 non-favorite become 3
    /// favorites, and 3 favorites become 0.
    /// </summary>
    private async void BatchFavorite_Click(object sender, RoutedEventArgs e)
    {
        var items = SelectedItems;
        if (!RequireBatchSelection(items)) return;
        var favorite = items.Any(item => !item.IsFavorite);
        foreach (var item in items)
        {
            item.IsFavorite = favorite;
            item.ModifiedUtc = DateTime.UtcNow;
        }
        _session.State.AddAudit(favorite ? "เพิ่มรายการโปรดหลายไฟล์" : "นำรายการโปรดออกหลายไฟล์", $"{items.Count:N0} ไฟล์");
        await SaveAndRefreshAsync();
    }

    private async void BatchPlaylist_Click(object sender, RoutedEventArgs e)
    {
        var items = SelectedItems;
        if (!RequireBatchSelection(items)) return;
        if (_session.State.Playlists.Count == 0)
        {
            MessageBox.Show(this, "กรุณาสร้างเพลย์ลิสต์ก่อน", "ยังไม่มีเพลย์ลิสต์", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var chooser = new AddToPlaylistWindow(_session.State.Playlists) { Owner = this };
        if (chooser.ShowDialog() != true || chooser.SelectedPlaylist == null) return;
        foreach (var item in items)
        {
            // Ids already in the playlist are skipped, so it holds no duplicates. The audit count
            // still includes every selected item.
            if (!chooser.SelectedPlaylist.ItemIds.Contains(item.Id)) chooser.SelectedPlaylist.ItemIds.Add(item.Id);
        }
        _session.State.AddAudit("เพิ่มหลายไฟล์ในเพลย์ลิสต์", $"{items.Count:N0} ไฟล์ → {chooser.SelectedPlaylist.Name}");
        await SaveAndRefreshAsync();
    }

    private async void BatchThumbnail_Click(object sender, RoutedEventArgs e)
    {
        // Filtering to images and videos happens before the selection check, so a selection of
        // only documents gets the "select at least one file" message.
        var items = SelectedItems.Where(item => item.Kind is VaultFileKind.Image or VaultFileKind.Video).ToArray();
        if (!RequireBatchSelection(items) || !EnsureProFeature(ProFeature.VisualThumbnails)) return;
        var created = 0;
        SetBusy(true, "กำลังสร้างภาพย่อหลายไฟล์", $"0 / {items.Length:N0}");
        try
        {
            for (var index = 0; index < items.Length; index++)
            {
                string? temporary = null;
                try
                {
                    // Each file is decrypted to a temporary copy just for the shell thumbnailer.
                    // The inner finally deletes that copy even when creating the thumbnail fails.
                    temporary = await _session.Storage.DecryptToTemporaryFileAsync(items[index]);
                    var thumbnail = ShellThumbnailService.TryCreateThumbnailBase64(temporary, 360);
                    // Items the shell cannot make a thumbnail for stay unchanged and are left out
                    // of the success count in the audit.
                    if (!string.IsNullOrWhiteSpace(thumbnail))
                    {
                        items[index].AutoThumbnailBase64 = thumbnail;
                        items[index].ThumbnailPreference = ThumbnailPreference.Automatic;
                        created++;
                    }
                }
                finally
                {
                    if (temporary != null) TempFileService.TryDelete(temporary);
                }
                // An exception from any item goes to the outer catch and ends the batch before the
                // audit and save.
                BusyProgress.Value = (index + 1d) / items.Length * 100;
                BusyDetailText.Text = $"{index + 1:N0} / {items.Length:N0}";
            }
            _session.State.AddAudit("สร้างภาพย่อหลายไฟล์", $"สำเร็จ {created:N0}/{items.Length:N0}");
            await _session.Storage.SaveStateAsync(_session.State);
            RefreshView();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "สร้างภาพย่อไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false, string.Empty, string.Empty); }
    }

    private async void BatchExport_Click(object sender, RoutedEventArgs e)
    {
        var items = SelectedItems;
        if (!RequireBatchSelection(items)) return;
        // The batch always asks for confirmation, while the single-item export asks only when the
        // ConfirmBeforeExport preference is on.
        if (MessageBox.Show(this, $"ส่งออกไฟล์ต้นฉบับที่ถอดรหัส {items.Count:N0} รายการหรือไม่?", "ยืนยันการส่งออก", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var dialog = new OpenFolderDialog { Title = "เลือกโฟลเดอร์สำหรับไฟล์ที่ส่งออก", Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        SetBusy(true, "กำลังส่งออกหลายไฟล์", string.Empty);
        try
        {
            // Tracks names already used in this batch, so two items with the same name are not
            // written to the same target file.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < items.Count; index++)
            {
                var fileName = UniqueExportName(items[index].Name, used, dialog.FolderName);
                await _session.Storage.ExportFileAsync(items[index], Path.Combine(dialog.FolderName, fileName));
                BusyProgress.Value = (index + 1d) / items.Count * 100;
            }
            _session.State.AddAudit("ส่งออกหลายไฟล์", $"{items.Count:N0} ไฟล์");
            await _session.Storage.SaveStateAsync(_session.State);
            StatusText.Text = $"ส่งออก {items.Count:N0} ไฟล์เรียบร้อย";
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "ส่งออกไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false, string.Empty, string.Empty); }
    }

    private void BatchDirectTransfer_Click(object sender, RoutedEventArgs e)
    {
        var items = SelectedItems;
        // Both a selection and the mobile-transfer feature are required. The view is reloaded
        // after the dialog closes, because the transfer window works directly on the session.
        if (!RequireBatchSelection(items) || !EnsureProFeature(ProFeature.MobileTransfer)) return;
        new DirectTransferWindow(_session, items) { Owner = this }.ShowDialog();
        ReloadNavigation();
        RefreshView();
    }

    private async void BatchDelete_Click(object sender, RoutedEventArgs e)
    {
        var items = SelectedItems;
        if (!RequireBatchSelection(items)) return;
        var confirm = MessageBox.Show(this, $"ลบไฟล์เข้ารหัส {items.Count:N0} รายการถาวรหรือไม่?\nการกระทำนี้ย้อนกลับไม่ได้", "ยืนยันการลบหลายไฟล์", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;
        // The selection is copied first because deleting items changes the state the selection
        // came from. A failure stops the batch; the items deleted before it stay deleted and the view
        // is refreshed to show them gone.
        try
        {
            // Each deletion goes through Storage.DeleteItemAsync with the session state.
            foreach (var item in items.ToArray()) await _session.Storage.DeleteItemAsync(_session.State, item, "ผู้ใช้ลบหลายรายการ");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "ลบไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        ReloadNavigation();
        RefreshView();
    }

    private bool RequireBatchSelection(IReadOnlyCollection<VaultItem> items)
    {
        if (items.Count > 0) return true;
        MessageBox.Show(this, "กรุณาเลือกอย่างน้อยหนึ่งไฟล์ก่อน", "ยังไม่ได้เลือกไฟล์", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Path.GetFileName strips any directory parts from the stored name. A name counts as taken if
    /// it was used earlier in the batch or already exists in the target folder. Every name tried is
    /// recorded in used, even one rejected because the file already exists.
    /// </summary>
    private static string UniqueExportName(string originalName, HashSet<string> used, string directory)
    {
        var sanitized = Path.GetFileName(originalName);
        if (used.Add(sanitized) && !File.Exists(Path.Combine(directory, sanitized))) return sanitized;
        var stem = Path.GetFileNameWithoutExtension(sanitized);
        var extension = Path.GetExtension(sanitized);
        // Tries numbered variants. For example, if "photo.jpg" is taken, "photo (2).jpg" is tried
        // next, then "photo (3).jpg", and so on up to 9999, after which a random GUID with the
        // original extension is used.
        for (var number = 2; number < 10_000; number++)
        {
            var candidate = $"{stem} ({number}){extension}";
            if (used.Add(candidate) && !File.Exists(Path.Combine(directory, candidate))) return candidate;
        }
        return $"{Guid.NewGuid():N}{extension}";
    }

    private void Item_DoubleClick(object sender, MouseButtonEventArgs e) => OpenPreview();
    private void Preview_Click(object sender, RoutedEventArgs e) => OpenPreview();

    private void PlayContinuous_Click(object sender, RoutedEventArgs e)
    {
        // The playlist follows the visible order (newest imports first) and keeps only images,
        // videos and audio.
        var playable = _visibleItems.Where(item => item.Kind is VaultFileKind.Image or VaultFileKind.Video or VaultFileKind.Audio).ToArray();
        if (playable.Length == 0)
        {
            MessageBox.Show(this, DesktopLanguage.T("มุมมองนี้ไม่มีภาพ วิดีโอ หรือเพลงที่เล่นได้", "This view has no playable images, videos, or audio."), DesktopLanguage.T("ไม่มีไฟล์ที่เล่นได้", "Nothing to play"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var selected = SelectedItem;
        // Playback starts at the selected item. If it is not playable, FindIndex returns -1, which
        // Math.Max turns into 0, the first playable item.
        var startIndex = selected == null ? 0 : Array.FindIndex(playable, item => item.Id == selected.Id);
        new PreviewWindow(_session, playable, Math.Max(0, startIndex)) { Owner = this }.ShowDialog();
    }

    private void OpenPreview()
    {
        var item = SelectedItem;
        if (item == null) return;
        new PreviewWindow(_session, item) { Owner = this }.ShowDialog();
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        if (item == null) return;
        // The warning appears only when the ConfirmBeforeExport preference is on. The message says
        // the exported copy is not encrypted.
        if (_session.State.Preferences.ConfirmBeforeExport && MessageBox.Show(this, "ไฟล์ที่ส่งออกจะไม่ถูกเข้ารหัสและโปรแกรมอื่นสามารถอ่านได้ ต้องการดำเนินการต่อหรือไม่?", "ยืนยันการส่งออก", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // When the item has an extension, the save dialog offers that extension first, with an
        // all-files option as well.
        var dialog = new SaveFileDialog { Title = "ส่งออกไฟล์ต้นฉบับ", FileName = item.Name, Filter = string.IsNullOrWhiteSpace(item.Extension) ? "ทุกไฟล์|*.*" : $"ไฟล์ {item.Extension}|*{item.Extension}|ทุกไฟล์|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        SetBusy(true, "กำลังถอดรหัสและส่งออก", item.Name);
        try
        {
            // Export progress comes as a fraction from 0 to 1 and is scaled to the percentage
            // range of the progress bar.
            await _session.Storage.ExportFileAsync(item, dialog.FileName, new Progress<double>(p => BusyProgress.Value = p * 100));
            _session.State.AddAudit("ส่งออกไฟล์", item.Name);
            await _session.Storage.SaveStateAsync(_session.State);
            StatusText.Text = "ส่งออก " + item.Name + " เรียบร้อย";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "ส่งออกไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false, string.Empty, string.Empty); }
    }

    private async void EditItem_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        if (item == null) return;
        // The editor receives the item itself and a flag for whether visual thumbnails are
        // unlocked. The result is only audited and saved here.
        var editor = new ItemEditorWindow(item, _session.State.Folders, _session.Entitlement.Has(ProFeature.VisualThumbnails)) { Owner = this };
        if (editor.ShowDialog() != true) return;
        _session.State.AddAudit("แก้ไขรายละเอียด", item.Name);
        await SaveAndRefreshAsync();
    }

    private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        if (item == null) return;
        // Toggles the single selected item, unlike the batch handler, which sets every item to the
        // same value.
        item.IsFavorite = !item.IsFavorite;
        _session.State.AddAudit(item.IsFavorite ? "เพิ่มรายการโปรด" : "นำออกจากรายการโปรด", item.Name);
        await SaveAndRefreshAsync();
    }

    private async void RefreshThumbnail_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        if (item == null) return;
        // The Pro check comes before the file-type check, so a Free user is offered the purchase
        // window even for an unsupported file type.
        if (!EnsureProFeature(ProFeature.VisualThumbnails)) return;
        if (item.Kind is not (VaultFileKind.Image or VaultFileKind.Video))
        {
            MessageBox.Show(this, "ภาพย่ออัตโนมัติรองรับรูปภาพและวิดีโอ", "ไม่รองรับไฟล์ชนิดนี้", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string? temporary = null;
        SetBusy(true, "กำลังสร้างภาพย่อเข้ารหัส", item.Name);
        try
        {
            temporary = await _session.Storage.DecryptToTemporaryFileAsync(item);
            item.AutoThumbnailBase64 = ShellThumbnailService.TryCreateThumbnailBase64(temporary, 360);
            // A null thumbnail is turned into an exception, so the catch block reports it through
            // the same message box as other failures.
            if (item.AutoThumbnailBase64 == null)
                throw new InvalidOperationException("Windows ไม่สามารถสร้างภาพย่อสำหรับไฟล์นี้ได้ อาจต้องติดตั้ง codec ที่รองรับ");
            item.ThumbnailPreference = ThumbnailPreference.Automatic;
            _session.State.AddAudit("สร้างภาพย่อ", item.Name);
            await _session.Storage.SaveStateAsync(_session.State);
            RefreshView();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "สร้างภาพย่อไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The decrypted temporary copy is deleted on every path, including failures, before
            // the busy overlay is cleared.
            if (temporary != null) TempFileService.TryDelete(temporary);
            SetBusy(false, string.Empty, string.Empty);
        }
    }

    private async void AddToPlaylist_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        if (item == null) return;
        if (_session.State.Playlists.Count == 0)
        {
            MessageBox.Show(this, "กรุณาสร้างเพลย์ลิสต์ก่อน", "ยังไม่มีเพลย์ลิสต์", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var chooser = new AddToPlaylistWindow(_session.State.Playlists) { Owner = this };
        if (chooser.ShowDialog() != true || chooser.SelectedPlaylist == null) return;
        // Adding an item that is already in the playlist changes nothing, but an audit entry is
        // still written.
        if (!chooser.SelectedPlaylist.ItemIds.Contains(item.Id)) chooser.SelectedPlaylist.ItemIds.Add(item.Id);
        _session.State.AddAudit("เพิ่มในเพลย์ลิสต์", item.Name + " → " + chooser.SelectedPlaylist.Name);
        await SaveAndRefreshAsync();
    }

    private async void RemoveFromPlaylist_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        // This only works while a playlist is being viewed, because the playlist to remove from is
        // the current playlist filter.
        if (item == null || _playlistFilter == null) return;
        var playlist = _session.State.Playlists.FirstOrDefault(p => p.Id == _playlistFilter);
        if (playlist == null) return;
        // RemoveAll clears every copy of the id, in case the list holds duplicates.
        playlist.ItemIds.RemoveAll(id => id == item.Id);
        _session.State.AddAudit("นำออกจากเพลย์ลิสต์", item.Name + " ← " + playlist.Name);
        await SaveAndRefreshAsync();
    }

    private async void ShareRecipientOnly_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        if (item == null) return;
        if (!EnsureProFeature(ProFeature.RecipientOnlySharing)) return;
        var contacts = new ShareContactsWindow(_session, true) { Owner = this };
        if (contacts.ShowDialog() != true || contacts.SelectedContact == null) return;
        // Replaces characters that are not allowed in file names with '_', so the contact's
        // display name can be used in the suggested file name. For example, "Team:Ops" becomes
        // "Team_Ops".
        var sanitized = string.Concat(contacts.SelectedContact.DisplayName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var dialog = new SaveFileDialog
        {
            Title = "สร้างไฟล์แชร์สำหรับผู้รับคนเดียว",
            FileName = Path.GetFileNameWithoutExtension(item.Name) + "-for-" + sanitized + ".tshare",
            Filter = "T-Sentinel Recipient Share|*.tshare"
        };
        if (dialog.ShowDialog(this) != true) return;
        SetBusy(true, "กำลังสร้างไฟล์แชร์แบบเฉพาะผู้รับ", contacts.SelectedContact.DisplayName);
        try
        {
            await _sharing.CreatePackageAsync(_session, item, contacts.SelectedContact, dialog.FileName, new Progress<double>(p => BusyProgress.Value = p * 100));
            _session.State.AddAudit("แชร์ไฟล์เฉพาะผู้รับ", item.Name + " → " + contacts.SelectedContact.DisplayName);
            await _session.Storage.SaveStateAsync(_session.State);
            StatusText.Text = "สร้าง .tshare สำเร็จ เฉพาะ private key ของผู้รับที่เลือกเท่านั้นที่เปิดได้";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "สร้างไฟล์แชร์ไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false, string.Empty, string.Empty); }
    }

    /// <summary>
    /// A sharing identity is created only when none exists yet, and that step needs Pro; with an
    /// existing identity, receiving needs no Pro check. The new identity is saved before the file
    /// dialog opens.
    /// </summary>
    private async void ReceiveShare_Click(object sender, RoutedEventArgs e)
    {
        if (_session.State.SharingIdentity == null)
        {
            if (!EnsureProFeature(ProFeature.RecipientOnlySharing)) return;
            _sharing.EnsureIdentity(_session);
            await _session.Storage.SaveStateAsync(_session.State);
        }
        var dialog = new OpenFileDialog { Title = "รับไฟล์แชร์", Filter = "T-Sentinel Recipient Share|*.tshare" };
        if (dialog.ShowDialog(this) != true) return;
        SetBusy(true, "กำลังตรวจสอบและรับไฟล์แชร์", Path.GetFileName(dialog.FileName));
        try
        {
            // The received item goes into the current folder filter, or is uncategorized when none
            // is selected.
            var item = await _sharing.ImportPackageAsync(_session, dialog.FileName, _folderFilter);
            _session.State.Items.Add(item);
            _session.State.AddAudit("รับไฟล์แชร์", item.Name);
            await _session.Storage.SaveStateAsync(_session.State);
            ReloadNavigation();
            RefreshView();
            StatusText.Text = "รับ " + item.Name + " เข้าคลังเรียบร้อย";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "รับไฟล์แชร์ไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false, string.Empty, string.Empty); }
    }

    private void DirectTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureProFeature(ProFeature.MobileTransfer)) return;
        // SelectedItem may be null; the transfer window is still opened.
        new DirectTransferWindow(_session, SelectedItem) { Owner = this }.ShowDialog();
        ReloadNavigation();
        RefreshView();
    }

    private async void KeepAlive_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        // Needs a selected item with a confirmation interval, whose day count is shown in the
        // audit text.
        if (item?.ConfirmEveryDays is not { } days) return;
        RetentionReminderService.Confirm([item], DateTime.UtcNow);
        _session.State.AddAudit("ยืนยันเก็บต่อ", $"{item.Name} อีก {days} วัน");
        await SaveAndRefreshAsync();
    }

    private void RetentionReminder_Click(object sender, RoutedEventArgs e)
    {
        // The reminder window is clamped to 1–90 days. For example, a preference of 0 becomes 1
        // and 120 becomes 90.
        var days = Math.Clamp(_session.State.Preferences.RetentionReminderDays, 1, 90);
        var window = new RetentionReminderWindow(_session, days) { Owner = this };
        if (window.ShowDialog() == true)
        {
            // A confirmed reminder dialog clears the earlier dismissal, so the banner can come
            // back if items are still due.
            _reminderDismissed = false;
            ReloadNavigation();
            RefreshView();
        }
    }

    private void DismissRetentionReminder_Click(object sender, RoutedEventArgs e)
    {
        _reminderDismissed = true;
        RetentionBanner.Visibility = Visibility.Collapsed;
    }

    private void UpdateRetentionReminderUi()
    {
        // The sidebar count is updated even when the banner is dismissed. The first entry from
        // GetUpcoming supplies the date shown as the nearest due date.
        var days = Math.Clamp(_session.State.Preferences.RetentionReminderDays, 1, 90);
        var upcoming = RetentionReminderService.GetUpcoming(_session.State.Items, DateTime.UtcNow, days);
        RetentionCountText.Text = upcoming.Count.ToString("N0");
        if (upcoming.Count == 0 || _reminderDismissed)
        {
            RetentionBanner.Visibility = Visibility.Collapsed;
            return;
        }
        // The null-forgiving Value assumes that every item GetUpcoming returns has a due date.
        var next = RetentionReminderService.GetDueUtc(upcoming[0])!.Value;
        ReminderTitleText.Text = $"มี {upcoming.Count:N0} ไฟล์ใกล้ถึงกำหนดยืนยันเก็บต่อ";
        ReminderBodyText.Text = $"กำหนดที่ใกล้ที่สุด {next.ToLocalTime():d MMM yyyy HH:mm} • เลือกและยืนยันหลายไฟล์พร้อมกันได้";
        RetentionBanner.Visibility = Visibility.Visible;
    }

    private async void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        if (item == null) return;
        // The confirmation defaults to No, so pressing Enter does not delete the item.
        var confirm = MessageBox.Show(this, "ลบ “" + item.Name + "” ออกจากคลังถาวรหรือไม่?\n\nการลบนี้ย้อนกลับไม่ได้", "ยืนยันการลบถาวร", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            await _session.Storage.DeleteItemAsync(_session.State, item, "ผู้ใช้ลบ");
            ReloadNavigation();
            RefreshView();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "ลบไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Skipped while the vault is being moved. Only the call from Loaded passes notify=true, so the
    /// one-minute ticks delete silently and only report overdue items through the status bar.
    /// </summary>
    private async Task PurgeExpiredAsync(bool notify)
    {
        if (_session.IsRelocating) return;
        var result = await _session.Storage.PurgeExpiredAsync(_session.State, DateTime.UtcNow);
        if (result.Deleted > 0)
        {
            ReloadNavigation();
            RefreshView();
            if (notify) MessageBox.Show(this, $"ลบไฟล์ที่ครบกำหนดแล้ว {result.Deleted:N0} ไฟล์", "นโยบายการเก็บรักษา", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Overdue items are ones whose due date has passed but that the storage purge did not
        // delete.
        if (result.Overdue > 0) StatusText.Text = $"มี {result.Overdue} ไฟล์ครบกำหนดแต่ยังลบไม่ได้ กรุณาตรวจสอบสิทธิ์หรือการซิงก์";
        UpdateRetentionReminderUi();
    }

    private async Task SaveAndRefreshAsync()
    {
        // The callers are async void handlers, so a failed save is shown here rather than ending
        // the program.
        try
        {
            await _session.Storage.SaveStateAsync(_session.State);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "บันทึกไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        ReloadNavigation();
        RefreshView();
    }

    private void CardsView_Click(object sender, RoutedEventArgs e)
    {
        _session.State.Preferences.ViewMode = VaultViewMode.Cards;
        ApplyViewMode();
        // The save is started without being awaited, so its failure is not reported here. The same
        // is done for the sidebar and details panel toggles.
        _ = _session.Storage.SaveStateAsync(_session.State);
    }

    private void DetailsView_Click(object sender, RoutedEventArgs e)
    {
        _session.State.Preferences.ViewMode = VaultViewMode.Details;
        ApplyViewMode();
        _ = _session.Storage.SaveStateAsync(_session.State);
    }

    /// <summary>
    /// Switching lists also switches the source of SelectedItem and SelectedItems. The selection
    /// carries over because the two lists are kept in sync.
    /// </summary>
    private void ApplyViewMode()
    {
        var cards = _session.State.Preferences.ViewMode == VaultViewMode.Cards;
        CardsList.Visibility = cards ? Visibility.Visible : Visibility.Collapsed;
        DetailsList.Visibility = cards ? Visibility.Collapsed : Visibility.Visible;
        CardsViewButton.Style = (Style)FindResource(cards ? "SecondaryButton" : "GhostButton");
        DetailsViewButton.Style = (Style)FindResource(cards ? "GhostButton" : "SecondaryButton");
    }

    private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        _session.State.Preferences.IsSidebarCompact = !_session.State.Preferences.IsSidebarCompact;
        // A compact sidebar collapses its column to zero width; otherwise the column is 248 wide.
        SidebarColumn.Width = _session.State.Preferences.IsSidebarCompact ? new GridLength(0) : new GridLength(248);
        _ = _session.Storage.SaveStateAsync(_session.State);
    }

    private void ToggleDetails_Click(object sender, RoutedEventArgs e)
    {
        _session.State.Preferences.IsDetailsPanelVisible = !_session.State.Preferences.IsDetailsPanelVisible;
        // The details panel column is either 310 wide or collapsed to zero.
        DetailsColumn.Width = _session.State.Preferences.IsDetailsPanelVisible ? new GridLength(310) : new GridLength(0);
        _ = _session.Storage.SaveStateAsync(_session.State);
    }

    /// <summary>
    /// Applies the saved column widths and view mode, using the same values as the toggle handlers.
    /// </summary>
    private void ApplyPreferences()
    {
        SidebarColumn.Width = _session.State.Preferences.IsSidebarCompact ? new GridLength(0) : new GridLength(248);
        DetailsColumn.Width = _session.State.Preferences.IsDetailsPanelVisible ? new GridLength(310) : new GridLength(0);
        ApplyViewMode();
    }

    private void OpenVaultFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution opens the vault path with its default handler; any failure is shown
            // in a message box.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_session.Profile.VaultPath) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "เปิดโฟลเดอร์ไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The vault path labels are refreshed whatever the dialog returns. Preferences and lists
        // are reapplied only when it returns true.
        var changed = new SettingsWindow(_session) { Owner = this }.ShowDialog() == true;
        VaultPathText.Text = _session.Profile.VaultPath;
        VaultPathText.ToolTip = _session.Profile.VaultPath;
        if (changed)
        {
            ApplyPreferences();
            ReloadNavigation();
            RefreshView();
        }
    }

    private void UserGuide_Click(object sender, RoutedEventArgs e)
    {
        new UserGuideWindow { Owner = this }.ShowDialog();
    }

    private void Plan_Click(object sender, RoutedEventArgs e)
    {
        var purchase = new PurchaseWindow(_session) { Owner = this };
        purchase.ShowDialog();
        // Updates the badge and ad banner after the purchase window closes, whatever its result.
        UpdatePlanUi();
        UpdateAdvertisementUi();
    }

    /// <summary>
    /// Returns true at once when the feature is already unlocked. Otherwise it opens the purchase
    /// window and checks the entitlement again, so a purchase made there lets the action continue.
    /// </summary>
    private bool EnsureProFeature(ProFeature feature)
    {
        if (_session.Entitlement.Has(feature)) return true;
        var purchase = new PurchaseWindow(_session) { Owner = this };
        purchase.ShowDialog();
        UpdatePlanUi();
        return _session.Entitlement.Has(feature);
    }

    private void UpdatePlanUi()
    {
        var isPro = _session.Entitlement.IsPro;
        // Trial is checked before Pro, so a trial shows the trial label even though IsPro may also
        // be true.
        PlanButton.Content = _session.Entitlement.IsTrial ? "PRO • ทดลองใช้" : isPro ? "PRO" : "FREE • อัปเกรด";
        var expiryText = _session.Entitlement.ExpiresUtc is { } expires
            ? DesktopLanguage.T($"หมดอายุ {expires.ToLocalTime():d MMM yyyy HH:mm}", $"Expires {expires.ToLocalTime():d MMM yyyy HH:mm}")
            : DesktopLanguage.T("ไม่มีวันหมดอายุ", "No expiry date");
        PlanButton.ToolTip = _session.Entitlement.StatusText + "\n" + expiryText;
        PlanStatusText.Text = $"{(_session.Entitlement.IsTrial ? DesktopLanguage.T("ทดลองใช้ Pro", "Pro trial") : isPro ? "T-Sentinel Pro" : "T-Sentinel Free")} • {expiryText} • {_session.Entitlement.StatusText}";
        PlanStatusText.Foreground = isPro
            ? (Brush)FindResource("SuccessBrush")
            : (Brush)FindResource("PrimaryDarkBrush");
        PlanButton.Background = isPro
            ? (Brush)FindResource("SuccessBrush")
            : (Brush)FindResource("PrimaryBrush");
        PlanButton.Foreground = Brushes.White;
    }

    /// <summary>
    /// Online refresh runs only when billing is configured. Activation errors clear the cached
    /// licence and drop the plan to Free. The listed network and data errors keep the current
    /// entitlement. Any other exception is passed to the caller and skips the UI and ad refresh.
    /// </summary>
    private async Task RefreshOnlineEntitlementAsync()
    {
        _lastEntitlementRefreshAttemptUtc = DateTime.UtcNow;
        try
        {
            _billingOptions = await _billing.LoadOptionsAsync();
            if (_billingOptions.IsConfigured)
            {
                _productConfiguration = await _billing.GetProductAsync(_billingOptions);
                var license = await _billing.RefreshLicenseAsync(_billingOptions, _session.LicensingProfileId);
                _session.Entitlement = await _entitlements.StoreAndValidateAsync(license, _session.LicensingProfileId);
            }
        }
        catch (LicensingApiException exception) when (exception.ErrorCode is "activation_mismatch" or "activation_required" or "activation_limit")
        {
            _entitlements.DeleteCached(_session.LicensingProfileId);
            _session.Entitlement = EntitlementContext.Free("สิทธิ์ Pro ถูกย้ายหรือปิดใช้งานบนเครื่องนี้แล้ว");
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or InvalidOperationException or TaskCanceledException)
        {
            // Valid local entitlement must remain available when the server or network is unavailable.
        }
        UpdatePlanUi();
        await RefreshAdvertisementsAsync();
    }

    /// <summary>
    /// Resets the rotation state, then loads ads only for non-Pro plans with advertising enabled. A
    /// load failure leaves an empty list, which lets the built-in upgrade banner show.
    /// </summary>
    private async Task RefreshAdvertisementsAsync()
    {
        _adRotationTimer.Stop();
        _adImageCancellation?.Cancel();
        _currentAdvertisement = null;
        _advertisementIndex = -1;
        if (_session.Entitlement.IsPro || !_billingOptions.Advertising.Enabled)
        {
            _advertisements = Array.Empty<AdvertisementDisplay>();
            UpdateAdvertisementUi();
            return;
        }
        try
        {
            _advertisements = await _advertising.LoadAsync(_billingOptions, _productConfiguration, DateTime.UtcNow);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or TaskCanceledException)
        {
            _advertisements = Array.Empty<AdvertisementDisplay>();
        }
        // The configured rotation time is clamped to 15–300 seconds. For example, 5 becomes 15 and
        // 600 becomes 300.
        _adRotationTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(_billingOptions.Advertising.RotationSeconds, 15, 300));
        ShowNextAdvertisement();
        // Rotation needs at least two ads; a single ad is shown once and stays.
        if (_advertisements.Count > 1) _adRotationTimer.Start();
    }

    /// <summary>
    /// Chooses the banner content: hidden for Pro or when advertising is off, the current ad if
    /// there is one, hidden if loaded ads were all dismissed or the fallback was dismissed, and
    /// otherwise the built-in upgrade banner.
    /// </summary>
    private void UpdateAdvertisementUi()
    {
        if (_session.Entitlement.IsPro || !_billingOptions.Advertising.Enabled)
        {
            AdBanner.Visibility = Visibility.Collapsed;
            _adRotationTimer.Stop();
            return;
        }
        if (_currentAdvertisement != null)
        {
            ApplyAdvertisementText(_currentAdvertisement);
            AdBanner.Visibility = Visibility.Visible;
            return;
        }
        if (_fallbackAdvertisementDismissed || _advertisements.Count > 0)
        {
            AdBanner.Visibility = Visibility.Collapsed;
            return;
        }
        AdDisclosureText.Text = "ประชาสัมพันธ์ • T-Sentinel";
        AdTitleText.Text = "อัปเกรด T-Sentinel Pro";
        AdBodyText.Text = "ทดลอง Pro ฟรี 7 วัน และปลดล็อกความสามารถด้านความปลอดภัย";
        AdActionButton.Content = "ดูแพ็กเกจ";
        AdActionButton.Visibility = Visibility.Visible;
        AdImage.Source = null;
        AdImageBox.Visibility = Visibility.Collapsed;
        AdBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Async void because it is also the rotation timer's handler. Dismissed ads are filtered out
    /// first, so the index wraps over the ads still active. For example, at index 2 of 3 ads, after
    /// one is dismissed, (2 + 1) % 2 gives 1.
    /// </summary>
    private async void ShowNextAdvertisement()
    {
        if (_session.Entitlement.IsPro)
        {
            UpdateAdvertisementUi();
            return;
        }
        var active = _advertisements.Where(ad => !_dismissedAdvertisements.Contains(ad.Id)).ToArray();
        if (active.Length == 0)
        {
            _currentAdvertisement = null;
            _adRotationTimer.Stop();
            UpdateAdvertisementUi();
            return;
        }
        _advertisementIndex = (_advertisementIndex + 1) % active.Length;
        _currentAdvertisement = active[_advertisementIndex];
        var displayed = _currentAdvertisement;
        ApplyAdvertisementText(displayed);
        AdBanner.Visibility = Visibility.Visible;
        // The impression is reported without being awaited, as soon as the text is shown and
        // before the image loads.
        _ = _advertising.TrackAsync(displayed.ImpressionUri);
        // The previous image download is cancelled before a new one starts, so a slow earlier
        // download cannot replace the new ad's image.
        _adImageCancellation?.Cancel();
        _adImageCancellation?.Dispose();
        _adImageCancellation = new CancellationTokenSource();
        AdImage.Source = null;
        AdImageBox.Visibility = Visibility.Collapsed;
        if (displayed.ImageUri == null) return;
        try
        {
            var bytes = await _advertising.LoadImageAsync(displayed.ImageUri, _adImageCancellation.Token);
            // Drops the image if rotation has moved to another ad while it was downloading.
            if (_currentAdvertisement?.Id != displayed.Id || bytes == null) return;
            AdImage.Source = ImageAssetService.FromBytes(bytes);
            AdImageBox.Visibility = AdImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or NotSupportedException) { }
    }

    private void ApplyAdvertisementText(AdvertisementDisplay advertisement)
    {
        AdDisclosureText.Text = string.IsNullOrWhiteSpace(advertisement.Sponsor)
            ? advertisement.Disclosure
            : advertisement.Disclosure + " • " + advertisement.Sponsor;
        AdTitleText.Text = advertisement.Title;
        AdBodyText.Text = advertisement.Text;
        AdActionButton.Content = advertisement.ButtonText;
        // Ads without a click target hide the action button, so AdAction_Click otherwise only runs
        // for the built-in upgrade banner.
        AdActionButton.Visibility = advertisement.ClickUri == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AdAction_Click(object sender, RoutedEventArgs e)
    {
        if (_currentAdvertisement?.ClickUri is { } target)
        {
            // The click is reported, then the target opens with the shell's default handler.
            _ = _advertising.TrackAsync(_currentAdvertisement.ClickTrackingUri);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
            return;
        }
        // Without a current ad, the button belongs to the built-in upgrade banner and opens the
        // purchase window.
        Plan_Click(sender, e);
    }

    private void DismissAd_Click(object sender, RoutedEventArgs e)
    {
        // The built-in banner is dismissed for this window only. A loaded ad is added to the
        // dismissed set and rotation moves to the next one.
        if (_currentAdvertisement == null)
        {
            _fallbackAdvertisementDismissed = true;
            AdBanner.Visibility = Visibility.Collapsed;
            return;
        }
        _dismissedAdvertisements.Add(_currentAdvertisement.Id);
        ShowNextAdvertisement();
    }

    private async void Lock_Click(object sender, RoutedEventArgs e) => await LockApplicationAsync();

    /// <summary>
    /// An AutoLockMinutes value of zero or less disables auto-lock. For example, with 5 minutes and
    /// the last click at 10:00, the first 15-second check at or after 10:05 locks the app.
    /// </summary>
    private async Task CheckAutoLockAsync()
    {
        if (_session.IsRelocating) return;
        var minutes = _session.State.Preferences.AutoLockMinutes;
        if (minutes > 0 && DateTime.UtcNow - _lastActivityUtc >= TimeSpan.FromMinutes(minutes))
            await LockApplicationAsync();
    }

    /// <summary>
    /// The shutdown mode is switched to explicit first, so hiding and then closing this main window
    /// does not end the application while the login dialog is open.
    /// </summary>
    private Task LockApplicationAsync()
    {
        if (_locking) return Task.CompletedTask;
        _locking = true;
        _maintenanceTimer.Stop();
        _autoLockTimer.Stop();
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Hide();
        var login = new LoginWindow();
        if (login.ShowDialog() == true && login.Session != null)
        {
            // On a successful login, the new window becomes the main window before this one
            // closes. Closing this window then disposes the old session, and the normal shutdown
            // mode is restored.
            var next = new MainWindow(login.Session);
            Application.Current.MainWindow = next;
            next.Show();
            Close();
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        else
        {
            // A cancelled or failed login closes this window and shuts down the application.
            Close();
            Application.Current.Shutdown();
        }
        // The login dialog blocks this call, so all the work is done before the completed task is
        // returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each call resets the progress bar to zero, so showing or hiding the overlay always starts
    /// from an empty bar.
    /// </summary>
    private void SetBusy(bool busy, string title, string detail)
    {
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BusyTitleText.Text = title;
        BusyDetailText.Text = detail;
        BusyProgress.Value = 0;
    }
}
