/*
 * Index maintenance settings: whether maintenance is on, and the fragmentation level that forces a
 * rebuild.
 */
namespace Octopus.Core.Features.MaintenanceOperations;

public interface IIndexMaintenanceConfiguration
{
    double MustRebuildFragmentationThreshold { get; }
    bool IsEnabled();
}
