/*
 * Recognises encrypted files of three variants and decrypts them. A file counts as supported only
 * when both its extension and its leading bytes match one variant. That variant's parser then
 * reads the RSA-encrypted AES key and IV and the original length from the header, and moves the
 * stream past the header. DecryptMeta tries the embedded private keys in order until both key and
 * IV decrypt. DecryptStream then runs the shared static Rijndael instance block by block and cuts
 * the output to the recorded length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using DecrypterComponents;
using HildaCrypt.Properties;

namespace HildaCrypt
{
    internal class Decrypter : BaseDecrypter
    {
        /// <summary>
        /// Per-file header data: the encrypted key and IV as read, their decrypted forms filled by
        /// DecryptMeta, and the length the output is cut to.
        /// </summary>
        public struct FileMeta
        {
            public byte[] EncryptedAesKey;

            public byte[] EncryptedAesIv;

            public byte[] DecryptedAesKey;

            public byte[] DecryptedAesIv;

            public long OriginalFileLength;
        }

        /// <summary>
        /// One variant: the marker expected at offset 0, the extension as Path.GetExtension returns
        /// it (dot included, compared case-sensitively), the block length passed to the block
        /// decrypt, and a parser that reads FileMeta from the header.
        /// </summary>
        public struct VariantConfig
        {
            public byte[] FileMarker;

            public string Extension;

            public int BlockSize;

            public Func<Stream, FileMeta> GetFileMeta;
        }

        private List<VariantConfig> Variants;

        /// <summary>
        /// Default Rijndael settings apply (128-bit block, CBC). Zero padding means decryption
        /// strips nothing, so any trailing zeros are removed only by the final SetLength.
        /// </summary>
        public static RijndaelManaged Aes = new RijndaelManaged
        {
            Padding = PaddingMode.Zeros
        };

        /// <summary>
        /// Static, so each new Decrypter refills it. It holds one RSA key XML string per non-empty
        /// line of the embedded resource.
        /// </summary>
        public static List<string> PrivateKeys;

        public Decrypter(BaseConfig config)
            : base(config)
        {
            Variants = new List<VariantConfig>();

            // Unset fields stay at their defaults, which is what FileIsSupported compares against
            // to mean "no variant".
            VariantConfig variant1 = default(VariantConfig);
            variant1.FileMarker = Encoding.Unicode.GetBytes("<HILDACRYPT>");
            variant1.Extension = ".HCY!";
            variant1.BlockSize = 10 * 1024;
            variant1.GetFileMeta = inputStream =>
            {
                FileMeta meta = default(FileMeta);
                // The variant 1 header is XML in the first 3000 bytes. Ciphertext reading
                // continues from wherever this read leaves the stream.
                byte[] header = new byte[3000];
                inputStream.Read(header, 0, header.Length);
                // Trailing zero bytes are trimmed and any remaining NULs removed. The marker was
                // written as UTF-16, and dropping its interleaved zero bytes lets the rest decode
                // as ASCII XML, e.g. "<\0H\0" becomes "<H".
                string xml = Encoding.ASCII.GetString(Tools.RemoveTrailingZeroes(header)).Replace("\0", string.Empty);
                XmlDocument document = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the header are not
                // fetched.
                document.XmlResolver = null;
                document.LoadXml(xml);
                XmlNode keyNode = document.SelectSingleNode("/HILDACRYPT/KEY");
                // A missing KEY or IV node leaves that field null rather than throwing here.
                meta.EncryptedAesKey = keyNode == null ? null : Tools.Base64DecodeBytes(keyNode.InnerText);
                XmlNode ivNode = document.SelectSingleNode("/HILDACRYPT/IV");
                meta.EncryptedAesIv = ivNode == null ? null : Tools.Base64DecodeBytes(ivNode.InnerText);
                // When FileLen is missing, the null text makes Convert.ToInt64 return 0.
                meta.OriginalFileLength = Convert.ToInt64(document.SelectSingleNode("/HILDACRYPT/FileLen")?.InnerText);
                return meta;
            };
            Variants.Add(variant1);

            VariantConfig variant2 = default(VariantConfig);
            variant2.FileMarker = Encoding.ASCII.GetBytes("HERMES");
            variant2.Extension = ".liluzivert";
            variant2.BlockSize = 10 * 1024;
            variant2.GetFileMeta = inputStream =>
            {
                // Layout: 6-byte "HERMES" marker, 8-byte length at 6–13 (read with BitConverter in
                // machine byte order), 256-byte key at 14–269, and 256-byte IV at 270–525.
                // Ciphertext starts at 544, so 18 bytes are skipped.
                inputStream.Seek(6, SeekOrigin.Begin);
                byte[] fileLength = new byte[8];
                inputStream.Read(fileLength, 0, fileLength.Length);
                byte[] encryptedKey = new byte[256];
                inputStream.Read(encryptedKey, 0, encryptedKey.Length);
                byte[] encryptedIv = new byte[256];
                inputStream.Read(encryptedIv, 0, encryptedIv.Length);
                inputStream.Seek(544, SeekOrigin.Begin);
                return new FileMeta
                {
                    EncryptedAesKey = encryptedKey,
                    EncryptedAesIv = encryptedIv,
                    OriginalFileLength = (long)BitConverter.ToUInt64(fileLength, 0)
                };
            };
            Variants.Add(variant2);

            VariantConfig variant3 = default(VariantConfig);
            variant3.FileMarker = Encoding.ASCII.GetBytes("0200");
            variant3.Extension = ".mike";
            variant3.BlockSize = 10 * 1024;
            variant3.GetFileMeta = inputStream =>
            {
                // Same layout as variant 2 after a 4-byte marker: length at 4–11, key at 12–267,
                // IV at 268–523. Ciphertext again starts at 544, so 20 bytes are skipped.
                inputStream.Seek(4, SeekOrigin.Begin);
                byte[] fileLength = new byte[8];
                inputStream.Read(fileLength, 0, fileLength.Length);
                byte[] encryptedKey = new byte[256];
                inputStream.Read(encryptedKey, 0, encryptedKey.Length);
                byte[] encryptedIv = new byte[256];
                inputStream.Read(encryptedIv, 0, encryptedIv.Length);
                inputStream.Seek(544, SeekOrigin.Begin);
                return new FileMeta
                {
                    EncryptedAesKey = encryptedKey,
                    EncryptedAesIv = encryptedIv,
                    OriginalFileLength = (long)BitConverter.ToUInt64(fileLength, 0)
                };
            };
            Variants.Add(variant3);

            // Lines are split on the platform newline and empty lines dropped. Each line must be a
            // complete RSA key in XML form.
            PrivateKeys = new List<string>(Resources.PrivateKeys.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        public override bool FileIsSupported(string filepath)
        {
            VariantConfig variant = GetVariant(filepath);
            // A matched variant has non-null marker and parser, so it never equals the all-default
            // value.
            return !variant.Equals(default(VariantConfig));
        }

        protected VariantConfig GetVariant(string filepath)
        {
            string extension = Path.GetExtension(filepath);
            foreach (VariantConfig v in Variants)
            {
                // The && means the file is opened only when the extension already matches. The
                // first matching variant in list order wins.
                if (extension == v.Extension && v.FileMarker.SequenceEqual(Tools.ReadPartOfFile(filepath, 0, v.FileMarker.Length)))
                {
                    return v;
                }
            }
            return default(VariantConfig);
        }

        public override void DecryptStream(Stream inputStream, Stream outputStream, string encryptedFilePath, BaseKeyFile keyFile)
        {
            VariantConfig variant = GetVariant(encryptedFilePath);

            // The parser consumes the header, leaving inputStream where the ciphertext begins.
            FileMeta meta = variant.GetFileMeta(inputStream);
            if (!DecryptMeta(ref meta))
            {
                throw new Exception("Unable to decrypt file key");
            }
            // One pass more than whole blocks, to cover a partial tail. The count uses the full
            // stream length, header included. For example, 25,000 bytes / 10,240 = 2, plus 1,
            // gives 3 passes.
            long blockCount = inputStream.Length / variant.BlockSize + 1;
            for (long block = 0L; block < blockCount; block++)
            {
                // A fresh decryptor per block restarts the chain from the same IV for every block.
                // The last argument is the cipher block in bytes, 128 / 8 = 16.
                DecrypterComponents.Crypto.DecryptSymmetricAlgorithmWithLimit(inputStream, outputStream, Aes.CreateDecryptor(meta.DecryptedAesKey, meta.DecryptedAesIv), variant.BlockSize, Aes.BlockSize / 8);
            }
            // Cuts off the zero padding and anything past the original data, e.g. a 25,000-byte
            // original ends exactly there.
            outputStream.SetLength(meta.OriginalFileLength);
        }

        protected bool DecryptMeta(ref FileMeta meta)
        {
            // Keys are tried in resource order, and the first one that decrypts both values is
            // kept.
            foreach (string privatekey in PrivateKeys)
            {
                try
                {
                    meta.DecryptedAesKey = RSADecrypt(meta.EncryptedAesKey, privatekey);
                    meta.DecryptedAesIv = RSADecrypt(meta.EncryptedAesIv, privatekey);
                    // RSADecrypt either returns bytes or throws, so this check passes whenever
                    // neither call threw.
                    if (meta.DecryptedAesKey != null && meta.DecryptedAesIv != null)
                    {
                        return true;
                    }
                }
                catch (CryptographicException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the key from XML and decrypts with OAEP padding (the true flag). Each call builds
        /// and disposes its own provider, so every key is parsed twice per file.
        /// </summary>
        protected static byte[] RSADecrypt(byte[] ciphertext, string KeyXML)
        {
            using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
            {
                RSA.FromXmlString(KeyXML);
                return RSA.Decrypt(ciphertext, true);
            }
        }
    }
}
