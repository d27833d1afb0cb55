/*
 * Supplies the JSON converters for relational storage from a master key encryption instance passed
 * in by the caller.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    public interface IRelationalStorageSerializationConvertersProvider
    {
        IEnumerable<JsonConverter> GetConverters(IMasterKeyEncryption masterKeyEncryption);
    }
}
