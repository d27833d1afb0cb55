/*
 * EF Core mapping for the schedule configuration. It hands the base configuration class a JSON
 * value converter and comparer for the JsonData payload.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Schedules
{
    class ScheduleConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<ScheduleConfiguration, ScheduleConfiguration.JsonData>
    {
        public ScheduleConfigurationEntityTypeConfiguration(
            JsonValueConverter<ScheduleConfiguration.JsonData> converter,
            JsonValueComparer<ScheduleConfiguration.JsonData> comparer) : base(converter, comparer)
        {
        }
    }
}
