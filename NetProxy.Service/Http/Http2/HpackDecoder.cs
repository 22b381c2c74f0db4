namespace NetProxy.Service.Http.Http2
{
    /// <summary>
    /// HPACK, RFC 7541: one decoder per connection, since the dynamic table lives for the
    /// lifetime of the connection and references must be resolved in the order headers arrive.
    /// </summary>
    internal sealed class HpackDecoder
    {
        private const int EntryOverhead = 32; //Defined by RFC 7541 to account for the entry bookkeeping.
        private const int DefaultTableSize = 4096;
        /// <summary>
        /// This caps the total name and value bytes one block can expand to across all of its
        /// fields, including Huffman growth and repeated indexed references.
        /// </summary>
        private const int MaxDecodedBytes = 4 * 1024 * 1024;

        //The static table, indexed from 1, ahead of the dynamic table.
        private static readonly HeaderField[] _static = HpackTables.Static
            .Select(o => new HeaderField(o.Name, o.Value)).ToArray();

        private readonly List<HeaderField> _dynamic = new();
        private readonly int _maxAllowedTableSize;
        private int _tableSize;
        private int _maxTableSize;

        public HpackDecoder(int maxAllowedTableSize = 1024 * 1024)
        {
            _maxAllowedTableSize = maxAllowedTableSize;
            // 4096 is the RFC starting size, lowered if the allowed ceiling is smaller. Peers can
            // then resize up to the ceiling.
            _maxTableSize = Math.Min(DefaultTableSize, maxAllowedTableSize);
        }

        public List<HeaderField> Decode(ReadOnlySpan<byte> block)
        {
            var fields = new List<HeaderField>();
            int position = 0;
            long decodedBytes = 0;

            while (position < block.Length)
            {
                byte first = block[position];
                HeaderField field;

                // The masks are tested from the top bit down, so each branch excludes the patterns
                // already matched.
                if ((first & 0x80) != 0)
                {
                    //0b1xxxxxxx: an index into the tables.
                    field = Lookup(ReadInteger(block, ref position, 7));
                }
                else if ((first & 0xC0) == 0x40)
                {
                    //0b01xxxxxx: a literal that updates the dynamic table.
                    field = ReadLiteral(block, ref position, 6, false);
                    AddToDynamicTable(field);
                }
                else if ((first & 0xE0) == 0x20)
                {
                    //0b001xxxxx: a dynamic table size update.
                    int newSize = ReadInteger(block, ref position, 5);
                    if (newSize > _maxAllowedTableSize)
                    {
                        throw new HpackException("The dynamic table size update is larger than allowed.");
                    }
                    // Evicting with no incoming entry shrinks the table to fit. A size of 0
                    // empties it.
                    _maxTableSize = newSize;
                    Evict(0);
                    // Size updates produce no field and do not count toward the decoded bytes.
                    continue;
                }
                else
                {
                    //0b0001xxxx and 0b0000xxxx: a literal that does not update the table.
                    bool neverIndex = (first & 0xF0) == 0x10;
                    field = ReadLiteral(block, ref position, 4, neverIndex);
                }

                // This is a long so the running sum cannot overflow before the limit check.
                decodedBytes += field.Name.Length + field.Value.Length;
                if (decodedBytes > MaxDecodedBytes)
                {
                    throw new HpackException("The header block is too large.");
                }
                fields.Add(field);
            }

            return fields;
        }

        private HeaderField ReadLiteral(ReadOnlySpan<byte> block, ref int position, int prefixBits, bool neverIndex)
        {
            int nameIndex = ReadInteger(block, ref position, prefixBits);
            // A name index of 0 means a literal name follows. Any other value borrows the name of
            // a table entry.
            var name = nameIndex == 0 ? ReadString(block, ref position) : Lookup(nameIndex).Name;
            var value = ReadString(block, ref position);
            return new HeaderField(name, value, neverIndex);
        }

        private HeaderField Lookup(int index)
        {
            if (index >= 1 && index <= _static.Length)
            {
                return _static[index - 1];
            }
            //The dynamic table begins just after the static one; its most recent entry first.
            int dynamicIndex = index - _static.Length - 1;
            // The index check also rejects 0 and negatives, which would otherwise give a negative
            // dynamicIndex.
            if (index > _static.Length && dynamicIndex < _dynamic.Count)
            {
                return _dynamic[dynamicIndex];
            }
            throw new HpackException($"The header index {index} is not valid.");
        }

        private void AddToDynamicTable(HeaderField field)
        {
            // For example, a 10-byte name and a 5-byte value take 47 bytes of table space.
            int size = field.Name.Length + field.Value.Length + EntryOverhead;
            Evict(size);
            // An entry larger than the whole table leaves it empty, because Evict removed
            // everything, and is not added.
            if (size <= _maxTableSize)
            {
                // Inserting at the front keeps the newest entry at the lowest dynamic index, as
                // Lookup expects.
                _dynamic.Insert(0, field);
                _tableSize += size;
            }
        }

        /// <summary>
        /// Evicts from the old end of the dynamic table until there is room for an incoming entry.
        /// </summary>
        private void Evict(int incomingSize)
        {
            while (_dynamic.Count > 0 && _tableSize + incomingSize > _maxTableSize)
            {
                var victim = _dynamic[^1];
                _tableSize -= victim.Name.Length + victim.Value.Length + EntryOverhead;
                _dynamic.RemoveAt(_dynamic.Count - 1);
            }
        }

        /// <summary>
        /// RFC 7541 5.1: an integer in the low bits of the first byte, then
        /// seven bits per octet with the most significant bit marking further octets.
        /// </summary>
        static private int ReadInteger(ReadOnlySpan<byte> data, ref int position, int prefixBits)
        {
            if (position >= data.Length)
            {
                throw new HpackException("The header block ended in the middle of a field.");
            }

            // With a 5-bit prefix the maximum is 31. For example, 1337 arrives as 31 followed by
            // 0x9A 0x0A: 26 + 10×128 = 1306, and 1306 + 31 = 1337.
            int maxPrefix = (1 << prefixBits) - 1;
            long value = data[position++] & maxPrefix;
            // A prefix at its maximum value signals that continuation octets follow.
            if (value < maxPrefix)
            {
                return (int)value;
            }

            //The continuation octets have no fixed count, so the multiplier grows instead;
            //anything longer than an int can hold is rejected.
            int shift = 0;
            byte next;
            do
            {
                // Shifts of 0 to 28 allow at most five continuation octets.
                if (position >= data.Length || shift > 28)
                {
                    throw new HpackException("The header block has an invalid integer.");
                }
                next = data[position++];
                value += (long)(next & 0x7F) << shift;
                shift += 7;
                // This is checked after every octet. A long cannot overflow here, since
                // int.MaxValue + (127 << 28) fits.
                if (value > int.MaxValue)
                {
                    throw new HpackException("The header block has an integer that is too large.");
                }
            } while ((next & 0x80) != 0);

            return (int)value;
        }

        static private byte[] ReadString(ReadOnlySpan<byte> data, ref int position)
        {
            if (position >= data.Length)
            {
                throw new HpackException("The header block ended in the middle of a field.");
            }

            // The Huffman flag is read before ReadInteger moves past the byte.
            bool huffman = (data[position] & 0x80) != 0;
            int length = ReadInteger(data, ref position, 7);
            // Comparing against the remaining length avoids overflowing position + length.
            if (length > data.Length - position)
            {
                throw new HpackException("The header block has a string that runs past its end.");
            }

            var raw = data.Slice(position, length);
            position += length;
            
            return huffman ? HpackHuffman.Decode(raw) : raw.ToArray();
        }
    }
}
