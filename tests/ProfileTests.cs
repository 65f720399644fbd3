/*
 * Exercises the profile lifecycle through ProfileService: creation and unlock, password change,
 * recovery-code use and rotation, import of a vault folder into a fresh registry, decoy setup and
 * registry writes. Each test starts from TestData.CreateUnlockedAsync, which makes a new profile
 * in its own data folder, so the registry a test asserts on holds only the profiles it made. Wrong
 * secrets are expected to fail with UnauthorizedAccessException, refused operations with
 * InvalidOperationException and unreadable data with InvalidDataException.
 */
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault.Tests;

public class ProfileTests
{
    [Fact]
    public async Task CreatedProfileUnlocksWithItsPasswordOnly()
    {
        var (profiles, created, session) = await TestData.CreateUnlockedAsync();
        // A new profile starts with exactly these two folders, in this order.
        Assert.Equal(["ส่วนตัว", "สำคัญ"], session.State.Folders.Select(f => f.Name));
        Assert.Equal(created.Profile.Id, Assert.Single(await profiles.LoadProfilesAsync()).Id);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => profiles.UnlockAsync(created.Profile, "wrong password!"));
    }

    [Fact]
    public async Task PasswordChangeRecoveryAndRotationReplaceTheOldSecrets()
    {
        var (profiles, created, session) = await TestData.CreateUnlockedAsync();
        // After the change, the old password no longer unlocks.
        await profiles.ChangePasswordAsync(session, TestData.Password, "second password");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => profiles.UnlockAsync(created.Profile, TestData.Password));

        // The recovery code sets a new password without the current one.
        await profiles.RecoverPasswordAsync(created.Profile, created.RecoveryCode, "third password");
        using (var recovered = await profiles.UnlockAsync(created.Profile, "third password"))
        {
            // Index 0 is the newest audit entry, so the recovery is the last thing recorded.
            Assert.Equal("กู้คืนโปรไฟล์", recovered.State.AuditLog[0].Action);
            // Rotation returns a new code: the first code stops working and the returned one
            // works.
            var rotated = await profiles.RotateRecoveryKeyAsync(recovered);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => profiles.RecoverPasswordAsync(created.Profile, created.RecoveryCode, "fourth password"));
            await profiles.RecoverPasswordAsync(created.Profile, rotated, "fourth password");
        }
        (await profiles.UnlockAsync(created.Profile, "fourth password")).Dispose();
    }

    [Fact]
    public async Task RecoveryCodeIgnoresCaseSpacesAndDashes()
    {
        var code = RecoveryKeyService.Generate();
        var id = Guid.NewGuid();
        // The code is typed in lower case, with spaces in place of dashes and padding spaces
        // around it, and must still derive the same key.
        var typed = " " + code.Replace("-", " ").ToLowerInvariant() + " ";
        Assert.Equal(RecoveryKeyService.DeriveWrappingKey(code, id), RecoveryKeyService.DeriveWrappingKey(typed, id));
        // The profile id enters the derivation, so the same code gives a different key for another
        // profile.
        Assert.NotEqual(RecoveryKeyService.DeriveWrappingKey(code, id), RecoveryKeyService.DeriveWrappingKey(code, Guid.NewGuid()));
        Assert.NotEqual(code, RecoveryKeyService.Generate());
    }

    [Fact]
    public async Task ExistingVaultFolderImportsIntoAnotherRegistry()
    {
        var (_, created, session) = await TestData.CreateUnlockedAsync();
        session.Dispose();
        // A fresh data folder starts with an empty registry, so the import below becomes its only
        // entry.
        TestData.UseFreshDataHome();
        // Carried to another place: the original folder is gone, so only the chosen folder is valid.
        var carried = Path.Combine(TestData.NewFolder(), "carried");
        Directory.Move(created.Profile.VaultPath, carried);
        var profiles = new ProfileService();
        var imported = await profiles.ImportProfileAsync(carried);
        Assert.Equal(carried, imported.VaultPath);
        Assert.Equal(created.Profile.Id, Assert.Single(await profiles.LoadProfilesAsync()).Id);
        (await profiles.UnlockAsync(imported, TestData.Password)).Dispose();
        // A folder without vault data is rejected with FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => profiles.ImportProfileAsync(TestData.NewFolder()));
    }

    [Fact]
    public async Task DecoyPasswordOpensTheHiddenDecoyVaultUntilDisabled()
    {
        var (profiles, real, session) = await TestData.CreateUnlockedAsync("Real");
        var decoy = await profiles.CreateProfileAsync("Decoy", "decoy own password", TestData.NewFolder());
        // Built by the test: the licence check itself stays as it is.
        session.Entitlement = new EntitlementContext { Plan = PlanTier.Pro };
        // Arguments are the real session, the decoy id, the real password, the decoy's own
        // password and the panic password that will open the decoy.
        await profiles.ConfigureDuressAsync(session, decoy.Profile.Id, TestData.Password, "decoy own password", "panic password");

        // Once set up, the decoy is hidden from the profile list.
        Assert.Equal(real.Profile.Id, Assert.Single(await profiles.LoadProfilesAsync()).Id);
        using (var opened = await profiles.UnlockAsync(real.Profile, "panic password"))
        {
            Assert.Equal(decoy.Profile.Id, opened.Profile.Id);
            // The session belongs to the decoy, yet licensing still refers to the real profile.
            Assert.Equal(real.Profile.Id, opened.LicensingProfileId);
        }
        await profiles.DisableDuressAsync(session, TestData.Password);
        // Disabling brings the decoy back into the list, and the panic password stops working.
        Assert.Equal(2, (await profiles.LoadProfilesAsync()).Count);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => profiles.UnlockAsync(real.Profile, "panic password"));
    }

    [Fact]
    public async Task DecoySetupIsRefusedOnTheFreePlan()
    {
        var (profiles, _, session) = await TestData.CreateUnlockedAsync();
        // With the default entitlement the setup throws, even though the decoy id is random.
        await Assert.ThrowsAsync<InvalidOperationException>(() => profiles.ConfigureDuressAsync(session, Guid.NewGuid(), TestData.Password, "x", "panic password"));
    }

    [Fact]
    public async Task RegistryWriteLeavesNoTempFileAndKeepsOneEntryPerProfile()
    {
        var (profiles, created, session) = await TestData.CreateUnlockedAsync();
        // Saving the same profile twice must replace its entry, not append a second one.
        await profiles.UpdateProfileAsync(session.Profile);
        await profiles.UpdateProfileAsync(session.Profile);
        Assert.Single(await profiles.LoadProfilesAsync());
        // No *.tmp file may remain in the data folder or anywhere under the vault.
        Assert.Empty(Directory.GetFiles(AppPaths.ProductRoot, "*.tmp"));
        Assert.Empty(Directory.GetFiles(created.Profile.VaultPath, "*.tmp", SearchOption.AllDirectories));
        // A corrupt registry must surface as InvalidDataException rather than as an empty list.
        File.WriteAllText(AppPaths.RegistryPath, "{ broken");
        await Assert.ThrowsAsync<InvalidDataException>(() => profiles.LoadProfilesAsync());
    }
}
