/*
 * Maps ArchiveLimitConfiguration for relational storage by passing the JSON converter and comparer
 * for its JsonData payload to the shared configuration mapping base.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Configuration;

internal class ArchiveLimitConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<ArchiveLimitConfiguration, ArchiveLimitConfiguration.JsonData>
{
    public ArchiveLimitConfigurationEntityTypeConfiguration(
        JsonValueConverter<ArchiveLimitConfiguration.JsonData> converter,
        JsonValueComparer<ArchiveLimitConfiguration.JsonData> comparer) : base(converter, comparer)
    {
    }
}
