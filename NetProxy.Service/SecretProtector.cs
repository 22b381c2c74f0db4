using System.Security.Cryptography;
using System.Text;
using NetProxy.Library.Utilities;

namespace NetProxy.Service
{
    /// <summary>
    /// Encrypts and decrypts secrets (connection strings, SMTP passwords and certificate passwords)
    /// at rest. Values are stored with a prefix describing how they were protected:
    /// <list type="bullet">
    /// <item><description><c>enc:dpapi:</c> - protected with Windows DPAPI, tied to the machine the service runs on.</description></item>
    /// <item><description><c>enc:aes:</c> - protected by AES-GCM, used everywhere that is not Windows. The 256-bit key is generated on
    /// first use, written to 'secret.key' inside the configuration folder, and readable and writable only by its owner.</description></item>
    /// </list>
    /// Values without a prefix are considered to be plain text (configurations written by older
    /// versions of NetProxy) and are still read.
    /// </summary>
    internal static class SecretProtector
    {
        /// <summary>
        /// The prefix marks which scheme wrote a value, so changing either string makes values
        /// already stored read back as plain text.
        /// </summary>
        private const string DpapiPrefix = "enc:dpapi:";
        private const string AesPrefix = "enc:aes:";
        /// <summary>
        /// These sizes define the stored layout and the key file length; changing any of them makes
        /// existing values or 'secret.key' unreadable.
        /// </summary>
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int KeySize = 32;

        /// <summary>
        /// Entropy added to every protected value. It does not make the encryption any stronger, it simply avoids
        /// this utility accidentally decrypting data that it did not encrypt.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("NetProxy.SecretProtector.v1");
        /// <summary>
        /// Serialises lazy key creation so concurrent first calls in this process generate and
        /// write only one key.
        /// </summary>
        private static readonly Lock _keyLock = new();
        private static byte[]? _key;

        /// <summary>
        /// Gets a value indicating if the given value is already protected.
        /// </summary>
        public static bool IsProtected(string? value) =>
            value is not null && (value.StartsWith(DpapiPrefix, StringComparison.Ordinal) || value.StartsWith(AesPrefix, StringComparison.Ordinal));

        /// <summary>
        /// Protects the given secret, returning the value that should be written to the configuration.
        /// Empty values, <c>null</c> and already protected values are returned unchanged.
        /// </summary>
        public static string? Protect(string? secret)
        {
            // Returning protected values unchanged lets a configuration be protected repeatedly
            // without encrypting twice.
            if (string.IsNullOrEmpty(secret) || IsProtected(secret) == true)
            {
                return secret;
            }

            byte[] plainText = Encoding.UTF8.GetBytes(secret);

            if (OperatingSystem.IsWindows() == true)
            {
                // LocalMachine scope lets any account on this machine decrypt, but the value
                // cannot be decrypted on another machine.
                byte[] cipherText = ProtectedData.Protect(plainText, _entropy, DataProtectionScope.LocalMachine);

                return DpapiPrefix + Convert.ToBase64String(cipherText);
            }
            else
            {
                // A fresh random nonce is needed for every value, because reusing a nonce with the
                // same GCM key breaks its security.
                byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
                byte[] cipherText = new byte[plainText.Length];
                byte[] tag = new byte[TagSize];

                using (var aesGcm = new AesGcm(GetKey(), TagSize))
                {
                    // The entropy is passed as associated data. It is authenticated but not
                    // stored, so decryption must pass the same bytes.
                    aesGcm.Encrypt(nonce, plainText, cipherText, tag, _entropy);
                }

                // The layout is nonce|tag|ciphertext. For example, a 10-byte secret gives 12+16+10
                // = 38 bytes, which is 52 base64 characters, or 60 with the prefix.
                byte[] combined = new byte[nonce.Length + tag.Length + cipherText.Length];
                nonce.CopyTo(combined, 0);
                tag.CopyTo(combined, nonce.Length);
                cipherText.CopyTo(combined, nonce.Length + tag.Length);

                return AesPrefix + Convert.ToBase64String(combined);
            }
        }

        /// <summary>
        /// Unprotects a value that was read from the configuration.
        /// Values that are not protected are returned unchanged and <paramref name="wasPlainText"/> is set to <c>true</c>.
        /// Values that cannot be decrypted (typically a configuration carried to another machine)
        /// return <c>null</c>, with the cause written to the log.
        /// </summary>
        public static string? Unprotect(string? stored, string description, out bool wasPlainText)
        {
            wasPlainText = false;

            // Null and empty are returned as they are, and wasPlainText stays false.
            if (string.IsNullOrEmpty(stored) == true)
            {
                return stored;
            }

            if (IsProtected(stored) == false)
            {
                wasPlainText = true;
                return stored;
            }

            try
            {
                if (stored.StartsWith(DpapiPrefix, StringComparison.Ordinal) == true)
                {
                    // This throws on purpose so the catch below logs it and returns null like any
                    // other undecryptable value.
                    if (OperatingSystem.IsWindows() == false)
                    {
                        throw new PlatformNotSupportedException("The value was protected with Windows DPAPI.");
                    }

                    byte[] cipherText = Convert.FromBase64String(stored[DpapiPrefix.Length..]);
                    byte[] plainText = ProtectedData.Unprotect(cipherText, _entropy, DataProtectionScope.LocalMachine);

                    return Encoding.UTF8.GetString(plainText);
                }
                else
                {
                    // Data shorter than 28 bytes makes AsSpan throw. A wrong key or altered data
                    // fails the tag check in Decrypt. Both are caught below.
                    byte[] combined = Convert.FromBase64String(stored[AesPrefix.Length..]);
                    ReadOnlySpan<byte> nonce = combined.AsSpan(0, NonceSize);
                    ReadOnlySpan<byte> tag = combined.AsSpan(NonceSize, TagSize);
                    ReadOnlySpan<byte> cipherText = combined.AsSpan(NonceSize + TagSize);
                    byte[] plainText = new byte[cipherText.Length];

                    using (var aesGcm = new AesGcm(GetKey(), TagSize))
                    {
                        aesGcm.Decrypt(nonce, cipherText, tag, plainText, _entropy);
                    }

                    return Encoding.UTF8.GetString(plainText);
                }
            }
            catch (Exception ex)
            {
                // Null means "unusable" and is distinct from the plain-text path, so callers must
                // not treat it as an empty secret.
                Singletons.Logging.Write(NpLogging.Severity.Error,
                    $"The protected value for {description} could not be decrypted and will be ignored" +
                    $" (protected values only work on the machine that wrote them): {ex.Message}");
                return null;
            }
        }

        private static byte[] GetKey()
        {
            using var scopedLock = _keyLock.EnterScope();
            // The key is read once and kept for the life of the process, so a key file replaced
            // later is not reread.
            if (_key is not null)
            {
                return _key;
            }

            // The key lives under the configuration name, so each configuration name gets its own
            // key.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Singletons.ConfigurationName);
            string keyFile = Path.Combine(folder, "secret.key");

            if (File.Exists(keyFile) == true)
            {
                byte[] existingKey = File.ReadAllBytes(keyFile);
                // A file of the wrong length is rejected rather than used. From Protect this
                // exception reaches the caller, while Unprotect catches it.
                if (existingKey.Length != KeySize)
                {
                    throw new InvalidDataException($"The key file '{keyFile}' is not valid.");
                }

                _key = existingKey;
                return existingKey;
            }

            Directory.CreateDirectory(folder);

            byte[] newKey = RandomNumberGenerator.GetBytes(KeySize);

            // CreateNew fails if the file already exists, so a key that protects stored values is
            // never overwritten.
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write
            };

            if (OperatingSystem.IsWindows() == false)
            {
                // Owner-only permissions are set at creation, so the file is never readable by
                // others, even briefly.
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            using var stream = new FileStream(keyFile, options);
            stream.Write(newKey);

            // The key is cached only after it has been written, so a failed write leaves nothing
            // cached.
            return _key = newKey;
        }
    }
}
