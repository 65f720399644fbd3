/*
 * Manages the trusted recipients kept in the session state, and shows the fingerprint of the
 * current profile's own identity. Import and delete change _session.State.ShareContacts in memory,
 * write it through Storage.SaveStateAsync, then rebuild the list with ReloadContacts. Export
 * writes the profile's own contact file for others to import. In selection mode, the window closes
 * with DialogResult true and leaves the chosen contact in SelectedContact.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class ShareContactsWindow
{
    private readonly VaultSession _session;
    private readonly RecipientShareService _sharing = new();
    private readonly bool _selectionMode;
    public ShareContact? SelectedContact { get; private set; }

    public ShareContactsWindow(VaultSession session, bool selectionMode = false)
    {
        InitializeComponent();
        _session = session;
        _selectionMode = selectionMode;
        // Selection mode only decides whether the Select button is shown and which title appears;
        // everything else works the same in both modes.
        SelectButton.Visibility = selectionMode ? Visibility.Visible : Visibility.Collapsed;
        TitleText.Text = selectionMode ? "เลือกผู้รับไฟล์" : "ผู้รับที่เชื่อถือ";
        var identity = _sharing.EnsureIdentity(session);
        OwnFingerprintText.Text = identity.Fingerprint;
        ReloadContacts();
        // Saves the state once the window has loaded. A failed save is shown in the status text
        // instead of escaping the async event handler.
        Loaded += async (_, _) =>
        {
            try { await _session.Storage.SaveStateAsync(_session.State); }
            catch (Exception ex) { ShowError(ex); }
        };
    }

    private void ReloadContacts()
    {
        // ToList binds a sorted snapshot, not the live list, so every change to ShareContacts must
        // be followed by another call here to show it.
        ContactsList.ItemsSource = _session.State.ShareContacts.OrderBy(c => c.DisplayName).ToList();
        // Selects the first contact, or nothing (-1) when the list is empty.
        ContactsList.SelectedIndex = ContactsList.Items.Count > 0 ? 0 : -1;
    }

    private async void ExportOwnContact_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "ส่งออกรหัสรับไฟล์",
            FileName = _session.Profile.DisplayName + ".tscontact",
            Filter = "T-Sentinel Contact|*.tscontact"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            await _sharing.ExportOwnContactAsync(_session, dialog.FileName);
            StatusText.Text = "ส่งออกรหัสรับไฟล์แล้ว ควรยืนยัน fingerprint กับผู้ส่งผ่านช่องทางอื่น";
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private async void ImportContact_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "นำเข้ารหัสผู้รับ",
            Filter = "T-Sentinel Contact|*.tscontact"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var contact = await _sharing.ImportContactAsync(dialog.FileName);
            // Refuses a contact whose ProfileId matches the current profile, so a profile can't
            // add itself as a recipient.
            if (contact.ProfileId == _session.Profile.Id) throw new InvalidOperationException("นี่คือรหัสของโปรไฟล์ปัจจุบัน");
            // Removing by ProfileId before adding means re-importing a profile's contact replaces
            // the earlier entry instead of duplicating it.
            _session.State.ShareContacts.RemoveAll(c => c.ProfileId == contact.ProfileId);
            _session.State.ShareContacts.Add(contact);
            _session.State.AddAudit("เพิ่มผู้รับที่เชื่อถือ", contact.DisplayName + " • " + contact.Fingerprint);
            await _session.Storage.SaveStateAsync(_session.State);
            ReloadContacts();
            // ReloadContacts has just selected the first item, so the imported contact is selected
            // again here.
            ContactsList.SelectedItem = ContactsList.Items.Cast<ShareContact>().FirstOrDefault(c => c.ProfileId == contact.ProfileId);
            StatusText.Text = "นำเข้าผู้รับแล้ว กรุณาเทียบ fingerprint ก่อนส่งข้อมูลสำคัญ";
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private async void DeleteContact_Click(object sender, RoutedEventArgs e)
    {
        if (ContactsList.SelectedItem is not ShareContact contact) return;
        if (MessageBox.Show(this, "ลบผู้รับ “" + contact.DisplayName + "” หรือไม่?", "ยืนยัน",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The contact is removed from memory before the save, so it stays gone from the list even
        // if the save below fails.
        _session.State.ShareContacts.RemoveAll(c => c.ProfileId == contact.ProfileId);
        _session.State.AddAudit("ลบผู้รับที่เชื่อถือ", contact.DisplayName);
        try { await _session.Storage.SaveStateAsync(_session.State); }
        catch (Exception ex) { ShowError(ex); }
        ReloadContacts();
    }

    private void ContactsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectButton.IsEnabled = ContactsList.SelectedItem is ShareContact;
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        SelectedContact = ContactsList.SelectedItem as ShareContact;
        if (SelectedContact == null) return;
        // Setting DialogResult closes a window opened with ShowDialog. When nothing is selected,
        // the method returns first and the window stays open.
        DialogResult = true;
    }

    private void ShowError(Exception ex)
    {
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        StatusText.Text = ex.Message;
    }
}
