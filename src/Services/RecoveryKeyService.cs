using System.Security.Cryptography;
using System.Text;

namespace TSentinelVault.Services;

/// <summary>
/// The recovery code is shown to the user once; only a key derived from it wraps a copy of the
/// master key.
/// </summary>
public static class RecoveryKeyService
{
    // No I, L, O or U, so a code copied by hand is not misread.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int GroupCount = 5, GroupLength = 5;
    private static readonly byte[] Context = Encoding.UTF8.GetBytes("T-Sentinel Vault recovery key v1");

    /// <summary>25 characters of 5 bits each (125 bits), in groups such as "7K3QD-...".</summary>
    public static string Generate()
    {
        var groups = Enumerable.Range(0, GroupCount)
            .Select(_ => new string(Enumerable.Range(0, GroupLength).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray()));
        return string.Join('-', groups);
    }

    /// <summary>
    /// Case, spaces and dashes are ignored, so the code may be typed as the user wrote it down. The
    /// profile id is the salt, so the same code gives another key for another profile.
    /// </summary>
    public static byte[] DeriveWrappingKey(string recoveryCode, Guid profileId)
    {
        var normalized = new string(recoveryCode.Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray()).ToUpperInvariant();
        var secret = Encoding.UTF8.GetBytes(normalized);
        try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, profileId.ToByteArray(), Context); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }
}
