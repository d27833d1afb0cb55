/*
 * Model for a step that sends a NuGet package from a feed to an FTP host.
 */
using Octopus.Portal.Areas.Configuration.Models.Feeds;

namespace Octopus.Portal.Models
{
    public class FtpStepModel : StepModel, IPackageStepModel
    {
        public string NuGetPackageId { get; set; }

        public string NuGetPackageVersion { get; set; }

        public FeedModel Feed { get; set; }

        public string FtpHost { get; set; }
    }
}
