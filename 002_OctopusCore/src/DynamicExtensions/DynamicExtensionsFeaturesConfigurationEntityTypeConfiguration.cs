/*
 * Registers the features configuration document with relational storage. It gives the generic base
 * a converter and a comparer for the JsonData payload, which holds the options dictionary.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.DynamicExtensions
{
    class DynamicExtensionsFeaturesConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<DynamicExtensionsFeaturesConfiguration, DynamicExtensionsFeaturesConfiguration.JsonData>
    {
        public DynamicExtensionsFeaturesConfigurationEntityTypeConfiguration(
            JsonValueConverter<DynamicExtensionsFeaturesConfiguration.JsonData> converter,
            JsonValueComparer<DynamicExtensionsFeaturesConfiguration.JsonData> comparer)
            : base(converter, comparer)
        {
        }
    }
}
