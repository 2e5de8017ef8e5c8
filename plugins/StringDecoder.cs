/*
 * Looks up strings by integer id in a table that is read once from an embedded resource. The
 * resource name comes from TransformChars, the stream passes through x.fw, and each entry is a
 * length-prefixed string keyed by a value derived from its byte offset.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringDecoder
{
    public static string Decode(int id)
    {
        return StringTable.Instance.Get(id);
    }

    /// <summary>
    /// XORs each character with 136 and with the key, working from the last index down. Calling it
    /// again with the same key restores the input.
    /// </summary>
    public static string TransformChars(int key)
    {
        char[] chars = "ÆÀÂÐØ".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 136 ^ key);
        }
        return new string(chars);
    }

    private sealed class StringTable
    {
        private static readonly DecodeStringDelegate ResourceNameDecoder = TransformChars;
        /// <summary>
        /// Created during type initialization, so the resource is read at most once.
        /// </summary>
        public static readonly StringTable Instance = new StringTable();
        private readonly Dictionary<int, string> strings;

        private StringTable()
        {
            Stream stream = x.fw(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceNameDecoder(0)));
            long length = stream.Length;
            var reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // The key is the entry's starting offset plus 52, XORed with 29638. Ids therefore
                // depend only on where each string sits in the stream.
                strings.Add(((int)stream.Position + 52) ^ 29638, reader.ReadString());
            }
        }

        public string Get(int id)
        {
            // Throws KeyNotFoundException for an id that is not in the table.
            return strings[id];
        }
    }

    private delegate string DecodeStringDelegate(int key);
}
