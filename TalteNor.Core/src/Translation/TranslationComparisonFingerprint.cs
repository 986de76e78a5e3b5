using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace TalteNor.Core.Translation;

/// <summary>Deterministic process-local digest construction from nullable and empty fields.</summary>
public static class TranslationComparisonFingerprint
{
    /// <summary>Creates an uppercase hexadecimal HMAC-SHA-256 digest of nullable fields.</summary>
    /// <param name="fields">Ordered fields; <see langword="null"/> is distinct from an empty string.</param>
    /// <returns>A cryptographic digest suitable as an ephemeral result identity.</returns>
    public static string Create(IEnumerable<string?> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, ProcessKey);
        Span<byte> lengthBuffer = stackalloc byte[sizeof(int)];
        foreach (var field in fields)
        {
            byte[]? bytes = field is null ? null : Encoding.UTF8.GetBytes(field);
            BinaryPrimitives.WriteInt32LittleEndian(lengthBuffer, bytes?.Length ?? -1);
            hmac.AppendData(lengthBuffer);
            if (bytes is not null)
            {
                try
                {
                    hmac.AppendData(bytes);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
        }

        return Convert.ToHexString(hmac.GetHashAndReset());
    }

    private static readonly byte[] ProcessKey = RandomNumberGenerator.GetBytes(32);
}
