/*
 * Manages vault profiles: a registry of profile descriptors kept under the application directory,
 * a copy of each descriptor inside its vault folder, and the key material those descriptors hold.
 * A random 32-byte master key is wrapped separately under a password-derived key, a recovery-code
 * key and, optionally, a duress password key. Password changes, recovery and rotation therefore
 * replace only a wrapper while the master key stays the same. Password checks derive a key and
 * compare its verifier in fixed time before anything is unwrapped. Descriptor changes go through
 * the atomic temp-file writer, the vault copy first and the registry second.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

public sealed class ProfileService
{
    /// <summary>
    /// Name of the descriptor file written into each vault folder. Import requires this file to be
    /// present in the folder the user selects.
    /// </summary>
    public const string ProfileFileName = "vault.profile.json";

    /// <summary>
    /// Shared by the registry and the per-vault descriptor files, so both use the same camelCase
    /// property names. Import reads a vault's descriptor with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Returns an empty list when no registry file exists yet. Otherwise it sorts the profiles most
    /// recently opened first, then by display name. Profiles flagged hidden, such as a configured
    /// duress target, are dropped unless includeHidden is true.
    /// </summary>
    public async Task<IReadOnlyList<ProfileDescriptor>> LoadProfilesAsync(bool includeHidden = false)
    {
        AppPaths.EnsureApplicationDirectories();
        if (!File.Exists(AppPaths.RegistryPath)) return [];
        try
        {
            await using var stream = File.OpenRead(AppPaths.RegistryPath);
            // A JSON literal null gives an empty registry rather than a null reference, so the
            // query below always has a list to read.
            var registry = await JsonSerializer.DeserializeAsync<ProfileRegistry>(stream, JsonOptions) ?? new ProfileRegistry();
            return registry.Profiles
                .Where(p => includeHidden || !p.IsHidden)
                .OrderByDescending(p => p.LastOpenedUtc)
                .ThenBy(p => p.DisplayName)
                .ToList();
        }
        catch (JsonException)
        {
            // A registry that does not parse is reported as corrupt data and asks the user to
            // import the vault folder again. Registry entries can be rebuilt from each vault's own
            // descriptor file.
            throw new InvalidDataException("รายการโปรไฟล์ในเครื่องเสียหาย กรุณานำเข้าคลังเดิมจากโฟลเดอร์ที่เก็บข้อมูล");
        }
    }

    public async Task<ProfileCreationResult> CreateProfileAsync(string displayName, string password, string storageRoot)
    {
        // The name is trimmed before validation, so the 2–50 length rule applies to the trimmed
        // text.
        displayName = displayName.Trim();
        ValidateProfileInput(displayName, password, storageRoot);
        var id = Guid.NewGuid();
        var safeName = SanitizeFolderName(displayName);
        // The folder name joins the sanitized display name with the first 8 hex digits of the
        // profile id. For example, "My Docs" with an id starting 1a2b3c4d gives "T-Sentinel My
        // Docs-1a2b3c4d" under the full storage root. The id suffix lets two profiles with the
        // same name coexist.
        var vaultPath = Path.Combine(Path.GetFullPath(storageRoot), $"T-Sentinel {safeName}-{id.ToString("N")[..8]}");
        if (Directory.Exists(vaultPath)) throw new IOException("มีโฟลเดอร์คลังชื่อนี้อยู่แล้ว");
        Directory.CreateDirectory(vaultPath);

        // Each wrapper gets its own material: a fresh salt for the password KDF, an independent
        // random master key, and a recovery code whose derived key also takes the profile id.
        var salt = RandomNumberGenerator.GetBytes(32);
        var passwordKey = CryptoService.DerivePasswordKey(password, salt, 600000);
        var masterKey = RandomNumberGenerator.GetBytes(32);
        var recoveryCode = RecoveryKeyService.Generate();
        var recoveryKey = RecoveryKeyService.DeriveWrappingKey(recoveryCode, id);
        try
        {
            var verifier = CryptoService.ComputePasswordVerifier(passwordKey);
            // The same master key is wrapped twice, once under the password key and once under the
            // recovery key. The profile id is passed to both wraps, and every unwrap in this class
            // passes the same id.
            var (wrapped, nonce, tag) = CryptoService.WrapKey(passwordKey, masterKey, id);
            var (recoveryWrapped, recoveryNonce, recoveryTag) = CryptoService.WrapKey(recoveryKey, masterKey, id);
            var profile = new ProfileDescriptor
            {
                Id = id,
                DisplayName = displayName,
                VaultPath = vaultPath,
                Salt = Convert.ToBase64String(salt),
                KdfIterations = 600000,
                PasswordVerifier = Convert.ToBase64String(verifier),
                WrappedMasterKey = Convert.ToBase64String(wrapped),
                WrapNonce = Convert.ToBase64String(nonce),
                WrapTag = Convert.ToBase64String(tag),
                RecoveryWrappedMasterKey = Convert.ToBase64String(recoveryWrapped),
                RecoveryWrapNonce = Convert.ToBase64String(recoveryNonce),
                RecoveryWrapTag = Convert.ToBase64String(recoveryTag)
            };
            // The vault state is written before either descriptor copy. The registry is updated
            // last, so it only gains the entry after the vault and its descriptor file were
            // written.
            var storage = new VaultStorageService(profile, masterKey);
            var state = new VaultState();
            state.Folders.AddRange([
                new VaultFolder{ Name = "ส่วนตัว", Icon = "●", AccentHex = "#5165F6", Description = "ไฟล์ส่วนตัวทั่วไป" },
                new VaultFolder{ Name = "สำคัญ", Icon = "★", AccentHex = "#E0A72F", Description = "เอกสารและไฟล์ที่ต้องใช้บ่อย" }
            ]);
            state.AddAudit("สร้างคลัง", $"สร้างโปรไฟล์ {displayName}");
            await storage.InitializeAsync(state);
            await WriteProfileFileAsync(profile);
            await UpsertRegistryAsync(profile);
            // The plain recovery code exists only in this return value. Only its wrapped master
            // key is stored, so the caller must show the code to the user now.
            return new ProfileCreationResult(profile, recoveryCode);
        }
        catch
        {
            // On any failure the half-built vault folder is removed. Errors from that cleanup are
            // swallowed so the original exception is the one rethrown.
            try { if (Directory.Exists(vaultPath)) Directory.Delete(vaultPath, recursive: true); } catch { }
            throw;
        }
        finally
        {
            // All raw key material and the salt are cleared whether creation succeeded or not. The
            // salt's base64 copy is already in the descriptor.
            CryptographicOperations.ZeroMemory(passwordKey);
            CryptographicOperations.ZeroMemory(masterKey);
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(recoveryKey);
        }
    }

    /// <summary>
    /// The path the user chose replaces the VaultPath stored in the file, so a vault folder that
    /// was moved or synced to a new location still registers correctly. The descriptor is validated
    /// before it is added, or replaces an entry with the same id, in the registry.
    /// </summary>
    public async Task<ProfileDescriptor> ImportProfileAsync(string vaultPath)
    {
        vaultPath = Path.GetFullPath(vaultPath);
        var profileFile = Path.Combine(vaultPath, ProfileFileName);
        if (!File.Exists(profileFile)) throw new FileNotFoundException("ไม่พบ vault.profile.json ในโฟลเดอร์ที่เลือก");
        // Beyond the descriptor file, the folder must hold the encrypted index under .tsvault, or
        // it is rejected as not being a vault.
        if (!File.Exists(Path.Combine(vaultPath, ".tsvault", "index.tsidx"))) throw new InvalidDataException("ไม่พบดัชนีคลังเข้ารหัสในโฟลเดอร์ที่เลือก");
        await using var stream = File.OpenRead(profileFile);
        var profile = await JsonSerializer.DeserializeAsync<ProfileDescriptor>(stream, JsonOptions) ?? throw new InvalidDataException("อ่านข้อมูลโปรไฟล์ไม่ได้");
        profile.VaultPath = vaultPath;
        ValidateDescriptor(profile);
        await UpsertRegistryAsync(profile);
        return profile;
    }

    /// <summary>
    /// Succeeds in one of two ways. A password matching the stored verifier unwraps this profile's
    /// own master key. Otherwise, if a duress password is configured and matches, the session opens
    /// the decoy target profile instead. The caller receives the master key and owns it from then
    /// on.
    /// </summary>
    public async Task<VaultSession> UnlockAsync(ProfileDescriptor profile, string password)
    {
        ValidateDescriptor(profile);
        var salt = Convert.FromBase64String(profile.Salt);
        var passwordKey = CryptoService.DerivePasswordKey(password, salt, profile.KdfIterations);
        try
        {
            var verifier = CryptoService.ComputePasswordVerifier(passwordKey);
            var expected = Convert.FromBase64String(profile.PasswordVerifier);
            // The comparison runs in fixed time. A mismatch is not yet final, because the same
            // password may be the duress password configured on this profile.
            if (!CryptographicOperations.FixedTimeEquals(verifier, expected))
            {
                var duressSession = await TryUnlockDuressAsync(profile, password);
                if (duressSession is not null) return duressSession;
                // A failed duress attempt gives the same error as an ordinary wrong password.
                throw new UnauthorizedAccessException("รหัสผ่านไม่ถูกต้อง");
            }

            // A CryptographicException from the unwrap, for example when the stored tag does not
            // match, is turned into the "wrong password or damaged key data" error by the outer
            // catch.
            var masterKey = CryptoService.UnwrapKey(
                passwordKey,
                Convert.FromBase64String(profile.WrappedMasterKey),
                Convert.FromBase64String(profile.WrapNonce),
                Convert.FromBase64String(profile.WrapTag),
                profile.Id);
            try
            {
                var storage = new VaultStorageService(profile, masterKey);
                var state = await storage.LoadStateAsync();
                // Only a normal unlock stamps LastOpenedUtc, which sets the sort order in
                // LoadProfilesAsync. The duress path returns before this point.
                profile.LastOpenedUtc = DateTime.UtcNow;
                await WriteProfileFileAsync(profile);
                await UpsertRegistryAsync(profile);
                var entitlement = await new EntitlementService().LoadAsync(profile.Id);
                return new VaultSession { Profile = profile, LicensingProfileId = profile.Id, MasterKey = masterKey, Storage = storage, State = state, Entitlement = entitlement };
            }
            catch
            {
                // If loading or saving fails after the unwrap, the master key is cleared here,
                // because no session exists yet to own it.
                CryptographicOperations.ZeroMemory(masterKey);
                throw;
            }
        }
        catch (CryptographicException ex)
        {
            throw new UnauthorizedAccessException("รหัสผ่านไม่ถูกต้อง หรือข้อมูลกุญแจของโปรไฟล์เสียหาย", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// <summary>
    /// Re-wraps the session's existing master key under a key derived from the new password with a
    /// fresh salt. Stored vault data stays readable with no re-encryption. The recovery and duress
    /// wrappers are left untouched.
    /// </summary>
    public async Task ChangePasswordAsync(VaultSession session, string currentPassword, string newPassword)
    {
        if (newPassword.Length < 10) throw new ArgumentException("รหัสผ่านใหม่ต้องมีอย่างน้อย 10 ตัวอักษร");
        var profile = session.Profile;
        var oldSalt = Convert.FromBase64String(profile.Salt);
        var oldKey = CryptoService.DerivePasswordKey(currentPassword, oldSalt, profile.KdfIterations);
        var newSalt = RandomNumberGenerator.GetBytes(32);
        byte[]? newKey = null;
        try
        {
            var verifier = CryptoService.ComputePasswordVerifier(oldKey);
            // The current password is verified against the stored verifier before anything is
            // changed. A wrong value throws before the descriptor is modified.
            if (!CryptographicOperations.FixedTimeEquals(verifier, Convert.FromBase64String(profile.PasswordVerifier)))
                throw new UnauthorizedAccessException("รหัสผ่านปัจจุบันไม่ถูกต้อง");
            newKey = CryptoService.DerivePasswordKey(newPassword, newSalt, 600000);
            var newVerifier = CryptoService.ComputePasswordVerifier(newKey);
            var (wrapped, nonce, tag) = CryptoService.WrapKey(newKey, session.MasterKey, profile.Id);
            // The in-memory descriptor is updated first, then the audit entry is saved with the
            // vault state, then the descriptor file, then the registry.
            profile.Salt = Convert.ToBase64String(newSalt);
            profile.KdfIterations = 600000;
            profile.PasswordVerifier = Convert.ToBase64String(newVerifier);
            profile.WrappedMasterKey = Convert.ToBase64String(wrapped);
            profile.WrapNonce = Convert.ToBase64String(nonce);
            profile.WrapTag = Convert.ToBase64String(tag);
            session.State.AddAudit("เปลี่ยนรหัสผ่าน", "อัปเดตรหัสผ่านของโปรไฟล์แล้ว");
            await session.Storage.SaveStateAsync(session.State);
            await WriteProfileFileAsync(profile);
            await UpsertRegistryAsync(profile);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(oldSalt);
            CryptographicOperations.ZeroMemory(oldKey);
            CryptographicOperations.ZeroMemory(newSalt);
            if (newKey is not null) CryptographicOperations.ZeroMemory(newKey);
        }
    }

    /// <summary>
    /// Lets a user who lost the password set a new one by unwrapping the master key with the
    /// recovery code. The recovery wrapper is kept, so the same code keeps working afterwards.
    /// </summary>
    public async Task RecoverPasswordAsync(ProfileDescriptor profile, string recoveryKey, string newPassword)
    {
        ValidateDescriptor(profile);
        if (!profile.HasRecoveryKey) throw new InvalidOperationException("โปรไฟล์นี้ยังไม่มี Recovery Key กรุณาใช้รหัสผ่านเดิมเพื่อเข้าสู่ระบบ แล้วสร้าง Recovery Key ในการตั้งค่า");
        if (newPassword.Length < 10) throw new ArgumentException("รหัสผ่านใหม่ต้องมีอย่างน้อย 10 ตัวอักษร");
        byte[]? recoveryWrappingKey = null;
        byte[]? masterKey = null;
        byte[]? newPasswordKey = null;
        var newSalt = RandomNumberGenerator.GetBytes(32);
        try
        {
            recoveryWrappingKey = RecoveryKeyService.DeriveWrappingKey(recoveryKey, profile.Id);
            masterKey = CryptoService.UnwrapKey(
                recoveryWrappingKey,
                Convert.FromBase64String(profile.RecoveryWrappedMasterKey),
                Convert.FromBase64String(profile.RecoveryWrapNonce),
                Convert.FromBase64String(profile.RecoveryWrapTag),
                profile.Id);

            // Loading the state with the recovered key shows that the key really opens this vault
            // before the password fields are overwritten.
            var storage = new VaultStorageService(profile, masterKey);
            var state = await storage.LoadStateAsync();
            newPasswordKey = CryptoService.DerivePasswordKey(newPassword, newSalt, 600000);
            var verifier = CryptoService.ComputePasswordVerifier(newPasswordKey);
            var (wrapped, nonce, tag) = CryptoService.WrapKey(newPasswordKey, masterKey, profile.Id);
            profile.Salt = Convert.ToBase64String(newSalt);
            profile.KdfIterations = 600000;
            profile.PasswordVerifier = Convert.ToBase64String(verifier);
            profile.WrappedMasterKey = Convert.ToBase64String(wrapped);
            profile.WrapNonce = Convert.ToBase64String(nonce);
            profile.WrapTag = Convert.ToBase64String(tag);
            state.AddAudit("กู้คืนโปรไฟล์", "ตั้งรหัสผ่านใหม่ด้วย Recovery Key");
            await storage.SaveStateAsync(state);
            await WriteProfileFileAsync(profile);
            await UpsertRegistryAsync(profile);
        }
        catch (CryptographicException ex)
        {
            // A wrong recovery code fails at the unwrap and surfaces as an authorization error.
            throw new UnauthorizedAccessException("Recovery Key ไม่ถูกต้อง หรือข้อมูลกู้คืนของโปรไฟล์เสียหาย", ex);
        }
        catch (FormatException ex)
        {
            // Malformed base64 in the stored recovery fields is reported as damaged profile data
            // rather than a wrong code.
            throw new InvalidDataException("ข้อมูลกู้คืนของโปรไฟล์เสียหาย", ex);
        }
        finally
        {
            if (recoveryWrappingKey is not null) CryptographicOperations.ZeroMemory(recoveryWrappingKey);
            if (masterKey is not null) CryptographicOperations.ZeroMemory(masterKey);
            if (newPasswordKey is not null) CryptographicOperations.ZeroMemory(newPasswordKey);
            CryptographicOperations.ZeroMemory(newSalt);
        }
    }

    /// <summary>
    /// A new recovery code replaces the recovery wrapper fields. The previous code can no longer
    /// unwrap the master key once these fields are saved. The new plain code is returned so the
    /// caller can show it.
    /// </summary>
    public async Task<string> RotateRecoveryKeyAsync(VaultSession session)
    {
        var recoveryCode = RecoveryKeyService.Generate();
        var recoveryKey = RecoveryKeyService.DeriveWrappingKey(recoveryCode, session.Profile.Id);
        try
        {
            var (wrapped, nonce, tag) = CryptoService.WrapKey(recoveryKey, session.MasterKey, session.Profile.Id);
            session.Profile.RecoveryWrappedMasterKey = Convert.ToBase64String(wrapped);
            session.Profile.RecoveryWrapNonce = Convert.ToBase64String(nonce);
            session.Profile.RecoveryWrapTag = Convert.ToBase64String(tag);
            session.State.AddAudit("สร้าง Recovery Key", "สร้าง Recovery Key ชุดใหม่แล้ว ชุดเดิมถูกยกเลิก");
            await session.Storage.SaveStateAsync(session.State);
            await WriteProfileFileAsync(session.Profile);
            await UpsertRegistryAsync(session.Profile);
            return recoveryCode;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(recoveryKey);
        }
    }

    /// <summary>
    /// Persists a descriptor the caller has already changed, to both its vault copy and the
    /// registry.
    /// </summary>
    public async Task UpdateProfileAsync(ProfileDescriptor profile)
    {
        await WriteProfileFileAsync(profile);
        await UpsertRegistryAsync(profile);
    }

    /// <summary>
    /// Sets a duress password on the primary profile. When that password is entered at the
    /// primary's unlock, the target profile opens instead. The target's master key is wrapped under
    /// the duress key and stored in the primary's descriptor, and the target is hidden from the
    /// normal profile list.
    /// </summary>
    public async Task ConfigureDuressAsync(VaultSession primarySession, Guid targetProfileId, string currentPassword, string targetPassword, string duressPassword)
    {
        if (!primarySession.Entitlement.Has(ProFeature.DuressProfile)) throw new InvalidOperationException("โหมดโปรไฟล์ลวงเป็นความสามารถ Pro");
        if (duressPassword.Length < 10) throw new ArgumentException("รหัสลวงต้องมีอย่างน้อย 10 ตัวอักษร");
        // The duress password must differ from the real one. Otherwise UnlockAsync would always
        // match the real verifier first and never reach the duress path.
        if (string.Equals(currentPassword, duressPassword, StringComparison.Ordinal)) throw new ArgumentException("รหัสลวงต้องไม่ซ้ำกับรหัสจริง");
        if (!PasswordMatches(primarySession.Profile, currentPassword)) throw new UnauthorizedAccessException("รหัสผ่านปัจจุบันไม่ถูกต้อง");
        var profiles = await LoadProfilesAsync(includeHidden: true);
        var target = profiles.FirstOrDefault(p => p.Id == targetProfileId) ?? throw new InvalidOperationException("ไม่พบโปรไฟล์ลวงที่เลือก");
        if (target.Id == primarySession.Profile.Id) throw new InvalidOperationException("โปรไฟล์จริงและโปรไฟล์ลวงต้องเป็นคนละโปรไฟล์");
        // The target's own password is needed to obtain its master key. This unlock also stamps
        // and saves the target's LastOpenedUtc.
        var targetSession = await UnlockAsync(target, targetPassword);
        try
        {
            var salt = RandomNumberGenerator.GetBytes(32);
            var duressKey = CryptoService.DerivePasswordKey(duressPassword, salt, 600000);
            try
            {
                var verifier = CryptoService.ComputePasswordVerifier(duressKey);
                try
                {
                    // The target's id is passed to this wrap because TryUnlockDuressAsync unwraps
                    // with the target's id, not the primary's.
                    var (wrapped, nonce, tag) = CryptoService.WrapKey(duressKey, targetSession.MasterKey, target.Id);
                    var profile = primarySession.Profile;
                    profile.DuressTargetProfileId = target.Id;
                    profile.DuressSalt = Convert.ToBase64String(salt);
                    profile.DuressKdfIterations = 600000;
                    profile.DuressPasswordVerifier = Convert.ToBase64String(verifier);
                    profile.DuressWrappedMasterKey = Convert.ToBase64String(wrapped);
                    profile.DuressWrapNonce = Convert.ToBase64String(nonce);
                    profile.DuressWrapTag = Convert.ToBase64String(tag);
                    // Hiding the target keeps the decoy out of the default profile list.
                    // LoadProfilesAsync still returns it when includeHidden is true.
                    target.IsHidden = true;
                    await WriteProfileFileAsync(profile);
                    await UpsertRegistryAsync(profile);
                    await WriteProfileFileAsync(target);
                    await UpsertRegistryAsync(target);
                    // The audit entry leaves out the target's name, so the primary vault's history
                    // does not reveal which profile is the decoy.
                    primarySession.State.AddAudit("ตั้งค่าโหมดฉุกเฉิน", "ตั้งค่าโปรไฟล์ลวงแล้ว (ไม่บันทึกชื่อโปรไฟล์เป้าหมายในบันทึกกิจกรรม)");
                    await primarySession.Storage.SaveStateAsync(primarySession.State);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(verifier);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(salt);
                CryptographicOperations.ZeroMemory(duressKey);
            }
        }
        finally
        {
            // The target session exists only to reach its master key, so it is disposed whether
            // configuration succeeded or failed.
            targetSession.Dispose();
        }
    }

    /// <summary>
    /// Requires the real password, makes the decoy visible again if it is still registered, then
    /// clears the duress fields. Empty strings make TryUnlockDuressAsync fail base64-free checks
    /// and return null.
    /// </summary>
    public async Task DisableDuressAsync(VaultSession primarySession, string currentPassword)
    {
        if (!PasswordMatches(primarySession.Profile, currentPassword)) throw new UnauthorizedAccessException("รหัสผ่านปัจจุบันไม่ถูกต้อง");
        var targetId = primarySession.Profile.DuressTargetProfileId;
        if (targetId is not null)
        {
            var profiles = await LoadProfilesAsync(includeHidden: true);
            var target = profiles.FirstOrDefault(p => p.Id == targetId.Value);
            if (target is not null)
            {
                target.IsHidden = false;
                await WriteProfileFileAsync(target);
                await UpsertRegistryAsync(target);
            }
        }
        primarySession.Profile.DuressTargetProfileId = null;
        primarySession.Profile.DuressSalt = string.Empty;
        primarySession.Profile.DuressPasswordVerifier = string.Empty;
        primarySession.Profile.DuressWrappedMasterKey = string.Empty;
        primarySession.Profile.DuressWrapNonce = string.Empty;
        primarySession.Profile.DuressWrapTag = string.Empty;
        await WriteProfileFileAsync(primarySession.Profile);
        await UpsertRegistryAsync(primarySession.Profile);
        primarySession.State.AddAudit("ปิดโหมดฉุกเฉิน", "ยกเลิกโปรไฟล์ลวงแล้ว");
        await primarySession.Storage.SaveStateAsync(primarySession.State);
    }

    /// <summary>
    /// Returns null, never throws, for any non-match. This covers no duress setup, malformed base64
    /// in the salt or verifier, a verifier mismatch, a target no longer in the registry, and a
    /// CryptographicException anywhere inside. In each case UnlockAsync reports an ordinary wrong
    /// password.
    /// </summary>
    private async Task<VaultSession?> TryUnlockDuressAsync(ProfileDescriptor source, string password)
    {
        if (!source.HasDuressProfile || source.DuressTargetProfileId is null) return null;
        byte[] salt;
        try { salt = Convert.FromBase64String(source.DuressSalt); }
        catch (FormatException) { return null; }
        var key = CryptoService.DerivePasswordKey(password, salt, source.DuressKdfIterations);
        try
        {
            var verifier = CryptoService.ComputePasswordVerifier(key);
            byte[] expected;
            try { expected = Convert.FromBase64String(source.DuressPasswordVerifier); }
            catch (FormatException) { CryptographicOperations.ZeroMemory(verifier); return null; }
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(verifier, expected)) return null;
                var profiles = await LoadProfilesAsync(includeHidden: true);
                var target = profiles.FirstOrDefault(p => p.Id == source.DuressTargetProfileId.Value);
                if (target is null) return null;
                var masterKey = CryptoService.UnwrapKey(key, Convert.FromBase64String(source.DuressWrappedMasterKey), Convert.FromBase64String(source.DuressWrapNonce), Convert.FromBase64String(source.DuressWrapTag), target.Id);
                try
                {
                    var storage = new VaultStorageService(target, masterKey);
                    var state = await storage.LoadStateAsync();
                    // Licensing stays tied to the source profile. The session shows the decoy's
                    // data but carries the real profile's id and entitlement.
                    var entitlement = await new EntitlementService().LoadAsync(source.Id);
                    return new VaultSession { Profile = target, LicensingProfileId = source.Id, MasterKey = masterKey, Storage = storage, State = state, Entitlement = entitlement };
                }
                catch
                {
                    CryptographicOperations.ZeroMemory(masterKey);
                    throw;
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(verifier);
                CryptographicOperations.ZeroMemory(expected);
            }
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// <summary>
    /// Re-derives the key with the profile's own salt and iteration count and compares verifiers in
    /// fixed time. Used where a session is already open but the real password must be confirmed
    /// again.
    /// </summary>
    private static bool PasswordMatches(ProfileDescriptor profile, string password)
    {
        var salt = Convert.FromBase64String(profile.Salt);
        var key = CryptoService.DerivePasswordKey(password, salt, profile.KdfIterations);
        try { return CryptographicOperations.FixedTimeEquals(CryptoService.ComputePasswordVerifier(key), Convert.FromBase64String(profile.PasswordVerifier)); }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(salt); }
    }

    private static void ValidateProfileInput(string displayName, string password, string storageRoot)
    {
        if (displayName.Length is < 2 or > 50) throw new ArgumentException("ชื่อโปรไฟล์ต้องยาว 2–50 ตัวอักษร");
        if (password.Length < 10) throw new ArgumentException("รหัสผ่านต้องมีอย่างน้อย 10 ตัวอักษร");
        if (string.IsNullOrWhiteSpace(storageRoot)) throw new ArgumentException("กรุณาเลือกตำแหน่งจัดเก็บคลัง");
        // As a side effect, validation creates the storage root when it does not exist yet.
        Directory.CreateDirectory(Path.GetFullPath(storageRoot));
    }

    private static void ValidateDescriptor(ProfileDescriptor profile)
    {
        // Rejects descriptors with a missing id, name, salt or wrapped key, or with a KDF
        // iteration count below 100000. The imported or stored value is used only if it meets that
        // floor.
        if (profile.Id == Guid.Empty || string.IsNullOrWhiteSpace(profile.DisplayName) || string.IsNullOrWhiteSpace(profile.Salt) || string.IsNullOrWhiteSpace(profile.WrappedMasterKey) || profile.KdfIterations < 100000)
            throw new InvalidDataException("ข้อมูลโปรไฟล์ไม่ครบหรือไม่ปลอดภัย");
        // The vault folder must be reachable, for example when it sits on a removable or synced
        // drive.
        if (!Directory.Exists(profile.VaultPath)) throw new DirectoryNotFoundException("ไม่พบตำแหน่งคลัง อาจถอดไดรฟ์ภายนอกหรือคลาวด์ยังซิงก์ไม่เสร็จ");
    }

    /// <summary>
    /// Read-modify-write of the whole registry. Any entry with the same id is removed before the
    /// new one is added, so a profile appears once and its latest descriptor wins. Its position
    /// moves to the end, which LoadProfilesAsync's sorting makes irrelevant.
    /// </summary>
    private static async Task UpsertRegistryAsync(ProfileDescriptor profile)
    {
        AppPaths.EnsureApplicationDirectories();
        ProfileRegistry registry;
        if (File.Exists(AppPaths.RegistryPath))
        {
            // The read stream's scope ends at the closing brace, so the file is closed before the
            // atomic writer moves a new file over the same path.
            await using var read = File.OpenRead(AppPaths.RegistryPath);
            registry = await JsonSerializer.DeserializeAsync<ProfileRegistry>(read, JsonOptions) ?? new ProfileRegistry();
        }
        else registry = new ProfileRegistry();
        registry.Profiles.RemoveAll(p => p.Id == profile.Id);
        registry.Profiles.Add(profile);
        await WriteJsonAtomicallyAsync(AppPaths.RegistryPath, registry);
    }

    private static Task WriteProfileFileAsync(ProfileDescriptor profile) =>
        WriteJsonAtomicallyAsync(Path.Combine(profile.VaultPath, ProfileFileName), profile);

    /// <summary>
    /// Writes to a unique sibling temp file, for example "vault.profile.json.&lt;32 hex&gt;.tmp",
    /// then moves it over the target. Readers see either the old or the complete new file, never a
    /// partial one.
    /// </summary>
    private static async Task WriteJsonAtomicallyAsync<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew fails rather than reuse an existing temp file. WriteThrough and the flush
            // push the bytes to disk before the move.
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, value, JsonOptions);
                await stream.FlushAsync();
            }
            // The stream is already disposed here; the move needs the temp file closed.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists. This cleanup only removes
            // leftovers from a failed write and ignores its own errors.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    private static string SanitizeFolderName(string value)
    {
        // Each character not allowed in a file name becomes '_'. For example, "a/b" becomes "a_b".
        // If the result is blank, "Vault" is used instead.
        var cleaned = new string(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "Vault" : cleaned;
    }
}
