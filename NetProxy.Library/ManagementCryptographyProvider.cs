using NTDLS.ReliableMessaging;
using System.Security.Cryptography;
using System.Text;

namespace NetProxy.Library
{
    /// <summary>
    /// Encrypts the management messages with the secret the key exchange agreed on: AES-256-CBC, then an
    /// HMAC-SHA256 over the IV and the cipher text. A frame is IV (16) | cipher text | MAC (32).
    /// </summary>
    public class ManagementCryptographyProvider : IRmCryptographyProvider
    {
        private const int IvLength = 16;
        private const int MacLength = 32;

        private readonly byte[] _encryptionKey;
        private readonly byte[] _macKey;

        public ManagementCryptographyProvider(byte[] sharedSecret)
        {
            // Two different 32-byte keys come from one secret, one for AES-256 and one for the
            // MAC, by keying HMAC-SHA256 with the secret over a purpose label.
            _encryptionKey = DeriveKey("encryption", sharedSecret);
            _macKey = DeriveKey("authentication", sharedSecret);
        }

        private static byte[] DeriveKey(string purpose, byte[] sharedSecret)
        {
            using var hmac = new HMACSHA256(sharedSecret);
            return hmac.ComputeHash(Encoding.ASCII.GetBytes(purpose));
        }

        public byte[] Encrypt(RmContext context, byte[] payload)
        {
            using var aes = Aes.Create();
            aes.Key = _encryptionKey;
            // A fresh random IV for each message.
            aes.GenerateIV();
            using var encryptor = aes.CreateEncryptor();
            var cipherText = encryptor.TransformFinalBlock(payload, 0, payload.Length);

            var frame = new byte[IvLength + cipherText.Length + MacLength];
            Buffer.BlockCopy(aes.IV, 0, frame, 0, IvLength);
            Buffer.BlockCopy(cipherText, 0, frame, IvLength, cipherText.Length);
            // The MAC covers the IV and the cipher text, so neither can be changed unnoticed.
            var mac = Mac(frame, IvLength + cipherText.Length);
            Buffer.BlockCopy(mac, 0, frame, IvLength + cipherText.Length, MacLength);
            return frame;
        }

        public byte[] Decrypt(RmContext context, byte[] encryptedPayload)
        {
            // With padding, cipher text is at least 16 bytes, so the shortest valid frame is 64.
            int cipherLength = encryptedPayload.Length - IvLength - MacLength;
            if (cipherLength <= 0)
            {
                throw new CryptographicException("The message is too short to be encrypted.");
            }

            // The MAC is checked before any decryption, so an altered frame never reaches the
            // padding check.
            var mac = Mac(encryptedPayload, IvLength + cipherLength);
            int difference = 0;
            // All 32 bytes are compared with no early exit, so the time taken does not show where
            // a mismatch lies.
            for (int i = 0; i < MacLength; i++)
            {
                difference |= mac[i] ^ encryptedPayload[IvLength + cipherLength + i];
            }
            if (difference != 0)
            {
                throw new CryptographicException("The message was not encrypted with this connection's key.");
            }

            using var aes = Aes.Create();
            aes.Key = _encryptionKey;
            aes.IV = encryptedPayload.Take(IvLength).ToArray();
            using var decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(encryptedPayload, IvLength, cipherLength);
        }

        private byte[] Mac(byte[] data, int count)
        {
            using var hmac = new HMACSHA256(_macKey);
            return hmac.ComputeHash(data, 0, count);
        }
    }
}
