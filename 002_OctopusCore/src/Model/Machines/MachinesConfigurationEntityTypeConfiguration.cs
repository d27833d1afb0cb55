/*
 * Maps MachinesConfiguration through the shared configuration-document mapping, handing it the
 * injected converter and comparer used for its JsonData.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Machines
{
    public class MachinesConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<MachinesConfiguration, MachinesConfiguration.JsonData>
    {
        public MachinesConfigurationEntityTypeConfiguration(JsonValueConverter<MachinesConfiguration.JsonData> converter, JsonValueComparer<MachinesConfiguration.JsonData> comparer) : base(converter, comparer) { }
    }
}
