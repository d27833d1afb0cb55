/*
 * Carries three nullable strings: versioning package step, package reference and increment.
 */
namespace Octopus.Core.Features.DeploymentProcesses
{
    public class VersionTemplate
    {
        public string? VersioningPackageStepName;

        public string? VersioningPackageReferenceName;

        public string? NextVersionIncrement;
    }
}
