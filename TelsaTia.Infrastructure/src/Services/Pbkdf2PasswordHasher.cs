/*
 * Hashes passwords, PINs and one-time codes with PBKDF2 (HMAC-SHA256, random 16-byte salt) from
 * the base class library. The stored text carries its own format tag, iteration count and salt,
 * so the count can be raised later without breaking hashes already stored.
 */
using System.Security.Cryptography;
using TelsaTia.Application.Abstractions;

namespace TelsaTia.Infrastructure.Services;

/// <summary>
/// <see cref="IPasswordHasher"/> over <see cref="Rfc2898DeriveBytes.Pbkdf2(string, byte[], int, HashAlgorithmName, int)"/>.
/// Stored form: <c>pbkdf2-sha256$ITERATIONS$SALT$KEY</c> (salt and key in base64), under 100
/// characters, which fits every hash column (300).
/// </summary>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const string Tag = "pbkdf2-sha256";
    private const int SaltBytes = 16;
    private const int KeyBytes = 32;
    /// <summary>Iterations for new hashes. Verify honours whatever count a stored hash names.</summary>
    public const int Iterations = 100_000;

    public string Hash(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var key = Rfc2898DeriveBytes.Pbkdf2(value, salt, Iterations, HashAlgorithmName.SHA256, KeyBytes);
        return $"{Tag}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    /// <summary>
    /// False for a wrong value and for a missing or malformed stored hash; never throws on bad
    /// input. The comparison takes the same time wherever the keys differ.
    /// </summary>
    public bool Verify(string hash, string value)
    {
        if (string.IsNullOrEmpty(hash) || value is null) return false;

        var parts = hash.Split('$');
        if (parts.Length != 4 || parts[0] != Tag) return false;
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var iterations)
            || iterations < 1 || iterations > 10_000_000) return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException) { return false; }
        if (salt.Length == 0 || expected.Length == 0) return false;

        var actual = Rfc2898DeriveBytes.Pbkdf2(value, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
