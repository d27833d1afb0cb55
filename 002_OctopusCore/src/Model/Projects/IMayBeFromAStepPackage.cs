/*
 * Gives the step package id, version and inputs; all three may be null.
 */
namespace Octopus.Core.Model.Projects
{
    public interface IMayBeFromAStepPackage
    {
        string? StepPackageId { get; }
        string? StepPackageVersion { get; }
        StepPackageInputs? Inputs { get; }
    }
}
