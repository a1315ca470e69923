/*
 * The three variants through Decrypter as the program builds it, the files it doesn't take, and
 * a file whose key the resource lacks, through the runner.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace HildaCrypt.Tests
{
    /// <summary>
    /// Runs each sample through Decrypter as the program would build it, then compares the result
    /// with the original bytes.
    /// </summary>
    public class DecrypterTests
    {
        private static Decrypter NewDecrypter()
        {
            return new Decrypter(new Config(new KeyFile()));
        }

        /// <summary>
        /// One case per extension; Samples.Write derives the header layout from this same
        /// extension.
        /// </summary>
        [Theory]
        [InlineData(".HCY!")]
        [InlineData(".liluzivert")]
        [InlineData(".mike")]
        public void DecryptsEachVariant(string extension)
        {
            // Longer than one 10,240-byte chunk and not a multiple of 16.
            byte[] original = new byte[25001];
            // The fixed seed makes the data, and so any failure, repeatable.
            new Random(2).NextBytes(original);
            // The name keeps ".jpg" before the variant's extension.
            string sample = Path.Combine(Directory.CreateTempSubdirectory().FullName, "photo.jpg" + extension);
            Samples.Write(sample, original, Samples.ShippedPublicKey());

            Decrypter decrypter = NewDecrypter();
            // FileIsSupported has to accept the file first, as the runner checks it before
            // decrypting.
            Assert.True(decrypter.FileIsSupported(sample));
            using (FileStream input = File.OpenRead(sample))
            using (MemoryStream output = new MemoryStream())
            {
                // The test passes null as keyFile, so the exact match shows that this path does
                // not need the key file argument. The last chunk is 25001 − 2 × 10240 = 4521
                // bytes, which zero padding grows to 4528. Matching byte for byte therefore also
                // shows that those 7 padding bytes are dropped.
                decrypter.DecryptStream(input, output, sample, null);
                Assert.Equal(original, output.ToArray());
            }
        }

        /// <summary>
        /// Each file pairs a variant's extension with another variant's marker or with no known
        /// extension at all.
        /// </summary>
        [Fact]
        public void NeedsBothExtensionAndMarker()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string wrongMarker = Path.Combine(folder, "a.liluzivert");
            // "0200" is the .mike marker, put here under the .liluzivert extension.
            File.WriteAllBytes(wrongMarker, Encoding.ASCII.GetBytes("0200 and more"));
            string wrongExtension = Path.Combine(folder, "a.liluzi");
            // "HERMES" is the .liluzivert marker, under an extension that only begins like it.
            File.WriteAllBytes(wrongExtension, Encoding.ASCII.GetBytes("HERMES and more"));

            Decrypter decrypter = NewDecrypter();
            Assert.False(decrypter.FileIsSupported(wrongMarker));
            Assert.False(decrypter.FileIsSupported(wrongExtension));
        }

        [Fact]
        public void RunnerReportsUnknownKeyAndLeavesNoOutput()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The sample sits one folder down, so the runner's walk into subfolders is exercised.
            string sample = Path.Combine(folder, "sub", "data.bin.mike");
            Directory.CreateDirectory(Path.GetDirectoryName(sample));
            using (RSACryptoServiceProvider unknown = new RSACryptoServiceProvider(2048))
            {
                // The key and IV are encrypted to a freshly made RSA key, which no shipped private
                // key can open.
                Samples.Write(sample, new byte[100], unknown.ToXmlString(false));
            }

            Config config = new Config(new KeyFile());
            StringWriter printed = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured, and the finally block restores it even if Main throws.
            Console.SetOut(printed);
            try
            {
                DecrypterComponents.Program.Main(new[] { folder }, config, new Decrypter(config), null);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Failed " + sample + ": Unable to decrypt file key", printed.ToString());
            // The runner creates the output file before decrypting and deletes it on failure, so
            // no data.bin may remain.
            Assert.False(File.Exists(Path.Combine(folder, "sub", "data.bin")));
        }
    }
}
