using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public partial class DeploymentChangesTemplateUsageCountCollector
    {
        /// <summary>
        /// Counts the releases whose deployment settings carry a deployment changes template. The
        /// template lives in the release's JSON, so the releases are streamed and tested in memory.
        /// </summary>
        static async Task<int> GetDeploymentChangesTemplateCount(IDocumentStore<Release, ReleaseId> scopedStore, CancellationToken cancellationToken)
        {
            var count = 0;
            await foreach (var release in scopedStore.Query().AsAsyncEnumerable(cancellationToken))
            {
                if (!string.IsNullOrWhiteSpace(release.DeploymentSettings?.DeploymentChangesTemplate))
                    count++;
            }

            return count;
        }
    }
}
