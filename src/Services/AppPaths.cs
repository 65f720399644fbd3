using System.IO;

namespace TSentinelVault.Services;

/// <summary>Where the program keeps its per-user data; vaults themselves live wherever the user chose.</summary>
public static class AppPaths
{
    /// <summary>Read on every call so it always follows the current user's local data folder.</summary>
    public static string ProductRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "T-Sentinel Vault");

    public static string RegistryPath => Path.Combine(ProductRoot, "profiles.json");

    public static void EnsureApplicationDirectories() => Directory.CreateDirectory(ProductRoot);
}
