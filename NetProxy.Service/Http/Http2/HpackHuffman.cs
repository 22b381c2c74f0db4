namespace NetProxy.Service.Http.Http2
{
    /// <summary>
    /// The Huffman code is decoded by walking a trie built from the appendix B table.
    /// </summary>
    internal static class HpackHuffman
    {
        //The trie is a flattened table of child nodes. A positive value is the index of a
        //child node; a negative value is a decoded symbol stored as -(symbol + 1).
        private static readonly int[] _children = BuildTrie();

        static private int[] BuildTrie()
        {
            // Each node has two slots, one per bit, and node 0 is the root. The root is never
            // anyone's child, so a slot value of 0 means there is no child.
            var nodes = new List<int> { 0, 0 };
            for (int symbol = 0; symbol < HpackTables.HuffmanCodes.Length; symbol++)
            {
                uint code = HpackTables.HuffmanCodes[symbol];
                int bits = HpackTables.HuffmanLengths[symbol];

                int node = 0;
                for (int i = 0; i < bits; i++)
                {
                    // Codes are stored left-aligned in 32 bits, so bit i of the code is read from
                    // the top. A 5-bit code occupies bits 31 to 27.
                    int bit = (int)(code >> (31 - i)) & 1;
                    int at = node * 2 + bit;
                    if (i == bits - 1)
                    {
                        // The last bit of a code ends in a symbol rather than a further node.
                        nodes[at] = -(symbol + 1);
                    }
                    else
                    {
                        if (nodes[at] == 0)
                        {
                            // The new node's index is taken before its two slots are added. With 6
                            // slots, the new node is 3 and occupies slots 6 and 7.
                            nodes[at] = nodes.Count / 2;
                            nodes.Add(0);
                            nodes.Add(0);
                        }
                        node = nodes[at];
                    }
                }
            }
            return nodes.ToArray();
        }

        public static byte[] Decode(ReadOnlySpan<byte> source)
        {
            const int EndOfString = 256;

            var output = new MemoryStream(source.Length * 2);
            int node = 0;
            int bitsInCurrent = 0;
            bool paddingIsOnes = true;

            foreach (var value in source)
            {
                for (int i = 7; i >= 0; i--)
                {
                    int bit = (value >> i) & 1;
                    int next = _children[node * 2 + bit];

                    // A positive value can only be a child, because the root (0) is never stored
                    // as one.
                    if (next > 0)
                    {
                        node = next;
                        bitsInCurrent++;
                        paddingIsOnes &= bit == 1;
                    }
                    else if (next < 0)
                    {
                        int symbol = -next - 1;
                        // RFC 7541 forbids the end-of-string symbol (256) inside the encoded data.
                        if (symbol == EndOfString)
                        {
                            throw new HpackException("The Huffman data contains the end-of-string symbol.");
                        }
                        output.WriteByte((byte)symbol);
                        node = 0;
                        bitsInCurrent = 0;
                        paddingIsOnes = true;
                    }
                    else
                    {
                        throw new HpackException("The Huffman data is invalid.");
                    }
                }
            }

            //The remaining bits must be padding: no more than seven of them, and all set.
            if (bitsInCurrent > 7 || !paddingIsOnes)
            {
                throw new HpackException("The Huffman data has invalid padding.");
            }

            return output.ToArray();
        }
    }
}
