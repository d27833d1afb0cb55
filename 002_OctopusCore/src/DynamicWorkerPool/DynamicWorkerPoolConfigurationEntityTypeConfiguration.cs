/*
 * Registers the dynamic worker pool configuration document with relational storage. It gives the
 * generic base a converter and a comparer for the JsonData payload.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.DynamicWorkerPool
{
    class DynamicWorkerPoolConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<DynamicWorkerPoolConfiguration, DynamicWorkerPoolConfiguration.JsonData>
    {
        public DynamicWorkerPoolConfigurationEntityTypeConfiguration(
            JsonValueConverter<DynamicWorkerPoolConfiguration.JsonData> converter,
            JsonValueComparer<DynamicWorkerPoolConfiguration.JsonData> comparer)
            : base(converter, comparer)
        {
        }
    }
}
