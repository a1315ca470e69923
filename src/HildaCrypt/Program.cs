/*
 * Entry point: builds the key file, config and decrypter, then hands them to the shared runner
 * with no bruteforcer.
 */
using System;
using DecrypterComponents;

namespace HildaCrypt
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] arguments)
        {
            BaseKeyFile keyfile = new KeyFile();
            BaseConfig config = new Config(keyfile);
            BaseDecrypter decrypter = new Decrypter(config);
            BaseBruteforcer bruteforcer = null;
            DecrypterComponents.Program.Main(arguments, config, decrypter, bruteforcer);
        }
    }
}
