using System;
using System.Text;

namespace ElreTec.Core.Classes
{
    /// <summary>
    /// Encoding of the stored API token: Base64 of the UTF-8 bytes XOR-ed with the cycling key.
    /// </summary>
    public static class TTCrypt
    {
        const string Key = "TaldeRia";

        public static string XorEncode(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(text)));
        }

        public static string XorDecode(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Encoding.UTF8.GetString(Xor(Convert.FromBase64String(text)));
        }

        static byte[] Xor(byte[] data)
        {
            byte[] key = Encoding.UTF8.GetBytes(Key);
            for (int i = 0; i < data.Length; i++) data[i] ^= key[i % key.Length];
            return data;
        }
    }
}
