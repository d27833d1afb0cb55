/*
 * Pairs a step id with the package version chosen for it.
 */
namespace Octopus.Portal.Areas.Api.Models
{
    public class SelectedPackage
    {
        public string StepId { get; set; }
        public string NuGetPackageVersion { get; set; }
    }
}
