/*
 * Maps EventRetentionConfiguration and its JsonData payload for storage, passing the injected JSON
 * converter and comparer to the shared configuration entity mapping.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Configuration;

internal class EventRetentionConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<EventRetentionConfiguration, EventRetentionConfiguration.JsonData>
{
    public EventRetentionConfigurationEntityTypeConfiguration(JsonValueConverter<EventRetentionConfiguration.JsonData> converter, JsonValueComparer<EventRetentionConfiguration.JsonData> comparer)
        : base(converter, comparer)
    {
    }
}
