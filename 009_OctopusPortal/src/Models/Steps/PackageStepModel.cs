/*
 * Display data for a package step: package id and version, its feed and destination summary
 * strings.
 */
using Octopus.Portal.Areas.Configuration.Models.Feeds;

namespace Octopus.Portal.Models.Steps
{
    public class PackageStepModel : StepModel
    {
        public string NuGetPackageId { get; set; }
        public string NuGetPackageVersion { get; set; }
        public FeedModel Feed { get; set; }
        public string[] DestinationSummaries { get; set; }
    }
}
