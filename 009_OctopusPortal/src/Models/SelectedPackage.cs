/*
 * Pairs a step id with the NuGet package version chosen for that step.
 */
namespace Octopus.Portal.Models
{
    public class SelectedPackage
    {
        public string StepId { get; set; }

        public string NuGetPackageVersion { get; set; }
    }
}
