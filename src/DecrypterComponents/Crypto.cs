/*
 * Symmetric decryption of one chunk of a stream.
 */
using System.IO;
using System.Security.Cryptography;

namespace DecrypterComponents
{
    public static class Crypto
    {
        /// <summary>
        /// Reads up to limit bytes from the input's current position, decrypts them as one whole
        /// message with the transform, and writes the plain bytes to the output. Writes nothing
        /// when the input has no bytes left. blockSize is the cipher block in bytes; the transform
        /// itself throws when the bytes read don't fill whole blocks.
        /// </summary>
        public static void DecryptSymmetricAlgorithmWithLimit(Stream inputStream, Stream outputStream, ICryptoTransform transform, int limit, int blockSize)
        {
            using (transform)
            {
                byte[] buffer = new byte[limit];
                int read = inputStream.ReadAtLeast(buffer, limit, false);
                if (read == 0)
                {
                    return;
                }
                byte[] plain = transform.TransformFinalBlock(buffer, 0, read);
                outputStream.Write(plain, 0, plain.Length);
            }
        }
    }
}
