/*
 * Base of a variant's decrypter: tells which files it can decrypt and decrypts one file's stream
 * into another.
 */
using System.IO;

namespace DecrypterComponents
{
    public abstract class BaseDecrypter
    {
        protected BaseConfig Config;

        public BaseDecrypter(BaseConfig config)
        {
            Config = config;
        }

        public abstract bool FileIsSupported(string filepath);

        /// <summary>
        /// Reads the encrypted file from inputStream and writes the original to outputStream.
        /// Throws when the file can't be decrypted.
        /// </summary>
        public abstract void DecryptStream(Stream inputStream, Stream outputStream, string encryptedFilePath, BaseKeyFile keyFile);
    }
}
