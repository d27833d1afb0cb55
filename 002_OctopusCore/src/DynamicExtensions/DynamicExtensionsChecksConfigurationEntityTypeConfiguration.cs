/*
 * Registers the checks configuration document with relational storage. It gives the generic base a
 * converter and a comparer for the nested JsonData payload, and both arrive as constructor
 * parameters.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.DynamicExtensions
{
    class DynamicExtensionsChecksConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<DynamicExtensionsChecksConfiguration, DynamicExtensionsChecksConfiguration.JsonData>
    {
        public DynamicExtensionsChecksConfigurationEntityTypeConfiguration(
            JsonValueConverter<DynamicExtensionsChecksConfiguration.JsonData> converter,
            JsonValueComparer<DynamicExtensionsChecksConfiguration.JsonData> comparer)
            : base(converter, comparer)
        {
        }
    }
}
