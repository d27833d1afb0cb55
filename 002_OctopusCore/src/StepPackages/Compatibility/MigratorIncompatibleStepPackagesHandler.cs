/*
 * Handles incompatible step packages by doing nothing: the returned task is already complete, and
 * the identifier and cancellation token go unused.
 */
namespace Octopus.Core.StepPackages.Compatibility
{
    public class MigratorIncompatibleStepPackagesHandler : IIncompatibleStepPackagesHandler
    {
        public async System.Threading.Tasks.Task ProcessIncompatible(StepPackageIdentifier identifier, System.Threading.CancellationToken cancellationToken)
        {
            // Intentionally a no-op implementation of this function
            await System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
