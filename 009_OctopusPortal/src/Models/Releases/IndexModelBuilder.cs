/*
 * Combines releases, deployments and environments that are already paged into an IndexModel. Each
 * deployment is placed under the release whose Id matches its ReleaseId. Its task is loaded from
 * the session by TaskId, with one Load per deployment. Environments are passed both to the
 * deployment builder and to the page's own environment list.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Models.Deployments;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Projects;
using Octopus.Portal.Models.Shared;
using Raven.Client;

namespace Octopus.Portal.Models.Releases
{
    public class IndexModelBuilder
    {
        readonly IDocumentSession session;

        public IndexModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public IndexModel CreateFrom(Project project, PagedResult<Release> results, PagedResult<Deployment> deploymentResults, PagedResult<DeploymentEnvironment> environmentResults)
        {
            var environments = environmentResults
                .Results
                .ToList();

            var releaseIds = results.Results.Select(r => r.Id).ToList();
            var deployments = deploymentResults
                .Results
                .ToList();

            return new IndexModel
	        {
		        Project = new ProjectModelBuilder().CreateFrom(project),
		        Releases = results.Map(r => new ReleaseAndDeploymentsModel
		        {
			        Release = new ReleaseModelBuilder().CreateFrom(r),
			        Deployments = deployments.Where(d => d.ReleaseId == r.Id)
				        .Select(d => new DeploymentModelBuilder().CreateFrom(d, d.TaskId == null ? null : session.Load<Task>(d.TaskId), environments)).ToList()
		        }),
                Environments = environments.Select(e => new EnvironmentModelBuilder().CreateFrom(e)).ToList()
	        };
        }
    }
}
