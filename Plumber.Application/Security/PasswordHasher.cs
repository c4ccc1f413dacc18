/*
 * Hashes passwords with salted PBKDF2-SHA256 and checks a password against such a stored string.
 * Hash draws a fresh random salt each time, so the same password gives a different stored string
 * on every call.
 */
using System.Security.Cryptography;

namespace Plumber.Application.Security;

/// <summary>
/// Salted PBKDF2 (SHA-256). The stored form is "pbkdf2$iterations$salt$hash", both in base64.
/// </summary>
public static class PasswordHasher
{
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>A stored value not in the hash's form never verifies.</summary>
    public static bool Verify(string password, string stored)
    {
        var parts = (stored ?? string.Empty).Split('$');
        // Iterations come from the stored string, not the constant, so raising Iterations leaves
        // older hashes verifiable.
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out var iterations) || iterations <= 0)
            return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            // The derived length follows the stored hash's length, so a stored hash of any length
            // is compared against one of the same length.
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            // The comparison takes the same time wherever the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
