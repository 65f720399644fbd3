/*
 * Edits a new or existing VaultFolder in a dialog that covers its name, description, parent, icon
 * and cover image. The constructor builds the parent choices from the supplied folders, sorted by
 * path, with a top-level entry first. When an existing folder is edited, its descendants are left
 * out of those choices. A cover can come from an image file, which is thumbnailed, or from a vault
 * item picked in VaultItemPickerWindow, or it can be cleared; it stays in _coverBase64 until
 * saving. Save copies the inputs onto Folder and sets DialogResult, and the caller then reads
 * Folder.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class FolderEditorWindow : Window
{
    private readonly IReadOnlyCollection<VaultFolder> _folders;
    private readonly VaultSession _session;
    /// <summary>
    /// Pending cover as Base64; null means no cover. It reaches Folder only in Save_Click.
    /// </summary>
    private string? _coverBase64;

    /// <summary>
    /// A fresh VaultFolder when creating; otherwise the passed instance, edited in place on save.
    /// </summary>
    public VaultFolder Folder { get; }
    /// <summary>
    /// A null Id stands for the top-level entry.
    /// </summary>
    private sealed record FolderChoice(Guid? Id, string Display);

    public FolderEditorWindow(VaultSession session, IReadOnlyCollection<VaultFolder> folders, VaultFolder? existing = null, Guid? parentId = null)
    {
        InitializeComponent();
        _folders = folders;
        _session = session;
        Folder = existing ?? new VaultFolder();
        // When editing, descendant ids from GetDescendantIds are excluded so they cannot be picked
        // as the new parent.
        var excluded = existing is null ? [] : VaultFolderService.GetDescendantIds(existing.Id, folders).ToHashSet();
        var parentChoices = new List<FolderChoice> { new(null, DesktopLanguage.T("ไม่มี — หมวดหมู่หลัก", "None — top-level category")) };
        // Each choice is displayed as the folder's icon, two spaces, then its path from GetPath.
        parentChoices.AddRange(folders.Where(folder => !excluded.Contains(folder.Id)).OrderBy(folder => VaultFolderService.GetPath(folder, folders)).Select(folder => new FolderChoice(folder.Id, $"{folder.Icon}  {VaultFolderService.GetPath(folder, folders)}")));
        ParentInput.ItemsSource = parentChoices;
        var selectedParent = existing?.ParentId ?? parentId;
        // Falls back to the top-level entry when the wanted parent id matches no choice.
        ParentInput.SelectedItem = parentChoices.FirstOrDefault(choice => choice.Id == selectedParent) ?? parentChoices[0];
        IconInput.SelectedIndex = 0;
        if (existing is not null)
        {
            TitleText.Text = "แก้ไขหมวดหมู่";
            NameInput.Text = existing.Name;
            DescriptionInput.Text = existing.Description;
            // The icon is matched by comparing each ComboBoxItem's content string; an unlisted
            // icon keeps the first item selected earlier.
            var item = IconInput.Items.Cast<ComboBoxItem>().FirstOrDefault(i => object.Equals(i.Content?.ToString(), existing.Icon));
            if (item is not null) IconInput.SelectedItem = item;
            _coverBase64 = existing.CoverImageBase64;
            CoverPreview.Source = ImageAssetService.FromBase64(_coverBase64);
            RemoveCoverButton.Visibility = _coverBase64 is null ? Visibility.Collapsed : Visibility.Visible;
        }
        Loaded += (_, _) => NameInput.Focus();
    }

    private void ChooseCover_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "เลือกภาพปก", Filter = "ไฟล์ภาพ|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|ทุกไฟล์|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // A failure such as an unreadable file is shown in ErrorText and leaves the previous
            // cover unchanged.
            _coverBase64 = ImageAssetService.CreateThumbnailBase64(dialog.FileName, 720);
            CoverPreview.Source = ImageAssetService.FromBase64(_coverBase64);
            RemoveCoverButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { ErrorText.Text = ex.Message; }
    }

    private void RemoveCover_Click(object sender, RoutedEventArgs e)
    {
        _coverBase64 = null;
        CoverPreview.Source = null;
        RemoveCoverButton.Visibility = Visibility.Collapsed;
    }

    private void ChooseVaultCover_Click(object sender, RoutedEventArgs e)
    {
        var picker = new VaultItemPickerWindow(_session, "เลือกภาพปกอัลบั้ม", false, true, null)
        {
            Owner = this
        };
        if (picker.ShowDialog() != true) return;
        var item = picker.SelectedVaultItems.FirstOrDefault();
        if (item is null) return;
        // The first selected item's card image becomes the cover; if it is empty or whitespace,
        // the remove button stays hidden.
        _coverBase64 = item.CardImageBase64;
        CoverPreview.Source = ImageAssetService.FromBase64(_coverBase64);
        RemoveCoverButton.Visibility = string.IsNullOrWhiteSpace(_coverBase64) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameInput.Text)) { ErrorText.Text = "กรุณาตั้งชื่อหมวดหมู่"; return; }
        // Name and description are written before the cycle check, so a rejected parent leaves
        // these updated while the other fields keep their old values.
        Folder.Name = NameInput.Text.Trim();
        Folder.Description = DescriptionInput.Text.Trim();
        var parentId = (ParentInput.SelectedItem as FolderChoice)?.Id;
        // Tested against the chosen parent before assigning it; for example, moving folder A under
        // its child B is refused.
        if (VaultFolderService.WouldCreateCycle(Folder.Id, parentId, _folders))
        {
            ErrorText.Text = DesktopLanguage.T("ไม่สามารถย้ายอัลบั้มไว้ภายในอัลบั้มย่อยของตัวเองได้", "An album cannot be moved inside one of its descendants.");
            return;
        }
        Folder.ParentId = parentId;
        // Uses "◆" when no icon item is selected.
        Folder.Icon = (IconInput.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "◆";
        Folder.CoverImageBase64 = _coverBase64;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }
}
