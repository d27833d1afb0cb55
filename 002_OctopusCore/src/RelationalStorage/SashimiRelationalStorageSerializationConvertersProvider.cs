/*
 * Supplies three converters for the storage serializer. Variable types and account details are
 * resolved through the registries passed to the constructor, while the endpoint converter needs no
 * dependency.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Accounts;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    public class SashimiRelationalStorageSerializationConvertersProvider : IRelationalStorageSerializationConvertersProvider
    {
        readonly AccountTypeRegistry accountTypeRegistry;
        readonly IVariableTypeRegistry variableTypeRegistry;

        public SashimiRelationalStorageSerializationConvertersProvider(AccountTypeRegistry accountTypeRegistry, IVariableTypeRegistry variableTypeRegistry)
        {
            this.accountTypeRegistry = accountTypeRegistry;
            this.variableTypeRegistry = variableTypeRegistry;
        }

        public IEnumerable<JsonConverter> GetConverters(IMasterKeyEncryption masterKeyEncryption)
        {
            // A new array and new converter instances are created on every call, so each settings
            // object gets its own converters; the order here is the order in which they are added
            // to the settings.
            return new JsonConverter[]
            {
                new VariableTypeConverter(variableTypeRegistry),
                new AccountDetailsModelConverter(accountTypeRegistry),
                new EndpointConverter(),
            };
        }
    }
}
