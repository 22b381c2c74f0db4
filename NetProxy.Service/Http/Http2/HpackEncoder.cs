namespace NetProxy.Service.Http.Http2
{
    /// <summary>
    /// Encodes header fields without the dynamic table or Huffman coding. Everything it
    /// produces is accepted by any HPACK decoder on the other side of the connection.
    /// </summary>
    internal static class HpackEncoder
    {
        //Lookup of every static table entry, for a cheap exact match.
        static private readonly Dictionary<string, int> _staticByNameAndValue = BuildStaticIndex(true);
        /// <summary>
        /// TryAdd keeps the first, lowest index for names that appear several times in the table.
        /// </summary>
        static private readonly Dictionary<string, int> _staticByName = BuildStaticIndex(false);

        static private Dictionary<string, int> BuildStaticIndex(bool withValue)
        {
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < HpackTables.Static.Length; i++)
            {
                var (name, value) = HpackTables.Static[i];
                // The "\0" separator stops two different name and value pairs from joining into
                // the same key.
                string key = withValue ? name + "\0" + value : name;
                index.TryAdd(key, i + 1);
            }
            return index;
        }

        /// <summary>
        /// Nothing is ever added to the peer's dynamic table, so each block decodes on its own
        /// regardless of order.
        /// </summary>
        static public byte[] Encode(IEnumerable<HeaderField> fields)
        {
            var output = new MemoryStream();
            foreach (var field in fields)
            {
                string name = field.NameText;

                //A field with exactly a static table name and value goes as an indexed
                //reference, which is both smaller and leaves the dynamic table untouched.
                if (!field.NeverIndex && _staticByNameAndValue.TryGetValue(name + "\0" + field.ValueText, out int exactIndex))
                {
                    WriteInteger(output, exactIndex, 7, 0x80);
                    continue;
                }

                //Never indexed fields must stay out of any table along the way.
                byte flags = field.NeverIndex ? (byte)0x10 : (byte)0x00;
                if (_staticByName.TryGetValue(name, out int nameIndex))
                {
                    WriteInteger(output, nameIndex, 4, flags);
                }
                else
                {
                    // A name index of 0 tells the decoder that a literal name follows.
                    WriteInteger(output, 0, 4, flags);
                    WriteString(output, field.Name);
                }
                WriteString(output, field.Value);
            }
            return output.ToArray();
        }

        static private void WriteString(MemoryStream output, byte[] value)
        {
            //Huffman bit is left clear, so the string is sent raw.
            WriteInteger(output, value.Length, 7, 0x00);
            output.Write(value);
        }

        static private void WriteInteger(MemoryStream output, int value, int prefixBits, byte flags)
        {
            // For example, a length of 200 with a 7-bit prefix is written as 0x7F, then 73 (0x49).
            int maxPrefix = (1 << prefixBits) - 1;
            if (value < maxPrefix)
            {
                output.WriteByte((byte)(flags | value));
                return;
            }

            output.WriteByte((byte)(flags | maxPrefix));
            value -= maxPrefix;
            // The low seven bits go first, with the top bit set while more octets follow.
            while (value >= 0x80)
            {
                output.WriteByte((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }
            output.WriteByte((byte)value);
        }
    }
}
