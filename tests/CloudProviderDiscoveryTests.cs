/*
 * Checks that cloud-provider discovery returns only provider folders that exist, with the one
 * holding the vault first. The test builds a fake home folder, a Dropbox info.json in a fresh
 * per-user data folder and OneDrive environment variables. Its finally block restores the three
 * variables it changed.
 */
using TSentinelVault.Services;

namespace TSentinelVault.Tests;

public class CloudProviderDiscoveryTests
{
    [Fact]
    public void FindsExistingProviderFoldersOnlyWithTheVaultsFirst()
    {
        var home = TestData.NewFolder();
        var oneDrive = Directory.CreateDirectory(Path.Combine(home, "OneDrive")).FullName;
        var dropbox = Directory.CreateDirectory(Path.Combine(home, "Dropbox (Contoso)")).FullName;
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        var work = TestData.NewFolder();
        var movedDropbox = TestData.NewFolder();
        // Dropbox's own record of a moved folder, in the per-user data folder.
        TestData.UseFreshDataHome();
        var info = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dropbox", "info.json");
        Directory.CreateDirectory(Path.GetDirectoryName(info)!);
        File.WriteAllText(info, System.Text.Json.JsonSerializer.Serialize(new { personal = new { path = movedDropbox } }));
        var saved = (Environment.GetEnvironmentVariable("HOME"), Environment.GetEnvironmentVariable("OneDriveCommercial"), Environment.GetEnvironmentVariable("OneDriveConsumer"));
        try
        {
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("OneDriveCommercial", work);
            // This folder is never created, so it must not be reported, just as Documents is not.
            Environment.SetEnvironmentVariable("OneDriveConsumer", Path.Combine(home, "missing"));

            var found = CloudProviderDiscoveryService.Discover(Path.Combine(dropbox, "T-Sentinel Alice")).Select(l => l.RootPath).ToList();

            // The vault sits inside the Dropbox folder, so that folder leads; then come the
            // OneDriveCommercial folder, the home OneDrive folder and the folder named in
            // info.json.
            Assert.Equal([dropbox, work, oneDrive, movedDropbox], found);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", saved.Item1);
            Environment.SetEnvironmentVariable("OneDriveCommercial", saved.Item2);
            Environment.SetEnvironmentVariable("OneDriveConsumer", saved.Item3);
        }
    }
}
