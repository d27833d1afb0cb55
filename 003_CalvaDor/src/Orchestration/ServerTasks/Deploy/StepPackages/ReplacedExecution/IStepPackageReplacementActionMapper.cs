/*
 * Declares a mapper identified by a step package action type and major version. It names the
 * action type it redirects to and maps inputs and variables into a MappedDelta.
 */
using Octopus.Core.Model.Projects;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution;

public interface IStepPackageReplacementActionMapper
{
    string StepPackageActionType { get; }
    int StepPackageMajorVersion { get; }
    string RedirectedActionType { get; }
    MappedDelta MapFromStepPackage(StepPackageInputs inputs, VariableCollection variables);
}
