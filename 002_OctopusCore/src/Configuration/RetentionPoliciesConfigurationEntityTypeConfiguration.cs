/*
 * Maps RetentionPoliciesConfiguration and its JsonData payload for storage by passing the injected
 * JSON converter and comparer to the shared configuration entity base mapping.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Configuration;

internal class RetentionPoliciesConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<RetentionPoliciesConfiguration, RetentionPoliciesConfiguration.JsonData>
{
    public RetentionPoliciesConfigurationEntityTypeConfiguration(JsonValueConverter<RetentionPoliciesConfiguration.JsonData> converter, JsonValueComparer<RetentionPoliciesConfiguration.JsonData> comparer)
        : base(converter, comparer)
    {
    }
}
