/*
 * Converts step package inputs to and from their storage form for a package id and version, and
 * can carry unchanged sensitive values over from previous inputs.
 */
namespace Octopus.Core.Model.Projects;

public interface IStepPackageInputsService
{
    StepPackageInputs ToStorageFormat(string id, string version, StepPackageInputs inputs);
    StepPackageInputs FromStorageFormat(string id, string version, StepPackageInputs inputs);
    StepPackageInputs ReplaceUnchangedSensitiveValues(string id, string version, StepPackageInputs inputs, StepPackageInputs previous);
}
