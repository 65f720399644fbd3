/*
 * Lists vault items whose retention confirmation falls due within reminderDays, with every row
 * preselected, and confirms the ticked items through RetentionReminderService.Confirm before
 * saving the session state. Confirm and the audit entry change the in-memory state before
 * SaveStateAsync runs. If any step throws, per-item snapshots restore KeepAliveUntilUtc and
 * ModifiedUtc and the audit entry is removed, so memory matches what was last stored.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class RetentionReminderWindow
{
    private readonly VaultSession _session;
    private readonly ObservableCollection<ReminderRow> _rows;

    public RetentionReminderWindow(VaultSession session, int reminderDays)
    {
        InitializeComponent();
        _session = session;
        // A single timestamp feeds both the query and every row, so due and remaining values stay
        // consistent with each other.
        var now = DateTime.UtcNow;
        _rows = new ObservableCollection<ReminderRow>(
            RetentionReminderService.GetUpcoming(session.State.Items, now, reminderDays)
                .Select(item => new ReminderRow(item, now)));
        ReminderGrid.ItemsSource = _rows;
        SummaryText.Text = $"พบ {_rows.Count:N0} ไฟล์ที่ต้องยืนยันภายใน {reminderDays:N0} วัน เลือกรายการที่ต้องการเก็บต่อ";
        // With an empty list the confirm button stays disabled.
        ConfirmButton.IsEnabled = _rows.Count > 0;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows) row.IsSelected = true;
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows) row.IsSelected = false;
    }

    private async void ConfirmSelected_Click(object sender, RoutedEventArgs e)
    {
        // Commits a checkbox edit still pending in the grid, first the cell and then the row, so
        // IsSelected reflects the latest click before the selection is read.
        ReminderGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ReminderGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var selected = _rows.Where(row => row.IsSelected).Select(row => row.Item).ToArray();
        if (selected.Length == 0)
        {
            MessageBox.Show(this, "กรุณาเลือกอย่างน้อยหนึ่งไฟล์", "ยังไม่ได้เลือกรายการ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ConfirmButton.IsEnabled = false;
        // Taken before Confirm runs so the catch block can undo its changes; ToDictionary throws
        // if two selected items share an Id.
        var snapshots = selected.ToDictionary(item => item.Id, item => new ItemSnapshot(item.KeepAliveUntilUtc, item.ModifiedUtc));
        try
        {
            // The returned count is used both as the audit detail and in the success message.
            var confirmed = RetentionReminderService.Confirm(selected, DateTime.UtcNow);
            _session.State.AddAudit("ยืนยันเก็บต่อหลายไฟล์", $"{confirmed:N0} ไฟล์");
            await _session.Storage.SaveStateAsync(_session.State);
            MessageBox.Show(this, $"ยืนยันเก็บต่อเรียบร้อย {confirmed:N0} ไฟล์", "บันทึกเรียบร้อย", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            foreach (var item in selected)
            {
                var snapshot = snapshots[item.Id];
                item.KeepAliveUntilUtc = snapshot.KeepAliveUntilUtc;
                item.ModifiedUtc = snapshot.ModifiedUtc;
            }
            // Removes the first log entry only if its action text matches the one added above; an
            // empty log or a different first entry is left unchanged.
            if (_session.State.AuditLog.FirstOrDefault()?.Action == "ยืนยันเก็บต่อหลายไฟล์")
                _session.State.AuditLog.RemoveAt(0);
            MessageBox.Show(this, ex.Message, "ยืนยันไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
            ConfirmButton.IsEnabled = true;
        }
    }

    private sealed record ItemSnapshot(DateTime? KeepAliveUntilUtc, DateTime ModifiedUtc);

    private sealed class ReminderRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start selected, so pressing confirm without changes confirms every listed item.
        /// </summary>
        private bool _isSelected = true;

        public ReminderRow(VaultItem item, DateTime utcNow)
        {
            Item = item;
            // An item with no due date is treated as due now, which later shows as 1 hour
            // remaining.
            var due = RetentionReminderService.GetDueUtc(item).GetValueOrDefault(utcNow);
            Name = item.Name;
            Kind = item.KindDisplay;
            DueDisplay = due.ToLocalTime().ToString("d MMM yyyy HH:mm");
            var remaining = due - utcNow;
            // Below 24 hours the time is shown in hours rounded up with a minimum of 1: 2.3 h
            // becomes 3 and an overdue -5 h becomes 1. Otherwise it is shown in days rounded up,
            // so 36 h (1.5 days) becomes 2.
            RemainingDisplay = remaining.TotalHours < 24d
                ? $"{Math.Max(1d, Math.Ceiling(remaining.TotalHours)):N0} ชั่วโมง"
                : $"{Math.Ceiling(remaining.TotalDays):N0} วัน";
            IntervalDisplay = $"{item.ConfirmEveryDays:N0} วัน";
        }

        public VaultItem Item { get; }
        public string Name { get; }
        public string Kind { get; }
        public string DueDisplay { get; }
        public string RemainingDisplay { get; }
        public string IntervalDisplay { get; }
        public bool IsSelected
        {
            get => _isSelected;
            // Raises PropertyChanged only on a real change, which lets the bound checkboxes follow
            // Select all and Clear all.
            set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
