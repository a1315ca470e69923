/*
 * Gives the shared base configuration the ransomware name "HildaCrypt" and passes the key file
 * through.
 */
using DecrypterComponents;

namespace HildaCrypt
{
    internal class Config : BaseConfig
    {
        public override string RansomwareName { get; set; } = "HildaCrypt";

        public Config(BaseKeyFile keyFile)
            : base(keyFile)
        { }
    }
}
