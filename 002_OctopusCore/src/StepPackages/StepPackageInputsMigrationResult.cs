/*
 * Carries the step package version that an inputs migration reached, together with the inputs in
 * that version's shape.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.StepPackages;

public class StepPackageInputsMigrationResult(string version, StepPackageInputs inputs)
{
    public string Version { get; } = version;
    public StepPackageInputs Inputs { get; } = inputs;
}
