/*
 * Looks up a step's input JSON schema by id and version. It also finds the paths within given
 * inputs that hold sensitive values or references to packages, accounts, container images or Git
 * sources.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackageInputSchemaQuery
    {
        NJsonSchema.JsonSchema GetSchema(string stepId, string version);
        IEnumerable<string> GetSensitiveValuePaths(string stepId, string version, StepPackageInputs inputs);
        IEnumerable<string> GetPackageReferencePaths(string stepId, string version, StepPackageInputs inputs);
        IEnumerable<string> GetAccountReferencePaths(string stepId, string version, StepPackageInputs inputs);
        IEnumerable<string> GetContainerImageReferencePaths(string stepId, string version, StepPackageInputs inputs);
        IEnumerable<string> GetGitSourceReferencePaths(string stepId, string version, StepPackageInputs inputs);
    }
}
