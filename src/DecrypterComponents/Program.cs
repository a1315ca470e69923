/*
 * The console runner that every variant's start hands over to. Each argument is a file or a
 * folder, walked with its subfolders. Every supported file is decrypted into a new file beside it,
 * named without its last extension; the encrypted file is left as it is. One line is printed per
 * file: decrypted, failed with the reason, or skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DecrypterComponents
{
    public static class Program
    {
        public static void Main(string[] arguments, BaseConfig config, BaseDecrypter decrypter, BaseBruteforcer bruteforcer)
        {
            if (arguments.Length == 0)
            {
                Console.WriteLine("Usage: {0} <file or folder>... decrypts the files that {1} encrypted.", AppDomain.CurrentDomain.FriendlyName, config.RansomwareName);
                return;
            }

            // The files are listed before any is decrypted, so the new files are not visited.
            var files = new List<string>();
            foreach (string argument in arguments)
            {
                if (Directory.Exists(argument))
                {
                    files.AddRange(Directory.GetFiles(argument, "*", SearchOption.AllDirectories));
                }
                else
                {
                    files.Add(argument);
                }
            }

            foreach (string path in files)
            {
                DecryptFile(path, config, decrypter);
            }
        }

        private static void DecryptFile(string path, BaseConfig config, BaseDecrypter decrypter)
        {
            string outputPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileNameWithoutExtension(path));
            bool outputCreated = false;
            try
            {
                if (!decrypter.FileIsSupported(path))
                {
                    Console.WriteLine("Skipped {0}: not a {1} file", path, config.RansomwareName);
                    return;
                }
                // CreateNew leaves a file that already stands under the output name as it is.
                using (FileStream input = File.OpenRead(path))
                using (FileStream output = new FileStream(outputPath, FileMode.CreateNew))
                {
                    outputCreated = true;
                    decrypter.DecryptStream(input, output, path, config.KeyFile);
                }
                Console.WriteLine("Decrypted {0} to {1}", path, outputPath);
            }
            catch (Exception exception)
            {
                if (outputCreated)
                {
                    File.Delete(outputPath);
                }
                Console.WriteLine("Failed {0}: {1}", path, exception.Message);
            }
        }
    }
}
