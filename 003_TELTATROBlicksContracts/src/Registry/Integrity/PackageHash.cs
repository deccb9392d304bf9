using System.Security.Cryptography;

namespace TELTATRO.Blicks.Contracts.Registry.Integrity;

/// <summary>
/// SHA-512 of a package file. A NuGet feed publishes the hash in base64 and the registry's
/// X-Blick-SHA512 header in hex, so an expected hash is accepted in either form.
/// </summary>
public static class PackageHash
{
    /// <summary>Length of a SHA-512 written in hex; a base64 SHA-512 is 88 characters.</summary>
    private const int HexLength = SHA512.HashSizeInBytes * 2;

    /// <summary>The file's SHA-512 in base64, the form the layout marker stores.</summary>
    public static string ComputeBase64Sha512(string path) => Convert.ToBase64String(Compute(path));

    /// <summary>
    /// Throws <see cref="BlickHashMismatchException"/> when the file's hash differs from
    /// <paramref name="expectedHash"/>, or when no hash is expected but
    /// <paramref name="requireHash"/> is set. A malformed expected hash throws
    /// <see cref="FormatException"/>.
    /// </summary>
    public static void Verify(string path, string? expectedHash, bool requireHash)
    {
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            if (requireHash)
            {
                throw new BlickHashMismatchException($"'{Path.GetFileName(path)}' has no published content hash, and one is required.");
            }
            return;
        }

        string trimmed = expectedHash.Trim();
        byte[] expected = trimmed.Length == HexLength ? Convert.FromHexString(trimmed) : Convert.FromBase64String(trimmed);
        if (expected.Length != SHA512.HashSizeInBytes)
        {
            throw new FormatException($"'{trimmed}' is not a SHA-512 hash in hex or base64.");
        }

        byte[] actual = Compute(path);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new BlickHashMismatchException(
                $"'{Path.GetFileName(path)}' does not match its published SHA-512 (expected {Convert.ToBase64String(expected)}, computed {Convert.ToBase64String(actual)}).");
        }
    }

    private static byte[] Compute(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return SHA512.HashData(stream);
    }
}
