using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace TSentinelVault.Services;

/// <summary>
/// Gives the vault's .tsvlt blobs their own type name and icon in File Explorer, for the current
/// user only, so no administrator rights are needed.
/// </summary>
public static class FileAssociationService
{
    private const string ProgId = "TSentinelVault.EncryptedFile";

    public static void EnsureRegistered()
    {
        var executable = Environment.ProcessPath;
        if (executable is null) return;
        var icon = $"\"{executable}\",0";
        try
        {
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");
            // Unchanged values are left alone, so Explorer is told to refresh only after an
            // install or a move of the program.
            using var iconKey = classes.CreateSubKey(ProgId + @"\DefaultIcon");
            if (iconKey.GetValue(null) as string == icon) return;
            iconKey.SetValue(null, icon);
            using (var type = classes.CreateSubKey(ProgId)) type.SetValue(null, "T-Sentinel Vault encrypted file");
            using (var extension = classes.CreateSubKey(".tsvlt")) extension.SetValue(null, ProgId);
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
        // The icon is cosmetic: a locked-down registry must not stop the program starting.
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException) { }
    }

    // SHCNE_ASSOCCHANGED with SHCNF_IDLIST: Explorer reloads file-type icons.
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
