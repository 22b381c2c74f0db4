// Stand-in for the maker's NTDLS.SecureKeyExchange library (not served by any registry): a classic
// Diffie-Hellman key agreement over the 2048-bit MODP group of RFC 3526 (Mono has no elliptic-curve
// Diffie-Hellman). The side that starts calls GenerateNegotiationToken and ApplyNegotiationResponseToken;
// the side that answers calls ApplyNegotiationToken. Both then hold the same SharedSecret.
using System.Numerics;
using System.Security.Cryptography;

namespace NTDLS.SecureKeyExchange
{
    public class CompoundNegotiator
    {
        private static readonly BigInteger Prime = BigInteger.Parse("00" +
            "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
            "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
            "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
            "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
            "15728E5A8AACAA68FFFFFFFFFFFFFFFF", System.Globalization.NumberStyles.HexNumber);

        private static readonly BigInteger Generator = 2;

        private BigInteger _privateKey;
        private int _keyLength;

        /// <summary>The agreed key, once the exchange is done.</summary>
        public byte[] SharedSecret { get; private set; } = [];

        /// <summary>Starts an exchange for a shared secret of <paramref name="keyLength"/> bytes.</summary>
        public byte[] GenerateNegotiationToken(int keyLength)
        {
            _keyLength = keyLength;
            return Token(keyLength, PublicKey());
        }

        /// <summary>The answering side: takes the starter's token and returns the token to send back.</summary>
        public byte[] ApplyNegotiationToken(byte[] token)
        {
            var (keyLength, otherPublicKey) = Read(token);
            _keyLength = keyLength;
            var response = Token(keyLength, PublicKey());
            SharedSecret = Derive(otherPublicKey);
            return response;
        }

        /// <summary>The starting side: takes the answer to its token.</summary>
        public void ApplyNegotiationResponseToken(byte[] token)
        {
            SharedSecret = Derive(Read(token).PublicKey);
        }

        private BigInteger PublicKey()
        {
            var bytes = new byte[33];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            bytes[bytes.Length - 1] = 0; // Positive.
            _privateKey = new BigInteger(bytes);
            return BigInteger.ModPow(Generator, _privateKey, Prime);
        }

        private byte[] Derive(BigInteger otherPublicKey)
        {
            if (otherPublicKey <= 1 || otherPublicKey >= Prime - 1)
            {
                throw new CryptographicException("The negotiation token is not valid.");
            }
            var secret = BigInteger.ModPow(otherPublicKey, _privateKey, Prime).ToByteArray();
            var result = new byte[_keyLength];
            using var sha = SHA256.Create();
            for (int offset = 0, counter = 0; offset < result.Length; counter++)
            {
                var block = sha.ComputeHash([.. BitConverter.GetBytes(counter), .. secret]);
                int count = Math.Min(block.Length, result.Length - offset);
                Array.Copy(block, 0, result, offset, count);
                offset += count;
            }
            return result;
        }

        private static byte[] Token(int keyLength, BigInteger publicKey)
            => [.. BitConverter.GetBytes(keyLength), .. publicKey.ToByteArray()];

        private static (int KeyLength, BigInteger PublicKey) Read(byte[] token)
        {
            if (token == null || token.Length < 5)
            {
                throw new CryptographicException("The negotiation token is not valid.");
            }
            int keyLength = BitConverter.ToInt32(token, 0);
            if (keyLength < 1 || keyLength > 1024)
            {
                throw new CryptographicException("The negotiation token asks for a key length that is not valid.");
            }
            return (keyLength, new BigInteger(token.Skip(4).ToArray()));
        }
    }
}
