/*
 * Encrypts a vault's keys, its index and its stored files with AES-GCM, and ties each result to a
 * profile or file identifier. A password is stretched with PBKDF2 into a 32-byte key, and that key
 * wraps a master key. The master key seals the index blob directly and, through a per-file HMAC
 * derivation, each file. Files are streamed in chunks, and each chunk gets its own nonce and
 * associated data that bind it to its file, position and total length. DecryptFileAsync and
 * CreateCoverFileAsync delete their output file if anything fails.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TSentinelVault.Services;

public static class CryptoService
{
    /// <summary>
    /// Both magic values are 8 ASCII bytes, and the header length sums in EncryptIndex and
    /// DecryptIndex (IndexMagic.Length + 4 + ...) depend on that.
    /// </summary>
    private static readonly byte[] FileMagic = Encoding.ASCII.GetBytes("TSVLT001");
    private static readonly byte[] IndexMagic = Encoding.ASCII.GetBytes("TSIDX001");
    /// <summary>
    /// Distinct contexts keep the verifier and the per-file keys different from one another, even
    /// when HMAC-SHA256 derives them from the same key.
    /// </summary>
    private static readonly byte[] VerifierContext = Encoding.UTF8.GetBytes("T-Sentinel Vault password verifier v1");
    private static readonly byte[] FileKeyContext = Encoding.UTF8.GetBytes("T-Sentinel Vault per-file key v1");
    public const int DefaultChunkSize = 1024 * 1024;
    /// <summary>
    /// FormatVersion is written as a 4-byte little-endian int in both headers and inside every
    /// chunk's associated data. A 12-byte nonce is the 8-byte random prefix followed by a 4-byte
    /// chunk counter.
    /// </summary>
    private const int FormatVersion = 1, TagSize = 16, NonceSize = 12, NoncePrefixSize = 8;
    /// <summary>
    /// PBKDF2 with HMAC-SHA256 yields 32 bytes, the AES-256 key size that AesGcm takes in WrapKey
    /// and UnwrapKey. The same password, salt and iteration count always give the same key.
    /// </summary>
    public static byte[] DerivePasswordKey(string password, byte[] salt, int iterations) => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
    /// <summary>
    /// The verifier is an HMAC of a fixed context under the password key, so storing it does not
    /// store the key itself.
    /// </summary>
    public static byte[] ComputePasswordVerifier(byte[] passwordKey) => HMACSHA256.HashData(passwordKey, VerifierContext);

    /// <summary>
    /// Seals the master key under a fresh random nonce with the profile id as associated data, so
    /// the result only unwraps for that profile. The ciphertext has the master key's length: a
    /// 32-byte key yields 32 bytes, plus a 12-byte nonce and a 16-byte tag.
    /// </summary>
    public static (byte[] Ciphertext, byte[] Nonce, byte[] Tag) WrapKey(byte[] passwordKey, byte[] masterKey, Guid profileId)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[masterKey.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(passwordKey, TagSize);
        aes.Encrypt(nonce, masterKey, ciphertext, tag, profileId.ToByteArray());
        return (ciphertext, nonce, tag);
    }

    public static byte[] UnwrapKey(byte[] passwordKey, byte[] ciphertext, byte[] nonce, byte[] tag, Guid profileId)
    {
        var plaintext = new byte[ciphertext.Length];
        try
        {
            // A wrong password key, or a profile id other than the one used in WrapKey, makes
            // Decrypt fail the tag check.
            using var aes = new AesGcm(passwordKey, TagSize);
            aes.Decrypt(nonce, ciphertext, tag, plaintext, profileId.ToByteArray());
            return plaintext;
        }
        catch
        {
            // Any exception, including a tag mismatch, clears the partly written buffer and is
            // then rethrown unchanged.
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
    }

    /// <summary>
    /// Output layout is an 8-byte magic, a 4-byte little-endian version, a 12-byte nonce, a 16-byte
    /// tag, then ciphertext as long as the plaintext. An empty plaintext gives a 40-byte blob.
    /// </summary>
    public static byte[] EncryptIndex(ReadOnlySpan<byte> plaintext, byte[] masterKey, Guid profileId)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(masterKey, TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag, profileId.ToByteArray());
        // The capacity is the exact final size, so the stream never has to grow.
        using var stream = new MemoryStream(IndexMagic.Length + 4 + NonceSize + TagSize + ciphertext.Length);
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(IndexMagic); writer.Write(FormatVersion); writer.Write(nonce); writer.Write(tag); writer.Write(ciphertext);
        return stream.ToArray();
    }

    public static byte[] DecryptIndex(ReadOnlySpan<byte> encrypted, byte[] masterKey, Guid profileId)
    {
        // 8 + 4 + 12 + 16 = 40 bytes must be present. Everything after them is ciphertext, which
        // may be empty.
        int headerLength = IndexMagic.Length + 4 + NonceSize + TagSize;
        if (encrypted.Length < headerLength) throw new InvalidDataException("ดัชนีคลังไม่สมบูรณ์");
        if (!encrypted[..IndexMagic.Length].SequenceEqual(IndexMagic)) throw new InvalidDataException("รูปแบบดัชนีคลังไม่ถูกต้อง");
        int cursor = IndexMagic.Length;
        // Read as little-endian to match BinaryWriter, which EncryptIndex used to write the
        // version.
        int version = BinaryPrimitives.ReadInt32LittleEndian(encrypted.Slice(cursor, 4)); cursor += 4;
        if (version != FormatVersion) throw new InvalidDataException($"ไม่รองรับดัชนีคลังรุ่น {version}");
        var nonce = encrypted.Slice(cursor, NonceSize); cursor += NonceSize;
        var tag = encrypted.Slice(cursor, TagSize); cursor += TagSize;
        var ciphertext = encrypted[cursor..];
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(masterKey, TagSize);
            // The profile id must equal the one used in EncryptIndex, otherwise the tag check
            // fails exactly as it would with a wrong key.
            aes.Decrypt(nonce, ciphertext, tag, plaintext, profileId.ToByteArray());
            return plaintext;
        }
        catch (AuthenticationTagMismatchException ex)
        {
            // Only tag mismatches are turned into InvalidDataException. Other errors, such as a
            // master key of invalid length, propagate as thrown.
            CryptographicOperations.ZeroMemory(plaintext);
            throw new InvalidDataException("ดัชนีคลังถูกแก้ไข เสียหาย หรือใช้กุญแจไม่ถูกต้อง", ex);
        }
    }

    /// <summary>
    /// The output is a 44-byte header (magic, version, chunk size, original length, 16-byte file
    /// id, nonce prefix). Then each chunk follows as a 4-byte length, its ciphertext and a 16-byte
    /// tag. FileMode.CreateNew throws if the destination already exists.
    /// </summary>
    public static async Task EncryptFileAsync(string sourcePath, string destinationPath, byte[] key, Guid fileId, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        await using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, DefaultChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough);
        // The length is read once and written to the header, and the loop reads exactly that many
        // bytes. If the source shrinks in the meantime, ReadExactlyAsync throws.
        long originalLength = input.Length;
        byte[] noncePrefix = RandomNumberGenerator.GetBytes(NoncePrefixSize);
        // leaveOpen keeps output usable after the writer is disposed. Disposing the writer here
        // flushes the header ahead of the first chunk.
        using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
        {
            writer.Write(FileMagic); writer.Write(FormatVersion); writer.Write(DefaultChunkSize); writer.Write(originalLength); writer.Write(fileId.ToByteArray()); writer.Write(noncePrefix);
        }
        // Each file id gets its own key from the master key, so nonces only need to be unique
        // within one file.
        byte[] fileKey = DeriveFileKey(key, fileId);
        var plaintextBuffer = ArrayPool<byte>.Shared.Rent(DefaultChunkSize);
        var ciphertextBuffer = ArrayPool<byte>.Shared.Rent(DefaultChunkSize);
        var tag = new byte[TagSize];
        var nonce = new byte[NonceSize];
        noncePrefix.CopyTo(nonce, 0);
        long processed = 0;
        uint chunkIndex = 0;
        try
        {
            using var aes = new AesGcm(fileKey, TagSize);
            while (processed < originalLength)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For example, a 2.5 MiB source gives chunks of 1048576, 1048576 and 524288 bytes
                // with counters 0, 1 and 2. A 0-byte source skips the loop and writes only the
                // header.
                int expected = (int)Math.Min(DefaultChunkSize, originalLength - processed);
                await input.ReadExactlyAsync(plaintextBuffer.AsMemory(0, expected), cancellationToken);
                // Only the last 4 nonce bytes change, so a uint counter keeps the nonces in one
                // file distinct for up to 2^32 chunks.
                BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(NoncePrefixSize), chunkIndex);
                // Binding the index, total length and chunk length as associated data makes
                // reordered, dropped or resized chunks fail the tag check in DecryptFileAsync.
                var aad = BuildChunkAad(fileId, chunkIndex, originalLength, expected);
                aes.Encrypt(nonce, plaintextBuffer.AsSpan(0, expected), ciphertextBuffer.AsSpan(0, expected), tag, aad);
                var header = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(header, expected);
                await output.WriteAsync(header, cancellationToken);
                await output.WriteAsync(ciphertextBuffer.AsMemory(0, expected), cancellationToken);
                await output.WriteAsync(tag, cancellationToken);
                processed += expected; chunkIndex++;
                progress?.Report(originalLength == 0 ? 1 : (double)processed / originalLength);
            }
            await output.FlushAsync(cancellationToken);
            progress?.Report(1);
        }
        finally
        {
            // Rented arrays may be larger than requested. Clearing the first DefaultChunkSize
            // bytes covers every byte the loop used before the arrays return to the shared pool.
            CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, DefaultChunkSize));
            CryptographicOperations.ZeroMemory(ciphertextBuffer.AsSpan(0, DefaultChunkSize));
            ArrayPool<byte>.Shared.Return(plaintextBuffer);
            ArrayPool<byte>.Shared.Return(ciphertextBuffer);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    /// <summary>
    /// Writes a file in the same format as EncryptFileAsync, but its plaintext is plaintextLength
    /// random bytes sealed under the key derived for fileId, so DecryptFileAsync accepts it. No
    /// source file is read. Negative lengths are rejected, and zero gives a header-only file.
    /// </summary>
    public static async Task CreateCoverFileAsync(string destinationPath, byte[] key, Guid fileId, int plaintextLength, CancellationToken cancellationToken = default)
    {
        if (plaintextLength < 0) throw new ArgumentOutOfRangeException(nameof(plaintextLength));
        try
        {
            await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, DefaultChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough);
            byte[] noncePrefix = RandomNumberGenerator.GetBytes(NoncePrefixSize);
            using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
            {
                // The cast makes the length field 8 bytes, matching the header layout that
                // DecryptFileAsync reads.
                writer.Write(FileMagic); writer.Write(FormatVersion); writer.Write(DefaultChunkSize); writer.Write((long)plaintextLength); writer.Write(fileId.ToByteArray()); writer.Write(noncePrefix);
            }
            byte[] fileKey = DeriveFileKey(key, fileId);
            var plaintextBuffer = ArrayPool<byte>.Shared.Rent(DefaultChunkSize);
            var ciphertextBuffer = ArrayPool<byte>.Shared.Rent(DefaultChunkSize);
            var tag = new byte[TagSize];
            var nonce = new byte[NonceSize];
            noncePrefix.CopyTo(nonce, 0);
            long processed = 0;
            uint chunkIndex = 0;
            try
            {
                using var aes = new AesGcm(fileKey, TagSize);
                while (processed < plaintextLength)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int length = (int)Math.Min(DefaultChunkSize, plaintextLength - processed);
                    // Each chunk gets fresh random bytes, which reach the file only in encrypted
                    // form.
                    RandomNumberGenerator.Fill(plaintextBuffer.AsSpan(0, length));
                    BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(NoncePrefixSize), chunkIndex);
                    var aad = BuildChunkAad(fileId, chunkIndex, plaintextLength, length);
                    aes.Encrypt(nonce, plaintextBuffer.AsSpan(0, length), ciphertextBuffer.AsSpan(0, length), tag, aad);
                    var header = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(header, length);
                    await output.WriteAsync(header, cancellationToken);
                    await output.WriteAsync(ciphertextBuffer.AsMemory(0, length), cancellationToken);
                    await output.WriteAsync(tag, cancellationToken);
                    processed += length; chunkIndex++;
                }
                await output.FlushAsync(cancellationToken);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, DefaultChunkSize));
                CryptographicOperations.ZeroMemory(ciphertextBuffer.AsSpan(0, DefaultChunkSize));
                ArrayPool<byte>.Shared.Return(plaintextBuffer);
                ArrayPool<byte>.Shared.Return(ciphertextBuffer);
                CryptographicOperations.ZeroMemory(tag);
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(fileKey);
            }
        }
        catch
        {
            // Any failure, cancellation included, deletes the partly written file. TryDelete
            // swallows its own errors so that the original exception is the one rethrown.
            TryDelete(destinationPath);
            throw;
        }
    }

    /// <summary>
    /// Reverses EncryptFileAsync: it validates each header field, then authenticates and writes
    /// chunk by chunk. FileMode.Create overwrites an existing destination.
    /// </summary>
    public static async Task DecryptFileAsync(string sourcePath, string destinationPath, byte[] key, Guid expectedFileId, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
            await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, DefaultChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var reader = new BinaryReader(input, Encoding.UTF8, true);
            if (!reader.ReadBytes(FileMagic.Length).SequenceEqual(FileMagic)) throw new InvalidDataException("รูปแบบไฟล์คลังไม่ถูกต้อง");
            int version = reader.ReadInt32(); if (version != FormatVersion) throw new InvalidDataException($"ไม่รองรับไฟล์คลังรุ่น {version}");
            // Bounding the chunk size to 4 KiB–4 MiB before renting buffers caps the memory a
            // damaged header can request. The value read here, not DefaultChunkSize, drives the
            // loop.
            int chunkSize = reader.ReadInt32(); if (chunkSize is < 4096 or > 4 * 1024 * 1024) throw new InvalidDataException("ขนาดช่วงข้อมูลไม่ถูกต้อง");
            long originalLength = reader.ReadInt64(); if (originalLength < 0) throw new InvalidDataException("ขนาดไฟล์ไม่ถูกต้อง");
            // Checking against the caller's expected id rejects a file stored under another entry.
            // The id also feeds key derivation and the associated data.
            var fileId = new Guid(reader.ReadBytes(16)); if (fileId != expectedFileId) throw new InvalidDataException("รหัสไฟล์ไม่ตรงกับรายการในคลัง");
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // has to be checked here.
            byte[] noncePrefix = reader.ReadBytes(NoncePrefixSize); if (noncePrefix.Length != NoncePrefixSize) throw new EndOfStreamException();
            byte[] fileKey = DeriveFileKey(key, fileId);
            var ciphertextBuffer = ArrayPool<byte>.Shared.Rent(chunkSize);
            var plaintextBuffer = ArrayPool<byte>.Shared.Rent(chunkSize);
            var tag = new byte[TagSize];
            var nonce = new byte[NonceSize];
            noncePrefix.CopyTo(nonce, 0);
            long processed = 0;
            uint chunkIndex = 0;
            try
            {
                using var aes = new AesGcm(fileKey, TagSize);
                while (processed < originalLength)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var lengthBytes = new byte[4];
                    await input.ReadExactlyAsync(lengthBytes, cancellationToken);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
                    // Every chunk but the last must be exactly chunkSize, and the last holds the
                    // remainder. For example, length 5000 with chunk size 4096 expects 4096 and
                    // then 904; any other declared length fails before the ciphertext is read.
                    int expected = (int)Math.Min(chunkSize, originalLength - processed);
                    if (length != expected) throw new InvalidDataException("โครงสร้างช่วงข้อมูลไม่ถูกต้อง");
                    await input.ReadExactlyAsync(ciphertextBuffer.AsMemory(0, length), cancellationToken);
                    await input.ReadExactlyAsync(tag, cancellationToken);
                    BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(NoncePrefixSize), chunkIndex);
                    var aad = BuildChunkAad(fileId, chunkIndex, originalLength, length);
                    // A chunk's plaintext is written only after its tag verifies, though earlier
                    // chunks may already be on disk when a later one fails. The error names the
                    // failing chunk counting from 1.
                    try { aes.Decrypt(nonce, ciphertextBuffer.AsSpan(0, length), tag, plaintextBuffer.AsSpan(0, length), aad); }
                    catch (AuthenticationTagMismatchException ex) { throw new InvalidDataException($"ไฟล์ถูกแก้ไขหรือเสียหายที่ช่วง {chunkIndex + 1}", ex); }
                    await output.WriteAsync(plaintextBuffer.AsMemory(0, length), cancellationToken);
                    processed += length; chunkIndex++;
                    progress?.Report(originalLength == 0 ? 1 : (double)processed / originalLength);
                }
                // After exactly originalLength bytes of chunks, the input must be at its end, so
                // any extra bytes are rejected.
                if (input.Position != input.Length) throw new InvalidDataException("พบข้อมูลส่วนเกินท้ายไฟล์คลัง");
                await output.FlushAsync(cancellationToken);
                progress?.Report(1);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(ciphertextBuffer.AsSpan(0, chunkSize));
                CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, chunkSize));
                ArrayPool<byte>.Shared.Return(ciphertextBuffer);
                ArrayPool<byte>.Shared.Return(plaintextBuffer);
                CryptographicOperations.ZeroMemory(tag);
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(fileKey);
            }
        }
        catch
        {
            // Removes the partly written plaintext on any failure, including a tag mismatch or
            // cancellation.
            TryDelete(destinationPath);
            throw;
        }
    }

    /// <summary>
    /// The layout is 36 bytes: the 16-byte file id, then the counter at offset 16, total length at
    /// 20, chunk length at 28 and version at 32, all little-endian. Encryption and decryption must
    /// build it identically.
    /// </summary>
    private static byte[] BuildChunkAad(Guid fileId, uint chunkIndex, long originalLength, int chunkLength)
    {
        var aad = new byte[16 + 4 + 8 + 4 + 4];
        // TryWriteBytes uses the same byte order as ToByteArray, which wrote the id into the file
        // header.
        fileId.TryWriteBytes(aad);
        BinaryPrimitives.WriteUInt32LittleEndian(aad.AsSpan(16), chunkIndex);
        BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(20), originalLength);
        BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(28), chunkLength);
        BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(32), FormatVersion);
        return aad;
    }

    /// <summary>
    /// HMAC-SHA256 under the master key, over the context followed by the 16-byte id, gives a
    /// 32-byte AES key that differs for each file id.
    /// </summary>
    private static byte[] DeriveFileKey(byte[] masterKey, Guid fileId)
    {
        var input = new byte[FileKeyContext.Length + 16];
        FileKeyContext.CopyTo(input, 0);
        fileId.TryWriteBytes(input.AsSpan(FileKeyContext.Length));
        var result = HMACSHA256.HashData(masterKey, input);
        // Only the temporary input buffer is cleared here. Callers zero the returned key in their
        // finally blocks.
        CryptographicOperations.ZeroMemory(input);
        return result;
    }

    /// <summary>
    /// Deletion is best-effort: a missing file or a failed delete is silently ignored.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
