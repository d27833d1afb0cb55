/*
 * Maps FeaturesConfiguration through the shared configuration mapping, using JsonData as its JSON
 * column type with the injected converter and comparer.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Features;

internal class FeaturesConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<FeaturesConfiguration, FeaturesConfiguration.JsonData>
{
    public FeaturesConfigurationEntityTypeConfiguration(JsonValueConverter<FeaturesConfiguration.JsonData> converter,
        JsonValueComparer<FeaturesConfiguration.JsonData> comparer) : base(converter, comparer)
    {
    }
}
