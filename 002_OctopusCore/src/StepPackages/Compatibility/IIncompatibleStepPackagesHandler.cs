/*
 * Handles one step package, given its identifier, when it is incompatible.
 */
namespace Octopus.Core.StepPackages.Compatibility;

public interface IIncompatibleStepPackagesHandler
{
    Task ProcessIncompatible(StepPackageIdentifier identifier, CancellationToken cancellationToken);
}
