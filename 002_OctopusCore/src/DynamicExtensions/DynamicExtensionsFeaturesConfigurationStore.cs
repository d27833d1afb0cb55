/*
 * Reads and replaces the feature options dictionary through the shared configuration store, keyed
 * by the document's singleton id. Callers never see or store a null dictionary.
 */
using System.Collections.Generic;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.DynamicExtensions
{
    public class DynamicExtensionsFeaturesConfigurationStore : ConfigurationDocumentStore<DynamicExtensionsFeaturesConfiguration>, IDynamicExtensionsFeaturesConfigurationStore
    {
        public DynamicExtensionsFeaturesConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
        {
        }

        public override string Id => DynamicExtensionsFeaturesConfiguration.SingletonId;

        public Dictionary<string, string> GetOptions()
        {
            // A null stored property becomes an empty dictionary, so callers can enumerate the
            // result without a null check.
            return GetProperty(doc => doc.Options) ?? new Dictionary<string, string>();
        }

        public void SetOptions(Dictionary<string, string> configuration)
        {
            // Passing null stores an empty dictionary, which matches what the getter returns.
            SetProperty(doc => { doc.Options = configuration ?? new Dictionary<string, string>(); });
        }
    }
}
