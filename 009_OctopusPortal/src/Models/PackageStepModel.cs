/*
 * View model for a package step: the package id and version, the feed it comes from, and text
 * summaries of its destinations.
 */
using Octopus.Portal.Areas.Configuration.Models.Feeds;

namespace Octopus.Portal.Models
{
    public class PackageStepModel : StepModel, IPackageStepModel
    {
        public string NuGetPackageId { get; set; }
        public string NuGetPackageVersion { get; set; }
        public FeedModel Feed { get; set; }
        public string[] DestinationSummaries { get; set; }
    }
}
