/*
 * A key file type with an empty schema, so it declares no named fields.
 */
using System.Collections.Generic;
using DecrypterComponents;

namespace HildaCrypt
{
    internal class KeyFile : BaseKeyFile
    {
        protected override Dictionary<string, int> Schema { get; set; } = new Dictionary<string, int>();
    }
}
