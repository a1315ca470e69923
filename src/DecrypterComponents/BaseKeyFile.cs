/*
 * Base of a variant's key file: each variant names the fields its key file holds in a schema.
 */
using System.Collections.Generic;

namespace DecrypterComponents
{
    public abstract class BaseKeyFile
    {
        /// <summary>
        /// Field names of the key file, each with its length.
        /// </summary>
        protected abstract Dictionary<string, int> Schema { get; set; }
    }
}
