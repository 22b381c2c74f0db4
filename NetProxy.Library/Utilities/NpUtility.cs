using System.Security.Cryptography;
using System.Text;

namespace NetProxy.Library.Utilities
{
    public static class NpUtility
    {
        /// <summary>
        /// The SHA-256 of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string Sha256(string text)
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            var result = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                result.Append(b.ToString("x2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// The host without the brackets an IPv6 address is written in beside a port.
        /// </summary>
        public static string NormalizeHost(string host)
        {
            host = host.Trim();
            if (host.StartsWith("[") && host.EndsWith("]"))
            {
                host = host.Substring(1, host.Length - 2);
            }
            return host;
        }

        /// <summary>
        /// host:port, with an IPv6 address in brackets.
        /// </summary>
        public static string FormatHostPort(string host, int port)
        {
            host = NormalizeHost(host);
            return host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
        }
    }

    /// <summary>
    /// Host names and the patterns they are routed by: a name, or *.domain for every name below the domain.
    /// </summary>
    public static class NpHostMatcher
    {
        /// <summary>
        /// Lower case, without a port, brackets or a trailing dot; null for nothing.
        /// </summary>
        public static string? Normalize(string? host)
        {
            if (host == null)
            {
                return null;
            }

            host = host.Trim().ToLowerInvariant();

            if (host.StartsWith("["))
            {
                int end = host.IndexOf(']');
                host = end > 0 ? host.Substring(1, end - 1) : host.Substring(1);
            }
            else if (host.IndexOf(':') is int colon and >= 0 && host.IndexOf(':', colon + 1) < 0)
            {
                host = host.Substring(0, colon);
            }

            host = host.TrimEnd('.');
            return host.Length == 0 ? null : host;
        }

        /// <summary>
        /// The most specific pattern that matches the (normalized) name, or null.
        /// </summary>
        public static string? FindBest(IEnumerable<string> patterns, string name)
        {
            string? best = null;
            foreach (var pattern in patterns)
            {
                if (Matches(pattern, name) && (best == null || Specificity(pattern) > Specificity(best)))
                {
                    best = pattern;
                }
            }
            return best;
        }

        /// <summary>
        /// An exact name beats every wildcard; between wildcards the longer domain wins.
        /// </summary>
        public static int Specificity(string pattern)
            => pattern.StartsWith("*.") ? pattern.Length : 100000 + pattern.Length;

        public static bool IsValidPattern(string? pattern)
        {
            if (string.IsNullOrEmpty(pattern) || pattern!.Length > 253)
            {
                return false;
            }

            var name = pattern.StartsWith("*.") ? pattern.Substring(2) : pattern;
            var labels = name.Split('.');
            return labels.All(label => label.Length is > 0 and <= 63
                && label.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')
                && label[0] != '-' && label[label.Length - 1] != '-');
        }

        private static bool Matches(string pattern, string name)
        {
            if (pattern.StartsWith("*."))
            {
                return name.EndsWith(pattern.Substring(1), StringComparison.Ordinal) && name.Length > pattern.Length - 1;
            }
            return string.Equals(pattern, name, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The buffer a connection pump reads into: it grows when a read filled it, up to the proxy's maximum.
    /// </summary>
    public class PumpBuffer
    {
        public PumpBuffer(int size)
        {
            Bytes = new byte[size];
        }

        public byte[] Bytes { get; set; }

        /// <summary>
        /// How much of the buffer the last read filled.
        /// </summary>
        public int Length { get; set; }

        public void AutoResize(int maxBufferSize)
        {
            if (Length >= Bytes.Length && Bytes.Length < maxBufferSize)
            {
                Bytes = new byte[Math.Min(Math.Max(Bytes.Length * 2, 1), maxBufferSize)];
            }
        }
    }
}
