/*
 * Fills serializer settings with the converters from every registered provider, each given the
 * same encryption instance, followed by TinyTypeJsonConverter. Json.NET uses the first converter
 * in the list whose CanConvert accepts a type, so the provider converters take precedence over the
 * tiny-type one.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Security.MasterKey;
using Octopus.TinyTypes.Json;

namespace Octopus.Core.RelationalStorage
{
    public class RelationalStorageSerializationConvertersRegistry : IRelationalStorageSerializationConvertersRegistry
    {
        readonly IEnumerable<IRelationalStorageSerializationConvertersProvider> converterProviders;

        public RelationalStorageSerializationConvertersRegistry(IEnumerable<IRelationalStorageSerializationConvertersProvider> converterProviders)
        {
            this.converterProviders = converterProviders;
        }

        public void AddRelationalStorageSerializerSettings(JsonSerializerSettings settings, IMasterKeyEncryption encryption)
        {
            var converters = converterProviders.SelectMany(p => p.GetConverters(encryption));
            settings.Converters.AddRange(converters);
            settings.Converters.Add(new TinyTypeJsonConverter());
        }
    }
}
