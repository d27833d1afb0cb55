/*
 * Loads UnrestrictedDeploymentsForRelease asynchronously through a query executor that the caller
 * supplies. One overload handles a single project and its releases. The other handles several
 * projects, with release versions keyed by ReleaseId.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects.Releases;

#nullable enable
namespace Octopus.Core.Features.Deployments
{
    public interface IDeploymentsForReleaseLoader
    {
        Task<UnrestrictedDeploymentsForRelease> Get(IOctopusQueryExecutor queryExecutor, Project project, IReadOnlyList<Release> releases, CancellationToken cancellationToken);

        /// <summary>
        /// The parameter named project is a list of projects here, and releaseVersionsById maps
        /// each ReleaseId to a version string.
        /// </summary>
        Task<UnrestrictedDeploymentsForRelease> Get(IOctopusQueryExecutor queryExecutor,
            IReadOnlyList<Project> project, Dictionary<ReleaseId, string> releaseVersionsById, CancellationToken cancellationToken);
    }
}
