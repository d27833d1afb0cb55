/*
 * Registers the persistence mapping for the telemetry configuration document. The base class gets
 * the JSON converter and comparer for the nested JsonData, and this class adds no further mapping.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config
{
    class BehaviouralTelemetryConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<BehaviouralTelemetryConfiguration, BehaviouralTelemetryConfiguration.JsonData>
    {
        public BehaviouralTelemetryConfigurationEntityTypeConfiguration(JsonValueConverter<BehaviouralTelemetryConfiguration.JsonData> converter, JsonValueComparer<BehaviouralTelemetryConfiguration.JsonData> comparer) : base(converter, comparer)
        {
        }
    }
}
