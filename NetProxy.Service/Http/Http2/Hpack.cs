using System.Text;

namespace NetProxy.Service.Http.Http2
{
    /// <summary>
    /// A single HTTP/2 header field; part of the HTTP/2 service.
    /// </summary>
    internal sealed class HeaderField
    {
        public byte[] Name { get; }
        public byte[] Value { get; set; }

        /// <summary>
        /// Never indexed fields must stay non-indexed if the block is re-encoded for forwarding.
        /// </summary>
        public bool NeverIndex { get; }

        public HeaderField(byte[] name, byte[] value, bool neverIndex = false)
        {
            Name = name;
            Value = value;
            NeverIndex = neverIndex;
        }

        /// <summary>
        /// Latin1 maps each character to one byte, so NameText and ValueText give back the same
        /// bytes. Characters above U+00FF cannot round trip.
        /// </summary>
        public HeaderField(string name, string value)
            : this(Encoding.Latin1.GetBytes(name), Encoding.Latin1.GetBytes(value))
        {
        }

        public string NameText => Encoding.Latin1.GetString(Name);
        public string ValueText => Encoding.Latin1.GetString(Value);
    }

    /// <summary>
    /// Thrown for any malformed or oversized header block, so callers can handle decoding failures
    /// in one place.
    /// </summary>
    internal sealed class HpackException : Exception
    {
        public HpackException(string message) : base(message)
        {
        }
    }
}
