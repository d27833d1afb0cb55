/*
 * Produces unrestricted deployment summaries for a release in one of two ways: asynchronously, by
 * querying through the given executor, or synchronously, by mapping preloaded deployments for a
 * release id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Model.Lifecycles
{
    public interface IDeploymentSummaryService
    {
        Task<IUnrestrictedDeploymentSummaries> GetDeploymentSummaries(IOctopusQueryExecutor queryExecutor, Release release, CancellationToken cancellationToken);
        IUnrestrictedDeploymentSummaries MapMatchingReleasesToUnrestrictedDeploymentSummaries(UnrestrictedDeploymentsForRelease deploymentsForRelease, ReleaseId releaseId);
    }
}
