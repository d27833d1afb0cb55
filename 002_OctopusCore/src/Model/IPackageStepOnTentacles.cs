/*
 * Combines the package-step and target-machine contracts, adding one read-only boolean flag.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Model
{
    public interface IPackageStepOnTentacles : IPackageStep, ITargetMachines
    {
        bool TentacleShouldPerformDownload { get; }
    }
}
