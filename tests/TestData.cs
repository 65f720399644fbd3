using TSentinelVault.Models;
using TSentinelVault.Services;

// Tests share one per-user data folder at a time, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSentinelVault.Tests;

internal static class TestData
{
    public const string Password = "correct horse battery";

    /// <summary>Points the per-user data folder (AppPaths.ProductRoot) at a new temp folder.</summary>
    public static string UseFreshDataHome()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        return AppPaths.ProductRoot;
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "tsv-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A new profile in a fresh data folder, unlocked as the login window does.</summary>
    public static async Task<(ProfileService Profiles, ProfileCreationResult Created, VaultSession Session)> CreateUnlockedAsync(string name = "Alice")
    {
        UseFreshDataHome();
        var profiles = new ProfileService();
        var created = await profiles.CreateProfileAsync(name, Password, NewFolder());
        return (profiles, created, await profiles.UnlockAsync(created.Profile, Password));
    }

    public static string WriteFile(string name, int length)
    {
        var path = Path.Combine(NewFolder(), name);
        File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 31 % 251)).ToArray());
        return path;
    }
}
