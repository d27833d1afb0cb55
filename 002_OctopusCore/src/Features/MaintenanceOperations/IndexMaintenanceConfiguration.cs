/*
 * Reads index maintenance settings from environment variables: a rebuild fragmentation threshold
 * that defaults to 50, and an on/off switch that is off unless a value is found.
 */
using Octopus.Core.Properties;

namespace Octopus.Core.Features.MaintenanceOperations
{
    public class IndexMaintenanceConfiguration : IIndexMaintenanceConfiguration
    {
        public double MustRebuildFragmentationThreshold => EnvironmentVariables.TryGetOrDefault("OCTOPUS__MaintenanceOperations__MustRebuildFragmentationThreshold", 50d);

        public bool IsEnabled()
        {
            return EnvironmentVariables.TryGet<bool>("OCTOPUS__MaintenanceOperations__IndexMaintenanceEnabled") ?? false;
        }
    }
}
