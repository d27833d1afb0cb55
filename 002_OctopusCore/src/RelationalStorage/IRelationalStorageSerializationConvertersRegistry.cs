/*
 * Adds the relational storage serializer configuration to existing JSON serializer settings, using
 * the master key encryption it is given.
 */
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    public interface IRelationalStorageSerializationConvertersRegistry
    {
        void AddRelationalStorageSerializerSettings(JsonSerializerSettings jsonSerializerSettings,
            IMasterKeyEncryption encryption);
    }
}
