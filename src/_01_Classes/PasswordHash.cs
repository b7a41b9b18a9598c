using System.Security.Cryptography;

namespace QuaroDor._01_Classes;

/// <summary>
/// The password kept in LoginID: a salted PBKDF2 hash, written as "PBKDF2$salt$hash" in Base64.
/// </summary>
public static class PasswordHash
{
    private const string Prefix = "PBKDF2$";
    private const int Iterations = 100_000;

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Prefix + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Derive(password, salt));
    }

    /// <summary>
    /// True when the password fits the stored value; a value stored before passwords were hashed is the password itself.
    /// </summary>
    public static bool Verify(string password, string stored)
    {
        if (!IsHashed(stored)) return password == stored;
        var parts = stored.Split('$');
        return CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(parts[1])), Convert.FromBase64String(parts[2]));
    }

    public static bool IsHashed(string stored) => stored.StartsWith(Prefix, StringComparison.Ordinal);

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}
