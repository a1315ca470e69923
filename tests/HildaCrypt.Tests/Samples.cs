/*
 * Writes encrypted samples of the three variants from an original, as the ransomware would: a
 * random AES key and IV, both RSA-OAEP encrypted to a public key, the variant's header, then the
 * content in 10,240-byte chunks, each with a fresh zero-padding encryptor from the same key and IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HildaCrypt.Properties;

namespace HildaCrypt.Tests
{
    internal static class Samples
    {
        /// <summary>
        /// The public half of the first key that the program ships.
        /// </summary>
        public static string ShippedPublicKey()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(Resources.PrivateKeys.Split(Environment.NewLine)[0]);
                return rsa.ToXmlString(false);
            }
        }

        public static void Write(string path, byte[] original, string publicKeyXml)
        {
            using (RijndaelManaged aes = new RijndaelManaged { KeySize = 256, Padding = PaddingMode.Zeros })
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            using (FileStream output = File.Create(path))
            {
                rsa.FromXmlString(publicKeyXml);
                string extension = Path.GetExtension(path);
                byte[] key = rsa.Encrypt(aes.Key, true);
                byte[] iv = rsa.Encrypt(aes.IV, true);
                byte[] header = new byte[extension == ".HCY!" ? 3000 : 544];
                if (extension == ".HCY!")
                {
                    string xml = string.Format("<HILDACRYPT><KEY>{0}</KEY><IV>{1}</IV><FileLen>{2}</FileLen></HILDACRYPT>", Convert.ToBase64String(key), Convert.ToBase64String(iv), original.Length);
                    Encoding.Unicode.GetBytes(xml).CopyTo(header, 0);
                }
                else
                {
                    byte[] marker = Encoding.ASCII.GetBytes(extension == ".mike" ? "0200" : "HERMES");
                    marker.CopyTo(header, 0);
                    BitConverter.GetBytes((ulong)original.Length).CopyTo(header, marker.Length);
                    key.CopyTo(header, marker.Length + 8);
                    iv.CopyTo(header, marker.Length + 8 + 256);
                }
                output.Write(header, 0, header.Length);
                for (int offset = 0; offset < original.Length; offset += 10240)
                {
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] chunk = encryptor.TransformFinalBlock(original, offset, Math.Min(10240, original.Length - offset));
                        output.Write(chunk, 0, chunk.Length);
                    }
                }
            }
        }
    }
}
