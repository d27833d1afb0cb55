/*
 * Reads and writes the checks configuration through the shared configuration store, keyed by the
 * document's singleton id. Blank base URLs are normalised in both directions: setting a null or
 * whitespace value stores null, and reading a null or whitespace value returns a fixed default.
 */
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.DynamicExtensions
{
    public class DynamicExtensionsChecksConfigurationStore : ConfigurationDocumentStore<DynamicExtensionsChecksConfiguration>, IDynamicExtensionsChecksConfigurationStore
    {
        public DynamicExtensionsChecksConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
        {
        }

        public override string Id => DynamicExtensionsChecksConfiguration.SingletonId;
        
        public bool GetIsEnabled()
        {
            return GetProperty(doc => doc.IsEnabled);
        }

        public void SetIsEnabled(bool isEnabled)
        {
            SetProperty(doc => { doc.IsEnabled = isEnabled; });
        }

        public string GetConfigurationBaseUrl()
        {
            // For example, a stored null or "  " returns the default, and any other value is
            // returned unchanged.
            return GetProperty(doc => string.IsNullOrWhiteSpace(doc.ConfigurationBaseUrl) ? "https://vendor.example" : doc.ConfigurationBaseUrl);
        }

        public void SetConfigurationBaseUrl(string baseUrl)
        {
            // Storing null rather than the blank text keeps the getter's fallback in effect.
            SetProperty(doc => { doc.ConfigurationBaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl; });
        }
    }
}
