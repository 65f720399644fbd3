using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>
/// Recipient-only sharing. Each profile has an ECDH P-256 key pair kept in its encrypted state; its
/// public half travels as a .tscontact card. A .tshare is made for one card: an ephemeral key agreed
/// with the card's public key gives the content key, so only that profile's private key opens it.
/// </summary>
public sealed class RecipientShareService
{
    private static readonly byte[] PackageMagic = Encoding.ASCII.GetBytes("TSHARE01");
    private static readonly byte[] PackageKeyContext = Encoding.UTF8.GetBytes("T-Sentinel Vault recipient share v1");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Creates the key pair on first use; the caller saves the state.</summary>
    public SharingIdentity EnsureIdentity(VaultSession session)
    {
        if (session.State.SharingIdentity is { } identity) return identity;
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        identity = new SharingIdentity
        {
            ProfileId = session.Profile.Id,
            DisplayName = session.Profile.DisplayName,
            PublicKey = Convert.ToBase64String(publicKey),
            Fingerprint = ComputeFingerprint(publicKey),
            PrivateKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey())
        };
        session.State.SharingIdentity = identity;
        return identity;
    }

    public Task ExportOwnContactAsync(VaultSession session, string path) =>
        File.WriteAllTextAsync(path, JsonSerializer.Serialize(OwnCard(session), JsonOptions));

    public async Task<ShareContact> ImportContactAsync(string path) => ParseContact(await File.ReadAllTextAsync(path));

    /// <summary>
    /// Layout: 8-byte magic, 4-byte little-endian header length, the JSON header, then the content
    /// in CryptoService's file format. The header is part of the key derivation, so a changed
    /// header (another file name, another recipient) makes the content fail to decrypt.
    /// </summary>
    public async Task CreatePackageAsync(VaultSession session, VaultItem item, ShareContact contact, string path, IProgress<double>? progress)
    {
        using var recipientKey = ECDiffieHellman.Create();
        recipientKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(contact.PublicKey), out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var fileId = Guid.NewGuid();
        var header = JsonSerializer.SerializeToUtf8Bytes(new PackageHeader(contact.ProfileId, session.Profile.Id, session.Profile.DisplayName,
            Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo()), item.Name, fileId), JsonOptions);
        var plaintext = await session.Storage.DecryptToTemporaryFileAsync(item);
        var content = TempFileService.CreatePath("content.tsvlt");
        var key = DeriveKey(ephemeral.DeriveRawSecretAgreement(recipientKey.PublicKey), header);
        try
        {
            await CryptoService.EncryptFileAsync(plaintext, content, key, fileId, progress);
            await using var output = new FileStream(path, FileMode.Create, FileAccess.Write);
            await output.WriteAsync(PackageMagic);
            var length = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(length, header.Length);
            await output.WriteAsync(length);
            await output.WriteAsync(header);
            await using var input = File.OpenRead(content);
            await input.CopyToAsync(output);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            TempFileService.TryDelete(plaintext);
            TempFileService.TryDelete(content);
        }
    }

    /// <summary>Decrypts the package into the vault and returns the new item; the caller adds it to the state.</summary>
    public async Task<VaultItem> ImportPackageAsync(VaultSession session, string path, Guid? folderId)
    {
        var content = TempFileService.CreatePath("content.tsvlt");
        string? plaintext = null;
        byte[]? key = null;
        try
        {
            PackageHeader header;
            byte[] headerBytes;
            await using (var input = File.OpenRead(path))
            {
                var prefix = new byte[PackageMagic.Length + 4];
                if (await input.ReadAtLeastAsync(prefix, prefix.Length, false) < prefix.Length || !prefix.AsSpan(0, PackageMagic.Length).SequenceEqual(PackageMagic))
                    throw new InvalidDataException("ไฟล์นี้ไม่ใช่ไฟล์แชร์ .tshare");
                int length = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(PackageMagic.Length));
                if (length is <= 0 or > 64 * 1024) throw new InvalidDataException("ส่วนหัวของไฟล์แชร์ไม่ถูกต้อง");
                headerBytes = new byte[length];
                await input.ReadExactlyAsync(headerBytes);
                header = JsonSerializer.Deserialize<PackageHeader>(headerBytes, JsonOptions) ?? throw new InvalidDataException("ส่วนหัวของไฟล์แชร์ไม่ถูกต้อง");
                // Checked before any key work, so a package made for someone else is refused plainly.
                if (header.RecipientProfileId != session.Profile.Id)
                    throw new InvalidOperationException("ไฟล์แชร์นี้สร้างไว้สำหรับโปรไฟล์อื่น โปรไฟล์นี้เปิดไม่ได้");
                await using var output = new FileStream(content, FileMode.Create, FileAccess.Write);
                await input.CopyToAsync(output);
            }
            var identity = session.State.SharingIdentity ?? throw new InvalidOperationException("โปรไฟล์นี้ยังไม่มีรหัสรับไฟล์");
            using var own = ECDiffieHellman.Create();
            own.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.PrivateKey), out _);
            using var ephemeral = ECDiffieHellman.Create();
            ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(header.EphemeralPublicKey), out _);
            key = DeriveKey(own.DeriveRawSecretAgreement(ephemeral.PublicKey), headerBytes);
            plaintext = TempFileService.CreatePath(header.FileName);
            await CryptoService.DecryptFileAsync(content, plaintext, key, header.FileId);
            // The same scope rule as a file imported from disk.
            var scope = session.Entitlement.Has(ProFeature.ProfileBoundEncryption) ? VaultEncryptionScope.ThisWindowsAccount : VaultEncryptionScope.ThisMachine;
            return await session.Storage.ImportFileAsync(plaintext, folderId, scope);
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            TempFileService.TryDelete(content);
            if (plaintext is not null) TempFileService.TryDelete(plaintext);
        }
    }

    /// <summary>This profile's card without the private key: what .tscontact files and the transfer relay carry.</summary>
    internal ShareContact OwnCard(VaultSession session)
    {
        var identity = EnsureIdentity(session);
        return new ShareContact { ProfileId = identity.ProfileId, DisplayName = session.Profile.DisplayName, PublicKey = identity.PublicKey, Fingerprint = identity.Fingerprint };
    }

    /// <summary>
    /// The fingerprint is what the two people compare through another channel, so a card whose
    /// fingerprint does not belong to its key is refused rather than trusted.
    /// </summary>
    internal static ShareContact ParseContact(string json)
    {
        try
        {
            var contact = JsonSerializer.Deserialize<ShareContact>(json, JsonOptions);
            if (contact is not null && contact.ProfileId != Guid.Empty && contact.Fingerprint == ComputeFingerprint(Convert.FromBase64String(contact.PublicKey)))
                return contact;
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { }
        throw new InvalidDataException("ไฟล์รหัสผู้รับไม่ถูกต้อง หรือ fingerprint ไม่ตรงกับ public key");
    }

    /// <summary>The first 16 bytes of SHA-256 over the public key, in groups of four hex digits to read aloud.</summary>
    private static string ComputeFingerprint(byte[] publicKey) =>
        string.Join(' ', Convert.ToHexString(SHA256.HashData(publicKey), 0, 16).Chunk(4).Select(group => new string(group)));

    private static byte[] DeriveKey(byte[] secret, byte[] header)
    {
        try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, info: [.. PackageKeyContext, .. header]); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    private sealed record PackageHeader(Guid RecipientProfileId, Guid SenderProfileId, string SenderName, string EphemeralPublicKey, string FileName, Guid FileId);
}
