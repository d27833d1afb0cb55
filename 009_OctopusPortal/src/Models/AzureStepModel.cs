/*
 * Model for a step that deploys a NuGet package from a feed to an Azure cloud service.
 */
using Octopus.Portal.Areas.Configuration.Models.Feeds;

namespace Octopus.Portal.Models
{
    public class AzureStepModel : StepModel, IPackageStepModel
    {
        public string NuGetPackageId { get; set; }

        public string NuGetPackageVersion { get; set; }

        public FeedModel Feed { get; set; }

        public string CloudServiceName { get; set; }
    }
}
