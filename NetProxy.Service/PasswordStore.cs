using System.Security.Cryptography;
using System.Text;

namespace NetProxy.Service
{
    /// <summary>
    /// How the service keeps a user's password. A client logs in with the SHA256 hash of the password; the service keeps
    /// that hash salted and stretched (<c>pbkdf2:</c>salt<c>:</c>key, PBKDF2 with SHA256), so a kept value can neither be
    /// sent to log in nor be cheaply reversed. A value without the prefix is a hash kept as it was sent, by older versions,
    /// and is still recognised.
    /// </summary>
    internal static class PasswordStore
    {
        private const string Prefix = "pbkdf2:";
        private const int Iterations = 100_000;
        private const int SaltSize = 16;
        private const int KeySize = 32;

        public static bool IsStretched(string? stored) => stored?.StartsWith(Prefix, StringComparison.Ordinal) == true;

        /// <summary>
        /// The value to keep for the hash a client sent, with a new random salt.
        /// </summary>
        public static string Stretch(string sentHash)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            return Prefix + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Derive(sentHash, salt));
        }

        /// <summary>
        /// Whether the hash a client sent is the one kept. Hex hashes are compared without regard to case.
        /// </summary>
        public static bool Verify(string stored, string? sentHash)
        {
            if (IsStretched(stored) == false)
            {
                return stored.Equals(sentHash, StringComparison.OrdinalIgnoreCase);
            }

            string[] parts = stored[Prefix.Length..].Split(':');
            return parts.Length == 2 && CryptographicOperations.FixedTimeEquals(
                Derive(sentHash ?? string.Empty, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
        }

        private static byte[] Derive(string sentHash, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sentHash.ToLowerInvariant()), salt, Iterations, HashAlgorithmName.SHA256, KeySize);
    }
}
