/*
 * Maps numeric ids to strings read once from an embedded resource. The first GetStringById call
 * runs the nested table's static constructor. That constructor builds the resource name with
 * DecodeString, passes the stream through StreamDecryptor.DecodePayload and reads length-prefixed
 * strings until the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
    public static string GetStringById(int id)
    {
        return ResourceStringTable.Instance.GetEntry(id);
    }

    public static string DecodeString(int key)
    {
        char[] chars = ")\u0017-1\u0014".ToCharArray();
        int index = chars.Length;
        while ((index = index - 1) >= 0)
            chars[index] = (char)(chars[index] ^ 101 ^ key);
        return new string(chars);
    }

    private delegate string ResourceStringGetter(int key);

    private sealed class ResourceStringTable
    {
        private static readonly ResourceStringGetter nameDecoder;

        public static readonly ResourceStringTable Instance;

        private Dictionary<int, string> entries;


        static ResourceStringTable()
        {
            nameDecoder = new ResourceStringGetter(DecodeString);
            Instance = new ResourceStringTable();
        }


        private ResourceStringTable()
        {
            Stream stream = StreamDecryptor.DecodePayload(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameDecoder.Invoke(0)));
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            entries = new Dictionary<int, string>();
            while (stream.Position < length)
                entries.Add(((int)stream.Position + 69) ^ 26502, reader.ReadString());
        }


        /// <summary>
        /// An id that is not in the table throws KeyNotFoundException.
        /// </summary>
        public string GetEntry(int id) => entries[id];
    }
}
