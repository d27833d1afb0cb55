/*
 * Initializes JSON serializer settings supplied by the caller for relational storage, using a
 * master key encryption.
 */
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    public interface IRelationalStorageSerializerSettingsInitializer
    {
        void Initialize(JsonSerializerSettings jsonSettings, IMasterKeyEncryption encryption);
    }
}
