/*
 * Maps ExperiencesConfiguration through the shared configuration mapping, using JsonColumn as its
 * JSON column type with the injected converter and comparer.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Experiences;

internal class ExperiencesConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<ExperiencesConfiguration, ExperiencesConfiguration.JsonColumn>
{
    public ExperiencesConfigurationEntityTypeConfiguration(
        JsonValueConverter<ExperiencesConfiguration.JsonColumn> converter,
        JsonValueComparer<ExperiencesConfiguration.JsonColumn> comparer) : base(converter, comparer)
    {
    }
}
