/*
 * Builds the Json.NET settings for relational storage once and caches them in a field, so later
 * GetOrCreate calls return the same instance.
 */
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;
using Formatting = Newtonsoft.Json.Formatting;

namespace Octopus.Core.RelationalStorage
{
    public class RelationalStorageJsonSerializerSettings : IRelationalStorageJsonSerializerSettings
    {
        JsonSerializerSettings? settings;
        readonly IRelationalStorageSerializerSettingsInitializer initializer;
        readonly IMasterKeyEncryption encryption;

        public RelationalStorageJsonSerializerSettings(IRelationalStorageSerializerSettingsInitializer initializer, IMasterKeyEncryption encryption)
        {
            this.initializer = initializer;
            this.encryption = encryption;
        }

        public JsonSerializerSettings GetOrCreate()
        {
            if (settings != null)
                return settings;

            var created = new JsonSerializerSettings();
            initializer.Initialize(created, encryption);
            // Set after Initialize, so it replaces any contract resolver the initializer assigns.
            created.ContractResolver = new PrivateMemberContractResolver();
            // Cached only after full setup, so if the initializer throws, the field stays null and
            // the next call tries again.
            settings = created;
            return created;
        }
    }
}
