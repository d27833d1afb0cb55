/*
 * Entity Framework Core configuration for the deprecations document. It hands its base the JSON
 * converter and comparer for DeprecationsConfiguration.JsonData, the nested object that holds all
 * of the document's settings.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Deprecations;

class DeprecationsConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<DeprecationsConfiguration, DeprecationsConfiguration.JsonData>
{
    public DeprecationsConfigurationEntityTypeConfiguration(JsonValueConverter<DeprecationsConfiguration.JsonData> converter, JsonValueComparer<DeprecationsConfiguration.JsonData> comparer) : base(converter, comparer) { }
}
