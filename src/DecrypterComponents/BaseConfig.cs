/*
 * Base of a variant's configuration: keeps the key file and names the ransomware that the
 * runner reports.
 */
namespace DecrypterComponents
{
    public class BaseConfig
    {
        public BaseKeyFile KeyFile { get; set; }

        public virtual string RansomwareName { get; set; }

        public BaseConfig(BaseKeyFile keyFile)
        {
            KeyFile = keyFile;
        }
    }
}
