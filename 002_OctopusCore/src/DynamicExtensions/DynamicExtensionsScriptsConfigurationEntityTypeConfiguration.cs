/*
 * Sets up storage for the dynamic extensions configuration document by handing an injected JSON
 * converter and comparer for its nested JsonData straight to the base entity configuration.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.DynamicExtensions
{
    internal class DynamicExtensionsScriptsConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<DynamicExtensionsScriptsConfiguration, DynamicExtensionsScriptsConfiguration.JsonData>
    {
        public DynamicExtensionsScriptsConfigurationEntityTypeConfiguration(JsonValueConverter<DynamicExtensionsScriptsConfiguration.JsonData> converter, JsonValueComparer<DynamicExtensionsScriptsConfiguration.JsonData> comparer) : base(converter, comparer)
        {
        }
    }
}
