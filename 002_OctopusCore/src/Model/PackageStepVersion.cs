/*
 * Immutable pairing of a step id with the package version chosen for it; ReleaseBuilder looks
 * these up by StepId to fill in each package step's version.
 */
namespace Octopus.Core.Model
{
    public class PackageStepVersion
    {
        readonly string stepId;
        readonly string nuGetPackageVersion;

        public PackageStepVersion(string stepId, string nuGetPackageVersion)
        {
            this.stepId = stepId;
            this.nuGetPackageVersion = nuGetPackageVersion;
        }

        public string StepId
        {
            get { return stepId; }
        }

        public string NuGetPackageVersion
        {
            get { return nuGetPackageVersion; }
        }
    }
}
