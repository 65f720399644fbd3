/*
 * Shows a recovery key for a profile and keeps the window open until the user ticks the
 * acknowledgement and presses Done. Meanwhile the key can be copied to the clipboard or saved as a
 * UTF-8 text file whose name is built from the profile name. The _confirmed flag links Done_Click
 * and Window_Closing: every close attempt is cancelled until Done sets it.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace TSentinelVault;

public partial class RecoveryKeyWindow
{
    private readonly string _profileName;
    /// <summary>
    /// Stays false until Done_Click; while false, Window_Closing cancels the close.
    /// </summary>
    private bool _confirmed;

    public RecoveryKeyWindow(string profileName, string recoveryKey)
    {
        InitializeComponent();
        _profileName = profileName;
        ProfileNameText.Text = "โปรไฟล์: " + profileName;
        RecoveryKeyText.Text = recoveryKey;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(RecoveryKeyText.Text);
            ActionStatusText.Text = "คัดลอก Recovery Key แล้ว กรุณาล้างคลิปบอร์ดหลังนำไปเก็บ";
            AcknowledgeCheck.Focus();
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = "คัดลอกไม่สำเร็จ: " + ex.Message;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Replaces each character that is invalid in file names with an underscore, e.g. "A/B"
        // becomes "A_B".
        var safeName = string.Concat(_profileName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var dialog = new SaveFileDialog
        {
            Title = "บันทึก Recovery Key",
            FileName = "T-Sentinel-Recovery-" + safeName + ".txt",
            DefaultExt = ".txt",
            Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true
        };
        // ShowDialog returns null or false when the dialog is cancelled; only true continues to
        // the write.
        if (dialog.ShowDialog(this) != true) return;

        var content =
            "T-Sentinel Vault Recovery Key\n" +
            "Profile: " + _profileName + "\n\n" +
            RecoveryKeyText.Text + "\n\n" +
            "เก็บไฟล์นี้เป็นความลับ ผู้ที่มี Recovery Key และสำเนาคลังสามารถตั้งรหัสผ่านใหม่และเปิดไฟล์ได้\n" +
            "T-Sentinel ไม่มีสำเนาของรหัสนี้และไม่สามารถกู้คืนให้ได้หากรหัสผ่านและ Recovery Key สูญหายพร้อมกัน";
        try
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            await File.WriteAllTextAsync(dialog.FileName, content, new UTF8Encoding(false));
            ActionStatusText.Text = "บันทึก Recovery Key แล้ว";
            AcknowledgeCheck.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "บันทึกไม่สำเร็จ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Acknowledge_Changed(object sender, RoutedEventArgs e)
    {
        // Only a definite true enables Done, so a null IsChecked counts as unticked. Unticking
        // disables the button again but leaves the status text as it was.
        DoneButton.IsEnabled = AcknowledgeCheck.IsChecked == true;
        if (DoneButton.IsEnabled)
        {
            ActionStatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            ActionStatusText.Text = "ยืนยันแล้ว คุณสามารถกด “เสร็จสิ้น” ได้";
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // The flag must be set before DialogResult, because assigning DialogResult closes the
        // window and raises Closing, which would otherwise cancel the close.
        _confirmed = true;
        // The key is removed from the text box before the window goes away.
        RecoveryKeyText.Clear();
        DialogResult = true;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_confirmed) return;
        // Blocks every close, including the title-bar button, and turns the status text into a
        // danger-coloured warning.
        e.Cancel = true;
        ActionStatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        ActionStatusText.Text = "กรุณาบันทึก Recovery Key และทำเครื่องหมายยืนยันก่อนปิดหน้าต่าง";
    }
}
