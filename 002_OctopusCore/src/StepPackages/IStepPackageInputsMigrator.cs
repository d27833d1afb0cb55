/*
 * Migrates a step's inputs from their current version to a target major version and returns a
 * migration result.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackageInputsMigrator
    {
        Task<StepPackageInputsMigrationResult> Migrate(string stepId, string currentVersion, int targetMajorVersion, StepPackageInputs inputs, CancellationToken cancellationToken);
    }
}
