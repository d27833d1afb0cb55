/*
 * Maps the telemetry settings entity for the relational store. It passes the injected JSON
 * converter and comparer for the nested JsonColumn to the shared configuration-document base,
 * which does the rest of the mapping.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Telemetry;

class TelemetryConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<TelemetryConfiguration, TelemetryConfiguration.JsonColumn>
{
    public TelemetryConfigurationEntityTypeConfiguration(JsonValueConverter<TelemetryConfiguration.JsonColumn> converter, JsonValueComparer<TelemetryConfiguration.JsonColumn> comparer) : base(converter, comparer)
    {
    }
}
