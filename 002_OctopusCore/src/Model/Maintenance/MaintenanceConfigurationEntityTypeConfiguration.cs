/*
 * Maps MaintenanceConfiguration for storage by passing the JSON converter and comparer for its
 * JsonColumn to the configuration-document base class, and adds no mapping of its own.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Maintenance
{
    public class MaintenanceConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<MaintenanceConfiguration, MaintenanceConfiguration.JsonColumn>
    {
        public MaintenanceConfigurationEntityTypeConfiguration(
            JsonValueConverter<MaintenanceConfiguration.JsonColumn> converter,
            JsonValueComparer<MaintenanceConfiguration.JsonColumn> comparer) : base(converter, comparer)
        {
        }
    }
}
