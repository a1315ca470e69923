/*
 * Small byte and file helpers shared by the variant decrypters.
 */
using System;
using System.IO;

namespace DecrypterComponents
{
    public static class Tools
    {
        /// <summary>
        /// Returns the data without its trailing zero bytes.
        /// </summary>
        public static byte[] RemoveTrailingZeroes(byte[] data)
        {
            int length = data.Length;
            while (length > 0 && data[length - 1] == 0)
            {
                length--;
            }
            byte[] result = new byte[length];
            Array.Copy(data, result, length);
            return result;
        }

        public static byte[] Base64DecodeBytes(string text)
        {
            return Convert.FromBase64String(text);
        }

        /// <summary>
        /// Reads up to length bytes from offset; fewer when the file ends before.
        /// </summary>
        public static byte[] ReadPartOfFile(string path, long offset, int length)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[length];
                int read = stream.ReadAtLeast(buffer, length, false);
                Array.Resize(ref buffer, read);
                return buffer;
            }
        }
    }
}
